/*
 * Handles delete requests from the CBFS Connect virtual drive. It checks the caller's delete
 * rights on the parent item, asks a remote relay to remove the item with an XML remove request,
 * and changes the local item store only after the relay reports status 0. CbFsDeleteFile finds the
 * caller's user name and token, classifies the path as folder or file with polling loops, posts to
 * the folder or file remove endpoint, and reports the outcome through e.ResultCode. API_DeleteFile
 * covers the file case alone and returns an integer code instead of writing event arguments. Both
 * read and replace the shared Form1.etagString, send it in each request's scrip element, and
 * update freeSpace and the FITEM_OP item store.
 */
using callback.CBFSConnect;
using Obsaza.Utility;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Event handler for one delete on the virtual drive. It sets e.ResultCode to 0 after a
        /// confirmed removal and to ERROR_WRITE_PROTECT when rights, relay status 245 or 2, or a
        /// failed removal refuse the delete. It sets ERROR_CURRENT_DIRECTORY when an exception
        /// reaches the outer catch. It leaves ResultCode unset when the item is never found, when
        /// the file cannot be fetched, and in the ticket-mode exits.
        /// </summary>
        private void CbFsDeleteFile(object sender, CbfsDeleteFileEventArgs e)
        {
            QAL.Add_QuickLOG(">> CbFsDeleteFile - " + e.FileName);
            QAL.Add_QuickLOG(System.Reflection.MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
            bool isFolder = false;
            // Every polling and posting loop below stops once its counter exceeds this value, so
            // each loop makes at most 101 attempts with 100 waits of 20 ms, about two seconds of
            // delay in all.
            int maxRetries = 100;
            try
            {
                log.writeLog2("Event DeleteFile :" + e.FileName, false);
                // Set only on relay status 245. The inner catch blocks rethrow when it is set
                // instead of mapping the error to a result code.
                bool writeProtected = false;
                string userName = "";
                string userToken = "";
                try
                {
                    // A failure here leaves userName empty, and the token and request logic below
                    // then compares against an empty name.
                    userName = OriginatorUserName();
                }
                catch
                {
                }
                log.writeLog2("CreateFile user WindowsIdentity name: " + userName, false);
                try
                {
                    if (userName.IndexOf("\\") > 0)
                    {
                        userName = userName.Substring(userName.IndexOf("\\") + 1);
                    }
                }
                catch
                {
                }
                // With per-user tokens enabled, a caller other than the command user gets a token
                // looked up for the "DeleteFile" event. The command user, or a lookup that returns
                // nothing, falls back to the shared tokenReturn token. userToken is therefore
                // non-empty whenever that shared token is.
                if (this.commandUserEarnToken)
                {
                    if (userName != this.commandUserID)
                    {
                        userToken = this.GetEventUserToken("DeleteFile", userName);
                    }
                    if (string.IsNullOrEmpty(userToken))
                    {
                        userToken = Form1.tokenReturn.token;
                    }
                }
                string fileName = "";
                string path = "";
                try
                {
                    // fileName and path hold the same value. The folder branch works with path,
                    // and the file branch looks items up by fileName.
                    fileName = e.FileName;
                    path = fileName;
                }
                catch (Exception ex)
                {
                    log.writeLog2(" CbFsDeleteFile get FileName err:" + ex.Message + ", " + fileName, true);
                }
                string parentPath = "";
                Form1.itemStorage parentItem = null;
                try
                {
                    // Derives the parent with no trailing backslash. "\A\b.txt" gives "\A".
                    // "\b.txt" gives an empty string, which becomes "\". "\A\" is first trimmed to
                    // "\A", so its parent is "\".
                    string trimmedPath = path;
                    // The root path skips the rights check entirely, and parentItem stays null.
                    if (trimmedPath != "\\")
                    {
                        if (trimmedPath.EndsWith("\\"))
                        {
                            trimmedPath = trimmedPath.Substring(0, trimmedPath.Length - 1);
                        }
                        int lastSlash = trimmedPath.LastIndexOf("\\");
                        parentPath = trimmedPath.Substring(0, lastSlash);
                        if (string.IsNullOrEmpty(parentPath))
                        {
                            parentPath = "\\";
                        }
                        // The parent lookup passes false, as every folder lookup in this file
                        // does.
                        parentItem = this.FITEM_OP.OP_Fitem_Get(parentPath, false);
                        // A parent whose id is "co" or "ps" refuses every delete. This is checked
                        // before the target item is even looked up.
                        if (parentItem.id == "co" || parentItem.id == "ps")
                        {
                            e.ResultCode = ERROR_WRITE_PROTECT;
                            return;
                        }
                        // Parents with a contributor take their rights from the contributor entity
                        // mode and team member fields. All others take them from the parent's
                        // Privilege and owner id.
                        if (!string.IsNullOrEmpty(parentItem.contributor))
                        {
                            Form1.Function_Class.PrivilegeRight rightFromEntityMode = this.FC.GetRightFromEntityMode(parentItem.contributor_contributor, parentItem.contributor_teamMember);
                            // The owner comparison ignores case. The running user, as owner of the
                            // parent, needs CanDelete, and any other owner's parent needs
                            // CanDeleteT.
                            if (parentItem.userId.ToLower() == Form1.RuningUserID.ToLower())
                            {
                                if (!rightFromEntityMode.CanDelete)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                            else if (!rightFromEntityMode.CanDeleteT)
                            {
                                // Refused here when the parent belongs to someone other than the
                                // running user.
                                e.ResultCode = ERROR_WRITE_PROTECT;
                                return;
                            }
                        }
                        else
                        {
                            // Same owner rule as the contributor branch, but the rights come from
                            // the privilege value instead.
                            Form1.Function_Class.PrivilegeRight rightFromPrivilege = this.FC.GetRightFromPrivilege(parentItem.Privilege, parentItem.userId);
                            if (parentItem.userId.ToLower() == Form1.RuningUserID.ToLower())
                            {
                                if (!rightFromPrivilege.CanDelete)
                                {
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                            }
                            else if (!rightFromPrivilege.CanDeleteT)
                            {
                                e.ResultCode = ERROR_WRITE_PROTECT;
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in the parent check, such as a missing parent item, goes on to
                    // the outermost catch, which sets ERROR_CURRENT_DIRECTORY.
                    throw ex;
                }
                try
                {
                    int lookupTries = 0;
                    Form1.itemStorage targetItem = null;
                    // Polls until the item store yields the target. The type is re-read on each
                    // pass, because a path that first reads as a file can later read as a folder
                    // and change the flag passed to OP_Fitem_Get.
                    while (targetItem == null)
                    {
                        lookupTries++;
                        try
                        {
                            // The types folder and both count as folders. Errors from the type
                            // query are ignored and leave isFolder as it was.
                            Form1.OP_FItem.OP_FitemType itemType = this.FITEM_OP.OP_Fitem_Type(path);
                            if (itemType == Form1.OP_FItem.OP_FitemType.folder || itemType == Form1.OP_FItem.OP_FitemType.both)
                            {
                                isFolder = true;
                            }
                            else if (itemType == Form1.OP_FItem.OP_FitemType.None)
                            {
                                // A None type is only logged. The loop still tries the lookup and
                                // keeps polling.
                                log.writeLog2(" CbFsDeleteFile OP_Fitem_Type NONE Fitem exit: " + path, true);
                            }
                        }
                        catch
                        {
                        }
                        // The second argument is true unless the path was classified as a folder.
                        targetItem = this.FITEM_OP.OP_Fitem_Get(path, !isFolder);
                        if (targetItem != null || lookupTries > maxRetries)
                        {
                            break;
                        }
                        Task.Delay(20).Wait();
                    }
                    // After 101 failed lookups nothing is removed and no ResultCode is set here.
                    if (targetItem == null)
                    {
                        log.writeLog2(" DeleteFile err (fileitem not exist): " + fileName, false);
                    }
                    else
                    {
                        // The branch follows the stored item's type string, not the isFolder flag
                        // from the type query.
                        if (targetItem.type == "FOLDER")
                        {
                            log.writeLog2(" DeleteFile type : FOLDER", false);
                            log.writeLog2(" DeleteDirectory start :" + path, false);
                            // Fetched again with the same flag. The loop below polls only if this
                            // second fetch returns null.
                            Form1.itemStorage folderItem = this.FITEM_OP.OP_Fitem_Get(path, !isFolder);
                            bool removed = false;
                            try
                            {
                                int tries = 0;
                                while (folderItem == null)
                                {
                                    tries++;
                                    folderItem = this.FITEM_OP.OP_Fitem_Get(path, !isFolder);
                                    if (folderItem != null || tries > maxRetries)
                                    {
                                        break;
                                    }
                                    Task.Delay(20).Wait();
                                }
                                // The folder owner's id decides below whether the request is
                                // group-aware.
                                string ownerId = folderItem.userId;
                                // An empty shared etag is replaced with "system.new" before it is
                                // sent in the scrip element.
                                if (Form1.etagString == "")
                                {
                                    Form1.etagString = "system.new";
                                }
                                string response = "";
                                XmlDocument responseXml = new XmlDocument();
                                try
                                {
                                    bool groupAware = false;
                                    string request;
                                    // There are four request shapes. In token mode the caller's
                                    // own token and stripped user name are sent. Otherwise the
                                    // shared token is used, with the owner's id for group-aware
                                    // requests and the running user id for the rest. A request is
                                    // group-aware when the parent is flagged isRootFolderisG,
                                    // group-aware mode is on, the command folder id is "s5" or
                                    // "s6" ignoring case, or the owner differs from the user.
                                    if (this.commandUserEarnToken && userToken.Length > 0)
                                    {
                                        if (parentItem.isRootFolderisG || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6" || ownerId != userName)
                                        {
                                            groupAware = true;
                                            request = string.Concat(new string[]
                                            {
                                            "<remove><token>",
                                            userToken,
                                            "</token><scrip>",
                                            Form1.etagString,
                                            "</scrip><userid>",
                                            userName,
                                            "</userid><id>",
                                            folderItem.id,
                                            "</id><isgroupaware>1</isgroupaware></remove>"
                                            });
                                        }
                                        else
                                        {
                                            request = string.Concat(new string[]
                                            {
                                            "<remove><token>",
                                            userToken,
                                            "</token><scrip>",
                                            Form1.etagString,
                                            "</scrip><userid>",
                                            userName,
                                            "</userid><id>",
                                            folderItem.id,
                                            "</id></remove>"
                                            });
                                        }
                                    }
                                    else if (parentItem.isRootFolderisG || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6" || ownerId != Form1.RuningUserID)
                                    {
                                        // Without a per-user token, a group-aware request names
                                        // the folder owner rather than the running user in its
                                        // userid element.
                                        groupAware = true;
                                        request = string.Concat(new string[]
                                        {
                                        "<remove><token>",
                                        Form1.tokenReturn.token,
                                        "</token><scrip>",
                                        Form1.etagString,
                                        "</scrip><userid>",
                                        ownerId,
                                        "</userid><id>",
                                        folderItem.id,
                                        "</id><isgroupaware>1</isgroupaware></remove>"
                                        });
                                    }
                                    else
                                    {
                                        // Plain request for a folder the running user owns outside
                                        // any group-aware context.
                                        request = string.Concat(new string[]
                                        {
                                        "<remove><token>",
                                        Form1.tokenReturn.token,
                                        "</token><scrip>",
                                        Form1.etagString,
                                        "</scrip><userid>",
                                        Form1.RuningUserID,
                                        "</userid><id>",
                                        folderItem.id,
                                        "</id></remove>"
                                        });
                                    }
                                    // The counter is reused from the lookup loop, so it must be
                                    // reset before posting.
                                    tries = 0;
                                    while (!removed)
                                    {
                                        tries++;
                                        if (groupAware)
                                        {
                                            // Group-aware requests pass true as postData's third
                                            // argument, and the others pass false. The endpoint is
                                            // the same for both.
                                            response = this.postData(Form1.infoRelayURL + "/folder/remove/", request, true);
                                        }
                                        else
                                        {
                                            response = this.postData(Form1.infoRelayURL + "/folder/remove/", request, false);
                                        }
                                        // Success needs "<status>0</status>" in the lower-cased
                                        // response and a non-empty folder id. With an empty id the
                                        // loop never succeeds and posts all 101 times.
                                        if (response.ToLower().IndexOf("<status>0</status>") >= 0 && !string.IsNullOrEmpty(folderItem.id))
                                        {
                                            removed = true;
                                            break;
                                        }
                                        if (tries > maxRetries)
                                        {
                                            break;
                                        }
                                        Task.Delay(20).Wait();
                                    }
                                    // Both checks look only at the last response. Ticket mode
                                    // returns without setting ResultCode, and status 2 returns 19.
                                    if (this.commandTicketMode && this.CheckStatus2_XML(response))
                                    {
                                        return;
                                    }
                                    // The stripped caller name is passed to Status2Handle, even in
                                    // modes where the request named the owner or the running user.
                                    if (response.IndexOf("<status>2</status>") != -1)
                                    {
                                        this.Status2Handle(userName);
                                        e.ResultCode = ERROR_WRITE_PROTECT;
                                        return;
                                    }
                                }
                                catch
                                {
                                }
                                try
                                {
                                    // The response root must be remove. If it does not parse, or
                                    // the status node is missing, the catch swallows the error and
                                    // ResultCode is set to 19 unless the folder was removed.
                                    responseXml.LoadXml(response);
                                    // Selects "remove" from the document node, so only a response
                                    // whose root element is remove yields a node here.
                                    XmlNodeList removeNodes = responseXml.SelectNodes("remove");
                                    if (removeNodes.Item(0).SelectNodes("scrip").Count > 0)
                                    {
                                        // The relay's returned scrip replaces the shared etag,
                                        // which later requests then send.
                                        Form1.etagString = removeNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                    }
                                    // Status 245 is read from the parsed status node here, while
                                    // the file branch matches it as a substring.
                                    if (removeNodes.Item(0).SelectNodes("status").Item(0).InnerText == "245")
                                    {
                                        writeProtected = true;
                                        e.ResultCode = ERROR_WRITE_PROTECT;
                                        return;
                                    }
                                    if (removed)
                                    {
                                        // Child entries under the path are cleared before the
                                        // folder entry itself is removed, and the delete is then
                                        // recorded with true for a folder.
                                        this.FITEM_OP.ClearSubItemListByPath(path);
                                        this.FITEM_OP.OP_Fitem_Remove(path);
                                        JustDeleteH.Add_DeleteEvent(path, true);
                                        e.ResultCode = 0;
                                    }
                                    else
                                    {
                                        e.ResultCode = ERROR_WRITE_PROTECT;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any parse failure ends here. Without a confirmed removal the
                                    // result is ERROR_WRITE_PROTECT, so a successful post followed
                                    // by an unparsable response still reports success.
                                    if (writeProtected)
                                    {
                                        throw ex;
                                    }
                                    if (!removed)
                                    {
                                        e.ResultCode = ERROR_WRITE_PROTECT;
                                    }
                                }
                                // The folder branch always returns, so the file code below runs
                                // only for items not typed "FOLDER".
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Errors escaping the folder branch, including rethrows from the
                                // inner catch, set ERROR_CURRENT_DIRECTORY.
                                log.writeLog2("OnRemoveDirectory error:" + ex.Message + "\n" + ex.StackTrace, true);
                                e.ResultCode = ERROR_CURRENT_DIRECTORY;
                                return;
                            }
                        }
                        // Read by the catch and success paths below. It becomes true only when the
                        // relay returns status 0.
                        bool fileRemoved = false;
                        try
                        {
                            log.writeLog2(" DeleteFile type : FILE", false);
                            Form1.itemStorage fileItem = null;
                            int fileTries = 0;
                            while (fileItem == null)
                            {
                                fileTries++;
                                // Looked up by fileName with true, independent of the isFolder
                                // flag computed earlier.
                                fileItem = this.FITEM_OP.OP_Fitem_Get(fileName, true);
                                if (fileItem != null || fileTries > maxRetries)
                                {
                                    break;
                                }
                                Task.Delay(20).Wait();
                            }
                            // A file that does not appear within 101 tries is only logged, and
                            // ResultCode is left unset.
                            if (fileItem == null)
                            {
                                log.writeLog2(" DeleteFile ERROR_FILE_NOT_FOUND :" + fileName, false);
                            }
                            else
                            {
                                log.writeLog2("DeleteFile 0:" + fileName, false);
                                if (Form1.etagString == "")
                                {
                                    Form1.etagString = "system.new";
                                }
                                XmlDocument fileResponseXml = new XmlDocument();
                                bool fileGroupAware = false;
                                string fileRequest;
                                if (this.commandUserEarnToken && userToken.Length > 0)
                                {
                                    // Same four-way choice as for folders, but ownership is
                                    // compared with the file item's userId.
                                    if (parentItem.isRootFolderisG || fileItem.userId != userName || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6")
                                    {
                                        fileGroupAware = true;
                                        fileRequest = string.Concat(new string[]
                                        {
                                        "<remove><token>",
                                        userToken,
                                        "</token><scrip>",
                                        Form1.etagString,
                                        "</scrip><userid>",
                                        userName,
                                        "</userid><id>",
                                        fileItem.id,
                                        "</id><isgroupaware>1</isgroupaware></remove>"
                                        });
                                    }
                                    else
                                    {
                                        fileRequest = string.Concat(new string[]
                                        {
                                        "<remove><token>",
                                        userToken,
                                        "</token><scrip>",
                                        Form1.etagString,
                                        "</scrip><userid>",
                                        userName,
                                        "</userid><id>",
                                        fileItem.id,
                                        "</id></remove>"
                                        });
                                    }
                                }
                                else if (parentItem.isRootFolderisG || fileItem.userId != Form1.RuningUserID || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6")
                                {
                                    // Without a per-user token, a group-aware file request names
                                    // the file's owner in userid.
                                    fileGroupAware = true;
                                    fileRequest = string.Concat(new string[]
                                    {
                                    "<remove><token>",
                                    Form1.tokenReturn.token,
                                    "</token><scrip>",
                                    Form1.etagString,
                                    "</scrip><userid>",
                                    fileItem.userId,
                                    "</userid><id>",
                                    fileItem.id,
                                    "</id><isgroupaware>1</isgroupaware></remove>"
                                    });
                                }
                                else
                                {
                                    fileRequest = string.Concat(new string[]
                                    {
                                    "<remove><token>",
                                    Form1.tokenReturn.token,
                                    "</token><scrip>",
                                    Form1.etagString,
                                    "</scrip><userid>",
                                    Form1.RuningUserID,
                                    "</userid><id>",
                                    fileItem.id,
                                    "</id></remove>"
                                    });
                                }
                                // At debug level above 3 the request is logged. The lazy pattern
                                // replaces the contents of each token element with "***", so the
                                // token never reaches the log.
                                if (this.stringDebug > 3)
                                {
                                    log.writeLog2("DeleteFile 1:" + Regex.Replace(fileRequest, "<token>.*?</token>", "<token>***</token>"), false);
                                }
                                string fileResponse = "";
                                fileTries = 0;
                                // Reposts up to 101 times. Unlike the folder loop, success needs
                                // only status 0, with no check on the item id.
                                while (!fileRemoved)
                                {
                                    fileTries++;
                                    if (fileGroupAware)
                                    {
                                        fileResponse = this.postData(Form1.infoRelayURL + "/file/remove/", fileRequest, true);
                                    }
                                    else
                                    {
                                        fileResponse = this.postData(Form1.infoRelayURL + "/file/remove/", fileRequest, false);
                                    }
                                    // The match is made on the lower-cased response, so the status
                                    // tag is found whatever its case.
                                    if (fileResponse.ToLower().IndexOf("<status>0</status>") >= 0)
                                    {
                                        fileRemoved = true;
                                        break;
                                    }
                                    if (fileTries > maxRetries)
                                    {
                                        break;
                                    }
                                    Task.Delay(20).Wait();
                                }
                                if (this.stringDebug > 3)
                                {
                                    log.writeLog2("DeleteFile 2:" + fileResponse, false);
                                }
                                // In ticket mode a status 2 response ends the event without
                                // setting ResultCode.
                                if (this.commandTicketMode && this.CheckStatus2_XML(fileResponse))
                                {
                                    return;
                                }
                                // Status 245 is matched as a substring before any parsing. It
                                // stops the delete with ERROR_WRITE_PROTECT even after a status 0
                                // was seen.
                                if (fileResponse.IndexOf("<status>245</status>") >= 0)
                                {
                                    writeProtected = true;
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    return;
                                }
                                // Unlike the folder branch, status 2 here only triggers
                                // Status2Handle. The result then depends on fileRemoved.
                                if (fileResponse.IndexOf("<status>2</status>") >= 0)
                                {
                                    this.Status2Handle(userName);
                                }
                                if (fileRemoved)
                                {
                                    try
                                    {
                                        // Parsing only picks up the new etag. A failure is ignored
                                        // and does not undo the removal.
                                        fileResponseXml.LoadXml(fileResponse);
                                        XmlNodeList fileRemoveNodes = fileResponseXml.SelectNodes("remove");
                                        if (fileRemoveNodes.Item(0).SelectNodes("scrip").Count > 0)
                                        {
                                            Form1.etagString = fileRemoveNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        // The file's size is added back to freeSpace before its
                                        // entry is removed. The delete is recorded with false for
                                        // a file.
                                        this.freeSpace += fileItem.size;
                                        this.FITEM_OP.OP_Fitem_Remove(fileName);
                                        JustDeleteH.Add_DeleteEvent(fileName, false);
                                        e.ResultCode = 0;
                                    }
                                    catch (Exception ex)
                                    {
                                        log.writeLog2("DeleteFile err2:" + ex.Message, true);
                                    }
                                    try
                                    {
                                        // Derives the parent with a trailing backslash, unlike
                                        // parentPath above. "\A\b.txt" gives "\A\", and "\b.txt"
                                        // gives "\". A path that ends in a backslash, such as
                                        // "\A\", keeps its own path as the result.
                                        string filePath = fileName;
                                        int slashIndex = filePath.LastIndexOf("\\");
                                        string parentFolder;
                                        if (slashIndex == filePath.Length - 1)
                                        {
                                            if (slashIndex == 0)
                                            {
                                                parentFolder = "\\";
                                            }
                                            else
                                            {
                                                parentFolder = filePath.Substring(0, filePath.Length - 1) + "\\";
                                            }
                                        }
                                        else if (slashIndex == 0)
                                        {
                                            parentFolder = "\\";
                                        }
                                        else
                                        {
                                            parentFolder = filePath.Substring(0, slashIndex) + "\\";
                                        }
                                        // The parent's lastFolderBrowseTime is reset to 0. A null
                                        // parent lookup throws here and is only logged, since the
                                        // delete has already succeeded.
                                        fileItem = this.FITEM_OP.OP_Fitem_Get(parentFolder, false);
                                        fileItem.lastFolderBrowseTime = 0L;
                                    }
                                    catch (Exception ex)
                                    {
                                        log.writeLog2("DeleteFile err3:" + ex.Message, true);
                                    }
                                    log.writeLog2("DeleteFile ok:" + fileName, false);
                                }
                                else
                                {
                                    // After 101 posts without status 0, the delete is refused and
                                    // the last response is logged.
                                    e.ResultCode = ERROR_WRITE_PROTECT;
                                    log.writeLog2("DeleteFile fail:" + fileResponse, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.writeLog2("DeleteFile error: " + ex.Message + "\n" + ex.StackTrace, true);
                            // Other errors are logged and leave ResultCode as it was. Only a
                            // recorded write protect is passed up.
                            if (writeProtected)
                            {
                                throw ex;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers the lookup loop and the type branch. A rethrow here reaches the
                    // outermost catch.
                    log.writeLog2("DeleteFile error 1: " + ex.Message + "\n" + ex.StackTrace, true);
                    if (writeProtected)
                    {
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("DeleteFile error: " + ex.Message + "\n" + ex.StackTrace, true);
                // Final mapping for every exception that escapes, including rights-check failures
                // and rethrown write-protect errors.
                e.ResultCode = ERROR_CURRENT_DIRECTORY;
            }
        }

        /// <summary>
        /// Deletes one file without any rights check and with a single post, no retries. Returns 2
        /// when the item is not found, 5 in ticket mode, 19 on status 245 or a failed removal, 1 on
        /// an exception, and 0 otherwise, including after status 2.
        /// </summary>
        private int API_DeleteFile(string file, string FileName, string userToken, string usern)
        {
            // Mirrors the handler's flag: set only on status 245, and a catch rethrows when it is
            // set instead of returning 1.
            bool writeProtected = false;
            int result = 0;
            try
            {
                log.writeLog2(" API_DeleteFile type : FILE", false);
                // There is a single lookup with no polling, so an item not yet in the store gives
                // 2 at once.
                Form1.itemStorage fileItem = this.FITEM_OP.OP_Fitem_Get(file, true);
                if (fileItem == null)
                {
                    log.writeLog2(" API_DeleteFile ERROR_FILE_NOT_FOUND :" + file, false);
                    result = 2;
                }
                else
                {
                    log.writeLog2("API_DeleteFile 0:" + file, false);
                    // Same etag default as the event handler. The shared value is also read and
                    // updated here.
                    if (Form1.etagString == "")
                    {
                        Form1.etagString = "system.new";
                    }
                    Form1.itemStorage parentItem = null;
                    try
                    {
                        // The parent is derived without trimming a trailing backslash. "\A\b.txt"
                        // gives "\A", and "\b.txt" gives "\". Any failure is swallowed and leaves
                        // parentItem null.
                        string parentPath = file.Substring(0, file.LastIndexOf("\\"));
                        if (string.IsNullOrEmpty(parentPath))
                        {
                            parentPath = "\\";
                        }
                        parentItem = this.FITEM_OP.OP_Fitem_Get(parentPath, false);
                    }
                    catch { }
                    string request;
                    XmlDocument responseXml = new XmlDocument();
                    bool groupAware = false;
                    // Same four request shapes as the event handler. The caller's usern stands in
                    // for the originator's user name, and ownership is compared with the file
                    // item's userId.
                    if (this.commandUserEarnToken && userToken.Length > 0)
                    {
                        if (parentItem.isRootFolderisG || fileItem.userId != usern || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6")
                        {
                            groupAware = true;
                            request = string.Concat(new string[]
                            {
                            "<remove><token>",
                            userToken,
                            "</token><scrip>",
                            Form1.etagString,
                            "</scrip><userid>",
                            usern,
                            "</userid><id>",
                            fileItem.id,
                            "</id><isgroupaware>1</isgroupaware></remove>"
                            });
                        }
                        else
                        {
                            request = string.Concat(new string[]
                            {
                            "<remove><token>",
                            userToken,
                            "</token><scrip>",
                            Form1.etagString,
                            "</scrip><userid>",
                            usern,
                            "</userid><id>",
                            fileItem.id,
                            "</id></remove>"
                            });
                        }
                    }
                    else if (parentItem.isRootFolderisG || fileItem.userId != Form1.RuningUserID || this.commandIsGroupaware || this.commandFolderID.ToLower() == "s5" || this.commandFolderID.ToLower() == "s6")
                    {
                        groupAware = true;
                        request = string.Concat(new string[]
                        {
                        "<remove><token>",
                        Form1.tokenReturn.token,
                        "</token><scrip>",
                        Form1.etagString,
                        "</scrip><userid>",
                        fileItem.userId,
                        "</userid><id>",
                        fileItem.id,
                        "</id><isgroupaware>1</isgroupaware></remove>"
                        });
                    }
                    else
                    {
                        request = string.Concat(new string[]
                        {
                        "<remove><token>",
                        Form1.tokenReturn.token,
                        "</token><scrip>",
                        Form1.etagString,
                        "</scrip><userid>",
                        Form1.RuningUserID,
                        "</userid><id>",
                        fileItem.id,
                        "</id></remove>"
                        });
                    }
                    if (this.stringDebug > 3)
                    {
                        log.writeLog2("API_DeleteFile 1:" + Regex.Replace(request, "<token>.*?</token>", "<token>***</token>"), false);
                    }
                    // Exactly one post is made. A transient failure is treated like any other
                    // response below.
                    string response;
                    if (groupAware)
                    {
                        response = this.postData(Form1.infoRelayURL + "/file/remove/", request, true);
                    }
                    else
                    {
                        response = this.postData(Form1.infoRelayURL + "/file/remove/", request, false);
                    }
                    if (this.stringDebug > 3)
                    {
                        log.writeLog2("API_DeleteFile 2:" + response, false);
                    }
                    // The checks run in this order: ticket-mode status 2 gives 5, status 245 gives
                    // 19, and plain status 2 only calls Status2Handle and leaves 0.
                    if (this.commandTicketMode && this.CheckStatus2_XML(response))
                    {
                        result = 5;
                    }
                    else if (response.IndexOf("<status>245</status>") >= 0)
                    {
                        writeProtected = true;
                        result = 19;
                    }
                    else if (response.IndexOf("<status>2</status>") >= 0)
                    {
                        this.Status2Handle(usern);
                    }
                    else
                    {
                        // The local entry is also removed when the relay did not report status 0
                        // but Form1.IsNumeric rejects the file id.
                        if (response.IndexOf("<status>0</status>") >= 0 || !Form1.IsNumeric(fileItem.id))
                        {
                            try
                            {
                                responseXml.LoadXml(response);
                                XmlNodeList removeNodes = responseXml.SelectNodes("remove");
                                if (removeNodes.Item(0).SelectNodes("scrip").Count > 0)
                                {
                                    Form1.etagString = removeNodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
                                }
                                // Reached only if parsing works. result is already 0 on this path,
                                // so a parse failure does not change it.
                                result = 0;
                            }
                            catch { }
                            try
                            {
                                // Space is given back and the entry removed, but unlike the event
                                // handler no delete event is recorded here.
                                this.freeSpace += fileItem.size;
                                this.FITEM_OP.OP_Fitem_Remove(file);
                            }
                            catch (Exception ex)
                            {
                                log.writeLog2("API_DeleteFile err2:" + ex.Message, true);
                            }
                            try
                            {
                                // Same trailing-backslash parent derivation as in the event
                                // handler: "\A\b.txt" gives "\A\".
                                string filePath = file;
                                int slashIndex = filePath.LastIndexOf("\\");
                                string parentFolder;
                                if (slashIndex == filePath.Length - 1)
                                {
                                    if (slashIndex == 0)
                                    {
                                        parentFolder = "\\";
                                    }
                                    else
                                    {
                                        parentFolder = filePath.Substring(0, filePath.Length - 1) + "\\";
                                    }
                                }
                                else if (slashIndex == 0)
                                {
                                    parentFolder = "\\";
                                }
                                else
                                {
                                    parentFolder = filePath.Substring(0, slashIndex) + "\\";
                                }
                                fileItem = this.FITEM_OP.OP_Fitem_Get(parentFolder, false);
                                // The parent's lastFolderBrowseTime is reset to 0. Failures,
                                // including a missing parent, are only logged.
                                fileItem.lastFolderBrowseTime = 0L;
                            }
                            catch (Exception ex)
                            {
                                log.writeLog2("API_DeleteFile err3:" + ex.Message, true);
                            }
                            log.writeLog2("API_DeleteFile ok:" + file, false);
                        }
                        else
                        {
                            // A numeric id without status 0 counts as a failed removal, and the
                            // local entry stays.
                            result = 19;
                            log.writeLog2("API_DeleteFile fail:" + response, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("API_DeleteFile error: " + ex.Message + "\n" + ex.StackTrace, true);
                if (writeProtected)
                {
                    throw ex;
                }
                // Any other exception, such as a null parentItem in the request choice, gives 1.
                return 1;
            }
            return result;
        }
    }
}
