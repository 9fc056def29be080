/*
 * Static logger: Debug and Error add a level tag, and write prefixes a local timestamp with
 * milliseconds before printing to standard error.
 */
using System;

namespace IMLog
{
    /// <summary>
    /// 日志：带时间的行写到标准错误
    /// </summary>
    public class Log
    {
        public static void Debug(string message)
        {
            write("DEBUG " + message);
        }

        public static void Error(string message, Exception e)
        {
            write("ERROR " + message + ": " + e);
        }

        private static void write(string line)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line);
        }
    }
}
