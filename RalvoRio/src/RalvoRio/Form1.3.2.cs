/*
 * Gathers account and storage figures from the remote services, finds the service gateway, uploads
 * files as multipart HTTP POSTs and finds or creates remote folders. getAccountInfo first makes
 * sure serviceGatewayURL (via requestServiceGateway) and tokenReturn (via requestToken) are set,
 * then posts a getinfo request and caches the reply for GetAccountInfoExpireSeconds.
 * getDiskSizeInfoFromListACL computes a second set of quota totals from two ACL listings fetched
 * through inInfoRelayC. UploadFileEx builds the multipart body by hand and chooses a proxy from
 * registry settings. getCurrentFolderID looks a folder up by name and otherwise creates it at
 * infoRelayURL with retries, carrying the shared etagString from one create reply into the next
 * request.
 */
#define TRACE
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using System.Net.Sockets;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using Newtonsoft.Json;
using System.Globalization;

using System.Security.AccessControl;
using CallbackFS;
using System.Dynamic;
using System.Reflection.Emit;
using System.Runtime;
using System.Management;
using Obsaza.Utility;
using log4net;
using System.Web;
using Microsoft.Win32;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fills GETINFO_freeSpace, packageCapacity, GETINFO_maxfilesize, teamFolderID,
        /// teamFolderAdmin, GETINFO_diskCapacity and GETINFO_usedQuota from the getinfo reply. When
        /// the server does not answer with status 0, the method returns without touching any of
        /// them.
        /// </summary>
        public void getAccountInfo(bool ReflashNow)
        {
            try
            {
                // The gateway must be known before the getinfo URL is built. A failed lookup is
                // swallowed here, so serviceGatewayURL can stay empty and the post below then
                // fails inside its own try.
                if (String.IsNullOrEmpty(serviceGatewayURL))
                {
                    requestServiceGateway();
                }

            }
            catch { }
            try
            {
                // A token is requested only when no command-supplied token exists. Inside this
                // branch commandRequestTokenReturn is already empty, so the request happens when
                // the current token is empty or infoRelayURL is empty.
                if (string.IsNullOrEmpty(commandRequestTokenReturn))
                {
                    if (String.IsNullOrEmpty(tokenReturn.token) ||
                       (string.IsNullOrEmpty(infoRelayURL) && String.IsNullOrEmpty(commandRequestTokenReturn)))
                    {
                        tokenReturn = requestToken();
                    }
                }
            }
            catch { }
            string strXML;
            string WEB_responseXML = "";

            XmlDocument doc = new XmlDocument();
            XmlNodeList xnl = null;
            XmlNodeList xnlPackage = null;
            // DateTime ticks are 100 ns units, so one second is 10,000,000 ticks. For example,
            // GetAccountInfoExpireSeconds = 60 refetches once more than 600,000,000 ticks have
            // passed since the last good reply. A fetch also happens whenever nothing has been
            // cached yet.
            if (((System.DateTime.Now.Ticks - lastGetAccountInfoTime) > (GetAccountInfoExpireSeconds * 10000000))
                || string.IsNullOrEmpty(lastGetAccountInfoXml))
            {
                try
                {
                    // The request body is assembled by string concatenation from the current token
                    // and RuningUserID.
                    strXML = "<getinfo><token>" + tokenReturn.token + "</token><userid>" + RuningUserID + "</userid><time>2008/1/1</time></getinfo>";
                    WEB_responseXML = postData(serviceGatewayURL + "/member/getinfo/", strXML);
                    if (stringDebug > 3) log.writeLog2("getinfo responseXML= " + WEB_responseXML,false);
                    
                    // Success is detected by a plain substring match on the status element. Only a
                    // successful reply is cached and timestamped, so a failed reply never replaces
                    // the cached one.
                    if (WEB_responseXML.IndexOf("<status>0</status>") != -1)
                    {
                        lastGetAccountInfoTime = System.DateTime.Now.Ticks;
                        lastGetAccountInfoXml = WEB_responseXML;
                    }
                    else
                    {
                        // In ticket mode CheckStatus2_XML gets to inspect the failed reply. Either
                        // way the method returns, leaving all the fields with their previous
                        // values.
                        if (commandTicketMode)
                        {
                            if (CheckStatus2_XML(WEB_responseXML)) return;
                        }
                        return;
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Inside the expiry window the cached XML is parsed again, so the fields are
                // reassigned from the same reply.
                WEB_responseXML = lastGetAccountInfoXml;
            }

            #region "分析XML"
            // If postData threw, WEB_responseXML is still "" and parsing is skipped entirely.
            if (!string.IsNullOrEmpty(WEB_responseXML))
            {
                try
                {
                    doc.LoadXml(WEB_responseXML);
                    // Each field below is read in its own try, so a missing or malformed element
                    // leaves only that field unchanged instead of abandoning the rest.
                    xnl = doc.SelectNodes("getinfo");
                    try
                    {
                        xnlPackage = xnl.Item(0).SelectNodes("package");
                    }
                    catch { }
                    try
                    {
                        // The server sends megabytes, which are converted to bytes. For example,
                        // "500" becomes 500 * 1024 * 1024 = 524,288,000.
                        GETINFO_freeSpace = System.Convert.ToInt64(xnl.Item(0).SelectNodes("freecapacity").Item(0).InnerText) * 1024 * 1024;
                    }
                    catch { }
                    try
                    {
                        // Capacity and maximum file size come from the first package element. If
                        // xnlPackage could not be selected, the exception is swallowed and both
                        // fields keep their old values.
                        packageCapacity = System.Convert.ToInt64(xnlPackage.Item(0).SelectNodes("capacity").Item(0).InnerText) * 1024 * 1024;
                    }
                    catch { }

                    try
                    {
                        GETINFO_maxfilesize = System.Convert.ToInt64(xnlPackage.Item(0).SelectNodes("maxfilesize").Item(0).InnerText) * 1024 * 1024;
                    }
                    catch { }

                    try
                    {
                        // teamFolderAdmin is assigned only after teamfolderid was found. A missing
                        // teamfolderid skips both assignments.
                        teamFolderID = xnl.Item(0).SelectNodes("teamfolderid").Item(0).InnerText;
                        teamFolderAdmin = xnl.Item(0).SelectNodes("teamadmin").Item(0).InnerText;
                    }
                    catch { }
                    try
                    {
                        // Unlike the fields above, disk capacity and used quota are reset to 0
                        // when their element is missing or not numeric.
                        GETINFO_diskCapacity = System.Convert.ToInt64(xnl.Item(0).SelectNodes("diskfreespace").Item(0).InnerText) * 1024 * 1024;
                    }
                    catch
                    {
                        GETINFO_diskCapacity = 0;
                    }
                    try
                    {
                        GETINFO_usedQuota = System.Convert.ToInt64(xnl.Item(0).SelectNodes("usedcapacity").Item(0).InnerText) * 1024 * 1024;
                    }
                    catch
                    {
                        GETINFO_usedQuota = 0;
                    }
                }
                catch
                {
                }
            }
            #endregion
        }

        /// <summary>
        /// Recomputes the ListACL totals from scratch on every call: the caller's own ACLs at the
        /// root (first argument "") plus all ACLs under "projectspace". Both listings are fetched
        /// before any summing, so an exception from either call leaves all three totals at zero.
        /// </summary>
        public void getDiskSizeInfoFromListACL(bool ReflashNow)
        {
            ListACL_usedQuota = 0;
            ListACL_diskCapacity = 0;
            ListACL_freeSpace = 0;
            try
            {
                {
                    InfoRelay.ListACLsReturn inACL = inInfoRelayC.API_ListACLs("",
                                                                                        "",
                                                                                        true,
                                                                                        commandUserID,
                                                                                        tokenReturn.token,
                                                                                        InfoRelay.ACLType.OnlyForMe);
                    InfoRelay.ListACLsReturn inACLPS = inInfoRelayC.API_ListACLs("projectspace",
                                                                                        "",
                                                                                        true,
                                                                                        commandUserID,
                                                                                        tokenReturn.token,
                                                                                        InfoRelay.ACLType.All);
                    if (inACL.AclLists_Count > 0)
                    {
                        foreach (InfoRelay.AclReturn ar in inACL.AclLists)
                        {
                            if (ar.isFolder)
                            {
                                ListACL_usedQuota += ar.used;
                                // A folder with quota 0 but some usage counts its usage as its
                                // capacity, so it adds no free space. For example, quota 0 and
                                // used 300 adds 300 to both totals, while quota 1000 and used 300
                                // adds 1000 and 300, which is 700 free.
                                if (ar.quota == 0 && ar.used > 0)
                                {
                                    ListACL_diskCapacity += ar.used;
                                }
                                else
                                {
                                    ListACL_diskCapacity += ar.quota;
                                }
                                // Free space is recomputed after every folder, so its final value
                                // is total capacity minus total usage across both listings.
                                ListACL_freeSpace = ListACL_diskCapacity - ListACL_usedQuota;
                            }
                        }
                    }
                    // Project-space folders follow the same rule and add to the same running
                    // totals.
                    if (inACLPS.AclLists_Count > 0)
                    {
                        foreach (InfoRelay.AclReturn ar in inACLPS.AclLists)
                        {
                            if (ar.isFolder)
                            {
                                ListACL_usedQuota += ar.used;
                                if (ar.quota == 0 && ar.used > 0)
                                {
                                    ListACL_diskCapacity += ar.used;
                                }
                                else
                                {
                                    ListACL_diskCapacity += ar.quota;
                                }
                                ListACL_freeSpace = ListACL_diskCapacity - ListACL_usedQuota;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves serviceGatewayURL. A non-blank commandServiceGatewayURL takes precedence, and
        /// any gateway already set ends the method without a network call.
        /// </summary>
        private void requestServiceGateway()
        {
            log.writeLog2("requestServiceGateway start!", false);
            string strXML = "";
            string WEB_responseXML = "";
            //================
            if (!string.IsNullOrEmpty(commandServiceGatewayURL.Trim()))
            {
                serviceGatewayURL = commandServiceGatewayURL;
            }
            //================
            if (!String.IsNullOrEmpty(serviceGatewayURL)) return;
            //================
            try
            {
                XmlDocument doc = new XmlDocument();

                // The body is built with XmlDocument, so InnerText escapes markup characters in
                // the user ID, password hash and language. The hash is lower-cased with the
                // invariant culture. If building fails, strXML stays "" and is still posted.
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlElement root = xmlDoc.CreateElement("requestservicegateway");
                    xmlDoc.AppendChild(root);

                    XmlElement userid = xmlDoc.CreateElement("userid", "");
                    userid.InnerText = RuningUserID;
                    root.AppendChild(userid);

                    XmlElement hashpwd = xmlDoc.CreateElement("hashpwd", "");
                    hashpwd.InnerText = userPassword.ToLower(CultureInfo.InvariantCulture);
                    root.AppendChild(hashpwd);

                    XmlElement language = xmlDoc.CreateElement("language", "");
                    language.InnerText = userLanguage;
                    root.AppendChild(language);

                    XmlElement service = xmlDoc.CreateElement("service", "");
                    service.InnerText = "1";
                    root.AppendChild(service);

                    XmlElement time = xmlDoc.CreateElement("time", "");
                    // DateTime.ToString() without a format uses the current culture, so the time
                    // text varies with regional settings.
                    time.InnerText = System.DateTime.Now.ToString();
                    root.AppendChild(time);

                    XmlElement ignoredomain = xmlDoc.CreateElement("ignoredomain", "");
                    ignoredomain.InnerText = "1";
                    root.AppendChild(ignoredomain);

                    strXML = xmlDoc.OuterXml;
                    hashpwd = null;
                    userid = null;
                    xmlDoc = null;
                }
                catch {
                   }
                if (stringDebug > 3) log.writeLog2("post HTTP :" + servicePortalURL + "/member/requestservicegateway/",false);
                // This request goes to servicePortalURL, not the gateway. LoadXml throws on an
                // empty or malformed reply, and the outer catch logs that only when stringDebug >
                // 0.
                WEB_responseXML = postData(servicePortalURL + "/member/requestservicegateway/", strXML);
                if (stringDebug > 3) log.writeLog2("post HTTP ok " + WEB_responseXML,false);
                doc.LoadXml(WEB_responseXML);
                XmlNodeList xnl = doc.SelectNodes("requestservicegateway");
                try
                {
                    // isPrivate sets the lookup order: private installs try wesservicegateway
                    // first and then servicegateway, all others the reverse. The fallback runs
                    // only when the first lookup set an empty string.
                    if (isPrivate)
                    {
                        try
                        {
                            serviceGatewayURL = xnl.Item(0).SelectNodes("wesservicegateway").Item(0).InnerText;
                        }
                        catch { }
                        if (serviceGatewayURL == "")
                        {
                            try
                            {
                                serviceGatewayURL = xnl.Item(0).SelectNodes("servicegateway").Item(0).InnerText;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            serviceGatewayURL = xnl.Item(0).SelectNodes("servicegateway").Item(0).InnerText;
                        }
                        catch { }
                        if (serviceGatewayURL == "")
                        {
                            try
                            {
                                serviceGatewayURL = xnl.Item(0).SelectNodes("wesservicegateway").Item(0).InnerText;
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // An empty gateway clears the stored user ID and password and returns before the
                // URL is normalised.
                if (serviceGatewayURL == "")
                {
                    log.writeLog2("requestServiceGateway serviceGatewayURL NULL:clear memery UIDPWD", true);
                  
                    RuningUserID = "";
                    userPassword = "";
                    
                    return;
                }
                if (! serviceGatewayURL.ToLower(CultureInfo.InvariantCulture).StartsWith("http")) serviceGatewayURL = "https://" + serviceGatewayURL;
                doc = null;
            }
            catch(Exception ex)
            {
                if (stringDebug > 0) log.writeLog2("requestServiceGateway error:" + ex.Message,true);
            }
            //===============
            log.writeLog2("requestServiceGateway end!", false);
        }
        /// <summary>
        /// Upload a file to a web server (HTTP POST)
        /// </summary>
        /// <param name="uploadfile">file to upload</param>
        /// <param name="url">webserver page URL to upload the file</param>
        /// <param name="fileFormName">The name of the form for the file field. Can be null</param>
        /// <param name="fileName">The name of the form for the file file name field. Can be null</param>
        /// <param name="contenttype">The content type for this POST. Can be null</param>
        /// <param name="querystring">The querystring to be sent with the post. Can be null</param>
        /// <param name="cookies">Pass the asp.net cookies</param>
        /// <returns>returns the content of the response received from the webserver</returns>
        public string UploadFileEx(string uploadfile, string url, string fileFormName, string fileName, string contenttype, NameValueCollection querystring, CookieContainer cookies, bool zeroByte)
        {
            // Declared outside the try so the catch can close the file when any later step throws.
            FileStream parameterQuery = null;
            try
            {
                if (stringDebug > 2) log.writeLog2("UploadFileEx url:" + url,false);
                //
                if (string.IsNullOrEmpty(fileFormName))
                {
                    fileFormName = "file";
                }
                if (string.IsNullOrEmpty(contenttype))
                {
                    contenttype = "application/octet-stream";
                }

                // querystr ends with a trailing "&" and is used only by the log line. The
                // parameters reach the server as form fields in the body, and the Uri is built
                // from url unchanged.
                string querystr = "?";
                if (querystring != null)
                    foreach (string name in querystring.Keys)
                    {
                        //添加的變數
                        querystr = querystr + name + "=" + querystring.Get(name) + "&";
                    }
                if (stringDebug > 2) log.writeLog2("UploadFileEx querystring:" + querystr,false);
                //
                Uri uri = new Uri(url);
                // The boundary is ten dashes followed by the hex tick count, so calls made at
                // different ticks get different boundaries.
                string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                //
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
                webrequest.CookieContainer = cookies;
                webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webrequest.Method = "POST";
                // A value of -1 disables the request timeout so long uploads are not cut off. It
                // also means a stalled server blocks this thread indefinitely.
                webrequest.Timeout = -1;

                // The Cookie header reports the last action's command, time, delta and length, the
                // client version, the OS major and minor numbers separated by a space, and the
                // sequence ID.
                webrequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;" + "a=" +
                                        lastActionCommand + ";t=" + lastActionTime + ";d=" + lastActionDelta +
                                        ";l=" + lastActionLength + ";c=0;v=" + versionString +
                                        ";BRIVETIX_MANU=;BRIVETIX_PROD=" +
                            ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                                        ";sid=" + sequenceID);

                // Custom headers repeat the sequence ID and version and add the Windows version
                // name and the machine's name, maker and model.
                webrequest.Headers.Add("x-asc-sid", sequenceID);
                webrequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                webrequest.Headers.Add("x-asc-sid-version", versionString);
                webrequest.Headers.Add("x-asc-device-name", GetMachineName());
                webrequest.Headers.Add("x-asc-device-maker", SystemManufacturer);
                webrequest.Headers.Add("x-asc-device-model", SystemModel);
                //
                int Proxy_UploadSpeedInKbps = 0;
                string useProxy = "";
                string proxyUID = "";
                string proxyPassword = "";
                string proxyURL = "";
                string proxyPort = "";
                string proxyDomain = "";
                // CreateSubKey opens the key or creates it under HKCU. With the values absent,
                // GetValue returns null, Convert.ToInt32 of a null string gives 0 and useProxy
                // stays null, so the final else below turns the proxy off. The catch defaults
                // apply only when a read throws, for example on a non-numeric speed value.
                RegistryKey inSub_saveConfig = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\BigPacker");
                try
                {
                    Proxy_UploadSpeedInKbps = Convert.ToInt32((string)inSub_saveConfig.GetValue("UploadSpeedInKbps"));
                    useProxy = (string)inSub_saveConfig.GetValue("UseProxy");
                    proxyUID = (string)inSub_saveConfig.GetValue("ProxyUID");
                    proxyPassword = (string)inSub_saveConfig.GetValue("ProxyPassword");
                    proxyURL = (string)inSub_saveConfig.GetValue("ProxyUrl");
                    proxyPort = (string)inSub_saveConfig.GetValue("ProxyPort");
                }
                catch
                {
                    Proxy_UploadSpeedInKbps = 0;
                    //未設定 = A :自動偵測
                    //UseProxy  Y : 使用指定代理 / N: 不使用代理 / A : 自動偵測
                    useProxy = "A";
                    proxyUID = "";
                    proxyPassword = "";
                    proxyURL = "";
                    proxyPort = "";
                }
                //
                if (useProxy == "Y")
                {
                    //Expect: 100-Continue breaks uploads of some .mp4 files through a proxy (HTTP 504 Gateway Timeout)
                    System.Net.ServicePointManager.Expect100Continue = false;

                    //'instance a proxy object
                    string myProxy = "http://" + proxyURL + ":" + proxyPort + "/";
                    System.Net.WebProxy inProxy = new System.Net.WebProxy(myProxy);

                    //'If we have a username then add credentials
                    if (proxyUID.Length > 0)
                    {
                        System.Net.NetworkCredential nc = new System.Net.NetworkCredential(proxyUID, proxyPassword);
                        if (proxyDomain.Length > 0)
                        {
                            nc.Domain = proxyDomain;
                        }
                        inProxy.Credentials = nc;
                    }
                    webrequest.Proxy = inProxy;
                }
                else if (useProxy == "A")
                {
                    RegistryKey subKey;
                    int proxyEnable = 0;
                    string proxyServer = "";

                    // Auto-detect mode reads the current user's system Internet Settings.
                    subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
                    //
                    try
                    {
                        // Unboxing a missing ProxyEnable throws, and so does splitting a missing
                        // ProxyServer. Either one lands in the catch, which disables the proxy.
                        proxyEnable = (int)subKey.GetValue("ProxyEnable");
                        proxyServer = (string)subKey.GetValue("ProxyServer");
                        // ProxyServer is either a single host:port or a per-protocol list. For
                        // "http=p1:8080;https=p2:8443" the loop keeps "p1:8080"; a single entry
                        // without "http=" is used as it is.
                        string[] dual_url = proxyServer.Split(new char[] { ';' });
                        for (int i = 0; i < dual_url.Length; i++)
                        {
                            if (dual_url[i].IndexOf("http=") >= 0)
                            {
                                proxyServer = dual_url[i].Substring(dual_url[i].IndexOf("http=") + "http=".Length);
                            }
                        }
                    }
                    catch
                    {
                        proxyEnable = 0;
                        proxyServer = "";
                    }

                    if (proxyEnable == 1)
                    {
                        //Expect: 100-Continue breaks uploads of some .mp4 files through a proxy (HTTP 504 Gateway Timeout)
                        System.Net.ServicePointManager.Expect100Continue = false;

                        //'instance a proxy object
                        System.Net.WebProxy inProxy = new System.Net.WebProxy(proxyServer);
                        // The proxy authenticates with the logged-on user's default network
                        // credentials.
                        inProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                        webrequest.Proxy = inProxy;
                    }
                    else
                    {
                        //'Sets PRoxy to Nothing to turn off process
                        webrequest.Proxy = null;
                    }
                }
                else
                {
                    webrequest.Proxy = null;
                }
                //===========================================
                StringBuilder sb = new StringBuilder();
                if (querystring != null)
                    foreach (string name in querystring.Keys)
                    {
                        sb.Append("--");
                        sb.Append(boundary);
                        sb.Append("\r\n");
                        sb.Append("Content-Disposition: form-data; name=\"");
                        sb.Append(name);
                        sb.Append("\"");
                        sb.Append("\r\n\r\n");
                        sb.Append(querystring.Get(name));
                        sb.Append("\r\n");
                    }
                sb.Append("--");
                sb.Append(boundary);
                sb.Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(fileFormName);
                sb.Append("\"; filename=\"");
                sb.Append(fileName);
                sb.Append("\"");
                sb.Append("\r\n");
                sb.Append("Content-Type: ");
                sb.Append(contenttype);
                sb.Append("\r\n");
                sb.Append("\r\n");

                string postHeader = sb.ToString();
                // The header is encoded as UTF-8, so a non-ASCII file name is sent as UTF-8 bytes.
                // The boundary text is plain ASCII.
                byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);
                //
                byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                //
                // Now we need the statistics for the binary file we're uploading
                //
                parameterQuery = null;
                long length = 0;
                // An empty path forces the zero-byte case, which sends only the part headers and
                // the trailing boundary.
                if (String.IsNullOrEmpty(uploadfile)) zeroByte = true;
                if (!zeroByte)
                {
                    parameterQuery = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);
                    // ContentLength must equal exactly the bytes written below. With a 15-digit
                    // hex tick count boundaryBytes is 31 bytes, so a 180-byte header and a
                    // 10,000-byte file give 10,211.
                    length = postHeaderBytes.Length + parameterQuery.Length + boundaryBytes.Length;
                }
                else
                {
                    length = postHeaderBytes.Length + boundaryBytes.Length;
                }
                webrequest.ContentLength = length;
                //
                Stream requestStream = webrequest.GetRequestStream();
                //request headers and additional data
                requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                //Write the file
                if (!zeroByte)
                {
                    // The buffer is at most 4 KB. For an empty file it has length 0, so Read
                    // returns 0 and the loop ends at once.
                    byte[] buffer = new byte[(int)Math.Min(4096L, parameterQuery.Length)];
                    int bytesRead = 0;
                    int lastalivepercent = 0;
                    int bytesRead2 = 0;
                    while ((bytesRead = parameterQuery.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        bytesRead2 += bytesRead;
                        if (bytesRead2 - lastalivepercent > 100 * 1024)
                        {
                            lastalivepercent = bytesRead2;
                        }
                        requestStream.Write(buffer, 0, bytesRead);
                    }
                }
                requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                //====================
                WebResponse responce = webrequest.GetResponse();
                Stream s = responce.GetResponseStream();
                StreamReader sr = new StreamReader(s);
                //=====================
                //Close of the file we uploaded if
                if (!zeroByte) parameterQuery.Close();
                //
                //釋放
                inSub_saveConfig.Close();
                inSub_saveConfig = null;


                // The response text is passed to Status995PopMsg before it is returned.
                string strReturn = "";
                strReturn = sr.ReadToEnd();
                Status995PopMsg(strReturn);
                ////return the content of the response
                return strReturn;
            }
            catch (Exception ex)
            {
                // Any failure is logged when stringDebug > 0 and returns null instead of throwing.
                if (stringDebug > 0) log.writeLog2("uploadfileex web error:" + ex.Message + "\n" + ex.StackTrace,true);
                if (parameterQuery != null) parameterQuery.Close();
                return null;
            }
        }
        /// <summary>
        /// get the currentId according to the upper Folder
        /// </summary>
        private string getCurrentFolderID(string currentFolderName, string parentFolderID, string parentFolderUID, bool inProcess, string inUserID)
        {
            // An empty etagString is replaced with "system.new" before the first create. Each
            // successful create stores the reply's scrip here, and the next create request sends
            // that value.
            if (etagString == "") etagString = "system.new";

            string currentFolderID;//currentFolderID為create完後的returnID
            string strXML;//XML
            string webresponseXML; //response XML
            XmlDocument doc = new XmlDocument();

            currentFolderID = "";

            // Looks for an existing child of parentFolderID with this name. Only status "0" with a
            // Folder type is accepted, so a file with the same name leads to a folder being
            // created.
            InfoRelay.PropfindReturn inPropfind = inInfoRelayC.API_Propfind(commandUserID, inUserID, tokenReturn.token, parentFolderID, currentFolderName, InfoRelay.FItemType.Folder);
            if (inPropfind.status == "0")
            {
                if (inPropfind.FType == InfoRelay.FItemType.Folder)
                {
                    currentFolderID = inPropfind.FID;
                }
            }
            if (string.IsNullOrEmpty(currentFolderID))
            {
                // Timestamps are whole seconds since unix_start_time, rounded by Convert.ToUInt32;
                // for example, 90.6 seconds gives "91".
                string attributeTime = Convert.ToString(Convert.ToUInt32((System.DateTime.Now - unix_start_time).TotalSeconds));
                string fitemUserID = GetFitemUserID(parentFolderID, parentFolderUID, "");
                // When the parent's item owner from GetFitemUserID differs from commandUserID, or
                // group-aware mode is on, the request uses that owner's ID and adds isgroupaware
                // 1. Otherwise it uses inUserID without the flag.
                if (fitemUserID != commandUserID || commandIsGroupaware)
                    strXML = "<create><token>" + tokenReturn.token + "</token><scrip>" +
                        etagString +
                        "</scrip><userid>" + fitemUserID +
                        "</userid><parent>" + parentFolderID +
                        "</parent><display>" + SimpleBase64.Encode(currentFolderName) +
                        "</display><isencrypted>0</isencrypted><issharing>0</issharing><attribute>" +
                        "<creationtime>" + attributeTime + "</creationtime><lastaccesstime>" + attributeTime +
                        "</lastaccesstime><lastwritetime>" + attributeTime +
                        "</lastwritetime></attribute><isgroupaware>1</isgroupaware></create>";
                else
                    strXML = "<create><token>" + tokenReturn.token + "</token><scrip>" +
                          etagString +
                          "</scrip><userid>" + inUserID +
                                "</userid><parent>" + parentFolderID +
                                "</parent><display>" + SimpleBase64.Encode(currentFolderName) +
                                "</display><isencrypted>0</isencrypted><issharing>0</issharing><attribute>" +
                                "<creationtime>" + attributeTime + "</creationtime><lastaccesstime>" + attributeTime +
                                "</lastaccesstime><lastwritetime>" + attributeTime +
                                "</lastwritetime></attribute></create>";

                if (stringDebug > 3) log.writeLog2("compose xml ok parent=" + parentFolderID,false);
                webresponseXML = postData(infoRelayURL + "/folder/create/", strXML);
                if (stringDebug > 3) log.writeLog2("http Post ok " + webresponseXML, false);
                // A true result from CheckStatus2_XML in ticket mode aborts with "". A status-2
                // reply runs Status2Handle for inUserID and also returns "".
                if (commandTicketMode)
                {
                    if (CheckStatus2_XML(webresponseXML)) return "";
                }
                if (webresponseXML.IndexOf("<status>2</status>") != -1)
                {
                    Status2Handle(inUserID);
                    doc = null;
                    return "";
                }
                //
                string SecurityErrorString = "";
                // If the reply cannot be parsed, SecurityErrorString stays "" and counts as an
                // error in the retry loop.
                try
                {
                    doc.LoadXml(webresponseXML);
                    XmlNodeList xnl = doc.SelectNodes("create");
                    SecurityErrorString = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
                }
                catch { }

                int retry = 0;
                // Retries while the status is not "0" and is not listed as "<code>" in
                // command4901RetryNot; with "<5><7>" a status of 5 stops at once. Each retry first
                // waits command4901RetryInt seconds. With command4901RetryMax = 3, retries 1 to 3
                // re-post and the fourth pass breaks.
                while ((SecurityErrorString != "0") && (command4901RetryNot.IndexOf("<"+SecurityErrorString+">") < 0))
                {
                    if (stringDebug > 0) log.writeLog2("folder create err:" + webresponseXML,true);
                    retry++;
                    if (retry > command4901RetryMax)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(command4901RetryInt*1000);
                    try
                    {
                        webresponseXML = postData(infoRelayURL + "/folder/create/", strXML);
                        if (commandTicketMode)
                        {
                            if (CheckStatus2_XML(webresponseXML)) return "";
                        }

                        doc.LoadXml(webresponseXML);
                        XmlNodeList xnl = doc.SelectNodes("create");
                        SecurityErrorString = xnl.Item(0).SelectNodes("status").Item(0).InnerText;
                    }
                    catch { }
                }
                //
                if (SecurityErrorString != "0") return "";
                doc.LoadXml(webresponseXML);
                XmlNodeList xnlCreate = doc.SelectNodes("create");
                etagString = xnlCreate.Item(0).SelectNodes("scrip").Item(0).InnerText;
                currentFolderID = xnlCreate.Item(0).SelectNodes("id").Item(0).InnerText;
            }
            //
            return currentFolderID;
        }
    }
}
