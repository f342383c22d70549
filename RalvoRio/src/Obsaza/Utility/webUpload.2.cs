/*
 * Uploads files to a web relay and downloads files from it over HTTP, taking proxy and throttle
 * settings from the current user's registry. uploadAFile runs the whole exchange in one call: it
 * hashes the file with SHA-512, calls initbinaryupload to get a transaction id, a resume offset or
 * a dedup file id, posts the remaining bytes through UploadBinaryFile to resumebinaryupload, and
 * closes with finishbinaryupload. uploadAFile_init and uploadAFile_finish split the first and last
 * steps so the caller can post bytes in between with UploadBinaryFileData; the two calls pass the
 * transaction id, latest checksum and run id through private fields. Transaction ids are stored in
 * the registry, keyed by file path plus hash or run id, so an interrupted upload can resume. Most
 * requests carry a cookie built from the last-action fields, which postData, UploadBinaryFile and
 * downloadFileFromWeb update after each transfer, and progress is published as a registry
 * Percentage value.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Xml;
using System.Collections.Specialized;
using Microsoft.Win32;
using System.Globalization;

namespace Obsaza.Utility
{
    /// <summary>
    /// Callers configure an instance by setting its public fields (token, relay URLs, paths, ids,
    /// flags) and then call an upload or download method. Results come back through
    /// returnResponseXML or through return values. One instance keeps per-transfer state in its
    /// fields, such as the ftp* transaction fields and the last-action statistics, so the calls
    /// that use that state must run in order on the same instance.
    /// </summary>
    class webUpload
    {
        /// <summary>
        /// Supplies versionString, SystemManufacturer, SystemModel and sequenceID for the cookie
        /// and x-asc-* headers on each request. It is assigned only in the constructor, so a null
        /// argument makes every header-building method throw when it builds its headers.
        /// </summary>
        RalvoRio.SAPI_Data SAPIDATA = null;

        /// <summary>
        /// command4901RetryMax is the number of extra attempts each retry loop allows, and
        /// command4901RetryInt is the number of seconds slept before each retry. With the defaults
        /// 5 and 3, one init or resume loop sends at most 5 extra requests and sleeps at most 15 s.
        /// </summary>
        public int    command4901RetryMax  = 5;
        public int    command4901RetryInt  = 3;
        /// <summary>
        /// Holds status codes that end a retry loop at once, each wrapped in angle brackets: the
        /// loops test IndexOf("&lt;" + status + "&gt;"). With "&lt;214&gt;", for example, a 214
        /// reply stops the loop so the 214 branch can handle it. When this is empty, only status 0
        /// or running out of retries ends a loop.
        /// </summary>
        public string command4901RetryNot       = "";

        public string downloadPath      = "";
        public string downloadFileID    = "";

        /// <summary>
        /// Holds the last server XML or marker string produced by an upload method. On the dedup
        /// path it holds a synthesized finishbinaryupload document, and after a failed resume it
        /// holds "&lt;status&gt;999&lt;/status&gt;". When the outer catch of an upload method runs,
        /// the field keeps whatever it held before.
        /// </summary>
        public string returnResponseXML   = "";
        public string fileName            = "";
        public string parentFolderID      = "";
        public string tokenString         = "";
        public int progressValue          = 0;
        public string webRelayURL         = "";
        public string infoRelayURL        = "";
        public string attributeString     = "";
        /// <summary>
        /// The values "" and "system.new" both mean the file has no server id yet. Any other value
        /// is sent as &amp;fi=, makes the code read latestchecksum from the init reply, and adds
        /// &amp;lsg= at finish. A 214 reply to init replaces this field with the id found through
        /// getCurrentFileID.
        /// </summary>
        public string fileID              = "";
        /// <summary>
        /// filePath is the file that is hashed, measured and streamed. originalFilePath is the one
        /// used for transaction registry keys, log lines, the backup and sync-folder check, and the
        /// existence checks that stop a transfer partway through.
        /// </summary>
        public string filePath            = "";
        public string originalFilePath    = "";
        public string userID              = "";
        public bool isgroupaware          = false;
        public string base64FileName      = "";
        public bool isBackup              = false;
        /// <summary>
        /// lastActionTime, lastActionDelta, lastActionLength and lastActionCommand describe the
        /// previous transfer: seconds since unix_start_time, elapsed milliseconds, byte or
        /// character count, and URL. They go out as the a, t, d and l cookie fields on the next
        /// request, and downloadFileFromWeb includes them only when the previous command was a
        /// directdownload.
        /// </summary>
        public long lastActionTime        = 0;
        public long lastActionDelta       = 0;
        public long lastActionLength      = 0;
        public string lastActionCommand   = "";
        /// <summary>
        /// updateIndexingStatus tests originalFilePath against this prefix without regard to case.
        /// An empty value matches every path, because StartsWith("") is true.
        /// </summary>
        public string mainSyncFolderPath  = "";
        public bool isFileDedup           = false;
        public string[] specialFolderLastChangeSeq = new string[100];
        public string[] specialFolderIDList = new string[100];
        public string[] specialFolderDisplayList = new string[100];
        public string[] specialFolderLocalPathList = new string[100];
        public int specialFolderListCount = 0;
        /// <summary>
        /// This DateTime has Kind Unspecified and is subtracted from DateTime.Now, so
        /// lastActionTime counts seconds from 1970-01-01 in local time, not UTC. For example, a
        /// local time of 1970-01-01 00:01:00 gives 60.
        /// </summary>
        private DateTime unix_start_time = new DateTime(1970, 1, 1);
        public bool isLostFile = false;
        /// <summary>
        /// downloadFile sets this to "system.new" when it is empty.
        /// </summary>
        private string etagString         = "";
        /// <summary>
        /// When true, uploadAFile skips hashing, sends the literal "PassSHA512" as the sg checksum
        /// and appends &amp;efu=0 to the finish URL.
        /// </summary>
        public bool commandPassSHA512     = false;
        public string SystemManufacturer  = "";
        public string SystemModel         = "";
        /// <summary>
        /// Values above 2 make uploadAFile also log the full resume URL.
        /// </summary>
        public int stringDebug            = 0;
        /// <summary>
        /// Used as the HMAC-SHA1 key in makeAuthorizeString. It is needed only when isgroupaware is
        /// true.
        /// </summary>
        public string stringProgKey       = "";
        /// <summary>
        /// Each AddProxyToWebClient call replaces this in the Y branch and in the enabled A branch.
        /// In the other branches the field keeps its previous proxy, while the client's own Proxy
        /// is set to null.
        /// </summary>
        private WebProxy WebClientproxy   = null;
        /// <summary>
        /// uploadAFile_init sets the transaction id, latest checksum and run id, and
        /// uploadAFile_finish reads them. Init must therefore succeed on the same instance before
        /// finish is called. A later init also sends the stored id back as &amp;tx=.
        /// </summary>
        private string ftpTransactionID   = "";
        private string ftpLastestChecksum = "";
        private string ftpUploadRID       = "";

        /// <summary>
        /// Only the reference is stored. The ref modifier does not let this instance change the
        /// caller's variable, because the parameter is never assigned.
        /// </summary>
        public webUpload(ref RalvoRio.SAPI_Data  inSAPIDATA)
        {
            this.SAPIDATA = inSAPIDATA;
        }

        /// <summary>
        /// Static, so every instance shares the cached Windows product name. An empty value means
        /// it has not been read yet, or the last read failed.
        /// </summary>
        private static string nowSystemWinVersionName = "";
        /// <summary>
        /// Implements the legacy ICertificatePolicy callback. The problem argument is the
        /// certificate error code passed to the callback, and the certificate is accepted only when
        /// that code is 0.
        /// </summary>
        public class TrustAllCertificatePolicy : ICertificatePolicy
        {
            public TrustAllCertificatePolicy()
            {
            }

            // Implements the ICertificatePolicy method that
            // accepts only certificates without validation problems.
            public bool CheckValidationResult(ServicePoint sp,
                System.Security.Cryptography.X509Certificates.X509Certificate cert,
                WebRequest req, int problem)
            {
                return problem == 0;
            }
        }

        // 定義事件
        public event ThresholdReachedEventHandlerWU ThresholdReached;

        // 委派
        public delegate void ThresholdReachedEventHandlerWU(object sender, ThresholdReachedEventArgsWU e);

        /// <summary>
        /// The handler is copied to a local first so that an unsubscribe between the null check and
        /// the call cannot turn it null. getCurrentFileID raises this when the server answers with
        /// status 2.
        /// </summary>
        protected virtual void OnStatus2(ThresholdReachedEventArgsWU e)
        {
            var raiseEvent = ThresholdReached;
            if (raiseEvent != null)
            {
                raiseEvent(this, e);
            }
        }

        /// <summary>
        /// Chooses the proxy for a WebClient from the app's RemoteDrive registry settings. UseProxy
        /// "Y" builds a manual proxy from ProxyUrl and ProxyPort, with optional credentials. "A"
        /// follows the Windows Internet Settings. Any other value, including a missing one, sends
        /// requests without a proxy. The upload methods call this before every DownloadString, so
        /// the choice follows the registry as it stands at that moment.
        /// </summary>
        public void AddProxyToWebClient(ref WebClient HWR)
        {
            RegistryKey regKey;
            // 先取得登錄檔中內建ie中的 proxy設定
            int speedInKbps;
            string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
            string NetDomain = "";

            // CreateSubKey opens the key, or creates it if it does not exist, so regKey is not
            // null. Missing values read back as null.
            regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
            try
            {
                // Convert.ToInt32 of a null string returns 0. A value that is not numeric, or that
                // is not stored as a string, throws, and the catch then resets all six settings,
                // not only the speed, so UseProxy falls back to "A".
                speedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                UseProxy = (string)regKey.GetValue("UseProxy");
                ProxyUID = (string)regKey.GetValue("ProxyUID");
                ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                ProxyPort = (string)regKey.GetValue("ProxyPort");
            }
            catch
            {
                speedInKbps = 0;
                UseProxy = "A";
                ProxyUID = "";
                ProxyPWD = "";
                ProxyMyUrl = "";
                ProxyPort = "";
            }

            // Expect100Continue is a process-wide ServicePointManager setting. Turning it off here
            // affects every later request the process makes, not only this client.
            if (UseProxy == "Y")
            {
                ServicePointManager.Expect100Continue = false;

                string ProxyUrl = "http://"+ProxyMyUrl+":"+ProxyPort+"/";
                WebClientproxy = new WebProxy(ProxyUrl);
                if (!string.IsNullOrEmpty(ProxyUID))
                {
                    NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                    if (NetDomain.Length > 0)
                    {
                        netCredentials.Domain = NetDomain;
                    }
                    WebClientproxy.Credentials = netCredentials;
                }
                HWR.Proxy = WebClientproxy;
            }
            else if (UseProxy == "A")
            {
                RegistryKey ieKey;

                int ProxyEnable;
                string ProxyServer;

                // Reads the per-user Internet Settings key, which CreateSubKey creates if it is
                // missing.
                ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                try
                {
                    // ProxyEnable is a DWORD unboxed to int. If it is missing, GetValue returns
                    // null and the unboxing throws, so the catch turns the proxy off. A missing
                    // ProxyServer fails in the same way at Split.
                    ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                    ProxyServer = (string)ieKey.GetValue("ProxyServer");
                    // ProxyServer may be a single "host:port" used for every protocol, or a
                    // per-protocol list. For "http=h:80;https=h:443" the loop keeps "h:80". A list
                    // with no http= entry is passed whole to WebProxy, and when several entries
                    // contain "http=", the last one wins.
                    string[] ProxyServers = ProxyServer.Split(';');
                    for (int i = 0; i < ProxyServers.Length; i++)
                    {
                        if (ProxyServers[i].IndexOf("http=") >= 0)
                        {
                            ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                        }
                    }
                }
                catch
                {
                    ProxyEnable = 0;
                    ProxyServer = "";
                }

                if (ProxyEnable == 1)
                {
                    ServicePointManager.Expect100Continue = false;

                    WebClientproxy = new WebProxy(ProxyServer);
                    // Authenticates to the system proxy with the credentials of the current
                    // Windows user.
                    WebClientproxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    HWR.Proxy = WebClientproxy;
                }
                else
                {
                    // Null turns off proxying entirely, including any default system proxy, so the
                    // request goes straight to the relay.
                    HWR.Proxy = null;
                }
            }
            else
            {
                HWR.Proxy = null;
            }
        }

        /// <summary>
        /// Keeps at most the first 20 characters of the machine name and returns them as Base64 of
        /// their UTF-8 bytes. For example, a 20-character ASCII name becomes 28 Base64 characters.
        /// Any exception yields "".
        /// </summary>
        private string GetMachineName()
        {
            string returnString = "";
            string machinename = System.Environment.MachineName;
            try
            {
                if (machinename.Length > 20)
                {
                    machinename = machinename.Substring(0, 20);
                }
                returnString = Convert.ToBase64String(Encoding.UTF8.GetBytes(machinename));
            }
            catch
            {
            }
            return returnString;
        }

        /// <summary>
        /// Reads ProductName once and caches it in the static field. When the value is missing, the
        /// default GetValue returns is the boxed int major version, so the string cast throws. An
        /// exception also follows if the key cannot be opened. Either failure is swallowed and
        /// leaves the cache empty, so the next call tries again.
        /// </summary>
        public static string GetWindowsVersionName()
        {
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    nowSystemWinVersionName = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false)
                        .GetValue("ProductName", Environment.OSVersion.Version.Major);
                }
                catch
                {
                }
            }
            return nowSystemWinVersionName;
        }

        /// <summary>
        /// Runs the whole upload for filePath in one call and reports only through
        /// returnResponseXML and the registry. A server failure at init leaves the init XML there.
        /// A failed or empty resume leaves "" or "&lt;status&gt;999&lt;/status&gt;". When the
        /// server already has the content, the method skips the transfer and stores a synthesized
        /// finish document carrying the file id. Otherwise it stores the finish reply. Exceptions
        /// that escape the inner steps, such as a WebException from the first request or a missing
        /// transid, are logged and leave returnResponseXML unchanged.
        /// </summary>
        public void uploadAFile()
        {
            WebClient HWR;
            try
            {
                debugLog("INFO", "upload a file start:" + originalFilePath, false);
                string responseXML;
                string wxFileID = "";
                string wxTransactionID = "";      //transaction id for asynchronize upload
                long offset = 0;
                string LatestCheckSum = "";
                XmlDocument xmldoc = new XmlDocument();
                // Marks the file as indexing in the registry. Only the hashing branch resets the
                // flag to "0", once the hash has been computed.
                updateIndexingStatus("1");
                XmlNodeList nodes;
                string checkSum = "";
                FileStream fStream = null;
                try
                {
                    // Hashes the whole file with SHA-512 while other processes may keep it open
                    // for writing (FileShare.ReadWrite). If opening or hashing fails, checkSum
                    // stays "" and the upload continues with an empty sg parameter.
                    if (!commandPassSHA512)
                    {
                        SHA512 shaM = new SHA512Managed();
                        fStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        byte[] hashBytes = null;
                        hashBytes = shaM.ComputeHash(fStream);
                        updateIndexingStatus("0");
                        // BitConverter yields "AB-CD-..."; removing the dashes and lowercasing
                        // turns the bytes AB CD into "abcd". A full SHA-512 digest gives 128 hex
                        // characters.
                        checkSum = BitConverter.ToString(hashBytes).Replace("-", "").ToLower(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        debugLog("INFO", "uploadAFile Pass SHA512", false);
                        checkSum = "PassSHA512";
                    }
                }
                catch
                {
                }
                try
                {
                    // In the PassSHA512 branch, or when opening failed, fStream is null, and the
                    // exception this causes is absorbed by the empty catch.
                    fStream.Close();
                    fStream.Dispose();
                    fStream = null;
                }
                catch { }

                // Looks up a transaction id saved earlier for the same path and hash so the server
                // can continue an interrupted upload. An empty result means no &tx= parameter is
                // sent.
                wxTransactionID = (string)getTransID(originalFilePath, checkSum);
                debugLog("INFO", "got transaction ID:" + wxTransactionID, false);
                /* 開始工作 */
                HWR = new WebClient();

                string fileidStr = "";
                if (fileID != "" && fileID != "system.new") fileidStr = "&fi=" + fileID;

                string transidStr = "";
                if (wxTransactionID != "") transidStr = "&tx=" + wxTransactionID;

                string bkStr = "";
                if (isBackup) bkStr = "&bk=1";

                string ireway = "";
                if (isLostFile)
                {
                    debugLog("INFO", "L files:" + fileID, false);
                    ireway = "&ir=1";
                }
                // Builds the cookie from the previous transfer's statistics and the device data.
                // The same string is rebuilt before each request so that it carries the latest
                // values.
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);


                // In group-aware mode, &igw=1 joins the suffix that the resume and finish URLs
                // reuse, and a freshly timestamped HMAC Authorization header is added.
                if (isgroupaware)
                {
                    ireway += "&igw=1";
                    string authorizeString = makeAuthorizeString();
                    HWR.Headers.Add("Authorization", authorizeString);
                }

                // Query: tk token, na URL-encoded Base64 name, at URL-encoded attributes, fs
                // current size, pa parent folder and sg checksum, followed by the optional fi, bk,
                // tx, ir and igw parts. The token and parentFolderID are inserted without URL
                // encoding.
                string url = webRelayURL + "/webrelay/initbinaryupload/?tk=" + tokenString + "&na=" + System.Web.HttpUtility.UrlEncode(base64FileName) + "&at=" + System.Web.HttpUtility.UrlEncode(attributeString) + "&fs=" + Convert.ToString(getFileSize(filePath)) + "&pa=" + parentFolderID + "&sg=" + checkSum + fileidStr + bkStr + transidStr + ireway;
                AddProxyToWebClient(ref HWR);
                // A WebException from this first request is not covered by the retry block. It
                // ends the method through the outer catch.
                responseXML = HWR.DownloadString(url);
                // Resends the same URL while the parsed status is not 0, is not listed in
                // command4901RetryNot, and retries remain. A reply that cannot be parsed leaves
                // the status "" and counts as a failure. An exception inside the loop is logged
                // and leaves the last reply in place.
                int retryTime = 0;
                try
                {
                    string Istatus = "";
                    try
                    {
                        xmldoc.LoadXml(responseXML);
                        nodes = xmldoc.SelectNodes("initbinaryupload");
                        Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                    }
                    catch
                    {
                    }
                    while (Istatus != "0"
                        && command4901RetryNot.IndexOf("<" + Istatus + ">") < 0
                        && retryTime < command4901RetryMax)
                    {
                        retryTime++;
                        System.Threading.Thread.Sleep(command4901RetryInt * 1000);
                        AddProxyToWebClient(ref HWR);
                        responseXML = HWR.DownloadString(url);
                        try
                        {
                            Istatus = "";
                            xmldoc.LoadXml(responseXML);
                            nodes = xmldoc.SelectNodes("initbinaryupload");
                            Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                        }
                        catch
                        {
                        }

                        log.writeLog2("uploadAFile initbinaryupload retry responseXML:" + responseXML, false);
                    }
                }
                catch (Exception ex)
                {
                    log.writeLog2("uploadAFile initbinaryupload retry err:" + ex.Message, true);
                }

                // Status 214 makes the code fetch the file's current server id by parent folder
                // and name, rebuild the URL with that fi, and run the init request and its retry
                // loop a second time.
                if (responseXML.IndexOf("<status>214</status>") != -1)
                {
                    fileID = getCurrentFileID(parentFolderID, fileName);
                    if (fileID != "" && fileID != "system.new") fileidStr = "&fi=" + fileID;
                    url = webRelayURL + "/webrelay/initbinaryupload/?tk=" + tokenString + "&na=" + System.Web.HttpUtility.UrlEncode(base64FileName) + "&at=" + System.Web.HttpUtility.UrlEncode(attributeString) + "&fs=" + Convert.ToString(getFileSize(filePath)) + "&pa=" + parentFolderID + "&sg=" + checkSum + fileidStr + bkStr + transidStr + ireway;
                    AddProxyToWebClient(ref HWR);
                    responseXML = HWR.DownloadString(url);
                    try
                    {
                        string Istatus = "";
                        try
                        {
                            xmldoc.LoadXml(responseXML);
                            nodes = xmldoc.SelectNodes("initbinaryupload");
                            Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                        }
                        catch
                        {
                        }
                        retryTime = 0;
                        while (Istatus != "0"
                            && command4901RetryNot.IndexOf("<" + Istatus + ">") < 0
                            && retryTime < command4901RetryMax)
                        {
                            retryTime++;
                            System.Threading.Thread.Sleep(command4901RetryInt * 1000);
                            AddProxyToWebClient(ref HWR);
                            responseXML = HWR.DownloadString(url);
                            try
                            {
                                Istatus = "";
                                xmldoc.LoadXml(responseXML);
                                nodes = xmldoc.SelectNodes("initbinaryupload");
                                Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                            }
                            catch
                            {
                            }

                            log.writeLog2("uploadAFile initbinaryupload " + Istatus + " - retry responseXML:" + responseXML, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.writeLog2("uploadAFile initbinaryupload - retry err:" + ex.Message, true);
                    }

                    xmldoc.LoadXml(responseXML);
                }
                // A reply that is not well-formed XML throws here and ends the method through the
                // outer catch.
                xmldoc.LoadXml(responseXML);
                // Success is detected by the substring "<status>0</status>". On failure the stored
                // transaction entry is deleted, so the next attempt starts without &tx=.
                if (responseXML.IndexOf("<status>0</status>") == -1)
                {
                    debugLog("ERROR", "init error:" + responseXML, false);
                    setTransID(originalFilePath, checkSum, "");
                    HWR = null;
                    setPercentage("");
                    returnResponseXML = responseXML;
                    return;
                }
                debugLog("INFO", "init ok", false);
                nodes = xmldoc.SelectNodes("initbinaryupload");
                try
                {
                    // A fileid in the init reply means the server already has identical content.
                    // The method then stores a synthesized
                    // "<finishbinaryupload><status>0</status><fileid>…</fileid></finishbinaryupload>"
                    // and skips both resume and finish.
                    wxFileID = nodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
                }
                catch
                {
                    wxFileID = "";
                }
                if (wxFileID != "")
                {
                    debugLog("INFO", "file dedup", false);
                    responseXML = "<finishbinaryupload><status>0</status><fileid>" + wxFileID + "</fileid></finishbinaryupload>";
                    HWR = null;
                    setPercentage("");
                    returnResponseXML = responseXML;
                    return;
                }
                try
                {
                    // The offset is how many bytes the server already holds for this transaction.
                    // A missing or non-numeric offset node means starting from 0.
                    offset = Convert.ToInt64(nodes.Item(0).SelectNodes("offset").Item(0).InnerText);
                }
                catch
                {
                    offset = 0;
                }
                // transid is required: if the node is missing, the resulting exception goes to the
                // outer catch.
                wxTransactionID = nodes.Item(0).SelectNodes("transid").Item(0).InnerText;
                if (fileID != "" && fileID != "system.new")
                {
                    try
                    {
                        // The latest checksum is read only for files that already have a server
                        // id, and is sent at finish as &lsg=. An absent node becomes "".
                        LatestCheckSum = nodes.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
                    }
                    catch
                    {
                        LatestCheckSum = "";
                    }
                }
                // Saves the transaction id before any bytes are sent, so that a crash partway
                // through lets the next run resume with &tx=.
                setTransID(originalFilePath, checkSum, wxTransactionID);

                debugLog("INFO", "set transaction ok", false);

                long fSize = getFileSize(filePath);
                // Sends data when the offset is 0 or smaller than the file. For example, with a
                // 1000-byte file and offset 400, bytes 400 to 999 (600 bytes) are posted. With
                // offset 1000 the code goes straight to finish. An empty file with offset 0 still
                // posts a zero-length body.
                if (offset == 0 || fSize > offset)
                {
                    responseXML = "";
                    if (stringDebug > 2) debugLog("INFO", "resume upload:" + webRelayURL + "/webrelay/resumebinaryupload/?tx=" + wxTransactionID + ireway, false);
                    debugLog("INFO", "uploadAFile resumebinaryupload offset :" + offset, false);
                    responseXML = UploadBinaryFile(filePath, webRelayURL + "/webrelay/resumebinaryupload/?tk=" + tokenString + "&tx=" + wxTransactionID + ireway, offset, fSize);
                    debugLog("INFO", "uploadAFile resumebinaryupload end", false);
                    int retryTime1 = 0;
                    string Istatus1 = "";
                    try
                    {
                        xmldoc.LoadXml(responseXML);
                        nodes = xmldoc.SelectNodes("resumebinaryupload");
                        Istatus1 = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                    }
                    catch
                    {
                    }
                    // Each retry posts again from the same offset returned by init. It does not
                    // ask the server for a new offset.
                    while (Istatus1 != "0" 
                        && command4901RetryNot.IndexOf("<"+Istatus1+">")<0
                        && retryTime1 < command4901RetryMax)
                    {
                        retryTime1++;
                        System.Threading.Thread.Sleep(command4901RetryInt * 1000);
                        debugLog("INFO", "uploadAFile resumebinaryupload "+Istatus1+" retry:" + retryTime1, false);
                        responseXML = UploadBinaryFile(filePath, webRelayURL + "/webrelay/resumebinaryupload/?tk=" + tokenString + "&tx=" + wxTransactionID + ireway, offset, fSize);
                        try
                        {
                            Istatus1 = "";
                            xmldoc.LoadXml(responseXML);
                            nodes = xmldoc.SelectNodes("resumebinaryupload");
                            Istatus1 = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                        }
                        catch
                        {
                        }
                        debugLog("INFO", "uploadAFile resumebinaryupload end", false);
                    }

                    // An empty reply means UploadBinaryFile failed: a write error, a size mismatch
                    // or a WebException. The method returns with returnResponseXML set to "".
                    if (responseXML == "")
                    {
                        HWR = null;
                        setPercentage("");
                        returnResponseXML = "";
                        return;
                    }
                    // Any non-zero resume status is reported as the fixed marker
                    // "<status>999</status>" instead of the server's text.
                    if (responseXML.IndexOf("<status>0</status>") == -1)
                    {
                        debugLog("ERROR", "resumebinaryupload error:" + responseXML, false);
                        HWR = null;
                        setPercentage("");
                        returnResponseXML = "<status>999</status>";
                        return;
                    }
                }
                debugLog("INFO", "resume ok", false);
                string lastsgStr = "";
                if ((fileID != "") && (fileID != "system.new")) lastsgStr = "&lsg=" + LatestCheckSum;
                // Clears and rebuilds the headers so the finish request does not repeat the init
                // Cookie and Authorization values. The cookie now carries the statistics
                // UploadBinaryFile recorded, and the signature gets a new timestamp.
                HWR.Headers.Clear();
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                // ireway already contains &igw=1 from the init step, so only the Authorization
                // header needs rebuilding here.
                if (isgroupaware)
                {
                    string authorizeString = makeAuthorizeString();
                    HWR.Headers.Add("Authorization", authorizeString);
                }
                string WC4902 = "";
                // In PassSHA512 mode the finish URL also carries &efu=0.
                if (commandPassSHA512)
                {
                    debugLog("INFO", "finish upload Pass SHA512 check", false);
                    WC4902 = webRelayURL + "/webrelay/finishbinaryupload/?tk=" + tokenString + "&tx=" + wxTransactionID + lastsgStr + ireway + "&efu=0";
                    AddProxyToWebClient(ref HWR);
                    responseXML = HWR.DownloadString(WC4902);
                }
                else
                {
                    WC4902 = webRelayURL + "/webrelay/finishbinaryupload/?tk=" + tokenString + "&tx=" + wxTransactionID + lastsgStr + ireway;
                    AddProxyToWebClient(ref HWR);
                    responseXML = HWR.DownloadString(WC4902);
                }
                retryTime = 0;
                try
                {
                    // Retries finish up to 2 more times, 1 s apart, and only while the reply
                    // contains status 999, compared without regard to case. Other statuses are not
                    // retried.
                    while (responseXML.ToLower(CultureInfo.InvariantCulture).IndexOf("<status>999</status>") >= 0 && retryTime < 2)
                    {
                        retryTime++;
                        System.Threading.Thread.Sleep(1000);
                        AddProxyToWebClient(ref HWR);
                        responseXML = HWR.DownloadString(WC4902);
                        log.writeLog2("uploadAFile finishbinaryupload retry responseXML:" + responseXML, false);
                    }
                }
                catch (Exception ex)
                {
                    log.writeLog2("uploadAFile finishbinaryupload retry err:" + ex.Message, true);
                }
                // Statuses 0 and 250 both count as success. Either one deletes the stored
                // transaction, so uploading the same path and hash again starts a new transaction.
                if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1)
                {
                    debugLog("INFO", "finish ok", false);
                    setTransID(originalFilePath, checkSum, "");
                }
                else
                    debugLog("ERROR", "finish error:" + responseXML, false);
                HWR = null;
                returnResponseXML = responseXML;
            }
            catch (Exception err)
            {
                // Logs the exception and clears the progress display. returnResponseXML keeps its
                // earlier value.
                debugLog("ERROR", "UploadAFile Error!" + err.Message + "\n" + err.StackTrace, true);
                setPercentage("");
                HWR = null;
            }
            return;
        }

        /// <summary>
        /// Runs only the init step of a split upload. The caller then posts the content with
        /// UploadBinaryFileData and finishes with uploadAFile_finish. No hash is computed: fs and
        /// sg are sent empty. Returns "InitOK" with ftpTransactionID set, "UploadOK" when the
        /// server already has the file (dedup), and "" on any failure.
        /// </summary>
        public string uploadAFile_init()
        {
            WebClient HWR;
            try
            {
                debugLog("INFO", "init upload a file start:" + originalFilePath, false);
                string responseXML;
                string wxFileID = "";
                long offset = 0;
                XmlDocument xmldoc = new XmlDocument();
                XmlNodeList nodes;

                updateIndexingStatus("1");
                // A tick count, in 100 ns units since year 1, stands in for the hash in the
                // transaction registry key. Each call therefore writes a new key that getTransID
                // is never asked to find.
                ftpUploadRID = DateTime.Now.Ticks.ToString();
                /* 開始初始化 */
                HWR = new WebClient();

                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                WebProxy proxy;
                int UploadSpeedInKbps;
                string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
                string NetDomain = "";
                // These inline proxy settings are applied to HWR, but the AddProxyToWebClient call
                // just before the request reads the same registry values and replaces HWR.Proxy.
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy = (string)regKey.GetValue("UseProxy");
                    ProxyUID = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    UseProxy = "A";
                    ProxyUID = "";
                    ProxyPWD = "";
                    ProxyMyUrl = "";
                    ProxyPort = "";
                    NetDomain = "";
                }
                if (UseProxy == "Y")
                {
                    ServicePointManager.Expect100Continue = false;

                    string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                    proxy = new WebProxy(ProxyUrl);
                    if (!string.IsNullOrEmpty(ProxyUID))
                    {
                        NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                        if (NetDomain.Length > 0)
                        {
                            netCredentials.Domain = NetDomain;
                        }
                        proxy.Credentials = netCredentials;
                    }
                    HWR.Proxy = proxy;
                }
                else if (UseProxy == "A")
                {
                    RegistryKey ieKey;
                    int ProxyEnable;
                    string ProxyServer;
                    ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                        ProxyServer = (string)ieKey.GetValue("ProxyServer");
                        string[] ProxyServers = ProxyServer.Split(';');
                        for (int i = 0; i < ProxyServers.Length; i++)
                        {
                            if (ProxyServers[i].IndexOf("http=") >= 0)
                            {
                                ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                            }
                        }
                    }
                    catch
                    {
                        ProxyEnable = 0;
                        ProxyServer = "";
                    }

                    if (ProxyEnable == 1)
                    {
                        ServicePointManager.Expect100Continue = false;
                        proxy = new WebProxy(ProxyServer);
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        HWR.Proxy = proxy;
                    }
                    else
                    {
                        HWR.Proxy = null;
                    }
                }
                else
                {
                    HWR.Proxy = null;
                }

                string fileidStr = "";
                if (fileID != "" && fileID != "system.new") fileidStr = "&fi=" + fileID;

                string transidStr = "";
                // The tx value comes from an earlier successful init on this instance. It is not
                // read from the registry.
                if (ftpTransactionID != "") transidStr = "&tx=" + ftpTransactionID;

                string bkStr = "";
                if (isBackup) bkStr = "&bk=1";

                string ireway = "";
                if (isLostFile)
                {
                    debugLog("INFO", "L files:" + fileID, false);
                    ireway = "&ir=1";
                }
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);


                if (isgroupaware)
                {
                    ireway += "&igw=1";
                    string authorizeString = makeAuthorizeString();
                    HWR.Headers.Add("Authorization", authorizeString);
                }

                // "&fs=" and "&sg=" are sent empty, so fi comes right after sg. For fileID "123"
                // the URL contains "...&sg=&fi=123".
                string WC4900 = webRelayURL + "/webrelay/initbinaryupload/?tk=" + tokenString + "&na=" + System.Web.HttpUtility.UrlEncode(base64FileName) + "&at=" + System.Web.HttpUtility.UrlEncode(attributeString) + "&fs=&pa=" + parentFolderID + "&sg=" + fileidStr + bkStr + transidStr + ireway;
                AddProxyToWebClient(ref HWR);
                responseXML = HWR.DownloadString(WC4900);
                int retryTime = 0;
                try
                {
                    string Istatus = "";
                    try
                    {
                        xmldoc.LoadXml(responseXML);
                        nodes = xmldoc.SelectNodes("initbinaryupload");
                        Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                    }
                    catch
                    {
                    }
                    // Same retry rule as in uploadAFile: resend until status 0, a status listed in
                    // command4901RetryNot, or command4901RetryMax attempts.
                    while (Istatus != "0"
                        && command4901RetryNot.IndexOf("<" + Istatus + ">") < 0
                        && retryTime < command4901RetryMax)
                    {
                        retryTime++;
                        System.Threading.Thread.Sleep(command4901RetryInt * 1000);
                        AddProxyToWebClient(ref HWR);
                        responseXML = HWR.DownloadString(WC4900);
                        try
                        {
                            Istatus = "";
                            xmldoc.LoadXml(responseXML);
                            nodes = xmldoc.SelectNodes("initbinaryupload");
                            Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                        }
                        catch
                        {
                        }

                        log.writeLog2("uploadAFile_init initbinaryupload retry responseXML:" + responseXML, false);
                    }
                }
                catch (Exception ex)
                {
                    log.writeLog2("uploadAFile_init initbinaryupload retry err:" + ex.Message, true);
                }

                debugLog("INFO", "binaryupload init 1 responseXML" + responseXML, false);
                xmldoc.LoadXml(responseXML);
                // Handles status 214 as uploadAFile does: look up the current id, rebuild the URL,
                // and run the request and its retries again.
                if (responseXML.IndexOf("<status>214</status>") != -1)
                {
                    fileID = getCurrentFileID(parentFolderID, fileName);
                    if (fileID != "" && fileID != "system.new") fileidStr = "&fi=" + fileID;
                    WC4900 = webRelayURL + "/webrelay/initbinaryupload/?tk=" + tokenString + "&na=" + System.Web.HttpUtility.UrlEncode(base64FileName) + "&at=" + System.Web.HttpUtility.UrlEncode(attributeString) + "&fs=&pa=" + parentFolderID + "&sg=" + fileidStr + bkStr + transidStr + ireway;
                    AddProxyToWebClient(ref HWR);
                    responseXML = HWR.DownloadString(WC4900);
                    retryTime = 0;
                    try
                    {
                        string Istatus = "";
                        try
                        {
                            xmldoc.LoadXml(responseXML);
                            nodes = xmldoc.SelectNodes("initbinaryupload");
                            Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                        }
                        catch
                        {
                        }
                        while (Istatus != "0"
                            && command4901RetryNot.IndexOf("<" + Istatus + ">") < 0
                            && retryTime < command4901RetryMax)
                        {
                            retryTime++;
                            System.Threading.Thread.Sleep(command4901RetryInt * 1000);
                            AddProxyToWebClient(ref HWR);
                            responseXML = HWR.DownloadString(WC4900);
                            try
                            {
                                Istatus = "";
                                xmldoc.LoadXml(responseXML);
                                nodes = xmldoc.SelectNodes("initbinaryupload");
                                Istatus = nodes.Item(0).SelectNodes("status").Item(0).InnerText;
                            }
                            catch
                            {
                            }

                            log.writeLog2("uploadAFile_init initbinaryupload 214 - retry responseXML:" + responseXML, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.writeLog2("uploadAFile_init initbinaryupload 214 - retry err:" + ex.Message, true);
                    }

                    debugLog("INFO", "binaryupload init 2 responseXML" + responseXML, false);
                    xmldoc.LoadXml(responseXML);
                }
                // On failure, deletes the registry entry for this run's tick id and leaves the
                // server reply in returnResponseXML.
                if (responseXML.IndexOf("<status>0</status>") == -1)
                {
                    debugLog("ERROR", "init error:" + responseXML, false);
                    setTransID(originalFilePath, ftpUploadRID, "");
                    HWR = null;
                    setPercentage("");
                    returnResponseXML = responseXML;
                    return "";
                }
                debugLog("INFO", "init ok", false);
                nodes = xmldoc.SelectNodes("initbinaryupload");
                try
                {
                    wxFileID = nodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
                }
                catch
                {
                    wxFileID = "";
                }
                // Dedup: the server already holds the content. The method stores a synthesized
                // finish document with its id and returns "UploadOK", which tells the caller there
                // is nothing to post.
                if (wxFileID != "")
                {
                    debugLog("INFO", "file dedup", false);
                    responseXML = "<finishbinaryupload><status>0</status><fileid>" + wxFileID + "</fileid></finishbinaryupload>";
                    HWR = null;
                    setPercentage("");
                    returnResponseXML = responseXML;
                    return "UploadOK";
                }
                try
                {
                    // The offset is parsed, but this method does not use it to decide anything
                    // after parsing.
                    offset = Convert.ToInt64(nodes.Item(0).SelectNodes("offset").Item(0).InnerText);
                }
                catch
                {
                    offset = 0;
                }
                // Keeps the transaction id for UploadBinaryFileData's URL and for
                // uploadAFile_finish. If the node is missing, the catch runs and the method
                // returns "".
                ftpTransactionID = nodes.Item(0).SelectNodes("transid").Item(0).InnerText;
                if (fileID != "" && fileID != "system.new")
                {
                    try
                    {
                        // The latest checksum is kept for the &lsg= parameter that
                        // uploadAFile_finish sends.
                        ftpLastestChecksum = nodes.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
                    }
                    catch
                    {
                        ftpLastestChecksum = "";
                    }
                }
                setTransID(originalFilePath, ftpUploadRID, ftpTransactionID);

                debugLog("INFO", "init set transaction ok", false);
            }
            catch (Exception err)
            {
                debugLog("ERROR", "init Upload Error!" + err.Message + "\n" + err.StackTrace, true);
                setPercentage("");
                HWR = null;
                return "";
            }
            return "InitOK";
        }

        /// <summary>
        /// Posts an in-memory byte array to url with the same cookie, x-asc-* headers and optional
        /// Authorization header as the other uploads. Returns the response body, or "" on failure.
        /// The array goes out in one write, so no progress values are published between start and
        /// end.
        /// </summary>
        public string UploadBinaryFileData(Byte[] UploadData, string url)
        {
            try
            {
                DateTime tStart = DateTime.Now;
                DateTime tOK = DateTime.Now;
                Uri uriTarget = new Uri(url);

                HttpWebRequest webrequest = null;
                if (webrequest == null)
                    webrequest = (HttpWebRequest)WebRequest.Create(uriTarget);
                webrequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                webrequest.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                webrequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                webrequest.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                webrequest.Headers.Add("x-asc-device-name", GetMachineName());
                webrequest.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                webrequest.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                webrequest.Method = "POST";
                // -1 is Timeout.Infinite, so GetRequestStream and GetResponse wait without limit.
                webrequest.Timeout = -1;

                if (isgroupaware)
                {
                    string authorizeString = makeAuthorizeString();
                    webrequest.Headers.Add("Authorization", authorizeString);
                }
                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                WebProxy proxy;
                int UploadSpeedInKbps;
                string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
                string NetDomain = "";
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy = (string)regKey.GetValue("UseProxy");
                    ProxyUID = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    UseProxy = "A";
                    ProxyUID = "";
                    ProxyPWD = "";
                    ProxyMyUrl = "";
                    ProxyPort = "";
                }

                if (UseProxy == "Y")
                {
                    ServicePointManager.Expect100Continue = false;

                    string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                    proxy = new WebProxy(ProxyUrl);
                    if (!string.IsNullOrEmpty(ProxyUID))
                    {
                        NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                        if (NetDomain.Length > 0)
                        {
                            netCredentials.Domain = NetDomain;
                        }
                        proxy.Credentials = netCredentials;
                    }
                    webrequest.Proxy = proxy;
                }
                else if (UseProxy == "A")
                {
                    RegistryKey ieKey;
                    int ProxyEnable;
                    string ProxyServer;
                    ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                        ProxyServer = (string)ieKey.GetValue("ProxyServer");
                        string[] ProxyServers = ProxyServer.Split(';');
                        for (int i = 0; i < ProxyServers.Length; i++)
                        {
                            if (ProxyServers[i].IndexOf("http=") >= 0)
                            {
                                ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                            }
                        }
                    }
                    catch
                    {
                        ProxyEnable = 0;
                        ProxyServer = "";
                    }

                    if (ProxyEnable == 1)
                    {
                        ServicePointManager.Expect100Continue = false;
                        proxy = new WebProxy(ProxyServer);
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        webrequest.Proxy = proxy;
                    }
                    else
                    {
                        webrequest.Proxy = null;
                    }
                }
                else
                {
                    webrequest.Proxy = null;
                }

                try
                {
                    // With AllowWriteStreamBuffering off, the body is streamed without buffering
                    // and must be exactly ContentLength bytes long, which here is the whole array.
                    webrequest.ContentLength = (long)UploadData.Length;
                    webrequest.AllowWriteStreamBuffering = false;
                    System.IO.Stream reqStream = webrequest.GetRequestStream();
                    tStart = DateTime.Now;
                    DateTime tStamp = DateTime.Now;
                    try
                    {
                        reqStream.Write(UploadData, 0, UploadData.Length);
                    }
                    catch
                    {
                        // If the write fails, the method returns "" at once without reading a
                        // response.
                        return "";
                    }
                    // Clears the progress display once the bytes are written.
                    setPercentage("");
                }
                catch
                {
                }
                // Reads the whole reply as text. Any exception from GetResponse, including one
                // caused by a failed request-stream setup above, is logged and turned into "".
                try
                {
                    WebResponse rsp = webrequest.GetResponse();
                    System.IO.Stream iStream = rsp.GetResponseStream();
                    System.IO.StreamReader reader = new System.IO.StreamReader(iStream);

                    /* 結果回應給使用端(此處Web應該要自行定義XML文件結構) */
                    regKey.Close();
                    // The settings key is closed only on this success path.
                    regKey = null;

                    return reader.ReadToEnd();
                }
                catch (WebException err)
                {
                    debugLog("ERROR", "UploadBinaryFileData Error!" + err.Message, true);
                    return "";
                }
                catch (Exception err)
                {
                    debugLog("ERROR", "UploadBinaryFileData Error!" + err.Message, true);
                    return "";
                }
            }
            catch (Exception err)
            {
                debugLog("ERROR", "UploadBinaryFileData Error!" + err.Message, true);
                return "";
            }
        }

        /// <summary>
        /// Sends finishbinaryupload for the transaction that uploadAFile_init started, always with
        /// &amp;efu=0 and without retrying. Returns true for status 0 or 250 and stores the reply
        /// in returnResponseXML. ftpTransactionID and ftpLastestChecksum must already be set by a
        /// successful init on this instance.
        /// </summary>
        public bool uploadAFile_finish()
        {
            WebClient HWR;
            try
            {
                debugLog("INFO", "upload a file start:" + originalFilePath, false);
                string responseXML;

                XmlDocument xmldoc = new XmlDocument();

                updateIndexingStatus("1");

                HWR = new WebClient();

                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                int    UploadSpeedInKbps;
                string UseProxy;
                string ProxyUID;
                string ProxyPWD;
                string ProxyMyUrl;
                string ProxyPort;
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy          = (string)regKey.GetValue("UseProxy");
                    ProxyUID          = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD          = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl        = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort         = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    UseProxy          = "A";
                    ProxyUID          = "";
                    ProxyPWD          = "";
                    ProxyMyUrl        = "";
                    ProxyPort         = "";
                }

                string fileidStr = "";
                if (fileID != "" && fileID != "system.new") fileidStr = "&fi=" + fileID;

                string transidStr = "";
                if (ftpTransactionID != "") transidStr = "&tx=" + ftpTransactionID;

                string ireway = "";
                if (isLostFile)
                {
                    debugLog("INFO", "L files:" + fileID, false);
                    ireway = "&ir=1";
                }

                string lastsgStr = "";
                // &lsg= is added only for files that already have a server id. Its value is the
                // checksum saved by init, which may be "".
                if ((fileID != "") && (fileID != "system.new")) lastsgStr = "&lsg=" + ftpLastestChecksum;
                // Starts from an empty header set so this new client carries exactly one cookie
                // and, in group-aware mode, one fresh Authorization header.
                HWR.Headers.Clear();
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                if (isgroupaware)
                {
                    string authorizeString = makeAuthorizeString();
                    HWR.Headers.Add("Authorization", authorizeString);
                }
                AddProxyToWebClient(ref HWR);
                responseXML = HWR.DownloadString(webRelayURL + "/webrelay/finishbinaryupload/?tk=" + tokenString + "&tx=" + ftpTransactionID + lastsgStr + ireway + "&efu=0");
                debugLog("INFO", "binaryupload finish 1 responseXML" + responseXML, false);
                if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1)
                {
                    debugLog("INFO", "finish ok", false);
                    // A successful finish deletes the registry entry for the run id that init
                    // wrote.
                    setTransID(originalFilePath, ftpUploadRID, "");
                }
                else
                    debugLog("ERROR", "finish Upload error:" + responseXML, false);
                HWR = null;
                returnResponseXML = responseXML;
                if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1) return true;
                else return false;
            }
            catch (Exception err)
            {
                debugLog("ERROR", "finish Upload Error!" + err.Message + "\n" + err.StackTrace, true);
                setPercentage("");
                HWR = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the milliseconds between the given time and 1970-01-01, rounded to a whole
        /// number and returned as a double. For example, 1970-01-01 00:00:01 gives 1000.
        /// makeAuthorizeString passes UtcNow, so its result is UTC epoch milliseconds. Values of 13
        /// digits print in full when turned into strings.
        /// </summary>
        public static double GetTimestamp(DateTime now)
        {
            double tZone = TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now).TotalHours;

            DateTime start = new DateTime(1970, 1, 1);
            double ret = now.Subtract(start).TotalMilliseconds;
            //Convert to Int64
            ret = Convert.ToInt64(ret);
            return ret;
        }

        /// <summary>
        /// Computes HMAC-SHA1 of the UTF-8 input under the UTF-8 key, Base64-encodes the 20-byte
        /// digest into 28 characters ending in one "=", and URL-encodes that with uppercase
        /// escapes, so the padding comes out as "%3D".
        /// </summary>
        public static string doHMacSH1(string input, string key)
        {
            string ret = "";

            byte[] kb = System.Text.Encoding.UTF8.GetBytes(key);
            using (var hmSha1 = new HMACSHA1(kb))
            {
                byte[] hash = hmSha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                string base64Str = Convert.ToBase64String(hash);
                ret = UrlEncodeUpperCase(base64Str);
            }

            return ret;
        }

        /// <summary>
        /// HttpUtility.UrlEncode emits lowercase escapes such as "%3d" and writes spaces as "+".
        /// The regex uppercases only the escapes, so "a=b&amp;c" becomes "a%3Db%26c" and a "+"
        /// stays as it is.
        /// </summary>
        public static string UrlEncodeUpperCase(string value)
        {
            value = System.Web.HttpUtility.UrlEncode(value);
            return System.Text.RegularExpressions.Regex.Replace(value, "(%[0-9a-f][0-9a-f])", delegate (System.Text.RegularExpressions.Match match)
            {
                string str = match.ToString();
                return str.ToUpper();
            });
        }

        /// <summary>
        /// Builds the Authorization header for group-aware requests. The base string lists nonce,
        /// signature_method and timestamp in alphabetical order, with the nonce equal to the
        /// timestamp. It is URL-encoded and signed with stringProgKey. For timestamp 1000 the
        /// signed text is "nonce%3D1000%26signature_method%3DHMAC-SHA1%26timestamp%3D1000", and the
        /// header reads signature_method="HMAC-SHA1",timestamp="1000",nonce="1000",signature="…".
        /// </summary>
        public string makeAuthorizeString()
        {
            string signature_method = "HMAC-SHA1";

            string timestamp = "" + GetTimestamp(DateTime.UtcNow);
            string nonce = "" + timestamp;
            StringBuilder sb = new StringBuilder();
            sb.Append("nonce=").Append(nonce)
              .Append("&signature_method=").Append(signature_method)
              .Append("&timestamp=").Append(timestamp);

            string sortStr = UrlEncodeUpperCase(sb.ToString());
            string authorizeSignature = doHMacSH1(sortStr, stringProgKey);
            StringBuilder sb2 = new StringBuilder();
            sb2.Append("signature_method=\"").Append(signature_method).Append("\",")
              .Append("timestamp=\"").Append(timestamp).Append("\",")
              .Append("nonce=\"").Append(nonce).Append("\",")
              .Append("signature=\"").Append(authorizeSignature).Append("\"");

            return sb2.ToString();
        }

        /// <summary>
        /// Asks the info relay's propfind endpoint for the id of the file named currentFileName in
        /// folder currentFolderID. Returns that id. It returns "" when there is no token, on status
        /// 2 (after raising ThresholdReached), on any other non-zero status, or when the reply is
        /// malformed. It returns "NETWORK_ERROR" on status 999.
        /// </summary>
        public string getCurrentFileID(string currentFolderID, string currentFileName)
        {
            string returnStr;
            string fileid = "";
            XmlDocument xmlDoc = new XmlDocument();
            string query;
            if (string.IsNullOrEmpty(tokenString))
                return "";

            if (fileid == "") fileid = "system.new";
            returnStr = "";
            string indataStr;
            // scrip is always "system.new" here because fileid starts empty. The name goes through
            // SimpleBase64.Encode, and the other values are inserted into the XML without
            // escaping.
            indataStr = "<propfind><token>" + this.tokenString + "</token><scrip>" + fileid + "</scrip><userid>" + this.userID + "</userid><parent>" + currentFolderID + "</parent><find>" + SimpleBase64.Encode(currentFileName) + "</find><type>system.file</type></propfind>";

            // postData retries on its own. If every attempt fails with an exception it returns "",
            // which matches none of the status checks below and yields "".
            query = this.postData(this.infoRelayURL + "/find/propfind/", indataStr);

            if (query.IndexOf("<status>2</status>") != -1)
            {
                // Tells subscribers which API and which user got status 2 before the method gives
                // up with "".
                ThresholdReachedEventArgsWU e = new ThresholdReachedEventArgsWU();
                e.FromAPI = infoRelayURL + "/find/propfind/";
                e.FromC = "webUpload.cs";
                e.UID = userID;
                OnStatus2(e);
                xmlDoc = null;
                return "";
            }
            else if (query.IndexOf("<status>999</status>") != -1)
            {
                xmlDoc = null;
                return "NETWORK_ERROR";
            }
            else if (query.IndexOf("<status>0</status>") == -1)
            {
                xmlDoc = null;
                return "";
            }
            else
            {
                try
                {
                    xmlDoc.LoadXml(query);
                    XmlNodeList nodes = xmlDoc.SelectNodes("propfind");
                    XmlNode node = nodes.Item(0);

                    // The scrip, type and id nodes must all be present. A missing one throws, and
                    // the catch returns "", even though only the id is returned.
                    returnStr = node.SelectNodes("scrip").Item(0).InnerText;
                    string returnStr1 = node.SelectNodes("type").Item(0).InnerText;
                    string returnStr10 = node.SelectNodes("id").Item(0).InnerText;

                    return returnStr10;
                }
                catch
                {
                    this.debugLog("ERROR", "getCurrentFileID: Invalid XML.", true);
                    return "";
                }
            }
        }

        /// <summary>
        /// Writes the Indexing flag under the user's OnProcessingUploadFile key, and also under the
        /// backup key or, for paths inside mainSyncFolderPath, the sync-folder key. Non-backup
        /// files outside that folder update only the first key.
        /// </summary>
        private void updateIndexingStatus(string status)
        {
            updateOnProcessingFileValue("OnProcessingUploadFile", "Indexing", status);

            string fileNameString = fileName;
            if (fileNameString.Length > 30)
            {
                fileNameString = fileNameString.Substring(0, 30) + "...";
            }
            if (isBackup)
            {
                updateOnProcessingFileValue("OnProcessingBackupFile", "Indexing", status);
            }
            else
            {
                if (originalFilePath.ToLower(CultureInfo.InvariantCulture).StartsWith(mainSyncFolderPath.ToLower(CultureInfo.InvariantCulture)))
                {
                    updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Indexing", status);
                }
            }
        }

        /// <summary>
        /// Sends dataStr as UTF-8 to rUrl with the usual cookie, x-asc-* headers and proxy, and
        /// returns the reply text. A reply counts as accepted when it has no &lt;status&gt; tag, or
        /// has status 0 or 2. Any other reply, or an exception, is retried after
        /// command4901RetryInt seconds. If all attempts fail, the method returns the last reply, or
        /// "" after an exception.
        /// </summary>
        public string postData(string rUrl, string dataStr)
        {
            string post = dataStr;
            string returnString = "";

            debugLog("INFO", "postData url = " + rUrl + ", Start", false);


            int rIndex = 0;
            bool isRetrieveData = false;
            do
            {
                returnString = "";
                rIndex++;

                try
                {
                    WebRequest myReq = WebRequest.Create(rUrl);
                    if (dataStr.Length > 0)
                    {
                        myReq.Method = "POST";
                    }
                    else
                    {
                        myReq.Method = "GET";
                    }

                    /* 依據設定提供HTTP上傳速度 */
                    RegistryKey regKey;
                    WebProxy proxy;
                    int    speedInKbps;
                    string UseProxy;    
                    string ProxyUID;    
                    string ProxyPWD;    
                    string ProxyMyUrl;  
                    string ProxyPort;   
                    string NetDomain = "";
                    regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                    // Records the time of the last request in SystemTrayStatus for every URL
                    // except browse, getallchangeseq and propfind. The format is year/month/day
                    // hour:minute:second without zero padding, so single-digit parts stay one
                    // digit.
                    if (rUrl.IndexOf("/browse") < 0 && rUrl.IndexOf("/getallchangeseq") < 0 && rUrl.IndexOf("/propfind") < 0)
                        regKey.SetValue("SystemTrayStatus", System.DateTime.Now.Year + "/" + System.DateTime.Now.Month + "/" + System.DateTime.Now.Day + " " + System.DateTime.Now.Hour + ":" + System.DateTime.Now.Minute + ":" + System.DateTime.Now.Second);
                    try
                    {
                        // Convert.ToInt32 of a missing value gives 0, which means no throttling. A
                        // value that is not numeric throws, and the whole settings set then falls
                        // back to defaults with UseProxy "A".
                        speedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                        UseProxy = (string)regKey.GetValue("UseProxy");
                        ProxyUID = (string)regKey.GetValue("ProxyUID");
                        ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                        ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                        ProxyPort = (string)regKey.GetValue("ProxyPort");
                    }
                    catch
                    {
                        speedInKbps = 0;
                        UseProxy = "A";
                        ProxyUID = "";
                        ProxyPWD = "";
                        ProxyMyUrl = "";
                        ProxyPort = "";
                        NetDomain = "";

                        debugLog("Error", "postData: Read proxy setting failed.", true);
                    }
                    // The settings key is closed here, before the request, so later steps of this
                    // method do not use it.
                    regKey.Close();
                    regKey = null;
                    if (UseProxy == "Y")
                    {
                        ServicePointManager.Expect100Continue = false;

                        string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                        proxy = new WebProxy(ProxyUrl);
                        if (!string.IsNullOrEmpty(ProxyUID))
                        {
                            NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                            if (NetDomain.Length > 0)
                            {
                                netCredentials.Domain = NetDomain;
                            }
                            proxy.Credentials = netCredentials;
                        }
                        myReq.Proxy = proxy;
                    }
                    else if (UseProxy == "A")
                    {
                        RegistryKey ieKey;

                        int ProxyEnable;
                        string ProxyServer;

                        ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                        try
                        {
                            ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                            ProxyServer = (string)ieKey.GetValue("ProxyServer");
                            string[] ProxyServers = ProxyServer.Split(';');
                            for (int i = 0; i < ProxyServers.Length; i++)
                            {
                                if (ProxyServers[i].IndexOf("http=") >= 0)
                                {
                                    ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                                }
                            }
                        }
                        catch
                        {
                            ProxyEnable = 0;
                            ProxyServer = "";
                        }

                        if (ProxyEnable == 1)
                        {
                            ServicePointManager.Expect100Continue = false;

                            proxy = new WebProxy(ProxyServer);
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            myReq.Proxy = proxy;
                        }
                        else
                        {
                            myReq.Proxy = null;
                        }
                    }
                    else
                    {
                        myReq.Proxy = null;
                    }

                    myReq.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                    myReq.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    myReq.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    myReq.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    myReq.Headers.Add("x-asc-device-name", GetMachineName());
                    myReq.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    myReq.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                    System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                    byte[] postData = encoding.GetBytes(dataStr);
                    myReq.ContentLength = postData.Length;
                    DateTime st = DateTime.Now;
                    System.IO.Stream responseStream = myReq.GetRequestStream();
                    // Throttles by writing 1024-byte chunks and sleeping 1000 / speedInKbps ms
                    // after each one. For example, with speed 100 each chunk waits 10 ms, about
                    // 100 KB/s. Because the division is integer, speeds above 1000 give no sleep.
                    // The last chunk may be shorter.
                    if (speedInKbps > 0)
                    {
                        int sleepInt = speedInKbps;
                        for (int writeIndex = 0; writeIndex < postData.Length; writeIndex += 1024)
                        {
                            if ((postData.Length - writeIndex) < 1024)
                                responseStream.Write(postData, writeIndex, postData.Length - writeIndex);
                            else
                                responseStream.Write(postData, writeIndex, 1024);
                            System.Threading.Thread.Sleep(1000 / sleepInt);
                        }
                    }
                    else
                    {
                        responseStream.Write(postData, 0, postData.Length);
                    }



                    responseStream.Close();
                    WebResponse myResp = myReq.GetResponse();
                    StreamReader sr = new System.IO.StreamReader(myResp.GetResponseStream(), encoding);
                    // Reads the reply 256 characters at a time and appends each piece to the
                    // returned string, decoding the stream as UTF-8.
                    char[] read = new char[256 + 1];
                    int count = sr.Read(read, 0, 256);

                    while (count > 0)
                    {
                        string str = new string(read, 0, count);
                        returnString += str;

                        count = sr.Read(read, 0, 256);
                        str = null;
                    }
                    myResp.Close();

                    DateTime et = DateTime.Now;

                    // Records this request for the next cookie: seconds since the local-time
                    // epoch, elapsed milliseconds, the URL, and the length of dataStr in
                    // characters rather than encoded bytes.
                    lastActionTime = Convert.ToInt64((et - unix_start_time).TotalSeconds);
                    lastActionDelta = (long)(et - st).TotalMilliseconds;
                    lastActionCommand = rUrl;
                    lastActionLength = dataStr.Length;

                    encoding = null;
                    sr.Close();
                    sr = null;
                    read = null;

                    try
                    {
                        // Status 2 counts as accepted so that callers such as getCurrentFileID can
                        // act on it. A reply such as "<status>999</status>" is logged and retried.
                        if (returnString.IndexOf("<status>") >= 0 &&
                            returnString.IndexOf("<status>0</status>") < 0 && returnString.IndexOf("<status>2</status>") < 0)
                        {
                            log.writeLog2("webupload postData error url:" + rUrl + " return: " + returnString, true);
                        }
                        else
                        {
                            isRetrieveData = true;
                        }
                    }
                    catch
                    {
                    }
                }
                catch (WebException err)
                {
                    debugLog("ERROR", "postData WebException error, url = " + rUrl + ", error message = " + err.Message + ", stack trace = " + err.StackTrace, true);
                    returnString = "";
                }
                catch (Exception err)
                {
                    debugLog("ERROR", "postData Exception error, url = " + rUrl + ", error message = " + err.Message + ", stack trace = " + err.StackTrace, true);
                    returnString = "";
                }

                if (isRetrieveData == true)
                {
                    break;
                }
                // Sleeps after every failed attempt, including the last one. With RetryMax 5 and
                // RetryInt 3, the do-while allows 6 requests in total and can sleep 18 s.
                System.Threading.Thread.Sleep(command4901RetryInt * 1000);
            } while (rIndex <= command4901RetryMax && isRetrieveData == false);

            debugLog("INFO", "postData url = " + rUrl + ", End", false);
            return returnString;
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file does not exist, which ends
        /// the upload method that called it through its outer catch.
        /// </summary>
        private long getFileSize(string path)
        {
            long fSize;
            FileInfo FileInf = new FileInfo(path);
            fSize = FileInf.Length;
            FileInf = null;
            return fSize;
        }

        /// <summary>
        /// Writes one string value under the user's File\&lt;key&gt; registry path, creating the
        /// path if it is missing.
        /// </summary>
        private void updateOnProcessingFileValue(string key, string name, string value)
        {
            RegistryKey regKey;
            regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive\" + this.userID + @"\File\" + key);
            if (value == "")
                regKey.SetValue(name, "");
            else
                regKey.SetValue(name, value);
            regKey.Close();
            regKey = null;
        }

        /// <summary>
        /// Returns the stored transaction id for a path and hash. The key name is the path with
        /// backslashes replaced by "_", cut to 100 characters, with the hash appended. For example,
        /// C:\a\b.txt with hash "abcd" becomes "C:_a_b.txtabcd". Returns "" if the base key, the
        /// subkey or the TransID value is missing. Paths that share their first 100 characters and
        /// have the same hash share one key.
        /// </summary>
        private string getTransID(string filePath, string hashValue)
        {
            string wxTransactionID = "";
            filePath = filePath.Replace(@"\", "_");
            if (filePath.Length > 100) filePath = filePath.Substring(0, 100);
            RegistryKey eeeprodKey = null;
            RegistryKey wxtransKey = null;
            eeeprodKey = Registry.CurrentUser.OpenSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive\" + this.userID + @"\UploadTransaction\");
            if (eeeprodKey == null) return "";
            wxtransKey = eeeprodKey.OpenSubKey(filePath + hashValue);
            if (wxtransKey == null) return "";
            wxTransactionID = (string)wxtransKey.GetValue("TransID");
            if (wxTransactionID == null) return "";
            eeeprodKey.Close();
            wxtransKey.Close();
            eeeprodKey = null;
            wxtransKey = null;
            return wxTransactionID;
        }

        /// <summary>
        /// An empty transactionID deletes the path-and-hash subtree. DeleteSubKeyTree throws if
        /// that subtree does not exist, and the catch absorbs it. Otherwise the id is stored as
        /// TransID. Time is written only when it is absent, so it keeps the moment the entry was
        /// first created, stored as a string.
        /// </summary>
        private void setTransID(string filePath, string hashValue, string transactionID)
        {
            try
            {
                filePath = filePath.Replace(@"\", "_");
                if (filePath.Length > 100) filePath = filePath.Substring(0, 100);
                RegistryKey regKey = null;
                RegistryKey regKey2 = null;
                if (transactionID == "")
                {
                    regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive\" + this.userID + @"\UploadTransaction");
                    regKey.DeleteSubKeyTree(filePath + hashValue);
                    return;
                }
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive\" + this.userID + @"\UploadTransaction\");
                regKey2 = regKey.CreateSubKey(filePath + hashValue);
                regKey2.SetValue("TransID", transactionID);
                if ((string)regKey2.GetValue("Time") == null)
                    regKey2.SetValue("Time", DateTime.Now);
                regKey2.Close();

                regKey.Close();
                regKey2 = null;
                regKey = null;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Streams uploadfile from offset to the end in 4096-byte chunks as the body of a POST,
        /// with optional throttling and progress values. Returns the server reply. It returns ""
        /// when a write fails, when the bytes sent don't bring the position to fileSize, or on an
        /// exception. It returns null when originalFilePath disappears at a 100 KB checkpoint.
        /// </summary>
        public string UploadBinaryFile(string uploadfile, string url, long offset, long fileSize)
        {
            FileStream fStream = null;

            try
            {
                DateTime tStart = DateTime.Now;
                DateTime tOK = DateTime.Now;
                Uri uriTarget = new Uri(url);

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uriTarget);
                webrequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                webrequest.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                webrequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                webrequest.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                webrequest.Headers.Add("x-asc-device-name", GetMachineName());
                webrequest.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                webrequest.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                webrequest.Method = "POST";
                webrequest.Timeout = -1;

                if (isgroupaware)
                {
                    string authorizeString = makeAuthorizeString();
                    webrequest.Headers.Add("Authorization", authorizeString);
                }
                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                WebProxy proxy;
                int UploadSpeedInKbps;
                string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
                string NetDomain = "";
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy = (string)regKey.GetValue("UseProxy");
                    ProxyUID = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    UseProxy = "A";
                    ProxyUID = "";
                    ProxyPWD = "";
                    ProxyMyUrl = "";
                    ProxyPort = "";
                }

                if (UseProxy == "Y")
                {
                    ServicePointManager.Expect100Continue = false;

                    string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                    proxy = new WebProxy(ProxyUrl);
                    if (!string.IsNullOrEmpty(ProxyUID))
                    {
                        NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                        if (NetDomain.Length > 0)
                        {
                            netCredentials.Domain = NetDomain;
                        }
                        proxy.Credentials = netCredentials;
                    }
                    webrequest.Proxy = proxy;
                }
                else if (UseProxy == "A")
                {
                    RegistryKey ieKey;
                    int ProxyEnable;
                    string ProxyServer;
                    ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                        ProxyServer = (string)ieKey.GetValue("ProxyServer");
                        string[] ProxyServers = ProxyServer.Split(';');
                        for (int i = 0; i < ProxyServers.Length; i++)
                        {
                            if (ProxyServers[i].IndexOf("http=") >= 0)
                            {
                                ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                            }
                        }
                    }
                    catch
                    {
                        ProxyEnable = 0;
                        ProxyServer = "";
                    }

                    if (ProxyEnable == 1)
                    {
                        ServicePointManager.Expect100Continue = false;
                        proxy = new WebProxy(ProxyServer);
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        webrequest.Proxy = proxy;
                    }
                    else
                    {
                        webrequest.Proxy = null;
                    }
                }
                else
                {
                    webrequest.Proxy = null;
                }


                fStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long endBytes = offset;
                int index = 0;
                try
                {
                    long fSize = fStream.Length;
                    // Content-Length covers only the remaining bytes. For example, with a
                    // 1000-byte file and offset 400 it is 600, and because buffering is off the
                    // body must match it exactly.
                    webrequest.ContentLength = fSize - offset;
                    webrequest.AllowWriteStreamBuffering = false;

                    System.IO.Stream reqStream = webrequest.GetRequestStream();

                    // The buffer is 4096 bytes, or the file length if that is smaller. An empty
                    // file gets a zero-length buffer, so the loop does not run.
                    byte[] buffer = new Byte[checked((uint)Math.Min(4096L, fStream.Length))];
                    int bytesRead = 0, tempTotal = 0, count = 0;
                    long lastEndBytes = endBytes;
                    fStream.Position = offset;
                    
                    tStart = DateTime.Now;
                    DateTime tStamp = DateTime.Now;
                    float bps = 0;
                    while ((bytesRead = fStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        endBytes += bytesRead;
                        // The check runs only when more than 102400 bytes have passed since the
                        // last one. With 4096-byte reads, 25 reads make exactly 102400, so the
                        // first check comes on the 26th read, at 106496 bytes. Each check confirms
                        // that originalFilePath still exists and re-reads the speed, so a change
                        // in the setting takes effect during the upload.
                        if (endBytes - lastEndBytes > 100 * 1024)
                        {
                            lastEndBytes = endBytes;
                            if (!File.Exists(this.originalFilePath))
                            {
                                return null;
                            }
                            /* 依據設定提供HTTP上傳速度 */
                            try
                            {
                                UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                            }
                            catch
                            {
                                UploadSpeedInKbps = 0;
                            }
                        }
                        // Sleeps 4096 / speed ms per chunk, whatever was actually read. For
                        // example, speed 64 gives 64 ms per 4 KB chunk, about 64 KB/s. Speeds
                        // above 4096 give no sleep.
                        if (UploadSpeedInKbps > 0)
                        {
                            System.Threading.Thread.Sleep(4096 / UploadSpeedInKbps);
                        }
                        try
                        {
                            reqStream.Write(buffer, 0, bytesRead);
                        }
                        catch
                        {
                            try
                            {
                                fStream.Close();
                                fStream.Dispose();
                                fStream = null;
                            }
                            catch { }
                            return "";
                        }

                        tempTotal = tempTotal + bytesRead;
                        // Updates progress about every 20 reads of the current size, every 81920
                        // bytes with 4096-byte reads. Before publishing the percentage it checks
                        // again that the source file still exists, so a cancelled transfer
                        // releases the file and returns "".
                        if (tempTotal >= bytesRead * 20)
                        {
                            DateTime tStop = DateTime.Now;
                            bps = (bytesRead * 20) * 8 / 1024 / ((float)(tStop - tStamp).TotalMilliseconds / 1000);
                            if (bps > 1024) bps = 1024;
                            else if (bps < 256) bps = 256;
                            else bps = 512;
                            tStamp = DateTime.Now;
                            tempTotal = 0;

                            /* 可能中途取消掉，需要先將檔案解除鎖定 */
                            if (!File.Exists(this.originalFilePath))
                            {
                                try
                                {
                                    fStream.Close();
                                    fStream.Dispose();
                                    fStream = null;
                                }
                                catch { }
                                return "";
                            }
                            // endBytes starts at offset, so the percentage counts bytes the server
                            // already had. For example, offset 40960 of a 163840-byte file at
                            // endBytes 81920 gives 50.
                            index = Convert.ToInt32(endBytes * 100 / fStream.Length);
                            setPercentage(Convert.ToString(index));
                        }
                    }
                    setPercentage("");
                }
                catch
                {
                }
                // Closes the file before the size check below, so the file is not left locked
                // whatever the outcome.
                try
                {
                    fStream.Close();
                    fStream.Dispose();
                    fStream = null;
                }
                catch { }

                // If the file grew or shrank after fileSize was measured, or the copy stopped
                // early, the method returns "" without reading a reply.
                if (endBytes != fileSize)
                {
                    return "";
                }

                WebResponse rsp = webrequest.GetResponse();
                System.IO.Stream iStream = rsp.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(iStream);

                DateTime tEnd = DateTime.Now;
                // Records this transfer for the next cookie. The length is only the bytes sent in
                // this request, endBytes - offset.
                lastActionTime = Convert.ToInt64((tEnd - this.unix_start_time).TotalSeconds);
                lastActionDelta = (long)(tEnd - tStart).TotalMilliseconds;
                lastActionCommand = url;
                lastActionLength = endBytes - offset;

                index = 100;

                /* 結果回應給使用端(此處Web應該要自行定義XML文件結構) */
                regKey.Close();
                regKey = null;

                return reader.ReadToEnd();
            }
            catch (WebException err)
            {
                debugLog("ERROR", "UploadBinaryFile Error!" + err.Message, true);
                if (fStream != null) fStream.Close();
                return "";
            }
            catch (Exception err)
            {
                debugLog("ERROR", "UploadBinaryFile Error!" + err.Message, true);
                if (fStream != null) fStream.Close();
                // Non-web exceptions also set progressValue to 100.
                this.progressValue = 100;
                return "";
            }
        }
        /// <summary>
        /// Publishes progress as the Percentage string under the settings key. Callers write a
        /// whole number such as "50" while a transfer runs and "" when it ends or fails.
        /// </summary>
        private void setPercentage(string msg)
        {
            RegistryKey regKey;
            regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
            regKey.SetValue("Percentage", msg);
            regKey.Close();
            regKey = null;
        }
        /// <summary>
        /// Posts uploadfile as multipart/form-data: one text part for each querystring entry, then
        /// one file part named fileFormName (default "file") that uses this.fileName as its
        /// filename, and a closing boundary line. Content type defaults to
        /// application/octet-stream. The request uses the given CookieContainer, not the cookie and
        /// x-asc-* headers. Returns the reply body, or null when originalFilePath disappears or any
        /// exception occurs.
        /// </summary>
        public string UploadFileEx(string uploadfile, string url, string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
        {
            try
            {
                if ((fileFormName == null) ||
                    (fileFormName.Length == 0))
                {
                    fileFormName = "file";
                }

                if ((contenttype == null) ||
                    (contenttype.Length == 0))
                {
                    contenttype = "application/octet-stream";
                }
                //如果需要POST数据
                string postdata = "?";
                if (querystring != null)
                {
                    foreach (string key in querystring.Keys)
                    {
                        postdata += key + "=" + querystring.Get(key) + "&";
                    }
                }
                Uri uri = new Uri(url);

                // The boundary is ten dashes followed by the current tick count in hexadecimal, so
                // it changes with every call.
                string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
                webrequest.CookieContainer = cookies;
                webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webrequest.Method = "POST";
                webrequest.Timeout = -1;

                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                WebProxy proxy;
                int UploadSpeedInKbps;
                string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
                string NetDomain = "";
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy = (string)regKey.GetValue("UseProxy");
                    ProxyUID = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    UseProxy = "A";
                    ProxyUID = "";
                    ProxyPWD = "";
                    ProxyMyUrl = "";
                    ProxyPort = "";
                }

                if (UseProxy == "Y")
                {
                    ServicePointManager.Expect100Continue = false;

                    string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                    proxy = new WebProxy(ProxyUrl);
                    if (!string.IsNullOrEmpty(ProxyUID))
                    {
                        NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                        if (NetDomain.Length > 0)
                        {
                            netCredentials.Domain = NetDomain;
                        }
                        proxy.Credentials = netCredentials;
                    }
                    webrequest.Proxy = proxy;
                }
                else if (UseProxy == "A")
                {
                    RegistryKey ieKey;
                    int ProxyEnable;
                    string ProxyServer;
                    ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                        ProxyServer = (string)ieKey.GetValue("ProxyServer");
                        string[] ProxyServers = ProxyServer.Split(';');
                        for (int i = 0; i < ProxyServers.Length; i++)
                        {
                            if (ProxyServers[i].IndexOf("http=") >= 0)
                            {
                                ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                            }
                        }
                    }
                    catch
                    {
                        ProxyEnable = 0;
                        ProxyServer = "";
                    }

                    if (ProxyEnable == 1)
                    {
                        ServicePointManager.Expect100Continue = false;
                        proxy = new WebProxy(ProxyServer);
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        webrequest.Proxy = proxy;
                    }
                    else
                    {
                        webrequest.Proxy = null;
                    }
                }
                else
                {
                    webrequest.Proxy = null;
                }


                StringBuilder sb = new StringBuilder();
                //如果需要POST数据

                if (querystring != null)
                {
                    foreach (string key in querystring.Keys)
                    {
                        sb.Append("--");
                        sb.Append(boundary);
                        sb.Append("\r\n");
                        sb.Append("Content-Disposition: form-data; name=\"");
                        sb.Append(key);
                        sb.Append("\"");
                        sb.Append("\r\n\r\n");
                        sb.Append(querystring.Get(key));
                        sb.Append("\r\n");
                    }
                }

                sb.Append("--");
                sb.Append(boundary);
                sb.Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(fileFormName);
                sb.Append("\"; filename=\"");
                sb.Append(this.fileName);
                sb.Append("\"");
                sb.Append("\r\n");
                sb.Append("Content-Type: ");
                sb.Append(contenttype);
                sb.Append("\r\n");
                sb.Append("\r\n");

                string postHeader = sb.ToString();
                byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);

                // Build the trailing boundary string as a byte array
                // ensuring the boundary appears on a line by itself

                byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                FileStream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);
                // Content-Length is the UTF-8 part headers plus the raw file plus the trailing
                // boundary. Buffering stays on by default, but the length must still match the
                // bytes written.
                long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
                webrequest.ContentLength = length;

                Stream requestStream = webrequest.GetRequestStream();

                // Write out our post header
                requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

                byte[] buffer = new Byte[checked((uint)Math.Min(4096, fileStream.Length))];
                int bytesRead = 0, tempTotal = 0, lastTotal = 0;

                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    tempTotal = tempTotal + bytesRead;
                    // Checks that originalFilePath still exists each time more than 100 KB has
                    // been written since the last check. If it is gone, the method returns null
                    // before the request is completed.
                    if (tempTotal - lastTotal > 100 * 1024)
                    {
                        lastTotal = tempTotal;
                        if (!File.Exists(this.originalFilePath))
                        {
                            return null;
                        }
                    }
                    requestStream.Write(buffer, 0, bytesRead);
                }
                requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                WebResponse webresponse = webrequest.GetResponse();
                Stream s = webresponse.GetResponseStream();
                StreamReader sr = new StreamReader(s);

                // progressValue is set to 100 on completion here and in the catch below.
                this.progressValue = 100;
                /* 關閉正規登錄的控制 */
                fileStream.Close();
                regKey.Close();
                regKey = null;

                //return the result 
                return sr.ReadToEnd();
            }
            catch
            {
                this.progressValue = 100;
                return null;
            }
        }
        /// <summary>
        /// Prefixes the message with its type and a colon, as in "INFO:init ok", and passes the
        /// error flag to the shared log.
        /// </summary>
        private void debugLog(string type, string strLog, bool isErr)
        {
            {
                log.writeLog2(type + ":" + strLog, isErr);
            }
        }
        /// <summary>
        /// Downloads downloadFileID in full to downloadPath through the directdownload endpoint,
        /// with the token in the URL path. versionStr is empty and offset is 0, so an existing
        /// local file is replaced. A missing token only clears progress. Negative results, -888 for
        /// web errors and -999 for others, are logged as failures.
        /// </summary>
        public void downloadFile()
        {
            if (string.IsNullOrEmpty(tokenString))
            {
                setPercentage("");
                return;
            }
            if (etagString == "") etagString = "system.new";
            string versionStr;
            versionStr = "";
            long offset = 0;
            XmlDocument xmldoc = new XmlDocument();

            try
            {
                long fSize = 0;
                fSize = downloadFileFromWeb(
                    "" + webRelayURL + "/webrelay/directdownload/" + this.tokenString + "/?fi=" + downloadFileID + versionStr,
                    downloadPath,
                    downloadPath, offset);

                if (fSize < 0)
                    debugLog("ERROR", "download file fail (" + fSize + "):" + downloadPath, true);
                else
                    debugLog("INFO", "download file ok!:" + downloadPath, false);
                setPercentage("");
            }
            catch (Exception e)
            {
                debugLog("ERROR", "downloadFile: Unexpected Error.", true);
                setPercentage("");
            }
        }
        /// <summary>
        /// Fetches remoteFilename with a GET and writes it to localFilename, creating the file when
        /// offset is 0 and appending otherwise. Returns offset plus the bytes received, -888 after
        /// a WebException, or -999 after any other exception. originalFilename is not read.
        /// </summary>
        public long downloadFileFromWeb(string remoteFilename, string localFilename, string originalFilename, long offset)
        {
            DateTime tStart, tEnd;
            long myLength = offset;
            Stream rStream = null;
            FileStream lStream = null;
            WebResponse response = null;

            try
            {
                WebRequest webReq = (WebRequest)HttpWebRequest.Create(remoteFilename);

                // The cookie includes the last-action a, t, d and l fields only when the previous
                // recorded command was itself a directdownload. Otherwise a shorter cookie without
                // them is sent.
                if (lastActionCommand.Contains("/webrelay/directdownload"))
                {
                    webReq.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta + ";l=" + lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                }
                else
                {
                    webReq.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=" + SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD=" + SAPIDATA.SystemModel + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                }
                webReq.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                webReq.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                webReq.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                webReq.Headers.Add("x-asc-device-name", GetMachineName());
                webReq.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                webReq.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                /* 依據設定提供HTTP上傳速度 */
                RegistryKey regKey;
                WebProxy proxy;
                int UploadSpeedInKbps;
                string UseProxy, ProxyUID, ProxyPWD, ProxyMyUrl, ProxyPort;
                string NetDomain = "";
                regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\RemoteDrive");
                try
                {
                    UploadSpeedInKbps = Convert.ToInt32((string)regKey.GetValue("UploadSpeedInKbps"));
                    UseProxy = (string)regKey.GetValue("UseProxy");
                    ProxyUID = (string)regKey.GetValue("ProxyUID");
                    ProxyPWD = (string)regKey.GetValue("ProxyPassword");
                    ProxyMyUrl = (string)regKey.GetValue("ProxyUrl");
                    ProxyPort = (string)regKey.GetValue("ProxyPort");
                }
                catch
                {
                    UploadSpeedInKbps = 0;
                    // Unlike the upload paths, a registry read failure here falls back to "N",
                    // which means no proxy.
                    UseProxy = "N";
                    ProxyUID = "";
                    ProxyPWD = "";
                    ProxyMyUrl = "";
                    ProxyPort = "";
                }

                if (UseProxy == "Y")
                {
                    ServicePointManager.Expect100Continue = false;

                    string ProxyUrl = "http://" + ProxyMyUrl + ":" + ProxyPort + "/";
                    proxy = new WebProxy(ProxyUrl);
                    if (!string.IsNullOrEmpty(ProxyUID))
                    {
                        NetworkCredential netCredentials = new NetworkCredential(ProxyUID, ProxyPWD);
                        if (NetDomain.Length > 0)
                        {
                            netCredentials.Domain = NetDomain;
                        }
                        proxy.Credentials = netCredentials;
                    }
                    webReq.Proxy = proxy;
                }
                else if (UseProxy == "A")
                {
                    RegistryKey ieKey;
                    int ProxyEnable;
                    string ProxyServer;
                    ieKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        ProxyEnable = (int)ieKey.GetValue("ProxyEnable");
                        ProxyServer = (string)ieKey.GetValue("ProxyServer");
                        string[] ProxyServers = ProxyServer.Split(';');
                        for (int i = 0; i < ProxyServers.Length; i++)
                        {
                            if (ProxyServers[i].IndexOf("http=") >= 0)
                            {
                                ProxyServer = ProxyServers[i].Substring(ProxyServers[i].IndexOf("http=") + 5);
                            }
                        }
                    }
                    catch
                    {
                        ProxyEnable = 0;
                        ProxyServer = "";
                    }

                    if (ProxyEnable == 1)
                    {
                        ServicePointManager.Expect100Continue = false;
                        proxy = new WebProxy(ProxyServer);
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        webReq.Proxy = proxy;
                    }
                    else
                    {
                        webReq.Proxy = null;
                    }
                }
                else
                {
                    webReq.Proxy = null;
                }

                ((HttpWebRequest)webReq).UserAgent = "Mozilla 5.0";
                tStart = DateTime.Now;

                if (webReq != null)
                {
                    response = webReq.GetResponse();
                    // ContentLength is -1 when the server does not send a length. The progress
                    // value then stays 0.
                    Int64 totalBytes = response.ContentLength;
                    if (response != null)
                    {
                        rStream = response.GetResponseStream();

                        if (offset == 0)
                            lStream = File.Create(localFilename);
                        else
                        {
                            lStream = new FileStream(localFilename, FileMode.Append);
                        }
                        byte[] buffer = new byte[1024];
                        int bytesRead;
                        // The loop writes before checking the count. The final read returns 0, so
                        // that last write adds nothing.
                        do
                        {
                            bytesRead = rStream.Read(buffer, 0, buffer.Length);
                            lStream.Write(buffer, 0, bytesRead);
                            myLength += bytesRead;
                            int index = 0;
                            if (totalBytes > 0)
                                index = Convert.ToInt32(myLength * 100 / totalBytes);
                            setPercentage(Convert.ToString(index));
                        } while (bytesRead > 0);
                    }
                    tEnd = DateTime.Now;
                    // Records this download for the next cookie, using total bytes including
                    // offset as the length.
                    lastActionTime = Convert.ToInt64((tEnd - this.unix_start_time).TotalSeconds);
                    lastActionDelta = (long)(tEnd - tStart).TotalMilliseconds;
                    lastActionCommand = remoteFilename;
                    lastActionLength = myLength;
                }
                if (response != null) response.Close();
                if (rStream != null) rStream.Close();
                if (lStream != null) lStream.Close();
                regKey.Close();
                regKey = null;
                return myLength;
            }
            catch (WebException err)
            {
                debugLog("ERROR", "downloadFileFromWeb web error, message = "+err.Message+", stack trace = "+err.StackTrace, true);
                if (response != null) response.Close();
                if (rStream != null) rStream.Close();
                if (lStream != null) lStream.Close();
                return -888;
            }
            catch (Exception err)
            {
                debugLog("ERROR", "downloadFileFromWeb error, message = "+err.Message+", stack trace = "+err.StackTrace, true);
                if (response != null) response.Close();
                if (rStream != null) rStream.Close();
                if (lStream != null) lStream.Close();
                return -999;
            }
        }
    }
}
