/*
 * Handles the open, close, read and write callbacks of a CBFS Connect virtual drive. Each file is
 * tracked as an item record fetched through FITEM_OP, and its data moves through a NAPIStream.
 * When Use_New_ServerAPI is set, open stores a FileStreamContext in e.FileContext through a
 * GCHandle and raises its open counter. Read and write take that context back from e.FileContext
 * and copy bytes between the driver buffer and the stream at e.Position. Close lowers the counter,
 * and on the last close it flushes and closes the stream, refreshes the item times, frees the
 * handle and may delete a new or failed empty file on the server.
 */
using System;
using System.Windows.Forms;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        #region System Event
        private void CbFsOpenFile(object sender, callback.CBFSConnect.CbfsOpenFileEventArgs e)
        {
            QAL.Add_QuickLOG(">> CbFsOpenFile - " + e.FileName + " form:" + mCbFs.GetHandleCreatorProcessName(e.HandleInfo));
            try
            {
                // A process that passes AppInRgOpenEventPassList gets ERROR_FILE_NOT_FOUND and no
                // further work. If the check itself throws, the exception is swallowed and the
                // open goes on as normal.
                if (AppInRgOpenEventPassList(mCbFs.GetHandleCreatorProcessName(e.HandleInfo)))
                {
                    e.ResultCode = ERROR_FILE_NOT_FOUND;
                    return;
                }
            }
            catch
            {
            }

            try
            {
                string OP_UserID = "";
                string OP_UserToken = "";
                // With commandUserEarnToken, the acting user is the request's originator with any
                // domain prefix cut off. A user other than commandUserID gets a token from
                // GetEventUserToken, and an empty result falls back to the shared tokenReturn
                // token. Without it, the running user and the shared token are used.
                if (commandUserEarnToken)
                {
                    try
                    {
                        OP_UserID = OriginatorUserName();
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (OP_UserID.IndexOf("\\") > 0)
                            OP_UserID = OP_UserID.Substring(OP_UserID.IndexOf("\\") + 1);
                    }
                    catch
                    { }

                    if (OP_UserID != commandUserID)
                    {
                        OP_UserToken = GetEventUserToken("OpenFile", OP_UserID);
                    }

                    if (string.IsNullOrEmpty(OP_UserToken))
                    {
                        OP_UserToken = tokenReturn.token;
                    }
                }
                else
                {
                    OP_UserID = RuningUserID;
                    OP_UserToken = tokenReturn.token;
                }

                // Parent folder info is browsed with the path lowercased in the invariant culture
                // and with the acting user's ID and token, and this happens before the item lookup
                // below.
                LoopBrowseParentFolderInfo(e.FileName.ToLower(System.Globalization.CultureInfo.InvariantCulture), OP_UserID, OP_UserToken, 0);

                itemStorage tempItem = null;
                try
                {
                    // The lookup tries OP_Fitem_Get with true first and falls back to false. Any
                    // exception leaves tempItem null.
                    tempItem = FITEM_OP.OP_Fitem_Get(e.FileName, true);
                    if (tempItem == null)
                        tempItem = FITEM_OP.OP_Fitem_Get(e.FileName, false);
                }
                catch
                {
                }

                try
                {
                    // The root path and an unknown item end the open here, and so does a folder,
                    // after its LastOpUserName is set. None of them gets a stream context.
                    if (e.FileName == "\\")
                        return;

                    if (tempItem == null)
                        return;

                    // CbFsCloseFile reads this name back to choose the user and token for
                    // close-time deletes, then clears it.
                    tempItem.LastOpUserName = OP_UserID;

                    if (tempItem.type == "FOLDER")
                        return;
                }
                catch (Exception ex)
                {
                    Obsaza.Utility.log.writeLog2("OpenFile add FileInfo error: " + ex.Message, true);
                }

                // A DesiredAccess with the write-data bit (2) marks the open as a write open, and
                // any other as read-only.
                if ((e.DesiredAccess & 2) != 0)
                {
                    tempItem.OpenFileAccess_isWrite = true;
                }
                else
                {
                    tempItem.OpenFileAccess_isWrite = false;
                }

                // CbFsCloseFile sets this back to false in its server-API branch.
                tempItem.isFileOpen = true;

                if (Use_New_ServerAPI)
                {
                    Init_SAPIData();

                    FileStreamContext Ctx = null;
                    try
                    {
                        // A context already attached to e.FileContext is reused. If the handle
                        // cannot be read, a new context is made instead.
                        Ctx = (FileStreamContext)System.Runtime.InteropServices.GCHandle.FromIntPtr(e.FileContext).Target;
                    }
                    catch
                    {
                    }
                    if (Ctx == null)
                    {
                        Ctx = new FileStreamContext();
                    }

                    string parentFolder = "";
                    itemStorage itemParent = null;

                    try
                    {
                        // The parent is the text before the last backslash, after any trailing
                        // backslash is dropped. For example "\A\b.txt" gives "\A", while "\b.txt"
                        // gives an empty string, which becomes "\".
                        string ErrPath = e.FileName;
                        if (ErrPath != "\\")
                        {
                            if (ErrPath.EndsWith("\\"))
                            {
                                ErrPath = ErrPath.Substring(0, ErrPath.Length - 1);
                            }

                            parentFolder = ErrPath.Substring(0, ErrPath.LastIndexOf("\\"));
                            if (string.IsNullOrEmpty(parentFolder))
                            {
                                parentFolder = "\\";
                            }

                            itemParent = FITEM_OP.OP_Fitem_Get(parentFolder, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        QAL.Add_QuickLOG("CbFsWriteFile error 1: " + ex.Message);
                        throw ex;
                    }

                    Return_GetOPUidToken GetOPToken = new Return_GetOPUidToken();
                    // Event_GetOPToken supplies the starting token record for the parent. TOKEN
                    // and UID are always replaced below, and isG is forced to true in the group
                    // cases.
                    GetOPToken = Event_GetOPToken(itemParent);

                    string tFileOwnerUserID = "";
                    // wFileOwnerUserID is the owner resolved from the item's parent folder id,
                    // user id and item id.
                    string wFileOwnerUserID = GetFitemUserID(tempItem.parentFolderid, tempItem.userId, tempItem.id);
                    if (commandUserEarnToken)
                    {
                        // The stream is a group stream when any of these holds: the parent's root
                        // is a group folder, the owner differs from the acting user, group
                        // awareness is on, or the command folder ID is s5 or s6. In this branch
                        // the UID is the acting user in both cases.
                        if (itemParent.isRootFolderisG || wFileOwnerUserID != OP_UserID || commandIsGroupaware || commandFolderID.ToLower() == "s5" || commandFolderID.ToLower() == "s6")
                        {
                            GetOPToken.isG = true;
                            tFileOwnerUserID = OP_UserID;
                        }
                        else
                        {
                            tFileOwnerUserID = OP_UserID;
                        }

                        GetOPToken.TOKEN = OP_UserToken;
                    }
                    else
                    {
                        // Here the owner is compared with the running user. A group stream uses
                        // the item owner as UID, and a private one uses the running user.
                        if (itemParent.isRootFolderisG || wFileOwnerUserID != RuningUserID || commandIsGroupaware || commandFolderID.ToLower() == "s5" || commandFolderID.ToLower() == "s6")
                        {
                            GetOPToken.isG = true;
                            tFileOwnerUserID = wFileOwnerUserID;
                        }
                        else
                        {
                            tFileOwnerUserID = RuningUserID;
                        }

                        GetOPToken.TOKEN = tokenReturn.token;
                    }

                    GetOPToken.UID = tFileOwnerUserID;

                    bool isCreateNewStream = false;
                    // A new NAPIStream is made when the context has none or when its stream
                    // belongs to a different path. Otherwise the existing stream is shared and
                    // only the counter rises.
                    if (Ctx.napiStream == null)
                    {
                        isCreateNewStream = true;
                    }
                    else if (Ctx.napiStream.FullPath != e.FileName)
                    {
                        isCreateNewStream = true;
                    }

                    if (isCreateNewStream)
                    {
                        long fileSizeLimit = 0;
                        // The size limit is the item's own Filesizelimit when it is positive.
                        // Otherwise it is GETINFO_maxfilesize when the item belongs to
                        // commandUserID (compared case-insensitively), and 0 in all other cases.
                        if (tempItem.Filesizelimit > 0)
                        {
                            fileSizeLimit = tempItem.Filesizelimit;
                        }
                        else if (tempItem.userId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == commandUserID.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                        {
                            fileSizeLimit = GETINFO_maxfilesize;
                        }

                        // The stream gets the item ids, the resolved UID, token and isG, the
                        // modified time formatted as yyyyMMddHHmmss, the size, the requested
                        // access, the creator process name and the limit. inSAPIData and QAL are
                        // passed by reference.
                        Ctx.napiStream = new NAPIStream(tempItem.id, tempItem.parentFolderid, e.FileName, GetOPToken.UID, GetOPToken.TOKEN, tempItem.FileTimeM.ToString("yyyyMMddHHmmss"), tempItem.size, GetOPToken.isG, ref inSAPIData, e.DesiredAccess, mCbFs.GetHandleCreatorProcessName(e.HandleInfo), fileSizeLimit, ref QAL);
                        QAL.Add_QuickLOG("Ctx.napiStream O - " + e.FileName + " ::: " + tempItem.NameInServer);
                    }

                    // Every open raises this counter and every close lowers it. The close that
                    // brings OpenCount to 0 tears the stream down.
                    Ctx.IncrementCounter();

                    // A fresh GCHandle to Ctx is stored on each open, so read, write and close get
                    // this same context back from e.FileContext.
                    e.FileContext = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(Ctx));
                }
            }
            catch (Exception ex)
            {
                // Any failure in the open path is written to both logs and swallowed, and
                // ResultCode is left untouched.
                Obsaza.Utility.log.writeLog2("OpenFile add FileInfo error 1: " + ex.Message, true);
                QAL.Add_QuickLOG("OpenFile add FileInfo error 1: " + ex.Message);
            }
        }

        private void CbFsCloseFile(object sender, callback.CBFSConnect.CbfsCloseFileEventArgs e)
        {
            QAL.Add_QuickLOG(">> CbFsCloseFile - " + e.FileName);

            try
            {
                long _t1 = DateTime.Now.Ticks;
                string _t2 = e.FileName;

                // Same lookup order as in open. An unknown item is logged and ends the close, and
                // a folder ends it quietly.
                itemStorage tempItem = FITEM_OP.OP_Fitem_Get(_t2, true);
                if (tempItem == null)
                    tempItem = FITEM_OP.OP_Fitem_Get(_t2, false);

                if (tempItem == null)
                {
                    Obsaza.Utility.log.writeLog2("Event CloseFile tempItem null !!", true);
                    return;
                }

                if (tempItem.type == "FOLDER")
                {
                    return;
                }

                long tempItemSize = 0;
                try
                {
                    tempItemSize = tempItem.size;
                }
                catch { }

                try
                {
                    // Each reset sits in its own guarded step, so one failure does not skip the
                    // rest of the close.
                    tempItem.FileReplaceStatus = 0;
                }
                catch { }

                try
                {
                    tempItem.OpenFileAccess_isWrite = false;
                }
                catch { }

                string OP_UserID = "";
                string OP_UserToken = "";

                try
                {
                    OP_UserID = tempItem.LastOpUserName;
                }
                catch
                {
                }

                // This comparison uses the name as stored by open, before the domain prefix is
                // stripped below. A match takes the shared token straight away.
                if (OP_UserID == RuningUserID)
                {
                    OP_UserToken = tokenReturn.token;
                }

                try
                {
                    tempItem.LastOpUserName = "";
                }
                catch
                {
                }

                try
                {
                    if (OP_UserID.IndexOf("\\") > 0)
                        OP_UserID = OP_UserID.Substring(OP_UserID.IndexOf("\\") + 1);
                }
                catch
                {
                }

                // With commandUserEarnToken, a user other than commandUserID gets a per-user
                // token, and an empty token falls back to the shared one. Without it, the token
                // stays empty unless the user matched the running user.
                if (commandUserEarnToken)
                {
                    if (OP_UserID != commandUserID)
                    {
                        OP_UserToken = GetEventUserToken("CloseFile", OP_UserID);
                    }

                    if (string.IsNullOrEmpty(OP_UserToken))
                    {
                        OP_UserToken = tokenReturn.token;
                    }
                }

                if (Use_New_ServerAPI)
                {
                    // This close-time lookup tries the true variant first and falls back to the
                    // false variant, like the lookup above.
                    itemStorage ExItem = FITEM_OP.OP_Fitem_Get(e.FileName, true);
                    if (ExItem == null)
                        ExItem = FITEM_OP.OP_Fitem_Get(e.FileName, false);

                    bool isCloseToApiUploadDown = false;
                    bool isFinishOK = false;
                    bool isHadUploadLimitError = false;

                    // Only FILE items touch the stream context, which is read straight from the
                    // GCHandle in e.FileContext.
                    if (ExItem.type == "FILE")
                    {
                        var cRetCtx = e.FileContext;
                        FileStreamContext Ctx = (FileStreamContext)System.Runtime.InteropServices.GCHandle.FromIntPtr(cRetCtx).Target;
                        NAPIStream napiStream = Ctx.napiStream;

                        // The counter is lowered first, so only the close that brings OpenCount to
                        // 0 flushes and closes the stream. Earlier closes leave it in place for
                        // the handles still open.
                        Ctx.DecrementCounter();
                        if (Ctx.OpenCount == 0)
                        {
                            //檢查是否需要上傳
                            if (napiStream.CanWrite)
                            {
                                isCloseToApiUploadDown = true;
                            }

                            napiStream.Flush();
                            napiStream.Close();

                            // The finish and server-limit results are read before the context
                            // drops its stream reference. A server-limit failure is also kept on
                            // the context as HadUploadLimitError.
                            isFinishOK = Ctx.napiStream.isApiFinishOK;
                            isHadUploadLimitError = Ctx.HadUploadLimitError || napiStream.isApiUploadFail_ServerLimit == true;

                            Ctx.napiStream = null;

                            if (napiStream.isApiUploadFail_ServerLimit == true)
                            {
                                Ctx.HadUploadLimitError = true;
                            }

                            try
                            {
                                long TimeIntChange = 0;
                                long TimeIntPlus = 0;

                                // Server times are in seconds. Each is multiplied by 10000000, the
                                // DateTime ticks in one second, and added to unix_start_time's
                                // ticks, so createdtime 60 gives unix_start_time plus one minute.
                                // TimeIntPlus adds 0.
                                TimeIntChange = (ExItem.createdtime + TimeIntPlus) * 10000000 + unix_start_time.Ticks;
                                System.DateTime newTime = new System.DateTime(TimeIntChange);
                                ExItem.FileTimeC = newTime;
                            }
                            catch { }
                            try
                            {
                                long TimeIntChange = 0;
                                long TimeIntPlus = 0;

                                TimeIntChange = (ExItem.lastmodifiedtime + TimeIntPlus) * 10000000 + unix_start_time.Ticks;
                                System.DateTime newTime = new System.DateTime(TimeIntChange);
                                ExItem.FileTimeM = newTime;
                            }
                            catch { }

                            // On the last close, the GCHandle in e.FileContext is released.
                            System.Runtime.InteropServices.GCHandle.FromIntPtr(e.FileContext).Free();
                        }
                        else
                        {
                            // While other handles remain, a new GCHandle to the same context is
                            // allocated and written back to e.FileContext.
                            e.FileContext = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(Ctx));
                        }

                        // 如果是新檔還沒寫入就要關檔
                        if (Ctx.OpenCount == 0 && isFinishOK == false && ExItem.isFileJustCreate == true)
                        {
                            // The delete needs all three conditions: no handle left open, a stream
                            // that did not report a finished API call, and an item still flagged
                            // as just created. It uses the close-time user and token.
                            API_DeleteFile(_t2, e.FileName, OP_UserToken, OP_UserID);
                        }

                        // Cleared on the last close, so a later close of the same item does not
                        // delete it again.
                        if (Ctx.OpenCount == 0)
                            ExItem.isFileJustCreate = false;

                        // Cloud file with 0KB has not upload to server, so delete item
                        if (isHadUploadLimitError == true && ExItem.size == 0)
                        {
                            // isHadUploadLimitError is set only inside the last-close branch, so
                            // this delete can only happen on the last close of an item whose size
                            // is still 0.
                            API_DeleteFile(_t2, e.FileName, OP_UserToken, OP_UserID);
                        }
                    }

                    // The item is marked closed on each server-API close of a non-folder item,
                    // even when OpenCount is still above 0.
                    tempItem.isFileOpen = false;

                    if (isCloseToApiUploadDown == true)
                    {
                        // isExplorerTypeOP gets the creator process name only after a last close
                        // of a writable stream.
                        isExplorerTypeOP(mCbFs.GetHandleCreatorProcessName(e.HandleInfo));
                    }
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("CloseFile add FileInfo error 1: " + ex.Message, true);
                QAL.Add_QuickLOG("CloseFile add FileInfo error 2: " + ex.Message);
            }
        }

        private void CbFsReadFile(object sender, callback.CBFSConnect.CbfsReadFileEventArgs e)
        {
            QAL.Add_QuickLOG(">> CbFsReadFile - " + e.FileName);

            QAL.Add_QuickLOG(System.Reflection.MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
            QAL.Add_QuickLOG("READ -- " + e.FileName + " offset:" + e.Position.ToString() + " readBytes:" + e.BytesToRead.ToString());
            try
            {
                long _t1 = DateTime.Now.Ticks;
                System.Text.StringBuilder _t2 = new System.Text.StringBuilder("");
                if (Use_New_ServerAPI)
                {
                    var cRetCtx = e.FileContext;
                    FileStreamContext Ctx = (FileStreamContext)System.Runtime.InteropServices.GCHandle.FromIntPtr(cRetCtx).Target;
                    NAPIStream napiStream = Ctx.napiStream;
                    // The stream is positioned at e.Position, and each Read call below also passes
                    // the offset explicitly.
                    napiStream.Seek(e.Position, System.IO.SeekOrigin.Begin);

                    long bytesToRead;
                    // Requests above int.MaxValue are cut to int.MaxValue, and the scratch buffer
                    // holds at most 10485760 bytes, so large reads run in chunks.
                    if (e.BytesToRead > int.MaxValue)
                    {
                        bytesToRead = int.MaxValue;
                    }
                    else
                    {
                        bytesToRead = (int)e.BytesToRead;
                    }

                    byte[] readBytes = new byte[Math.Min(10485760L, bytesToRead)];

                    long totalRead = 0;
                    while (bytesToRead > 0)
                    {
                        // Each chunk is read at e.Position plus the bytes read so far, then copied
                        // into the driver buffer at that same offset. A result of 0 or less stops
                        // the loop, so BytesRead can fall short. A 25000000-byte request with full
                        // chunks runs 10485760, 10485760 and 4028480.
                        int read = napiStream.Read(readBytes, e.Position + totalRead, Math.Min(bytesToRead, readBytes.Length));
                        if (read <= 0)
                            break;
                        System.Runtime.InteropServices.Marshal.Copy(readBytes, 0, new IntPtr(((IntPtr)e.Buffer).ToInt64() + totalRead), read);
                        bytesToRead -= read;
                        totalRead += read;
                    }

                    e.BytesRead = totalRead;
                }
            }
            catch (Exception ex)
            {
                // Read errors are only logged, and BytesRead keeps whatever value it had before.
                QAL.Add_QuickLOG("CbFsReadFile error 1: " + ex.Message);
            }
        }

        private void CbFsWriteFile(object sender, callback.CBFSConnect.CbfsWriteFileEventArgs e)
        {
            QAL.Add_QuickLOG(">> CbFsWriteFile");

            QAL.Add_QuickLOG(System.Reflection.MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
            try
            {
                long _t1 = DateTime.Now.Ticks;

                string parentFolder = "";
                itemStorage itemParent = null;

                try
                {
                    // The parent path is derived the same way as in open. The root path skips the
                    // rights check entirely.
                    string ErrPath = e.FileName;
                    if (ErrPath != "\\")
                    {
                        if (ErrPath.EndsWith("\\"))
                        {
                            ErrPath = ErrPath.Substring(0, ErrPath.Length - 1);
                        }
                        parentFolder = ErrPath.Substring(0, ErrPath.LastIndexOf("\\"));
                        if (string.IsNullOrEmpty(parentFolder))
                        {
                            parentFolder = "\\";
                        }

                        itemParent = FITEM_OP.OP_Fitem_Get(parentFolder, false);
                        // When the parent has a contributor, rights come from its contributor and
                        // team member settings. Otherwise they come from its Privilege and owner.
                        if (!string.IsNullOrEmpty(itemParent.contributor))
                        {
                            Function_Class.PrivilegeRight ErrYU = FC.GetRightFromEntityMode(itemParent.contributor_contributor, itemParent.contributor_teamMember);

                            // A parent owned by the running user (compared case-insensitively)
                            // needs CanWrite, and any other parent needs CanWriteT. Lacking the
                            // right ends the write with ERROR_WRITE_PROTECT and moves no bytes.
                            if (itemParent.userId.ToLower() == RuningUserID.ToLower())
                            {
                                if (!ErrYU.CanWrite)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                            else
                            {
                                if (!ErrYU.CanWriteT)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            Function_Class.PrivilegeRight PRi = FC.GetRightFromPrivilege(itemParent.Privilege, itemParent.userId);

                            if (itemParent.userId.ToLower() == RuningUserID.ToLower())
                            {
                                if (!PRi.CanWrite)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                            else
                            {
                                if (!PRi.CanWriteT)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    QAL.Add_QuickLOG("CbFsWriteFile error 1: " + ex.Message);
                    // A rights-check failure is rethrown to the outer handler, which then sets
                    // ERROR_CURRENT_DIRECTORY.
                    throw ex;
                }
                System.Text.StringBuilder _t2 = new System.Text.StringBuilder("");

                if (Use_New_ServerAPI)
                {
                    // BytesWritten stays 0 until the stream write returns.
                    e.BytesWritten = 0;

                    var cRetCtx = e.FileContext;
                    FileStreamContext Ctx = (FileStreamContext)System.Runtime.InteropServices.GCHandle.FromIntPtr(cRetCtx).Target;
                    NAPIStream napiStream = Ctx.napiStream;

                    napiStream.Seek(e.Position, System.IO.SeekOrigin.Begin);
                    long writePositionBefore = napiStream.Position;

                    // NAPIStream WriteIntPtr 已處理 buffer size
                    napiStream.WriteIntPtr(e.Buffer, e.Position, (int)e.BytesToWrite);

                    // BytesWritten comes from how far the stream position moved, not from
                    // BytesToWrite. For example, a write that moves Position from 4096 to 8192
                    // reports 4096.
                    e.BytesWritten = (long)(int)(napiStream.Position - writePositionBefore);

                    try
                    {
                        // After a write, only the true-variant lookup is used. FileTimeC and
                        // FileTimeM are recomputed from createdtime and lastmodifiedtime seconds
                        // as in CbFsCloseFile, and failures here are ignored.
                        itemStorage ExItem = FITEM_OP.OP_Fitem_Get(e.FileName, true);
                        if (ExItem != null)
                        {
                            long TimeIntChange = 0;
                            long TimeIntPlus = 0;

                            TimeIntChange = (ExItem.createdtime + TimeIntPlus) * 10000000 + unix_start_time.Ticks;
                            System.DateTime newTimeC = new System.DateTime(TimeIntChange);
                            ExItem.FileTimeC = newTimeC;

                            TimeIntChange = (ExItem.lastmodifiedtime + TimeIntPlus) * 10000000 + unix_start_time.Ticks;
                            System.DateTime newTimeM = new System.DateTime(TimeIntChange);
                            ExItem.FileTimeM = newTimeM;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure sets ERROR_CURRENT_DIRECTORY, is logged, and is rethrown to
                // the caller.
                e.ResultCode = ERROR_CURRENT_DIRECTORY;
                QAL.Add_QuickLOG("CbFsWriteFile error 2: " + ex.Message);
                throw ex;
            }
        }

        #endregion

        #region Local Functions

        /// <summary>
        /// Returns true when the invariant-lowercased process path ends with "\explorer.exe", so a
        /// bare "explorer.exe" with no directory gives false.
        /// </summary>
        private bool OPisExplorer(string ProcessName)
        {
            if (ProcessName.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("\\explorer.exe"))
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
