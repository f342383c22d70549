/*
 * Holds the client's configuration and session values, and supplies two things the gateway calls
 * need. The first is an HMAC-SHA1-signed Authorization header value; the second is proxy setup for
 * a WebClient or an HttpWebRequest. init_SAPIDATA has to run first, because it copies in the
 * server URLs, version, sequence ID and signing key that the request code reads. Proxy choice
 * comes from the per-user registry: an explicit proxy, the system Internet Settings proxy, or
 * none.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using AWSv4;

namespace RalvoRio
{
    public class SAPI_Data
    {
        public long commandLocalCacheMaxSize = 50;
        public int commandReadMaxRetry = 3;
        public string RuningUserID = "";
        public string ServicePortalURL = "";
        public string ServiceGatewayURL = "";
        public string InfoRelayURL = "";
        public string webRelayURL = "";
        public string versionString = "";
        public string sequenceID = "";
        /// <summary>
        /// The HMAC-SHA1 key used by makeAuthorizeString; it is UTF-8 encoded before use.
        /// </summary>
        public string stringProgKey = "";
        /// <summary>
        /// The four lastAction values go verbatim into the Cookie header of each gateway request,
        /// so a change applies from the next request on.
        /// </summary>
        public string lastActionCommand = "";
        public string lastActionTime = "";
        public string lastActionDelta = "";
        public string lastActionLength = "";
        public string SystemManufacturer = "";
        public string SystemModel = "";
        public string dataProgramPath = "";

        public bool commandIsGroupaware = false;
        public bool commandUserEarnToken = false;
        /// <summary>
        /// Shared by both AddProxyToWebClient overloads and replaced whenever a call builds a
        /// proxy; each client or request keeps the instance it was given.
        /// </summary>
        WebProxy WebClientproxy;

        /// <summary>
        /// Carries server addresses into init_SAPIDATA. Its init sets ServicePortal to a fixed
        /// address and the other three to empty.
        /// </summary>
        public struct Server_Url
        {
            public string ServicePortal;
            public string ServiceGateway;
            public string InfoRelay;
            public string WebRelay;

            public void init()
            {
                ServicePortal = "https://portal01.asusalleren.com/";
                ServiceGateway = "";
                InfoRelay = "";
                WebRelay = "";
            }
        }
        /// <summary>
        /// Copies every argument into the matching field. It has to run before makeAuthorizeString
        /// and the gateway requests, which read these fields. AP_Name only shapes dataProgramPath.
        /// </summary>
        public void init_SAPIDATA(
                   string AP_Name,
                   string inVersionString,
                   string inSequenceID,
                   string inProgKey,
                   string inRuningUserID,
                   Server_Url inServer_Url,
                   bool inCommandIsGroupaware,
                   bool inCommandUserEarnToken,
                   int inCommandLocalCacheMaxSize,
                   int inCommandReadMaxRetry,
                   string inSystemManufacturer,
                   string inSystemModel
                   )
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
            // Always ends with a directory separator, so a file name can be appended directly. For
            // example, AP_Name "App" gives the roaming application-data folder followed by \App\
            // on Windows.
            dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + System.IO.Path.DirectorySeparatorChar + AP_Name + System.IO.Path.DirectorySeparatorChar;
        }

        //產生HttpHeader的authorize欄位
        public string makeAuthorizeString()
        {
            // Produces signature_method="HMAC-SHA1",timestamp="T",nonce="T",signature="S". T is
            // milliseconds since the Unix epoch in UTC, and the nonce reuses T. S is the
            // URL-encoded Base64 HMAC-SHA1 of the encoded base string below, keyed with
            // stringProgKey.
            string methodString = "HMAC-SHA1";
            string timestampString = Convert.ToString(GetTimestamp(DateTime.UtcNow));
            string nonceString = timestampString;
            System.Text.StringBuilder sbSignatureBase = new System.Text.StringBuilder();
            // The signed text is nonce=T&signature_method=HMAC-SHA1&timestamp=T. Once URL-encoded
            // it reads nonce%3DT%26signature_method%3DHMAC-SHA1%26timestamp%3DT. Any change to the
            // order, keys or encoding changes the signature.
            sbSignatureBase.Append("nonce=").Append(nonceString).Append("&signature_method=").Append(methodString).Append("&timestamp=").Append(timestampString);
            // The base string is URL-encoded before hashing, and doHMacSH1 URL-encodes the Base64
            // result again. As a result, the signature characters +, / and = reach the header as
            // %2B, %2F and %3D.
            string signatureString = doHMacSH1(UrlEncodeUpperCase(sbSignatureBase.ToString()), stringProgKey);
            System.Text.StringBuilder sbAuthorize = new System.Text.StringBuilder();
            sbAuthorize.Append("signature_method=\"").Append(methodString).Append("\",")
                .Append("timestamp=\"").Append(timestampString).Append("\",")
                .Append("nonce=\"").Append(nonceString).Append("\",")
                .Append("signature=\"").Append(signatureString).Append("\"");
            return sbAuthorize.ToString();
        }

        /// <summary>
        /// Returns whole milliseconds between now and the Unix epoch. Subtract ignores
        /// DateTimeKind, so passing DateTime.UtcNow gives epoch milliseconds in UTC. The value
        /// passes through Int64, so it carries no fraction and prints without a decimal point.
        /// </summary>
        public static double GetTimestamp(DateTime now)
        {
            double tzHours = System.TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
            DateTime baseTime = new DateTime(1970, 1, 1);
            return System.Convert.ToInt64(now.Subtract(baseTime).TotalMilliseconds);
        }

        //計算HMACSHA1的簽章
        public static string doHMacSH1(string input, string key)
        {
            string result = "";
            using (HMACSHA1 hmac = new HMACSHA1(System.Text.Encoding.UTF8.GetBytes(key)))
            {
                // HMAC-SHA1 yields 20 bytes, which Base64 turns into 28 characters ending in one
                // "=", and that "=" comes out as %3D after encoding.
                result = UrlEncodeUpperCase(Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))));
            }
            return result;
        }

        //將字串URLEncode，並將字串內的控制符內容取代為大寫，例如%2f會取代為%2F
        public static string UrlEncodeUpperCase(string value)
        {
            // HttpUtility.UrlEncode writes spaces as + and escapes with lowercase hex. The regex
            // then uppercases each escape, so "a/b=c" becomes "a%2fb%3dc" and then "a%2Fb%3Dc".
            value = System.Web.HttpUtility.UrlEncode(value);
            return Regex.Replace(value, "(%[0-9a-f][0-9a-f])", match => match.ToString().ToUpper());
        }





        /// <summary>
        /// Sets HWR.Proxy from the per-user registry. UseProxy "Y" builds an http proxy from
        /// ProxyUrl and ProxyPort, with optional user credentials. "A" follows the Windows Internet
        /// Settings proxy with default credentials when ProxyEnable is 1. Any other value,
        /// including an absent one, clears the proxy.
        /// </summary>
        public void AddProxyToWebClient(ref WebClient HWR)
        {
            RegistryKey myKey;
            string strUseProxy = "";
            string strProxyUID = "";
            string strProxyPassword = "";
            string strProxyUrl = "";
            string strProxyPort = "";
            string strProxyDomain = "";
            // CreateSubKey opens the key or creates it if absent, so a missing key gives null
            // values rather than an exception.
            myKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\LorraVel");
            try
            {
                // A value stored as a non-string type makes its cast throw, and UploadSpeedInKbps
                // text that is not a number makes Convert throw. Either sends the method into the
                // "A" mode. An absent UseProxy is null and falls through to the last branch
                // instead.
                int UploadSpeedInKbps = Convert.ToInt32((string)myKey.GetValue("UploadSpeedInKbps"));
                strUseProxy = (string)myKey.GetValue("UseProxy");
                strProxyUID = (string)myKey.GetValue("ProxyUID");
                strProxyPassword = (string)myKey.GetValue("ProxyPassword");
                strProxyUrl = (string)myKey.GetValue("ProxyUrl");
                strProxyPort = (string)myKey.GetValue("ProxyPort");
            }
            catch
            {
                strUseProxy = "A";
                strProxyUID = "";
                strProxyPassword = "";
                strProxyUrl = "";
                strProxyPort = "";
            }
            if (strUseProxy == "Y")
            {
                // A process-wide setting: it turns off the Expect: 100-continue header for
                // requests created afterwards, not just for this client.
                System.Net.ServicePointManager.Expect100Continue = false;
                string strFullProxyUrl = "http://" + strProxyUrl + ":" + strProxyPort + "/";
                WebClientproxy = new WebProxy(strFullProxyUrl);
                // Credentials are attached only when ProxyUID is non-empty; the password may be
                // empty.
                if (!string.IsNullOrEmpty(strProxyUID))
                {
                    NetworkCredential ntwkcredential = new NetworkCredential(strProxyUID, strProxyPassword);
                    if (strProxyDomain.Length > 0) ntwkcredential.Domain = strProxyDomain;
                    WebClientproxy.Credentials = ntwkcredential;
                }
                HWR.Proxy = WebClientproxy;
            }else if(strUseProxy == "A")
            {
                RegistryKey myKey2;
                int proxyEnableValue = 0;
                string strfullProxyURL = "";
                myKey2 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
                try
                {
                    // ProxyEnable is a DWORD, so the int cast works when it is present. If it is
                    // absent, unboxing null throws and the catch disables the proxy.
                    proxyEnableValue = (int)myKey2.GetValue("ProxyEnable");
                    strfullProxyURL = (string)myKey2.GetValue("ProxyServer");
                    // With per-scheme entries such as http=h1:80;https=h2:443, the http entry wins
                    // and gives h1:80, because "https=" does not contain "http=". A value with no
                    // "http=" is used whole. If several entries contain "http=", the last one
                    // wins.
                    string[] proxyArray = strfullProxyURL.Split(';');
                    for (int i = 0; i < proxyArray.Length; i++)
                    {
                        if (proxyArray[i].IndexOf("http=") >= 0)
                        {
                            strfullProxyURL = proxyArray[i].Substring(proxyArray[i].IndexOf("http=") + 5);
                        }
                    }

                }
                catch
                {
                    proxyEnableValue = 0;
                    strfullProxyURL = "";
                }
                if (proxyEnableValue == 1)
                {
                    System.Net.ServicePointManager.Expect100Continue = false;
                    WebClientproxy = new WebProxy(strfullProxyURL);
                    // Authenticates to the system proxy with the current Windows user's
                    // credentials.
                    WebClientproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    HWR.Proxy = WebClientproxy;
                }
                else
                {
                    // Set explicitly to null, so the client sends directly without any default
                    // proxy.
                    HWR.Proxy = null;
                }
            }
            else
            {
                HWR.Proxy = null;
            }
        }
        /// <summary>
        /// Applies the same registry rules and branches as the WebClient overload to a single
        /// HttpWebRequest. A change to one overload needs the same change in the other.
        /// </summary>
        public void AddProxyToWebClient(ref HttpWebRequest HWR)
        {
            RegistryKey myKey;
            string strUseProxy = "";
            string strProxyUID = "";
            string strProxyPassword = "";
            string strProxyUrl = "";
            string strProxyPort = "";
            string strProxyDomain = "";
            myKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\LorraVel");
            try
            {
                int UploadSpeedInKbps = Convert.ToInt32((string)myKey.GetValue("UploadSpeedInKbps"));
                strUseProxy = (string)myKey.GetValue("UseProxy");
                strProxyUID = (string)myKey.GetValue("ProxyUID");
                strProxyPassword = (string)myKey.GetValue("ProxyPassword");
                strProxyUrl = (string)myKey.GetValue("ProxyUrl");
                strProxyPort = (string)myKey.GetValue("ProxyPort");
            }
            catch
            {
                strUseProxy = "A";
                strProxyUID = "";
                strProxyPassword = "";
                strProxyUrl = "";
                strProxyPort = "";
            }
            if (strUseProxy == "Y")
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                string strFullProxyUrl = "http://" + strProxyUrl + ":" + strProxyPort + "/";
                WebClientproxy = new WebProxy(strFullProxyUrl);
                if (!string.IsNullOrEmpty(strProxyUID))
                {
                    NetworkCredential ntwkcredential = new NetworkCredential(strProxyUID, strProxyPassword);
                    if (strProxyDomain.Length > 0) ntwkcredential.Domain = strProxyDomain;
                    WebClientproxy.Credentials = ntwkcredential;
                }
                HWR.Proxy = WebClientproxy;
            }
            else if (strUseProxy == "A")
            {
                RegistryKey myKey2;
                int proxyEnableValue = 0;
                string strfullProxyURL = "";
                myKey2 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
                try
                {
                    proxyEnableValue = (int)myKey2.GetValue("ProxyEnable");
                    strfullProxyURL = (string)myKey2.GetValue("ProxyServer");

                    // Same parsing as the WebClient overload: the last entry containing "http="
                    // supplies host and port.
                    string[] proxyArray = strfullProxyURL.Split(';');
                    for (int i = 0; i < proxyArray.Length; i++)
                    {
                        if (proxyArray[i].IndexOf("http=") >= 0)
                        {
                            strfullProxyURL = proxyArray[i].Substring(proxyArray[i].IndexOf("http=") + 5);
                        }
                    }

                }
                catch
                {
                    proxyEnableValue = 0;
                    strfullProxyURL = "";
                }
                if (proxyEnableValue == 1)
                {
                    System.Net.ServicePointManager.Expect100Continue = false;
                    WebClientproxy = new WebProxy(strfullProxyURL);
                    WebClientproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    HWR.Proxy = WebClientproxy;
                }
                else
                {
                    HWR.Proxy = null;
                }
            }
            else
            {
                // Any UseProxy value other than "Y" or "A", including null, means no proxy.
                HWR.Proxy = null;
            }
        }
    }
}
