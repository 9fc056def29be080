/*
 * Returns a new random GUID as text in its hyphenated 36-character form.
 */
using System;

namespace IMSys
{
    public class LYUUID
    {
        public static string randomUUID()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
