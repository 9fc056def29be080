/*
 * Holds process-wide file settings in static members.
 */
using System.IO;

namespace IMSys
{
    /// <summary>
    /// 文件设置：头像和图片的本地目录、上传分包大小
    /// </summary>
    public class FileHandler
    {
        //分包大小
        public static int filesize = 102400;

        private static string headerImagePath;

        //头像和图片的本地目录，设置时不存在则创建
        public static string HeaderImagePath
        {
            get { return headerImagePath; }
            set
            {
                // CreateDirectory does nothing if the folder already exists. If it throws on a bad
                // path, the previous value is kept.
                Directory.CreateDirectory(value);
                headerImagePath = value;
            }
        }
    }
}
