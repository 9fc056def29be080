/*
 * Hashes a byte array with MD5 and renders the 16-byte digest as 32 lowercase hex characters, two
 * per byte through the x2 format.
 */
using System.Security.Cryptography;
using System.Text;

namespace IMSys
{
    public class SysHandler
    {
        /// <summary>
        /// 数据的MD5，小写十六进制
        /// </summary>
        public static string getMD5Fileinfo(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(data))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
