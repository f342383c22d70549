/*
 * Holds the session settings that request code reads: server URLs, version string, sequence id,
 * program key, last-action values, and device maker and model. It also provides the signing and
 * proxy helpers used to build requests. init_SAPIDATA copies these values from its arguments and
 * must run before makeAuthorizeString, which signs with stringProgKey. makeAuthorizeString takes a
 * UTC millisecond timestamp from GetTimestamp, URL-encodes a parameter string with
 * UrlEncodeUpperCase, and signs it with doHMacSH1. The two AddProxyToWebClient overloads apply the
 * same registry-driven proxy choice to a WebClient or an HttpWebRequest, and both store the proxy
 * they build in the WebClientproxy field.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
namespace RalvoRio
{
    public partial class SAPI_Data
    {
        /// <summary>
        /// These defaults apply until init_SAPIDATA overwrites them.
        /// </summary>
        public bool commandIsGroupaware = false;
        public bool commandUserEarnToken = false;
        public long commandLocalCacheMaxSize = 50L;
        public int commandReadMaxRetry = 3;
        public string RuningUserID = "";
        public string ServicePortalURL = "";
        public string ServiceGatewayURL = "";
        public string InfoRelayURL = "";
        public string webRelayURL = "";
        public string versionString = "";
        public string sequenceID = "";
        public string stringProgKey = "";
        /// <summary>
        /// ServiceGateway sends these as the a, t, d and l cookie entries. init_SAPIDATA does not
        /// set them, so they stay empty until assigned directly.
        /// </summary>
        public string lastActionCommand = "";
        public string lastActionTime = "";
        public string lastActionDelta = "";
        public string lastActionLength = "";
        public string SystemManufacturer = "";
        public string SystemModel = "";
        public string dataProgramPath = "";
        /// <summary>
        /// Holds the last proxy built by either overload; each branch that builds a proxy replaces
        /// it, and the no-proxy branches leave it unchanged.
        /// </summary>
        private WebProxy WebClientproxy = null;
        public struct Server_Url
        {
            public string ServicePortal;
            public string ServiceGateway;
            public string InfoRelay;
            public string WebRelay;

            /// <summary>
            /// Only ServicePortal gets a fixed address. The other three stay empty and
            /// init_SAPIDATA copies them as they are, so ServiceGateway must be set before gateway
            /// requests are made.
            /// </summary>
            public void init()
            {
                ServicePortal = "https://portal01.filecloud.example/";
                ServiceGateway = "";
                InfoRelay = "";
                WebRelay = "";
            }
        }
        /// <summary>
        /// AP_Name is used only for dataProgramPath. With AP_Name "MyApp", the path is the roaming
        /// application-data folder followed by \MyApp\, and it always ends in a separator. The int
        /// cache size is widened into the long field.
        /// </summary>
        public void init_SAPIDATA(string AP_Name, string inVersionString, string inSequenceID, string inProgKey, string inRuningUserID, Server_Url inServer_Url, bool inCommandIsGroupaware, bool inCommandUserEarnToken, int inCommandLocalCacheMaxSize, int inCommandReadMaxRetry, string inSystemManufacturer, string inSystemModel)
        {
            versionString = inVersionString;
            sequenceID = inSequenceID;
            stringProgKey = inProgKey;
            RuningUserID = inRuningUserID;
            ServicePortalURL = inServer_Url.ServicePortal;
            ServiceGatewayURL = inServer_Url.ServiceGateway;
            InfoRelayURL = inServer_Url.InfoRelay;
            webRelayURL = inServer_Url.WebRelay;
            commandIsGroupaware = inCommandIsGroupaware;
            commandUserEarnToken = inCommandUserEarnToken;
            commandLocalCacheMaxSize = inCommandLocalCacheMaxSize;
            commandReadMaxRetry = inCommandReadMaxRetry;
            SystemManufacturer = inSystemManufacturer;
            SystemModel = inSystemModel;
            dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + AP_Name + Path.DirectorySeparatorChar;
        }
        /// <summary>
        /// Returns signature_method="HMAC-SHA1",timestamp="T",nonce="T",signature="S", where the
        /// same millisecond value T serves as both timestamp and nonce. Two calls in the same
        /// millisecond therefore produce the same string.
        /// </summary>
        public string makeAuthorizeString()
        {
            string Signature_method = "HMAC-SHA1";
            String timestamp = System.Convert.ToString(GetTimestamp(DateTime.UtcNow));
            String nonce = timestamp;
            StringBuilder paramString = new StringBuilder();
            paramString.Append("nonce=").Append(nonce).Append("&signature_method=").Append(Signature_method).Append("&timestamp=").Append(timestamp);
            // Example: "nonce=1500000000000&signature_method=HMAC-SHA1&timestamp=1500000000000"
            // becomes
            // "nonce%3D1500000000000%26signature_method%3DHMAC-SHA1%26timestamp%3D1500000000000"
            // before signing.
            string baseString = UrlEncodeUpperCase(paramString.ToString());
            // Signs with stringProgKey, so init_SAPIDATA must have set it.
            string signature = doHMacSH1(baseString, stringProgKey);
            StringBuilder authorization = new StringBuilder();
            authorization.Append("signature_method=\"").Append(Signature_method).Append("\",").Append("timestamp=\"").Append(timestamp).Append("\",")
                .Append("nonce=\"").Append(nonce).Append("\",").Append("signature=\"").Append(signature).Append("\"");
            return authorization.ToString();
        }
        /// <summary>
        /// Milliseconds between 1970-01-01 and the given value, with no time zone conversion;
        /// makeAuthorizeString passes UTC. The result is a whole number held in a double,
        /// and Convert.ToString prints 13 digits without an exponent, e.g. 1500000000000.
        /// </summary>
        public static double GetTimestamp(DateTime now)
        {
            double timeOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;  //取得時區
            DateTime convertDate = new DateTime(1970, 1, 1);
            double timestamp = now.Subtract(convertDate).TotalMilliseconds;
            // Rounds to the nearest whole millisecond, with ties to even, then stores the result
            // back as a double.
            timestamp = System.Convert.ToInt64(timestamp);
            return timestamp;
        }
        /// <summary>
        /// HMAC-SHA1 yields 20 bytes, which Base64 turns into 28 characters ending in one "=". URL
        /// encoding turns that "=" into %3D, so every signature ends in %3D, and any + or / becomes
        /// %2B or %2F.
        /// </summary>
        public static string doHMacSH1(string input, string key)
        {
            string returnHMAC = "";
            byte[] s = Encoding.UTF8.GetBytes(key);
            using (HMACSHA1 hmac = new HMACSHA1(s))
            {
                byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                string base64Str = Convert.ToBase64String(hashBytes);
                returnHMAC = UrlEncodeUpperCase(base64Str);
            }
            return (returnHMAC);
        }
        /// <summary>
        /// HttpUtility.UrlEncode writes escapes in lowercase hex and spaces as +. The regex then
        /// uppercases only the two hex digits of each escape, so "a=b&amp;c" becomes a%3db%26c and
        /// then a%3Db%26c, with other letters left as they were.
        /// </summary>
        public static string UrlEncodeUpperCase(string value)
        {//lorravel & winpc,   mac 的urlencode 不一樣要小心。  ASCII code table http://ascii.cl/
            value = System.Web.HttpUtility.UrlEncode(value);
            return System.Text.RegularExpressions.Regex.Replace(value, "(%[0-9a-f][0-9a-f])", (System.Text.RegularExpressions.Match match) =>
            {
                string s = match.ToString();
                return s.ToUpper();
            });
        }
        /// <summary>
        /// Reads UseProxy from the application's key under HKCU, which CreateSubKey creates if it
        /// is missing. "Y" uses the ProxyUrl and ProxyPort values, "A" follows the Windows Internet
        /// Settings, and any other value, including a missing one, leaves the client with no proxy.
        /// </summary>
        public void AddProxyToWebClient(ref WebClient HWR)
        {

            Microsoft.Win32.RegistryKey RegKey;

            int UploadSpeedInKbps = 0;
            string UsingProxy = "";
            string strPUID = "";
            string strPPase = "";
            string strProxy = "";
            string strPPt = "";
            string strPDomain = "";

            RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel");
            // A missing value reads as null without throwing. A read that throws, such as a
            // non-numeric UploadSpeedInKbps or a value stored as a non-string type, falls back to
            // "A" below.
            try
            {
                UploadSpeedInKbps = Convert.ToInt32((string)RegKey.GetValue("UploadSpeedInKbps"));
                UsingProxy = (string)RegKey.GetValue("UseProxy");
                strPUID = (string)RegKey.GetValue("ProxyUID");
                strPPase = (string)RegKey.GetValue("ProxyPassword");
                strProxy = (string)RegKey.GetValue("ProxyUrl");
                strPPt = (string)RegKey.GetValue("ProxyPort");
            }
            catch
            {
                UploadSpeedInKbps = 0;
                UsingProxy = "A";
                strPUID = "";
                strPPase = "";
                strProxy = "";
                strPPt = "";
            }
            if (UsingProxy == "Y")
            {//custom
                // Expect100Continue is a process-wide ServicePointManager setting, so this change
                // affects every later HTTP request, not just this client.
                System.Net.ServicePointManager.Expect100Continue = false;
                String proxyUrl = "http://" + strProxy + ":" + strPPt + "/";
                WebClientproxy = new WebProxy(proxyUrl);
                // Credentials are attached only when ProxyUID is non-empty; otherwise the proxy is
                // used without credentials.
                if (!string.IsNullOrEmpty(strPUID))
                {
                    NetworkCredential Credential = new NetworkCredential(strPUID, strPPase);
                    if (strPDomain.Length > 0)
                    {
                        Credential.Domain = strPDomain;
                    }
                    WebClientproxy.Credentials = Credential;
                }
                HWR.Proxy = WebClientproxy;
            }
            else if (UsingProxy == "A")
            {//auto proxy
                Microsoft.Win32.RegistryKey SettingsKey;
                int ProxyEnable = 0;
                string theProxyServer = "";
                // ProxyEnable is unboxed as an int, so a missing ProxyEnable throws, and a missing
                // ProxyServer throws at Split; both cases land in the catch and count as disabled.
                SettingsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                try
                {
                    ProxyEnable = (int)SettingsKey.GetValue("ProxyEnable");
                    theProxyServer = (string)SettingsKey.GetValue("ProxyServer");
                    // A per-protocol list such as "http=proxyhost:8080;https=proxyhost:8443"
                    // reduces to "proxyhost:8080". A single "proxyhost:8080" has no http= entry
                    // and is used as it is.
                    string[] serverSplit = theProxyServer.Split(';');
                    for (int i = 0; i < serverSplit.Length; i++)
                    {
                        if (serverSplit[i].IndexOf("http=") >= 0)
                        {
                            theProxyServer = serverSplit[i].Substring(serverSplit[i].IndexOf("http=") + 5);
                        }
                    }
                }
                catch
                {
                    ProxyEnable = 0;
                    theProxyServer = "";
                }
                // Only ProxyEnable 1 installs a proxy, which uses the current user's default
                // network credentials; otherwise Proxy is set to null and the client connects
                // directly.
                if (ProxyEnable == 1)
                {
                    System.Net.ServicePointManager.Expect100Continue = false;
                    WebClientproxy = new WebProxy(theProxyServer);
                    WebClientproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    HWR.Proxy = WebClientproxy;
                }
                else
                    HWR.Proxy = null;
            }
            else
                HWR.Proxy = null;
        }
        /// <summary>
        /// Follows the same registry rules, branches and fallbacks as the WebClient overload,
        /// applied to an HttpWebRequest, and writes the same WebClientproxy field. A change to one
        /// overload needs the same change in the other to keep both request kinds on the same
        /// proxy.
        /// </summary>
        public void AddProxyToWebClient(ref HttpWebRequest HWR)
        {

            Microsoft.Win32.RegistryKey RegKey;

            int UploadSpeedInKbps = 0;
            string UsingProxy = "";
            string strPUID = "";
            string strPPase = "";
            string strProxy = "";
            string strPPt = "";
            string strPDomain = "";

            RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel");
            try
            {
                UploadSpeedInKbps = Convert.ToInt32((string)RegKey.GetValue("UploadSpeedInKbps"));
                UsingProxy = (string)RegKey.GetValue("UseProxy");
                strPUID = (string)RegKey.GetValue("ProxyUID");
                strPPase = (string)RegKey.GetValue("ProxyPassword");
                strProxy = (string)RegKey.GetValue("ProxyUrl");
                strPPt = (string)RegKey.GetValue("ProxyPort");
            }
            catch
            {
                UploadSpeedInKbps = 0;
                UsingProxy = "A";
                strPUID = "";
                strPPase = "";
                strProxy = "";
                strPPt = "";
            }
            if (UsingProxy == "Y")
            {//custom
                System.Net.ServicePointManager.Expect100Continue = false;
                String proxyUrl = "http://" + strProxy + ":" + strPPt + "/";
                WebClientproxy = new WebProxy(proxyUrl);
                if (!string.IsNullOrEmpty(strPUID))
                {
                    NetworkCredential Credential = new NetworkCredential(strPUID, strPPase);
                    if (strPDomain.Length > 0)
                    {
                        Credential.Domain = strPDomain;
                    }
                    WebClientproxy.Credentials = Credential;
                }
                HWR.Proxy = WebClientproxy;
            }
            else if (UsingProxy == "A")
            {//auto proxy
                Microsoft.Win32.RegistryKey SettingsKey;
                int ProxyEnable = 0;
                string theProxyServer = "";
                SettingsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                try
                {
                    ProxyEnable = (int)SettingsKey.GetValue("ProxyEnable");
                    theProxyServer = (string)SettingsKey.GetValue("ProxyServer");
                    string[] serverSplit = theProxyServer.Split(';');
                    for (int i = 0; i < serverSplit.Length; i++)
                    {
                        if (serverSplit[i].IndexOf("http=") >= 0)
                        {
                            theProxyServer = serverSplit[i].Substring(serverSplit[i].IndexOf("http=") + 5);
                        }
                    }
                }
                catch
                {
                    ProxyEnable = 0;
                    theProxyServer = "";
                }
                if (ProxyEnable == 1)
                {
                    System.Net.ServicePointManager.Expect100Continue = false;
                    WebClientproxy = new WebProxy(theProxyServer);
                    WebClientproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    HWR.Proxy = WebClientproxy;
                }
                else
                    HWR.Proxy = null;
            }
            else
                HWR.Proxy = null;
        }
    }
}
