/*
 * Implements CallbackFS callbacks for a virtual drive whose items live on a remote server:
 * creating files and folders, capping allocation size, reporting whether a directory is empty, and
 * opening files. Each callback first settles an acting user name and token, then finds cached
 * items through FITEM_OP by path and checks or refreshes them against the server. Folder creation
 * posts XML to infoRelayURL and caches the returned id. File open and create attach a
 * FileStreamContext to FileInfo.UserContext through a GCHandle, which CbFsSetAllocationSize later
 * reads back. Form1.etagString carries the server's scrip value between calls; ECBFSError reaches
 * CBFS, while most other exceptions are logged or dropped.
 */
using System;

using System.Collections.Generic;





using System.IO;




using System.Windows.Forms;

using Newtonsoft.Json;

using System.Xml;

using System.Xml.Serialization;

using System.Security.Principal;

using System.Runtime.InteropServices;

using System.Management;

using System.Threading;

using System.Web;

using System.Globalization;


using System.Reflection;

using Obsaza;

using Obsaza.Utility;



using FILE_ATTRIBUTE = System.IO.FileAttributes;

using Microsoft.VisualBasic;

using Microsoft.Win32;

using Microsoft.Win32.SafeHandles;



using CBFS = CallbackFS.CallbackFileSystem;



namespace RalvoRio

{
    public partial class Form1 : Form

    {

        /// <summary>
        /// Called by CBFS for both file and folder creation; the FILE_WRITE_EA bit in
        /// FileAttributes picks the folder path. The flow is: clear any pending inPropFind_Temp
        /// entry, resolve user and token, return early if the path is already cached, check create
        /// rights on the parent, then either post a folder-create request and cache the new folder
        /// or register the file and attach a stream context. An ECBFSError is what tells CBFS the
        /// create failed; other exceptions that reach the outer handler end the callback with no
        /// error reported.
        /// </summary>
        void CbFsCreateFile(Object sender, string directory, uint DesiredAccess, uint FileAttributes, uint ShareMode, CallbackFS.CbFsFileInfo FileInfo, CallbackFS.CbFsHandleInfo HandleInfo)

        {

            QAL.Add_QuickLOG(">> CbFsCreateFile - " + FileInfo.FileName);

            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);



            // The folder test looks only at the FILE_WRITE_EA bit. The value !isFolderCreate is
            // then passed as the second argument of OP_Fitem_Get when probing the path and its
            // parent, and of OP_Fitem_Add when caching the new folder.
            bool isFolderCreate = false;

            if ((FileAttributes & FILE_WRITE_EA) != 0)

                isFolderCreate = true;



            try

            {

                // The key is lower-cased with the invariant culture and trimmed before the lookup,
                // so "\A\B " and "\a\b" remove the same inPropFind_Temp entry; any failure here,
                // such as a null FileName, is ignored and creation still proceeds.
                string tempKey = FileInfo.FileName;

                tempKey = tempKey.ToLower(CultureInfo.InvariantCulture).Trim();

                if (Form1.inPropFind_Temp.ContainsKey(tempKey) == true)

                {

                    Form1.inPropFind_Temp.Remove(tempKey);

                }



            }

            catch

            {

                ;

            }



            //NAPI

            try

            {

                long curTickT = System.DateTime.Now.Ticks;

                string usern = "";

                string userToken = "";

                // In commandUserEarnToken mode the acting user is the one behind the request,
                // taken from the CBFS originator token; otherwise the request runs as RuningUserID
                // with the shared tokenReturn.token.
                if (commandUserEarnToken)

                {

                    try

                    {

                        // If the originator token cannot be turned into a WindowsIdentity, usern
                        // stays empty and the steps below run with an empty name.
                        WindowsIdentity inCurWI = new WindowsIdentity(mCbFs.GetOriginatorToken());

                        usern = inCurWI.Name;

                        inCurWI.Dispose();

                        inCurWI = null;

                    }

                    catch { ; }

                    log.writeLog2("CreateFile user WindowsIdentity name: " + usern, false);



                    try

                    {

                        if (usern.IndexOf("\\") > 0)

                        {

                            usern = usern.Substring(usern.IndexOf("\\") + 1);

                        }

                    }

                    catch { ; }

                    //getEventUserToken

                    if (usern != commandUserID)

                    { userToken = GetEventUserToken("CreateFile", usern); }

                    // A per-user token is fetched only for users other than commandUserID; when
                    // that yields null or empty, or was skipped, the shared tokenReturn.token is
                    // used instead.
                    if (string.IsNullOrEmpty(userToken))

                    { userToken = tokenReturn.token; }



                    if (stringDebug > 3) log.writeLog2("CreateFile user WindowsIdentity userToken: " + userToken, false);

                }

                else

                {

                    usern = RuningUserID;

                    userToken = tokenReturn.token;

                }





                log.writeLog2("CreateFile usern: " + usern, false);



                Form1.itemStorage tempItemS = null;

                Form1.itemStorage tempItem = null;

                Form1.itemStorage parentItem = null;

                string parentDirectory = "";



                string childName = "";

                string parentName = "";

                log.writeLog2("Event CreateFile Path :" + directory, false);

                try

                {

                    string tempDirectory = directory;

                    // Splits the path at its last backslash. "\a" gives parent "\" and child "a";
                    // "\a\b" gives parent "\a" and child "b"; a path ending in a backslash such as
                    // "\a\b\" keeps itself as the parent with an empty child. childName is what
                    // the folder-create request sends as the display name.
                    int lastSep = tempDirectory.LastIndexOf("\\");

                    if (lastSep == 0)

                    {

                        parentName = "\\";

                        childName = tempDirectory.Substring(1, tempDirectory.Length - 1);

                    }

                    else if (lastSep == tempDirectory.Length - 1)

                    {

                        parentName = tempDirectory.Substring(0, tempDirectory.Length - 1) + "\\";

                        childName = "";

                    }

                    else

                    {

                        parentName = tempDirectory.Substring(0, lastSep);

                        childName = tempDirectory.Substring(lastSep + 1, tempDirectory.Length - lastSep - 1);

                    }

                    if (stringDebug > 0) log.writeLog2("key :" + parentName + ", folderDisplay :" + childName, false);



                    // If the full path is already cached, nothing is created. The item is marked
                    // open, and an even DesiredAccess sets OpenFileAccess_isWrite while an odd one
                    // clears it, e.g. 0x2 sets it and 0x1 clears it.
                    tempItem = FITEM_OP.OP_Fitem_Get(directory, !isFolderCreate);

                    if (tempItem != null)

                    {

                        try { if (DesiredAccess % 2 == 0) { tempItem.OpenFileAccess_isWrite = true; } else { tempItem.OpenFileAccess_isWrite = false; } } catch { ; }

                        tempItem.isFileOpen = true;

                        if (stringDebug > 0) log.writeLog2("CreateDirectory Directory exists", false);

                        return;

                    }

                    tempItem = FITEM_OP.OP_Fitem_Get(parentName, !isFolderCreate);

                }

                catch (Exception ex)

                {

                    // Lookup failures are only logged, so the privilege check below still runs.
                    log.writeLog2("CreateFile get tempItem error: " + ex.Message, true);

                }



                //取得preant資料夾的 privilege 用來置換過去

                string tempFit = "";

                // Computes the parent path again, this time dropping one trailing backslash first:
                // "\a\b\" and "\a\b" both give "\a", and "\a" gives an empty string, which becomes
                // "\". For the root path itself no parent is looked up and parentItem stays null.
                try

                {

                    string tempDir = directory;

                    if (tempDir != "\\")

                    {

                        if (tempDir.EndsWith("\\"))

                        {

                            tempDir = tempDir.Substring(0, tempDir.Length - 1);

                        }

                        tempFit = tempDir.Substring(0, tempDir.LastIndexOf("\\"));

                        if (string.IsNullOrEmpty(tempFit))

                        {

                            tempFit = "\\";

                        }

                        // The parent must be cached. A missing parent, or a parent whose id is
                        // "co" or "ps", denies the create with ERROR_ACCESS_DENIED_Privilege.
                        parentItem = FITEM_OP.OP_Fitem_Get(tempFit, false);

                        if (parentItem == null)

                        {

                            throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege);

                        }

                        if (parentItem.id == "co" || parentItem.id == "ps")

                        {

                            throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege);   //isDirectoryEmpty is true

                        }



                        // When the parent has a contributor value, rights come from its
                        // contributor and team-member fields; otherwise they come from its
                        // Privilege string and owner. In both cases, if the parent's userId equals
                        // RuningUserID ignoring case, CanCreate decides; for any other owner,
                        // CanCreateT decides.
                        if (string.IsNullOrEmpty(parentItem.contributor) == false)

                        { //co: contributor browse

                            Function_Class.PrivilegeRight inprivR = FC.GetRightFromEntityMode(parentItem.contributor_contributor, parentItem.contributor_teamMember);



                            if (parentItem.userId.ToLower() == RuningUserID.ToLower())

                            {

                                if (!inprivR.CanCreate) { throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege); }

                            }

                            else

                            {

                                if (!inprivR.CanCreateT) { throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege); }

                            }



                        }

                        else

                        {

                            Function_Class.PrivilegeRight inprivR = FC.GetRightFromPrivilege(parentItem.Privilege, parentItem.userId);

                            if (parentItem.userId.ToLower() == RuningUserID.ToLower())

                            {

                                if (!inprivR.CanCreate) { throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege); }

                            }

                            else

                            {

                                if (!inprivR.CanCreateT) { throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege); }

                            }

                        }

                    }

                }

                catch (CallbackFS.ECBFSError ex)

                {

                    // Only ECBFSError is caught here, and it is rethrown. Any other exception from
                    // this block, such as from Substring, leaves through the outer catch-all,
                    // which drops it.
                    throw ex;

                }



                // Builds and posts a folder-create request, retries on a failure status, then
                // caches the new folder under the requested path and marks the parent's listing
                // stale.
                if (isFolderCreate)

                {

                    try

                    {

                        log.writeLog2("CreateDirectory :" + directory + "PID:" + parentItem.id, false);

                        // ccreationTime, lastAccessTime, lastWriteTime.



                        string st1;

                        string st2;

                        string st3;



                        string att;



                        // The three times are seconds since unix_start_time. Each is read from
                        // DateTime.Now on its own, rounded by Convert.ToUInt32, and sent inside
                        // <attribute> as the creation, last-access and last-write times.
                        st1 = System.Convert.ToString(System.Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));

                        st2 = System.Convert.ToString(System.Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));

                        st3 = System.Convert.ToString(System.Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));



                        att = "<creationtime>" + st1 + "</creationtime><lastaccesstime>" + st2 + "</lastaccesstime><lastwritetime>" + st3 + "</lastwritetime>";



                        // An empty scrip is sent as "system.new". After a successful reply the
                        // server's <scrip> replaces Form1.etagString, so later requests carry the
                        // newest value.
                        if (Form1.etagString == "") Form1.etagString = "system.new";





                        string xml = "";

                        // AddUIDF is the user id GetFitemUserID gives for the parent. Four request
                        // shapes follow. <isgroupaware>1</isgroupaware> is added when the parent
                        // is flagged isRootFolderisG, when AddUIDF differs from the acting user,
                        // or when commandIsGroupaware is set. In commandUserEarnToken mode, token
                        // and userid are the caller's. Otherwise the shared token is used, with
                        // AddUIDF for group-aware requests and RuningUserID for the rest.
                        string AddUIDF = GetFitemUserID(parentItem.id, parentItem.userId, "");

                        if (commandUserEarnToken)

                        {

                            if ((parentItem.isRootFolderisG == true) || (AddUIDF != usern) || commandIsGroupaware == true)

                            {

                                //因為folderdisplay 被serverAPI 加密過,要做特殊處理才能用

                                xml = @"<create><token>" + System.Security.SecurityElement.Escape(userToken) + "</token><scrip>" + System.Security.SecurityElement.Escape(Form1.etagString) + "</scrip><userid>" + System.Security.SecurityElement.Escape(usern) + "</userid><parent>" + System.Security.SecurityElement.Escape(parentItem.id) + "</parent><display>" + SimpleBase64.Encode(childName) + "</display><isencrypted>" + parentItem.isEncrypted + "</isencrypted><attribute>" + att + "</attribute><isgroupaware>1</isgroupaware></create>";

                            }

                            else

                            {

                                //因為folderdisplay 被serverAPI 加密過,要做特殊處理才能用

                                xml = @"<create><token>" + System.Security.SecurityElement.Escape(userToken) + "</token><scrip>" + System.Security.SecurityElement.Escape(Form1.etagString) + "</scrip><userid>" + System.Security.SecurityElement.Escape(usern) + "</userid><parent>" + System.Security.SecurityElement.Escape(parentItem.id) + "</parent><display>" + SimpleBase64.Encode(childName) + "</display><isencrypted>" + parentItem.isEncrypted + "</isencrypted><attribute>" + att + "</attribute></create>";

                            }

                        }

                        else

                        {

                            //因為folderdisplay 被serverAPI 加密過,要做特殊處理才能用

                            if ((parentItem.isRootFolderisG == true) || (AddUIDF != RuningUserID) || commandIsGroupaware == true)

                            {

                                // In every variant, text values are escaped with
                                // SecurityElement.Escape and the display name is encoded with
                                // SimpleBase64.Encode. The numeric <attribute> block and the
                                // isEncrypted value are inserted unescaped.
                                xml = @"<create><token>" + System.Security.SecurityElement.Escape(tokenReturn.token) + "</token><scrip>" + System.Security.SecurityElement.Escape(Form1.etagString) + "</scrip><userid>" + System.Security.SecurityElement.Escape(AddUIDF) + "</userid><parent>" + System.Security.SecurityElement.Escape(parentItem.id) + "</parent><display>" + SimpleBase64.Encode(childName) + "</display><isencrypted>" + parentItem.isEncrypted + "</isencrypted><attribute>" + att + "</attribute><isgroupaware>1</isgroupaware></create>";

                            }

                            else

                            {



                                //因為folderdisplay 被serverAPI 加密過,要做特殊處理才能用

                                xml = @"<create><token>" + System.Security.SecurityElement.Escape(tokenReturn.token) + "</token><scrip>" + System.Security.SecurityElement.Escape(Form1.etagString) + "</scrip><userid>" + System.Security.SecurityElement.Escape(RuningUserID) + "</userid><parent>" + System.Security.SecurityElement.Escape(parentItem.id) + "</parent><display>" + SimpleBase64.Encode(childName) + "</display><isencrypted>" + parentItem.isEncrypted + "</isencrypted><attribute>" + att + "</attribute></create>";

                            }

                        }





                        if (stringDebug > 3) log.writeLog2("XML :" + xml, false);

                        // First create attempt. The reply is read as XML with a root <create>
                        // element holding <status>, and on success also <scrip> and <id>.
                        string out_String = postData(infoRelayURL + "/folder/create/", xml);



                        // In commandTicketMode, a reply that CheckStatus2_XML accepts ends the
                        // callback here with no folder cached and no error raised. Otherwise a
                        // <status>2</status> reply triggers Status2Handle for the acting user.
                        // That reply is not re-posted at this point, but its status of 2 then
                        // drives the retry loop below unless <2> is listed in command4901RetryNot.
                        if (commandTicketMode == true)

                            if (CheckStatus2_XML(out_String) == true) return;

                        //si status = 2

                        if (out_String.IndexOf("<status>2</status>") != -1)

                        {

                            //接下來,Login 動作,重取 ticket,



                            Status2Handle(usern);



                        }





                        // If the reply cannot be parsed, increatestatus stays empty, which the
                        // loop below treats as a failure to retry unless command4901RetryNot
                        // contains "<>".
                        string increatestatus = "";

                        try

                        {

                            XmlDocument doc = new XmlDocument();

                            doc.LoadXml(out_String);



                            XmlNodeList mnodelist = doc.SelectNodes("create");

                            increatestatus = mnodelist.Item(0).SelectNodes("status").Item(0).InnerText;

                        }

                        catch

                        { ; }



                        // Retries while the status is not "0" and its "<code>" form is absent from
                        // command4901RetryNot, sleeping command4901RetryInt seconds before each
                        // re-post. With command4901RetryMax = 3 the request is re-posted three
                        // times and the fourth pass breaks, four posts in all. A reply that fails
                        // to parse keeps the previous status, and out_String holds the last reply
                        // received for the checks that follow.
                        int iRetry = 0;

                        while (increatestatus != "0" && command4901RetryNot.IndexOf("<" + increatestatus + ">") < 0)

                        {

                            if (stringDebug > 0) log.writeLog2("folder create err:" + out_String, true);

                            iRetry = iRetry + 1;

                            if (iRetry > command4901RetryMax)

                            {

                                break;

                            }

                            Thread.Sleep(command4901RetryInt * 1000);

                            try

                            {

                                out_String = postData(infoRelayURL + "/folder/create/", xml);



                                if (commandTicketMode == true)

                                    if (CheckStatus2_XML(out_String) == true) return;



                                XmlDocument doc = new XmlDocument();

                                doc.LoadXml(out_String);



                                XmlNodeList mnodelist = doc.SelectNodes("create");

                                increatestatus = mnodelist.Item(0).SelectNodes("status").Item(0).InnerText;

                            }

                            catch

                            { ; }

                        }







                        // Status 999 fails the callback without caching a folder. A reply that
                        // lacks <scrip> or <id> throws in the parsing below, and the catch
                        // fails it too, so nothing is cached in that case either.
                        if (out_String.IndexOf("<status>999</status>") != -1)

                        {

                            Obsaza.Utility.log.writeLog2("OnCreateDirectory http return error :" + out_String, false);

                            throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege);

                        }

                        if (stringDebug > 3) Obsaza.Utility.log.writeLog2("XML :" + out_String, false);







                        // Parses the final reply: its <scrip> becomes the new Form1.etagString and
                        // its <id> is the server id of the folder.
                        XmlDocument doc2 = new XmlDocument();

                        doc2.LoadXml(out_String);



                        XmlNodeList nodelist2 = doc2.SelectNodes("create");

                        Form1.etagString = nodelist2.Item(0).SelectNodes("scrip").Item(0).InnerText;

                        string id = nodelist2.Item(0).SelectNodes("id").Item(0).InnerText;



                        //storage fitem info



                        tempItemS = new Form1.itemStorage();

                        // The cached folder inherits isEncrypted and the parent id from its
                        // parent. Its userId comes from GetFitemUserID given the new id, and
                        // lastAccessTime is seconds since unix_start_time. It is stored under
                        // directory exactly as CBFS passed it, without lower-casing.
                        tempItemS.id = id;

                        tempItemS.isEncrypted = parentItem.isEncrypted;

                        tempItemS.type = "FOLDER";

                        tempItemS.parentFolderid = parentItem.id;

                        tempItemS.userId = GetFitemUserID(parentItem.id, parentItem.userId, tempItemS.id);



                        tempItemS.lastAccessTime = System.Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds);



                        if (stringDebug > 0) Obsaza.Utility.log.writeLog2("new folder id :" + tempItemS.id, false);

                        if (stringDebug > 0) Obsaza.Utility.log.writeLog2("new folder key :" + directory, false);

                        FITEM_OP.OP_Fitem_Add(directory, tempItemS, !isFolderCreate);



                        Obsaza.Utility.log.writeLog2("CreateDirectory OK: " + directory + " UID:" + tempItemS.userId, false);



                        // Setting the parent's lastFolderBrowseTime to 0 makes the elapsed-time
                        // test in CbFsIsDirectoryEmpty treat the cached listing as expired, so the
                        // next check fetches the listing from the server again.
                        // Path.GetDirectoryName gives "\a" for "\a\b".
                        parentName = System.IO.Path.GetDirectoryName(directory);

                        parentItem = FITEM_OP.OP_Fitem_Get(parentName, false);

                        parentItem.lastFolderBrowseTime = 0;

                        try { if (DesiredAccess % 2 == 0) { parentItem.OpenFileAccess_isWrite = true; } else { parentItem.OpenFileAccess_isWrite = false; } } catch { ; }

                        return;

                    }

                    catch

                    {

                        // Any failure in the folder branch is reported to CBFS as an error.
                        ;

                        throw new CallbackFS.ECBFSError((uint)ERROR_ACCESS_DENIED_Privilege);

                    }



                }

                else

                {

                    // File branch: the file is registered through AddFileToitemList and marked
                    // open for the acting user. When Use_New_ServerAPI is set, it is also given a
                    // FileStreamContext.
                    Obsaza.Utility.log.writeLog2("CreateFile : " + directory, false);



                    Form1.itemStorage tempItemU = null;



                    string fName = FileInfo.FileName;

                    tempItemU = FITEM_OP.OP_Fitem_Get(fName, true);

                    try

                    {

                        // AddFileToitemList runs whether or not the file is already cached; its
                        // return value is kept only when the first lookup found nothing. In
                        // commandUserEarnToken mode it receives the caller's name and token.
                        // Otherwise it receives the parent's owner id from GetFitemUserID and the
                        // shared token. Failures are logged and the method goes on.
                        string AddUIDF = GetFitemUserID(parentItem.id, parentItem.userId, "");

                        if (commandUserEarnToken)

                        {

                            if (tempItemU == null)

                                tempItemU = AddFileToitemList(directory, usern, userToken, true, parentItem.isRootFolderisG);

                            else

                                AddFileToitemList(directory, usern, userToken, true, parentItem.isRootFolderisG);

                        }

                        else

                        {

                            if (tempItemU == null)

                                tempItemU = AddFileToitemList(directory, AddUIDF, tokenReturn.token, true, parentItem.isRootFolderisG);

                            else

                                AddFileToitemList(directory, AddUIDF, tokenReturn.token, true, parentItem.isRootFolderisG);

                        }



                    }

                    catch (Exception ex)

                    {

                        Obsaza.Utility.log.writeLog2("CreateFile error: " + ex.Message + "\n" + ex.StackTrace, true);

                    }

                    // The item is read again after the add, so the flags below land on the entry
                    // the cache now holds. If it is still missing, only a log line is written.
                    tempItemU = FITEM_OP.OP_Fitem_Get(fName, true);

                    try

                    {

                        if (tempItemU == null)

                        {

                            log.writeLog2("CreateFile add LastOpUserName: tempItemU is null", false);

                        }

                        else

                        {

                            tempItemU.isFileOpen = true;

                            tempItemU.LastOpUserName = usern;

                            log.writeLog2("CreateFile add LastOpUserName: " + tempItemU.LastOpUserName, false);

                        }

                    }

                    catch (Exception ex)

                    {

                        log.writeLog2("CreateFile add LastOpUserName error: " + ex.Message, true);

                    }



                    // A FileStreamContext already attached to FileInfo.UserContext means this file
                    // object was set up before, so its counter is raised and no new stream is
                    // built.
                    if (Use_New_ServerAPI)

                    {

                        Init_SAPIData();



                        FileStreamContext ctx = null;

                        if (FileInfo.UserContext != IntPtr.Zero)

                        {

                            ctx = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;

                            ctx.IncrementCounter();

                            return;

                        }

                        // Only this create path sets NewCreateFIle on a new context; CbFsOpenFile
                        // does not.
                        ctx = new FileStreamContext();

                        ctx.NewCreateFIle = true;

                        Return_GetOPUidToken getOPUidToken;

                        getOPUidToken = new Return_GetOPUidToken();



                        // Event_GetOPToken supplies the starting values, from the file's item or
                        // from the parent when the file is not cached. TOKEN and UID are
                        // overwritten below, while isG is changed only when the request is
                        // group-aware.
                        if (tempItemU == null) { getOPUidToken = Event_GetOPToken(parentItem); }

                        else { getOPUidToken = Event_GetOPToken(tempItemU); }





                        string closerOwner = "";

                        // The same group-aware test as in the folder request decides isG. In
                        // commandUserEarnToken mode the stream owner is the acting user in both
                        // cases. Otherwise it is the parent's owner id for group-aware requests
                        // and RuningUserID for the rest.
                        string userId = GetFitemUserID(parentItem.id, parentItem.userId, "");

                        if (commandUserEarnToken)

                        {

                            if ((parentItem.isRootFolderisG == true) || (userId != usern) || commandIsGroupaware == true)

                            {

                                //取UID是為了 ticket 模式時不同UID會是另一個server所以要換回 G

                                getOPUidToken.isG = true;

                                closerOwner = usern;

                            }

                            else

                            {

                                closerOwner = usern;

                            }

                            getOPUidToken.TOKEN = userToken;

                        }

                        else

                        {

                            if ((parentItem.isRootFolderisG == true) || (userId != RuningUserID) || commandIsGroupaware == true)

                            {

                                //取UID是為了 ticket 模式時不同UID會是另一個server所以要換回 G

                                getOPUidToken.isG = true;

                                closerOwner = userId;

                            }

                            else

                            {

                                closerOwner = RuningUserID;

                            }

                            getOPUidToken.TOKEN = tokenReturn.token;

                        }

                        getOPUidToken.UID = closerOwner;



                        if (ctx.napiStream == null)

                        {

                            // Size cap for the stream: the parent's Filesizelimit if positive,
                            // else GETINFO_maxfilesize when the parent's owner equals
                            // commandUserID ignoring case, else 0. For example, a parent with
                            // Filesizelimit 0 owned by someone other than commandUserID yields 0.
                            Int64 limiteFZ = 0;

                            if (parentItem.Filesizelimit > 0)

                            {

                                limiteFZ = parentItem.Filesizelimit;

                            }

                            else if (parentItem.userId.ToLower(CultureInfo.InvariantCulture) == commandUserID.ToLower(CultureInfo.InvariantCulture))

                            {

                                limiteFZ = GETINFO_maxfilesize;

                            }



                            // The stream gets the cached id and parent id, the full CBFS file
                            // name, and the resolved owner and token. It also gets the item's
                            // FileTime as a 14-digit yyyyMMddHHmmss string, its size, isG, the
                            // shared inSAPIData, the requested access, the creating process name
                            // and the size cap. tempItemU must be non-null here, since its fields
                            // are read directly.
                            ctx.napiStream = new NAPIStream(tempItemU.id, tempItemU.parentFolderid, FileInfo.FileName, getOPUidToken.UID, getOPUidToken.TOKEN, tempItemU.FileTime.ToString("yyyyMMddHHmmss"), tempItemU.size, getOPUidToken.isG, ref inSAPIData, DesiredAccess, HandleInfo.GetCreatorProcessName(), limiteFZ, ref QAL);



                            if ((FileAttributes & FILE_WRITE_EA) != 0)

                            {

                                tempItemU.NameInServer = Path.GetDirectoryName(FileInfo.FileName);

                            }

                            else

                            {

                                // NameInServer gets the leaf name, e.g. "\a\b.txt" gives "b.txt".
                                // CbFsOpenFile passes this field, not the full path, when it
                                // builds its stream.
                                tempItemU.NameInServer = Path.GetFileName(FileInfo.FileName);

                            }



                            QAL.Add_QuickLOG("Ctx.napiStream C - " + FileInfo.FileName + " ::: " + tempItemU.NameInServer);

                        }



                        // The GCHandle keeps ctx reachable until GCHandle.Free is called on it.
                        // The pointer in UserContext is how later callbacks such as
                        // CbFsSetAllocationSize find the same context. The counter is raised once
                        // for this first use.
                        FileInfo.UserContext = GCHandle.ToIntPtr(GCHandle.Alloc(ctx));

                        ctx.IncrementCounter();





                        return;



                    }

                }

            }

            catch (CallbackFS.ECBFSError ex)

            {

                // ECBFSError is passed on to CBFS; any other exception is dropped, so no error is
                // reported for it.
                throw ex;

            }

            catch

            {

                ;

            }



        }





        /// <summary>
        /// Checks the requested allocation against the parent folder's size limit. When it is
        /// exceeded, the open stream context is flagged and the call fails with
        /// STATUS_FILE_TOO_LARGE. Otherwise the size is recorded on the cached item and CBFS is
        /// notified of a modification. UserContext is read as a GCHandle, so this relies on the
        /// context attached by CbFsCreateFile or CbFsOpenFile.
        /// </summary>
        void CbFsSetAllocationSize(Object sender, CallbackFS.CbFsFileInfo FileInfo, long AllocationSize)

        {

            QAL.Add_QuickLOG(">> CbFsSetAllocationSize");

            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);



            //NAPI

            try

            {

                long curTickT = System.DateTime.Now.Ticks;

                string usern = "";

                string userToken = "";



                usern = GetEventUserName("SetAllocationSize", FileInfo.UserContext);



                try

                {

                    // Same domain stripping as in CbFsCreateFile: the part after the first
                    // backslash is kept when the backslash is not the first character.
                    if (usern.IndexOf("\\") > 0)

                    {

                        usern = usern.Substring(usern.IndexOf("\\") + 1);

                    }

                }

                catch { ; }



                //getEventUserToken

                if (commandUserEarnToken)

                {

                    if (usern != commandUserID)

                    { userToken = GetEventUserToken("SetAllocationSize", usern); }

                    if (string.IsNullOrEmpty(userToken))

                    { userToken = tokenReturn.token; }

                }



                Obsaza.Utility.log.writeLog2("SetAllocationSize " + FileInfo.FileName + " AllocationSize: " + AllocationSize + " usern:" + usern, false);



                string saveAsFileName = FileInfo.FileName;

                Form1.itemStorage tempItemS = FITEM_OP.OP_Fitem_Get(saveAsFileName, true);

                string parentDirectory = "";



                Form1.itemStorage parentItem = null;

                try

                {

                    // Parent path derivation matches CbFsCreateFile: "\a\b.txt" gives "\a", and
                    // "\b.txt" gives "\".
                    string tempFit = "";

                    string tempName = FileInfo.FileName;

                    if (tempName != "\\")

                    {

                        if (tempName.EndsWith("\\"))

                        {

                            tempName = tempName.Substring(0, tempName.Length - 1);

                        }

                        tempFit = tempName.Substring(0, tempName.LastIndexOf("\\"));

                        if (string.IsNullOrEmpty(tempFit))

                        {

                            tempFit = "\\";

                        }



                        parentItem = FITEM_OP.OP_Fitem_Get(tempFit, false);





                        // A Filesizelimit of 0 or more enables the check, so 0 rejects any
                        // positive allocation and a negative value skips it. With a limit of 1000,
                        // a size of 1000 passes. A size of 1001 sets HadUploadLimitError on the
                        // stream context and fails the call.
                        if (parentItem.Filesizelimit >= 0)

                        {

                            if (AllocationSize > parentItem.Filesizelimit)

                            {

                                GCHandle gg2ch = GCHandle.FromIntPtr(FileInfo.UserContext);

                                FileStreamContext ctx = (FileStreamContext)gg2ch.Target;

                                ctx.HadUploadLimitError = true;



                                throw new CallbackFS.ECBFSError((uint)STATUS_FILE_TOO_LARGE);   //isDirectoryEmpty is true

                            }

                        }

                    }

                }

                catch (CallbackFS.ECBFSError ex)

                {

                    // Only ECBFSError is rethrown here. Other exceptions, such as a missing
                    // parent, go to the outer catch-all and end the callback without an error.
                    throw ex;

                }



                if (Use_New_ServerAPI)

                {

                    GCHandle gg2ch = GCHandle.FromIntPtr(FileInfo.UserContext);

                    FileStreamContext ctx = (FileStreamContext)gg2ch.Target;

                    NAPIStream napis = ctx.napiStream;



                    // The size is recorded on the cached item unless it exceeds
                    // GETINFO_maxfilesize while commandFolderID is "s1" or "s2" in any letter
                    // case. The directory-change notice is sent either way, and its failures are
                    // ignored.
                    if ((AllocationSize > this.GETINFO_maxfilesize) && ((commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s1") || (commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s2")))

                    {

                        //no thirdparty cant write ticket area file

                    }

                    else

                    {

                        tempItemS.AllocationSize = AllocationSize;

                    }



                    try

                    {



                        mCbFs.NotifyDirectoryChange(saveAsFileName, CallbackFS.CbFsNotifyFileAction.faModified, false);

                    }

                    catch { ; }



                }

            }

            catch (CallbackFS.ECBFSError ex)

            {

                throw ex;

            }

            catch

            {

                ;

            }

        }







        /// <summary>
        /// Asks the server, through inInfoRelayC.API_RestBrowsefolder, for one folder's listing,
        /// passing the parent privilege and size limit along. The selected fields are the
        /// timestamps, entity mode, contributor, sharing, non-member privilege and sizes. The
        /// result is returned as received.
        /// </summary>
        private InfoRelay.RestBrowsefolder_Return CallRestBrowsefolder(string inUserID, bool isShared, string inToken, string folderBrowseID, string ParentPrivilege, Int64 ParentFilesizelimit, bool debubLog)

        {

            InfoRelay.RestBrowsefolder_Return RBrowsefolder_Return = new InfoRelay.RestBrowsefolder_Return();

            InfoRelay.RestBrowsefolder_field RBrowsefolder_Field = new InfoRelay.RestBrowsefolder_field();

            RBrowsefolder_Field.lastModifiedTimestampMillis = true;

            RBrowsefolder_Field.createdTimestampMillis = true;

            RBrowsefolder_Field.entityMode = true;

            RBrowsefolder_Field.contributor = true;

            RBrowsefolder_Field.isShared = true;

            RBrowsefolder_Field.nonmemberPrivilege = true;

            RBrowsefolder_Field.filesize = true;

            RBrowsefolder_Field.treesize = true;



            RBrowsefolder_Return = inInfoRelayC.API_RestBrowsefolder(inToken, folderBrowseID, RBrowsefolder_Field, inUserID, isShared, ParentPrivilege, ParentFilesizelimit);





            return RBrowsefolder_Return;



        }





        /// <summary>
        /// Decides IsEmpty by listing RealPath through DirectoryEnumerationContext. The folder's
        /// cached listing is used while it is fresh; otherwise it is refreshed from the server, by
        /// REST when IsServerHadRestBrowse is set or by the XML BrowseFolder call. IsEmpty is left
        /// as the caller passed it when the XML browse fails or any exception occurs.
        /// </summary>
        void CbFsIsDirectoryEmpty(Object Sender, CallbackFS.CbFsFileInfo DirectoryInfo, string FileName, ref bool IsEmpty)

        {

            QAL.Add_QuickLOG(">> CbFsIsDirectoryEmpty");



            try

            {



                string RealPath = DirectoryInfo.FileName;



                string usern = "";

                string userToken = "";

                if (commandUserEarnToken)

                {

                    try

                    {

                        WindowsIdentity inCurWI = new WindowsIdentity(mCbFs.GetOriginatorToken());

                        usern = inCurWI.Name;

                        inCurWI.Dispose();

                        inCurWI = null;

                    }

                    catch { ; }

                    log.writeLog2("IsDirectoryEmpty user WindowsIdentity name: " + usern, false);

                    try

                    {

                        if (usern.IndexOf("\\") > 0)

                        {

                            usern = usern.Substring(usern.IndexOf("\\") + 1);

                        }

                    }

                    catch { ; }

                    //getEventUserToken

                    if (usern != commandUserID)

                    { userToken = GetEventUserToken("IsDirectoryEmpty", usern); }

                    if (string.IsNullOrEmpty(userToken))

                    { userToken = tokenReturn.token; }



                    if (stringDebug > 3) log.writeLog2("IsDirectoryEmpty user WindowsIdentity userToken: " + userToken, false);

                }

                else

                {

                    usern = RuningUserID;

                    userToken = tokenReturn.token;

                }





                log.writeLog2("IsDirectoryEmpty usern: " + usern, false);



                if (stringDebug > 0) Obsaza.Utility.log.writeLog2("IsDirectoryEmpty :" + RealPath, false);

                if (Form1.etagString == "") Form1.etagString = "system.new";







                string browsestring = "";

                Obsaza.Utility.InfoRelay.RestBrowsefolder_Return RexRY_Return = new Obsaza.Utility.InfoRelay.RestBrowsefolder_Return();

                long tempCacheTime = 0;

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();



                // LoopBrowseParentFolderInfo runs before the lookup, with the path as given;
                // CbFsOpenFile passes a lower-cased path instead. The folder is then expected in
                // the cache, since parentItem is dereferenced at once.
                LoopBrowseParentFolderInfo(RealPath, usern, userToken, 0);



                Form1.itemStorage parentItem = null;

                parentItem = FITEM_OP.OP_Fitem_Get(RealPath, false);

                tempCacheTime = parentItem.lastFolderBrowseTime;

                string folderBrowseID = parentItem.id;

                string TFolderadminUserID = "";

                string contributor_contributor = "";

                string contributor_teamMember = "";



                try

                {



                    // The cache is stale when more than folderBrowseCacheExpireSeconds have
                    // passed, or when the XML cache string is empty. Time is counted in
                    // 100-nanosecond ticks, 10,000,000 per second, so an expiry of 30 seconds is a
                    // limit of 300,000,000 ticks.
                    if ((System.DateTime.Now.Ticks - tempCacheTime > folderBrowseCacheExpireSeconds * 10000000L) || string.IsNullOrEmpty(parentItem.folderBrowseCache))

                    {

                        TFolderadminUserID = parentItem.userId;



                        Obsaza.Utility.log.writeLog2(" CbFsIsDirectoryEmpty folderBrowse start :" + RealPath, false);

                        string temppv = "FF";

                        long temppfl = -1;

                        if (parentItem != null)

                        {

                            temppv = parentItem.Privilege;

                            temppfl = parentItem.Filesizelimit;

                        }



                        if (IsServerHadRestBrowse == true)

                        {

                            // A status of 2 calls Status2Handle for the folder's owner and repeats
                            // the browse once with the parent's current Privilege and
                            // Filesizelimit.
                            RexRY_Return = CallRestBrowsefolder(TFolderadminUserID, false, userToken, folderBrowseID, temppv, temppfl, false);



                            //si status = 2

                            if (RexRY_Return.status == "2")

                            {

                                //接下來,Login 動作,重取 ticket,



                                Status2Handle(TFolderadminUserID);



                                if (parentItem != null)

                                {

                                    temppv = parentItem.Privilege;

                                    temppfl = parentItem.Filesizelimit;

                                }

                                RexRY_Return = CallRestBrowsefolder(TFolderadminUserID, false, userToken, folderBrowseID, temppv, temppfl, false);



                            }

                            // On a non-zero REST status the XML cache is cleared, but
                            // lastFolderBrowseTime is set to now, so this folder is not re-browsed
                            // at once. The listing used below then falls back to
                            // folderBrowseCache_Rest. Contributor values are copied only on
                            // success.
                            if (RexRY_Return.status != "0")

                            {

                                parentItem.folderBrowseCache = "";

                                parentItem.lastFolderBrowseTime = System.DateTime.Now.Ticks;  //遇到token驗証問題時或是根目錄沒有權限時 讓CACHE time 也有資料不會一再refresh token, (like linux server we still use xml implement because error in serverAPI's xml rest data ) 

                                browsestring = "";

                            }

                            else

                            {

                                contributor_contributor = parentItem.contributor_contributor;

                                contributor_teamMember = parentItem.contributor_teamMember;

                            }

                        }

                        else

                        {



                            // XML path: the same single retry after status 2. If the reply still
                            // lacks <status>0</status>, the cache is cleared, its time is reset to
                            // 0, and the callback returns without touching IsEmpty.
                            browsestring = inInfoRelayC.BrowseFolder(TFolderadminUserID, userToken, folderBrowseID, temppv, temppfl, false, false);



                            //si status = 2

                            if (browsestring.IndexOf("<status>2</status>") != -1)

                            {

                                //接下來,Login 動作,重取 ticket,



                                Status2Handle(TFolderadminUserID);



                                if (parentItem != null)

                                {

                                    temppv = parentItem.Privilege;

                                    temppfl = parentItem.Filesizelimit;

                                }

                                browsestring = inInfoRelayC.BrowseFolder(TFolderadminUserID, userToken, folderBrowseID, temppv, temppfl, false, false);



                            }

                            if (browsestring.IndexOf("<status>0</status>") == -1)

                            {

                                parentItem.folderBrowseCache = "";

                                parentItem.lastFolderBrowseTime = 0;



                                return;

                            }



                        }



                        if (IsServerHadRestBrowse == true)

                        {

                            if (RexRY_Return.status == "0")

                            {

                                // A successful REST result replaces folderBrowseCache_Rest and
                                // restamps the time; a fresh XML result replaces folderBrowseCache
                                // in the same way.
                                parentItem.folderBrowseCache_Rest = RexRY_Return;

                                parentItem.lastFolderBrowseTime = System.DateTime.Now.Ticks;

                            }

                            else

                            {

                                RexRY_Return = parentItem.folderBrowseCache_Rest;

                            }

                        }

                        else

                        {

                            if (browsestring == "")

                            {

                                browsestring = parentItem.folderBrowseCache;

                            }

                            else

                            {

                                parentItem.folderBrowseCache = browsestring;

                                parentItem.lastFolderBrowseTime = System.DateTime.Now.Ticks;

                            }

                        }

                    }

                    else

                    {

                        // Within the expiry the stored listing is reused without contacting the
                        // server.
                        if (IsServerHadRestBrowse == true)

                        {

                            Obsaza.Utility.log.writeLog2(" rest folderBrowse  start using cache:" + RealPath, false);



                            RexRY_Return = parentItem.folderBrowseCache_Rest;

                        }

                        else

                        {

                            Obsaza.Utility.log.writeLog2(" folderBrowse start using cache:" + RealPath, false);



                            browsestring = parentItem.folderBrowseCache;

                        }

                    }



                    string tpropp = "FF";

                    if (parentItem != null)

                        tpropp = parentItem.Privilege;

                    // The "*" mask lists every entry. The REST overload also receives the
                    // contributor values, which stay empty unless a REST browse just succeeded.
                    // The folder is empty exactly when the resulting files collection has no
                    // entries.
                    DirectoryEnumerationContext dec = null;

                    if (IsServerHadRestBrowse == true)

                    {

                        dec = new DirectoryEnumerationContext(RexRY_Return, "*", ref FITEM_OP, RealPath, folderBrowseID, TFolderadminUserID, teamFolderID, teamFolderAdmin, tpropp, contributor_contributor, contributor_teamMember, parentItem.isRootFolderisG);

                    }

                    else

                    {

                        dec = new DirectoryEnumerationContext(browsestring, "*", ref FITEM_OP, RealPath, folderBrowseID, TFolderadminUserID, teamFolderID, teamFolderAdmin, tpropp, parentItem.isRootFolderisG);

                    }



                    if (dec.files.Count > 0)

                        IsEmpty = false;

                    else

                        IsEmpty = true;



                }

                catch (Exception ex)

                {

                    // Errors are logged and IsEmpty keeps its incoming value.
                    Obsaza.Utility.log.writeLog2("CbFsIsDirectoryEmpty error:" + ex.Message, true);

                }



            }

            catch

            {

                ;

            }



        }



        /// <summary>
        /// Resolves the acting user, refreshes the parent chain with LoopBrowseParentFolderInfo,
        /// finds the cached item, and marks it open. For files under Use_New_ServerAPI it attaches
        /// a FileStreamContext with a NAPIStream, reusing an existing context when UserContext is
        /// already set. The root and folders return before any stream is made.
        /// </summary>
        void CbFsOpenFile(Object sender, string FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode, CallbackFS.CbFsFileInfo FileInfo, CallbackFS.CbFsHandleInfo HandleInfo)

        {

            QAL.Add_QuickLOG(">> CbFsOpenFile - " + FileInfo.FileName + " form:" + HandleInfo.GetCreatorProcessName());

            QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileInfo.FileName);



            try

            {

                //NAPI

                string usern = "";

                string userToken = "";



                if (commandUserEarnToken)

                {

                    try

                    {

                        WindowsIdentity inCurWI = new WindowsIdentity(mCbFs.GetOriginatorToken());

                        usern = inCurWI.Name;

                        inCurWI.Dispose();

                        inCurWI = null;

                    }

                    catch { ; }



                    try

                    {

                        if (usern.IndexOf("\\") > 0)

                        {

                            usern = usern.Substring(usern.IndexOf("\\") + 1);

                        }

                    }

                    catch { ; }



                    //getEventUserToken

                    if (usern != commandUserID)

                    { userToken = GetEventUserToken("OpenFile", usern); }

                    if (string.IsNullOrEmpty(userToken))

                    { userToken = tokenReturn.token; }

                }

                else

                {

                    usern = RuningUserID;

                    userToken = tokenReturn.token;

                }



                // The path is lower-cased with the invariant culture for the parent refresh, while
                // the cache lookups below use FileInfo.FileName as given.
                LoopBrowseParentFolderInfo(FileInfo.FileName.ToLower(CultureInfo.InvariantCulture), usern, userToken, 0);

                Form1.itemStorage tempItem = null;



                try

                {

                    // The lookup with true is tried first, and the one with false only if it
                    // returns null; errors leave tempItem null.
                    tempItem = FITEM_OP.OP_Fitem_Get(FileInfo.FileName, true);

                    if (tempItem == null)

                    {

                        tempItem = FITEM_OP.OP_Fitem_Get(FileInfo.FileName, false);

                    }

                }

                catch { ; }





                try

                {

                    // The root returns before any item field is touched. A folder records
                    // LastOpUserName and returns without a stream or open flags.
                    if (FileInfo.FileName == "\\")

                    {

                        return;

                    }

                    tempItem.LastOpUserName = usern;

                    if (tempItem.type == "FOLDER")

                    {

                        return;

                    }

                }

                catch (Exception ex)

                {

                    Obsaza.Utility.log.writeLog2("OpenFile add FileInfo error: " + ex.Message, true);

                }







                // Same parity rule as CbFsCreateFile for OpenFileAccess_isWrite; isFileOpen is set
                // for every file that gets this far.
                if (DesiredAccess % 2 == 0) { tempItem.OpenFileAccess_isWrite = true; } else { tempItem.OpenFileAccess_isWrite = false; }

                tempItem.isFileOpen = true;









                if (Use_New_ServerAPI)

                {

                    Init_SAPIData();



                    FileStreamContext ctx = null;

                    if (FileInfo.UserContext != IntPtr.Zero)

                    {

                        ctx = (FileStreamContext)GCHandle.FromIntPtr(FileInfo.UserContext).Target;

                        ctx.IncrementCounter();

                        return;

                    }

                    ctx = new FileStreamContext();



                    string n1 = "";

                    Form1.itemStorage parentItem = null;

                    // Parent lookup as in CbFsSetAllocationSize; only ECBFSError is caught, logged
                    // and rethrown here.
                    try

                    {

                        string tempFit = "";

                        string tempName = FileInfo.FileName;

                        if (tempName != "\\")

                        {

                            if (tempName.EndsWith("\\"))

                            {

                                tempName = tempName.Substring(0, tempName.Length - 1);

                            }

                            tempFit = tempName.Substring(0, tempName.LastIndexOf("\\"));

                            if (string.IsNullOrEmpty(tempFit))

                            {

                                tempFit = "\\";

                            }

                            parentItem = FITEM_OP.OP_Fitem_Get(tempFit, false);





                        }

                    }

                    catch (CallbackFS.ECBFSError ex)

                    {

                        QAL.Add_QuickLOG("CbFsWriteFile error 1: " + ex.Message);

                        throw ex;

                    }

                    //get getOPUidToken

                    Return_GetOPUidToken getOPUidToken;

                    getOPUidToken = new Return_GetOPUidToken();

                    // Unlike CbFsCreateFile, the starting token values here always come from the
                    // parent. userId comes from GetFitemUserID applied to the file's own parent
                    // id, owner and id. The group-aware test and owner choice are the same as in
                    // CbFsCreateFile.
                    getOPUidToken = Event_GetOPToken(parentItem);

                    string closerOwner = "";

                    string userId = GetFitemUserID(tempItem.parentFolderid, tempItem.userId, tempItem.id);

                    if (commandUserEarnToken)

                    {

                        if ((parentItem.isRootFolderisG == true) || (userId != usern) || commandIsGroupaware == true)

                        {

                            //取UID是為了 ticket 模式時不同UID會是另一個server所以要換回 G

                            getOPUidToken.isG = true;

                            closerOwner = usern;

                        }

                        else

                        {

                            closerOwner = usern;

                        }

                        getOPUidToken.TOKEN = userToken;

                    }

                    else

                    {

                        if ((parentItem.isRootFolderisG == true) || (userId != RuningUserID) || commandIsGroupaware == true)

                        {



                            //取UID是為了 ticket 模式時不同UID會是另一個server所以要換回 G

                            getOPUidToken.isG = true;

                            closerOwner = userId;

                        }

                        else

                        {

                            closerOwner = RuningUserID;

                        }

                        getOPUidToken.TOKEN = tokenReturn.token;

                    }

                    getOPUidToken.UID = closerOwner;



                    if (ctx.napiStream == null)

                    {

                        // The cap here uses the file's own Filesizelimit and owner, not the
                        // parent's. A positive limit comes first, else GETINFO_maxfilesize for
                        // items owned by commandUserID, else 0.
                        Int64 limiteFZ = 0;

                        if (tempItem.Filesizelimit > 0)

                        {

                            limiteFZ = tempItem.Filesizelimit;

                        }

                        else if (tempItem.userId.ToLower(CultureInfo.InvariantCulture) == commandUserID.ToLower(CultureInfo.InvariantCulture))

                        {

                            limiteFZ = GETINFO_maxfilesize;

                        }



                        // The stream is built from the item's NameInServer instead of the full
                        // CBFS path.
                        ctx.napiStream = new NAPIStream(tempItem.id, tempItem.parentFolderid, tempItem.NameInServer, getOPUidToken.UID, getOPUidToken.TOKEN, tempItem.FileTime.ToString("yyyyMMddHHmmss"), tempItem.size, getOPUidToken.isG, ref inSAPIData, DesiredAccess, HandleInfo.GetCreatorProcessName(), limiteFZ, ref QAL);



                        QAL.Add_QuickLOG("Ctx.napiStream O - " + FileInfo.FileName + " ::: " + tempItem.NameInServer);





                    }







                    // As in CbFsCreateFile, the context is kept behind a GCHandle in UserContext
                    // and its counter is raised once.
                    FileInfo.UserContext = GCHandle.ToIntPtr(GCHandle.Alloc(ctx));

                    ctx.IncrementCounter();





                }

            }

            catch (CallbackFS.ECBFSError ex)

            {

                // ECBFSError is logged and passed to CBFS; other exceptions are logged and
                // dropped, so no error is reported for them.
                Obsaza.Utility.log.writeLog2("OpenFile add FileInfo error 2: " + ex.Message, true);

                QAL.Add_QuickLOG("OpenFile add FileInfo error 2: " + ex.Message);

                throw ex;

            }

            catch (Exception ex)

            {

                Obsaza.Utility.log.writeLog2("OpenFile add FileInfo error 1: " + ex.Message, true);

                QAL.Add_QuickLOG("OpenFile add FileInfo error 1: " + ex.Message);

            }

        }

    }

}
