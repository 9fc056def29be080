/*
 * Console host that drives the library in place of a UI. It opens the database, sets the image
 * folder and the session from the command line, attaches printers to every push and file event,
 * connects, starts the file tasks, and then turns each stdin line into a table on the download or
 * upload queue. The setup order matters: the database and imSession must exist before connect
 * starts the receive thread that uses them. Handlers are attached before connect so that pushes
 * arriving early are printed.
 */
using System;
using System.Collections;
using System.Linq;
using IMComm.client;
using IMComm.model;
using IMComm.remotecall;
using IMSys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMA.DBComm;

namespace Example
{
    /// <summary>
    /// Plays the UI's part: Example.exe HOST PORT USER_ID KEY IV DATABASE_FILE IMAGE_FOLDER.
    /// Prints every notification and file event; each input line is a JSON object whose "queue"
    /// ("down" or "up") picks the queue, and whose other keys make the table put on it.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            IMTalkDBDAO.open(args[5]);
            FileHandler.HeaderImagePath = args[6];
            MessageDispatcher.imSession = new IMSession(long.Parse(args[2]), args[3], args[4]);
            DispatchPushMessage.OnUpdateNotify += (msgType, table) => print(msgType, table);
            DownFileTask.OnDownEvent += (filetype, table) => print("OnDownEvent " + filetype, table);
            DownFileTask.OnQueryFriendsPic += (filetype, table) => print("OnQueryFriendsPic " + filetype, table);
            DownFileTask.OnGroupChatPic += (filetype, table) => print("OnGroupChatPic " + filetype, table);
            DownFileTask.OnUpLoadEvent += (msg, url) => Console.WriteLine("OnUpLoadEvent msg=" + msg + " url=" + url);
            DownFileTask.OnUpLoadAbEvent += (msg, url) => Console.WriteLine("OnUpLoadAbEvent msg=" + msg + " url=" + url);
            MessageDispatcher.connect(args[0], int.Parse(args[1]));
            DownFileTask.startdownfile();
            DownFileTask.updateLoadFile();
            Console.WriteLine("connected");

            string line;
            // The loop ends when stdin reaches end of input, because ReadLine then returns null.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    JObject input = JObject.Parse(line);
                    Hashtable table = new Hashtable();
                    // Every key except "queue" is copied, and each value is stored as its ToString
                    // text. For example, {"queue":"up","path":"a.png","size":3} queues
                    // path="a.png" and size="3", without quotes.
                    foreach (JProperty property in input.Properties().Where(p => p.Name != "queue"))
                    {
                        table[property.Name] = property.Value.ToString();
                    }
                    // A missing "queue" key or any value other than "up" sends the table to the
                    // download queue.
                    if ((string)input["queue"] == "up")
                    {
                        DownFileTask.uploadfile.Enqueue(table);
                        // Set comes after Enqueue, so the table is already in the queue when the
                        // event is signalled.
                        DownFileTask.uploadfileEvent.Set();
                    }
                    else
                    {
                        DownFileTask.downfileQueue.Enqueue(table);
                        DownFileTask.downfileEvent.Set();
                    }
                }
                catch (Exception e)
                {
                    // Invalid JSON, or a line that is not a JSON object, is reported here and the
                    // loop goes on to the next line.
                    Console.WriteLine("not queued: " + e.Message);
                }
            }
        }

        private static void print(string what, Hashtable table)
        {
            // SessionMessage values are printed as their content reparsed as compact JSON; every
            // other value goes through JsonConvert.
            Console.WriteLine(what + " " + string.Join(" ", table.Keys.Cast<object>().Select(key =>
                key + "=" + (table[key] is SessionMessage message ? JObject.Parse(message.getContent()).ToString(Formatting.None) : JsonConvert.SerializeObject(table[key])))));
        }
    }
}
