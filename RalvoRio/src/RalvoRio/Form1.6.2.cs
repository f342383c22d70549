/*
 * Deletes files and folders in a virtual file system. Each delete checks the parent folder's
 * rights in a local item cache, posts an XML remove request to a remote relay service, and updates
 * the cache and a free-space counter when the reply allows it. CbFsDeleteFile is the file-system
 * delete callback: it resolves the caller's name and token, classifies the path through FITEM_OP,
 * checks delete rights on the parent, then splits into a folder branch and a file branch.
 * API_DeleteFile runs the same file-removal exchange for a path, token and user given by its
 * caller, and reports whether the reply was accepted and parsed. Both share the static etagString:
 * it is sent as the scrip element in each request and replaced by the scrip of each parsed reply,
 * so each request carries the value left by the one before it. Refusals leave as ECBFSError; most
 * other failures are logged and swallowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Obsaza.Utility;
using System.Windows.Forms;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Management;
using System.Xml;
using System.Security.Cryptography;
using log4net; //reference log4net.dll
using log4net.Appender;
using log4net.Layout;
using LoggerLibrary;
using System.Diagnostics;
using MoonEx.Net;

using MoonEx.Net.Cbfs;
using CallbackFS;

using Newtonsoft.Json;


namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Turns a parent folder's contributor settings or privilege value into a PrivilegeRight
        /// whose CanDelete and CanDeleteT flags decide whether a delete may go on.
        /// </summary>
        private Function_Class FC;

        /// <summary>
        /// Error code carried by the ECBFSError thrown when the parent folder refuses the delete.
        /// </summary>
        private const uint ERROR_ACCESS_DENIED_Privilege = 19;

        private QuickLOG QAL;


        /// <summary>
        /// Event user names equal to this value skip the per-user token lookup and fall back to
        /// tokenReturn.token.
        /// </summary>
        public string commandUserID;
        /// <summary>
        /// When true, a reply that CheckStatus2_XML flags ends the delete at once, with no cache
        /// change.
        /// </summary>
        public bool commandTicketMode;
        /// <summary>
        /// When true, every remove request carries isgroupaware=1, whatever the item's owner is.
        /// </summary>
        public bool commandIsGroupaware;
        /// <summary>
        /// When true, the event's own user name and token go into the request instead of
        /// RuningUserID and the shared token.
        /// </summary>
        public bool commandUserEarnToken;


        /// <summary>
        /// Path-keyed item cache used to classify, look up and remove items; its entries supply id,
        /// type, owner, size and privilege data.
        /// </summary>
        internal OP_FItem FITEM_OP;

        /// <summary>
        /// Values above 3 add the item id and the raw server reply to the log.
        /// </summary>
        private int stringDebug
            = 0;

        /// <summary>
        /// Grows by the size of each file removed from the cache; folders do not change it.
        /// </summary>
        private long freeSpace=0;

        /// <summary>
        /// DeleteEH and JustDeleteH record deletions as events on the deferred branch, where no
        /// remove request is posted; JustDeleteH_P is queried at the start of every callback.
        /// </summary>
        static DeleteEventHandler DeleteEH = null;
        static JustDeleteItemHandler JustDeleteH = null;
        static JustDeleteItemHandler JustDeleteH_P = null;


        /// <summary>
        /// Base address of the relay service; "/folder/remove/" or "/file/remove/" is appended per
        /// request.
        /// </summary>
        internal static string infoRelayURL = "https://relay.example:443";
        
        /// <summary>
        /// Identity of the running user. Owner checks compare it to the parent's userId
        /// case-insensitively, while the choice of userid for the request compares it exactly.
        /// </summary>
        internal static string RuningUserID;
        



        /// <summary>
        /// Source of the shared token used when no per-user token is resolved.
        /// </summary>
        private static requestToken_return tokenReturn;

        
        /// <summary>
        /// Starts empty and is replaced by "system.new" before a request, then overwritten with the
        /// scrip of each parsed reply.
        /// </summary>
        internal static string etagString = "";



        private static SortedList itemList = null;


        /// <summary>
        /// Delete callback. It returns normally both when the delete succeeds and when it is
        /// silently dropped. It throws ECBFSError to refuse the delete: for a parent without delete
        /// rights, or for a reply with status 245.
        /// </summary>
        private void CbFsDeleteFile(object sender, CbFsFileInfo FileInfo)
        {
            QAL.Add_QuickLOG(">> CbFsDeleteFile - " + FileInfo.FileName);
            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);

            // The answer for this path decides, together with bRecycle, whether the deletion is
            // recorded as events instead of posted to the server. The call sits outside the try
            // block, so an exception here leaves the callback.
            bool _isCaseSensitive = JustDeleteH_P.isJustDelItemByProcess(FileInfo.FileName, true);

            bool folderSub = false;

            try
            {
                Obsaza.Utility.log.writeLog2(@"Event DeleteFile :" + FileInfo.FileName, false);
                bool throwEx = false;

                String UserName64 = "";
                String UserNameToken = "";



                //[20190920_1] Handle user (login)
                UserName64 = GetEventUserName("DeleteFile", FileInfo.UserContext);

                //[20190923_1] GetEventUserName may return DOMAIN\user or the user only
                try
                {
                    // Strips a domain prefix, e.g. "CORP\alice" becomes "alice". The check is > 0,
                    // so a name that starts with a backslash is left as it is.
                    if (UserName64.IndexOf(@"\") > 0)
                    {
                        UserName64 = UserName64.Substring(UserName64.IndexOf(@"\") + 1);
                    }
                }
                catch { }

                //20190920_2 Handle user (logoff)
                if (commandUserEarnToken)
                {
                    // A token is looked up only for a user other than commandUserID; for that
                    // user, or when the lookup gives nothing, the shared tokenReturn.token is
                    // used.
                    if (UserName64 != commandUserID)
                    {
                        UserNameToken = GetEventUserToken("DeleteFile", UserName64);
                    }
                    if (string.IsNullOrEmpty(UserNameToken))
                    {
                        UserNameToken = tokenReturn.token;
                    }
                }


                string onlyFolder = "";
                string file = "";
                itemStorage item = null;


                try
                {
                    onlyFolder = FileInfo.FileName;
                    file = onlyFolder;
                }
                catch (Exception err)
                {
                    Obsaza.Utility.log.writeLog2(@" CbFsDeleteFile get FileName err:" + err.Message + ", " + onlyFolder, true);
                }


                //[20200601_TEST_1] Check JustDel item by itemlist -------------------------------------------
                try
                {
                    // Classification decides folderSub, which is passed to the later cache
                    // lookups. "au" or "both" sets it; "None" is only logged and the delete goes
                    // on. An exception here leaves folderSub false.
                    OP_FItem.OP_FitemType bFitem = FITEM_OP.OP_Fitem_Type(file);
                    if (bFitem == OP_FItem.OP_FitemType.au || bFitem == OP_FItem.OP_FitemType.both)
                    {
                        folderSub = true;
                    }
                    else if (bFitem == OP_FItem.OP_FitemType.None)
                    {
                        Obsaza.Utility.log.writeLog2(@" CbFsDeleteFile NONE Fitem exit: " + file, true);
                    }
                }
                catch
                {

                }
                //--------------------------------------------------------------------------------------------

                try
                {
                    // The item may end up null. The later item.type access then throws, and the
                    // outer handler logs it with throwEx still false, so the delete is dropped.
                    item = FITEM_OP.OP_Fitem_Get(onlyFolder, folderSub);
                }
                catch (Exception err)
                {
                    Obsaza.Utility.log.writeLog2(@" CbFsDeleteFile get Fileitem form itemList err:" + err.Message + ", " + onlyFolder, true);
                }
                
              

                string parentFolder = "";
                itemStorage parentItem = null;

                try
                {
                    // Root "\" skips the rights check and leaves parentItem null.
                    if (file != "\\")
                    {
                        string trimmedPath = file;
                        if (trimmedPath.EndsWith("\\"))
                            trimmedPath = trimmedPath.Substring(0, trimmedPath.Length - 1);


                        // Parent path without a trailing backslash: "\a\b\" trims to "\a\b" and
                        // gives "\a"; "\a" gives "", which becomes "\".
                        parentFolder = trimmedPath.Substring(0, trimmedPath.LastIndexOf("\\"));

                        if (String.IsNullOrEmpty(parentFolder))
                            parentFolder = "\\";

                        parentItem = FITEM_OP.OP_Fitem_Get(parentFolder, false);

                        // Items directly under parents with id "co" or "ps" are always refused.
                        if (parentItem.id == "co" || parentItem.id == "ps")
                            throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);

                        // A parent with a contributor gets its rights from the contributor entity
                        // mode; otherwise from Privilege and owner. The owner is judged by
                        // CanDelete, anyone else by CanDeleteT.
                        if (!(String.IsNullOrEmpty(parentItem.contributor)))
                        {
                            Form1.Function_Class.PrivilegeRight _PR1 = FC.GetRightFromEntityMode(parentItem.contributor_contributor, parentItem.contributor_teamMember);
                            if (parentItem.userId.ToLower() == RuningUserID.ToLower())
                            {
                                if (!_PR1.CanDelete)
                                    throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
                            }
                            else
                            {
                                if (!_PR1.CanDeleteT)
                                    throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
                            }
                        }
                        else
                        {
                            Form1.Function_Class.PrivilegeRight _PR1 = FC.GetRightFromPrivilege(parentItem.Privilege, parentItem.userId);
                            if (parentItem.userId.ToLower() == RuningUserID.ToLower())
                            {
                                if (!_PR1.CanDelete) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
                            }
                            else
                            {
                                if (!_PR1.CanDeleteT) throw new ECBFSError(ERROR_ACCESS_DENIED_Privilege);
                            }
                        }                        
                    }
                }
                catch (ECBFSError err) {
                    // Only ECBFSError is caught here, and it is rethrown to the caller through the
                    // outer ECBFSError handler. Any other exception from this block, such as a
                    // missing parent entry, falls to the final catch-all, and the delete ends with
                    // nothing sent.
                    throw err;
                }


                // With _isCaseSensitive, this flag selects the event-recording branches below in
                // place of the server request.
                bool bRecycle = false;

                try
                {
                    if (item.type == "FOLDER")
                    {
                        Obsaza.Utility.log.writeLog2(@" DeleteFile type : FOLDER", false);

                        itemStorage watchDirEV;

                        String folderName = file;
                        int srcSlashIdx = folderName.LastIndexOf(@"\");
                        string srcFolderName;
                        string srcNewName;
                        // Splits the path into parent and name. "\abc\def" gives "\abc" and "def";
                        // "\def" gives "\" and "def"; "\abc\" gives "\abc" and "".
                        if (srcSlashIdx == folderName.Length - 1)//for case : "abc\"
                        {
                            if (srcSlashIdx == 0)//root "\"
                                srcFolderName = @"\";
                            else//sub-folder:  abc\def\ -> abc\def
                                srcFolderName = folderName.Substring(0, folderName.Length - 1);

                            srcNewName = "";
                        }
                        else if (srcSlashIdx == 0)//root
                        {
                            srcFolderName = @"\";
                            srcNewName = folderName.Substring(1, folderName.Length - 1);
                        }
                        else
                        {
                            srcFolderName = folderName.Substring(0, srcSlashIdx);//abc\
                            srcNewName = folderName.Substring(srcSlashIdx + 1, folderName.Length - srcSlashIdx - 1);//delete\
                        }



                        // If the parent is not cached, the folder delete is dropped without any
                        // request or cache change.
                        watchDirEV = FITEM_OP.OP_Fitem_Get(srcFolderName, folderSub);
                        if (watchDirEV == null)
                            return;




                        Obsaza.Utility.log.writeLog2(@" DeleteDirectory start :" + file, false);

                        try
                        {
                            // The item is fetched again with the folderSub setting so that the
                            // owner and id used below come from this lookup.
                            item = FITEM_OP.OP_Fitem_Get(file, folderSub);
                            string itemUserId = item.userId;
                                                    
                            if ((bRecycle & _isCaseSensitive))
                            {
                                string _accType = "";
                                bool _isG = false;
                                // With a per-user token, the account is always UserName64 and only
                                // the group flag varies. Without one, a group-aware case records
                                // the item's owner and otherwise RuningUserID.
                                if (commandUserEarnToken && UserNameToken.Length > 0)
                                {
                                    if ((parentItem.isRootFolderisG || itemUserId != UserName64) || commandIsGroupaware)
                                    {
                                        _accType = UserName64;
                                        _isG = true;
                                    }
                                    else
                                    {
                                        _accType = UserName64;
                                        _isG = false;
                                    }
                                }
                                else {

                                    if ((parentItem.isRootFolderisG || itemUserId != RuningUserID) || commandIsGroupaware)
                                    {
                                        _accType = itemUserId;
                                        _isG = true;
                                    }
                                    else
                                    {
                                        _accType = RuningUserID;
                                        _isG = false;
                                    }
                                }

                                // A folder that is itself marked as a group root is always
                                // recorded as group-aware.
                                if (item.isRootFolderisG) _isG = true;


                                DeleteEH.Add_DeleteEvent(file,item.id, true, _accType, _isG);
                                JustDeleteH.Add_DeleteEvent(file, true);
                            }
                            else
                            {
                                if (etagString == "")
                                    etagString = "system.new";

                                string xmlData = "";
                                string resultPostString = "";

                                XmlDocument doc = new XmlDocument();

                                try
                                {

                                    // The group-aware form is chosen when the parent is a group
                                    // root, the owner differs from the acting user, or
                                    // commandIsGroupaware is set. With a per-user token the userid
                                    // is UserName64; without one it is the owner for group-aware
                                    // requests and RuningUserID otherwise.
                                    if (commandUserEarnToken && UserNameToken.Length > 0)
                                    {
                                        if ((parentItem.isRootFolderisG || itemUserId != UserName64) || commandIsGroupaware)
                                            xmlData = "<remove><token>" + UserNameToken + "</token><scrip>" + etagString + "</scrip><userid>" + UserName64 + "</userid><id>" + item.id + "</id><isgroupaware>1</isgroupaware></remove>";
                                        else
                                            xmlData = "<remove><token>" + UserNameToken + "</token><scrip>" + etagString + "</scrip><userid>" + UserName64 + "</userid><id>" + item.id + "</id></remove>";
                                    }
                                    else {

                                        if ((parentItem.isRootFolderisG || itemUserId != RuningUserID) || commandIsGroupaware)
                                            xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + itemUserId + "</userid><id>" + item.id + "</id><isgroupaware>1</isgroupaware></remove>";
                                        else
                                            xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + RuningUserID + "</userid><id>" + item.id + "</id></remove>";
                                    }

                                    resultPostString = postData(infoRelayURL + "/folder/remove/", xmlData);

                                    // In ticket mode, a reply that CheckStatus2_XML flags ends the
                                    // callback before any cache change.
                                    if (commandTicketMode && CheckStatus2_XML(resultPostString)) return;//logff

                                    // Status 2 goes to Status2Handle for the event user, and the
                                    // folder stays in the cache.
                                    if (resultPostString.IndexOf("<status>2</status>") != -1)
                                    {
                                        Status2Handle(UserName64);
                                        return;
                                    }
                                }
                                catch (Exception postErr)
                                {
                                    // A failed post only logs, so the folder remains in the cache.
                                    Obsaza.Utility.log.writeLog2(@"OnRemoveDirectory post error:" + postErr.Message, true);
                                    return;
                                }

                                try
                                {
                                    // The reply must have a root <remove> element with <scrip> and
                                    // <status> children. The scrip is stored before the status is
                                    // checked, so a rejected reply still replaces etagString.
                                    doc.LoadXml(resultPostString);

                                    XmlNodeList xnl = doc.SelectNodes("remove");
                                    etagString = xnl.Item(0).SelectNodes("scrip").Item(0).InnerText;

                                    // Status 245 sets throwEx so that error 5 passes through this
                                    // handler and the two outer handlers to the caller. Any other
                                    // nonzero status drops the delete silently.
                                    if (xnl.Item(0).SelectNodes("status").Item(0).InnerText == "245")
                                    {
                                        throwEx = true;
                                        ECBFSError err = new ECBFSError(0x05);
                                        throw err;
                                    }
                                    else if (xnl.Item(0).SelectNodes("status").Item(0).InnerText != "0")
                                        return;
                                }
                                catch (Exception err)
                                {
                                    // Parse errors and missing nodes end the delete quietly; only
                                    // the deliberate error is rethrown.
                                    if (throwEx)
                                    {
                                        throw err;
                                    }
                                    return;
                                }
                            }


                            // Unless the path was classified au or both, cached children under the
                            // folder are cleared before the folder's own entry is removed.
                            if (!folderSub)
                                FITEM_OP.ClearSubItemListByPath(file);//handle moveItem

                            FITEM_OP.OP_Fitem_Remove(file);
                        }
                        catch (Exception err)
                        {
                            Obsaza.Utility.log.writeLog2(@"OnRemoveDirectory error:" + err.Message + "\n" + err.StackTrace, true);
                            // throwEx is true only for the status-245 refusal, so every other
                            // error in the folder branch is logged and swallowed.
                            if (throwEx)
                            {
                                throw err;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Obsaza.Utility.log.writeLog2(@" DeleteFile type : FILE", false);

                            // File lookups always pass true for the sub-item flag, whatever
                            // folderSub was set to.
                            itemStorage itemx = FITEM_OP.OP_Fitem_Get(onlyFolder,true);

                            if (itemx == null)
                            {
                                Obsaza.Utility.log.writeLog2(@" DeleteFile ERROR_FILE_NOT_FOUND :" + onlyFolder, false);
                                return;
                            }



                            Obsaza.Utility.log.writeLog2(@"DeleteFile 0:" + onlyFolder, false);

                            if (etagString == "")
                                etagString = "system.new";

                            string xmlData;

                            XmlDocument doc = new XmlDocument();
                            // Deferred branch: the delete is recorded in DeleteEH and JustDeleteH,
                            // freeSpace grows and the cache entry goes, all without a server
                            // request.
                            if ((bRecycle & _isCaseSensitive))
                            {
                                string _accType = "";
                                bool _isG = false;
                                if (commandUserEarnToken && UserNameToken.Length > 0)
                                {
                                    if ((parentItem.isRootFolderisG || itemx.userId != UserName64) || commandIsGroupaware)
                                    {
                                        _accType = UserName64;
                                        _isG = true;
                                    }
                                    else
                                    {
                                        _accType = UserName64;
                                        _isG = false;
                                    }
                                }
                                else
                                {

                                    // Without a per-user token, the group-aware case records the
                                    // file owner's id; otherwise RuningUserID.
                                    if ((parentItem.isRootFolderisG || itemx.userId != RuningUserID) || commandIsGroupaware)
                                    {
                                        _accType = itemx.userId;
                                        _isG = true;
                                    }
                                    else
                                    {
                                        _accType = RuningUserID;
                                        _isG = false;
                                    }
                                }

                                DeleteEH.Add_DeleteEvent(file, itemx.id, false, _accType, _isG);
                                JustDeleteH.Add_DeleteEvent(file, false);


                                try
                                {
                                    //increase the free space
                                    freeSpace += itemx.size;

                                    FITEM_OP.OP_Fitem_Remove(onlyFolder);

                                }
                                catch (Exception err)
                                {
                                    Obsaza.Utility.log.writeLog2(@"DeleteFile err2:" + err.Message, true);
                                }

                                Obsaza.Utility.log.writeLog2(@"DeleteFile ok:" + onlyFolder, false);
                            }
                            else
                            {
                                // Builds the body by the same rules as the folder request, using
                                // the file's owner and id.
                                if (commandUserEarnToken && UserNameToken.Length > 0)
                                {
                                    if ((parentItem.isRootFolderisG || itemx.userId != UserName64) || commandIsGroupaware)
                                        xmlData = "<remove><token>" + UserNameToken + "</token><scrip>" + etagString + "</scrip><userid>" + UserName64 + "</userid><id>" + itemx.id + "</id><isgroupaware>1</isgroupaware></remove>";
                                    else
                                        xmlData = "<remove><token>" + UserNameToken + "</token><scrip>" + etagString + "</scrip><userid>" + UserName64 + "</userid><id>" + itemx.id + "</id></remove>";
                                }
                                else {
                                    if ((parentItem.isRootFolderisG || itemx.userId != RuningUserID) || commandIsGroupaware)
                                        xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + itemx.userId + "</userid><id>" + itemx.id + "</id><isgroupaware>1</isgroupaware></remove>";
                                    else
                                        xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + RuningUserID + "</userid><id>" + itemx.id + "</id></remove>";
                                }
                                
                                if (stringDebug>3) Obsaza.Utility.log.writeLog2(@"DeleteFile 1:" + itemx.id, false);

                                //20190918 _postURL
                                string resultPostString = postData(infoRelayURL + "/file/remove/", xmlData);

                                if (stringDebug > 3) Obsaza.Utility.log.writeLog2(@"DeleteFile 2:" + resultPostString, false);

                                // Ticket mode ends the delete here when CheckStatus2_XML flags the
                                // reply, leaving the cache as it is.
                                if (commandTicketMode && CheckStatus2_XML(resultPostString)) return;//logff

                                // Status is found by plain text search, not by parsing. 245 sets
                                // throwEx and throws error 5, which the handlers below rethrow to
                                // the caller.
                                if(resultPostString.IndexOf("<status>245</status>") >= 0)
                                {
                                    throwEx = true;
                                    //20201125
                                    ECBFSError err = new ECBFSError(0x05);
                                    throw err;
                                }
                                else if(resultPostString.IndexOf("<status>2</status>") >= 0)
                                {
                                    // Status 2 calls Status2Handle but does not return. None of
                                    // the later branches run, so the file stays cached.
                                    Status2Handle(UserName64);
                                }
                                else if (resultPostString.IndexOf("<status>0</status>") >= 0 || (!IsNumeric(itemx.id)))
                                {
                                    
                                    
                                    try
                                    {
                                        // Only the scrip is read here. A reply that does not parse
                                        // keeps the old etagString but still lets the removal go
                                        // ahead.
                                        doc.LoadXml(resultPostString);
                                        XmlNodeList xnl = doc.SelectNodes("remove");
                                        etagString = xnl.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        //increase the free space
                                        freeSpace += itemx.size;

                                        FITEM_OP.OP_Fitem_Remove(onlyFolder);

                                    }
                                    catch (Exception err)
                                    {
                                        Obsaza.Utility.log.writeLog2(@"DeleteFile err2:" + err.Message, true);
                                    }


                                    try
                                    {
                                        //20200512_Update_folder_lastFolderBrowseTime------------
                                        string parentPath="", fileName="";
                                        // The parent path here keeps a trailing backslash:
                                        // "\a\b.txt" gives "\a\", "\b.txt" gives "\", and "\a\b\"
                                        // gives "\a\b\".
                                        int _Idx = file.LastIndexOf(@"\");

                                        if (_Idx == file.Length - 1)
                                        {
                                            if (_Idx == 0)
                                                parentPath = @"\";
                                            else
                                                parentPath = file.Substring(0, file.Length - 1) + @"\";

                                            fileName = "";
                                        }
                                        else if (_Idx == 0)//root
                                        {
                                            parentPath = @"\";
                                            fileName = file.Substring(1, file.Length - 1);
                                        }
                                        else
                                        {
                                            parentPath = file.Substring(0, _Idx) + @"\";
                                            fileName = file.Substring(_Idx + 1, file.Length - _Idx - 1);
                                        }
                                        // The cached parent's lastFolderBrowseTime is reset to 0.
                                        // A missing parent throws and is only logged.
                                        itemx = FITEM_OP.OP_Fitem_Get(parentPath, false);
                                        itemx.lastFolderBrowseTime = 0;//20200516_notify the client update the local cache when user call the folder
                                        //-------------------------------------------------
                                    }
                                    catch (Exception err)
                                    {
                                        Obsaza.Utility.log.writeLog2(@"DeleteFile err3:" + err.Message, true);
                                    }

                                    Obsaza.Utility.log.writeLog2(@"DeleteFile ok:" + onlyFolder, false);
                                }
                                else
                                {
                                    // Any other reply is logged and the file is left in the cache.
                                    Obsaza.Utility.log.writeLog2(@"DeleteFile fail:" + resultPostString, false);
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            Obsaza.Utility.log.writeLog2(@"DeleteFile error: " + err.Message + "\n" + err.StackTrace, true);
                            // Only the status-245 refusal escapes; other file-branch errors are
                            // logged and swallowed.
                            if (throwEx)
                            {
                                throw err;
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    Obsaza.Utility.log.writeLog2(@"DeleteFile error 1: " + err.Message + "\n" + err.StackTrace, true);
                    // This handler also rethrows the refusal from the inner branches, because
                    // throwEx is shared across the whole try block.
                    if (throwEx)
                    {
                        throw err;
                    }
                }
            }
            catch (ECBFSError err)
            {
                // The final handlers let ECBFSError through to the file-system caller and swallow
                // all other exceptions.
                throw err;
            }
            catch
            {
                //ignore other error
            }
        }



        /// <summary>
        /// Removes a single file through the service for a given token and user name. It returns
        /// true only when the reply was accepted and its scrip parsed. The cache entry and
        /// freeSpace change even when parsing fails, in which case the result is still false.
        /// Status 245 throws ECBFSError 5; status 2 calls Status2Handle and returns false.
        /// </summary>
        private bool API_DeleteFile(string file, string FileName, string userToken, string usern)
        {
            bool throwEx = false;
            bool _return = false;
            try
            {
                Obsaza.Utility.log.writeLog2(@" API_DeleteFile type : FILE", false);

                // The cache lookup always passes true for the sub-item flag; a file missing from
                // the cache returns false with no request.
                itemStorage item = FITEM_OP.OP_Fitem_Get(file, true);

                if (item == null)
                {
                    Obsaza.Utility.log.writeLog2(@" API_DeleteFile ERROR_FILE_NOT_FOUND :" + file, false);
                    return false;
                }



                Obsaza.Utility.log.writeLog2(@"API_DeleteFile 0:" + file, false);

                if (etagString == "")
                    etagString = "system.new";

                // itemTop stays null in this method, so the isgroupaware choice rests on the owner
                // comparison and commandIsGroupaware alone.
                itemStorage itemTop=null;
                string xmlData;

                XmlDocument doc = new XmlDocument();

                // The per-user form is used only with commandUserEarnToken and a non-empty
                // userToken; otherwise the shared token is sent. A null userToken throws, and the
                // catch below turns that into false.
                if (commandUserEarnToken && userToken.Length > 0)
                {
                    if (((itemTop != null && itemTop.isRootFolderisG) || item.userId != usern) || commandIsGroupaware)
                        xmlData = "<remove><token>" + userToken + "</token><scrip>" + etagString + "</scrip><userid>" + usern + "</userid><id>" + item.id + "</id><isgroupaware>1</isgroupaware></remove>";
                    else
                        xmlData = "<remove><token>" + userToken + "</token><scrip>" + etagString + "</scrip><userid>" + usern + "</userid><id>" + item.id + "</id></remove>";
                }
                else
                {
                    if (((itemTop != null && itemTop.isRootFolderisG) || item.userId != RuningUserID) || commandIsGroupaware)
                        xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + item.userId + "</userid><id>" + item.id + "</id><isgroupaware>1</isgroupaware></remove>";
                    else
                        xmlData = "<remove><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + RuningUserID + "</userid><id>" + item.id + "</id></remove>";
                }

                if (stringDebug > 3) Obsaza.Utility.log.writeLog2(@"API_DeleteFile 1:" + item.id, false);

                //20190918 _postURL
                string resultPostString = postData(infoRelayURL + "/file/remove/", xmlData);

                if (stringDebug > 3) Obsaza.Utility.log.writeLog2(@"API_DeleteFile 2:" + resultPostString, false);

                // In ticket mode, a reply that CheckStatus2_XML flags gives false before any cache
                // change.
                if (commandTicketMode && CheckStatus2_XML(resultPostString)) return false;//logff

                // The 245 refusal is the one failure that is rethrown, through the catch below,
                // which checks throwEx.
                if (resultPostString.IndexOf("<status>245</status>") >= 0)
                {
                    throwEx = true;
                    ECBFSError err = new ECBFSError(0x05);
                    throw err;
                }
                else if (resultPostString.IndexOf("<status>2</status>") >= 0)
                {
                    Status2Handle(usern);
                }
                else if (resultPostString.IndexOf("<status>0</status>") >= 0 || (!IsNumeric(item.id)))
                {
                    try
                    {
                        doc.LoadXml(resultPostString);
                        XmlNodeList xnl = doc.SelectNodes("remove");
                        etagString = xnl.Item(0).SelectNodes("scrip").Item(0).InnerText;
                        // The true result is set only after the scrip is read, so a reply that
                        // cannot be parsed yields false even though the entry is removed below.
                        _return = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        //increase the free space
                        freeSpace += item.size;

                        FITEM_OP.OP_Fitem_Remove(file);

                    }
                    catch (Exception err)
                    {
                        Obsaza.Utility.log.writeLog2(@"API_DeleteFile err2:" + err.Message, true);
                    }


                    try
                    {
                        //20200512_Update_folder_lastFolderBrowseTime------------
                        string parentPath = "", fileName = "";
                        // Same parent-path split as the callback: "\a\b.txt" gives "\a\" and a
                        // root file gives "\".
                        int _Idx = file.LastIndexOf(@"\");

                        if (_Idx == file.Length - 1)
                        {
                            if (_Idx == 0)
                                parentPath = @"\";
                            else
                                parentPath = file.Substring(0, file.Length - 1) + @"\";

                            fileName = "";
                        }
                        else if (_Idx == 0)//root
                        {
                            parentPath = @"\";
                            fileName = file.Substring(1, file.Length - 1);
                        }
                        else
                        {
                            parentPath = file.Substring(0, _Idx) + @"\";
                            fileName = file.Substring(_Idx + 1, file.Length - _Idx - 1);
                        }

                        // The item variable is reused for the parent, and its lastFolderBrowseTime
                        // is reset to 0. A missing parent is only logged.
                        item = FITEM_OP.OP_Fitem_Get(parentPath, false);
                        item.lastFolderBrowseTime = 0;//20200516_notify the client update the local cache when user call the folder
                        //-------------------------------------------------
                    }
                    catch (Exception err)
                    {
                        Obsaza.Utility.log.writeLog2(@"API_DeleteFile err3:" + err.Message, true);
                    }

                    Obsaza.Utility.log.writeLog2(@"API_DeleteFile ok:" + file, false);
                }
                else
                {
                    Obsaza.Utility.log.writeLog2(@"API_DeleteFile fail:" + resultPostString, false);
                }

                return _return;
            }
            catch (Exception err)
            {
                // Every failure except the 245 refusal is logged and reported as false.
                Obsaza.Utility.log.writeLog2(@"API_DeleteFile error: " + err.Message + "\n" + err.StackTrace, true);
                if (throwEx)
                {
                    throw err;
                }
                return false;
            }
        }






    }
}
