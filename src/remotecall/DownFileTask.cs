/*
 * Runs two bounded pools of worker threads that move files over the encrypted message channel. The
 * download pool fetches files by URI into FileHandler.HeaderImagePath, and the upload pool sends
 * local files to the server in chunks. Callers put Hashtables on downfileQueue or uploadfile and
 * start each dispatcher loop. Each loop dequeues work while fewer than 10 workers of its kind are
 * running; otherwise it waits on its ManualResetEvent for up to 15 or 30 seconds. A download
 * worker removes duplicates by file name, then reuses a readable cached file or fetches metadata
 * and then chunks. It hands the final name to Downfiletask, which frees the slot, updates the
 * local database according to "usertype" and raises a static event. The slot counters and the
 * in-flight name list are shared by all threads and guarded by downObj and uploadLock.
 */
using IMComm.client;
using IMLog;
using IMSys;
using IMTalkDB.DBObject;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using TMA.DBComm;
using TMA.DBComm.DBObject;
using Watertek.EAP.DB.SQLite;

namespace IMComm.remotecall
{
    /// <summary>
    /// All state is static, so there is one download pool and one upload pool per process, shared
    /// by every caller.
    /// </summary>
    public class DownFileTask
    {
        /// <summary>
        /// Names of downloads in flight, keyed by the last segment of the request URI. downrun adds
        /// a name under downObj; Downfiletask, or downrun's catch on failure, removes it.
        /// </summary>
        public static List<string> filenameLst = new List<string>(); 
        /// <summary>
        /// Size of the first chunk request only. Later chunk sizes come from
        /// IMSys.FileHandler.filesize. For example, a 50000-byte file asks for 50000 bytes first,
        /// and a 300000-byte file asks for 102400.
        /// </summary>
        private static int fileSize = 102400;
        /// <summary>
        /// Synchronized wrapper, so each Enqueue and Dequeue from different threads is serialized.
        /// Entries are Hashtables with "fu" and "usertype", plus "acc" or "msgid" as Downfiletask's
        /// case needs.
        /// </summary>
        public static Queue downfileQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// run resets this event and then waits on it. Nothing in this class sets it, so run wakes
        /// early only on an outside Set; otherwise it wakes on the timeout.
        /// </summary>
        public static ManualResetEvent downfileEvent = new ManualResetEvent(false);
        public static List<Thread> downThread = new List<Thread>();
        /// <summary>
        /// Download slots in use. run adds one after starting a worker. One is subtracted per
        /// request: by the duplicate exit in downrun, by Downfiletask, or by downrun's catch when
        /// nothing was handed over.
        /// </summary>
        public static int downcount = 0;
        /// <summary>
        /// Lock for downcount and filenameLst. run reads downcount without it.
        /// </summary>
        public static object downObj = new object();

        /// <summary>
        /// Backing delegates for the five custom events below. Their add and remove accessors
        /// combine and split these fields.
        /// </summary>
        private static UpLoadAbEvent upLoadAbHandler;
        private static DownEvent downHandler;
        private static QueryFriendsPic queryFriendsPicHandler;
        private static GroupChatPic groupChatPicHandler;
        private static UpLoadEvent upLoadHandler;

        public static event UpLoadAbEvent OnUpLoadAbEvent
        {
            // On a static accessor, MethodImplOptions.Synchronized locks on the DownFileTask type
            // object, so add and remove on all five events are serialized with each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { upLoadAbHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { upLoadAbHandler -= value; }
        }

        /// <summary>
        /// Raised from an upload worker thread, so handlers run on that worker's thread and must
        /// marshal to a UI thread themselves.
        /// </summary>
        private static void onUpLoadAbEvent(String msg, string url)
        {
            if (upLoadAbHandler != null)
            {
                upLoadAbHandler(msg, url);
            }
        }

        public static event DownEvent OnDownEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { downHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { downHandler -= value; }
        }
        /// <summary>
        /// Downfiletask calls this for usertype 7, 8, 9, 10 and 12. The table holds "user" for 7 to
        /// 10 and is the original request table for 12.
        /// </summary>
        public static void onDownEvent(int filetype, Hashtable hashtable)
        {
            if (downHandler != null)
            {
                downHandler(filetype, hashtable);
            }
        }

        public static event QueryFriendsPic OnQueryFriendsPic
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { queryFriendsPicHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { queryFriendsPicHandler -= value; }
        }
        /// <summary>
        /// Raised only for usertype 11, with the request table plus "varpath" holding the local
        /// file name.
        /// </summary>
        private static void onQueryFriendsPic(int filetype, Hashtable hashtable)
        {
            if (queryFriendsPicHandler != null)
            {
                queryFriendsPicHandler(filetype, hashtable);
            }
        }

        public static event GroupChatPic OnGroupChatPic
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { groupChatPicHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { groupChatPicHandler -= value; }
        }
        /// <summary>
        /// Raised only for usertype 13, with the request table, after any group-message update.
        /// </summary>
        public static void onGroupChatPic(int filetype, Hashtable hashtable)
        {
            if (groupChatPicHandler != null)
            {
                groupChatPicHandler(filetype, hashtable);
            }
        }

        public static event UpLoadEvent OnUpLoadEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { upLoadHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { upLoadHandler -= value; }
        }
        /// <summary>
        /// On success msg is empty and url is the server file URI. On failure msg is the exception
        /// message and url is empty.
        /// </summary>
        private static void onUpLoadEvent(string msg, string url)
        {
            if (upLoadHandler != null)
            {
                upLoadHandler(msg, url);
            }
        }

        /// <summary>
        /// 开启下载文件线程
        /// </summary>
        public static void startdownfile()
        {
            // Each call starts one more endless dispatcher loop. Threads are foreground by
            // default, so this loop keeps the process alive. Two calls give two loops that share
            // the queue and the 10-slot limit.
            new Thread(new ThreadStart(run)).Start();
        }

        /// <summary>
        /// 开启线程处理任务 10个下载任务
        /// </summary>
        private static void run()
        {
            //启动子线程
            while (true)
            {
                // Every exception is swallowed and the loop goes on. An entry that is not a
                // Hashtable fails at the cast after it has been dequeued, so it is dropped without
                // taking a slot.
                try
                {
                    if (DownFileTask.downfileQueue.Count > 0)
                    {
                        // At most 10 download workers at once. When all 10 slots are taken, the
                        // loop waits up to 15 seconds, or until the event is set, before it checks
                        // again.
                        if (DownFileTask.downcount < 10)
                        {
                            Thread t = new Thread(downrun);
                            Hashtable hashtable = (Hashtable)DownFileTask.downfileQueue.Dequeue();
                            t.Start(hashtable);
                            //线程的数量结构加1
                            lock (DownFileTask.downObj)
                            {
                                DownFileTask.downcount++;
                            }
                        }
                        else
                        {
                            // The Reset comes first, so an earlier Set cannot end this wait at
                            // once. Only a new Set or the timeout ends it.
                            DownFileTask.downfileEvent.Reset();
                            DownFileTask.downfileEvent.WaitOne(15000, true);//15秒后继续处理
                        }
                    }
                    else
                    {
                        // With nothing queued, new requests wait up to 30 seconds unless someone
                        // sets downfileEvent. Re-queuing inside downrun does not set it.
                        DownFileTask.downfileEvent.Reset();
                        DownFileTask.downfileEvent.WaitOne(30000, true);//30秒后继续处理
                    }
                }
                catch (Exception)
                {
                }
            }
        }



        /// <summary>
        /// 文件名匹配
        /// </summary>
        private sealed class FileNameFilter
        {
            /// <summary>
            /// Holds the name searched for, so that Matches can serve as the Predicate for
            /// List.Find.
            /// </summary>
            public string uidfilename;

            /// <summary>
            /// string.Equals is ordinal and case-sensitive, so "ab12.png" and "AB12.png" count as
            /// different files.
            /// </summary>
            public bool Matches(string tmpfilename)
            {
                return tmpfilename.Equals(uidfilename);
            }
        }



        /// <summary>
        /// Handles one request on its own thread. The last path segment of "fu" is both the local
        /// file name and the duplicate key. A readable cached file goes straight to Downfiletask.
        /// Otherwise the worker sends a metadata request (code 1911), downloads the data with chunk
        /// requests (code 1912), and then calls Downfiletask.
        /// </summary>
        private static void downrun(object hashtable)
        {
            // Until Downfiletask takes them over, this worker holds its slot, its name in
            // filenameLst once added there, and the file being written; the catch releases them.
            bool handedOver = false;
            // Stays null if the worker fails before taking its name. The catch then frees the
            // slot, and Remove(null) removes nothing.
            string heldname = null;
            FileStream fileout = null;
            try
            {
                Hashtable tmpHashtable = (Hashtable)hashtable;
                string fileuri = tmpHashtable["fu"].ToString();
                string[] tmps = fileuri.Split('/');
                // A URI ending ".../ab12" gives the name "ab12", and ".../ab12.png" gives
                // "ab12.png".
                string uidfilename = tmps[tmps.Length - 1];

                FileNameFilter filterObj = new FileNameFilter();
                //文件去重
                filterObj.uidfilename = uidfilename;
                // Dedup by file name across worker threads, under downObj. A second request for a
                // name already in flight frees its slot and returns right away, so its entry never
                // reaches Downfiletask and never raises its own event.
                lock (DownFileTask.downObj)
                {
                    // Find returns null when no worker holds this name. A non-null result means
                    // another worker is already fetching the same file.
                    string tmpfilename = filenameLst.Find(filterObj.Matches);
                    if (string.IsNullOrEmpty(tmpfilename))
                    {
                        filenameLst.Add(uidfilename);
                        heldname = uidfilename;
                    }
                    else
                    {
                        // This return skips the outer catch, so this is the only place the slot is
                        // freed for a duplicate request. The name belongs to the other worker and
                        // stays in the list.
                        DownFileTask.downcount--;
                        return;
                    }
                }

                // Without an extension the file type is not known yet, so the cache search uses
                // the pattern name + "*.*". For example, "ab12" finds "ab12.png". The first match
                // returned is the one used.
                if (System.IO.Path.GetExtension(uidfilename) == "")
                {
                    string[] cachedfiles = System.IO.Directory.GetFiles(FileHandler.HeaderImagePath, uidfilename + "*.*");
                    if (cachedfiles!= null && cachedfiles.Length > 0)
                    {
                        try
                        {
                            // Opens the cached file for read-write and closes the handle again.
                            // Image.FromFile then has to decode it, and the Dispose releases the
                            // file lock that FromFile keeps. If either step throws, the catch
                            // deletes the file and the download continues below.
                            IntPtr handle = CommFileHelper._lopen(cachedfiles[0], CommFileHelper.OF_READWRITE | CommFileHelper.OF_SHARE_DENY_NONE);
                            CommFileHelper.CloseHandle(handle);
                            Image.FromFile(cachedfiles[0]).Dispose();
                            // handedOver is set before the call because Downfiletask frees the
                            // slot first. If it later throws into the outer catch, the slot and
                            // name are not released a second time.
                            handedOver = true;
                            Downfiletask(Path.GetFileName(cachedfiles[0]), tmpHashtable);
                            return;
                        }
                        catch (Exception)
                        {
                            // If this delete throws, for example because the file is in use, the
                            // outer catch logs the error and frees the slot and the name.
                            File.Delete(cachedfiles[0]);
                        }

                    }
                }
                else
                {
                    // With an extension the cache lookup is an exact file-name match, and only
                    // image decoding is checked.
                    string[] cachedfiles = System.IO.Directory.GetFiles(IMSys.FileHandler.HeaderImagePath, uidfilename);
                    if (cachedfiles != null && cachedfiles.Length > 0)
                    {
                        try
                        {
                            Image.FromFile(cachedfiles[0]).Dispose();
                            handedOver = true;
                            Downfiletask(Path.GetFileName(cachedfiles[0]), tmpHashtable);
                            return;
                        }
                        catch (Exception ex)
                        {
                            File.Delete(cachedfiles[0]);
                            Log.Error("文件异常",ex);
                        }
                    }
                }





                // The metadata request is JSON of the form {"oi": uuid, "cd": 1911, "ct": {"fu":
                // uri}}, encrypted with the session AES key. The same uuid is used for both "oi"
                // and the message ID.
                string uuid = LYUUID.randomUUID();
                JObject fileoper = new JObject();
                fileoper.Add("oi", uuid);
                fileoper.Add("cd", 1911);

                JObject fileoperct = new JObject();
                fileoperct.Add("fu", fileuri);
                fileoper.Add("ct", fileoperct);
                DataPacketEncoder fileoperdata = new DataPacketEncoder(MessageType.FILEOPERREQ, false, fileoper, null);
                fileoperdata.encode(MessageDispatcher.imSession.getAesKey(), MessageDispatcher.imSession.getAesIV(), MessageDispatcher.imSession.getAesIV());
                fileoperdata.setMessageID(uuid);
                // transMessage returns the reply directly, so this worker waits for it before
                // going on.
                DataPacketDecoder fileoperjson = MessageDispatcher.transMessage(fileoperdata);
                // A missing reply or a wrong message type counts as a lost connection. An
                // unencrypted reply is rejected. Either case throws into the outer catch, which
                // logs the error and releases the slot and the name.
                if ((fileoperjson == null) || (fileoperjson.getMessageType() != MessageType.FILEOPERRESP))
                {
                    throw new System.IO.IOException("服务器连接哪去了！");
                }
                else if (fileoperjson.isEncrypt() == false)
                {
                    throw new System.IO.IOException("必须加密，不加密关闭！");
                }
                JObject fileoperdecoder = fileoperjson.getJObject();
                // A missing "ak" throws here, and the outer catch logs it and frees the slot and
                // the name.
                int fileoperak = Convert.ToInt32(fileoperdecoder["ak"].ToString());
                // An ak of 0 lets the download go ahead. 6100 means the server is overloaded: the
                // download fails. Any other ak re-queues the request and still carries on to the
                // ct check.
                switch (fileoperak)
                {
                    case 0:
                        {//文件下载继续执行
                            break;
                        }
                    case 6100:
                        {//超载，请等待
                            throw new System.IO.IOException("服务器超载！");
                        }
                    default:
                        {//下载任务
                            // The same Hashtable object goes back on the queue. This worker still
                            // holds the name, so a later worker that picks it up before this one
                            // finishes takes the duplicate exit.
                            downfileQueue.Enqueue(hashtable);
                            break;
                        }
                }


                // With no "ct" in the reply there is no metadata to download from. The request is
                // logged and fails here.
                if (fileoperdecoder["ct"] == null)
                {
                    Log.Debug("jobject :" + fileoperdecoder.ToString() + " 下载文件地址" + fileuri);
                    throw new System.IO.IOException("没有文件信息！");
                }
                // "ct" is reparsed from its string form into a separate JObject that the chunk
                // code reads.
                JObject fileoperct1 = JObject.Parse(fileoperdecoder["ct"].ToString());

                //流的传输
                string fileTypestr = fileoperct1["ft"].ToString();
                // Total size in bytes, parsed as an int. Convert.ToInt32 throws OverflowException
                // for values above int.MaxValue.
                int totalsize = Convert.ToInt32(fileoperct1["fs"].ToString());
                long fileMD5long;
                if (fileoperct1["fd"] != null)
                    fileMD5long = long.Parse(fileoperct1["fd"].ToString());
                string fileMD5str = fileoperct1["m5"].ToString();
                long fileDownsize = 0;
                if (System.IO.Path.GetExtension(uidfilename) == "")
                {
                    // Adds the server's "ft" to an extensionless name: "ab12" with ft "png"
                    // becomes "ab12.png". filenameLst keeps the original "ab12", which
                    // Downfiletask and the catch remove.
                    uidfilename = uidfilename + "." + fileTypestr;
                }
                // Rejects names that are empty, contain a directory part, are "." or "..", or
                // contain invalid characters. For example, "../x" fails because GetFileName
                // returns "x". Path.Combine below therefore always gets a bare file name.
                if (string.IsNullOrEmpty(uidfilename) || Path.GetFileName(uidfilename) != uidfilename || uidfilename == "." || uidfilename == ".." || uidfilename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new System.IO.IOException("文件名无效：" + uidfilename);
                }
                // A file with the final name already present is handed over without any data being
                // fetched.
                if (File.Exists(Path.Combine(FileHandler.HeaderImagePath, uidfilename)))
                {
                    handedOver = true;
                    Downfiletask(uidfilename, tmpHashtable);//要做文件MD5
                    return;
                }
                try
                {
                    // FileMode.CreateNew throws IOException if the file exists, so this removes a
                    // file that appeared after the Exists check. File.Delete does not throw for a
                    // missing file, and any other error is ignored and left to CreateNew.
                    File.Delete(Path.Combine(FileHandler.HeaderImagePath, uidfilename));//下一次下载文件会失败，这里做个处理
                }catch (Exception)
                {

                }
                // This worker owns the stream. The success path closes it before the handover, and
                // the catch closes it on failure.
                fileout = new FileStream(Path.Combine(IMSys.FileHandler.HeaderImagePath, uidfilename), FileMode.CreateNew);
                /*文件的下载任务*/
                //获取包的大小
                int chunkcount = 0;
                // Total of the "ss" values reported by the server. The loop stops once it reaches
                // totalsize.
                int receivedsize = 0;
                JObject fileopertmp = new JObject();
                // The chunk request has the form {"cd": 1912, "oi": uuidtmp, "ct": {"fu": uri,
                // "fo": offset, "ss": size}}. The "fo" and "ss" values in "ct" are rewritten in
                // place on each pass, and the JObject is re-encoded.
                fileopertmp.Add("cd", 1912);
                string uuidtmp = LYUUID.randomUUID();
                fileopertmp.Add("oi", uuidtmp);
                JObject fileopertmpct = new JObject();//准备第一次发
                fileopertmpct.Add("fu", fileuri);
                fileopertmpct.Add("fo", 0);
                // The first size is the smaller of fileSize and totalsize. An 80-byte file asks
                // for 80 bytes and finishes on the first reply.
                if (fileSize > totalsize)
                    fileopertmpct.Add("ss", totalsize);//分包请求大小
                else
                    fileopertmpct.Add("ss", fileSize);
                fileopertmp.Add("ct", fileopertmpct);
                // Each pass sends the current request, checks the reply, prepares the next size,
                // then writes the attachment and moves the offset forward.
                while (true)
                {
                    fileoperdata = new DataPacketEncoder(MessageType.FILEOPERREQ, false, fileopertmp, null);
                    fileoperdata.encode(MessageDispatcher.imSession.getAesKey(), MessageDispatcher.imSession.getAesIV(), MessageDispatcher.imSession.getAesIV());
                    fileoperdata.setMessageID(uuidtmp);
                    DataPacketDecoder fileopertmpjson = MessageDispatcher.transMessage(fileoperdata);
                    if ((fileopertmpjson == null) || (fileopertmpjson.getMessageType() != MessageType.FILEOPERRESP))
                    {
                        throw new System.IO.IOException("服务器连接哪去了！");
                    }
                    else if (fileopertmpjson.isEncrypt() == false)
                    {
                        throw new System.IO.IOException("必须加密，不加密关闭！");
                    }
                    JObject fileoperdecoderoper = fileopertmpjson.getJObject();

                    // The next request size is prepared before this reply is checked, for the chunk
                    // after this one. When that chunk would pass the end, it asks for only the
                    // remaining bytes: totalsize minus the bytes received with this reply.
                    fileopertmpct.Remove("ss");

                    // Example with FileHandler.filesize F = 100 and totalsize 250. After the first
                    // reply (chunkcount 0), 200 > 250 is false, so ss = 100. After the second, 300
                    // > 250, so ss = 250 - 200 = 50. For an 80-byte file the prepared ss is -20,
                    // but the loop breaks before it is sent.
                    if (IMSys.FileHandler.filesize * (chunkcount + 2) > totalsize)//回馈包小于请求包
                    {
                        fileopertmpct.Add("ss", totalsize - IMSys.FileHandler.filesize * (chunkcount + 1));
                    }
                    else//回馈包大于请求包
                    {
                        fileopertmpct.Add("ss", IMSys.FileHandler.filesize);//分包请求大小
                    }
                    // The new id goes into "ct". The top-level "oi" and the message ID stay
                    // uuidtmp for every chunk.
                    fileopertmpct.Remove("oi");
                    fileopertmpct.Add("oi", LYUUID.randomUUID());
                    Log.Debug("文件下载" + fileopertmpct.ToString());
                    int fileoperdecoderak = Convert.ToInt32(fileoperdecoderoper["ak"].ToString());
                    JObject fileoperdecoderoperct = JObject.Parse(fileoperdecoderoper["ct"].ToString());
                    // Only an ak of 0 writes data and moves forward. Any other ak fails the download.
                    if (fileoperdecoderak == 0)//获取到流的status
                    {
                        // The bytes written are the reply's attachment. The "ss" field only moves
                        // the offset and the received total forward.
                        var chunkdata = fileopertmpjson.getAttachment();
                        fileout.Write(chunkdata, 0, chunkdata.Length);
                        fileDownsize = Convert.ToInt32(fileoperdecoderoperct["ss"].ToString());
                        fileopertmpct.Remove("fo");
                        chunkcount++;
                        // Next offset = the reply's ss × chunks received so far. With 100-byte
                        // replies, after 2 chunks fo = 200. This matches the true offset while all
                        // replies but the last have the same size.
                        fileopertmpct.Add("fo", fileDownsize * chunkcount);
                        receivedsize = receivedsize + Convert.ToInt32(fileoperdecoderoperct["ss"].ToString());

                        // The loop also stops when the reported sizes add up past totalsize.
                        if (totalsize <= receivedsize)
                        {
                            break;
                        }
                    }
                    else
                    {
                        throw new System.IO.IOException("文件下载失败：" + fileoperdecoderak);
                    }
                }


                // On success the stream is closed here; an exception above leaves a partial file
                // on disk, closed by the catch.
                fileout.Flush();
                // The stream is closed before the handover so that Downfiletask and the event
                // handlers can open the file.
                fileout.Close();

                handedOver = true;
                Downfiletask(uidfilename, tmpHashtable);
            }
            catch (Exception ex)
            {
                // Logs every failure. If handedOver is already true, Downfiletask has freed the
                // slot and the name, so only the stream is closed here.
                Log.Error("下载头像失败", ex);
                if (fileout != null)
                {
                    fileout.Close();
                }
                if (!handedOver)
                {
                    lock (DownFileTask.downObj)
                    {
                        DownFileTask.downcount--;
                        // heldname is the name taken at the duplicate check, not the one with an
                        // added extension, so this removes exactly what this worker added.
                        filenameLst.Remove(heldname);
                    }
                }
            }
        }
        /// <summary>
        /// 任务接收,以事件方式发出
        /// </summary>
        /// <param name="uidfilename">文件名</param>
        private static void Downfiletask(string uidfilename, Hashtable ht)
        {
            // The slot is freed before any database work, so it is released even if the dispatch
            // below throws. downrun calls this at most once per request, and always after setting
            // handedOver.
            lock (DownFileTask.downObj)
            {
                DownFileTask.downcount--;
            }

            //根据文件名字获取
            try
            {
                // The name is removed by the URI's last segment, the same key downrun added, even
                // when uidfilename has an added extension. Errors here are ignored.
                string fileuri = ht["fu"].ToString();
                string[] tmps = fileuri.Split('/');
                string urifilename = tmps[tmps.Length - 1];
                lock (DownFileTask.downObj)
                {
                    filenameLst.Remove(urifilename);
                }
            }
            catch (Exception)
            {
            }
            // A missing or non-numeric "usertype" throws to downrun's catch, which only logs
            // because handedOver is set. Values other than 7 to 13 update nothing and raise no
            // event.
            int usertype = Convert.ToInt32(ht["usertype"].ToString());
            switch (usertype)
            {
                case 7://头像文件
                    {
                        // Looks up the user by "acc" as text, stores the bare file name in AVATARD
                        // and saves it in a transaction. The event fires even after a rollback,
                        // because it follows the finally. An unknown account raises nothing.
                        string acc = ht["acc"].ToString();
                        User updateUser = IMTalkDBDAO.BizDb.DaoUser.getUserforAccAndPhone(acc);
                        if (updateUser != null)
                        {
                            updateUser.AVATARD = uidfilename;
                            try
                            {
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoUser.updateForUUid(updateUser);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                            Hashtable d = new Hashtable();
                            d.Add("user", updateUser);
                            onDownEvent(7, d);
                        }
                        break;
                    }
                case 9:
                    {
                        // Here "acc" is parsed as an integer user id, and a non-numeric value
                        // throws to downrun's catch. The save and event follow the same steps as
                        // case 7.
                        string acc = ht["acc"].ToString();
                        User updateUser = IMTalkDBDAO.BizDb.DaoUser.getUserforUid(Convert.ToInt32(acc));
                        if (updateUser != null)
                        {
                            updateUser.AVATARD = uidfilename;
                            try
                            {
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoUser.updateForUUid(updateUser);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                            Hashtable d = new Hashtable();
                            d.Add("user", updateUser);
                            onDownEvent(9, d);
                        }
                        break;
                    }
                case 8:
                    {
                        // "acc" is parsed as a group id. The group object goes into the event
                        // table under the key "user", like the user cases.
                        string acc = ht["acc"].ToString();
                        Groups updateGroup = IMTalkDBDAO.BizDb.DaoGroups.getGroupId(Convert.ToInt32(acc));
                        if (updateGroup != null)
                        {
                            updateGroup.AVATARD = uidfilename;
                            try
                            {
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoGroups.updateForUUid(updateGroup);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                            Hashtable d = new Hashtable();
                            d.Add("user", updateGroup);
                            onDownEvent(8, d);
                        }
                        break;
                    }
                case 10:
                    {
                        // Same lookup and save as case 9; only the event type differs.
                        string acc = ht["acc"].ToString();
                        User updateUser = IMTalkDBDAO.BizDb.DaoUser.getUserforUid(Convert.ToInt32(acc));
                        if (updateUser != null)
                        {
                            updateUser.AVATARD = uidfilename;
                            try
                            {
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoUser.updateForUUid(updateUser);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                            Hashtable d = new Hashtable();
                            d.Add("user", updateUser);
                            onDownEvent(10, d);
                        }
                        break;
                    }
                case 11://头像文件
                    {
                        // No database work here; the handler receives the request table with the
                        // file name added. Hashtable.Add throws if the table already has
                        // "varpath".
                        ht.Add("varpath", uidfilename);
                        onQueryFriendsPic(11, ht);
                        break;
                    }
                case 12:
                    {
                        String msgid = ht["msgid"].ToString();
                        // When "filetype" is "14", only the file name is added as "filepath" and
                        // no friend message is updated. Otherwise the message found by "msgid"
                        // gets the file name as CONTENT, with MSGTYPE 2 and ISDOWN 1. The event is
                        // raised in both cases.
                        if ((ht["filetype"] != null) && (ht["filetype"].ToString() == "14"))
                        {
                            ht.Add("filepath", uidfilename);
                        }
                        else
                        {
                            try
                            {
                                FriendMsg frommobmsg = IMTalkDBDAO.BizDb.DaoFriendsMsg.getMsgObj(msgid);
                                if (frommobmsg != null)
                                {
                                    frommobmsg.CONTENT = uidfilename;
                                    frommobmsg.MSGTYPE = 2;
                                    frommobmsg.ISDOWN = 1;
                                }
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoFriendsMsg.updateForUUid(frommobmsg);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                        }

                        onDownEvent(12, ht);
                        break;
                    }
                case 13:
                    {
                        string msgid = ht["msgid"].ToString();
                        // Same rule as case 12, but for the group message found by "msgid" through
                        // DaoGmGid, and the result goes to OnGroupChatPic.
                        if ((ht["filetype"] != null) && (ht["filetype"].ToString() == "14"))
                        {
                            ht.Add("filepath", uidfilename);
                        }
                        else
                        {
                            try
                            {
                                GmGid gmgidobj = IMTalkDBDAO.BizDb.DaoGmGid.getMsgId(msgid);
                                if (gmgidobj != null)
                                {
                                    gmgidobj.CONTENT = uidfilename;
                                    gmgidobj.MSGTYPE = 2;
                                    gmgidobj.ISDOWN = 1;
                                }
                                IMTalkDBDAO.BizDb.BeginTransaction();
                                IMTalkDBDAO.BizDb.DaoGmGid.updateForUUid(gmgidobj);
                                IMTalkDBDAO.BizDb.CommitTransaction();
                            }
                            catch (Exception)
                            {
                                IMTalkDBDAO.BizDb.RollbackTransaction();
                            }
                            finally
                            {
                                IMTalkDBDAO.BizDb.ReleaseTransaction();
                            }
                        }
                        onGroupChatPic(13, ht);
                        break;
                    }
            }
        }
        /// <summary>
        /// 上传文件线程
        /// </summary>
        public static Queue uploadfile = Queue.Synchronized(new Queue());
        /// <summary>
        /// Reset and waited on by uploadfiledata in the same way downfileEvent is used for
        /// downloads. Nothing in this class sets it.
        /// </summary>
        public static ManualResetEvent uploadfileEvent = new ManualResetEvent(false);
        /// <summary>
        /// Lock for uploadfilecount only. The dispatcher reads the count without it.
        /// </summary>
        private static object uploadLock = new object();
        private static int uploadfilecount = 0;

        public static void updateLoadFile()
        {
            // Like startdownfile: each call adds one more endless foreground dispatcher loop over
            // the same queue.
            new Thread(new ThreadStart(uploadfiledata)).Start();
        }
        /// <summary>
        /// 启动上传文件进程
        /// </summary>
        private static void uploadfiledata()
        {
            //启动子线程
            while (true)
            {
                try
                {
                    if (DownFileTask.uploadfile.Count > 0)
                    {
                        // At most 10 upload workers at once, with the same 15-second and 30-second
                        // waits as the download loop.
                        if (DownFileTask.uploadfilecount < 10)//控制上限
                        {
                            Thread t = new Thread(uploadrun);
                            Hashtable hashtable = (Hashtable)DownFileTask.uploadfile.Dequeue();
                            t.Start(hashtable);
                            //线程的数量结构加1
                            lock (DownFileTask.uploadLock)
                            {
                                DownFileTask.uploadfilecount++;
                            }
                        }
                        else
                        {
                            DownFileTask.uploadfileEvent.Reset();
                            DownFileTask.uploadfileEvent.WaitOne(15000, true);//15秒后继续处理
                        }
                    }
                    else
                    {
                        DownFileTask.uploadfileEvent.Reset();
                        DownFileTask.uploadfileEvent.WaitOne(30000, true);//30秒后继续处理
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Handles one upload on its own thread. The table must hold "filetype", "filepath" and
        /// "userid", since a missing key throws at ToString. The worker announces the file with
        /// code 1901, takes the server URI "fu" from the reply, and sends the bytes in chunks with
        /// code 1902.
        /// </summary>
        private static void uploadrun(object obj)
        {
            try
            {
                Hashtable hashtable = (Hashtable)obj;
                String filetype = hashtable["filetype"].ToString();
                String filepath = hashtable["filepath"].ToString();
                String userid = hashtable["userid"].ToString();
                string uuid = LYUUID.randomUUID();
                JObject fileoper = new JObject();
                fileoper.Add("cd", 1901);
                fileoper.Add("oi", uuid);
                //包后发包体
                JObject fileopera = new JObject();
                FileInfo fileinfo = new FileInfo(filepath);
                // The whole file is read into memory once, and each chunk is copied out of this
                // array.
                FileStream filein = fileinfo.OpenRead();
                var filesize = filein.Length;
                byte[] data = new byte[filesize];
                filein.Read(data, 0, (int)filesize);
                filein.Close();
                fileopera.Add("fn", Path.GetFileNameWithoutExtension(filepath));

                // Any non-empty "filetype" adds "av": 1 to the announcement.
                if (!string.IsNullOrEmpty(filetype))
                {
                    fileopera.Add("av", 1);
                }
                // Removes the leading dot from the extension. For a path with no extension,
                // GetExtension returns "", Substring(1) throws, and the failure is reported
                // through OnUpLoadEvent.
                fileopera.Add("ft", Path.GetExtension(filepath).Substring(1));
                fileopera.Add("fs", filesize);
                fileopera.Add("m5", SysHandler.getMD5Fileinfo(data));
                fileoper.Add("ct", fileopera);
                DataPacketEncoder fileoperdata = new DataPacketEncoder(MessageType.FILEOPERREQ, false, fileoper, null);
                fileoperdata.encode(MessageDispatcher.imSession.getAesKey(), MessageDispatcher.imSession.getAesIV(), MessageDispatcher.imSession.getAesIV());
                fileoperdata.setMessageID(uuid);
                DataPacketDecoder fileoperjson = MessageDispatcher.transMessage(fileoperdata);
                if ((fileoperjson == null) || (fileoperjson.getMessageType() != MessageType.FILEOPERRESP))
                {
                    throw new System.IO.IOException("服务器连接哪去了！");
                }
                else if (fileoperjson.isEncrypt() == false)
                {
                    throw new System.IO.IOException("必须加密，不加密关闭！");
                }
                JObject fileoperdecoder = fileoperjson.getJObject();
                int fileoperak = Convert.ToInt32(fileoperdecoder["ak"].ToString());
                // A non-zero ak re-queues the upload and ends this attempt.
                if (fileoperak != 0)
                {
                    //加入队列
                    uploadfile.Enqueue(hashtable);
                    return;
                }
                JObject fileoperdecoderct = JObject.Parse(fileoperdecoder["ct"].ToString());
                string fileuri = fileoperdecoderct["fu"].ToString();
                // When "pictype" is present, OnUpLoadAbEvent gets the local path and the server
                // URI before any bytes are sent.
                if (hashtable["pictype"] != null)
                {
                    DownFileTask.onUpLoadAbEvent(filepath, fileuri);
                }
                JObject fileopersend = new JObject();
                string OID1 = LYUUID.randomUUID();
                fileopersend.Add("oi", OID1);
                fileopersend.Add("cd", 1902);
                JObject fileopersendct = new JObject();
                fileopersendct.Add("fu", fileuri);//最好存储fo1、ss1
                //fo 第几个包
                //ss 每个包有多大
                double count = Math.Ceiling(filesize * 1d / FileHandler.filesize);
                int i = 0;
                bool islastdata;
                byte[] chunkdata;
                // Chunk i starts at offset i×F and holds F bytes; the last chunk holds the rest
                // and carries "ed": 1. With F = 100, a 250-byte file sends 100, 100, then 50. A
                // 200-byte file sends 100, 100, then a 0-byte last chunk. An empty file sends a
                // single empty last chunk.
                do
                {
                    islastdata = false;
                    if (fileopersendct["fo"] != null)
                    {
                        fileopersendct.Remove("fo");
                    }
                    fileopersendct.Add("fo", i * FileHandler.filesize);
                    long size1 = (i + 1) * FileHandler.filesize;
                    if (fileopersendct["ss"] != null)
                    {
                        fileopersendct.Remove("ss");
                    }
                    if (filesize < size1)//剩余的数据
                    {
                        fileopersendct.Add("ss", Convert.ToInt32(filesize - i * FileHandler.filesize));
                        fileopersendct.Add("ed", 1);//最后一次
                        islastdata = true;
                    }
                    else
                    {
                        fileopersendct.Add("ss", FileHandler.filesize);
                    }
                    chunkdata = new byte[Convert.ToInt32(fileopersendct["ss"].ToString())];
                    Array.Copy(data, Convert.ToInt32(fileopersendct["fo"].ToString()), chunkdata, 0, chunkdata.Length);
                    i++;
                    // "ct" is attached only once. Later passes change fileopersendct in place, and
                    // that same object is serialized on each send.
                    if (fileopersend["ct"] == null)
                    {
                        fileopersend.Add("ct", fileopersendct);
                    }
                    Log.Debug("图片上传" + fileopersendct.ToString());
                    fileoperdata = new DataPacketEncoder(MessageType.FILEOPERREQ, false, fileopersend, chunkdata);
                    fileoperdata.encode(MessageDispatcher.imSession.getAesKey(), MessageDispatcher.imSession.getAesIV(), MessageDispatcher.imSession.getAesIV());
                    // Every chunk reuses the message ID OID1.
                    fileoperdata.setMessageID(OID1);
                    // Chunk replies are checked only for message type and encryption. Their "ak"
                    // is not read, so sending goes on to the last chunk.
                    fileoperjson = MessageDispatcher.transMessage(fileoperdata);
                    if ((fileoperjson == null) || (fileoperjson.getMessageType() != MessageType.FILEOPERRESP))
                    {
                        throw new System.IO.IOException("服务器连接哪去了！");
                    }
                    else if (fileoperjson.isEncrypt() == false)
                    {
                        throw new System.IO.IOException("必须加密，不加密关闭！");
                    }
                } while (!islastdata);
                // Success is reported only after the reply to the last chunk has passed both
                // checks.
                onUpLoadEvent("", fileuri);

            }
            catch (Exception ex)
            {
                // Any failure, including a file read error or a bad reply, is reported with an
                // empty URI and then logged.
                onUpLoadEvent(ex.Message, "");
                Log.Error("上传文件异常", ex);
            }
            finally
            {
                // The upload slot is always released here, whether the upload succeeded or failed.
                // Downloads release theirs through Downfiletask, or downrun's catch on failure.
                lock (DownFileTask.uploadLock)
                {
                    DownFileTask.uploadfilecount--;
                }
            }
        }



        /// <summary>
        /// Sends a PUBLISH request with code 301 and "ct": {"avu": url}, and expects a PUBACK
        /// reply. Every error, including a missing reply, is logged and not rethrown, so the caller
        /// sees no failure.
        /// </summary>
        private static void upfileinfo(Hashtable ht, string url)
        {
            try
            {
                JObject publishreq = new JObject();
                string uuid = LYUUID.randomUUID();
                publishreq.Add("oi", uuid);
                publishreq.Add("cd", 301);
                JObject publishreqct = new JObject();
                publishreqct.Add("avu", url);
                publishreq.Add("ct", publishreqct);
                DataPacketEncoder publishData = new DataPacketEncoder(MessageType.PUBLISH, false, publishreq, null);
                publishData.encode(MessageDispatcher.imSession.getAesKey(), MessageDispatcher.imSession.getAesIV(), MessageDispatcher.imSession.getAesIV());
                publishData.setMessageID(uuid);
                DataPacketDecoder publishjson = MessageDispatcher.transMessage(publishData);
                if ((publishjson == null) || (publishjson.getMessageType() != MessageType.PUBACK))
                {
                    throw new System.IO.IOException("服务器连接哪去了！");
                }
                else if (publishjson.isEncrypt() == false)
                {
                    throw new System.IO.IOException("必须加密，不加密关闭！");
                }
                JObject publishjsonr = publishjson.getJObject();
                int publishjsonak = Convert.ToInt32(publishjsonr["ak"].ToString());
            }
            catch (Exception ex)
            {
                Log.Error("上传用户头像异常", ex);
            }
        }



    }
}
