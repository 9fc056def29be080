/*
 * Tests the upload queue: Upload puts a request on DownFileTask.uploadfile and signals
 * uploadfileEvent, and results come back through NextEvent. One test sends a random file exactly
 * two chunks long and checks that the stored copy and a download both match byte for byte. The
 * other checks that a missing file reports an error and the next upload still goes through.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using IMComm.remotecall;
using Xunit;

namespace IMComm.Tests
{
    public class Uploads : Files
    {
        private static string LocalFile(string extension, int size)
        {
            byte[] content = new byte[size];
            // Seeding with size makes a given size produce the same bytes on every run.
            new Random(size).NextBytes(content);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static void Upload(string path, bool pictype)
        {
            Hashtable table = new Hashtable { ["filetype"] = "1", ["filepath"] = path, ["userid"] = Me.ToString() };
            if (pictype) table["pictype"] = "1";
            DownFileTask.uploadfile.Enqueue(table);
            // The table is queued before the event is set, so the woken worker finds it.
            DownFileTask.uploadfileEvent.Set();
        }

        [Fact]
        public void ChunksOfAnExactMultipleArriveWholeAndDownloadAgain()
        {
            string path = LocalFile(".jpg", 2 * IMSys.FileHandler.filesize);
            Upload(path, true);

            Assert.Equal(path, NextEvent()[0]);
            object[] done = NextEvent();
            Assert.Equal("", done[0]);
            // An empty first element marks success, and the stored file's name is the last
            // '/'-separated segment of the returned path.
            string stored = Path.Combine(ServerFiles, ((string)done[1]).Split('/').Last());
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(stored));

            object[] picEvent = Download("fu", (string)done[1], "usertype", "11");
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(IMSys.FileHandler.HeaderImagePath, (string)((Hashtable)picEvent[1])["varpath"])));
        }

        [Fact]
        public void MissingFileReportsItsErrorAndTheNextUploadGoesOn()
        {
            Upload("/nonexistent/none.jpg", false);
            object[] failed = NextEvent();
            Assert.Contains("none.jpg", (string)failed[0]);
            Assert.Equal("", failed[1]);

            string path = LocalFile(".png", 10);
            Upload(path, false);
            Assert.Equal("", NextEvent()[0]);
            // An exclusive open fails while another handle still holds the file, so this checks
            // that the upload released it.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
