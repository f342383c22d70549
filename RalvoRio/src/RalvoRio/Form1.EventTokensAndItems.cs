/*
 * Serves a CBFSConnect virtual drive that shows server folders as local files. It works out which
 * Windows user raised a file-system event and which access token to use for that user. It creates
 * zero-byte files on the server through the webrelay direct-upload endpoint. It also keeps the
 * local item cache (FITEM_OP and itemList) in step by adding placeholder items and re-browsing
 * parent folders. AddFileToitemList ties these together: it finds the parent folder item, adds a
 * new item, may call UploadSize0File to get the server file id, and then clears the parent's
 * browse cache so the next listing is fetched again. Shared token state lives in tokenReturn and
 * EventUserToken, and GetEventUserToken, UploadSize0FileD and getTeamFolderID renew it through
 * requestToken when a value is empty or a reply asks for it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Globalization;
using callback.CBFSConnect;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.VisualBasic;
using System.Web;
using System.Runtime.InteropServices;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        #region "Get ReplicaId"
        /// <summary>
        /// Returns the physical address of the first adapter that GetAllNetworkInterfaces reports,
        /// formatted as colon-separated byte pairs; for example "001A2B3C4D5E" becomes
        /// "00:1A:2B:3C:4D:5E".
        /// </summary>
        public string GetMACAddress()
        {
            string sMacAddress;
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                sMacAddress = String.Empty;
                // Once sMacAddress holds a value, the empty-string test stops any later adapter
                // from replacing it, so only the first adapter is formatted.
                foreach (NetworkInterface adapter in nics)
                {
                    if (sMacAddress == String.Empty)
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        sMacAddress = adapter.GetPhysicalAddress().ToString();
                        // The address must have at least 12 hex characters, or Substring throws
                        // and the catch below returns the all-zero form; an adapter with an empty
                        // physical address therefore yields "00:00:00:00:00:00".
                        sMacAddress = sMacAddress.Substring(0, 2) + ":" + sMacAddress.Substring(2, 2) + ":" + sMacAddress.Substring(4, 2) + ":" + sMacAddress.Substring(6, 2) + ":" + sMacAddress.Substring(8, 2) + ":" + sMacAddress.Substring(10, 2);
                    }
                }
            }
            catch
            {
                sMacAddress = "00:00:00:00:00:00";
            }



            return sMacAddress;
        }
        #endregion "Get ReplicaId"

        #region "Get User Name from Token"

        /// <summary>
        /// The name of the user whose process raised the current event. The originator token the
        /// driver hands out is closed once the name is read.
        /// </summary>
        private static string OriginatorUserName()
        {
            // GetOriginatorToken returns a raw token value that is wrapped in a
            // SafeAccessTokenHandle so the using block closes it. The WindowsIdentity built from
            // that handle is disposed first, because the inner using ends before the outer one.
            using (SafeAccessTokenHandle originatorToken = new SafeAccessTokenHandle(new IntPtr(mCbFs.GetOriginatorToken())))
            using (WindowsIdentity identity = new WindowsIdentity(originatorToken.DangerousGetHandle()))
            {
                return identity.Name;
            }
        }

        /// <summary>
        /// Decides the user name for an event in two steps. First it takes the originator's Windows
        /// account name; if reading it throws, the name stays empty. Then, if the per-file user
        /// context carries a non-empty UserName, that name replaces the first one. Both values are
        /// logged under FunctionName.
        /// </summary>
        private string GetEventUserName(string FunctionName, IntPtr FileInfo_UserContext)
        {
            string EventName = "";
            try
            {
                EventName = OriginatorUserName();
            }
            catch { }
            Obsaza.Utility.log.writeLog2(FunctionName + "  user WindowsIdentity name: " + EventName);
            try
            {
                // FileInfo_UserContext is taken as a GCHandle to a FileStreamContext. A zero or
                // invalid handle, or a target of another type, throws here, and the catch keeps
                // the originator name.
                using (FileStreamContext m_eventFileInfo_UserContextTemp = (FileStreamContext)((GCHandle)FileInfo_UserContext).Target)
                {
                    Obsaza.Utility.log.writeLog2(FunctionName + " user FileInfo.UserContext.UserName: " + m_eventFileInfo_UserContextTemp.UserName);
                    if (!string.IsNullOrEmpty(m_eventFileInfo_UserContextTemp.UserName))
                    {
                        EventName = m_eventFileInfo_UserContextTemp.UserName;
                    }
                }
            }
            catch { }
            return EventName;
        }

        /// <summary>
        /// Chooses the access token for an event user. The command user shares the global
        /// tokenReturn. Other users get a token of their own only when commandUserEarnToken is set,
        /// and those tokens are cached in EventUserToken. Without earned tokens the method returns
        /// the token of a freshly built requestToken_return.
        /// </summary>
        private string GetEventUserToken(string FunctionName, string username)
        {
            requestToken_return strToken = new requestToken_return();
            if (username == commandUserID)
            {
                // A new global token is requested when the current one is empty, or when both
                // infoRelayURL and commandRequestTokenReturn are empty.
                if ((string.IsNullOrEmpty(tokenReturn.token) || (string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(commandRequestTokenReturn))))
                {
                    strToken = requestToken();
                    tokenReturn = strToken;
                }
                return strToken.token;
            }

            if (!commandUserEarnToken)
            {
                return strToken.token;
            }

            try
            {
                if (EventUserToken.Contains(username))
                {
                    // A cast or lookup failure is treated the same as a missing entry, so the
                    // request branch below runs.
                    try { strToken.token = (string)EventUserToken[username]; } catch { strToken.token = ""; }//get token if token not empty
                }
                if (string.IsNullOrEmpty(strToken.token))
                {
                    strToken = requestToken(username);//get token again when empty
                    // The for loop has an empty body; its increment clause does the work. While
                    // the token is empty it repeats requestToken(username) up to three more times,
                    // so the method makes at most four requests in all.
                    for (int tryLoop = 0; (string.IsNullOrEmpty(strToken.token) && tryLoop < 3); strToken = requestToken(username), tryLoop++) ;
                    if (!string.IsNullOrEmpty(strToken.token))
                    {
                        EventUserToken.Add(strToken.token, username);
                    }
                    else
                    {
                        Obsaza.Utility.log.writeLog2("Get UserToken from EarnToken fail:" + username);
                    }
                }
            }
            catch { }
            return strToken.token;
        }
        #endregion "Get User Name from Token"

        /// <summary>
        /// Builds an item key as the uppercase hex SHA-1 (40 characters, with the dashes removed)
        /// of RunUser, then filePath lowercased with the invariant culture, then Fileid.
        /// Lowercasing makes paths that differ only in case hash the same. The result is an empty
        /// string if hashing throws.
        /// </summary>
        private string GetHashFileName(string RunUser, string filePath, string FileTime, string Fileid, string FileSize)
        {
            string fileNameHashString = "";
            // UserId + Path (lowercase) + Fileid
            try
            {

                SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
                fileNameHashString = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(RunUser + filePath.ToLower(CultureInfo.InvariantCulture) + Fileid))).Replace("-", "");
            }
            catch
            {
                ;
            }
            return fileNameHashString;
        }

        /// <summary>
        /// True when the value, turned into a string, parses as a double under NumberStyles.Any
        /// with invariant formatting. For example "123" and "1,234.5" pass, while "system.new" and
        /// null (which becomes an empty string) fail. AddFileToitemList uses this to tell a server
        /// file id apart from a failure result.
        /// </summary>
        private static bool IsNumeric(object Expression)
        {
            // Variables
            bool isNum;
            double retNum;

            isNum = Double.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
            return isNum;
        }


        private string UploadSize0File(string userToken, string parentFolderID, string file, string inUserid, string inFileID, bool ParentIsG)
        {
            return UploadSize0FileD(userToken, parentFolderID, @file, inUserid, inFileID, ParentIsG);
        }

        /// <summary>
        /// Creates an empty file on the server by posting a multipart upload named "0.txt" to
        /// webrelay/directupload. It returns the new file id, or the id of an existing file if the
        /// server reports status 214. It returns an empty string on failure or on any exception.
        /// </summary>
        private string UploadSize0FileD(string userToken, string parentFolderID, string file, string inUserid, string inFileID, bool ParentIsG)
        {
            #region "Notify User the file modified"

            /* 
             *  <directupload>
              <token></token>
              <timeout></timeout>
              <returncode></returncode>
              <filehash></filehash>
              <authorizestring></authorizestring>
              <cost></cost>
              <clickcode></clickcode>
              <status>node</date>  0 : success, 214 : file lock, pass to get-write-password
              <fileid></fileid>
            </directupload>
             */

            string fileid = "";
            string responseXML = "";
            try
            {
                XmlDocument docDirectUpload = new XmlDocument();
                XmlNodeList directuploadNodes;
                System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();

                System.Collections.Specialized.NameValueCollection postData = new System.Collections.Specialized.NameValueCollection();
                string mURL = webRelayURL + "/webrelay/directupload/";

                //Generate post objects
                postData["pa"] = parentFolderID;


                // Sends only the last segment of the file's directory. For example, \A\B\c.txt
                // gives "B", and a file at the root gives "" because the directory is "\" and
                // LastIndexOf returns 0.
                string dname = System.IO.Path.GetDirectoryName(file);
                dname = dname.Substring(dname.LastIndexOf('\\') + 1);
                postData["d"] = System.Web.HttpUtility.UrlEncode(Obsaza.Utility.SimpleBase64.Encode(dname));
                postData["u"] = "";
                // A new random GUID is sent on every call, Base64- and URL-encoded like the
                // directory name.
                postData["pr"] = System.Web.HttpUtility.UrlEncode(Obsaza.Utility.SimpleBase64.Encode(Guid.NewGuid().ToString()));
                if (string.IsNullOrEmpty(inFileID))
                {
                    postData["fi"] = "system.new";
                }
                else
                {
                    postData["fi"] = inFileID;
                }
                // All three timestamps are the current UTC time in whole seconds since
                // unix_start_time, because a new empty file has just been created, accessed and
                // written.
                string creationTimeAttrs = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                string lastAccessTimeAttrs = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                string lastWriteTimeAttrs = Convert.ToString(Convert.ToUInt32((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                string xmlAttrs = "<creationtime>" + creationTimeAttrs + "</creationtime><lastaccesstime>" + lastAccessTimeAttrs + "</lastaccesstime><lastwritetime>" + lastWriteTimeAttrs + "</lastwritetime>";
                postData["at"] = xmlAttrs;


                bool useUserToken = false;
                // Operator precedence groups this as: ParentIsG, or another owner, or group-aware
                // mode, or (earned tokens and a non-empty userToken), or a command folder id of s5
                // or s6. Any one of these sends the caller's userToken with an authorize string
                // instead of the global token.
                if (ParentIsG || inUserid != RuningUserID || commandIsGroupaware || (commandUserEarnToken && userToken.Length > 0 || (commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s5" || commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s6")))
                {
                    useUserToken = true;
                }

                string retToken = "";
                if (useUserToken)
                {
                    retToken = userToken;
                    string authString = makeAuthorizeString();
                    mURL = mURL + userToken + "/?igw=1&dis=" + sequenceID + "&atrz=" + System.Web.HttpUtility.UrlEncode(Obsaza.Utility.SimpleBase64.Encode(authString));
                }
                else
                {
                    retToken = tokenReturn.token;
                    mURL = mURL + tokenReturn.token + "/?&dis=" + sequenceID;
                }

                string filename = "0.txt";
                responseXML = UploadFileEx(filename, mURL, "", Path.GetFileName(file), "", postData, cookieContainer, true);

                int retryCount = 0;
                // Status 214 means the file is locked or already exists. Instead of uploading, the
                // method asks the info relay with Propfind for the file by parent folder and name,
                // and returns its FID, or "" if Propfind does not return status 0.
                if (responseXML.IndexOf("<status>214</status>") >= 0)
                {
                    Obsaza.Utility.log.writeLog2("UploadSize0FileD UploadFileEx status:214");
                    string fidnode = "";
                    Obsaza.Utility.InfoRelay.PropfindReturn tmpPropfind = inInfoRelayC.API_Propfind(RuningUserID, inUserid, retToken, parentFolderID, Path.GetFileName(file), Obsaza.Utility.InfoRelay.FItemType.File);
                    if (tmpPropfind.status == "0")
                    {
                        fidnode = tmpPropfind.FID;
                    }
                    else
                    {
                        fidnode = "";
                    }
                    return fidnode;
                }

                // Retries up to five times, one second apart, while the reply is empty or lacks
                // status 0. Each retry renews the global tokenReturn, but the URL is rebuilt with
                // it only in global-token mode; in user-token mode the same URL is posted again.
                while ((string.IsNullOrEmpty(responseXML) || responseXML.IndexOf("<status>0</status>") < 0) && retryCount < 5)
                {
                    retryCount++;
                    System.Threading.Thread.Sleep(1000);
                    tokenReturn = requestToken();
                    if (!useUserToken)
                    {
                        retToken = tokenReturn.token;
                        mURL = webRelayURL + "/webrelay/directupload/" + tokenReturn.token + "/?&dis=" + sequenceID;
                    }
                    responseXML = UploadFileEx(filename, mURL, "", Path.GetFileName(file), "", postData, cookieContainer, true);
                }

                // A retry can also end in status 214, so the Propfind lookup is repeated here with
                // the token that was last used.
                if (responseXML.IndexOf("<status>214</status>") >= 0)
                {
                    string fidnode = "";
                    Obsaza.Utility.InfoRelay.PropfindReturn tmpPropfind = inInfoRelayC.API_Propfind(RuningUserID, inUserid, retToken, parentFolderID, Path.GetFileName(file), Obsaza.Utility.InfoRelay.FItemType.File);
                    if (tmpPropfind.status == "0")
                    {
                        fidnode = tmpPropfind.FID;
                    }
                    else
                    {
                        fidnode = "";
                    }
                    return fidnode;
                }

                // LoadXml throws on an empty or malformed reply left over after the retries; the
                // catch logs the reply and returns the still-empty fileid.
                docDirectUpload.LoadXml(responseXML);
                directuploadNodes = docDirectUpload.SelectNodes("directupload");
                if (responseXML.IndexOf("<status>0</status>") >= 0)
                {
                    fileid = directuploadNodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
                }

                return fileid;
                #endregion "Notify User the file modified"
            }
            catch (Exception ex)
            {

                Obsaza.Utility.log.writeLog2("CreateFile create new 0 byte file, upload ok, response =" + responseXML + ", ERR:" + ex.Message);

                return fileid;
            }
        }


        /// <summary>
        /// Whole seconds from unix_start_time to the current UTC time; the integer division drops
        /// any fraction of a second.
        /// </summary>
        private long GetTickToSec_UTCNowTime()
        {
            return (DateTime.UtcNow.Ticks - unix_start_time.Ticks) / TimeSpan.TicksPerSecond;
        }
        private long GetTickToSec_NowTime()
        {
            // Takes local ticks and subtracts the local UTC offset in seconds, which gives about
            // the same count as the UTC version. For example, at UTC+8 the local count is 28800
            // seconds ahead and that amount is taken away.
            return ((DateTime.Now.Ticks - unix_start_time.Ticks) / TimeSpan.TicksPerSecond) - (long)((DateTime.Now - DateTime.UtcNow).TotalSeconds);
        }

        #region "Operate fileitem object"

        /// <summary>
        /// Returns the cached item for a path, or creates a placeholder for a new file under a
        /// cached parent folder. It returns null when the parent never appears in the cache. If
        /// commandCreateEmptyFile is set, it also creates the file on the server and stores the
        /// server id on the item.
        /// </summary>
        private itemStorage AddFileToitemList(string directory, string inUserid, string strToken, bool isFile, bool ParentIsG)
        {
            itemStorage fitem = null;
            try
            {
                fitem = FITEM_OP.OP_Fitem_Get(directory, isFile);
                int retryCount = 0;
                // One lookup above, then up to four more with 20 ms pauses between them, so a slow
                // cache insert from another event can still be found.
                while (fitem == null)
                {
                    retryCount++;
                    fitem = FITEM_OP.OP_Fitem_Get(directory, isFile);
                    if (fitem != null || retryCount > 3)
                    {
                        break;
                    }
                    Task.Delay(20).Wait();
                }

                //create file ,need create to server then updata it's item information or create by myself.
                if (fitem == null)
                {
                    fitem = new itemStorage();
                    if (isFile)
                    {
                        fitem.NameInServer = Path.GetFileName(directory);
                    }
                    string retstatus = "";

                    try
                    {
                        // The new item starts with the id "system.new", the same marker
                        // UploadSize0FileD sends as "fi" for a file with no server id yet.
                        retstatus = "system.new";
                    }
                    catch { }
                    string fileParentDir = Path.GetDirectoryName(directory);
                    itemStorage parentFolderItem = FITEM_OP.OP_Fitem_Get(fileParentDir, false);//for get file parent id
                    retryCount = 0;
                    // The parent lookup is retried longer than the item lookup: up to eleven more
                    // attempts, 20 ms apart.
                    while (parentFolderItem == null)
                    {
                        retryCount++;
                        parentFolderItem = FITEM_OP.OP_Fitem_Get(fileParentDir, false);
                        if (parentFolderItem != null || retryCount > 10)
                        {
                            break;
                        }
                        Task.Delay(20).Wait();
                    }
                    if (parentFolderItem == null)
                    {
                        if (stringDebug > 0)
                        {
                            Obsaza.Utility.log.writeLog2("AddFileToitemList P Directory null", true);
                        }

                        fitem = null;
                    }
                    else
                    {
                        string parentDirAttribute = parentFolderItem.id;
                        fitem.size = 0;
                        fitem.type = "FILE";
                        fitem.id = retstatus;
                        fitem.parentFolderid = parentFolderItem.id;
                        fitem.lastAccessTime = GetTickToSec_NowTime();
                        fitem.lastmodifiedtime = GetTickToSec_NowTime();
                        fitem.createdtime = GetTickToSec_NowTime();

                        long offsetToRealTime = 0;
                        Int64 time = 0;
                        if (fitem.createdtime > 0)
                        {
                            // Turns the seconds count back into a DateTime. For example,
                            // createdtime 1000 gives unix_start_time plus 1000 seconds.
                            // offsetToRealTime is 0 here, so nothing is added.
                            time = ((Int64)fitem.createdtime + offsetToRealTime) * TimeSpan.TicksPerSecond + unix_start_time.Ticks;
                            fitem.FileTimeC = new DateTime(time);
                        }
                        if (fitem.lastmodifiedtime > 0)
                        {
                            time = ((Int64)fitem.lastmodifiedtime + offsetToRealTime) * TimeSpan.TicksPerSecond + unix_start_time.Ticks;
                            fitem.FileTimeM = new DateTime(time);
                        }

                        Obsaza.Utility.log.writeLog2("UploadSize0File p folder userId:" + parentFolderItem.userId);
                        if (!FITEM_OP.OP_Fitem_Contains(directory, isFile))
                        {
                            FITEM_OP.OP_Fitem_Add(directory, fitem, true);
                        }
                        else
                        {
                            // An existing entry is replaced only if it is not open and has no
                            // replica_ID. Otherwise it stays, and the check below adds the new
                            // item only when no entry remains at that path.
                            itemStorage fitemTMp = (itemStorage)itemList[directory];
                            if (fitemTMp != null && !fitemTMp.isFileOpen && string.IsNullOrEmpty(fitemTMp.replica_ID))
                            {
                                FITEM_OP.OP_Fitem_Remove(directory);
                            }
                            if ((itemStorage)itemList[directory] == null)
                            {
                                FITEM_OP.OP_Fitem_Add(directory, fitem, true);
                            }
                        }
                        if (commandCreateEmptyFile)
                        {
                            try
                            {
                                retstatus = "";
                                retryCount = 0;
                                // Tries the zero-byte upload up to four times, 50 ms apart, until
                                // the result is a numeric file id. isFileJustCreate is set after
                                // the loop whatever the result, unless an exception skips it.
                                while (!IsNumeric(retstatus))
                                {
                                    retryCount++;
                                    retstatus = UploadSize0File(strToken, parentDirAttribute, directory, inUserid, "", ParentIsG);
                                    if (IsNumeric(retstatus) || retryCount > 3)
                                    {
                                        break;
                                    }
                                    Task.Delay(50).Wait();
                                }
                                fitem.isFileJustCreate = true;
                            }
                            catch { }
                            if (!IsNumeric(retstatus))
                            {
                                // remove item to ensure safety,fix create temp file with item uncorrect.
                                itemStorage fitemTMp = (itemStorage)itemList[directory];
                                // The same guard as above keeps an open or replicated item in
                                // place when the upload fails.
                                if (fitemTMp != null && !fitemTMp.isFileOpen && string.IsNullOrEmpty(fitemTMp.replica_ID))
                                {
                                    FITEM_OP.OP_Fitem_Remove(directory);
                                }
                            }
                            else
                            {
                                fitem.id = retstatus;// fetch fitem with right status to avoid bug for NtOpen(temp excel doc)
                            }
                        }

                        //write fitem.userId
                        fitem.userId = GetFitemUserID(parentFolderItem.id, parentFolderItem.userId, fitem.id);
                        // LastOpUserName records inUserid, the user who triggered this creation.
                        fitem.LastOpUserName = inUserid;

                        //set OFFLINE temp file lastforderbrowseTime 0 to avoid wrong fileid 
                        parentFolderItem.lastFolderBrowseTime = 0;
                        //clear folderCache to ensure get new file information
                        parentFolderItem.folderBrowseCache = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("AddFileToitemList error: " + ex.Message + "\n" + ex.StackTrace, true);
            }
            return fitem;
        }

        #endregion "Operate fileitem object"

        #region "Operate fileitem object"
        /// <summary>
        /// Tells CBFS that the parent directory of inPath has changed, but only when that parent's
        /// item is cached and has lastFolderBrowseTime 0, which AddFileToitemList sets after adding
        /// a file. The root path itself is skipped.
        /// </summary>
        private void BrowseParentFolderInfo_New(string inPath)
        {
            string pPath = "";
            try
            {
                string checkPath = inPath;

                if (checkPath != @"\")
                {
                    // A trailing backslash is removed first. For example, \A\B\ becomes \A\B,
                    // whose parent is \A, and \A leaves an empty prefix, which is mapped to the
                    // root "\".
                    if (checkPath.EndsWith(@"\"))
                    {
                        checkPath = checkPath.Substring(0, (checkPath.Length - 1));
                    }
                    pPath = checkPath.Substring(0, checkPath.LastIndexOf(@"\"));
                    if (string.IsNullOrEmpty(pPath))
                        pPath = @"\";

                    itemStorage folder = null;
                    folder = FITEM_OP.OP_Fitem_Get(pPath, false);
                    int retryCount = 0;
                    // Five lookups in all, with 20 ms pauses, as in AddFileToitemList.
                    while (folder == null)
                    {
                        retryCount++;
                        folder = FITEM_OP.OP_Fitem_Get(pPath, false);
                        if (folder != null || retryCount > 3)
                        {
                            break;
                        }
                        Task.Delay(20).Wait();
                    }
                    if (folder != null && folder.lastFolderBrowseTime == 0)
                    {
                        mCbFs.NotifyDirectoryChange(pPath, CBFS_NOTIFY_FLAG_MODIFIED, "", true);
                    }
                }
            }
            catch { }
            return;
        }

        #endregion "Operate fileitem object"

        #region "Directory object operation"

        #region "Compare files and browse server files"

        /// <summary>
        /// Walks inPath from segment startIndex and browses each folder on the way whose child is
        /// not in the item cache and whose listing is not fresh, so that the item for inPath (when
        /// it exists) is cached. Listings fill the cache as in CbFsEnumerateDirectory.
        /// </summary>
        private void LoopBrowseParentFolderInfo(string inPath, string inUser, string inToken, int startIndex = 0)
        {
            try
            {
                // For example, \A\B\c gives names A, B and c. The loop checks the folders \, \A
                // and \A\B with the children \A, \A\B and \A\B\c. A root-only path gives the
                // single name "", which the loop condition stops at once.
                string[] names = inPath.Trim('\\').Split('\\');
                string parentPath = @"\";
                // The increment clause appends names[i] to parentPath, so the walk moves down one
                // level even when the body skips a step with continue.
                for (int i = 0; i < names.Length && names[0] != ""; parentPath = (parentPath == @"\" ? "" : parentPath) + @"\" + names[i++])
                {
                    string childPath = (parentPath == @"\" ? "" : parentPath) + @"\" + names[i];
                    itemStorage folder = FITEM_OP.OP_Fitem_Get(parentPath, false);
                    if (i < startIndex || FITEM_OP.OP_Fitem_Type(childPath) != OP_FItem.OP_FitemType.None) continue;
                    // The walk stops at a missing folder item, or at a folder listed within
                    // folderBrowseCacheExpireSeconds; the seconds are scaled by 10,000,000 ticks
                    // per second to compare with the DateTime tick difference.
                    if (folder == null || DateTime.Now.Ticks - folder.lastFolderBrowseTime <= folderBrowseCacheExpireSeconds * 10000000L) return;
                    bool isG = folder.userId != RuningUserID || commandIsGroupaware;
                    // The REST browse is used only when the server supports it and the folder is
                    // not one of the special ids top, co or ps; those always go through the XML
                    // path below.
                    if (IsServerHadRestBrowse && folder.id != "top" && folder.id != "co" && folder.id != "ps")
                    {
                        Obsaza.Utility.InfoRelay.RestBrowsefolder_Return rest = CallRestBrowsefolder(folder.userId, isG, inToken, folder.id, folder.Privilege, folder.Filesizelimit);
                        if (rest.status != "0") return;
                        // The context object is not kept; it is built for its effect on FITEM_OP,
                        // which is passed by ref.
                        new DirectoryEnumerationContext(rest, "*", ref FITEM_OP, parentPath, folder.id, folder.userId, teamFolderID, teamFolderAdmin, folder.Privilege, folder.contributor_contributor, folder.contributor_teamMember, folder.isRootFolderisG);
                        folder.folderBrowseCache_Rest = rest;
                        folder.lastFolderBrowseTime = DateTime.Now.Ticks;
                        continue;
                    }
                    // The top folder's listing is built locally from the command folder list, so
                    // it has no server status to check. Every other folder must return status 0 or
                    // the walk stops.
                    string listing = folder.id == "top" ? GetTopXmlFromFolderIdList(commandFolderID, commandFolderName)
                        : inInfoRelayC.BrowseFolder(folder.userId, inToken, folder.id, folder.Privilege, folder.Filesizelimit, false, isG);
                    if (folder.id != "top" && listing.IndexOf("<status>0</status>") < 0) return;
                    new DirectoryEnumerationContext(listing, "*", ref FITEM_OP, parentPath, folder.id, folder.userId, teamFolderID, teamFolderAdmin, folder.Privilege, folder.isRootFolderisG);
                    folder.folderBrowseCache = listing;
                    folder.lastFolderBrowseTime = DateTime.Now.Ticks;
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("LoopBrowseParentFolderInfo " + inPath + " err:" + ex.Message, true);
            }
        }

        #endregion "Compare files and browse server files"

        #endregion "Directory object operation"

        #region "Get Team Folder ID"

        /// <summary>
        /// Finds the team folder id in this order: the commandTeamFolderID setting, then the cached
        /// teamFolderID field, then a listacls request to the group-aware entry. A found id is kept
        /// in teamFolderID for later calls. Any exception returns "".
        /// </summary>
        private string getTeamFolderID(string userID)
        {
            if (!string.IsNullOrEmpty(commandTeamFolderID))
            {
                return commandTeamFolderID;
            }
            try
            {
                if (!string.IsNullOrEmpty(teamFolderID))
                {
                    return teamFolderID;
                }

                if (etagString == "")
                {
                    etagString = "system.new";
                }

                // 取得群組檔案夾
                string mXML, responseXML;
                XmlDocument xmlDOMresult = new XmlDocument();
                // The token and user id are joined into the request as plain strings, and
                // clientset is fixed to circle.
                mXML = "<listacls>" +
                           "<token>" + tokenReturn.token + "</token>" +
                           "<userid>" + userID + "</userid>" +
                        "<clientset>circle</clientset>" +
                     "</listacls>";

                if (stringDebug > 3) Obsaza.Utility.log.writeLog2("listacls:" + "userid=" + userID);

                responseXML = postData(infoRelayURL + "/groupawareentry/listacls/", mXML, false);

                if (stringDebug > 3) Obsaza.Utility.log.writeLog2("listacls:" + "responseXML=" + responseXML);

                //Modified for listacls bug,when there is no entry in listacls xml,teamfolderID should get last value.
                if (responseXML.IndexOf("<status>0</status>") != -1)
                {
                    xmlDOMresult.LoadXml(responseXML);
                    XmlNodeList xmlLists = xmlDOMresult.SelectNodes("listacls");
                    XmlNodeList xmlEntrys = xmlLists.Item(0).SelectNodes("entry");
                    // Takes the entryid of the first entry in the listacls reply.
                    teamFolderID = xmlEntrys.Item(0).SelectNodes("entryid").Item(0).InnerText;
                }

                // In ticket mode, a reply that CheckStatus2_XML accepts ends the call with "",
                // even if an id was just stored.
                if (commandTicketMode && CheckStatus2_XML(responseXML))
                {
                    return "";
                }

                // Status 2 clears the global token and requests a new one, but the id found so far
                // is still returned. A later call will use the new token.
                if (responseXML.IndexOf("<status>2</status>") != -1)
                {
                    tokenReturn.token = "";
                    tokenReturn = requestToken();
                }

                return teamFolderID;
            }
            catch
            {
                return "";
            }
        }
        #endregion "Get Team Folder ID"

        #region "Request access token"
        /// <summary>
        /// Requests the global token by calling the overload with an empty user name, whereas
        /// GetEventUserToken passes a real user name for a per-user token.
        /// </summary>
        public requestToken_return requestToken()
        {
            return requestToken("");
        }
        #endregion "Request access token"

        #region "Add/Remove UserToken Functions"
        /// <summary>
        /// Asks the service gateway to release Token for UserID. It returns true only when the
        /// reply contains status 0. Other replies, and any exception, are logged and return false.
        /// </summary>
        public bool releaseToken(string UserID, string Token)
        {
            bool ret = false;
            try
            {
                string mXML = "";
                string responseXML = "";

                #region "Compose XML"

                try
                {
                    XmlDocument xmlReleaseToken = new XmlDocument();
                    XmlElement xmlReleaseTokenRoot, newElem;
                    // Building the request with XmlDocument means InnerText escapes any markup
                    // characters in the user id or token. If building fails, mXML stays empty and
                    // that empty body is still posted.
                    xmlReleaseTokenRoot = xmlReleaseToken.CreateElement("releasetoken");
                    xmlReleaseToken.AppendChild(xmlReleaseTokenRoot);

                    newElem = xmlReleaseToken.CreateElement("userid", ""); newElem.InnerText = UserID;
                    xmlReleaseTokenRoot.AppendChild(newElem);
                    newElem = xmlReleaseToken.CreateElement("token", ""); newElem.InnerText = Token;
                    xmlReleaseTokenRoot.AppendChild(newElem);

                    mXML = xmlReleaseToken.OuterXml;

                    newElem = null;
                    xmlReleaseTokenRoot = null;
                }
                catch { }
                if (stringDebug > 3) Obsaza.Utility.log.writeLog2("releasetoken XML composing ok");

                #endregion "Compose XML"

                responseXML = postData(serviceGatewayURL + "/member/releasetoken/", mXML, false);
                if (stringDebug > 3) Obsaza.Utility.log.writeLog2("releasetoken post HTTP ok " + responseXML);

                if (responseXML.IndexOf("<status>0</status>") >= 0)
                {
                    if (stringDebug > 0) Obsaza.Utility.log.writeLog2("releasetoken status 0", true);
                    ret = true;
                }
                else
                {
                    #region "Error Catch"

                    // The error reply is parsed only to log its status value. A reply that is not
                    // XML, or has no releasetoken root, throws and is logged by the outer catch.
                    XmlDocument xmlDocResult = new XmlDocument();
                    xmlDocResult.LoadXml(responseXML);
                    XmlNodeList xmlNodesResult = xmlDocResult.SelectNodes("releasetoken");

                    string retXMLstatus = "";
                    if (xmlNodesResult.Item(0).SelectNodes("status").Count > 0)
                        retXMLstatus = xmlNodesResult.Item(0).SelectNodes("status").Item(0).InnerText;

                    if (stringDebug > 0) Obsaza.Utility.log.writeLog2("releasetoken error status " + retXMLstatus, true);

                    #endregion "Error Catch"
                }
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("releaseToken error :" + ex.Message, true);
            }
            return ret;
        }

        #endregion "Add/Remove UserToken Functions"


    }
}
