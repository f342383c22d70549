/*
 * Reports the state of the file-system driver, follows registry changes to the relay and gateway
 * URLs, and resolves which user and token each file operation runs under. Token helpers keep
 * shared fields such as tokenReturn, the EventUserToken cache and teamFolderID current. The upload
 * and item-list helpers use those tokens to register new empty files with the web relay and record
 * them in itemList through FITEM_OP. URL fields changed by StatsChanged are read by later uploads,
 * ACL queries and token releases, but not by an SAPI_Data instance that is already built.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using CallbackFS;
using Obsaza.Utility;
using Obsaza.Utility.ConnectionModule;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Alleren.Utility;
using Utility = Obsaza.Utility;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Queries the CallbackFS module for install status and version, then writes one log line
        /// with the version and the service state.
        /// </summary>
        private void UpdateDriverStatus()
        {
            bool isInstalled = false;
            int versionHigh = 0;
            int versionLow = 0;
            SERVICE_STATUS status = default(SERVICE_STATUS);
            CallbackFileSystem.GetModuleStatus(mGuid, 2u, ref isInstalled, ref versionHigh, ref versionLow, ref status);
            if (isInstalled)
            {
                string stateText;
                // The codes are the standard Windows service states (1 stopped up to 7 paused);
                // any other value is logged as undefined.
                switch (status.currentState)
                {
                    case 5:
                        stateText = "continue is pending";
                        break;
                    case 6:
                        stateText = "pause is pending";
                        break;
                    case 7:
                        stateText = "is paused";
                        break;
                    case 4:
                        stateText = "is running";
                        break;
                    case 2:
                        stateText = "is starting";
                        break;
                    case 3:
                        stateText = "is stopping";
                        break;
                    case 1:
                        stateText = "is stopped";
                        break;
                    default:
                        stateText = "in undefined state";
                        break;
                }
                // Each version int packs two 16-bit parts, high word first; for example
                // versionHigh 0x00050002 prints as "5.2".
                Utility.log.writeLog2(string.Format("Driver (ver {0}.{1}.{2}.{3}) installed, service {4}", versionHigh >> 16, versionHigh & 0xFFFF, versionLow >> 16, versionLow & 0xFFFF, stateText), detail: false);
            }
            else
            {
                Utility.log.writeLog2("Driver not installed", detail: false);
            }
        }

        /// <summary>
        /// Does nothing when no product name was passed in; otherwise it creates the per-product
        /// key first, so the monitor has an existing key to watch, then starts watching it.
        /// </summary>
        private void SettingFromRegWatcher()
        {
            if (!string.IsNullOrEmpty(commandRegPDNAME))
            {
                RegistryKey settingKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\" + commandRegPDNAME + "\\");
                monitor_StatsChange = new RegistryMonitor(RegistryHive.CurrentUser, "Software\\OBSAZA\\OmniStore\\" + commandRegPDNAME + "\\");
                monitor_StatsChange.RegChanged += new EventHandler(StatsChanged);
                monitor_StatsChange.Start();
            }
        }

        /// <summary>
        /// Runs on each registry change. It reloads the decrypted token and the relay and gateway
        /// URLs, keeping the current value when a value is missing or empty.
        /// </summary>
        private void StatsChanged(object sender, EventArgs e)
        {
            try
            {
                RegistryKey settingKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\" + commandRegPDNAME + "\\");
                // The decryptor is re-initialised with PCID before each decrypt, so the token is
                // decoded with this machine's key.
                SimpleEncrypt.SimpleEncrypt_init(PCID);
                tokenReturn.token = SimpleEncrypt.StringDecrypt(RegKeyToken, false);
                tokenReturn.token_en = RegKeyToken;
                // Short value names IR, WR and SG hold the info relay, web relay and service
                // gateway URLs; the defaults are the current command values, so a missing value
                // changes nothing.
                string regInfoRelayURL = (string)settingKey.GetValue("IR", commandInfoRelayURL);
                string regWebRelayURL = (string)settingKey.GetValue("WR", commandWebRelayURL);
                string regServiceGatewayURL = (string)settingKey.GetValue("SG", commandServiceGatewayURL);
                if (!string.IsNullOrEmpty(regInfoRelayURL))
                {
                    infoRelayURL = regInfoRelayURL;
                    commandInfoRelayURL = infoRelayURL;
                    // The InfoRelay client keeps its own URL copy, so it must be updated here as
                    // well as the form fields.
                    inInfoRelayC.infoRelayURL = infoRelayURL;
                }
                if (!string.IsNullOrEmpty(regWebRelayURL))
                {
                    webRelayURL = regWebRelayURL;
                    commandWebRelayURL = webRelayURL;
                }
                if (!string.IsNullOrEmpty(regServiceGatewayURL))
                {
                    serviceGatewayURL = regServiceGatewayURL;
                    commandServiceGatewayURL = serviceGatewayURL;
                }
            }
            catch (Exception ex)
            {
                Utility.log.writeLog2("Reg StatsChanged error:" + ex.Message, detail: true);
            }
            // These log lines run even after an exception, so the log always shows the URLs
            // actually in effect.
            Utility.log.writeLog2("Reg StatsChanged infoRelayURL:" + infoRelayURL, detail: false);
            Utility.log.writeLog2("Reg StatsChanged webRelayURL:" + webRelayURL, detail: false);
            Utility.log.writeLog2("Reg StatsChanged serviceGatewayURL:" + serviceGatewayURL, detail: false);
        }

        /// <summary>
        /// Decodes a Base64 Triple-DES (ECB) setting. It tries the first key and falls back to the
        /// second when that fails or yields an empty string, and returns "" if both fail.
        /// </summary>
        private string DecodeEnSetting(string inString)
        {
            string decoded = "";
            try
            {
                byte[] key = Encoding.UTF8.GetBytes("PLACEHOLDER_DES3_KEY_24C_EXTRA01".Substring(0, 24));
                byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                // Zero padding left by decryption is stripped, so padded plaintext compares equal
                // to the original string.
                decoded = Encoding.UTF8.GetString(Des3.Des3DecodeECB(key, iv, Convert.FromBase64String(inString))).Replace("\0", string.Empty);
            }
            catch
            {
                decoded = "";
            }
            if (string.IsNullOrEmpty(decoded))
            {
                try
                {
                    byte[] key = Encoding.ASCII.GetBytes("PLACEHOLDER_DES3_KEY_24C");
                    byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                    decoded = Encoding.UTF8.GetString(Des3.Des3DecodeECB(key, iv, Convert.FromBase64String(inString))).Replace("\0", string.Empty);
                }
                catch
                {
                    decoded = "";
                }
            }
            return decoded;
        }

        /// <summary>
        /// Returns true unconditionally, whatever the caller's rights.
        /// </summary>
        public bool IsUserAdministrator()
        {
            return true;
        }

        /// <summary>
        /// Case-insensitive suffix match on the full path: "C:\Windows\EXPLORER.EXE" matches, while
        /// a bare "explorer.exe" with no backslash does not.
        /// </summary>
        private bool isExplorerTypeOP(string OP_ProcessName)
        {
            if (OP_ProcessName.ToLower(CultureInfo.InvariantCulture).EndsWith("\\explorer.exe"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the SAPI data object once. The URLs are copied at that moment, so later registry
        /// URL changes do not reach an instance that already exists.
        /// </summary>
        private void Init_SAPIData()
        {
            if (inSAPIData == null)
            {
                inSAPIData = new SAPI_Data();
                SAPI_Data.Server_Url webURLForInitial = new SAPI_Data.Server_Url
                {
                    ServicePortal = servicePortalURL,
                    ServiceGateway = serviceGatewayURL,
                    InfoRelay = infoRelayURL,
                    WebRelay = webRelayURL
                };
                inSAPIData.init_SAPIDATA("RemoteDrive", versionString, sequenceID, stringProgKey, RuningUserID, webURLForInitial, commandIsGroupaware, commandUserEarnToken, commandLocalCacheMaxSize, commandReadMaxRetry, SystemManufacturer, SystemModel);
            }
        }

        /// <summary>
        /// Picks the user ID and token for an operation on an item. It starts from the running user
        /// and the shared token, and may switch to the calling Windows user. isG is set for
        /// group-aware mode or when the item belongs to another user.
        /// </summary>
        private Return_GetOPUidToken Event_GetOPToken(itemStorage tempItem)
        {
            Return_GetOPUidToken rOPUT = default(Return_GetOPUidToken);
            rOPUT.UID = RuningUserID;
            rOPUT.TOKEN = tokenReturn.token;
            rOPUT.isG = false;
            string lastUserID = "";
            string tID = RuningUserID;
            try
            {
                // LastOpUserName is read once and then cleared, so a stale name is not reused on
                // the next operation.
                if (!string.IsNullOrEmpty(tempItem.LastOpUserName))
                {
                    lastUserID = tempItem.LastOpUserName;
                    tempItem.LastOpUserName = "";
                }
            }
            catch
            {
            }
            // Only in earn-token mode is the originating Windows user looked up, for example
            // "CORP\alice" becomes "alice".
            if (commandUserEarnToken)
            {
                string userName = "";
                string newUserToken = "";
                try
                {
                    using WindowsIdentity wi = new WindowsIdentity(mCbFs.GetOriginatorToken());
                    userName = wi.Name;
                }
                catch
                {
                }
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
                if (!string.IsNullOrEmpty(userName))
                {
                    tID = userName;
                    // A separate token is fetched only when the caller differs from the configured
                    // user. If no token comes back, the running user's UID and token are kept.
                    if (userName.ToLower(CultureInfo.InvariantCulture) != commandUserID.ToLower(CultureInfo.InvariantCulture))
                    {
                        newUserToken = GetEventUserToken("CreateFile", userName);
                    }
                }
                if (!string.IsNullOrEmpty(newUserToken))
                {
                    rOPUT.UID = userName;
                    rOPUT.TOKEN = newUserToken;
                }
            }
            if (commandIsGroupaware)
                rOPUT.isG = true;
            try
            {
                // Comparing the resolved UID with the item owner, case-insensitively, marks items
                // owned by someone else as group items.
                if (!string.IsNullOrEmpty(tempItem.userId) && rOPUT.UID.ToLower(CultureInfo.InvariantCulture) != tempItem.userId.ToLower(CultureInfo.InvariantCulture))
                {
                    rOPUT.isG = true;
                }
            }
            catch
            {
            }
            return rOPUT;
        }

        /// <summary>
        /// Resolves an item's owner. The team folder itself, or any direct child of it, maps to
        /// teamFolderAdmin. Otherwise the parent's owner is used, falling back to the running user
        /// when that is empty. Example: PID "" and PUid "" gives RuningUserID.
        /// </summary>
        public string GetFitemUserID(string PID, string PUid, string FID)
        {
            if (stringDebug >= 3)
                Utility.log.writeLog2("GetFitemUserID   PID:" + PID + "   PUid:" + PUid + "   FID:" + FID + "   teamFolderID:" + teamFolderID + "   teamFolderAdmin:" + teamFolderAdmin, detail: false);
            // The emptiness check stops an empty teamFolderID from matching an empty FID.
            if (FID == teamFolderID && !string.IsNullOrEmpty(teamFolderID))
            {
                return teamFolderAdmin;
            }
            if (string.IsNullOrEmpty(PID))
            {
                if (string.IsNullOrEmpty(PUid))
                {
                    return RuningUserID;
                }
                return PUid;
            }
            if (PID == teamFolderID)
            {
                return teamFolderAdmin;
            }
            if (string.IsNullOrEmpty(PUid))
            {
                return RuningUserID;
            }
            return PUid;
        }

        /// <summary>
        /// Caches the product name after the first successful read; on failure the field stays as
        /// it was and the next call tries again.
        /// </summary>
        public string GetWindowsVersionName()
        {
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    nowSystemWinVersionName = (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", writable: false).GetValue("ProductName", Environment.OSVersion.Version.Major);
                }
                catch
                {
                }
            }
            return nowSystemWinVersionName;
        }

        /// <summary>
        /// Formats the first enumerated adapter's 12 hex digits as colon pairs, for example
        /// "001122AABBCC" becomes "00:11:22:AA:BB:CC". Any exception, such as a shorter address,
        /// returns the all-zero string.
        /// </summary>
        public string GetMACAddress()
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                string sMacAddress = string.Empty;
                foreach (NetworkInterface adapter in nics)
                {
                    if (sMacAddress == string.Empty)
                    {
                        _ = adapter.GetIPProperties();
                        sMacAddress = adapter.GetPhysicalAddress().ToString();
                        sMacAddress = sMacAddress.Substring(0, 2) + ":" + sMacAddress.Substring(2, 2) + ":" + sMacAddress.Substring(4, 2) + ":" + sMacAddress.Substring(6, 2) + ":" + sMacAddress.Substring(8, 2) + ":" + sMacAddress.Substring(10, 2);
                    }
                }
                return sMacAddress;
            }
            catch
            {
                return "00:00:00:00:00:00";
            }
        }

        /// <summary>
        /// Prefers the user name stored in the file's user context and falls back to the originator
        /// token's Windows identity; both results are logged.
        /// </summary>
        private string GetEventUserName(string FunctionName, IntPtr FileInfo_UserContext)
        {
            string userName = "";
            try
            {
                using WindowsIdentity wi = new WindowsIdentity(mCbFs.GetOriginatorToken());
                userName = wi.Name;
            }
            catch
            {
            }
            Utility.log.writeLog2(FunctionName + "  user WindowsIdentity name: " + userName, detail: false);
            try
            {
                // FileInfo_UserContext must be a GCHandle pointer to a FileStreamContext; any
                // other value throws and is ignored.
                using (FileStreamContext inUserContext = (FileStreamContext)GCHandle.FromIntPtr(FileInfo_UserContext).Target)
                {
                    Utility.log.writeLog2(FunctionName + " user FileInfo.UserContext.UserName: " + inUserContext.UserName, detail: false);
                    if (!string.IsNullOrEmpty(inUserContext.UserName))
                        userName = inUserContext.UserName;
                }
            }
            catch
            {
            }
            return userName;
        }

        /// <summary>
        /// Returns a token for the given user. For the configured user it requests a new one only
        /// when needed. Other users are served from the EventUserToken cache or by repeated
        /// requests, and only in earn-token mode.
        /// </summary>
        private string GetEventUserToken(string FunctionName, string username)
        {
            requestToken_return odnReturn = default(requestToken_return);
            if (username == commandUserID)
            {
                // Because && binds tighter than ||, a request happens when the cached token is
                // empty, or when both infoRelayURL and commandRequestTokenReturn are empty;
                // otherwise an empty token is returned.
                if (string.IsNullOrEmpty(tokenReturn.token) || string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(commandRequestTokenReturn))
                {
                    // The new token also replaces the shared tokenReturn.
                    odnReturn = (tokenReturn = requestToken());
                }
                return odnReturn.token;
            }
            if (!commandUserEarnToken)
            {
                return odnReturn.token;
            }
            try
            {
                if (EventUserToken.Contains(username))
                {
                    try
                    {
                        odnReturn.token = (string)EventUserToken[username];
                    }
                    catch
                    {
                        odnReturn.token = "";
                    }
                }
                if (string.IsNullOrEmpty(odnReturn.token))
                {
                    // One first request plus up to three retries, so at most four requests per
                    // user.
                    odnReturn = requestToken(username);
                    for (int i = 0; (string.IsNullOrEmpty(odnReturn.token)) && (i < 3); i++)
                    {
                        odnReturn = requestToken(username);
                    }
                    if (!string.IsNullOrEmpty(odnReturn.token))
                    {
                        if (EventUserToken.Contains(username))
                            EventUserToken.Remove(username);
                        EventUserToken.Add(odnReturn.token, username);
                    }
                    else
                    {
                        Utility.log.writeLog2("Get UserToken from EarnToken fail:" + username, detail: false);
                    }
                }
            }
            catch
            {
            }
            return odnReturn.token;
        }

        /// <summary>
        /// Gives a 40-character uppercase hex SHA-1 of the user, the lower-cased path and the file
        /// ID, so the same file maps to the same name whatever the path's case; returns "" on
        /// failure.
        /// </summary>
        private string GetHashFileName(string RunUser, string filePath, string FileTime, string Fileid, string FileSize)
        {
            string hsah = "";
            try
            {
                HashAlgorithm hashAlg = new SHA1CryptoServiceProvider();
                hsah = BitConverter.ToString(hashAlg.ComputeHash(Encoding.UTF8.GetBytes(RunUser + filePath.ToLower(CultureInfo.InvariantCulture) + Fileid))).Replace("-", "");
                hashAlg = null;
            }
            catch
            {
            }
            return hsah;
        }

        /// <summary>
        /// Parses with invariant culture and NumberStyles.Any: "12345" is numeric, "system.new" is
        /// not, and null becomes "" and fails.
        /// </summary>
        private static bool IsNumeric(object Expression)
        {
            return double.TryParse(Convert.ToString(Expression), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out _);
        }

        private string UploadSize0File(string userToken, string parentFolderID, string file, string inUserid, itemStorage tempItem, string inFileID, bool ParentIsG)
        {
            return UploadSize0FileD(userToken, parentFolderID, file, inUserid, inFileID, ParentIsG);
        }

        /// <summary>
        /// Creates a zero-byte file on the web relay and returns its server file ID, or "" on
        /// failure. When the relay reports status 214 or returns nothing, it looks up the ID of the
        /// file that already exists.
        /// </summary>
        private string UploadSize0FileD(string userToken, string parentFolderID, string file, string inUserid, string inFileID, bool ParentIsG)
        {
            string fileID = "";
            string result = "";
            try
            {
                XmlDocument xmldom = new XmlDocument();
                CookieContainer HTTPOKCookies = new CookieContainer();
                NameValueCollection formParam = new NameValueCollection();
                string postUploadURL = webRelayURL + "/webrelay/directupload/";
                formParam["pa"] = parentFolderID;
                string directory = Path.GetDirectoryName(file);
                // Only the last folder name is sent, for example "C:\a\b\x.txt" sends "b".
                directory = directory.Substring(directory.LastIndexOf('\\') + 1);
                formParam["d"] = HttpUtility.UrlEncode(SimpleBase64.Encode(directory));
                formParam["u"] = "";
                // Each upload carries a new random GUID as its "pr" value.
                formParam["pr"] = HttpUtility.UrlEncode(SimpleBase64.Encode(Guid.NewGuid().ToString()));
                if (string.IsNullOrEmpty(inFileID))
                {
                    // "system.new" asks the relay to create a new file rather than overwrite a
                    // known ID.
                    formParam["fi"] = "system.new";
                }
                else
                {
                    formParam["fi"] = inFileID;
                }
                bool useIgw = false;
                // The gateway path ("igw") is used for group items, another user, group-aware
                // mode, an earned token, or folder IDs s5 and s6. That path carries the caller's
                // token and an authorization string; otherwise the shared token is used.
                if (ParentIsG || inUserid != RuningUserID || commandIsGroupaware || (commandUserEarnToken && userToken.Length > 0) || commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s5" || commandFolderID.ToLower(CultureInfo.InvariantCulture) == "s6")
                {
                    useIgw = true;
                }
                string postUserToken = "";
                if (useIgw)
                {
                    postUserToken = userToken;
                    string authorizeString = makeAuthorizeString();
                    postUploadURL = postUploadURL + userToken + "/?igw=1" + "&dis=" + sequenceID + "&atrz=" + HttpUtility.UrlEncode(SimpleBase64.Encode(authorizeString));
                }
                else
                {
                    postUserToken = tokenReturn.token;
                    postUploadURL = postUploadURL + tokenReturn.token + "/?" + "&dis=" + sequenceID;
                }
                // The local name "0.txt" is passed to UploadFileEx; the server file name comes
                // from the last part of the path.
                string f = "0.txt";
                result = UploadFileEx(f, postUploadURL, "", Path.GetFileName(file), "", formParam, HTTPOKCookies, true);
                if (string.IsNullOrEmpty(result) || result.IndexOf("<status>214</status>") >= 0)
                {
                    Utility.log.writeLog2("UploadSize0FileD UploadFileEx status:214", detail: false);
                    string fid = "";
                    // Status 214 is resolved by a PROPFIND for the name under the parent. A
                    // non-zero status returns "".
                    InfoRelay.PropfindReturn retOP = inInfoRelayC.API_Propfind(RuningUserID, inUserid, postUserToken, parentFolderID, Path.GetFileName(file), InfoRelay.FItemType.File);
                    if (retOP.status == "0")
                    {
                        fid = retOP.FID;
                    }
                    else
                    {
                        fid = "";
                    }
                    return fid;
                }
                // Up to two more attempts, one second apart, each with a freshly requested shared
                // token. The URL is rebuilt only on the non-gateway path, because the gateway URL
                // embeds the caller's token.
                for (int errorCount = 0; (string.IsNullOrEmpty(result) || result.IndexOf("<status>0</status>") < 0) && errorCount < 2; errorCount++)
                {
                    Thread.Sleep(1000);
                    tokenReturn = requestToken();
                    if (!useIgw)
                        postUploadURL = webRelayURL + "/webrelay/directupload/" + tokenReturn.token + "/?" + "&dis=" + sequenceID;
                    result = UploadFileEx(f, postUploadURL, "", Path.GetFileName(file), "", formParam, HTTPOKCookies, true);
                }
                xmldom.LoadXml(result);
                XmlNodeList nodes = xmldom.SelectNodes("directupload");
                // Any parse failure, including a non-success response after the retries, falls to
                // the catch and returns "".
                fileID = nodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
                return fileID;
            }
            catch
            {
                Utility.log.writeLog2("CreateFile create new 0 byte file, upload ok, response =" + result, detail: false);
                return fileID;
            }
        }

        /// <summary>
        /// Returns the cached item for the path if one exists. Otherwise it builds a placeholder
        /// under a cached parent folder, optionally creates it on the server, and records it in
        /// itemList. It returns null when the parent is not cached or an error occurs.
        /// </summary>
        private itemStorage AddFileToitemList(string directory, string inUserid, string strToken, bool isFIle, bool ParentIsG)
        {
            itemStorage emptyItem = null;
            try
            {
                emptyItem = FITEM_OP.OP_Fitem_Get(directory, isFile: isFIle);
                if (emptyItem == null)
                {
                    emptyItem = new itemStorage();
                    if (isFIle)
                    {
                        emptyItem.NameInServer = Path.GetFileName(directory);
                    }
                    string parentFolderID = "system.new";
                    string cacheFilePDir = Path.GetDirectoryName(directory);
                    var cacheFilePHost = FITEM_OP.OP_Fitem_Get(cacheFilePDir, isFile: false);
                    // Without a cached parent there is no folder ID to upload under, so nothing is
                    // added.
                    if (cacheFilePHost == null)
                    {
                        if (stringDebug > 0)
                            Utility.log.writeLog2("AddFileToitemList P Directory null", detail: true);
                        emptyItem = null;
                        return emptyItem;
                    }
                    string tmpPFID = cacheFilePHost.id;
                    emptyItem.size = 0L;
                    emptyItem.type = "FILE";
                    emptyItem.id = parentFolderID;
                    emptyItem.parentFolderid = cacheFilePHost.id;
                    Utility.log.writeLog2("UploadSize0File p folder userId:" + cacheFilePHost.userId, detail: false);
                    // An existing entry is replaced only when it is not open and has no replica
                    // ID; an open or replicated entry is left as it is.
                    if (!itemList.Contains(directory))
                    {
                        FITEM_OP.OP_Fitem_Add(directory, emptyItem, post: true);
                    }
                    else
                    {
                        itemStorage dtemp = (itemStorage)itemList[directory];
                        if (dtemp != null && !dtemp.isFileOpen && string.IsNullOrEmpty(dtemp.replica_ID))
                        {
                            FITEM_OP.OP_Fitem_Remove(directory);
                        }
                        if ((itemStorage)itemList[directory] == null)
                        {
                            FITEM_OP.OP_Fitem_Add(directory, emptyItem, post: true);
                        }
                    }
                    if (commandCreateEmptyFile)
                    {
                        try
                        {
                            parentFolderID = UploadSize0File(strToken, tmpPFID, directory, inUserid, emptyItem, "", ParentIsG);
                            emptyItem.isFileJustCreate = true;
                        }
                        catch
                        {
                        }
                        // Server file IDs are numeric, so a non-numeric result (for example "" or
                        // "system.new") means the create failed. The placeholder is then removed
                        // under the same open and replica rules.
                        if (!IsNumeric(parentFolderID))
                        {
                            itemStorage dtemp2 = (itemStorage)itemList[directory];
                            if (dtemp2 != null && !dtemp2.isFileOpen && string.IsNullOrEmpty(dtemp2.replica_ID))
                            {
                                FITEM_OP.OP_Fitem_Remove(directory);
                            }
                        }
                        else
                        {
                            emptyItem.id = parentFolderID;
                        }
                    }
                    emptyItem.userId = GetFitemUserID(cacheFilePHost.id, cacheFilePHost.userId, emptyItem.id);
                    emptyItem.LastOpUserName = inUserid;
                    // Clearing the parent's browse time and cache forces the next folder listing
                    // to fetch fresh data that includes the new file.
                    cacheFilePHost.lastFolderBrowseTime = 0L;
                    cacheFilePHost.folderBrowseCache = "";
                }
            }
            catch (Exception ex)
            {
                Utility.log.writeLog2("AddFileToitemList error: " + ex.Message + "\n" + ex.StackTrace, detail: true);
            }
            return emptyItem;
        }

        private void LoopBrowseParentFolderInfo(string inPath, string inUser, string inToken, int startIndex)
        {
        }

        /// <summary>
        /// Returns the team folder ID from the command setting, the cached field, or a listacls
        /// query, in that order; the first ACL entry's ID is cached.
        /// </summary>
        private string getTeamFolderID(string userID)
        {
            if (!string.IsNullOrEmpty(commandTeamFolderID))
                return commandTeamFolderID;
            try
            {
                if (!string.IsNullOrEmpty(teamFolderID))
                {
                    return teamFolderID;
                }
                // An empty etag is set to "system.new" as a side effect of this call.
                if (etagString == "")
                    etagString = "system.new";
                XmlDocument xmlD = new XmlDocument();
                string mXML = "<listacls><token>" + tokenReturn.token + "</token><userid>" + userID + "</userid><clientset>circle</clientset></listacls>";
                if (stringDebug > 3)
                    Utility.log.writeLog2("listacls: userid=" + userID, detail: false);
                string responseXML = postData(infoRelayURL + "/groupawareentry/listacls/", mXML);
                if (stringDebug > 3)
                    Utility.log.writeLog2("listacls: responseXML=" + responseXML, detail: false);
                if (responseXML.IndexOf("<status>0</status>") != -1)
                {
                    xmlD.LoadXml(responseXML);
                    XmlNodeList nodes = xmlD.SelectNodes("listacls");
                    XmlNodeList aclNodes = nodes.Item(0).SelectNodes("entry");
                    teamFolderID = aclNodes.Item(0).SelectNodes("entryid").Item(0).InnerText;
                }
                // In ticket mode a status-2 response found by CheckStatus2_XML returns "" instead
                // of the cached ID.
                if (commandTicketMode && CheckStatus2_XML(responseXML))
                    return "";
                // Status 2 clears the shared token and requests a new one, but the ID returned is
                // still whatever was cached.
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

        /// <summary>
        /// Requests a token for the default user by passing an empty user name.
        /// </summary>
        public requestToken_return requestToken()
        {
            var odnReturn = requestToken("");
            return odnReturn;
        }

        /// <summary>
        /// Posts a releasetoken request with the user ID and token to the service gateway; returns
        /// true only when the response contains status 0.
        /// </summary>
        public bool releaseToken(string UserID, string Token)
        {
            bool returnBool = false;
            try
            {
                XmlDocument xmlD2;
                XmlElement xeRoot;
                XmlElement xeElement2;
                string sendXML = "";
                string receiveXML = "";
                try
                {
                    xmlD2 = new XmlDocument();
                    xeRoot = xmlD2.CreateElement("releasetoken");
                    xmlD2.AppendChild(xeRoot);
                    xeElement2 = xmlD2.CreateElement("userid");
                    xeElement2.InnerText = UserID;
                    xeRoot.AppendChild(xeElement2);
                    xeElement2 = xmlD2.CreateElement("token");
                    xeElement2.InnerText = Token;
                    xeRoot.AppendChild(xeElement2);
                    // If composing fails, sendXML stays empty and the empty body is still posted.
                    sendXML = xmlD2.OuterXml;
                    xeElement2 = null;
                    xeRoot = null;
                    xmlD2 = null;
                }
                catch
                {
                }
                if (stringDebug > 3)
                    Utility.log.writeLog2("releasetoken XML composing ok", detail: false);
                receiveXML = postData(serviceGatewayURL + "/member/releasetoken/", sendXML);
                if (stringDebug > 3)
                    Utility.log.writeLog2("releasetoken post HTTP ok " + receiveXML, detail: false);
                if (receiveXML.IndexOf("<status>0</status>") >= 0)
                {
                    if (stringDebug > 0)
                        Utility.log.writeLog2("releasetoken status 0", detail: true);
                    returnBool = true;
                }
                else
                {
                    // On failure the status element is parsed only for logging; a response without
                    // it throws and is logged by the outer catch.
                    XmlDocument Xdom2 = new XmlDocument();
                    Xdom2.LoadXml(receiveXML);
                    XmlNodeList nodes3 = Xdom2.SelectNodes("releasetoken");
                    string ReturnStatus2 = nodes3.Item(0).SelectNodes("status").Item(0).InnerText;
                    if (stringDebug > 0)
                        Utility.log.writeLog2("releasetoken error status " + ReturnStatus2, detail: true);
                    Xdom2 = null;
                }
            }
            catch (Exception ex)
            {
                Utility.log.writeLog2("releaseToken error :" + ex.Message, detail: true);
            }
            return returnBool;
        }
    }
}
