/*
 * Exposes a remote file as a seekable stream whose reads and writes become HTTP calls to a web
 * relay named in SAPIDATA. A transaction id from initreplica is kept in Replica_ID for
 * readreplica, resumebinaryupload, setreplicalength and finishbinaryupload. Close finishes that
 * transaction and clears the field, so later I/O opens a new one. For explorer.exe, reads before
 * any write come from a cache of directdownload chunks. Its writes gather in a sorted buffer that
 * is posted in one request once past about 1 MB, on a non-contiguous write, or on Flush, Close,
 * Dispose or a later read. Other processes read through readreplica and post each write at once.
 */
namespace RalvoRio
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Obsaza.Utility;
	using System.IO;
	using System.Net;
	using System.Security.AccessControl;
	using System.Security.Cryptography;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;
	using System.Threading;
	using System.Management;
	using System.Diagnostics;
	using Microsoft.Win32;
	
	public class NAPIStream {
		/// <summary>
		/// Access mask from the constructor, tested by CanRead and CanWrite. Each test requires
		/// every bit of one FileSystemRights value to be present in it.
		/// </summary>
		private uint DesiredAccess;
		/// <summary>
		/// locker2 guards Read_Buffer inside Read_Buffer_Check, and locker1 guards Write_Buffer
		/// inside both Write_Buffer_Check overloads. Both are static, so one lock is shared by
		/// every NAPIStream in the process, not one per stream.
		/// </summary>
		private static object locker2 = new object();
		private static object locker1 = new object();
		/// <summary>
		/// SetLength throws this code, wrapped in the file-system error type, both when the size is
		/// over CloudMaxFileSize and when the server rejects the new length.
		/// </summary>
		private const uint ERROR_FILE_TOO_LARGE = 223;
		/// <summary>
		/// Process-wide cache filled by GetWindowsVersionName. While it is empty, each call reads
		/// the registry again.
		/// </summary>
		private static string nowSystemWinVersionName = "";

		public string FullPath { get {
				return Stream_Path;
			}
		}

		/// <summary>
		/// Computed on first get and then kept. If hashing throws, the field stays empty and the
		/// next get tries again.
		/// </summary>
		public string hashedFileName { get {
				if (string.IsNullOrEmpty(inHashedFileName))
					inHashedFileName = TempFile_GetHashFileName();
				return inHashedFileName;
			}
		}

		/// <summary>
		/// Shared session data: relay URL, cookie values, device fields, proxy setup and the
		/// Authorization builder. It stays null until init_Stream runs, which is what
		/// CheckStreamInit tests.
		/// </summary>
		SAPI_Data SAPIDATA = null;
		QuickLOG QAL = null;
		/// <summary>
		/// Transaction id used as tx in every replica request; empty means none is open. Read,
		/// Write, WriteByte and SetLength open one on demand, and Close empties it after a
		/// successful finishbinaryupload.
		/// </summary>
		string Replica_ID = "";
		/// <summary>
		/// Used as fi both by directdownload and by initreplica; initreplica sends it only when
		/// IsNumeric accepts it.
		/// </summary>
		string Stream_FileID = "";
		string Stream_ParentFolderID = "";
		string Stream_Path = "";
		string Stream_UID = "";
		/// <summary>
		/// Sent as tk on every relay request.
		/// </summary>
		string Stream_TOKEN = "";
		string Stream_CreationTime = "";

		/// <summary>
		/// When true, requests add &amp;igw=1 and send the Authorization header. The two upload
		/// methods always add the header after their first URL is built.
		/// </summary>
		bool Stream_isG = false;
		string inHashedFileName = "";

		/// <summary>
		/// Advanced by the byte counts that reads and writes report, and set directly by Position
		/// and Seek.
		/// </summary>
		long inPosition = 0;
		/// <summary>
		/// Starts as the constructor's fileLen and changes only when SetLength succeeds. Writes
		/// past the end do not grow it.
		/// </summary>
		long inLength = 0;

		/// Explorer put small block,  need more method
		String OP_ProcessName = "";
		
		/// <summary>
		/// Set true by API_finishbinaryupload whenever a reply lacks
		/// &lt;status&gt;0&lt;/status&gt;, and never reset in this class.
		/// </summary>
		public bool isApiUploadFail_ServerLimit = false;
		/// <summary>
		/// Cleared when initreplica starts and set to the result of each finishbinaryupload, so it
		/// is false while a transaction is open.
		/// </summary>
		public bool isApiFinishOK = true;
		/// <summary>
		/// The recordedchecksum from the last initreplica reply, added to the finish URL as lsg
		/// when it is non-empty.
		/// </summary>
		String ServerCheckSum = "";
		/// <summary>
		/// A value of zero or less turns off the size check in SetLength.
		/// </summary>
		long CloudMaxFileSize = 0;
		private struct API_readreplica_Return {
			public bool status;
			public long bytesProcessed;
		}
		/// <summary>
		/// status holds the server's status text, and "0" means success. WriteBytes is set only on
		/// success, so a failed post leaves it 0 and Position does not move.
		/// </summary>
		private struct Resumebinaryupload_Return {
			public string status;
			public long WriteBytes;
		}

		private struct return_setreplicalength {
			public bool SetLenOK;
			public string HttpStatus;
			public string OmniStatus;
			public string OmniMessage;
		}
		/// <summary>
		/// write buffer
		/// </summary>
		private bool HadWrite = false;
		/// <summary>
		/// Read cache keyed by the file offset (long) of each downloaded chunk. SortedList keeps
		/// the keys ascending, so eviction at index 0 drops the lowest-offset chunk, not the
		/// oldest.
		/// </summary>
		System.Collections.SortedList Read_Buffer = new System.Collections.SortedList();
		/// <summary>
		/// After each fill, at most 4 chunks of up to 5,242,880 bytes are kept, which is about 20
		/// MB per stream.
		/// </summary>
		long Read_Buffer_MaxCount = 4;
		long Read_Buffer_MaxSize = 5 * 1024 * 1024;
		
		/// <summary>
		/// Pending explorer writes keyed by file offset. The values are private copies of the
		/// caller's bytes, so later changes to the caller's array do not reach them.
		/// </summary>
		System.Collections.SortedList Write_Buffer = new System.Collections.SortedList();
		/// <summary>
		/// 1,048,575 bytes. The buffer is posted as soon as the total of its blocks exceeds this.
		/// </summary>
		long Write_Buffer_MaxSize = 1024 * 1024 - 1;
		private bool SetLengthOK = false;

		int inWriteTimeout = 30;


		
		/// <summary>
		/// Only stores the arguments, and no request is made here. OPProcessName must not be null,
		/// because init_Stream lowercases it.
		/// </summary>
		public NAPIStream(string FileID, string ParentFolderID, string inPath
			, string UID, string TOKEN, string CreationTime, long fileLen, bool isG
			, ref SAPI_Data inSAPIDATA, uint inDesiredAccess,  string OPProcessName, long MaxFileSize, ref QuickLOG inQAL)
			 {
			init_Stream(FileID, ParentFolderID, inPath, UID, TOKEN, CreationTime, fileLen, isG, ref inSAPIDATA, inDesiredAccess, OPProcessName, MaxFileSize, ref inQAL);
		}

		/// <summary>
		/// Copies the arguments into fields; the ref parameters are only read. The replica
		/// transaction is opened lazily by the first read, write or SetLength that needs it.
		/// </summary>
		private void init_Stream(string FileID, string ParentFolderID, string inPath
			, string UID, string TOKEN, string CreationTime, long fileLen, bool isG
			, ref SAPI_Data inSAPIDATA, uint inDesiredAccess, string OPProcessName, long MaxFileSize, ref QuickLOG inQAL)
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
			// Lowercased with the invariant culture so the EndsWith test in isExplorerTypeOP
			// matches whatever case the process path arrives in.
			OP_ProcessName = OPProcessName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

			CloudMaxFileSize = MaxFileSize;
		}
		/// <summary>
		/// Guard called at the top of most public members. It throws until init_Stream has set
		/// SAPIDATA.
		/// </summary>
		private void CheckStreamInit()
		{
			if (SAPIDATA == null) {
				throw new System.Exception("Call init_Stream before use NAPIStream!!");
			}
		}

		/// <summary>
		/// offset is an absolute file offset, not an index into buffer: data always lands from
		/// buffer[0]. HadWrite and the calling process choose one of four paths. Failures are
		/// logged and return 0 or a short count instead of throwing.
		/// </summary>
		public int Read(byte[] buffer, long offset, int count) {
			CheckStreamInit();
		
			if (HadWrite) {
				/// 對同檔案 邊寫修改邊看
				if (isExplorerTypeOP()) {
					long ReadWriteBuffer_CheckOK = 0;
					// After writes, pending buffered data is posted first, and a successful post
					// empties Write_Buffer. The loop below then finds blocks only when that post
					// failed, and anything still missing is read back from the server.
					Write_Buffer_Check();
					
					long inReadBytes = 0;
					
					if (offset < ReadWriteBuffer_CheckOK) {
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
							QAL.Add_QuickLOG("Read Replica_ID null 1 !!!");
                        }
                        else
                        {
                            if (API_readreplica(ref buffer, offset, ReadWriteBuffer_CheckOK - offset).status)
                            {
                                /// 讀取成功則修改為該次讀取的長度
                                inReadBytes = ReadWriteBuffer_CheckOK - offset;
                                inPosition += inReadBytes;
                            }
                            else
                            {
                                QAL.Add_QuickLOG("API_readreplica ERR 1 !!!");
                            }
                        }
					}
					if (inReadBytes < count) {
						for (int i = 0; i < Write_Buffer.Count; i++) {
							// Position, inside block i, of the next byte wanted. Example: a block
							// at key 4096 holding 1000 bytes, with offset 4500 and nothing read
							// yet, gives 404. Blocks that do not contain that byte give a negative
							// or too-large value and are skipped.
							long tmpBlockStart = offset + inReadBytes - (long)Write_Buffer.GetKey(i);
							if (tmpBlockStart < 0 || tmpBlockStart >= ((byte[])Write_Buffer.GetByIndex(i)).Length)
								continue;
							// When the block has fewer bytes left than are still needed, all of
							// them are taken and the scan moves on to later blocks. Example: 1000
							// - 404 = 596 < 1024 wanted, so 596 bytes are copied, and the next
							// block must start at 5096 to continue.
							if ((((byte[])Write_Buffer.GetByIndex(i)).Length - tmpBlockStart) < (count - inReadBytes)) {
								long tmpBlockBytes = ((byte[])Write_Buffer.GetByIndex(i)).Length - tmpBlockStart;
								System.Array.Copy(((byte[])Write_Buffer.GetByIndex(i)), tmpBlockStart, buffer, inReadBytes, tmpBlockBytes);
								inReadBytes += tmpBlockBytes;
								inPosition += tmpBlockBytes;
							}
							else {
								System.Array.Copy(((byte[])Write_Buffer.GetByIndex(i)), tmpBlockStart, buffer, inReadBytes, count - inReadBytes);
								inReadBytes = inReadBytes + (count - inReadBytes);
								inPosition = inPosition + (count - inReadBytes);
							}
							if (inReadBytes >= count)
								break;
						}
					}
					// The remainder is read through readreplica at offset + inReadBytes into a
					// temporary array, then placed after the bytes already filled. This path needs
					// an existing Replica_ID and does not call initreplica.
					if (inReadBytes < count) {
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
							QAL.Add_QuickLOG("Read Replica_ID null  2 !!!");
                        }
                        else
                        {
                            byte[] tmpReadBuffer = new byte[count - inReadBytes];
                            if (API_readreplica(ref tmpReadBuffer, (offset + inReadBytes), (count - inReadBytes)).status)
                            {
                                System.Array.Copy(tmpReadBuffer, 0, buffer, inReadBytes, tmpReadBuffer.Length);
                                /// 讀取成功則修改為該次讀取的長度
                                inReadBytes = inReadBytes + (count - inReadBytes);
                                inPosition = inPosition + (count - inReadBytes);
							}
							else
							{
								QAL.Add_QuickLOG("API_readreplica ERR 2 !!!");
							}
						}

                    }

					return (int)inReadBytes;
					
				}
				else {
					
                    // Another process reading after a write opens a transaction if none exists,
                    // with two tries, and reads straight into buffer. Position moves by the byte
                    // count the server actually returned.
                    if (string.IsNullOrEmpty(Replica_ID))
					{
						Replica_ID = API_initreplica();

						if (string.IsNullOrEmpty(Replica_ID)) //retry initreplica once before throw exception
						{
							Replica_ID = API_initreplica();
						}
					}
                    if (string.IsNullOrEmpty(Replica_ID))
                    {
						QAL.Add_QuickLOG("Read Replica_ID null  2 !!!");

					}
                    else
                    {
                        API_readreplica_Return tmpWrittenReadReturn = API_readreplica(ref buffer, offset, count);
                        if (tmpWrittenReadReturn.status)
                        {
                            /// 讀取成功則修改為該次讀取的長度
                            inPosition += tmpWrittenReadReturn.bytesProcessed;
                            return (int)tmpWrittenReadReturn.bytesProcessed;
						}
						else
						{
							QAL.Add_QuickLOG("API_readreplica ERR 3 !!!");
						}
					}
							
					return 0;
				}
				
				
			}
			else {
				// A non-explorer read before any write makes up to three initreplica attempts and
				// then reads the range through readreplica.
				if (!isExplorerTypeOP()) {
					/// 下載
					if (string.IsNullOrEmpty(Replica_ID)) {
						Replica_ID = API_initreplica();

						if (string.IsNullOrEmpty(Replica_ID)) //retry initreplica once before throw exception
						{
							Replica_ID = API_initreplica();

							if (string.IsNullOrEmpty(Replica_ID)) //retry initreplica twice before throw exception
							{
								Replica_ID = API_initreplica();
							}
						}
					}
					if (string.IsNullOrEmpty(Replica_ID)) {
						QAL.Add_QuickLOG("Read Replica_ID null  3 !!!");
						return 0;
					}
					else {
						API_readreplica_Return tmpReadReturn = API_readreplica(ref buffer, offset, count);
						if (tmpReadReturn.status)
						{
							/// 讀取成功則修改為該次讀取的長度
							inPosition += tmpReadReturn.bytesProcessed;
							return (int)tmpReadReturn.bytesProcessed;
						}
						else
						{
							QAL.Add_QuickLOG("API_readreplica ERR 4 !!!");
						}
					}
					return 0;
				}
				else {
					
					// Explorer reads before any write use the directdownload cache, clipped to
					// Length. Example: Length 10,000, offset 9,000, count 4096 gives 1000 bytes.
					// An offset at or past Length returns 0 without a request.
					long tmpReadCount = Math.Min((long)count, Length - offset);
					if (tmpReadCount <= 0 || !Read_Buffer_Check(ref buffer, offset, (int)tmpReadCount))
						return 0;
					inPosition += tmpReadCount;
					return (int)tmpReadCount;
				}
			}
								
			
		}

		/// <summary>
		/// Reads one byte at Position. A failed read returns 0 from the fresh array, since there is
		/// no end-of-stream value.
		/// </summary>
		public int ReadByte() {
			CheckStreamInit();
			byte[] inbuffer = new byte[1];
			if (HadWrite) {
                if (string.IsNullOrEmpty(Replica_ID))
                {
					Replica_ID = API_initreplica();

					if (string.IsNullOrEmpty(Replica_ID)) //retry initreplica once before throw exception
					{
						Replica_ID = API_initreplica();
					}
				}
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
                    // On this path Position advances only when readreplica succeeds.
                    if (API_readreplica(ref inbuffer, Position, 1).status)
                    {
                        Position++;
					}
				}
			}
			else {
                // On the cache path Position advances whether or not the byte was found.
                Read_Buffer_Check(ref inbuffer, Position, 1);
                Position++;
            }
            
			return inbuffer[0];

		}

		/// <summary>
		/// No bounds check: Position can be set past Length or below zero.
		/// </summary>
		public long Position {
			get {
				CheckStreamInit();
				return inPosition;
			}
			set {
				CheckStreamInit();
				inPosition = value;
			}
		}

		/// <summary>
		/// SeekOrigin.End subtracts offset from the length, so with a length of 1000, Seek(100,
		/// End) gives 900. Any other origin value is treated like Begin.
		/// </summary>
		public long Seek(long offset, System.IO.SeekOrigin origin) {
			CheckStreamInit();
			if (origin == System.IO.SeekOrigin.Begin)
				inPosition = offset;
			else if (origin == System.IO.SeekOrigin.Current)
				inPosition += offset;
			else if (origin == System.IO.SeekOrigin.End)
				inPosition = inLength - offset;
			else
				inPosition = offset;
			return inPosition;
		}

		/// <summary>
		/// Fills count bytes of inbuffer from file offset Offset in two steps. It first copies from
		/// cached chunks in ascending key order, then downloads up to three new chunks at the first
		/// missing offset and caches them. Returns true only when all count bytes were filled.
		/// Exceptions are swallowed and leave OK as last set.
		/// </summary>
		private  bool Read_Buffer_Check(ref byte[] inbuffer, long Offset , int  count )
        {
            bool OK = false;
			lock (locker2)
            {
                try
                {
					long rtnReadBytesCount = 0;


					if (rtnReadBytesCount < count)
                    {
                        if (Read_Buffer.Count > 0)
                        {
                            for (int j = 0; j < Read_Buffer.Count; j++)
                            {
                                {
									byte[] tmpBuffer = (byte[])Read_Buffer.GetByIndex(j);
									long buffer_Start_Offset = (long)(Read_Buffer.GetKey(j));
									long buffer_End_Offset = buffer_Start_Offset + tmpBuffer.Length;
									long Tmp_Offset = Offset;
									if (rtnReadBytesCount > 0)
										Tmp_Offset = Offset + rtnReadBytesCount;

									// The end bound is inclusive, so a chunk that ends exactly at
									// the wanted offset matches and adds 0 bytes. Because keys
									// ascend, a read that spans two adjacent chunks continues into
									// the second on the next pass.
									if (Tmp_Offset >= buffer_Start_Offset && Tmp_Offset <= buffer_End_Offset)
									{
										// The copy is capped both by the bytes still needed and by
										// the bytes left in the chunk. Example: a chunk at 0 of
										// 5,242,880 bytes, with Tmp_Offset 5,242,000 and 4096
										// needed, gives min(4096, 880) = 880.
										long OneReadBytesCount = tmpBuffer.Length;
										if (count - rtnReadBytesCount < OneReadBytesCount)
											OneReadBytesCount = count - rtnReadBytesCount;
										if ((Tmp_Offset - buffer_Start_Offset + OneReadBytesCount) > tmpBuffer.Length)
											OneReadBytesCount = tmpBuffer.Length - Tmp_Offset + buffer_Start_Offset;

										try
										{
											System.Array.Copy(tmpBuffer, (Tmp_Offset - buffer_Start_Offset), inbuffer, rtnReadBytesCount, OneReadBytesCount);
											rtnReadBytesCount += OneReadBytesCount;

										}catch
                                        {
										
										}
									}
                                }
                            }
                        }
                    }
					OK = rtnReadBytesCount >= count;
					int j2 = 0;
					// At most three downloads per call; a failed download ends the loop at once.
					while (rtnReadBytesCount < count && j2 < 3) {

						j2++;

						long Tmp_Offset = Offset;
						if (rtnReadBytesCount > 0)
							Tmp_Offset = Offset + rtnReadBytesCount;

						// Each chunk is 5 MB, clipped at the end of the file. Example: Length
						// 6,000,000 and offset 5,242,880 give 757,120 bytes.
						long OneReadBytesCount = Read_Buffer_MaxSize;
						if (Tmp_Offset + Read_Buffer_MaxSize > Length)
							OneReadBytesCount = Length - Tmp_Offset;
						byte[] tmpBuffer = new byte[OneReadBytesCount];

						bool status = API_DirectDownload(ref tmpBuffer, Tmp_Offset, OneReadBytesCount);
						if (!status)
							break;
						Read_Buffer.Add(Tmp_Offset, tmpBuffer);


						if (count - rtnReadBytesCount < OneReadBytesCount) {
							OneReadBytesCount = count - rtnReadBytesCount;
						}
						// Only the needed prefix of the new chunk goes to the caller, placed after
						// the bytes already filled; the whole chunk stays cached.
						System.Array.Copy(tmpBuffer, 0, inbuffer, rtnReadBytesCount, OneReadBytesCount);
						rtnReadBytesCount += OneReadBytesCount;
						OK = rtnReadBytesCount >= count;

					}
				}
                catch {
                }
                try
                {
                    // Evicts the lowest-offset chunks until four remain, zeroing each array before
                    // it is removed.
                    while (Read_Buffer.Count > Read_Buffer_MaxCount)
                    {
                        try
                        {
							byte[] tmbyte = (byte[])Read_Buffer.GetByIndex(0);
							Array.Clear(tmbyte, 0, tmbyte.Length);
							tmbyte = null;
						}
						catch
						{

						}
						Read_Buffer.RemoveAt(0);
						
                    }
                }
				catch
				{

				}
            }
			return OK;
        }
		/// <summary>
		/// Buffers one explorer write. A write that starts where the highest block ends is appended
		/// as a new block. Otherwise the buffer is posted first; if that fails, the new bytes are
		/// uploaded directly and any buffered bytes they overlap are patched. Returns true when the
		/// size limit forced a post.
		/// </summary>
		private bool Write_Buffer_Check(ref byte[] inbuffer, long Offset, int count)
        {
            bool FullBuffer = false;
            lock (locker1)
            {
                try
                {
                    /// 寫入 write_Buffer
					if (Write_Buffer.Count > 0) //if buffer not empty then check offset continue.
					{
						// The highest-offset block sits last in the SortedList, and its end is
						// where a contiguous write must start. Example: a single block at key 0
						// holding 65,536 bytes means a write at 65,536 is appended.
						long tmpFirstKey = (long)Write_Buffer.GetKey(Write_Buffer.Count - 1);
						long tmpLastKey = tmpFirstKey + ((byte[])Write_Buffer.GetByIndex(Write_Buffer.Count - 1)).Length;
						if (Offset == tmpLastKey) //continue  collect data
						{
							byte[] tmpbuffer = new byte[count];
							System.Array.Copy(inbuffer, tmpbuffer, count);
							// The indexer adds a new key at Offset, so the data stays split into
							// one block per write call.
							Write_Buffer[Offset] = tmpbuffer;
						}
                        else{
                            // A non-contiguous write first posts everything buffered. Success
                            // empties the buffer, so the new block then starts a fresh run.
                            if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0"){
                                Write_Buffer.Clear();
							}
							
							byte[] tmpbuffer = new byte[count];
							System.Array.Copy(inbuffer, tmpbuffer, count);
							// A non-empty buffer here means the post above failed; the new bytes
							// are then sent on their own instead of joining the buffer.
							if (Write_Buffer.Count == 0)
								Write_Buffer.Add(Offset, tmpbuffer);
							else if (API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, tmpbuffer, count).status == "0")
							{
								// Overlapping buffered bytes take the new values, so a later flush keeps them.
								for (int ii = 0; ii < Write_Buffer.Count; ii++)
								{
									long blockStart = (long)Write_Buffer.GetKey(ii);
									byte[] block = (byte[])Write_Buffer.GetByIndex(ii);
									// Example: a buffered block covering 0..1000 and a new write
									// at 900 with count 200 overlap on 900..1000, so 100 bytes are
									// copied from tmpbuffer[0] into block[900].
									long ovStart = Math.Max(blockStart, Offset);
									long ovEnd = Math.Min(blockStart + block.Length, Offset + count);
									if (ovStart < ovEnd)
										System.Array.Copy(tmpbuffer, ovStart - Offset, block, ovStart - blockStart, ovEnd - ovStart);
								}
							}
						}
					}
					else {
						byte[] tmpbuffer = new byte[count];
						System.Array.Copy(inbuffer, tmpbuffer, count);
						Write_Buffer.Add(Offset, tmpbuffer);
					}
                    /// 計算 Buffer 量
					long inBufferLen = 0;
					// The total is summed over all blocks after the new one is added, so the limit
					// test includes the current write.
					for (int i = 0; i < Write_Buffer.Count; i++)
					{
						inBufferLen += ((byte[])Write_Buffer.GetByIndex(i)).Length;
					}
					/// 小於 1048575 往後再加
					if (inBufferLen > Write_Buffer_MaxSize)
					{
                        // Without a transaction the data stays buffered and FullBuffer stays
                        // false.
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
							FullBuffer = true;
						}

                    }
                }
                catch {
                }
            }
            return FullBuffer;
		}
		/// <summary>
		/// Needs the backslash, so a bare "explorer.exe" with no directory does not match, and
		/// neither does a path ending in "\myexplorer.exe".
		/// </summary>
		private bool isExplorerTypeOP() {
            if (OP_ProcessName.EndsWith("\\explorer.exe"))
            {
                return true;
            }
            else
            {
                return false;
            }
		}
		private bool isOffficeTypeOP() {
			return false;
		}
		/// <summary>
		/// Posts whatever is buffered, without adding data. Read and ReadByte call it before
		/// reading back through the server and ignore the result.
		/// </summary>
		private bool Write_Buffer_Check()
        {
            bool FullBuffer = false;
            lock (locker1)
            {

                try
                {
                    /// 有資料
                    if  (Write_Buffer.Count > 0)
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
            return FullBuffer;
		}
		public void Write(byte[] buffer, long Offset, int count) {
			// HadWrite is set before the init check and never cleared. From then on Read and
			// ReadByte use the server paths instead of the directdownload cache.
			HadWrite = true;
			CheckStreamInit();
			// Replica_ID 可能被重置了
            if (string.IsNullOrEmpty(Replica_ID))
			{
				// Two attempts to open a transaction. If both fail, the write is dropped with no
				// log entry and Position does not move.
				Replica_ID = API_initreplica();

				if (string.IsNullOrEmpty(Replica_ID)) //retry initreplica once before throw exception
				{
					Replica_ID = API_initreplica();
				}
			}
			if (!string.IsNullOrEmpty(Replica_ID)) {
				
				Resumebinaryupload_Return inReturn = new Resumebinaryupload_Return();
				if (isExplorerTypeOP()) {

					// Explorer writes only enter the buffer here, so the server may not hold them
					// until a flush. Position still advances by the full count.
					if (Write_Buffer_Check(ref buffer, Offset, count)) {
                    }

					/// because Explore no need really upload
					inReturn.status = "0";
					inReturn.WriteBytes = count;

				}
				else {

                    if (string.IsNullOrEmpty(Replica_ID))
                    {
						QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  1 !!!");
					}
                    else
                    {
                        // Direct upload at the given file offset. It is retried up to three more
                        // times here, and each call also loops up to three times on status "4901".
                        inReturn = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, buffer, count);
                        int i = 0;
                        // An exception inside every attempt leaves status null, which is not "0",
                        // so the retries still run.
                        while (inReturn.status != "0" && i < 3)
                        {
                            if (inReturn.status == "251") Replica_ID = API_initreplica(); /// because Server back to Pending, need initreplica before resend.

                            if (string.IsNullOrEmpty(Replica_ID))
                            {
                                QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  2 !!!");
                            }
                            else
                            {
                                inReturn = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, Offset, buffer, count);
                            }
                            i++;
                        }
                    }
				}

				// Moves by the bytes the server confirmed, and by 0 after a failure. Length is not
				// updated, so growing the file needs SetLength.
				this.inPosition += inReturn.WriteBytes;
			}

		}

		/// <summary>
		/// Writes one byte at the current Position, always by direct upload, so explorer writes
		/// made this way bypass Write_Buffer. Unlike Write, it returns early without CanWrite and
		/// tries initreplica only once.
		/// </summary>
		public void WriteByte(byte value) {
			HadWrite = true;
			CheckStreamInit();
			if (!this.CanWrite)
				return;
            if (string.IsNullOrEmpty(Replica_ID))
			{
				Replica_ID = API_initreplica();
			}

			if (!string.IsNullOrEmpty(Replica_ID))
			{

				byte[] inbuffer = new byte[1] { value };

                if (string.IsNullOrEmpty(Replica_ID))
                {
					QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  3 !!!");
				}
                else
                {
                    Resumebinaryupload_Return tmpReturn = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, inPosition, inbuffer, 1);
                    int i = 0;
                    while (tmpReturn.status != "0" && i < 3)
                    {
                        if (tmpReturn.status == "251") Replica_ID = API_initreplica(); /// because Server back to Pending, need initreplica before resend.
												
                        if (string.IsNullOrEmpty(Replica_ID))
                        {
							QAL.Add_QuickLOG("Resumebinaryupload Replica_ID null  4 !!!");
						}
                        else
                        {
                            tmpReturn = API_Resumebinaryupload(Stream_TOKEN, Stream_isG, inPosition, inbuffer, 1);
						}
						i++;
					}
					this.inPosition += tmpReturn.WriteBytes;
				}

			}

		}

		public void SetLength(long value) {
			CheckStreamInit();
			if (!this.CanWrite)
				return;
            if (string.IsNullOrEmpty(Replica_ID))
			{
				Replica_ID = API_initreplica();
			}
			/// Cloud Max limitation 
			if (CloudMaxFileSize > 0 && value > CloudMaxFileSize) {
                // The size limit is checked before any request. Example: CloudMaxFileSize 1,000
                // and value 1,001 throw without contacting the server.
                throw new CallbackFS.ECBFSError(ERROR_FILE_TOO_LARGE);
			}
			SetLengthOK = false;
			// A server reply that is not accepted throws the same error code, and inLength keeps
			// its old value.
			if (API_setreplicalength(value).SetLenOK) {
				SetLengthOK = true;
			}
			if (SetLengthOK) {
				inLength = value;
			}
			else {
                throw new CallbackFS.ECBFSError(ERROR_FILE_TOO_LARGE);
			}
			
		}

		
        #region Properties
		public long Length{
			get {
				CheckStreamInit();
				return inLength;
			}
		}


		/// <summary>
		/// Any one test passing grants read. ListDirectory shares its bit with ReadData, so the
		/// third test passes whenever the first two do and for any mask holding read-data access.
		/// </summary>
		public bool CanRead { get {
				CheckStreamInit();
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.ListDirectory | FileSystemRights.Read)) == (Convert.ToUInt32(FileSystemRights.ListDirectory | FileSystemRights.Read))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.ListDirectory | FileSystemRights.ReadAndExecute)) == (Convert.ToUInt32(FileSystemRights.ListDirectory | FileSystemRights.ReadAndExecute))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.ListDirectory)) == (Convert.ToUInt32(FileSystemRights.ListDirectory))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.FullControl)) == (Convert.ToUInt32(FileSystemRights.FullControl))) {
					return true;
				}
				return false;

			}
		}
		/// <summary>
		/// GENERIC_WRITE=40000000,
		///STANDARD_RIGHTS_WRITE=20000,
		///FILE_WRITE_ATTRIBUTES=100  &
		///FILE_WRITE_DATA=2, FILE_APPEND_DATA=4,SYNCHRONIZE=100000,FILE_WRITE_EA=10
		///GENERIC_ALL=10000000
		///MAXIMUM_ALLOWED=2000000 &
		///FILE_ADD_FILE=2, FILE_ADD_SUBDIRECTORY=4,SYNCHRONIZE=100000,FILE_TRAVERSE=20
		/// </summary>
		public bool CanWrite { get {
				CheckStreamInit();
				// FileSystemRights.Write combines WriteData, AppendData, WriteExtendedAttributes
				// and WriteAttributes, all of which must be present. CreateFiles equals WriteData
				// and AppendData is one bit, so either bit alone passes its own test.
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.Write)) == (Convert.ToUInt32(FileSystemRights.Write))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.CreateFiles)) == (Convert.ToUInt32(FileSystemRights.CreateFiles))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.AppendData)) == (Convert.ToUInt32(FileSystemRights.AppendData))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.CreateFiles)) == (Convert.ToUInt32(FileSystemRights.CreateFiles))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.FullControl)) == (Convert.ToUInt32(FileSystemRights.FullControl))) {
					return true;
				}
				if ((DesiredAccess & Convert.ToUInt32(FileSystemRights.Modify)) == (Convert.ToUInt32(FileSystemRights.Modify))) {
					return true;
				}
				return false;
			}
		}

		public bool CanSeek { get {
				CheckStreamInit();
				// Seeking never touches the server; it only moves inPosition.
				return true;
			}
		}

		public bool CanTimeout { get {
				CheckStreamInit();
                return true;
			}
		}

		public int WriteTimeout { get {
				CheckStreamInit();
				return inWriteTimeout;
			}
			set {
				CheckStreamInit();
				inWriteTimeout = value;
			}
		}
		#endregion

		/// <summary>
		/// For explorer, buffered data is posted one last time, and the transaction is finished
		/// only if the buffer is then empty. A failed post leaves both the data and Replica_ID in
		/// place. An empty buffer makes the post return without a request, so finish still runs.
		/// </summary>
		public void Close() {
			CheckStreamInit();
			if (isExplorerTypeOP())
            {
                if (string.IsNullOrEmpty(Replica_ID))
                {
					/// finishbinaryupload
				}
                else
                {
                    ///  改善  最後回復
                    if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                    {
                        Write_Buffer.Clear();
                    }
					// Success clears Replica_ID, so any read or write after Close opens a new
					// transaction.
					if (Write_Buffer.Count == 0 && API_finishbinaryupload(Replica_ID))
                    {
                        Replica_ID = "";
                    }
				}
			}
			else
            {
                if (string.IsNullOrEmpty(Replica_ID))
                {
					/// finishbinaryupload
				}
                else
                {
                    // Other processes have no buffered data and finish the transaction directly.
                    if (API_finishbinaryupload(Replica_ID))
                    {
                        Replica_ID = "";
                    }
                }
            }

        }

		public void Flush() {
			CheckStreamInit();
            // Posts the buffer for any process, but only explorer writes ever fill it. With
            // nothing buffered, no request is sent.
            if (!string.IsNullOrEmpty(Replica_ID))
            {
                if (API_Resumebinaryupload_MBuffer(Stream_TOKEN, Stream_isG).status == "0")
                {
                    Write_Buffer.Clear();
                }
            }

		}
		
		/// <summary>
		/// Flushes pending explorer data the same way Close does but does not finish the
		/// transaction, so Replica_ID stays set.
		/// </summary>
		protected void Dispose(bool disposing) {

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
		/// Keeps the first 20 characters of the machine name and returns their UTF-8 bytes in
		/// Base64. Returns an empty string if encoding throws.
		/// </summary>
		private string GetMachineName()
		{
			string base64_MachineName = "";
			string MachineName = Environment.MachineName ;

			try
			{
				/// limitation 20 Characters
				if (MachineName.Length > 20)
				{
					MachineName = MachineName.Substring(0, 20);
				}

				base64_MachineName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MachineName));
			}
			catch
			{

			}

			return base64_MachineName;
		}
		

		public static string GetWindowsVersionName()
		{
			if (string.IsNullOrEmpty(nowSystemWinVersionName))
			{
				try
				{
					// ProductName is read from the Windows NT CurrentVersion key. If the key is
					// missing or the value cannot be cast to string, the exception is caught, the
					// field stays empty, and the next call reads again.
					nowSystemWinVersionName =
						(string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false).GetValue("ProductName",
							Environment.OSVersion.Version.Major);

				}
				catch
				{

				}
			}
			return nowSystemWinVersionName;
		}
		
		#region ECSAPI
		/// <summary>
		/// Sends every buffered block in one POST, written in ascending key order, with
		/// X-Omni-Stream-Offset set to the lowest key. The server places the body as one run from
		/// that offset. An empty buffer returns a default result (status null, WriteBytes 0) with
		/// no request. Only status "4901" is retried, up to three tries in all.
		/// </summary>
		private Resumebinaryupload_Return API_Resumebinaryupload_MBuffer(string userToken, bool isG )
        {
			Resumebinaryupload_Return returnValues = new Resumebinaryupload_Return();
			bool tryAgain = true;
			
			string url = "";
			int loopct = 0;
			/// 計算檔案中客戶送出來的請求 Content Length
			long outContentLen = 0;
			for (int i = 0; i < Write_Buffer.Count; i++)
			{
				outContentLen += ((byte[])Write_Buffer.GetByIndex(i)).Length;
			}
			// An empty buffer returns early here; callers compare status to "0", so the buffer is
			// not cleared and stays empty.
			if (outContentLen == 0)
				return returnValues;
			// The try wraps the whole loop, so an exception ends all attempts and returns the last
			// parsed status, which is null if none was parsed.
			try
			{
				while (tryAgain && loopct < 3) {
					loopct++;
					System.IO.Stream outStream = null;
					HttpWebRequest wwwget = null;
					if (outStream == null) {
						url = SAPIDATA.webRelayURL + "/webrelay/resumebinaryupload/?tk=" + userToken + "&tx=" + Replica_ID;
						if (isG) {
							url += "&igw=1";
						}

						// isG becomes true after the first URL is built. The Authorization header
						// below is then always added, and a retry URL always carries &igw=1.
						isG = true;
						Uri u = new Uri(url);
						string response = "<status>0</status>";


						wwwget = (HttpWebRequest)WebRequest.Create(u);
						wwwget.Method = "POST";
						wwwget.KeepAlive = true;
						SAPIDATA.AddProxyToWebClient(ref wwwget);

						/// https://technet.microsoft.com/zh-tw/library/System.Net.ServicePointManager.UseNagleAlgorithm(v=vs.110).aspx
						ServicePointManager.UseNagleAlgorithm = false;
						// These ServicePointManager settings are static, so they apply to every
						// later HTTP connection in the process, not just this request.
						ServicePointManager.Expect100Continue = false;
						ServicePointManager.CheckCertificateRevocationList = false;
						ServicePointManager.DefaultConnectionLimit = 1000;
						
						// -1 means the request waits with no time limit.
						wwwget.Timeout = -1;
						wwwget.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
							+ "a=" + SAPIDATA.lastActionCommand + ";"
							+ "t=" + SAPIDATA.lastActionTime + ";"
							+ "d=" + SAPIDATA.lastActionDelta + ";"
							+ "l=" + SAPIDATA.lastActionLength + ";"
							+ "c=0;"
							+ "v=" + SAPIDATA.versionString + ";"
							+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
							+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
							+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
						wwwget.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
						wwwget.Headers.Add("x-asc-os-version", GetWindowsVersionName());
						wwwget.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
						wwwget.Headers.Add("x-asc-device-name", GetMachineName());
						wwwget.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
						wwwget.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
					
							
						if (isG) {
							string Authorization = SAPIDATA.makeAuthorizeString();
							wwwget.Headers.Add("Authorization", Authorization);
						}

						// Only the first key is sent as the offset; the keys of later blocks are
						// not sent.
						wwwget.Headers.Add("X-Omni-Stream-Offset", Convert.ToString((long)Write_Buffer.GetKey(0)));

						/// Win8.1 <ALLOW ContentLength -1 DISK/NETWORK NO RESPONSE> 
						wwwget.ContentLength = outContentLen;


						/// 改用 byte[] write method 速度會有更新提升
						using (outStream = wwwget.GetRequestStream())
						{
							for (int i = 0; i < Write_Buffer.Count; i++)
							{
								byte[] tmpbuffer = (byte[])Write_Buffer.GetByIndex(i);
								outStream.Write(tmpbuffer, 0, tmpbuffer.Length);
							}

							outStream.Close();
							outStream.Dispose();

							using (WebResponse outresponse = wwwget.GetResponse())
							{
								using (StreamReader sr = new StreamReader(outresponse.GetResponseStream()))
								{
									response = sr.ReadToEnd();
									sr.Close();
								}
								outresponse.Close();
							}
						}
						wwwget = null;
						XmlDocument xd = new XmlDocument();
						// The reply must have a resumebinaryupload root with a status child.
						// Otherwise the lookup throws and the outer catch ends the call.
						xd.LoadXml(response);
						XmlNodeList xnl = xd.SelectNodes("resumebinaryupload");
						returnValues.status = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
						QAL.Add_QuickLOG("resumebinaryupload MBuffer status:" + returnValues.status );
						if (returnValues.status == "0") {
							// On success WriteBytes is the whole buffered size; callers then clear
							// Write_Buffer.
							returnValues.WriteBytes = outContentLen;
							tryAgain = false;
							break;
						}

						QAL.Add_QuickLOG("resumebinaryupload MBuffer error status:" + returnValues.status );

                        if (returnValues.status == "4901")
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
			catch (Exception info)
			{
				QAL.Add_QuickLOG("resumebinaryupload err:" + info.Message );
			}
			return returnValues;
		}
		/// <summary>
		/// Posts one caller buffer of BytesToWrite bytes at offset. Here the try sits inside the
		/// loop, so an exception is logged and the attempt repeated, three attempts at most. Status
		/// "0" ends the loop; "4901" also retries, and any other status stops.
		/// </summary>
		private Resumebinaryupload_Return API_Resumebinaryupload(string userToken, bool isG, long offset, byte[] buffer,int BytesToWrite)
		{
			Resumebinaryupload_Return returnValues = new Resumebinaryupload_Return();
			bool tryAgain = true;
			string url = "";
			int loopct = 0;
			while (tryAgain && loopct < 3) {
				loopct++;
				try
				{
					System.IO.Stream outStream = null;
					HttpWebRequest myHttpWebRequest = null;
					if (outStream == null) {
						url = SAPIDATA.webRelayURL + "/webrelay/resumebinaryupload/?tk=" + userToken + "&tx=" + Replica_ID;
						if (isG) {
							url += "&igw=1";
						}
						// isG is forced true after the first URL is built. The caller's value only
						// decides whether that first URL has &igw=1.
						isG = true;
						Uri u = new Uri(url);
						string response = "<status>0</status>";
						myHttpWebRequest = (HttpWebRequest)WebRequest.Create(u);
						myHttpWebRequest.Method = "POST";
						myHttpWebRequest.KeepAlive = true;
						SAPIDATA.AddProxyToWebClient(ref myHttpWebRequest);
						/// https://technet.microsoft.com/zh-tw/library/System.Net.ServicePointManager.UseNagleAlgorithm(v=vs.110).aspx
						ServicePointManager.UseNagleAlgorithm = false;
						ServicePointManager.Expect100Continue = false;
						ServicePointManager.CheckCertificateRevocationList = false;
						ServicePointManager.DefaultConnectionLimit = 1000;
						myHttpWebRequest.Timeout = -1;


						/// Cookie	OMNISTORE_VER=1_0;a=10031;t=1390829994;d=0;l=0;c=0;v=5.6.0.179;BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=6 1
						if (isG) {
							// isG is always true at this point, so the Cookie, x-asc and
							// Authorization headers are sent on every attempt.
							myHttpWebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
								+ "a=" + SAPIDATA.lastActionCommand + ";"
								+ "t=" + SAPIDATA.lastActionTime + ";"
								+ "d=" + SAPIDATA.lastActionDelta + ";"
								+ "l=" + SAPIDATA.lastActionLength + ";"
								+ "c=0;"
								+ "v=" + SAPIDATA.versionString + ";"
								+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
								+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
								+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
							myHttpWebRequest.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
							myHttpWebRequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
							myHttpWebRequest.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
							myHttpWebRequest.Headers.Add("x-asc-device-name", GetMachineName());
							myHttpWebRequest.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
							myHttpWebRequest.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

							string Authorization = SAPIDATA.makeAuthorizeString();
							myHttpWebRequest.Headers.Add("Authorization", Authorization);
						}

						myHttpWebRequest.Headers.Add("X-Omni-Stream-Offset", Convert.ToString(offset));

						// With write buffering off, the body streams straight to the connection.
						// ContentLength must equal the bytes written, so buffer must hold at least
						// BytesToWrite bytes.
						myHttpWebRequest.AllowWriteStreamBuffering = false;
						myHttpWebRequest.ContentLength = BytesToWrite;

						using (outStream = myHttpWebRequest.GetRequestStream())
						{
							outStream.Write(buffer, 0, BytesToWrite);
							outStream.Close();
							outStream.Dispose();
							using (WebResponse outresponse = myHttpWebRequest.GetResponse())
							{
								using (StreamReader sr = new StreamReader(outresponse.GetResponseStream()))
								{
									response = sr.ReadToEnd();
									sr.Close();
								}
							}
						}
						myHttpWebRequest = null;
						XmlDocument xd = new XmlDocument();
						xd.LoadXml(response);
						XmlNodeList xnl = xd.SelectNodes("resumebinaryupload");
						returnValues.status = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
						QAL.Add_QuickLOG("resumebinaryupload status:" + returnValues.status);
						
						if (returnValues.status == "0") {
							returnValues.WriteBytes = BytesToWrite;

							tryAgain = false;
							break;
						}

						if (returnValues.status == "4901") {
							tryAgain = true;
						}
						else {
							tryAgain = false;
						}
					}

				}
				catch (Exception info)
				{
					// After an exception tryAgain stays true, so the loop tries again until three
					// attempts are used.
					QAL.Add_QuickLOG("resumebinaryupload err:" + info.Message);
					Obsaza.Utility.log.writeLog2("resumebinaryupload ERROR:" + info.Message, true);
				}
			}
			return returnValues;
		}
		/// <summary>
		/// Finishes the transaction with a GET and retries while the reply contains status 999,
		/// three attempts at most. Returns true only when the final reply contains
		/// &lt;status&gt;0&lt;/status&gt;. An empty reply ends the loop early, and the final check
		/// still returns false for it.
		/// </summary>
		private bool API_finishbinaryupload(String replica_ID)
		{
			
            bool OK = false;
			// Starts as the 999 reply so the loop runs at least once. A failed download leaves
			// response unchanged, so a first-attempt exception is also retried.
			String response = "<status>999</status>";
			string url = "";
			/// HttpStatus code 999 : Denied by Server
			/// System couldn't response response.
			int loopCt = 0;
			try
			{
				while (response.IndexOf("<status>999</status>") >= 0 && loopCt < 3)
				{
					loopCt++;

					System.Net.WebClient myDownloader = null;

					myDownloader = new System.Net.WebClient();
					try
					{
						url = SAPIDATA.webRelayURL + "/webrelay/finishbinaryupload/?tk=" + Stream_TOKEN + "&tx=" + replica_ID;
						if (Stream_isG)
						{
							url += "&igw=1";
							myDownloader.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
								+ "a=" + SAPIDATA.lastActionCommand + ";"
								+ "t=" + SAPIDATA.lastActionTime + ";"
								+ "d=" + SAPIDATA.lastActionDelta + ";"
								+ "l=" + SAPIDATA.lastActionLength + ";"
								+ "c=0;"
								+ "v=" + SAPIDATA.versionString + ";"
								+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
								+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
								+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
							myDownloader.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
							myDownloader.Headers.Add("x-asc-os-version", GetWindowsVersionName());
							myDownloader.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
							myDownloader.Headers.Add("x-asc-device-name", GetMachineName());
							myDownloader.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
							myDownloader.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
							string Authorization = SAPIDATA.makeAuthorizeString();
							myDownloader.Headers.Add("Authorization", Authorization);
						}

						if (!string.IsNullOrEmpty(ServerCheckSum)) {
							// lsg goes after any igw parameter and carries the checksum recorded
							// by initreplica.
							url  = url + "&lsg=" + ServerCheckSum;
						}
					}
					catch (Exception info)
					{
						Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err1:" + info.Message, true);
					}
					try
					{
						SAPIDATA.AddProxyToWebClient(ref myDownloader);

						response = myDownloader.DownloadString(url);
						if (string.IsNullOrEmpty(response))
						{
							OK = true;
							break;
						}
					}
					catch (Exception info)
					{
						Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err:" + info.Message, true);
					}
					myDownloader = null;
					// Pauses one second before a retry. After the third attempt loopCt is 3 and
					// there is no pause, so the waiting totals at most two seconds.
					if (response.IndexOf("<status>999</status>") >= 0 && loopCt < 3)
					{
						/// ERR-999 Some issues with current API_ finishbinaryupload occur , sleep and then retry for 2 times.
						System.Threading.Thread.Sleep(1000);
					}
					QAL.Add_QuickLOG("finishbinaryupload status:" + response);
					Obsaza.Utility.log.writeLog2("finishbinaryupload return:" + response, false);
				}
			}
			catch (Exception info)
			{
				QAL.Add_QuickLOG("finishbinaryupload err:" + info.Message);
				Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload err2:" + Stream_Path + "-"+info.Message, true);

			}
			if (string.IsNullOrEmpty(response))
			{
				OK = false;
			}
			else
			{
				if (response.IndexOf("<status>0</status>") != -1)
				{
					Obsaza.Utility.log.writeLog2("WriteFile finishbinaryupload OK-" + Path.GetFileName(this.Stream_Path), false);
					OK = true;
				}
				else
				{
					OK = false;
				}
			}


            // Any reply without status 0 is logged with the checksum and sets
            // isApiUploadFail_ServerLimit, which this class never clears.
            if (response.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("<status>0</status>") == -1)
            {

                Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload ServerCheckSum:" + ServerCheckSum, true);
                Obsaza.Utility.log.writeLog2("CloseeFile Random Write finishbinaryupload responseXML:" + response, true);
                isApiUploadFail_ServerLimit = true;
            }
            isApiFinishOK = OK;
			return OK;
			
				
		}
		/// <summary>
		/// Asks the server to set the file length, sent in the X-Omni-Length header. Counts as
		/// success when the status text is "0" or "200", when the body is empty, or when an HTTP
		/// error reports code 200. The URL uses whatever Replica_ID holds, even empty.
		/// </summary>
		private return_setreplicalength API_setreplicalength(long EndOfFile) {
			return_setreplicalength tmpReturn = new return_setreplicalength();
			
			try
			{
                string url = "";
                string tmpStringpath = "";
                if (Stream_isG)
                {
                    tmpStringpath = "&igw=1";
				}
                url = SAPIDATA.webRelayURL + "/webrelay/setreplicalength/?tk=" + Stream_TOKEN + "&tx="
                        + Replica_ID + tmpStringpath + "&dis=" + SAPIDATA.sequenceID;
                System.Net.WebClient myDownloader = new System.Net.WebClient();

                myDownloader.Headers.Add("X-Omni-Length", EndOfFile.ToString());
                if (Stream_isG)
                {
                    myDownloader.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
                        + "a=" + SAPIDATA.lastActionCommand + ";"
                        + "t=" + SAPIDATA.lastActionTime + ";"
                        + "d=" + SAPIDATA.lastActionDelta + ";"
                        + "l=" + SAPIDATA.lastActionLength + ";"
                        + "c=0;"
                        + "v=" + SAPIDATA.versionString + ";"
                        + "BRIVETIX_MANU=;BRIVETIX_PROD=;"
                        + "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
                            + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                    myDownloader.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    myDownloader.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    myDownloader.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    myDownloader.Headers.Add("x-asc-device-name", GetMachineName());
                    myDownloader.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    myDownloader.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                    string Authorization = SAPIDATA.makeAuthorizeString();
                    myDownloader.Headers.Add("Authorization", Authorization);
                }
                SAPIDATA.AddProxyToWebClient(ref myDownloader);
				string response = "";
                try
                {
                    response = myDownloader.DownloadString(url);

                    if (!string.IsNullOrEmpty(response))
                    {
                        XmlDocument xd = new XmlDocument();
                        xd.LoadXml(response);
                        XmlNodeList xnl = xd.SelectNodes("setreplicalength");
                        tmpReturn.HttpStatus = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
                        QAL.Add_QuickLOG("setreplicalength status:" + tmpReturn.HttpStatus);
                        // Any other status leaves SetLenOK false, and SetLength then throws.
                        if (tmpReturn.HttpStatus == "0" || tmpReturn.HttpStatus == "200")
                        {
                            tmpReturn.SetLenOK = true;
                        }
                        else
                        {
                            QAL.Add_QuickLOG("setreplicalength error status:" + tmpReturn.HttpStatus);
							Obsaza.Utility.log.writeLog2("setreplicalength status:" + tmpReturn.HttpStatus, true);
						}
                    }else { 
						/// by Case 855670
						tmpReturn.HttpStatus = "200";
						// An empty body is taken as success and recorded as "200".
						tmpReturn.SetLenOK = true;
					
                    }
                }
                catch(WebException webex)
                {
                    QAL.Add_QuickLOG("resumebinaryupload err1:" + webex.Message);
                    Obsaza.Utility.log.writeLog2("setreplicalength ERROR:" + webex.Message, true);

                    try
                    {
                        if (webex.Status == WebExceptionStatus.ProtocolError && webex.Response != null)
                        {
                            HttpWebResponse resp = (HttpWebResponse)webex.Response;
                            // The numeric HTTP code is kept, and any X-Omni headers are captured
                            // into the struct, but SetLength reads only SetLenOK.
                            tmpReturn.HttpStatus = Convert.ToInt32(resp.StatusCode).ToString();

							/// by Case 855670
							if (tmpReturn.HttpStatus == "0" || tmpReturn.HttpStatus == "200")
							{
								tmpReturn.SetLenOK = true;
							}
							try
                            {
                                tmpReturn.OmniStatus = resp.Headers["X-Omni-Status"];
                            }
                            catch
                            {
                            }
                            try
                            {
                                tmpReturn.OmniMessage = resp.Headers["X-Omni-Message"];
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
			catch (Exception info)
			{
				QAL.Add_QuickLOG("resumebinaryupload err2:" + info.Message);
				Obsaza.Utility.log.writeLog2("SetEndOfFile :" + Stream_Path + ", EndOfFile=" + EndOfFile + " - ERR:" + info.Message, true);
			}
			return tmpReturn;
		}
		/// <summary>
		/// Reads len bytes from file offset via a ranged GET. Example: offset 4096 and len 1024
		/// give Range bytes=4096-5119. status is true whenever no WebException occurs, even with
		/// fewer bytes or an unexpected HTTP code. bytesProcessed tells how many arrived.
		/// </summary>
		private API_readreplica_Return API_readreplica(ref byte[] inbuffer,  long offset, long len)
		{
			//Parameter:	tk=<TemporaryToken>
			//Parameter: tx = <TransactionID>//
			API_readreplica_Return inrtn = new API_readreplica_Return();
			string tmpString = "";
            string path = "";
			if (Stream_isG)
            {
                tmpString = "&igw=1";
			}

            path = SAPIDATA.webRelayURL + "/webrelay/readreplica/" + "?tk=" + Stream_TOKEN + "&tx="
                + Replica_ID + "&dis=" + SAPIDATA.sequenceID + tmpString;
			HttpWebRequest myHttpWebRequest = WebRequest.Create(path) as HttpWebRequest;
			// Unlike the upload calls, the Cookie and x-asc headers are always sent here, and
			// Authorization only when Stream_isG is true.
			myHttpWebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
				+ "a=" + SAPIDATA.lastActionCommand + ";"
				+ "t=" + SAPIDATA.lastActionTime + ";"
				+ "d=" + SAPIDATA.lastActionDelta + ";"
				+ "l=" + SAPIDATA.lastActionLength + ";"
				+ "c=0;"
				+ "v=" + SAPIDATA.versionString + ";"
				+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
				+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
				+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
			myHttpWebRequest.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
			myHttpWebRequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
			myHttpWebRequest.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
			myHttpWebRequest.Headers.Add("x-asc-device-name", GetMachineName());
			myHttpWebRequest.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
			myHttpWebRequest.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
			if (Stream_isG)
            {
				string Authorization = SAPIDATA.makeAuthorizeString();
				myHttpWebRequest.Headers.Add("Authorization", Authorization);
            }
			myHttpWebRequest.AddRange(offset, len + offset - 1);
            SAPIDATA.AddProxyToWebClient(ref myHttpWebRequest);
            int i = 0;
			int tmpByteProcessed = 0;
			byte[] tmpBuffer = new byte[len];
            try
            {
                using (HttpWebResponse response = myHttpWebRequest.GetResponse() as HttpWebResponse)
                {
                    using (System.IO.Stream s = response.GetResponseStream())
                    {
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            // A stream Read may return fewer bytes than asked, so the loop keeps
                            // reading until len bytes arrive or the stream returns 0.
                            do
                            {
                                if (len > tmpByteProcessed)
                                {
                                    i = s.Read(tmpBuffer, tmpByteProcessed, (int)len - tmpByteProcessed);
                                    tmpByteProcessed += i;
                                }
                                else
                                {
                                    break;
                                }

                            } while (i > 0);
                        }
                    }
                    // Copies the shorter of the two arrays from index 0. Bytes that did not arrive
                    // remain zero in the copy.
                    if (inbuffer.Length > tmpBuffer.Length)
                    {
                        System.Array.Copy(tmpBuffer, inbuffer, tmpBuffer.Length);
                    }
                    else
                    {
                        System.Array.Copy(tmpBuffer, inbuffer, inbuffer.Length);
                    }
                    inrtn.bytesProcessed = tmpByteProcessed;
                    inrtn.status = true;
                    QAL.Add_QuickLOG("readreplica OK!" + offset + "," + len);

				}
            }
            catch(WebException wwex)
            {
                QAL.Add_QuickLOG("readreplica Err:" + wwex.Message);
                // Any WebException, including an HTTP error status, reports failure; the error
                // code is only logged.
                inrtn.status = false;

				try
                {
                    if (wwex.Status == WebExceptionStatus.ProtocolError && wwex.Response != null)
                    {
                        HttpWebResponse resp = (HttpWebResponse)wwex.Response;

                        int outCode = Convert.ToInt32(resp.StatusCode);
                        QAL.Add_QuickLOG("readreplica error status:" + outCode);
                    }
                }catch
                {
                }
            }

			return inrtn;

		}

		/// <summary>
		/// Fetches len bytes from file offset via directdownload, adding al=0 for nonzero offsets.
		/// Each attempt builds a fresh request with Proxy set to null, so the configured proxy is
		/// not used. A WebException is retried after 100 ms until commandReadMaxRetry is exceeded.
		/// Returns true only if some bytes arrived.
		/// </summary>
		private bool API_DirectDownload(ref byte[] inbuffer, long offset, long len)
        {
            bool OK = false;

            /// 確認是否  direct Download 
            String ServerURL = SAPIDATA.webRelayURL + "/webrelay/directdownload/" + Stream_TOKEN + "/?fi=" + Stream_FileID + "&of=" + Convert.ToString(offset);
			if (Stream_isG) {
				ServerURL += "&igw=1";
			}
            if (offset != 0)
            {
                ServerURL += "&al=0";
            }
            HttpWebRequest req = WebRequest.Create(ServerURL) as HttpWebRequest;


            byte[] tmpBuffer = new byte[len];
            
            int i = 0;
            int tmpSkip = 0;
            long tmpByteProcessed =0;
            try
            {
            bool tryAgain = true;
            while (tryAgain)
            {
                    // Each attempt restarts from an empty buffer, so bytes from a failed try
                    // cannot mix into the result.
                    tmpByteProcessed = 0;
                    i = 0;
                    Array.Clear(tmpBuffer, 0, tmpBuffer.Length);
				    tryAgain = false;
				try
				{
					// Proxy 轉換後就不能再用,所以必須在每次的Loop重新定義
					HttpWebRequest req2 = WebRequest.Create(ServerURL) as HttpWebRequest;
					req2.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
						+ "a=" + SAPIDATA.lastActionCommand + ";"
						+ "t=" + SAPIDATA.lastActionTime + ";"
						+ "d=" + SAPIDATA.lastActionDelta + ";"
						+ "l=" + SAPIDATA.lastActionLength + ";"
						+ "c=0;"
						+ "v=" + SAPIDATA.versionString + ";"
						+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
						+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
						+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
					req2.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
					req2.Headers.Add("x-asc-os-version", GetWindowsVersionName());
					req2.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
					req2.Headers.Add("x-asc-device-name", GetMachineName());
					req2.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
					req2.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
					if (Stream_isG)
					{
						string Authorization = SAPIDATA.makeAuthorizeString();
						req2.Headers.Add("Authorization", Authorization);
					}
					req2.Timeout = -1;//-1 = System.Threading.Timeout.Infinite

					// force not to use proxy.
					req2.Proxy = null;
					req2.UserAgent = "Mozilla 5.0";

					if (req2 != null)
					{
						using (System.Net.WebResponse response = req2.GetResponse())
						{
							if (response != null)
							{
								string tmpbbb = "0";
								using (System.IO.Stream r = response.GetResponseStream())
								{
									// After redirects, req2.Address is the final URI. If it
									// contains "/?fe=", the text after its first '=' is the code.
									// Example: ".../?fe=404" gives "404", which is neither "0" nor
									// "200", so the attempt is repeated.
									if (req2.Address.AbsoluteUri.IndexOf("/?fe=") >= 0)
									{
										try
										{
											tmpbbb = req2.Address.AbsoluteUri.Substring(req2.Address.AbsoluteUri.IndexOf("=") + 1);
										}
										catch
										{
										}
									}

									if (tmpbbb == "0" || tmpbbb == "200")
									{
										do
										{

											if (len > tmpByteProcessed)
											{
												i = r.Read(tmpBuffer, (int)tmpByteProcessed, (int)len - (int)tmpByteProcessed);

												tmpByteProcessed += i;

											}
											else
											{
												break;
											}
										} while (i > 0);
									}
									else
									{
										tryAgain = true;
										break;
									}
								}
							}
							else
							{
								tryAgain = true;
							}
						}
					}
					else
					{
						tryAgain = true;
					}
					req2 = null;
				}
				catch (System.Net.WebException webEe)
				{
					tryAgain = true;
					tmpSkip += 1;
					Obsaza.Utility.log.writeLog2("API_DirectDownload retry " + Convert.ToString((tmpSkip - 1)) + ": exception 2:" + webEe.Message + "\n" + webEe.StackTrace, true);
					if (tmpSkip > SAPIDATA.commandReadMaxRetry)
					{
						/// log 過
						break;
					}
					else
					{
						System.Threading.Thread.Sleep(100); //0.1s
					}
				}
            }
            }
            catch(Exception  ex)
            {
                Obsaza.Utility.log.writeLog2("API_DirectDownload : exception :" + ex.Message + "\n" + ex.StackTrace, true);

            }
            if (tmpByteProcessed > 0)
            {
                try
                {
                    // Copies inbuffer.Length bytes; the callers pass arrays of exactly len bytes.
                    System.Array.Copy(tmpBuffer, inbuffer, inbuffer.Length);
                    OK = true;
                }
                catch (Exception ex32)
                {
                    OK = false;
                    Obsaza.Utility.log.writeLog2("API_DirectDownload  err:" + ex32.Message, true);

                }
            }
            else
            {
                Obsaza.Utility.log.writeLog2("API_DirectDownload bytesProcessed <= 0 ", false);
                OK = false;
            }

            return OK;


        }
		/// <summary>
		/// Opens a transaction and returns its id, or an empty string if the request throws or the
		/// reply is empty. The id is taken even when the status is not "0". The request sends the
		/// Base64 file name, the parent folder id, timestamp attributes and the machine name, plus
		/// fi only for a numeric file id.
		/// </summary>
		private String API_initreplica()
		{
			String tmpReplica_ID = "";
			String response = "";
			String url = "";

			isApiFinishOK = false;
			try
			{
				System.Net.WebClient myDownloader = new System.Net.WebClient();
				String url_FileIDStr = "";

				// NumberStyles.Any with the invariant culture accepts values such as "12345" and
				// "1e3" but rejects "abc", so only such ids are sent as fi.
				if (IsNumeric(Stream_FileID))
				{
					url_FileIDStr = "&fi=" + Stream_FileID;
				}
				String url_G = "";
				String url_x_attribes = "";
				String url_RrateTIme = "";
				DateTime ut = new DateTime(1970, 1, 1);

				if (string.IsNullOrEmpty(Stream_CreationTime))
				{
					// Seconds since 1970 UTC, converted to UInt32 with rounding. Example:
					// 1,000,000.6 seconds becomes "1000001". A supplied creation time is sent as
					// is.
					url_RrateTIme = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - ut).TotalSeconds));
				}
				else
				{
					url_RrateTIme = Stream_CreationTime;
				}
				String tmpLastAccessTime = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - ut).TotalSeconds));
				String tmpLastEditTime = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - ut).TotalSeconds));

				// The attributes form a small XML fragment that is URL-encoded into the at
				// parameter.
				url_x_attribes = "<creationtime>" + url_RrateTIme
					+ "</creationtime>"
					+ "<lastaccesstime>" + tmpLastAccessTime + "</lastaccesstime>"
					+ "<lastwritetime>" + tmpLastEditTime + "</lastwritetime>"
					+ "<x-machinename>" + SimpleBase64.Encode(Environment.MachineName)
					+ "</x-machinename>";

				if (Stream_isG)
				{
					url_G = "&igw=1";

					myDownloader.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
						+ "a=" + SAPIDATA.lastActionCommand + ";"
						+ "t=" + SAPIDATA.lastActionTime + ";"
						+ "d=" + SAPIDATA.lastActionDelta + ";"
						+ "l=" + SAPIDATA.lastActionLength + ";"
						+ "c=0;"
						+ "v=" + SAPIDATA.versionString + ";"
						+ "BRIVETIX_MANU=;BRIVETIX_PROD=;"
						+ "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major)
						+ " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
					myDownloader.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
					myDownloader.Headers.Add("x-asc-os-version", GetWindowsVersionName());
					myDownloader.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
					myDownloader.Headers.Add("x-asc-device-name", GetMachineName());
					myDownloader.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
					myDownloader.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
					string Authorization = SAPIDATA.makeAuthorizeString();
					myDownloader.Headers.Add("Authorization", Authorization);
				}

				url = SAPIDATA.webRelayURL + "/webrelay/initreplica/?tk=" + Stream_TOKEN + "&na="
						+ System.Web.HttpUtility.UrlEncode(SimpleBase64.Encode(Path.GetFileName(Stream_Path)))
						+ "&at=" + System.Web.HttpUtility.UrlEncode(url_x_attribes) + "&pa="
						+ Stream_ParentFolderID + url_FileIDStr + url_G;
				SAPIDATA.AddProxyToWebClient(ref myDownloader);
				response = myDownloader.DownloadString(url);
				
				if (!string.IsNullOrEmpty(response))
				{
					XmlDocument xd = new XmlDocument();
					xd.LoadXml(response);
					XmlNodeList xnl = xd.SelectNodes("initreplica");
					string InitReplicaStatus = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
					// A missing transactionid node throws, and the catch below returns an empty
					// id.
					tmpReplica_ID = xnl.Item(0).SelectNodes("transactionid").Item(0).InnerText;

					try
					{
						// recordedchecksum is optional; if it is absent, ServerCheckSum keeps the
						// value from an earlier call.
						ServerCheckSum = xnl.Item(0).SelectNodes("recordedchecksum").Item(0).InnerText;
						Obsaza.Utility.log.writeLog2("WriteFile initreplica ServerCheckSum:" + ServerCheckSum, false);
					}
					catch
					{

					}
					if (InitReplicaStatus == "0")
					{
						Obsaza.Utility.log.writeLog2("WriteFile initreplica OK-" + Path.GetFileName(Stream_Path), false);
					}
					else
					{
						QAL.Add_QuickLOG("initreplica error status:" + InitReplicaStatus);
						Obsaza.Utility.log.writeLog2("WriteFile initreplica err:" + response, true);
					}

					QAL.Add_QuickLOG("initreplica error status:" + InitReplicaStatus);
					Obsaza.Utility.log.writeLog2("initreplica return:" + response, false);
				}
				myDownloader = null;

			}
			catch (Exception info)
			{
				QAL.Add_QuickLOG("initreplica err:" + info.Message);
				Obsaza.Utility.log.writeLog2("WriteFile initreplica err:" + info.Message, true);
			}


			return tmpReplica_ID;
		}
		#endregion
		/// <summary>
		/// SHA-1 of the UTF-8 bytes of the running user id, the lowercased path and the file id, as
		/// 40 uppercase hex characters. "True" or "False" from CanWrite is appended, so the same
		/// file opened with and without write access gets different names. If anything throws, the
		/// previous value is returned.
		/// </summary>
		public string TempFile_GetHashFileName()
        {

            try
            {
                System.Security.Cryptography.SHA1 mySHA1 =
                    new System.Security.Cryptography.SHA1CryptoServiceProvider();

                /// 2014-03-25 change  inClass.file.ToLower() + inClass.file_ID, should compare the write right and set bool .
                inHashedFileName = BitConverter.ToString(mySHA1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SAPIDATA.RuningUserID + Stream_Path.ToLower(System.Globalization.CultureInfo.InvariantCulture) + Stream_FileID))).Replace("-", "") + CanWrite.ToString();
                mySHA1 = null;
            }
            catch
            {
            }

            return inHashedFileName;


        }

		/// <summary>
		/// Accepts any string that double.TryParse takes with NumberStyles.Any and the invariant
		/// culture. A null argument converts to an empty string, which fails.
		/// </summary>
		private static bool IsNumeric(object Expression)
		{
			bool isNum;
			double retNum;
			isNum = double.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
			return isNum;
		}

	}
}
