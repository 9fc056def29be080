/*
 * Win32 declarations for opening a file by path with _lopen and releasing the handle afterwards
 * with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace IMSys
{
    /// <summary>
    /// kernel32的文件打开和关闭，用来检查文件是否被别的进程占用
    /// </summary>
    public class CommFileHelper
    {
        public const int OF_READWRITE = 0x2;
        public const int OF_SHARE_DENY_NONE = 0x40;

        /// <summary>
        /// _lopen returns HFILE_ERROR, which is -1, when the file cannot be opened in the requested
        /// mode.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr _lopen(string lpPathName, int iReadWrite);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
