/*
 * Serves close, read and write callbacks of a CallbackFS virtual drive whose files are backed by
 * server streams, and tests whether a process path ends in explorer.exe. Each open file keeps a
 * FileStreamContext behind a GCHandle stored in FileInfo.UserContext. Read and write seek that
 * context's NAPIStream to the requested offset, and close decrements its open count. Only the
 * final close flushes and closes the stream and frees the handle. Item metadata from FITEM_OP is
 * updated in place: close clears replace, write and user fields, and both write and close
 * recompute FileTime from lastAccessTime.
 */
#define FILETIME_ENABLE
#define LOGENABLE

using CallbackFS;
using Obsaza;
using Obsaza.Function;

using Obsaza.HttpServerBase;
using Obsaza.Utility;

using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using XADNASGlobal;
using XADNASGlobalFunction;
using XADNASServer.Function;

namespace RalvoRio
{
	/// <summary>
	/// RalvoRio 主視窗
	/// </summary>
	public partial class Form1 : Form
	{
		/// <summary>
		/// Event:關閉檔案。
		/// <para>[**必要事項，否則無法透過本程式正常檢視改名檔名]</para>
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="FileInfo">檔案及路徑資訊</param>
		private void CbFsCloseFile(object sender, CbFsFileInfo FileInfo, CbFsHandleInfo HandleInfo)
		{
			QAL.Add_QuickLOG(">> CbFsCloseFile - " + FileInfo.FileName);

			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
			try
			{
				long temp_t1 = DateTime.Now.Ticks;
				string FileName = FileInfo.FileName;
				// A missing item or a folder returns early, because folders have no stream context
				// to release.
				itemStorage itemtemp = FITEM_OP.OP_Fitem_Get(FileName, true);

				if (itemtemp == null)
				{
					Obsaza.Utility.log.writeLog2("Event CloseFile tempItem null !!", true);
					return;
				}

				if (itemtemp.type == "FOLDER")
				{
					return;
				}
				long ItemFileSize = 0;

				try
				{
					ItemFileSize = itemtemp.size;
				}
				catch { }

				try
				{
					itemtemp.FileReplaceStatus = (int)FileReplaceStatus.NoReplace;
				}
				catch { }

				try
				{
					itemtemp.OpenFileAccess_isWrite = false;
				}
				catch { }

				string nowOPuserid = "";
				string closeUserID = "";
				try { nowOPuserid = itemtemp.LastOpUserName; } catch { }

				// When the recorded operator is the running account, the close defaults to the
				// program's own token.
				if (nowOPuserid == RuningUserID)
				{
					closeUserID = tokenReturn.token;
				}
				try { itemtemp.LastOpUserName = ""; } catch { }

				//取得操作檔案的帳號

				try
				{
					if (nowOPuserid.IndexOf("\\") > 0)
					{
						nowOPuserid = nowOPuserid.Substring(nowOPuserid.IndexOf("\\") + 1);
					}
				}
				catch { }

				// With per-user tokens, an operator other than commandUserID gets its own token
				// from GetEventUserToken, and an empty result falls back to tokenReturn.token.
				if (commandUserEarnToken)
				{
					if (nowOPuserid != commandUserID)
					{
						closeUserID = GetEventUserToken("CloseFile", nowOPuserid);
					}
					if (string.IsNullOrEmpty(closeUserID))
					{
						closeUserID = tokenReturn.token;
					}
				}

				if (Use_New_ServerAPI)
				{
					itemStorage itemtempTMP = FITEM_OP.OP_Fitem_Get(FileInfo.FileName, true);

					if (itemtempTMP.type == "FILE")
					{
						FileStreamContext HC = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;
						NAPIStream ns = HC.napiStream;

						// Several opens can share one context, so earlier closes only decrement
						// the counter and the last one does the teardown.
						bool isLastHandle = HC.OpenCount == 1;
						if (isLastHandle)
						{
							ns.Flush();
							ns.Close();

							// The limit flag is copied onto the context so the size check below
							// still sees it after the stream is closed.
							if (ns.isApiUploadFail_ServerLimit)
							{
								HC.HadUploadLimitError = true;
							}

							try
							{
								long uTimeTicks = 0;
								long Tick1 = itemtempTMP.lastAccessTime;
								// lastAccessTime is taken as seconds from unix_start_time plus the
								// local UTC offset; for example 1,000,000,000 s at UTC+8 (couples
								// 28,800) gives 10,000,288,000,000,000 ticks added to the epoch
								// ticks.
								long couples = (long)(DateTime.Now - DateTime.UtcNow).TotalSeconds;//得到當前時區的與UTC格林威治時區的 秒差
								uTimeTicks = (Tick1 + couples) * 10000000 + unix_start_time.Ticks;
								DateTime dt2 = new DateTime(uTimeTicks);
								itemtempTMP.FileTime = dt2;
							}
							catch { }

							HC.DecrementCounter();

							// After this, UserContext is zero, so no later callback on this
							// FileInfo can reach the context.
							GCHandle.FromIntPtr(FileInfo.UserContext).Free();

							FileInfo.UserContext = IntPtr.Zero;
						}
						else
						{
							HC.DecrementCounter();
						}

						// A file created in this session whose upload did not finish OK is deleted
						// on the server at its last close. The flag is then cleared so later
						// closes skip this step.
						if (isLastHandle && !HC.napiStream.isApiFinishOK && itemtempTMP.isFileJustCreate)
						{
							API_DeleteFile(FileName, FileInfo.FileName, closeUserID, nowOPuserid);
						}
						if (isLastHandle) itemtempTMP.isFileJustCreate = false;

						// A zero-size file that hit the server limit is also deleted, and this
						// check runs on every close, not only the last.
						if (HC.HadUploadLimitError && itemtempTMP.size == 0)
						{
							API_DeleteFile(FileName, FileInfo.FileName, closeUserID, nowOPuserid);
						}
					}
					itemtemp.isFileOpen = false;
				}
				return;
			}
			catch (ECBFSError exceptioncbfs)
			{
				QAL.Add_QuickLOG("CloseFile add FileInfo error 1: " + exceptioncbfs.Message);
				// Filesystem errors are rethrown to the driver, while other exceptions are logged
				// and swallowed, so the close still completes.
				throw exceptioncbfs;
			}
			catch (Exception exp)
			{
				Obsaza.Utility.log.writeLog2("CloseFile add FileInfo error 1: " + exp.Message, true);
				QAL.Add_QuickLOG("CloseFile add FileInfo error 2: " + exp.Message);
			}
		}

		private void CbFsReadFile(CallbackFileSystem sender, CbFsFileInfo FileInfo, long offset, byte[] buffer, int BytesToRead, ref int readBytes)
		{
			QAL.Add_QuickLOG(">> CbFsReadFile - " + FileInfo.FileName);
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
			QAL.Add_QuickLOG("READ -- " + FileInfo.FileName + " offset:" + offset.ToString() + " readBytes:" + BytesToRead.ToString());

			try
			{
				long temp_t1 = DateTime.Now.Ticks;
				StringBuilder ipAddress = new StringBuilder("");

				if (Use_New_ServerAPI)
				{
					FileStreamContext HC = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;
					NAPIStream ns = HC.napiStream;
					// Any exception is logged and swallowed, so readBytes keeps the value it was
					// passed in with.
					ns.Seek(offset, SeekOrigin.Begin);
					readBytes = ns.Read(buffer, offset, BytesToRead);

				}
			}
			catch (Exception exp)
			{
				QAL.Add_QuickLOG("CbFsReadFile error 1: " + exp.Message);
			}
		}

		private void CbFsWriteFile(object sender, CbFsFileInfo FileInfo, long offset, byte[] buffer, int BytesToWrite, ref int writtenBytes)
		{
			QAL.Add_QuickLOG(">> CbFsWriteFile");
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
			try
			{
				long temp_t1 = DateTime.Now.Ticks;
				string ParentFolder = "";
				itemStorage itemtemp = null;

				try
				{
					string checkFile = FileInfo.FileName;

					// The root has no parent, so its privilege check is skipped. A trailing
					// backslash is dropped, then the parent is the text before the last one:
					// "\a\b.txt" gives "\a", and "\b.txt" gives "", which becomes "\".
					if (checkFile != "\\")
					{
						if (checkFile.EndsWith("\\"))
						{
							checkFile = checkFile.Substring(0, checkFile.Length - 1);
						}

						ParentFolder = checkFile.Substring(0, checkFile.LastIndexOf("\\"));
						if (string.IsNullOrEmpty(ParentFolder))
						{
							ParentFolder = "\\";
						}
                        itemtemp = FITEM_OP.OP_Fitem_Get(ParentFolder, false);

                        // Folders with a contributor use entity-mode rights, the rest use
                        // Privilege. The owner (userId matching the running user,
                        // case-insensitive) needs CanWrite, anyone else needs CanWriteT, and a
                        // failed check throws access denied.
                        if (!string.IsNullOrEmpty(itemtemp.contributor))
                        {
                            Function_Class.PrivilegeRight DirPR = FC.GetRightFromEntityMode(itemtemp.contributor_contributor, itemtemp.contributor_teamMember);
							if (itemtemp.userId.ToLower() == RuningUserID.ToLower())
							{
								if (!DirPR.CanWrite) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
							}
							else
							{
								if (!DirPR.CanWriteT) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
							}
						}
						else
						{
							Function_Class.PrivilegeRight DirPR = FC.GetRightFromPrivilege(itemtemp.Privilege, itemtemp.userId);
							if (itemtemp.userId.ToLower() == RuningUserID.ToLower())
							{
								if (!DirPR.CanWrite) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
							}
							else
							{
								if (!DirPR.CanWriteT) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
							}
						}
                    }
				}
				catch (ECBFSError cbe)
				{
					QAL.Add_QuickLOG("CbFsWriteFile error 1: " + cbe.Message);
					// The denial is thrown before the stream is touched, so nothing is written.
					throw cbe;
				}



				StringBuilder ipAddress = new StringBuilder("");

				if (Use_New_ServerAPI)
				{
					writtenBytes = 0;

                    FileStreamContext HC = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;
                    NAPIStream ns = HC.napiStream;

                    ns.Seek(offset, SeekOrigin.Begin);
					// writtenBytes comes from how far the position moved, not from BytesToWrite,
					// so a short write is reported as short.
					long posbefore = ns.Position;
					ns.Write(buffer, offset, BytesToWrite);
					writtenBytes = (int)(ns.Position - posbefore);
					try
					{
						itemStorage copyItem = FITEM_OP.OP_Fitem_Get(FileInfo.FileName, true);
						long uTimeTicks = 0;
						long Tick1 = copyItem.lastAccessTime;
						long couples = (long)(DateTime.Now - DateTime.UtcNow).TotalSeconds;//得到當前時區的與UTC格林威治時區的 秒差
						uTimeTicks = (Tick1 + couples) * 10000000 + unix_start_time.Ticks;
						DateTime dt2 = new DateTime(uTimeTicks);
						copyItem.FileTime = dt2;
					}
					catch { }

				}
			}
			catch (ECBFSError cbe) { QAL.Add_QuickLOG("CbFsWriteFile error 2: " + cbe.Message); throw cbe; }
			catch (Exception exp) { QAL.Add_QuickLOG("CbFsWriteFile error 3: " + exp.Message); throw; }
		}

		private bool OPisExplorer(string ProcessName)
		{
			// The match is case-insensitive and needs the leading backslash, so a bare
			// "explorer.exe" with no folder returns false.
			if (ProcessName.ToLower(CultureInfo.InvariantCulture).EndsWith(@"\explorer.exe"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
