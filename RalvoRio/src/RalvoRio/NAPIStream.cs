/*
 * Presents one remote file as a seekable stream that reads and writes through web-relay HTTP
 * endpoints (initreplica, readreplica, directdownload, resumebinaryupload, setreplicalength,
 * finishbinaryupload), with XML status replies driving the retries. Writes run inside a
 * transaction whose ID is fetched lazily from initreplica into Replica_ID and committed by Close
 * through finishbinaryupload. Any write sets HadWrite, which switches later reads to the
 * transaction. When the owning process path ends in \explorer.exe, writes collect in a contiguous,
 * offset-sorted Write_Buffer and go up as one request when it passes about 1 MiB, on a
 * non-contiguous write, or on Flush, Close or Dispose. Before any write, Explorer reads come from
 * directdownload through a cache of at most two windows of up to 80 MiB each. Other processes
 * upload every write at once and read through the transaction even before writing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using System.Threading.Tasks;

namespace RalvoRio
{
    /// <summary>
    /// An instance keeps per-handle state (position, length, transaction ID and both buffers)
    /// without locking. The only lock is the static locker1, taken by the two Write_Buffer_Check
    /// methods and shared by every instance in the process.
    /// </summary>
    public class NAPIStream
    {
        /// <summary>
        /// Transaction ID returned by initreplica and sent as tx= on every transaction request.
        /// Empty means no transaction is open, and the methods that need one call API_initreplica
        /// lazily. Close clears it only after a successful finish, and an upload status of "251"
        /// replaces it with a new ID.
        /// </summary>
        private string Replica_ID = "";
        /// <summary>
        /// Sent as fi= to directdownload and as entryid in the getentryinfo body; initreplica
        /// receives it only when it parses as a number.
        /// </summary>
        private string Stream_FileID = "";
        private string Stream_ParentFolderID = "";
        /// <summary>
        /// Only the file-name part goes to the server (na= in initreplica), while the full path,
        /// lowercased, feeds the hash in TempFile_GetHashFileName.
        /// </summary>
        private string Stream_Path = "";
        public string FullPath { get { return Stream_Path; } }
        private string Stream_UID = "";
        /// <summary>
        /// Sent as tk= on relay requests (as a path segment for directdownload) and inside the
        /// getentryinfo body.
        /// </summary>
        private string Stream_TOKEN = "";
        /// <summary>
        /// Passed to initreplica as the creationtime attribute; when empty, the current Unix time
        /// is sent instead.
        /// </summary>
        private string Stream_CreationTime = "";
        private SAPI_Data SAPIDATA;
        private QuickLOG QAL;

        /// <summary>
        /// Moved by the byte counts that reads and writes report rather than set from the offsets
        /// callers pass, and set directly by Position and Seek.
        /// </summary>
        private long inPosition;
        /// <summary>
        /// Starts as the length given to the constructor and changes only on a successful SetLength
        /// or through the getentryinfo refresh in Read_Buffer_Check, so writes past the end leave
        /// it as it was.
        /// </summary>
        private long inLength;
        /// <summary>
        /// Access mask tested bit by bit in CanRead and CanWrite; through CanWrite it also affects
        /// the hashed file name.
        /// </summary>
        private int DesiredAccess;
        /// <summary>
        /// Computed on first use and cached. TempFile_GetHashFileName stores into inHashedFileName
        /// itself, and if hashing throws the field stays empty, so the next read of this property
        /// tries again.
        /// </summary>
        public string hashedFileName
        {
            get
            {
                if (string.IsNullOrEmpty(inHashedFileName))
                {
                    inHashedFileName = TempFile_GetHashFileName();
                }
                return inHashedFileName;
            }
        }
        private string inHashedFileName = "";

        /// <summary>
        /// Set to false whenever API_initreplica opens a transaction and then to the outcome of
        /// API_finishbinaryupload, so it reads false from the moment a transaction opens until a
        /// finish succeeds.
        /// </summary>
        public bool isApiFinishOK = true;
        /// <summary>
        /// Set to true by API_finishbinaryupload whenever the reply lacks a success status; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool isApiUploadFail_ServerLimit = false;

        /// <summary>
        /// Lowercased with the invariant culture at construction so that isExplorerTypeOP can
        /// compare it against a lowercase suffix.
        /// </summary>
        private string OP_ProcessName = "";
        /// <summary>
        /// Upper bound that SetLength checks before any request; 0 or a negative value turns the
        /// check off.
        /// </summary>
        private long CloudMaxFileSize = 0;

        /// <summary>
        /// Timestamps taken around the Explorer read path's Read_Buffer_Check. A gap above 20000
        /// ticks (2 ms at 100 ns per tick) is logged.
        /// </summary>
        private System.DateTime lognow1;
        private System.DateTime lognow2;

        /// <summary>
        /// SetLength returns this both when the new length exceeds CloudMaxFileSize and when
        /// setreplicalength keeps failing, so a caller cannot tell the two cases apart by the code.
        /// </summary>
        private const uint ERROR_FILE_TOO_LARGE = 223;
        private const int ERROR_WRITE_PROTECT = 19;

        /// <summary>
        /// Holds whether the most recent SetLength call succeeded.
        /// </summary>
        private bool SetLengthOK;
        /// <summary>
        /// Request object shared by API_GetEntryinfo_Size and API_DirectDownload. Each call
        /// replaces it, and API_DirectDownload aborts it and sets it to null at the end of each
        /// loop pass when reuseWC is false.
        /// </summary>
        private HttpWebRequest wc;
        /// <summary>
        /// The recordedchecksum from the latest initreplica reply that carried one; when non-empty
        /// it is sent as lsg= to finishbinaryupload.
        /// </summary>
        private string ServerCheckSum = "";

        /// <summary>
        /// All work is delegated to init_Stream; the ref parameters are only read, never assigned.
        /// </summary>
        public NAPIStream(string FileID, string ParentFolderID, string inPath, string UID, string TOKEN, string CreationTime, long fileLen, bool isG,
            ref SAPI_Data inSAPIDATA, int inDesiredAccess, string OPProcessName, long MaxFileSize,
             ref QuickLOG inQAL)
        {
            init_Stream(FileID, ParentFolderID, inPath, UID, TOKEN, CreationTime, fileLen, isG, ref inSAPIDATA, inDesiredAccess, OPProcessName, MaxFileSize, ref inQAL);
        }
        private bool Stream_isG;
        /// <summary>
        /// Stores the arguments without validating them. A null inSAPIDATA is what later makes
        /// CheckStreamInit throw, and a null OPProcessName throws here at ToLower.
        /// </summary>
        private void init_Stream(string FileID, string ParentFolderID, string inPath, string UID, string TOKEN,
            string CreationTime, long fileLen, bool isG,
            ref SAPI_Data inSAPIDATA, int inDesiredAccess, string OPProcessName, long MaxFileSize,
             ref QuickLOG inQAL)
        {
            Stream_FileID = FileID;
            Stream_ParentFolderID = ParentFolderID;
            Stream_Path = inPath;
            Stream_UID = UID;
            Stream_TOKEN = TOKEN;
            Stream_CreationTime = CreationTime;

            inLength = fileLen;
            Stream_isG = isG;

            SAPIDATA = inSAPIDATA;
            QAL = inQAL;
            DesiredAccess = inDesiredAccess;

            OP_ProcessName = OPProcessName.ToLower(CultureInfo.InvariantCulture);
            CloudMaxFileSize = MaxFileSize;

        }
        /// <summary>
        /// Guard at the start of the stream members. SAPIDATA is the only state checked because
        /// every request builds its URL and headers from it.
        /// </summary>
        private void CheckStreamInit()
        {
            if (SAPIDATA == null)
            {
                throw new Exception("Call init_Stream before use NAPIStream!!");
            }
        }


        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            CheckStreamInit();
            throw new NotImplementedException();
        }
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            CheckStreamInit();
            throw new NotImplementedException();
        }
        public int EndRead(IAsyncResult asyncResult)
        {
            CheckStreamInit();
            throw new NotImplementedException();
        }
        public void EndWrite(IAsyncResult asyncResult)
        {
            CheckStreamInit();
            throw new NotImplementedException();
        }

        /// <summary>
        /// Result of API_readreplica: status is true after a 2xx reply, and bytesProcessed counts
        /// the body bytes actually received, which can be fewer than asked for.
        /// </summary>
        private struct API_readreplica_Return
        {
            public bool status;
            public long bytesProcessed;
        }


        /// <summary>
        /// Result of API_DirectDownloadNAsync: buffer has the requested length and readCount tells
        /// how much of it was filled.
        /// </summary>
        private struct DirectDownloadN_Return
        {
            public long readCount;
            public byte[] buffer;
        }
        /// <summary>
        /// One cached directdownload window: startPos is its file offset and inBuffer holds the
        /// bytes received, already shortened when the server sent fewer than asked.
        /// </summary>
        private struct Read_Buffer_item
        {
            public long startPos;
            public byte[] inBuffer;
        }
        /// <summary>
        /// Keyed by DateTime.Now.Ticks at insertion, so index 0 holds the oldest window, which the
        /// eviction in Read_Buffer_Check removes first.
        /// </summary>
        private SortedList<long, Read_Buffer_item> Read_Buffer = new SortedList<long, Read_Buffer_item>();
        /// <summary>
        /// At most this many windows remain cached when Read_Buffer_Check returns.
        /// </summary>
        private long Read_Buffer_MaxCount = 2;

        /// <summary>
        /// Size of each directdownload window: 80 × 1024 × 1024 = 83,886,080 bytes, clipped at the
        /// known end of the file.
        /// </summary>
        private long Read_Buffer_MaxSize = 80 * (1024 * 1024);

        private static object locker2 = new object();
        /// <summary>
        /// Static, so every NAPIStream in the process shares this one lock; it serializes
        /// Write_Buffer_Check across all open files, not only within this stream.
        /// </summary>
        private static object locker1 = new object();

        /// <summary>
        /// Fills buffer from index 0 with up to count bytes taken from the given file offset,
        /// returns the number delivered and advances inPosition by the same amount. The path
        /// depends on two things: whether this stream has been written to (HadWrite) and whether
        /// the owning process is Explorer. Failures are only logged and show up as a short or zero
        /// count.
        /// </summary>
        public int Read(byte[] buffer, long offset, long count)
        {
            CheckStreamInit();

            long WriteBuffer_startPos;
            int isend;
            if (HadWrite)
            {
                if (isExplorerTypeOP())
                {
                    //==================================================
                    //有寫入，使用WriteBuffer...後來優化使用檢查
                    WriteBuffer_startPos = 0;
                    // Pending chunks are uploaded first so the transaction holds the latest bytes.
                    // Chunks remain in Write_Buffer only if that upload fails, and the loop below
                    // then serves them from memory.
                    Write_Buffer_Check();
                    long allReadBytes = 0;

                    if (offset < WriteBuffer_startPos)
                    {
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            QAL.Add_QuickLOG("Read Replica_ID null 1 !!!");
                        }
                        else
                        {
                            if (API_readreplica(ref buffer, offset, WriteBuffer_startPos - offset).status)
                            {
                                allReadBytes = WriteBuffer_startPos - offset;
                                inPosition = inPosition + allReadBytes;
                            }
                            else
                            {
                                QAL.Add_QuickLOG("API_readreplica ERR 1 !!!");
                            }
                        }
                    }

                    if (allReadBytes < count)
                    {
                        // Write_Buffer is sorted by offset, and a chunk contributes only when the
                        // current position (offset + allReadBytes) lies inside it. Example: a
                        // chunk at key 100 holding 50 bytes, with offset 120 and nothing read yet,
                        // gives chunkSkip 20, so up to 30 bytes are copied from chunk index 20.
                        for (isend = 0; isend <= Write_Buffer.Count - 1; isend++)
                        {
                            byte[] chunk = (byte[])(Write_Buffer.GetByIndex(isend));
                            long chunkSkip = offset + allReadBytes - (long)(Write_Buffer.GetKey(isend));
                            if ((chunkSkip < 0) || (chunkSkip >= chunk.Length))
                            {
                                continue;
                            }
                            // The rest of the chunk is shorter than what is still needed, so all
                            // of it is copied and the loop moves on to the next chunk.
                            if (chunk.Length - chunkSkip < count - allReadBytes)
                            {
                                Array.Copy(chunk, chunkSkip, buffer, allReadBytes, chunk.Length - chunkSkip);

                                allReadBytes = allReadBytes + (chunk.Length - chunkSkip);
                                inPosition = inPosition + (chunk.Length - chunkSkip);
                            }
                            else
                            {
                                Array.Copy(chunk, chunkSkip, buffer, allReadBytes, count - allReadBytes);
                                inPosition = inPosition + (count - allReadBytes);
                                allReadBytes = allReadBytes + (count - allReadBytes);
                            }

                            if (allReadBytes >= count)
                            {
                                break;
                            }
                        }
                    }

                    // Bytes the buffered chunks did not cover are fetched from the transaction.
                    // readreplica copies to the start of its target, so a separate restBuffer is
                    // filled and then placed at allReadBytes.
                    if (allReadBytes < count)
                    {
                        // This branch never opens a transaction itself, so without a Replica_ID
                        // only buffered chunks can supply bytes.
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            QAL.Add_QuickLOG("Read Replica_ID null  2 !!!");
                        }
                        else
                        {
                            byte[] restBuffer = new byte[count - allReadBytes];
                            API_readreplica_Return restRet = API_readreplica(ref restBuffer, offset + allReadBytes, count - allReadBytes);
                            if (restRet.status)
                            {
                                Array.Copy(restBuffer, 0, buffer, allReadBytes, restRet.bytesProcessed);
                                inPosition = inPosition + restRet.bytesProcessed;
                                allReadBytes = allReadBytes + restRet.bytesProcessed;
                            }
                            else
                            {
                                QAL.Add_QuickLOG("API_readreplica ERR 2 !!!");
                            }
                        }
                    }
                    return (int)allReadBytes;
                }
                else
                {
                    //==================================================
                    //有寫入，使用Replica_ID
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        // The non-Explorer write branch opens the transaction here when none is
                        // open, trying initreplica twice.
                        Replica_ID = API_initreplica();
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            Replica_ID = API_initreplica();
                        }
                    }

                    long replicaBytes = 0;
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        QAL.Add_QuickLOG("Read Replica_ID null  2 !!!");
                    }
                    else
                    {
                        // The caller's buffer can be passed straight through because readreplica
                        // copies to index 0, which is where Read fills it.
                        API_readreplica_Return replicaRet = API_readreplica(ref buffer, offset, count);
                        if (replicaRet.status)
                        {
                            replicaBytes = replicaRet.bytesProcessed;
                            inPosition = inPosition + replicaBytes;
                        }
                        else
                        {
                            QAL.Add_QuickLOG("API_readreplica ERR 3 !!!");
                        }
                    }
                    // The bytes readreplica returned are reported. A failure reports 0 and
                    // inPosition does not move.
                    return (int)replicaBytes;
                }
            }
            else
            {
                if (isExplorerTypeOP())
                {
                    lognow1 = System.DateTime.Now;
                    // With no write yet, Explorer reads go to directdownload through the window
                    // cache and never open a transaction.
                    long RetcountExp = Read_Buffer_Check(ref buffer, offset, count);
                    lognow2 = System.DateTime.Now;
                    if (lognow2.Ticks - lognow1.Ticks > 20000)
                    {
                        QAL.Add_QuickLOG("============================Read_Buffer_Check1 " + (lognow2.Ticks - lognow1.Ticks));
                    }
                    inPosition = inPosition + RetcountExp;
                    return (int)RetcountExp;
                }
                else
                {
                    // Reads from other processes open a transaction even before any write, with up
                    // to three initreplica attempts; Close will then finish that transaction.
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        Replica_ID = API_initreplica();
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            Replica_ID = API_initreplica();
                            if (string.IsNullOrEmpty(Replica_ID))
                            {
                                Replica_ID = API_initreplica();
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        QAL.Add_QuickLOG("Read Replica_ID null  3 !!!");
                        return 0;
                    }
                    else
                    {
                        API_readreplica_Return replicaRet = API_readreplica(ref buffer, offset, count);
                        if (replicaRet.status)
                        {
                            inPosition = inPosition + replicaRet.bytesProcessed;
                            return (int)replicaRet.bytesProcessed;
                        }
                        else
                        {
                            QAL.Add_QuickLOG("API_readreplica ERR 4 !!!");
                        }

                    }
                    return 0;
                }

            }

        }

        /// <summary>
        /// Reads the byte at Position and advances Position by one only when a byte came back. On
        /// any failure it returns 0, which cannot be told apart from a zero byte, and Position
        /// stays where it was.
        /// </summary>
        public int ReadByte()
        {
            CheckStreamInit();
            byte[] readbuf = new byte[1];
            if (HadWrite)
            {
                if (string.IsNullOrEmpty(Replica_ID))
                {
                    Replica_ID = API_initreplica();
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        Replica_ID = API_initreplica();
                    }
                }
                // The buffered run is uploaded first; unlike Read, the byte is then always taken
                // from readreplica, and buffered chunks are not consulted.
                if (isExplorerTypeOP())
                {
                    Write_Buffer_Check();
                }

                if (string.IsNullOrEmpty(Replica_ID))
                {
                    QAL.Add_QuickLOG("Read Replica_ID null  4 !!!");
                }
                else
                {
                    if (API_readreplica(ref readbuf, Position, 1).status)
                    {
                        Position += 1;
                    }
                }
            }
            else
            {
                // Without a write, every process reads the byte through the directdownload window
                // cache, whereas Read sends non-Explorer processes to the transaction.
                long RetCount = Read_Buffer_Check(ref readbuf, Position, 1);
                Position = Position + RetCount;
            }

            return readbuf[0];
        }



        /// <summary>
        /// No range check: any value, negative or past Length, is stored and later used as the
        /// offset for ReadByte and WriteByte.
        /// </summary>
        public long Position
        {
            get
            {
                CheckStreamInit();

                return inPosition;
            }
            set
            {
                CheckStreamInit();
                inPosition = value;
            }
        }

        /// <summary>
        /// Returns the new position. SeekOrigin.End subtracts offset from the length, so a positive
        /// offset moves back from the end: a length of 1000 with offset 10 gives 990. No bounds are
        /// checked and no request is made.
        /// </summary>
        public long Seek(long offset, SeekOrigin origin)
        {
            CheckStreamInit();

            if (origin == SeekOrigin.Begin)
            {
                inPosition = offset;
            }
            else if (origin == SeekOrigin.Current)
            {
                inPosition = inPosition + offset;
            }
            else if (origin == SeekOrigin.End)
            {
                inPosition = inLength - offset;
            }
            else
            {
                // Reached only for a value outside the SeekOrigin members, which is treated like
                // Begin.
                inPosition = offset;
            }
            return inPosition;
        }


        /// <summary>
        /// Fills inbuffer from index 0 with up to count bytes starting at Offset, first from cached
        /// windows and then by downloading new windows, and returns the number of bytes filled. At
        /// most three downloads happen per call, so a request larger than three windows can come
        /// back short. Any exception ends the work and returns 0, even if bytes were already
        /// copied, because RetCount is set only after the download loop.
        /// </summary>
        private long Read_Buffer_Check(ref byte[] inbuffer, long Offset, long count)
        {
            long RetCount = 0;
            try
            {
                long waitingBuffer = 0;

                //=====================
                //buffer紀錄上一次讀取多餘的內容，這次優先使用。
                if ((waitingBuffer < count) && (Read_Buffer.Count > 0))
                {
                    // Windows are scanned in insertion order, and each one containing the current
                    // position contributes, so a read that spans two cached windows can be served
                    // without a download.
                    for (int ii = 0; ii < Read_Buffer.Count; ii++)
                    {
                        Read_Buffer_item rbi = Read_Buffer.Values[ii];
                        long rBufferEndPos = rbi.startPos + rbi.inBuffer.Length;
                        long tmpStartPos = Offset;
                        if (waitingBuffer > 0)
                        {
                            tmpStartPos = Offset + waitingBuffer;
                        }

                        // The end test is inclusive. A position exactly at a window's end matches,
                        // but the clamp below then gives a copy count of 0.
                        if ((tmpStartPos >= rbi.startPos) && (tmpStartPos <= rBufferEndPos))
                        {
                            long copycount = rbi.inBuffer.Length;
                            if (count - waitingBuffer < copycount)
                            {
                                copycount = count - waitingBuffer;
                            }

                            // Clamps the copy to what the window still holds past the starting
                            // point. Example: window at 0 with 100 bytes, Offset 40, count 100:
                            // copycount starts at 100 and becomes 100 - 40 + 0 = 60, so 60 bytes
                            // are copied from window index 40.
                            if (tmpStartPos - rbi.startPos + copycount > rbi.inBuffer.Length)
                            {
                                copycount = rbi.inBuffer.Length - tmpStartPos + rbi.startPos;
                            }
                            try
                            {
                                Array.Copy(rbi.inBuffer, tmpStartPos - rbi.startPos, inbuffer, waitingBuffer, copycount);
                                waitingBuffer += copycount;
                            }
                            catch
                            {
                            }

                        }

                    }
                }

                //檢查讀取盤cache的長度
                if (count > this.Length)
                {
                    // Runs only when count exceeds the known length. getentryinfo returns "0" on
                    // failure and also for an empty file, so up to four calls are made before
                    // giving up. A value that does not convert leaves inLength as it was.
                    string ret = "0";
                    int retc = 0;
                    while (ret == "0")
                    {
                        retc++;
                        ret = API_GetEntryinfo_Size();
                        if (ret != "0")
                        {
                            break;
                        }
                        if (retc > 3)
                        {
                            break;
                        }
                    }


                    try
                    {
                        this.inLength = Convert.ToInt64(ret);
                    }
                    catch (Exception)
                    {

                    }
                }
                //=======================================================

                //如果是沒讀到的話.且沒有Read for write的話.使用資源下載。
                int trycount = 0;
                // Up to three attempts. trycount rises on success as well as on failure, so this
                // also limits how many windows one call can download.
                while ((waitingBuffer < count) && (trycount < 3))
                {
                    trycount++;

                    long tmpStartPos = Offset;
                    if (waitingBuffer > 0)
                    {
                        tmpStartPos = Offset + waitingBuffer;
                    }

                    // The window starts at the current position and runs 80 MiB or to the known
                    // end. At or past the end iReadLen is zero or negative, and a negative size
                    // makes the array allocation throw, which the outer catch turns into a return
                    // of 0.
                    long iReadLen = Read_Buffer_MaxSize;
                    if (tmpStartPos + Read_Buffer_MaxSize > this.Length)
                    {
                        iReadLen = this.Length - tmpStartPos;
                    }

                    Read_Buffer_item rbin = new Read_Buffer_item();
                    rbin.inBuffer = new byte[iReadLen];
                    rbin.startPos = tmpStartPos;
                    // The struct field is passed by ref, so when fewer bytes arrive
                    // API_DirectDownload can replace rbin.inBuffer with a shortened array before
                    // the window is cached.
                    if (API_DirectDownload(ref rbin.inBuffer, tmpStartPos, iReadLen, false))
                    {
                        // If two windows are added within the same tick, the key repeats and
                        // SortedList.Add throws, which ends the call through the outer catch.
                        Read_Buffer.Add(System.DateTime.Now.Ticks, rbin);

                        long copycount = rbin.inBuffer.Length;
                        if (count - waitingBuffer < copycount)
                        {
                            copycount = count - waitingBuffer;
                        }
                        Array.Copy(rbin.inBuffer, 0, inbuffer, waitingBuffer, copycount);
                        waitingBuffer += copycount;

                    }
                }
                RetCount = waitingBuffer;
            }
            catch
            {
            }

            try
            {
                // The oldest windows are dropped until at most Read_Buffer_MaxCount remain, and
                // GC.Collect after each removal forces a collection so the large arrays are
                // reclaimed.
                while (Read_Buffer.Count > Read_Buffer_MaxCount)
                {
                    try
                    {
                        Read_Buffer.RemoveAt(0);
                        GC.Collect();
                    }
                    catch
                    {
                    }
                }
            }
            catch { }
            return RetCount;
        }

        /// <summary>
        /// Explorer's pending writes, keyed by file offset (a boxed long) with private byte[]
        /// copies as values. A chunk is added only when the list is empty or exactly at the end of
        /// the last chunk, so the list always holds one contiguous run starting at GetKey(0).
        /// API_Resumebinaryupload_MBuffer relies on this, sending all chunks back to back under a
        /// single offset.
        /// </summary>
        private SortedList Write_Buffer = new SortedList();
        /// <summary>
        /// Flush threshold of 1024 × 1024 − 1 = 1,048,575 bytes, so a run of exactly 1 MiB already
        /// triggers an upload.
        /// </summary>
        private long Write_Buffer_MaxSize = (1 * 1024 * 1024) - 1;

        /// <summary>
        /// Stores one Explorer write of count bytes at Offset and copies the data so the caller may
        /// reuse its array. A write that continues the run is appended. Any other write first tries
        /// to upload the run, and if that fails, the write is uploaded on its own. A run past
        /// Write_Buffer_MaxSize is uploaded. chunkLost is set only when that separate upload fails.
        /// Exceptions are swallowed, leaving chunkLost false. Returns true when the size limit led
        /// to an upload attempt with a transaction open.
        /// </summary>
        private bool Write_Buffer_Check(ref byte[] inbuffer, long Offset, long count, out bool chunkLost)
        {
            bool RetVal = false;
            chunkLost = false;
            lock (locker1)
            {
                try
                {
                    if (Write_Buffer.Count > 0)
                    {
                        // End offset of the run is the last key plus the last chunk's length.
                        // Example: chunks at 0 and 4096 of 4096 bytes each give 8192, so only a
                        // write at offset 8192 is appended.
                        long nextStartPos = (long)(Write_Buffer.GetKey(Write_Buffer.Count - 1)) + ((byte[])(Write_Buffer.GetByIndex(Write_Buffer.Count - 1))).Length;
                        if (Offset == nextStartPos)
                        {
                            byte[] newbuffer = new byte[count];
                            Array.Copy(inbuffer, newbuffer, count);

                            // A key already at this offset can only hold an empty chunk, which
                            // this one replaces.
                            Write_Buffer[Offset] = newbuffer;
                        }
                        else
                        {
                            // A jump in offset tries to push the whole run first, so that the new
                            // write can start a fresh run.
                            if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                            {
                                Write_Buffer.Clear();
                            }
                            byte[] newbuffer = new byte[count];
                            Array.Copy(inbuffer, newbuffer, count);

                            if (Write_Buffer.Count > 0)
                            {
                                // The pending chunks were not uploaded, so the new chunk is not
                                // joined to them. It is uploaded at its own offset, and then
                                // overlapping buffered bytes take the new values.
                                if (API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, newbuffer, count).status == "0")
                                {
                                    for (int ii = 0; ii < Write_Buffer.Count; ii++)
                                    {
                                        long chunkStart = (long)(Write_Buffer.GetKey(ii));
                                        byte[] chunk = (byte[])(Write_Buffer.GetByIndex(ii));
                                        long ovStart = Math.Max(chunkStart, Offset);
                                        long ovEnd = Math.Min(chunkStart + chunk.Length, Offset + count);
                                        if (ovStart < ovEnd)
                                        {
                                            // Example: a buffered chunk at 1000 holding 500 bytes
                                            // and a new write at 1200 of 100 bytes overlap from
                                            // 1200 to 1300, so newbuffer[0..100) is copied into
                                            // chunk[200..300). A later upload of the run then
                                            // carries the new bytes rather than the older ones.
                                            Array.Copy(newbuffer, ovStart - Offset, chunk, ovStart - chunkStart, ovEnd - ovStart);
                                        }
                                    }
                                }
                                else
                                {
                                    QAL.Add_QuickLOG("resumebinaryupload separate chunk error !!!");
                                    chunkLost = true;
                                }
                            }
                            else
                            {
                                // The run was uploaded and cleared, so this write becomes the
                                // first chunk of a new run.
                                Write_Buffer.Add(Offset, newbuffer);
                            }
                        }
                    }
                    else
                    {
                        byte[] newbuffer = new byte[count];
                        Array.Copy(inbuffer, newbuffer, count);

                        Write_Buffer.Add(Offset, newbuffer);
                    }

                    // The size is summed again over all chunks on every call.
                    long allPool = 0;
                    for (int ii = 0; ii < Write_Buffer.Count; ii++)
                    {
                        allPool += ((byte[])(Write_Buffer.GetByIndex(ii))).Length;
                    }
                    if (allPool > Write_Buffer_MaxSize)
                    {
                        // Without a transaction the run cannot be sent, so it keeps growing past
                        // the limit.
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            QAL.Add_QuickLOG("Resumebinaryupload_MBuffer Replica_ID null  1 !!!");
                        }
                        else
                        {
                            if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                            {
                                Write_Buffer.Clear();
                            }

                            RetVal = true;
                        }
                    }
                }
                catch
                {
                }
            }

            return RetVal;
        }


        /// <summary>
        /// True only when the process path ends in "\explorer.exe"; a bare "explorer.exe" with no
        /// directory does not match. The result selects buffered writes and cached downloads
        /// throughout the class.
        /// </summary>
        private bool isExplorerTypeOP()
        {
            if (OP_ProcessName.EndsWith("\\explorer.exe"))
            {
                return true;
            }

            return false;
        }

        private bool isOffficeTypeOP()
        {
            return false;
        }

        /// <summary>
        /// Uploads the pending run under locker1 and clears it when the server answers "0". With no
        /// transaction it only logs and keeps the chunks, and an empty Write_Buffer makes no
        /// request.
        /// </summary>
        private bool Write_Buffer_Check()
        {
            bool RetVal = false;
            lock (locker1)
            {
                try
                {
                    if (Write_Buffer.Count > 0)
                    {
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            QAL.Add_QuickLOG("Resumebinaryupload_MBuffer Replica_ID null  2 !!!");
                        }
                        else
                        {
                            if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                            {
                                Write_Buffer.Clear();
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return RetVal;
        }



        /// <summary>
        /// Writes count bytes from buffer at Offset and advances inPosition by the bytes reported
        /// written, not to Offset + count. A transaction is opened first, with up to two
        /// initreplica attempts. If none opens, nothing is sent and inPosition does not move.
        /// Because the method returns void, a caller can detect failure only by Position not
        /// advancing.
        /// </summary>
        public void Write(byte[] buffer, long Offset, long count)
        {

            // HadWrite is set before anything can fail, so even a write that sends nothing
            // switches later reads to the transaction path.
            HadWrite = true;

            CheckStreamInit();

            if (string.IsNullOrEmpty(Replica_ID))
            {
                Replica_ID = API_initreplica();
                if (string.IsNullOrEmpty(Replica_ID))
                {
                    Replica_ID = API_initreplica();
                }
            }

            if (!string.IsNullOrEmpty(Replica_ID))
            {
                Resumebinaryupload_Return rback = new Resumebinaryupload_Return();
                if (isExplorerTypeOP())
                {
                    // Explorer writes are only buffered here. They are reported as fully written
                    // before any upload happens, unless a chunk that could not be buffered also
                    // failed to upload.
                    bool chunkLost;
                    Write_Buffer_Check(ref buffer, Offset, count, out chunkLost);

                    rback.status = "0";
                    rback.WriteBytes = chunkLost ? 0 : count;
                }
                else
                {
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  1 !!!");
                    }
                    else
                    {
                        // Each API_Resumebinaryupload call already makes up to three attempts.
                        // This loop adds up to three more calls while the result is not "0", so
                        // one write can cost up to twelve requests.
                        rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, buffer, count);
                        int reTryc = 0;
                        while ((rback.status != "0") && reTryc < 3)
                        {
                            // Status "251" makes the loop open a new transaction before retrying,
                            // and the retry goes to the new Replica_ID.
                            if (rback.status == "251")
                            {
                                Replica_ID = API_initreplica();
                            }
                            if (string.IsNullOrEmpty(Replica_ID))
                            {
                                QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  2 !!!");
                            }
                            else
                            {
                                rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, buffer, count);
                            }
                            reTryc++;
                        }
                    }
                }

                // WriteBytes stays 0 unless the upload or the buffering succeeded, so a failed
                // write leaves inPosition unchanged.
                inPosition += rback.WriteBytes;
            }
        }


        /// <summary>
        /// Same flow as Write, for unmanaged memory. count bytes are first copied out of buffer
        /// into a managed array, so the pointer needs to stay valid only until this call returns.
        /// </summary>
        public void WriteIntPtr(IntPtr buffer, long Offset, int count)
        {
            HadWrite = true;
            CheckStreamInit();

            if (string.IsNullOrEmpty(Replica_ID))
            {
                Replica_ID = API_initreplica();
                if (string.IsNullOrEmpty(Replica_ID))
                {
                    Replica_ID = API_initreplica();
                }
            }
            if (!string.IsNullOrEmpty(Replica_ID))
            {
                Resumebinaryupload_Return rback = new Resumebinaryupload_Return();
                byte[] newInBuffer = new byte[count];

                Marshal.Copy(new IntPtr(buffer.ToInt64()), newInBuffer, 0, count);                    

                if (isExplorerTypeOP())
                {
                    bool chunkLost;
                    Write_Buffer_Check(ref newInBuffer, Offset, count, out chunkLost);

                    rback.status = "0";
                    rback.WriteBytes = chunkLost ? 0 : count;
                    
                }
                else
                {
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
                        QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  1 !!!");
                    }
                    else
                    {
                        rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, newInBuffer, count);
                        int reTryc = 0;
                        while ((rback.status != "0") && reTryc < 3)
                        {
                            if (rback.status == "251")
                            {
                                Replica_ID = API_initreplica();
                            }
                            if (string.IsNullOrEmpty(Replica_ID))
                            {
                                QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  2 !!!");
                            }
                            else
                            {
                                rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, newInBuffer, count);
                            }
                            reTryc++;
                        }
                    }
                }

                inPosition += rback.WriteBytes;

            }

        }




        private bool HadWrite = false;

        /// <summary>
        /// Writes one byte at inPosition rather than at a caller's offset and uploads it at once,
        /// even for Explorer, so it never passes through Write_Buffer. Only one initreplica attempt
        /// is made, and retries follow the same "251" rule as Write.
        /// </summary>
        public void WriteByte(byte value)
        {
            HadWrite = true;
            CheckStreamInit();

            if (string.IsNullOrEmpty(Replica_ID))
            {
                Replica_ID = API_initreplica();
            }
            if (!string.IsNullOrEmpty(Replica_ID))
            {
                byte[] mybuffer = new byte[1];
                mybuffer[0] = value;

                if (string.IsNullOrEmpty(Replica_ID))
                {
                    QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  3 !!!");
                }
                else
                {
                    Resumebinaryupload_Return rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, inPosition, mybuffer, 1);
                    int reTryc = 0;
                    while ((rback.status != "0") && reTryc < 3)
                    {
                        if (rback.status == "251")
                        {
                            Replica_ID = API_initreplica();
                        }
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
                            QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  4 !!!");
                        }
                        else
                        {
                            rback = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, inPosition, mybuffer, 1);
                        }
                        reTryc++;
                    }
                    // A failed upload leaves WriteBytes at 0, so the position moves only after
                    // success.
                    inPosition = inPosition + rback.WriteBytes;
                }
            }
        }





        /// <summary>
        /// Sets the file length inside the transaction and returns 0 or ERROR_FILE_TOO_LARGE. The
        /// size limit is checked before any request: with CloudMaxFileSize 100, a value of 101
        /// returns at once. A transaction is opened first with a single attempt, and the length
        /// request is sent even if that attempt failed.
        /// </summary>
        public UInt32 SetLength(long value)
        {
            CheckStreamInit();

            if (string.IsNullOrEmpty(Replica_ID))
            {
                Replica_ID = API_initreplica();
            }

            if (CloudMaxFileSize > 0 && value > CloudMaxFileSize)
            {
                return ERROR_FILE_TOO_LARGE;
            }

            return_setreplicalength setReplicalengthReturn = API_setreplicalength(value);
            int retrytimes = 0;
            // Up to seven setreplicalength calls in all: the first plus six in the loop. A 20 ms
            // pause follows each of the first five retries, including one that just succeeded.
            while (!setReplicalengthReturn.SetLenOK)
            {
                retrytimes++;
                setReplicalengthReturn = API_setreplicalength(value);

                if (retrytimes > 5)
                {
                    break;
                }
                System.Threading.Thread.Sleep(20);
            }
            SetLengthOK = setReplicalengthReturn.SetLenOK;

            // Only a confirmed length updates inLength, which Read_Buffer_Check uses to clip its
            // download windows.
            if (SetLengthOK)
            {
                inLength = value;
            }
            else
            {
                return ERROR_FILE_TOO_LARGE;
            }
            return 0;
        }




        /// <summary>
        /// Returns the cached inLength without asking the server.
        /// </summary>
        public long Length
        {
            get
            {
                CheckStreamInit();

                return inLength;
            }
        }


        /// <summary>
        /// Each test needs every bit of its constant set in DesiredAccess, and the first test that
        /// matches returns true; the labels on the tests name the combinations.
        /// </summary>
        public bool CanRead
        {
            get
            {
                CheckStreamInit();

                //open read/write
                if ((DesiredAccess & 131209) == 131209)
                {
                    return true;
                }

                //open read
                if ((DesiredAccess & 131241) == 131241)
                {
                    return true;
                }

                //share read
                if ((DesiredAccess & 1) == 1)
                {
                    return true;
                }

                //open all access
                if ((DesiredAccess & 2032127) == 2032127)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Tested the same way as CanRead, with the first match winning. The result ends the hashed
        /// file name, so the same file opened for writing and for reading gets different names.
        /// </summary>
        public bool CanWrite
        {
            get
            {
                CheckStreamInit();

                //open write
                if ((DesiredAccess & 278) == 278)
                {
                    return true;
                }
                if ((DesiredAccess & 2) == 2)
                {
                    return true;
                }

                if ((DesiredAccess & 4) == 4)
                {
                    return true;
                }

                if ((DesiredAccess & 2) == 2)
                {
                    return true;
                }

                //open all access
                if ((DesiredAccess & 2032127) == 2032127)
                {
                    return true;
                }

                //write delete
                if ((DesiredAccess & 197055) == 197055)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Seeking only moves inPosition and makes no request, since reads and writes take explicit
        /// offsets.
        /// </summary>
        public bool CanSeek
        {
            get
            {
                CheckStreamInit();

                return true;
            }
        }

        public bool CanTimeout
        {
            get
            {
                CheckStreamInit();

                return true;
            }
        }

        private int inWriteTimeout = 30;
        public int WriteTimeout
        {
            get
            {
                CheckStreamInit();

                return inWriteTimeout;
            }
            set
            {
                CheckStreamInit();

                inWriteTimeout = value;
            }
        }

        /// <summary>
        /// For Explorer, buffered chunks are uploaded and finishbinaryupload runs only when none
        /// remain. Replica_ID is cleared only when finish succeeds, so after a failure a
        /// later write reuses the same transaction. If the stream never opened a transaction, Close
        /// makes no request.
        /// </summary>
        public void Close()
        {
            CheckStreamInit();

            if (isExplorerTypeOP())
            {
                if (!string.IsNullOrEmpty(Replica_ID))
                {
                    if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                    {
                        Write_Buffer.Clear();
                    }

                    if (Write_Buffer.Count > 0)
                    {
                        QAL.Add_QuickLOG("finishbinaryupload skipped, buffered chunks remain !!!");
                    }
                    else if (API_finishbinaryupload(Replica_ID))
                    {
                        Replica_ID = "";
                    }
                }
            }
            else
            {
                // Other processes upload each write at once and never fill Write_Buffer, so only
                // the finish is needed.
                if (!string.IsNullOrEmpty(Replica_ID))
                {
                    if (API_finishbinaryupload(Replica_ID))
                    {
                        Replica_ID = "";
                    }
                }
            }
        }



        //Application to flush write_buffer manual
        public void Flush()
        {
            CheckStreamInit();

            // For non-Explorer streams Write_Buffer is empty and this makes no request. Flush
            // never finishes the transaction.
            if (!string.IsNullOrEmpty(Replica_ID))
            {
                if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                {
                    Write_Buffer.Clear();
                }
            }
        }

        /// <summary>
        /// Only uploads Explorer's pending run. It neither finishes the transaction nor clears
        /// Replica_ID, so finishing is left to Close.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            CheckStreamInit();
            if (isExplorerTypeOP())
            {
                if (!string.IsNullOrEmpty(Replica_ID))
                {
                    if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                    {
                        Write_Buffer.Clear();
                    }

                }
            }
        }

        /// <summary>
        /// Value for the x-asc-device-name header: the machine name cut to its first 20 characters,
        /// UTF-8 encoded and then Base64'd. Example: a 25-character ASCII name keeps characters 1
        /// to 20, which become 28 Base64 characters. Returns "" if encoding throws.
        /// </summary>
        private string GetMachineName()
        {
            string u = "";
            string MachineName = System.Environment.MachineName;
            try
            {
                if (MachineName.Length > 20)
                {
                    MachineName = MachineName.Substring(0, 20);
                }
                u = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MachineName));

            }
            catch
            {
            }
            return u;

        }

        /// <summary>
        /// Cache for GetWindowsVersionName, shared by all instances; empty means not read yet or
        /// the last read failed.
        /// </summary>
        private static string nowSystemWinVersionName = "";
        /// <summary>
        /// Reads ProductName from the registry once per process and caches it. If the key is
        /// missing (OpenSubKey returns null) or the value is absent (the int default fails the
        /// string cast), the exception is swallowed, the cache stays empty and the next call reads
        /// the registry again.
        /// </summary>
        public static string GetWindowsVersionName()
        {
            {
                if (string.IsNullOrEmpty(nowSystemWinVersionName))
                {
                    try
                    {
                        nowSystemWinVersionName = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false).GetValue("ProductName", Environment.OSVersion.Version.Major);
                    }
                    catch
                    {
                    }
                }
                return nowSystemWinVersionName;

            }
        }


        /// <summary>
        /// status is the text of &lt;status&gt; in the reply, or null when no reply was parsed;
        /// WriteBytes stays 0 unless status is "0".
        /// </summary>
        private struct Resumebinaryupload_Return
        {
            public string status;
            public long WriteBytes;
        }

        /// <summary>
        /// Uploads the whole pending run as one POST to resumebinaryupload, with
        /// X-Omni-Stream-Offset set to the lowest buffered offset and the chunks written back to
        /// back in offset order. "0" returns WriteBytes equal to the run's total, "4901" retries
        /// (three attempts in all) and any other status stops. The caller clears Write_Buffer; this
        /// method never does. Any exception ends all attempts, because the try surrounds the whole
        /// loop.
        /// </summary>
        private Resumebinaryupload_Return API_Resumebinaryupload_MBuffer(string userToken, bool isG)
        {
            Resumebinaryupload_Return rfa = new Resumebinaryupload_Return();

            bool tryAgain = true;
            string targetUrl_WebRelay = "";

            int retryStart = 0;
            long allCounts = 0;
            for (int i = 0; i <= Write_Buffer.Count - 1; i++)
            {
                allCounts += ((byte[])(Write_Buffer.GetByIndex(i))).Length;
            }
            // When nothing is buffered the method returns before any request, leaving status null.
            // Callers then see a value other than "0" and skip Clear, which is harmless because
            // the buffer is empty anyway.
            if (allCounts == 0)
            {
                return rfa;
            }

            try
            {
                while (tryAgain && (retryStart < 3))
                {
                    retryStart += 1;
                    Stream webStream = null;
                    HttpWebRequest webClient = null;

                    if (webStream == null)
                    {
                        targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/resumebinaryupload/?tk=" + userToken + "&tx=" + Replica_ID;
                        if (isG)
                        {
                            targetUrl_WebRelay += "&igw=1";
                        }
                        // isG becomes true after the first URL is built, so retries always add
                        // igw=1, and the Authorization header below is sent on every attempt, the
                        // first included.
                        isG = true;
                        Uri myuri = new Uri(targetUrl_WebRelay);

                        string responseXML = "<status>0</status>";

                        webClient = (HttpWebRequest)WebRequest.Create(myuri);
                        webClient.Method = "POST";
                        webClient.KeepAlive = true;

                        SAPIDATA.AddProxyToWebClient(ref webClient);

                        // These ServicePointManager settings are process-wide and apply to any
                        // connection the process opens afterwards.
                        System.Net.ServicePointManager.UseNagleAlgorithm = false;
                        System.Net.ServicePointManager.Expect100Continue = false;
                        System.Net.ServicePointManager.CheckCertificateRevocationList = false;
                        System.Net.ServicePointManager.DefaultConnectionLimit = 1000;

                        // -1 is Timeout.Infinite, so a stalled upload blocks the caller without a
                        // time limit.
                        webClient.Timeout = -1;

                        webClient.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                            @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + System.Convert.ToString(Environment.OSVersion.Version.Major) + " " + System.Convert.ToString(Environment.OSVersion.Version.Minor) + @";sid=" + SAPIDATA.sequenceID);
                        webClient.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                        webClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                        webClient.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                        webClient.Headers.Add("x-asc-device-name", GetMachineName());
                        webClient.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                        webClient.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                        
                        if (isG)
                        {
                            string Authorization = SAPIDATA.makeAuthorizeString();
                            webClient.Headers.Add("Authorization", Authorization);
                        }

                        webClient.Headers.Add("X-Omni-Stream-Offset", Convert.ToString((long)Write_Buffer.GetKey(0)));
                        // ContentLength has to equal the bytes written below, which is why
                        // allCounts is summed before the request.
                        webClient.ContentLength = allCounts;
                        
                        XmlNodeList records;
                        using (webStream = webClient.GetRequestStream())
                        {
                            for (int i = 0; i <= Write_Buffer.Count - 1; i++)
                            {
                                byte[] tmpBuffer = (byte[])(Write_Buffer.GetByIndex(i));

                                webStream.Write(tmpBuffer, 0, tmpBuffer.Length);
                                
                            }
                            webStream.Close();
                            webStream.Dispose();
                            
                            using (WebResponse webResp = webClient.GetResponse())
                            {
                                using (StreamReader tmpStreamReader = new StreamReader(webResp.GetResponseStream()))
                                {
                                    responseXML = tmpStreamReader.ReadToEnd();
                                    tmpStreamReader.Close();
                                }
                                webResp.Close();
                            }
                        }

                        webClient = null;
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(responseXML);
                        records = xmldoc.SelectNodes("resumebinaryupload");
                        // A reply without a resumebinaryupload/status element throws here and is
                        // caught below, leaving status null.
                        rfa.status = records.Item(0).SelectNodes("status").Item(0).InnerText;

                        QAL.Add_QuickLOG("resumebinaryupload MBuffer status:" + rfa.status);
                        if (rfa.status == "0")
                        {
                            rfa.WriteBytes = allCounts;
                            tryAgain = false;
                            break;
                        }
                        else
                        {
                            QAL.Add_QuickLOG("resumebinaryupload MBuffer error status:" + rfa.status);
                            if (rfa.status == "4901")
                            {
                                tryAgain = true;
                            }
                            else
                            {
                                tryAgain = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG("resumebinaryupload err:" + ex.Message);
            }
            return rfa;
        }


        /// <summary>
        /// Uploads BytesToWrite bytes of buffer, starting at its index 0, to file offset offset in
        /// one POST. Up to three attempts: "4901" and exceptions retry, "0" succeeds with
        /// WriteBytes = BytesToWrite, and any other status stops.
        /// </summary>
        private Resumebinaryupload_Return API_Resumebinaryupload(string userToken, bool isG, long offset, byte[] buffer, long BytesToWrite)
        {
            Resumebinaryupload_Return rfa = new Resumebinaryupload_Return();

            bool tryAgain = true;
            string targetUrl_WebRelay = "";

            int retryStart = 0;
            while (tryAgain && (retryStart < 3))
            {
                retryStart += 1;
                try
                {
                    Stream webStream = null;
                    HttpWebRequest webClient = null;

                    if (webStream == null)
                    {
                        targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/resumebinaryupload/?tk=" + userToken + "&tx=" + Replica_ID;
                        if (isG)
                        {
                            targetUrl_WebRelay += "&igw=1";
                        }
                        // As in the buffered upload, isG turns true after the first URL, so
                        // retries always send igw=1 and the header block below. A first attempt
                        // with isG false adds only the offset header.
                        isG = true;
                        Uri myuri = new Uri(targetUrl_WebRelay);

                        string responseXML = "<status>0</status>";

                        webClient = (HttpWebRequest)WebRequest.Create(myuri);
                        webClient.Method = "POST";
                        webClient.KeepAlive = true;

                        SAPIDATA.AddProxyToWebClient(ref webClient);


                        System.Net.ServicePointManager.UseNagleAlgorithm = false;
                        System.Net.ServicePointManager.Expect100Continue = false;
                        System.Net.ServicePointManager.CheckCertificateRevocationList = false;
                        System.Net.ServicePointManager.DefaultConnectionLimit = 1000;

                        webClient.Timeout = -1;

                        if (isG)
                        {
                            webClient.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                                @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                             @";sid=" + SAPIDATA.sequenceID);

                            webClient.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                            webClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                            webClient.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                            webClient.Headers.Add("x-asc-device-name", GetMachineName());
                            webClient.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                            webClient.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                            string Authorization = SAPIDATA.makeAuthorizeString();
                            webClient.Headers.Add("Authorization", Authorization);
                        }


                        webClient.Headers.Add("X-Omni-Stream-Offset", Convert.ToString(offset));
                        

                        //傳送緩衝不知道有啥用 false, true
                        webClient.AllowWriteStreamBuffering = false;
                        // With write buffering off, the body streams straight onto the connection,
                        // and HttpWebRequest then needs ContentLength set before GetRequestStream.
                        webClient.ContentLength = BytesToWrite;

                        XmlNodeList records;
                        using (webStream = webClient.GetRequestStream())
                        {
                            if (BytesToWrite > int.MaxValue)
                            {
                                int maxWriteindex = 0;
                                for (long myBytesToWrite = BytesToWrite; myBytesToWrite > 0; myBytesToWrite -= int.MaxValue)
                                {
                                    if (myBytesToWrite > int.MaxValue)
                                    {
                                        webStream.Write(buffer, maxWriteindex * int.MaxValue, int.MaxValue);
                                    }
                                    else
                                    {
                                        webStream.Write(buffer, maxWriteindex * int.MaxValue, (int)myBytesToWrite);
                                    }
                                }
                            }
                            else
                            {
                                webStream.Write(buffer, 0, (int)BytesToWrite);
                            }
                            webStream.Close();
                            webStream.Dispose();
                            using (WebResponse webResp = webClient.GetResponse())
                            {
                                using (StreamReader tmpStreamReader = new StreamReader(webResp.GetResponseStream()))
                                {
                                    responseXML = tmpStreamReader.ReadToEnd();
                                    tmpStreamReader.Close();
                                }
                            }
                        }

                        webClient = null;
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(responseXML);
                        records = xmldoc.SelectNodes("resumebinaryupload");
                        rfa.status = records.Item(0).SelectNodes("status").Item(0).InnerText;

                        QAL.Add_QuickLOG("resumebinaryupload status:" + rfa.status);
                        if (rfa.status == "0")
                        {
                            rfa.WriteBytes = BytesToWrite;
                            tryAgain = false;
                            break;
                        }
                        else
                        {
                            if (rfa.status == "4901")
                            {
                                tryAgain = true;
                            }
                            else
                            {
                                tryAgain = false;
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    QAL.Add_QuickLOG("resumebinaryupload err:" + ex.Message);
                    Obsaza.Utility.log.writeLog2("resumebinaryupload ERROR:" + ex.Message, true);
                }
            }
            return rfa;
        }


        /// <summary>
        /// Commits the transaction named by replica_ID through finishbinaryupload and passes
        /// ServerCheckSum as lsg= when one was recorded. It makes up to three GET attempts, one
        /// second apart, while the reply still contains &lt;status&gt;999&lt;/status&gt;. An
        /// exception keeps the previous text, so a failure on the first attempt is retried too.
        /// Returns true only when the reply contains &lt;status&gt;0&lt;/status&gt;, and stores the
        /// result in isApiFinishOK.
        /// </summary>
        private bool API_finishbinaryupload(string replica_ID)
        {
            bool status = false;
            string XMLresult = "<status>999</status>";
            string targetUrl_WebRelay = "";

            int retryStart = 0;
            try
            {
                while ((XMLresult.IndexOf("<status>999</status>") >= 0) && (retryStart < 3))
                {
                    retryStart += 1;
                    System.Net.WebClient clientFileExist = null;
                    clientFileExist = new WebClient();
                    try
                    {
                        targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/finishbinaryupload/?tk=" + Stream_TOKEN + "&tx=" + replica_ID;
                        if (Stream_isG)
                        {
                            targetUrl_WebRelay += "&igw=1";
                            clientFileExist.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                                @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                             @";sid=" + SAPIDATA.sequenceID);
                            clientFileExist.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                            clientFileExist.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                            clientFileExist.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                            clientFileExist.Headers.Add("x-asc-device-name", GetMachineName());
                            clientFileExist.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                            clientFileExist.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                            string Authorization = SAPIDATA.makeAuthorizeString();
                            clientFileExist.Headers.Add("Authorization", Authorization);
                        }
                        if (!string.IsNullOrEmpty(ServerCheckSum))
                        {
                            targetUrl_WebRelay += "&lsg=" + ServerCheckSum;
                        }
                    }
                    catch (Exception ex)
                    {
                        Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err1:" + ex.Message, true);
                    }

                    try
                    {
                        SAPIDATA.AddProxyToWebClient(ref clientFileExist);
                        XMLresult = clientFileExist.DownloadString(targetUrl_WebRelay);
                        // An empty reply ends the loop at once, but the checks after the loop
                        // still report it as a failure and set isApiUploadFail_ServerLimit.
                        if (string.IsNullOrEmpty(XMLresult))
                        {
                            status = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err:" + ex.Message, true);
                    }
                    clientFileExist = null;

                    // No pause follows the last attempt.
                    if ((XMLresult.IndexOf("<status>999</status>") >= 0) && (retryStart < 3))
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    QAL.Add_QuickLOG("finishbinaryupload status:" + XMLresult);
                    Obsaza.Utility.log.writeLog2("finishbinaryupload return:" + XMLresult, false);
                }

            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG("finishbinaryupload err:" + ex.Message);
                Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err2:" + Stream_Path + "-" + ex.Message, true);
            }

            if (string.IsNullOrEmpty(XMLresult))
                status = false;
            else if (XMLresult.IndexOf("<status>0</status>") != -1)
            {
                Obsaza.Utility.log.writeLog2("WriteFile finishbinaryupload OK-" + Path.GetFileName(Stream_Path), false);
                status = true;
            }
            else
                status = false;
            // Any reply without the success status, compared here in lower case, sets
            // isApiUploadFail_ServerLimit.
            if (XMLresult.ToLower(CultureInfo.InvariantCulture).IndexOf("<status>0</status>") == -1)
            {
                Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload ServerCheckSum:" + ServerCheckSum, true);
                Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload responseXML:" + XMLresult, true);
                isApiUploadFail_ServerLimit = true;
            }

            isApiFinishOK = status;
            return status;
        }




        /// <summary>
        /// SetLenOK decides the outcome. HttpStatus holds either the XML status text or the numeric
        /// HTTP code of an error reply, and the two Omni fields come from headers of an error
        /// reply.
        /// </summary>
        struct return_setreplicalength
        {
            public bool SetLenOK;
            public string HttpStatus;
            public string OmniStatus;
            public string OmniMessage;
        }


        /// <summary>
        /// Asks the server to set the transaction's length to EndOfFile, which travels in the
        /// X-Omni-Length header of a GET. Success is an XML status of "0" or "200", or an empty
        /// reply. An HTTP error reply records its code and X-Omni headers, and any other exception,
        /// such as unparsable XML, leaves SetLenOK false.
        /// </summary>
        private return_setreplicalength API_setreplicalength(long EndOfFile)
        {
            return_setreplicalength retv = new return_setreplicalength();

            try
            {
                string targetUrl_WebRelay = "";
                string omnistatusStr = "";
                if (Stream_isG)
                {
                    omnistatusStr = "&igw=1";
                }
                targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/setreplicalength/?tk=" + Stream_TOKEN + "&tx=" + Replica_ID + omnistatusStr + "&dis=" + SAPIDATA.sequenceID;


                System.Net.WebClient clientSeEOF = new WebClient();
                clientSeEOF.Headers.Add("X-Omni-Length", EndOfFile.ToString());
                if (Stream_isG)
                {
                    clientSeEOF.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                        @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                     @";sid=" + SAPIDATA.sequenceID);
                    clientSeEOF.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    clientSeEOF.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    clientSeEOF.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    clientSeEOF.Headers.Add("x-asc-device-name", GetMachineName());
                    clientSeEOF.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    clientSeEOF.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                    string Authorization = SAPIDATA.makeAuthorizeString();
                    clientSeEOF.Headers.Add("Authorization", Authorization);
                }
                SAPIDATA.AddProxyToWebClient(ref clientSeEOF);

                string resXML = "";
                try
                {
                    resXML = clientSeEOF.DownloadString(targetUrl_WebRelay);
                    if (!string.IsNullOrEmpty(resXML))
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(resXML);
                        XmlNodeList records = xmldoc.SelectNodes("setreplicalength");

                        retv.HttpStatus = records.Item(0).SelectNodes("status").Item(0).InnerText;
                        QAL.Add_QuickLOG("setreplicalength status:" + retv.HttpStatus);
                        if (retv.HttpStatus == "0" || retv.HttpStatus == "200")
                        {
                            retv.SetLenOK = true;
                        }
                        else
                        {
                            QAL.Add_QuickLOG("setreplicalength error status:" + retv.HttpStatus);
                            Obsaza.Utility.log.writeLog2("setreplicalength status:" + retv.HttpStatus, true);
                        }
                    }
                    else
                    {
                        // An empty body counts as success, recorded as status "200".
                        retv.HttpStatus = "200";
                        retv.SetLenOK = true;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    QAL.Add_QuickLOG("resumebinaryupload err1:" + ex.Message);
                    Obsaza.Utility.log.writeLog2("setreplicalength ERROR:" + ex.Message, true);
                    try
                    {
                        // Only a protocol error that carries a response yields an HTTP code;
                        // timeouts and connection failures leave HttpStatus null.
                        if ((ex.Status == WebExceptionStatus.ProtocolError) && (ex.Response != null))
                        {
                            System.Net.HttpWebResponse rfe = (System.Net.HttpWebResponse)ex.Response;
                            retv.HttpStatus = Convert.ToInt32(rfe.StatusCode).ToString();
                            if (retv.HttpStatus == "0" || retv.HttpStatus == "200")
                            {
                                retv.SetLenOK = true;
                            }

                            try
                            {
                                retv.OmniStatus = rfe.Headers["X-Omni-Status"];
                            }
                            catch
                            {
                            }
                            try
                            {
                                retv.OmniMessage = rfe.Headers["X-Omni-Message"];
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG("resumebinaryupload err2:" + ex.Message);
                Obsaza.Utility.log.writeLog2("SetEndOfFile :" + Stream_Path + ", EndOfFile=" + EndOfFile.ToString() + " - ERR:" + ex.Message, true);
            }

            return retv;


        }


        /// <summary>
        /// Reads len bytes at offset from the transaction with a Range request and copies them to
        /// the start of inbuffer. The read loop stops at len bytes or at the end of the body, and
        /// bytesProcessed reports what arrived. On a caught WebException, status is false and
        /// nothing is copied.
        /// </summary>
        private API_readreplica_Return API_readreplica(ref byte[] inbuffer, long offset, long len)
        {
            API_readreplica_Return tstatus = new API_readreplica_Return();
            tstatus.status = false;

            string targetUrl_WebRelay = "";

            string omnistatusStr = "";
            if (Stream_isG)
            {
                omnistatusStr = "&igw=1";
            }
            targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/readreplica/?tk=" + Stream_TOKEN + "&tx=" + Replica_ID + "&dis=" + SAPIDATA.sequenceID + omnistatusStr;

            HttpWebRequest webClient = (HttpWebRequest)WebRequest.Create(targetUrl_WebRelay);

            webClient.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
             @";sid=" + SAPIDATA.sequenceID);

            webClient.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
            webClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
            webClient.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
            webClient.Headers.Add("x-asc-device-name", GetMachineName());
            webClient.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
            webClient.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
            if (Stream_isG)
            {
                string Authorization = SAPIDATA.makeAuthorizeString();
                webClient.Headers.Add("Authorization", Authorization);
            }
            // Example: offset 4096 with len 512 requests bytes 4096 to 4607. AddRange runs before
            // the try, so a len of 0, whose end falls before its start, throws to the caller.
            webClient.AddRange(offset, len + offset - 1);

            SAPIDATA.AddProxyToWebClient(ref webClient);

            int bytesProcessed = 0;
            int bytesRead = 0;
            byte[] tmpBuffer = new byte[len];

            try
            {
                using (HttpWebResponse resp = webClient.GetResponse() as HttpWebResponse)
                {
                    using (Stream stream = resp.GetResponseStream())
                    {
                        // GetResponse throws for error codes, so this test skips the body only for
                        // a 2xx other than 200 or 206, which then returns status true with 0
                        // bytes.
                        if ((resp.StatusCode == HttpStatusCode.OK) || (resp.StatusCode == HttpStatusCode.PartialContent))
                        {
                            long lastPos = len;
                            do
                            {

                                if (lastPos <= bytesProcessed)
                                {
                                    break;
                                }

                                bytesRead = stream.Read(tmpBuffer, bytesProcessed, (int)(lastPos - bytesProcessed));
                                bytesProcessed += bytesRead;


                            } while (bytesRead > 0);

                        }
                        // The whole tmpBuffer of len bytes is copied, not only bytesProcessed, so
                        // the tail of the copied range is zeros when fewer bytes arrived. The copy
                        // is cut to inbuffer's length when inbuffer is shorter.
                        if (inbuffer.Length > tmpBuffer.Length)
                        {
                            Array.Copy(tmpBuffer, inbuffer, tmpBuffer.Length);
                        }
                        else
                        {
                            Array.Copy(tmpBuffer, inbuffer, inbuffer.Length);
                        }

                        tstatus.bytesProcessed = bytesProcessed;
                        tstatus.status = true;
                        stream.Close();
                    }
                    resp.Close();
                }
                QAL.Add_QuickLOG("readreplica OK!" + offset.ToString() + "," + len.ToString());
            }
            catch (WebException ex)
            {
                QAL.Add_QuickLOG("readreplica Err:" + ex.Message);
                tstatus.status = false;

                try
                {
                    if ((ex.Status == WebExceptionStatus.ProtocolError) && (ex.Response != null))
                    {
                        int CodeStatus = Convert.ToInt32(((HttpWebResponse)ex.Response).StatusCode);

                        QAL.Add_QuickLOG("readreplica error status:" + CodeStatus.ToString());

                        // Each listed code and the default only break, so the code is logged and
                        // every failure returns status false alike.
                        switch (CodeStatus)
                        {
                            case 206: //offset均大於範圍
                            case 400:
                            case 410:
                            case 416:
                                break;
                            default:
                                break;
                        }

                    }
                }
                catch
                {
                }
            }

            return tstatus;
        }

        /// <summary>
        /// Shared HttpClient used by API_DirectDownloadNAsync; HttpClientInit rewrites its default
        /// headers before each request.
        /// </summary>
        private HttpClient client = new HttpClient();




        /// <summary>
        /// The parameter hides the field of the same name. Device headers are added only when a new
        /// client is created here. The Cookie header is removed and added again on each call
        /// because it carries the current lastAction values, and Authorization is replaced the same
        /// way when the flag is true so that values do not pile up.
        /// </summary>
        private void HttpClientInit(bool Stream_isG)
        {
            //init client..
            if (client == null)
            {
                client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-asc-sid", SAPIDATA.sequenceID);
                client.DefaultRequestHeaders.Add("x-asc-os-version", GetWindowsVersionName());
                client.DefaultRequestHeaders.Add("x-asc-device-name", GetMachineName());
                client.DefaultRequestHeaders.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                client.DefaultRequestHeaders.Add("x-asc-device-model", SAPIDATA.SystemModel);
            }
            //init client..end

            client.DefaultRequestHeaders.Remove("Cookie");
            client.DefaultRequestHeaders.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
    @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
 @";sid=" + SAPIDATA.sequenceID);

            if (Stream_isG)
            {
                string Authorization = SAPIDATA.makeAuthorizeString();
                client.DefaultRequestHeaders.Remove("Authorization");
                client.DefaultRequestHeaders.Add("Authorization", Authorization);
            }
        }
        /// <summary>
        /// Fetches len bytes at offset from directdownload through the shared HttpClient. A single
        /// ReadAsync returns whatever the first read delivers, which can be fewer than len, and
        /// readCount tells how many bytes of buffer are valid.
        /// </summary>
        private async Task<DirectDownloadN_Return> API_DirectDownloadNAsync(long offset, long len)
        {
            DirectDownloadN_Return apiReturn = new DirectDownloadN_Return();
            apiReturn.buffer = new byte[len];

            string targetUrl_WebRelay = "";
            targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/directdownload/" + Stream_TOKEN + "/?fi=" + Stream_FileID + "&of=" + Convert.ToString(offset);
            if (Stream_isG)
            {
                targetUrl_WebRelay += "&igw=1";
            }
            if (offset != 0)
            {
                targetUrl_WebRelay += "&al=0";
            }
            HttpClientInit(Stream_isG);
            int bytesread = await (await client.GetStreamAsync(targetUrl_WebRelay)).ReadAsync(apiReturn.buffer, 0, (int)len);

            apiReturn.readCount = bytesread;
            return apiReturn;
        }

        /// <summary>
        /// POSTs a getentryinfo command for Stream_FileID and returns the size text from the reply:
        /// filesize, or size when filesize is missing, empty or "0". Returns "0" on any failure, so
        /// a caller cannot tell a failure from an empty file.
        /// </summary>
        private string API_GetEntryinfo_Size()
        {
            string FileSize = "0";

            //Launch GetEntryInfo procedure
            StringBuilder tmpcmd = new StringBuilder();
            tmpcmd.Append("<getentryinfo><token>");
            tmpcmd.Append(Stream_TOKEN);
            tmpcmd.Append("</token><scrip>");
            tmpcmd.Append("system.new");
            tmpcmd.Append("</scrip><entryid>");
            tmpcmd.Append(Stream_FileID);
            tmpcmd.Append("</entryid><isfolder>");
            tmpcmd.Append("0");
            tmpcmd.Append("</isfolder></getentryinfo>");
            string webServiceCmd = tmpcmd.ToString();

            string wc2Response = "";

            try
            {
                // Sent to InfoRelayURL rather than webRelayURL, and without AddProxyToWebClient.
                wc = (HttpWebRequest)WebRequest.Create(SAPIDATA.InfoRelayURL + "/fsentry/getentryinfo/");

                wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                wc.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                wc.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                wc.Headers.Add("x-asc-device-name", GetMachineName());
                wc.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                wc.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                wc.Timeout = -1;

                //默认WebProxy 設null不然windows7卡200秒
                wc.Proxy = null;
                wc.UserAgent = "Mozilla 5.0";
                wc.Method = "POST";

                if (Stream_isG)
                {
                    string Authorization = SAPIDATA.makeAuthorizeString();
                    wc.Headers.Add("Authorization", Authorization);
                }

                wc.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
               @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
            @";sid=" + SAPIDATA.sequenceID);
                //Paste webServiceCmd to stream
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                if (webServiceCmd != null && (webServiceCmd.Trim().Length > 0))
                {
                    byte[] buffer = encoding.GetBytes(webServiceCmd);
                    wc.ContentLength = buffer.Length;
                    Stream str = wc.GetRequestStream();
                    str.Write(buffer, 0, buffer.Length);
                    str.Close();
                }
                //Get webService status
                WebResponse wc2response = wc.GetResponse();
                StreamReader reader = new StreamReader(wc2response.GetResponseStream(), encoding);

                // The reply is read 256 characters at a time into result and appended until Read
                // returns 0.
                char[] result = new char[256 + 1];
                int bytes = reader.Read(result, 0, 256);
                while (bytes > 0)
                {
                    string temp = new string(result, 0, bytes);
                    wc2Response += temp;
                    bytes = reader.Read(result, 0, 256);
                    temp = null;
                }
                wc2response.Close();
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(wc2Response);
                XmlNodeList records;
                records = xmldoc.SelectNodes("getentryinfo");
                try
                {
                    FileSize = records.Item(0).SelectNodes("filesize").Item(0).InnerText;
                }
                catch
                {
                }

                if ((string.IsNullOrEmpty(FileSize) || FileSize == "0"))
                {
                    try
                    {
                        FileSize = records.Item(0).SelectNodes("size").Item(0).InnerText;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("API_GetEntryinfo_Size : exception :" + ex.Message + "\n" + ex.StackTrace, true);
            }

            return FileSize;


        }


        /// <summary>
        /// Downloads up to len bytes at offset into buffer from directdownload. On a WebException
        /// it retries until retryStart exceeds SAPIDATA.commandReadMaxRetry, pausing 10 ms each
        /// time. Each attempt clears buffer first, so a retry starts from zeros, and &amp;al=0 is
        /// added for any offset other than 0.
        /// </summary>
        private bool API_DirectDownload(ref byte[] buffer, long offset, long len, bool reuseWC)
        {
            bool readfile = false;
            string targetUrl_WebRelay = "";

            targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/directdownload/" + Stream_TOKEN + "/?fi=" + Stream_FileID + "&of=" + Convert.ToString(offset);
            if (Stream_isG)
            {
                targetUrl_WebRelay += "&igw=1";
            }
            if (offset != 0)
            {
                targetUrl_WebRelay += "&al=0";
            }

            int retryStart = 0;
            int bytesRead = 0;
            long bytesProcessed = 0;
            try
            {
                bool tryAgain1 = true;

                while (tryAgain1)
                {
                    bytesProcessed = 0;
                    bytesRead = 0;
                    Array.Clear(buffer, 0, buffer.Length);
                    tryAgain1 = false;

                    wc = (HttpWebRequest)WebRequest.Create(targetUrl_WebRelay);

                    wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    wc.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    wc.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    wc.Headers.Add("x-asc-device-name", GetMachineName());
                    wc.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    wc.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                    wc.Timeout = -1;
                    // As in API_GetEntryinfo_Size, no proxy is used and AddProxyToWebClient is not
                    // called.
                    wc.Proxy = null;
                    wc.UserAgent = "Mozilla 5.0";

                    if (Stream_isG)
                    {
                        string Authorization = SAPIDATA.makeAuthorizeString();
                        wc.Headers.Add("Authorization", Authorization);
                    }

                    wc.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                        @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                     @";sid=" + SAPIDATA.sequenceID);
                    try
                    {
                        if (wc != null)
                        {
                            using (WebResponse wr = wc.GetResponse())
                            {
                                if (wr != null)
                                {
                                    string refurl = "0";
                                    using (Stream rs = wr.GetResponseStream())
                                    {
                                        // wc.Address is the address that finally answered, after
                                        // any redirect. When it contains /?fe=, the text after the
                                        // first '=' in the whole address is taken as a code, and
                                        // only "0" or "200" lets the body be read.
                                        if (wc.Address.AbsoluteUri.IndexOf("/?fe=") >= 0)
                                        {
                                            try
                                            {
                                                refurl = wc.Address.AbsoluteUri.Substring(wc.Address.AbsoluteUri.IndexOf("=") + 1);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        if ((refurl == "0") || (refurl == "200"))
                                        {
                                            do
                                            {
                                                bytesRead = rs.Read(buffer, (int)bytesProcessed, (int)len - (int)bytesProcessed);
                                                bytesProcessed += bytesRead;
                                            } while (bytesRead > 0 && len > bytesProcessed);
                                        }
                                        else
                                        {
                                            tryAgain1 = true;
                                            // This break leaves the outer while loop, so any other
                                            // code ends the download with nothing read and the
                                            // method returns false.
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    tryAgain1 = true;
                                }
                            }
                        }
                        else
                        {
                            tryAgain1 = true;
                        }
                    }
                    catch (WebException ex)
                    {
                        tryAgain1 = true;
                        retryStart += 1;
                        Obsaza.Utility.log.writeLog2("API_DirectDownload retry " + Convert.ToString(retryStart - 1) + ": exception 2:" + ex.Message + "\n" + ex.StackTrace, true);
                        if (retryStart > SAPIDATA.commandReadMaxRetry)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                    // Read_Buffer_Check passes false, so each attempt's request is aborted and
                    // dropped at the end of its pass.
                    if (reuseWC == false)
                    {
                        wc.Abort();
                        wc = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("API_DirectDownload : exception :" + ex.Message + "\n" + ex.StackTrace, true);
            }

            // Forces a collection after every download, failed ones included.
            GC.Collect();

            // True means at least one byte arrived. When fewer than len bytes did, the buffer is
            // shortened to the bytes received.
            if (bytesProcessed > 0)
            {
                try
                {
                    if (bytesProcessed < len)
                    {
                        Array.Resize(ref buffer, (int)bytesProcessed);
                    }
                    readfile = true;
                }
                catch (Exception ex)
                {
                    readfile = false;
                    Obsaza.Utility.log.writeLog2("API_DirectDownload  err:" + ex.Message, true);
                }
            }
            else
            {
                Obsaza.Utility.log.writeLog2("API_DirectDownload bytesProcessed <= 0 ", false);
                readfile = false;
            }

            return readfile;
        }

        /// <summary>
        /// Opens a transaction for this file with a GET to initreplica and returns its
        /// transactionid, or "" when the reply has none or any exception occurs; callers treat ""
        /// as failure and retry. The ID is returned whatever the status says, and a status other
        /// than "0" is only logged. A recordedchecksum in the reply replaces ServerCheckSum.
        /// </summary>
        private string API_initreplica()
        {
            string XMLresult = "";
            string retstaAAA = "";
            string transactionID = "";

            // Any opened transaction counts as unfinished until API_finishbinaryupload sets this
            // again.
            isApiFinishOK = false;

            try
            {
                System.Net.WebClient clientName = new WebClient();
                string addedParameter = "";
                // fi= is sent only when the file ID parses as a number.
                if (IsNumeric(Stream_FileID))
                {
                    addedParameter = "&fi=" + Stream_FileID;
                }

                string targetUrl_WebRelay = "";
                string omnistateStr = "";
                string tmpcreationTime = "";
                DateTime datst = new DateTime(1970, 1, 1);
                if (string.IsNullOrEmpty(Stream_CreationTime))
                {
                    // Times are seconds since the Unix epoch, rounded by Convert.ToUInt32; an
                    // empty Stream_CreationTime is replaced by the current time.
                    tmpcreationTime = Convert.ToString(Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - datst).TotalSeconds));
                }
                else
                {
                    tmpcreationTime = Stream_CreationTime;
                }
                string tmplastwritetime = Convert.ToString(Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - datst).TotalSeconds));
                string tmplastaccesstime = Convert.ToString(Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - datst).TotalSeconds));
                string AttName = "<creationtime>" + tmpcreationTime + "</creationtime><lastaccesstime>" + tmplastaccesstime + "</lastaccesstime><lastwritetime>" +
                    tmplastwritetime + "</lastwritetime><x-machinename>" + Obsaza.Utility.SimpleBase64.Encode(Environment.MachineName) + "</x-machinename>";

                if (Stream_isG)
                {
                    omnistateStr = "&igw=1";
                    clientName.Headers.Add("Cookie", @"Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + @";t=" + SAPIDATA.lastActionTime +
                      @";d=" + SAPIDATA.lastActionDelta + @";l=" + SAPIDATA.lastActionLength + @";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                    @";sid=" + SAPIDATA.sequenceID);

                    clientName.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    clientName.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    clientName.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    clientName.Headers.Add("x-asc-device-name", GetMachineName());
                    clientName.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    clientName.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                    string Authorization = SAPIDATA.makeAuthorizeString();
                    clientName.Headers.Add("Authorization", Authorization);
                }

                // The name is SimpleBase64-encoded and then URL-encoded, and the attribute XML is
                // URL-encoded, so both travel as query values. @addedParameter is the same
                // variable as addedParameter; the @ only marks a verbatim identifier.
                targetUrl_WebRelay = SAPIDATA.webRelayURL + "/webrelay/initreplica/?tk=" + Stream_TOKEN + "&na=" + System.Web.HttpUtility.UrlEncode(Obsaza.Utility.SimpleBase64.Encode(Path.GetFileName(Stream_Path))) +
                    "&at=" + System.Web.HttpUtility.UrlEncode(AttName) + "&pa=" + Stream_ParentFolderID + @addedParameter + omnistateStr;
                SAPIDATA.AddProxyToWebClient(ref clientName);

                XMLresult = clientName.DownloadString(targetUrl_WebRelay);
                if (!string.IsNullOrEmpty(XMLresult))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(XMLresult);
                    // If the root element is not initreplica, records.Item(0) is null, the next
                    // access throws, and the catch below makes the method return "".
                    XmlNodeList records = xmldoc.SelectNodes("initreplica");
                    if (records.Item(0).SelectNodes("status").Count > 0)
                    {
                        retstaAAA = records.Item(0).SelectNodes("status").Item(0).InnerText;
                    }
                    if (records.Item(0).SelectNodes("transactionid").Count > 0)
                    {
                        transactionID = records.Item(0).SelectNodes("transactionid").Item(0).InnerText;
                    }

                    try
                    {
                        if (records.Item(0).SelectNodes("recordedchecksum").Count > 0)
                        {
                            ServerCheckSum = records.Item(0).SelectNodes("recordedchecksum").Item(0).InnerText;
                        }
                        Obsaza.Utility.log.writeLog2("WriteFile initreplica ServerCheckSum:" + ServerCheckSum, false);
                    }
                    catch
                    {
                    }
                    if (retstaAAA == "0")
                    {
                        Obsaza.Utility.log.writeLog2("WriteFile initreplica OK-" + Path.GetFileName(Stream_Path), false);
                        QAL.Add_QuickLOG("initreplica status:" + retstaAAA);
                        Obsaza.Utility.log.writeLog2("initreplica return:" + XMLresult, false);
                    }
                    else
                    {
                        QAL.Add_QuickLOG("initreplica error status:" + retstaAAA);
                        Obsaza.Utility.log.writeLog2("WriteFile initreplica err:" + XMLresult, true);
                    }
                }
            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG("initreplica err:" + ex.Message);
                Obsaza.Utility.log.writeLog2("WriteFile initreplica err:" + ex.Message, true);
            }

            return transactionID;

        }



        /// <summary>
        /// SHA-1 of RuningUserID, the lowercased path and the file ID in UTF-8, written as 40
        /// uppercase hex digits with CanWrite's "True" or "False" appended, so a write handle gives
        /// 44 characters. The result is also stored in inHashedFileName, and on an exception the
        /// previous value is returned unchanged.
        /// </summary>
        public string TempFile_GetHashFileName()
        {
            try
            {
                SHA1 sha1Hashing = new SHA1CryptoServiceProvider();

                string InputString = SAPIDATA.RuningUserID + Stream_Path.ToLower(CultureInfo.InvariantCulture) + Stream_FileID;

                byte[] result = sha1Hashing.ComputeHash(System.Text.Encoding.UTF8.GetBytes(InputString));
                inHashedFileName = BitConverter.ToString(result).Replace("-", "") + CanWrite.ToString();
                sha1Hashing = null;
            }
            catch
            {
            }
            return inHashedFileName;
        }


        /// <summary>
        /// Parses with NumberStyles.Any in the invariant culture, so "12", " 1,000 " and "-3.5e2"
        /// count as numeric. A null becomes "" through Convert.ToString and fails.
        /// </summary>
        private static bool IsNumeric(object Expression)
        {
            double retNum;

            return double.TryParse(Convert.ToString(Expression),
                System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);

        }
    }
}
