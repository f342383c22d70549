/*
 * Implements CBFS virtual-drive callbacks on the main form. They turn file system requests into
 * lookups in a shared item cache (itemList, reached through FITEM_OP) and into XML posts to the
 * relay server at infoRelayURL. Rename and delete decisions start from the cached entry of the
 * parent folder. Its entity-mode contributor fields, or its older Privilege string, give read,
 * write and delete rights, split by whether the folder's owner is the running user. A rename or
 * move posts its requests and, on a status 0 reply, re-keys cache entries under the new path. The
 * remaining callbacks enforce upload size limits, free enumeration handles, report volume label,
 * id and size, and log mount events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using CallbackFS;
using Obsaza.Utility;
using BrivetixInternal;
using BRIVETIXUtility;
using RalvoRio.Utility;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SearchOption = System.IO.SearchOption;


namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Handles the CBFS rename/move callback. Write rights are checked on the parent of the
        /// source path before anything is sent. A move request, a rename request or both are then posted, and the
        /// local item cache is rewritten only on a status 0 reply. An ECBFSError reaches CBFS and
        /// refuses the operation; so do any other reply, a missing cache entry and any failure
        /// once the request is built. An exception before that is swallowed, and the callback
        /// returns to CBFS normally.
        /// </summary>
        private void CbFsRenameOrMoveFile(object sender, CbFsFileInfo FileInfo, string NewFileName)
        {
            QAL.Add_QuickLOG(">> CbFsRenameOrMoveFile");
            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
            try
            {
                // Holds the parent folder of the source path, computed below. Its cache entry,
                // newparentitem, drives the write-right check and, through isRootFolderisG,
                // whether every request built later carries the isgroupaware element.
                string newparentfolderPath = "";
                Form1.itemStorage newparentitem = null;
                string OldFileName = FileInfo.FileName;
                bool isfile = false;
                try
                {
                    // isfile picks which cache the lookups below read. A type whose value is 0, or
                    // both, counts as a file. A folder type, None or a failed type lookup leaves
                    // it false, and None is only logged; the method carries on.
                    OP_FItem.OP_FitemType type = FITEM_OP.OP_Fitem_Type(OldFileName);
                    if ((int)type == 0 || type == OP_FItem.OP_FitemType.both)
                    {
                        isfile = true;
                    }
                    else if (type == OP_FItem.OP_FitemType.None)
                    {
                        log.writeLog2(" CbFsRenameOrMoveFile NONE Fitem exit: " + OldFileName, true);
                    }
                }
                catch
                {
                }
                // The root path "\" skips the whole rights check, so for it PR and inCoBoxReadOnly
                // keep these starting values.
                Function_Class.PrivilegeRight PR = new Function_Class.PrivilegeRight(true);
                bool inCoBoxReadOnly = false;
                try
                {
                    if (OldFileName != "\\")
                    {
                        // A trailing backslash is trimmed first so LastIndexOf finds the separator
                        // before the last name: "\a\b\" becomes "\a\b", whose parent is "\a".
                        if (OldFileName.EndsWith("\\"))
                        {
                            OldFileName = OldFileName.Substring(0, OldFileName.Length - 1);
                        }
                        newparentfolderPath = OldFileName.Substring(0, OldFileName.LastIndexOf("\\"));
                        // A top-level item such as "\x" leaves an empty substring, which is mapped
                        // to the root "\".
                        if (string.IsNullOrEmpty(newparentfolderPath))
                        {
                            newparentfolderPath = "\\";
                        }
                        newparentitem = FITEM_OP.OP_Fitem_Get(newparentfolderPath, false);
                        // A non-empty contributor selects entity-mode rights from the two
                        // contributor fields; otherwise the Privilege string is parsed against the
                        // folder owner.
                        if (!string.IsNullOrEmpty(newparentitem.contributor))
                        {
                            // entity mode
                            PR = FC.GetRightFromEntityMode(newparentitem.contributor_contributor, newparentitem.contributor_teamMember);
                            // The owner comparison ignores case. When the running user owns the
                            // parent, CanRead and CanWrite apply, otherwise CanReadT and
                            // CanWriteT. A missing write right throws ECBFSError(19u), which
                            // passes through both catch blocks to CBFS.
                            if (newparentitem.userId.ToLower() == Form1.RuningUserID.ToLower())
                            {
                                if (PR.CanRead && !PR.CanWrite) inCoBoxReadOnly = true;
                                if (!PR.CanWrite) throw new ECBFSError(19u);
                            }
                            else
                            {
                                if (PR.CanReadT && !PR.CanWriteT) inCoBoxReadOnly = true;
                                if (!PR.CanWriteT) throw new ECBFSError(19u);
                            }
                        }
                        else
                        {
                            // 舊權限字串
                            PR = FC.GetRightFromPrivilege(newparentitem.Privilege, newparentitem.userId);
                            // Same owner split as above, with rights taken from the Privilege
                            // string instead.
                            if (newparentitem.userId.ToLower() == Form1.RuningUserID.ToLower())
                            {
                                if (PR.CanRead && !PR.CanWrite) inCoBoxReadOnly = true;
                                if (!PR.CanWrite) throw new ECBFSError(19u);
                            }
                            else
                            {
                                if (PR.CanReadT && !PR.CanWriteT) inCoBoxReadOnly = true;
                                if (!PR.CanWriteT) throw new ECBFSError(19u);
                            }
                        }
                    }
                }
                catch (ECBFSError eCbFsRenameOrMove)
                {
                    // Only ECBFSError is caught and rethrown here; any other exception from the
                    // parent lookup goes straight to the outer handler.
                    throw eCbFsRenameOrMove;
                }

                // UserEarnToken stays empty unless commandUserEarnToken is set, and the request
                // builders below then fall back to Form1.tokenReturn.token.
                string UserEarnToken = "";
                string EventUserId = "";
                EventUserId = GetEventUserName("RenameOrMoveFile", FileInfo.UserContext);
                log.writeLog2("RenameOrMoveFile user WindowsIdentity usern: " + EventUserId, false);
                try
                {
                    // Any domain prefix is removed: "DOMAIN\bob" becomes "bob". A name with no
                    // backslash, or one that starts with it (IndexOf returns 0), is kept whole.
                    if (EventUserId.IndexOf("\\") > 0)
                    {
                        EventUserId = EventUserId.Substring(EventUserId.IndexOf("\\") + 1);
                    }
                }
                catch
                {
                }

                if (commandUserEarnToken)
                {
                    // A separate token is fetched only when the event user differs from
                    // commandUserID. An empty result, including the same-user case, falls back to
                    // the session token.
                    if (EventUserId != commandUserID)
                    {
                        UserEarnToken = GetEventUserToken("RenameOrMoveFile", EventUserId);
                    }
                    if (string.IsNullOrEmpty(UserEarnToken))
                    {
                        UserEarnToken = Form1.tokenReturn.token;
                    }
                    log.writeLog2("RenameOrMoveFile userToken: " + (string.IsNullOrEmpty(UserEarnToken) ? "(none)" : "(set)"), false);
                }
                string Old_FileSID = FileInfo.FileName;
                // oldname keeps the untrimmed source path, while OldFileName above may have lost a
                // trailing backslash. All parsing and cache keys below use oldname.
                string oldname = FileInfo.FileName;
                string pathname = NewFileName;
                log.writeLog2("Event OnRenamePath start :" + oldname + "->" + pathname, false);

                try
                {
                    // 開始進行Rename 處理
                    itemStorage tempItem = new itemStorage();
                    itemStorage item = new itemStorage();
                    itemStorage parentItem = new itemStorage();
                    string targetParentFolderPath;
                    string targetFileFolderName;
                    string oldparentFolderPath;
                    string oldtargetFileFolderName;


                    // 目標路徑處理
                    string tmp1 = pathname;
                    // The name part matters later. flag2 compares names, and the move test strips
                    // the name length from each full path, so a target ending in a backslash, with
                    // its empty name, changes both results.
                    int indexSlash = tmp1.LastIndexOf("\\");

                    if (indexSlash == tmp1.Length - 1)                 //  如果字串結束 = 字串最後一個  表示是目錄名
                    {
                        if (indexSlash == 0)
                            targetParentFolderPath = "\\";    //  如果字串中只能找到一個\ 字首為\ 表示是子目錄 ex\aaa\     父目錄為\
                        else
                            targetParentFolderPath = tmp1.Substring(0, tmp1.Length - 1); //  父目錄為\aaa
                        targetFileFolderName = "";				    //  子目錄名稱為空
                    }
                    else
                    {
                        if (indexSlash == 0)
                        {
                            targetParentFolderPath = "\\";  //  如果字串中只能找到一個\ 字首為\ 表示是子目錄 ex\aaa     父目錄為\
                            targetFileFolderName = tmp1.Substring(1, tmp1.Length - 1);	//  子目錄名稱為aaa
                        }
                        else
                        {
                            targetParentFolderPath = tmp1.Substring(0, indexSlash);	  //  如果字串超過2個\ 切出 最後\ 的
                            targetFileFolderName = tmp1.Substring(indexSlash + 1, tmp1.Length - indexSlash - 1); //  切出 最後 \bbb 的 bbb
                        }
                    }

                    // parentItem supplies the new parent id for a move, and is read again there
                    // and in the rename branch so each read sees the cache after earlier updates.
                    parentItem = FITEM_OP.OP_Fitem_Get(targetParentFolderPath, false);   // 取得上層目錄資料
                    parentItem.lastFolderBrowseTime = 0;	//如果是目錄 將 lastFolderBrowseTime 欄位設為0 只有目錄可以由上層的目錄資料來做更新

                    // 舊的目錄路徑處理
                    string tmp2 = oldname;
                    // The source path is split the same way into oldparentFolderPath and
                    // oldtargetFileFolderName; a top-level source such as "\x" yields the name
                    // "x".
                    indexSlash = tmp2.LastIndexOf("\\");
                    if (indexSlash == tmp2.Length - 1)
                    {
                        if (indexSlash == 0)
                            oldparentFolderPath = "\\";
                        else
                            oldparentFolderPath = tmp2.Substring(0, tmp2.Length - 1);
                        oldtargetFileFolderName = "";
                    }
                    else
                    {

                        if (indexSlash == 0)
                        {
                            oldparentFolderPath = "/";
                            oldtargetFileFolderName = tmp2.Substring(1, tmp2.Length - 1);
                        }
                        else
                        {
                            oldparentFolderPath = tmp2.Substring(0, indexSlash);
                            oldtargetFileFolderName = tmp2.Substring(indexSlash + 1, tmp2.Length - indexSlash - 1);
                        }
                    }
                    if (stringDebug > 0) log.writeLog2("get key :" + oldparentFolderPath, false);
                    if (stringDebug > 0) log.writeLog2("get folderDisplay :" + targetFileFolderName, false);
                    if (stringDebug > 0) log.writeLog2("get oldfolderDisplay :" + oldtargetFileFolderName, false);

                    // The source entry is read from the cache chosen by isfile. An entry with a
                    // null id gets one retry after a three-second sleep, which blocks this
                    // callback for that long.
                    tempItem = FITEM_OP.OP_Fitem_Get(oldname, isfile);
                    if (tempItem != null && tempItem.id == null)
                    {
                        System.Threading.Thread.Sleep(3000);
                        tempItem = FITEM_OP.OP_Fitem_Get(oldname, isfile);
                    }
                    // With read-only access the cached source entry is dropped and the callback
                    // returns without contacting the server.
                    if (inCoBoxReadOnly)
                    {
                        if (itemList.Contains(oldname.ToLower(CultureInfo.InvariantCulture)))
                        {
                            FITEM_OP.OP_Fitem_Remove(oldname);
                        }
                        return;
                    }

                    if (stringDebug > 0) log.writeLog2("get old folder ID :" + tempItem.id, false);

                    string str;
                    string str2;
                    bool flag;
                    bool flag2;
                    // For a file the entry is read once more. A null result raises ECBFSError(2u),
                    // and any other failure becomes ECBFSError(29u); both leave through the catch
                    // blocks below to CBFS.
                    if (isfile)
                    {
                        // 取得檔案屬性
                        string k = oldname;
                        try
                        {
                            tempItem = FITEM_OP.OP_Fitem_Get(k, isfile);
                            if (tempItem == null)
                            {
                                log.writeLog2("get old path tempItem null", false);
                                throw new ECBFSError(2u);
                            }
                            XmlDocument xmlDocument = new XmlDocument();
                        }
                        catch (Exception e2)
                        {
                            log.writeLog2("CbFsRenameOrMoveFile file err :" + e2.Message, true);
                            throw e2 as ECBFSError ?? new ECBFSError(29u);
                        }
                    }


                    // An empty etagString gets a default before it is sent in the scrip element of
                    // every request. It is a shared field, so the replacement persists for later
                    // calls.
                    if (etagString == "")
                        etagString = "system.new";
                    flag = false;
                    flag2 = false;
                    // flag marks a move: the two paths, with their final names removed, differ
                    // when compared ignoring case. Example: "\a\x" to "\b\x" compares "\a\" with
                    // "\b\", so flag is true. "\a\x" to "\a\y" compares "\a\" with "\a\", so flag
                    // is false.
                    if (pathname.Substring(0, pathname.Length - targetFileFolderName.Length).ToLower(CultureInfo.InvariantCulture) == oldname.Substring(0, oldname.Length - oldtargetFileFolderName.Length).ToLower(CultureInfo.InvariantCulture))
                        flag = false;
                    else
                        flag = true;
                    // flag2 marks a rename: the final names differ ignoring case. So "\a\x" to
                    // "\a\X" sets neither flag, sends no request and leaves the cache as it was.
                    if (targetFileFolderName.ToLower(CultureInfo.InvariantCulture) == oldtargetFileFolderName.ToLower(CultureInfo.InvariantCulture))
                        flag2 = false;
                    else
                        flag2 = true;
                    log.writeLog2("CbFsRenameOrMoveFile isRename :" + flag2.ToString(), false);
                    log.writeLog2("CbFsRenameOrMoveFile isMove :" + flag.ToString(), false);
                    // A change of both folder and name, e.g. "\a\x" to "\b\y", goes on to the rename
                    // branch after a successful move. Otherwise this branch returns.
                    if (flag)	 //Move 功能
                    {
                        //取得Parent ID
                        parentItem = FITEM_OP.OP_Fitem_Get(targetParentFolderPath, false);   // 取得上層目錄資料
                        if (inCoBoxReadOnly)
                        {
                            if (itemList.Contains(pathname.ToLower(CultureInfo.InvariantCulture)))
                            {
                                FITEM_OP.OP_Fitem_Remove(pathname);
                            }
                            return;
                        }

                        if (stringDebug > 0) log.writeLog2("folder ID" + parentItem.id, false);
                        // Requests are built on two choices. A non-empty earned token is sent with
                        // EventUserId; otherwise the session token is sent with the item owner or
                        // RuningUserID. The isgroupaware element is added when
                        // newparentitem.isRootFolderisG is set, the item belongs to someone other
                        // than the running user, or commandIsGroupaware is set.
                        if (commandUserEarnToken && UserEarnToken.Length > 0)
                        {
                            if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                str = "<move><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><parent>" + parentItem.id + "</parent><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></move>";
                            else
                                str = "<move><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><parent>" + parentItem.id + "</parent><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></move>";
                        }
                        else
                        {
                            // In the session-token case the userid element carries the item owner
                            // for groupaware requests and RuningUserID otherwise.
                            if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                str = "<move><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id + "</id><parent>" + parentItem.id + "</parent><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></move>";
                            else
                                str = "<move><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id + "</id><parent>" + parentItem.id + "</parent><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></move>";
                        }
                        // Folders and files go to separate move endpoints under infoRelayURL.
                        // postData returns the reply text, which is searched as a string rather
                        // than parsed.
                        if (!isfile)
                        {
                            // 移動目錄
                            str2 = postData(infoRelayURL + "/folder/move/", str);
                        }
                        else
                        {
                            // 移動檔案
                            str2 = postData(infoRelayURL + "/file/move/", str);
                        }
                        // In ticket mode, when CheckStatus2_XML returns true, the callback ends
                        // with no error and no cache change. Otherwise a status 2 reply calls
                        // Status2Handle for the event user and then fails the status 0 test below.
                        if (commandTicketMode && CheckStatus2_XML(str2)) return;
                        if (str2.IndexOf("<status>2</status>") != -1)
                        {
                            Status2Handle(EventUserId);
                        }
                        // Only a status 0 reply updates the cache. Any other reply leaves the
                        // entry under its old path and refuses the move: 225 as write protected.
                        if (str2.IndexOf("<status>0</status>") < 0) throw new ECBFSError(str2.IndexOf("<status>225</status>") >= 0 ? 19u : 1u);
                        // This test always holds once the throw above is passed, so the re-keying
                        // runs only for a confirmed move.
                        if (str2.IndexOf("<status>0</status>") >= 0)
                        {
                            // 把所有的key值搜尋出來，如果key值開頭是要搜尋的folder名稱，則傳回清單
                            object[] array = new object[Form1.itemList.Keys.Count];
                            Form1.itemList.Keys.CopyTo(array, 0);
                            object[] array2 = array;
                            // The keys are copied to an array first because entries are removed
                            // and added while looping. The item's own key and every key under the
                            // old path, ignoring case, are re-keyed under the new path. This carries
                            // a moved folder's children along with it.
                            foreach (object obj in array2)
                            {
                                string text = (string)obj;
                                bool isSelf = text.ToLower(CultureInfo.InvariantCulture) == oldname.ToLower(CultureInfo.InvariantCulture);
                                if (isSelf || text.ToLower(CultureInfo.InvariantCulture).StartsWith(oldname.ToLower(CultureInfo.InvariantCulture).TrimEnd('\\') + "\\"))
                                {
                                    string pathname2 = text;
                                    // Replace changes every occurrence of the lowercased old path
                                    // in the key. Example: key "\a\x\f" with oldname "\a\x" and
                                    // pathname "\b\x" becomes "\b\x\f".
                                    pathname2 = pathname2.Replace(oldname.ToLower(CultureInfo.InvariantCulture), pathname.ToLower(CultureInfo.InvariantCulture));
                                    // Any entry already at the destination key is removed before
                                    // the add, so the moved entry takes its place.
                                    if (itemList.Contains(pathname2.ToLower(CultureInfo.InvariantCulture)))
                                    {
                                        FITEM_OP.OP_Fitem_Remove(pathname2);
                                    }
                                    itemStorage movedItem = tempItem;
                                    bool movedIsFile = isfile;
                                    // Only the moved item itself gets a new NameInServer, the last
                                    // segment of NewFileName: "y" for "\b\y". Children keep
                                    // theirs.
                                    if (isSelf)
                                    {
                                        tempItem.NameInServer = NewFileName.Substring(NewFileName.LastIndexOf("\\") + 1);
                                    }
                                    else
                                    {
                                        // A child keeps its own cached entry and type.
                                        OP_FItem.OP_FitemType childType = FITEM_OP.OP_Fitem_Type(text);
                                        movedIsFile = (int)childType == 0 || childType == OP_FItem.OP_FitemType.both;
                                        movedItem = FITEM_OP.OP_Fitem_Get(text, movedIsFile);
                                    }
                                    // The add runs before the remove, so for a moment the entry is
                                    // listed under both keys.
                                    FITEM_OP.OP_Fitem_Add(pathname2, movedItem, movedIsFile);
                                    FITEM_OP.OP_Fitem_Remove(text);
                                }
                            }
                            // tempItem is kept only when a rename follows, because the rename
                            // request needs its id and flags. parentItem is read again in that
                            // branch.
                            if (!flag2) tempItem = null;
                            parentItem = null;
                        }
                        if (!flag2 || str2.IndexOf("<status>0</status>") < 0) return;
                    }

                    if (flag2)	 // Rename 功能
                    {
                        //取得要Rename 的檔名
                        if (stringDebug > 0) log.writeLog2("tempItem.isEncrypted :" + tempItem.isEncrypted, false);
                        // Encrypted items, flagged "1" or "True", send "/\" plus the new name,
                        // passed through SimpleEncrypt.StringEncrypt and then SimpleBase64.Encode.
                        // Other items send SimpleBase64.Encode of the name alone.
                        if (tempItem.isEncrypted == "1" || tempItem.isEncrypted == "True")
                        {
                            // Token, userid and groupaware choices follow the same rules as the
                            // move request above.
                            if (commandUserEarnToken && UserEarnToken.Length > 0)
                            {
                                if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                    str = "<rename><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(SimpleEncrypt.StringEncrypt("/\\" + targetFileFolderName, false)) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></rename>";
                                else
                                    str = "<rename><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(SimpleEncrypt.StringEncrypt("/\\" + targetFileFolderName, false)) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";
                            }
                            else
                            {
                                if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                    str = "<rename><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(SimpleEncrypt.StringEncrypt("/\\" + targetFileFolderName, false)) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></rename>";
                                else
                                    str = "<rename><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(SimpleEncrypt.StringEncrypt("/\\" + targetFileFolderName, false)) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";
                            }
                        }
                        else
                        {
                            if (commandUserEarnToken && UserEarnToken.Length > 0)
                            {
                                if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                    str = "<rename><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(targetFileFolderName) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></rename>";
                                else
                                    str = "<rename><token>" + UserEarnToken + "</token><scrip>" + etagString + "</scrip><userid>" + EventUserId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(targetFileFolderName) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";
                            }
                            else
                            {
                                if (((newparentitem.isRootFolderisG || tempItem.userId != Form1.RuningUserID) || commandIsGroupaware))
                                    str = "<rename><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(targetFileFolderName) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing><isgroupaware>1</isgroupaware></rename>";
                                else
                                    str = "<rename><token>" + Form1.tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id + "</id><display>" + SimpleBase64.Encode(targetFileFolderName) + "</display><isencrypted>" + tempItem.isEncrypted + "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";
                            }
                        }
                        // As with a move, folders and files post to separate rename endpoints.
                        if (!isfile)
                            str2 = postData(infoRelayURL + "/folder/rename/", str);
                        else
                        {

                            str2 = postData(infoRelayURL + "/file/rename/", str);
                        }
                        // Reply handling matches the move branch: ticket-mode exit, Status2Handle
                        // on status 2, and a throw on anything but status 0.
                        if (commandTicketMode && CheckStatus2_XML(str2)) return;
                        if (str2.IndexOf("<status>2</status>") != -1)
                        {
                            Status2Handle(EventUserId);
                        }
                        // Only at a debug level above 3 is the whole reply written to the log.
                        if (stringDebug > 3) log.writeLog2("responseXML :" + str2, false);
                        if (str2.IndexOf("<status>0</status>") < 0) throw new ECBFSError(str2.IndexOf("<status>225</status>") >= 0 ? 19u : 1u);
                        if (str2.IndexOf("<status>0</status>") >= 0)
                        {
                            // A fresh entry is built rather than tempItem being updated. It copies
                            // id, type, size and lastAccessTime, takes parentFolderid from the
                            // re-read target parent, and gets its owner from GetFitemUserID.
                            // Fields not set here keep their itemStorage defaults.
                            item = new itemStorage();
                            parentItem = FITEM_OP.OP_Fitem_Get(targetParentFolderPath, false);
                            item.parentFolderid = parentItem.id;
                            item.id = tempItem.id;
                            item.userId = GetFitemUserID(parentItem.id, parentItem.userId, item.id);
                            item.type = tempItem.type;
                            item.size = tempItem.size;
                            item.lastAccessTime = tempItem.lastAccessTime;
                            try
                            {
                                // Both branches end with the new entry under pathname, and an
                                // entry already there is removed first. For a folder, NameInServer
                                // is the text after the last backslash of NewFileName; for a file
                                // it comes from Path.GetFileName.
                                if (!itemList.Contains(pathname.ToLower(CultureInfo.InvariantCulture)))
                                {
                                    if (!isfile)
                                    {
                                        string part = NewFileName.Substring(NewFileName.LastIndexOf("\\") + 1);
                                        item.NameInServer = part;
                                    }
                                    else
                                        item.NameInServer = Path.GetFileName(NewFileName);

                                    FITEM_OP.OP_Fitem_Add(pathname, item, isfile);
                                }
                                else
                                {
                                    FITEM_OP.OP_Fitem_Remove(pathname);
                                    if (!isfile)
                                    {
                                        string part = NewFileName.Substring(NewFileName.LastIndexOf("\\") + 1);
                                        item.NameInServer = part;
                                    }
                                    else
                                        item.NameInServer = Path.GetFileName(NewFileName);

                                    FITEM_OP.OP_Fitem_Add(pathname, item, isfile);
                                }
                            }
                            catch (Exception e2)
                            {
                                // Cache errors here are only logged, and only at debug level. The
                                // server rename has already succeeded, so the callback still
                                // returns normally.
                                if (stringDebug > 0) log.writeLog2("Add hastable item error:" + e2.Message, true);
                            }
                            if (stringDebug > 0) log.writeLog2("Add hastable item ok", false);
                            // A renamed folder's cached children are re-keyed under the new path,
                            // each with its own entry and type, as in a move.
                            if (!isfile)
                            {
                                // Keys are copied before looping, as in the move. Only keys
                                // strictly under the old folder match, ignoring case. Each new key
                                // is the whole child key lowercased with the old path replaced:
                                // "\a\Old\F" under oldname "\a\old" and pathname "\a\new" becomes
                                // "\a\new\f".
                                object[] childKeys = new object[Form1.itemList.Keys.Count];
                                Form1.itemList.Keys.CopyTo(childKeys, 0);
                                foreach (object childKey in childKeys)
                                {
                                    string child = (string)childKey;
                                    if (!child.ToLower(CultureInfo.InvariantCulture).StartsWith(oldname.ToLower(CultureInfo.InvariantCulture).TrimEnd('\\') + "\\")) continue;
                                    OP_FItem.OP_FitemType childType = FITEM_OP.OP_Fitem_Type(child);
                                    bool childIsFile = (int)childType == 0 || childType == OP_FItem.OP_FitemType.both;
                                    FITEM_OP.OP_Fitem_Add(child.ToLower(CultureInfo.InvariantCulture).Replace(oldname.ToLower(CultureInfo.InvariantCulture), pathname.ToLower(CultureInfo.InvariantCulture)), FITEM_OP.OP_Fitem_Get(child, childIsFile), childIsFile);
                                    FITEM_OP.OP_Fitem_Remove(child);
                                }
                            }
                            // The old key is removed last, after the new entry and any children
                            // are in place.
                            tempItem = null;
                            FITEM_OP.OP_Fitem_Remove(oldname);
                        }
                    }
                    if (stringDebug > 0) log.writeLog2("done", false);
                    return;
                }
                catch (Exception ex1)
                {
                    // The stack trace is logged with the message. Every exception then leaves as
                    // an ECBFSError, with anything else wrapped as ECBFSError(29u).
                    log.writeLog2("Move file/folder error: " + ex1.Message + "\n" + ex1.StackTrace, true);
                    //error
                    throw ex1 as ECBFSError ?? new ECBFSError(29u);
                }
            }
            catch (ECBFSError CbFsRenameOrMove)
            {
                // The inner handler turns every exception into ECBFSError, so the bare catch below
                // only sees failures from before the request work, such as the parent lookup or
                // the token fetch.
                throw CbFsRenameOrMove;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enforces upload size limits before the stream is resized. A positive Filesizelimit on
        /// the item wins. Otherwise GETINFO_maxfilesize applies, but only to items owned by
        /// commandUserID. Going over the limit raises ECBFSError and refuses the resize. Any other
        /// failure, such as a missing cache entry, refuses it as a write fault.
        /// </summary>
        private void CbFsSetEndOfFile(object sender, CbFsFileInfo FileInfo, long EndOfFile)
        {
            QAL.Add_QuickLOG(">> CbFsSetEndOfFile");
            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
            try
            {
                long ticks = DateTime.Now.Ticks;
                if (stringDebug > 0) log.writeLog2("SetEndOfFile :" + FileInfo.FileName + ", EndOfFile=" + EndOfFile, false);
                string filename = FileInfo.FileName;
                itemStorage item = FITEM_OP.OP_Fitem_Get(filename, true);
                // Example: with Filesizelimit 1000, EndOfFile 1001 is refused and 1000 passes.
                // With Filesizelimit 0, an item owned by commandUserID is tested against
                // GETINFO_maxfilesize instead, and items of other owners have no limit here.
                if (item.Filesizelimit > 0)
                {
                    if (EndOfFile > item.Filesizelimit)
                    {
                        throw new ECBFSError(3221227780u);
                    }
                }
                else
                {
                    // The owner match ignores case, using the invariant culture.
                    if (item.userId.ToLower(CultureInfo.InvariantCulture) == commandUserID.ToLower(CultureInfo.InvariantCulture) &&
                        EndOfFile > GETINFO_maxfilesize)
                    {
                        throw new ECBFSError(3221227780u);
                    }
                }
                // Only with Use_New_ServerAPI does the resize reach storage. The FileStreamContext
                // is recovered from the GCHandle in FileInfo.UserContext, its NAPIStream is
                // resized, and the cached size is set from the stream's resulting length. Without
                // it only the limit checks run.
                if (Use_New_ServerAPI)
                {
                    FileStreamContext fileStreamContext = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;
                    NAPIStream napiStream = fileStreamContext.napiStream;
                    napiStream.SetLength(EndOfFile);
                    item.size = napiStream.Length;
                }
            }
            catch (ECBFSError CbFsSetEndOfFile)
            {
                throw CbFsSetEndOfFile;
            }
            catch
            {
                throw new ECBFSError(29u);
            }
        }


        /// <summary>
        /// Releases the GCHandle that kept the enumeration context alive between CBFS enumeration
        /// calls. The handle is freed and UserContext is set to IntPtr.Zero, so a second close sees
        /// zero and does nothing. The log entry is written in every case.
        /// </summary>
        private void CbFsCloseDirectoryEnumeration(object sender, CbFsFileInfo DirectoryInfo, CbFsDirectoryEnumerationInfo EnumerationInfo)
        {
            if (!EnumerationInfo.UserContext.Equals(IntPtr.Zero))
            {
                if (GCHandle.FromIntPtr(EnumerationInfo.UserContext).IsAllocated)
                {
                    Form1.DirectoryEnumerationContext directoryEnumerationContext = (Form1.DirectoryEnumerationContext)GCHandle.FromIntPtr(EnumerationInfo.UserContext).Target;
                    GCHandle.FromIntPtr(EnumerationInfo.UserContext).Free();
                    EnumerationInfo.UserContext = IntPtr.Zero;
                    directoryEnumerationContext = null;
                }
            }
            QAL.Add_QuickLOG(">> CbFsCloseDirectoryEnumeration" + DirectoryInfo.FileName);
        }

        /// <summary>
        /// Mount and unmount only log. A logging failure is caught and logged again through the
        /// same logger.
        /// </summary>
        private void CbFsMount(object sender)
        {
            QAL.Add_QuickLOG(">> CbFsMount");
            try
            {
                log.writeLog2("CBFS MOUNT !!", false);
            }
            catch (Exception eCbFsMount)
            {
                log.writeLog2("CBFS MOUNT!!" + eCbFsMount.Message, true);
            }
        }
        private void CbFsUnmount(object sender)
        {
            QAL.Add_QuickLOG(">> CbFsUnmount");
            try
            {
                log.writeLog2("CBFS Uumount !!", false);
            }
            catch (Exception eCbFsUnmount)
            {
                log.writeLog2("CBFS Uumount!!" + eCbFsUnmount.Message, true);
            }
        }

        /// <summary>
        /// The label is resolved on the first call only. In command mode it comes from
        /// commandVolumnLable with double quotes removed, or "Remote Drive" when that is empty;
        /// outside command mode inVolumeLabel keeps what it already holds. HadReadVolumeLabel then
        /// makes every later call return inVolumeLabel unchanged.
        /// </summary>
        private void CbFsGetVolumeLabel(object sender, ref string VolumeLabel)
        {
            QAL.Add_QuickLOG(">> CbFsGetVolumeLabel");
            try
            {
                if (!HadReadVolumeLabel)
                {
                    try
                    {
                        // Example: a commandVolumnLable of "My Drive" wrapped in double quotes is
                        // reported as My Drive.
                        if (commandMode)
                        {
                            if (string.IsNullOrEmpty(commandVolumnLable))
                                inVolumeLabel = "Remote Drive";
                            else inVolumeLabel = commandVolumnLable.Replace("\"", "");
                        }
                    }
                    catch
                    {
                        // If reading the command settings throws, the same fixed default label is
                        // used.
                        inVolumeLabel = "Remote Drive";
                    }
                }
                HadReadVolumeLabel = true;
                VolumeLabel = inVolumeLabel;
                QAL.Add_QuickLOG(">> CbFsGetVolumeLabel VolumeLabel:" + VolumeLabel);

            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG(">> CbFsGetVolumeLabel err:" + ex.Message);
            }
        }
        /// <summary>
        /// A label set through the drive is stored in inVolumeLabel, and later reads return it once
        /// HadReadVolumeLabel is set. If it is set before the first read, command mode overwrites
        /// it at that read.
        /// </summary>
        private void CbFsSetVolumeLabel(object sender, string VolumeLabel)
        {
            QAL.Add_QuickLOG(">> CbFsSetVolumeLabel");
            try
            {
                inVolumeLabel = VolumeLabel;
            }
            catch { }
        }
        /// <summary>
        /// Reports one fixed volume id on every call, whatever the user or folder.
        /// </summary>
        private void CbFsGetVolumeId(object sender, ref uint VolumeID)
        {
            QAL.Add_QuickLOG(">> CbFsGetVolumeId");
            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - ");

            try
            {
                VolumeID = 0x12345678u;
            }
            catch (Exception ex)
            {
                QAL.Add_QuickLOG(">> CbFsGetVolumeId err:" + ex.Message);
            }
        }
        /// <summary>
        /// Decides whether CBFS may delete an item, from delete rights on its parent folder. An
        /// item with no cache entry may always be deleted. For a found item the pending deletion is
        /// recorded with JustDeleteH_P before rights are checked, whatever the outcome.
        /// </summary>
        private void CbFsCanFileBeDeleted(object sender, CbFsFileInfo FileInfo, CbFsHandleInfo HandleInfo, ref bool CanBeDeleted)
        {
            QAL.Add_QuickLOG(">> CbFsCanFileBeDeleted");
            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);
            string text = FileInfo.FileName;
            bool isfile = false;
            try
            {
                // As in the rename callback, a type value of 0, or both, means a file; a failed
                // lookup leaves isfile false and is swallowed.
                OP_FItem.OP_FitemType type = FITEM_OP.OP_Fitem_Type(text);
                if ((int)type == 0 || type == OP_FItem.OP_FitemType.both)
                {
                    isfile = true;
                }
                else if (type == OP_FItem.OP_FitemType.None)
                {
                    log.writeLog2(" CbFsCanFileBeDeleted NONE Fitem exit: " + text, true);
                }
            }
            catch
            {
            }
            try
            {
                itemStorage itemStorage = FITEM_OP.OP_Fitem_Get(text, isfile);
                if (itemStorage == null)
                {
                    CanBeDeleted = true;
                    return;
                }
                else
                {
                    // The record holds the path, whether the entry's type is "FOLDER", and the
                    // name of the process that opened the handle.
                    JustDeleteH_P.Add_DeleteEventP(text, itemStorage.type == "FOLDER", HandleInfo.GetCreatorProcessName());
                }
            }
            catch
            {
            }
            CanBeDeleted = true;
            // The parent is the path up to its last backslash: "\a\f" gives "\a", and "\f" gives
            // an empty string that becomes the root. Exceptions from here on are not caught in
            // this method.
            string oldparentfolderPath = text.Substring(0, text.LastIndexOf("\\"));
            if (string.IsNullOrEmpty(oldparentfolderPath))
            {
                oldparentfolderPath = "\\";
            }
            Form1.itemStorage oldparentitem = FITEM_OP.OP_Fitem_Get(oldparentfolderPath, false);

            // Children of a parent whose id is "co" or "ps" can never be deleted, whatever the
            // rights say.
            if (oldparentitem.id == "co" || oldparentitem.id == "ps")
            {
                CanBeDeleted = false;
            }
            else if (!string.IsNullOrEmpty(oldparentitem.contributor))
            {
                // entity mode
                Function_Class.PrivilegeRight PR = FC.GetRightFromEntityMode(oldparentitem.contributor_contributor, oldparentitem.contributor_teamMember);
                // The owner split matches the rename check: the running user as owner uses
                // CanDelete, anyone else CanDeleteT. A missing right only clears CanBeDeleted; no
                // error is thrown.
                if (oldparentitem.userId.ToLower() == Form1.RuningUserID.ToLower())
                {
                    if (!PR.CanDelete) CanBeDeleted = false;
                }
                else
                {
                    if (!PR.CanDeleteT) CanBeDeleted = false;
                }
            }
            else
            {
                // 舊權限字串
                Function_Class.PrivilegeRight PR = FC.GetRightFromPrivilege(oldparentitem.Privilege, oldparentitem.userId);
                // Same split, with rights parsed from the Privilege string.
                if (oldparentitem.userId.ToLower() == Form1.RuningUserID.ToLower())
                {
                    if (!PR.CanDelete) CanBeDeleted = false;
                }
                else
                {
                    if (!PR.CanDeleteT) CanBeDeleted = false;
                }
            }
        }
        /// <summary>
        /// Reports capacity and free space to CBFS in sectors of mCbFs.SectorSize, using integer
        /// division that drops any partial sector. Example: 1,048,576 free bytes with a 512-byte
        /// sector gives 2048 free sectors.
        /// </summary>
        private void CbFsGetVolumeSize(object sender, ref long TotalNumberOfSectors, ref long NumberOfFreeSectors)
        {
            QAL.Add_QuickLOG(">> CbFsGetVolumeSize");

            try
            {
                if (stringDebug > 0) log.writeLog2("GetDiskFreeSpace:" + RuningUserID, false);
                // For folder ids "s5" and "s6", compared ignoring case, fixed figures are used and
                // no account lookup is made. Other ids refresh the figures through
                // getAccountInfo(false) and copy them from the GETINFO_ fields.
                if (commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s5" || commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s6")
                {
                    freeSpace = 107374182400L;
                    usedQuota = 0L;
                    // Capacity here equals the fixed free space, since used quota is set to zero.
                    diskCapacity = freeSpace + usedQuota;
                }
                else
                {
                    getAccountInfo(false);
                    diskCapacity = GETINFO_diskCapacity;
                    freeSpace = GETINFO_freeSpace;
                    usedQuota = GETINFO_usedQuota;
                }
                if (commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s5" || commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s6")
                {
                    if (stringDebug > 0) log.writeLog2("GetDiskFreeSpace diskCapacity:" + diskCapacity, false);
                    NumberOfFreeSectors = freeSpace / (long)Form1.mCbFs.SectorSize;
                    TotalNumberOfSectors = diskCapacity / (long)Form1.mCbFs.SectorSize;
                }
                else if (freeSpace > 0L)
                {
                    if (stringDebug > 0) log.writeLog2("GetDiskFreeSpace diskCapacity:" + freeSpace, false);
                    // With positive free space the total comes from packageCapacity, not from the
                    // diskCapacity just read.
                    NumberOfFreeSectors = freeSpace / (long)Form1.mCbFs.SectorSize;
                    TotalNumberOfSectors = packageCapacity / (long)Form1.mCbFs.SectorSize;
                }
                else
                {
                    // Zero or negative free space reports one free sector out of one total instead
                    // of zero values.
                    NumberOfFreeSectors = 1L;
                    TotalNumberOfSectors = 1L;
                }
                QAL.Add_QuickLOG(">> CbFsGetVolumeSize NumberOfFreeSectors:" + Convert.ToString(NumberOfFreeSectors) + ",TotalNumberOfSectors:" + Convert.ToString(TotalNumberOfSectors));
            }
            catch (Exception ex)
            {
                // A failure, for example from getAccountInfo, is only logged; the ref values keep
                // whatever was last assigned to them.
                QAL.Add_QuickLOG(">> CbFsGetVolumeSize err:" + ex.Message);

            }
        }
    }
}
