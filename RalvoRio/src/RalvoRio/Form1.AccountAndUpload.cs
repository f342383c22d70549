/*
 * Fetches account quota details from the service gateway and from folder ACL listings, finds the
 * service gateway URL, applies registry-configured proxies, and sends the relay requests for
 * zero-byte uploads, multipart file uploads and folder creation. getAccountInfo calls
 * requestServiceGateway first and, when needed, requestToken, so that the later getinfo post has a
 * gateway URL and a token. Results land in shared form fields such as the GETINFO_ and ListACL_
 * size totals, serviceGatewayURL and etagString. uploadA_0_File makes an init request and then a
 * finish request against webRelayURL, reusing one WebClient whose headers and proxy are rebuilt
 * between the two steps. Most failures are swallowed: methods return an empty string, an error
 * message or the server's XML instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml;
using Obsaza.Utility;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Management;

namespace RalvoRio {
  public partial class Form1 : Form {

    /// <summary>
    /// Refreshes the GETINFO_ size fields and the team folder fields from a getinfo reply, reusing
    /// the last status 0 reply until it is older than GetAccountInfoExpireSeconds.
    /// </summary>
    public void getAccountInfo(bool ReflashNow) {

      // Errors from the gateway lookup are swallowed, so the method goes on with whatever
      // serviceGatewayURL holds.
      try { 
        if(string.IsNullOrEmpty(serviceGatewayURL)) { 
          requestServiceGateway(); 
        }
      } catch {}

      try { 
        if(string.IsNullOrEmpty(commandRequestTokenReturn)) { 
          // The outer test already requires commandRequestTokenReturn to be empty, so this
          // condition reduces to having no token yet or having no infoRelayURL; in either case
          // requestToken replaces the whole tokenReturn.
          if(string.IsNullOrEmpty(tokenReturn.token) 
            || (string.IsNullOrEmpty(infoRelayURL) 
            && string.IsNullOrEmpty(commandRequestTokenReturn))
            ) { 
            tokenReturn = requestToken(); 
          }
        }
      } catch {}

      string szGetinfoRequest;
      string responseXML = "";

      XmlDocument xDocument = new XmlDocument();
      XmlNodeList xNodeList = null;
      XmlNodeList xPackageList = null;

      // DateTime ticks are 100 ns, so seconds times 10,000,000 gives ticks; with
      // GetAccountInfoExpireSeconds at 60, a cached reply younger than 600,000,000 ticks is
      // reused. An empty cache always forces a fetch.
      if ((DateTime.Now.Ticks - lastGetAccountInfoTime) > GetAccountInfoExpireSeconds * 10000000 || string.IsNullOrEmpty(lastGetAccountInfoXml)) { 
        try {
          // The request carries the current token and RuningUserID, and the time element is a
          // fixed literal.
          szGetinfoRequest = "<getinfo><token>" + tokenReturn.token + "</token><userid>" + RuningUserID + "</userid><time>2008/1/1</time></getinfo>";
          // If postData throws, the empty catch leaves responseXML as "", and the parsing step
          // below is then skipped.
          responseXML = postData(serviceGatewayURL + "/member/getinfo/", szGetinfoRequest, false);
          if(stringDebug > 3) {
            log.writeLog2("getinfo responseXML= " + responseXML, false);
          }
          // Only a status 0 reply is cached and time-stamped; any other reply ends the method
          // without touching the size fields, after CheckStatus2_XML inspects it in ticket mode.
          if (responseXML.IndexOf("<status>0</status>") != -1) {
            lastGetAccountInfoTime = DateTime.Now.Ticks;
            lastGetAccountInfoXml = responseXML;
          } else {
            if(commandTicketMode) CheckStatus2_XML(responseXML);
            return;
          }
        } catch {
        }
      }
      else {
        // Cache hit: the stored reply is parsed again, so the fields are rebuilt from the same
        // values.
        responseXML = lastGetAccountInfoXml;
      }

      // Sizes arrive in megabytes and are shifted left 20 bits into bytes, so 5 becomes 5,242,880.
      // Each field is parsed in its own try, so one missing element does not stop the others.
      if (!string.IsNullOrEmpty(responseXML)) {
        try { 
          xDocument.LoadXml(responseXML);
          xNodeList = xDocument.SelectNodes("getinfo");
          try { 
            xPackageList = xNodeList.Item(0).SelectNodes("package");
          } catch { 
          }

          try { 
            // A missing or non-numeric freecapacity leaves GETINFO_freeSpace at its previous
            // value; packageCapacity and GETINFO_maxfilesize, both read from the first package
            // element, behave the same way.
            GETINFO_freeSpace = Convert.ToInt64(xNodeList.Item(0).SelectNodes("freecapacity").Item(0).InnerText) << 20;
          } catch {
          }

          try { 
            packageCapacity = Convert.ToInt64(xPackageList.Item(0).SelectNodes("capacity").Item(0).InnerText) << 20;
          } catch {
          }

          try {
            GETINFO_maxfilesize = Convert.ToInt64(xPackageList.Item(0).SelectNodes("maxfilesize").Item(0).InnerText) << 20;
          } catch {
          }
          
          
          // Team folder id and admin are overwritten only when their elements are present, so
          // earlier values survive a reply that lacks them.
          try {
            if(xNodeList.Item(0).SelectNodes("teamfolderid").Count > 0) 
              teamFolderID = xNodeList.Item(0).SelectNodes("teamfolderid").Item(0).InnerText;
            if(xNodeList.Item(0).SelectNodes("teamadmin").Count > 0) 
              teamFolderAdmin = xNodeList.Item(0).SelectNodes("teamadmin").Item(0).InnerText;
          } catch { 
          }

          // Unlike the fields above, disk capacity and used quota are reset to 0 when their
          // elements are missing or unparsable.
          try { 
            GETINFO_diskCapacity = Convert.ToInt64(xNodeList.Item(0).SelectNodes("diskfreespace").Item(0).InnerText) << 20;
          } catch { 
            GETINFO_diskCapacity = 0;
          }
          try { 
            GETINFO_usedQuota = Convert.ToInt64(xNodeList.Item(0).SelectNodes("usedcapacity").Item(0).InnerText) << 20;
          } catch { 
            GETINFO_usedQuota = 0;
          }
        } catch {
        }
      }
    }

    /// <summary>
    /// Rebuilds the three ListACL_ totals from scratch on each call, summing two ACL listings:
    /// entries for the current user only, and all "projectspace" entries. Only folder entries
    /// count.
    /// </summary>
    public void getDiskSizeInfoFromListACL(bool ReflashNow) {
      ListACL_usedQuota = 0;
      ListACL_diskCapacity = 0;
      ListACL_freeSpace = 0;        
      try {
        // Both listings are fetched before any summing, so if either call throws, the catch leaves
        // all three totals at 0.
        InfoRelay.ListACLsReturn mACLsList0 = inInfoRelayC.API_ListACLs("", "", true, commandUserID, tokenReturn.token, InfoRelay.ACLType.OnlyForMe, true);
        InfoRelay.ListACLsReturn mACLsList1 = inInfoRelayC.API_ListACLs("projectspace", "", true, commandUserID, tokenReturn.token, InfoRelay.ACLType.All, false);
        if(mACLsList0.AclLists_Count > 0) {
          foreach(InfoRelay.AclReturn tACLFR in mACLsList0.AclLists) {
            if(tACLFR.isFolder) {
              ListACL_usedQuota += tACLFR.used;
              // A folder with quota 0 but some usage counts its usage as capacity, adding nothing
              // to free space. Example: quota 100 with 30 used, plus quota 0 with 20 used, gives
              // used 50, capacity 120, free 70.
              if(tACLFR.quota == 0 && tACLFR.used > 0) {
                ListACL_diskCapacity += tACLFR.used;
              } else {
                ListACL_diskCapacity += tACLFR.quota;
              }
              // Free space is recomputed after each folder, so after the loops it equals total
              // capacity minus total used.
              ListACL_freeSpace = ListACL_diskCapacity-ListACL_usedQuota;
            }
          }
        }
        if(mACLsList1.AclLists_Count > 0) {
          foreach(InfoRelay.AclReturn tACLFR in mACLsList1.AclLists) {
            if(tACLFR.isFolder) {
              ListACL_usedQuota += tACLFR.used;
              if(tACLFR.quota == 0 && tACLFR.used > 0) {
                ListACL_diskCapacity += tACLFR.used;
              } else {
                ListACL_diskCapacity += tACLFR.quota;
              }
              ListACL_freeSpace = ListACL_diskCapacity-ListACL_usedQuota;
            }
          }
        }
      } catch {
      }
    }

    #region "proxy"
    
    /// <summary>
    /// Sets serviceGatewayURL, taking commandServiceGatewayURL when given and otherwise asking
    /// servicePortalURL, then makes sure the URL has a scheme.
    /// </summary>
    private void requestServiceGateway() {
      log.writeLog2("requestServiceGateway start!", false);
      string requestServiceGatewayContextString = "";
      string serviceGatewayResponse = "";
      // A non-blank commandServiceGatewayURL wins and is assigned untrimmed; any URL already set
      // ends the method without contacting the portal.
      if (!string.IsNullOrEmpty(commandServiceGatewayURL.Trim())) {
        serviceGatewayURL = commandServiceGatewayURL;
      }
      if (!string.IsNullOrEmpty(serviceGatewayURL)) {
        return;
      }
      try {
        XmlDocument xDocument = new XmlDocument();
        try {
          XmlDocument postData = new XmlDocument();
          XmlElement maindoc = postData.CreateElement("requestservicegateway");
          postData.AppendChild(maindoc);
          XmlElement element = postData.CreateElement("userid", "");
          element.InnerText = RuningUserID;
          maindoc.AppendChild(element);
          
          element = postData.CreateElement("hashpwd", "");
          // userPassword goes into the hashpwd element lowercased with the invariant culture, so
          // the result does not depend on the machine's locale.
          element.InnerText = userPassword.ToLower(CultureInfo.InvariantCulture);
          maindoc.AppendChild(element);
          
          element = postData.CreateElement("language", "");
          element.InnerText = userLanguage;
          maindoc.AppendChild(element);
          
          element = postData.CreateElement("service", "");
          element.InnerText = "1";
          maindoc.AppendChild(element);
          
          element = postData.CreateElement("time", "");
          element.InnerText = DateTime.Now.ToString();
          maindoc.AppendChild(element);
          
          element = postData.CreateElement("ignoredomain", "");
          element.InnerText = "1";
          maindoc.AppendChild(element);
          

          requestServiceGatewayContextString = postData.OuterXml;
        } catch {
        }
        if (stringDebug > 3) {
          // The non-greedy regex masks only the hashpwd content in the debug log.
          log.writeLog2("post HTTP :" + Regex.Replace(requestServiceGatewayContextString, "<hashpwd>.*?</hashpwd>", "<hashpwd>***</hashpwd>"), false);
        }
        // LoadXml on the reply is unguarded within the outer try, so a non-XML reply lands in the
        // outer catch and is logged only when stringDebug is above 0.
        serviceGatewayResponse=postData(servicePortalURL + "/member/requestservicegateway/", requestServiceGatewayContextString, false);
        if (stringDebug > 3) {
          log.writeLog2("post HTTP ok " + serviceGatewayResponse, false);
        }
        xDocument.LoadXml(serviceGatewayResponse);
        XmlNodeList xml_nodeList = xDocument.SelectNodes("requestservicegateway");
        try {
          // isPrivate sets the lookup order: wesservicegateway first and then servicegateway,
          // otherwise the reverse. The second element is tried only when the first left the URL
          // empty.
          if(isPrivate) {
            try {
              serviceGatewayURL = xml_nodeList.Item(0).SelectNodes("wesservicegateway").Item(0).InnerText;
            } catch {
            }
            if(serviceGatewayURL == "")
              try {
                serviceGatewayURL = xml_nodeList.Item(0).SelectNodes("servicegateway").Item(0).InnerText;
              } catch {
              }
          } else {
            try {
              serviceGatewayURL = xml_nodeList.Item(0).SelectNodes("servicegateway").Item(0).InnerText;
            } catch {
            }
            if(serviceGatewayURL == "")
              try {
                serviceGatewayURL = xml_nodeList.Item(0).SelectNodes("wesservicegateway").Item(0).InnerText;
              } catch {
              }
          }
        } catch {
        }
        // An empty result clears RuningUserID and userPassword held in memory and returns before
        // the "end" log line.
        if (serviceGatewayURL == "") {
          log.writeLog2("requestServiceGateway serviceGatewayURL NULL:clear memery UIDPWD", true);
          RuningUserID = "";
          userPassword = "";
          return;

          }
        if (!serviceGatewayURL.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http")) {
          serviceGatewayURL = "https://" + serviceGatewayURL;
        }
      } catch (Exception ex) {
        if (stringDebug > 0) {
          log.writeLog2("requestServiceGateway error:" + ex.Message, true);
        }
      }
      log.writeLog2("requestServiceGateway end!", false);
    }

    /// <summary>
    /// Sets HWR.Proxy from the LorraVel registry key and replaces the shared WebClientproxy field.
    /// UseProxy "Y" means a manual proxy, "A" means the Windows Internet Settings proxy, and
    /// anything else means Proxy is null.
    /// </summary>
    public void AddProxyToWebClient(ref WebClient HWR) {
      Microsoft.Win32.RegistryKey myKey;
      string tmp_useProxy = "";
      string tmp_proxyUID = "";
      string tmp_proxyPassword = "";
      string tmp_proxyUrl = "";
      string tmp_proxyPort = "";
      string domainString = "";
      // CreateSubKey opens the key for writing and creates it if it is absent.
      myKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\LorraVel");
      try {
        // The converted value is discarded; the line matters only by throwing when
        // UploadSpeedInKbps is non-numeric or not a string, which sends all settings to the catch
        // and selects mode "A". A missing value converts to 0 without throwing, and a missing
        // UseProxy then reads as null, which matches neither mode.
        Convert.ToInt32((string)myKey.GetValue("UploadSpeedInKbps"));
        tmp_useProxy = ((string)myKey.GetValue("UseProxy"));
        tmp_proxyUID = ((string)myKey.GetValue("ProxyUID"));
        tmp_proxyPassword = ((string)myKey.GetValue("ProxyPassword"));
        tmp_proxyUrl = ((string)myKey.GetValue("ProxyUrl"));
        tmp_proxyPort = ((string)myKey.GetValue("ProxyPort"));

      } catch {
        tmp_useProxy = "A";
        tmp_proxyUID = "";
        tmp_proxyPassword = "";
        tmp_proxyUrl = "";
        tmp_proxyPort = "";
      }

      if (tmp_useProxy == "Y") {
        // Expect100Continue is a process-wide ServicePointManager setting, so it changes every
        // later request, not just this client.
        ServicePointManager.Expect100Continue = false;
        string myProxy = "http://" + tmp_proxyUrl + ":" + tmp_proxyPort + "/";
        WebClientproxy = new WebProxy(myProxy);
        // Credentials are attached only when ProxyUID is non-empty.
        if (!string.IsNullOrEmpty(tmp_proxyUID)) {
          NetworkCredential MyCredentials = new NetworkCredential(tmp_proxyUID, tmp_proxyPassword);
          if (domainString.Length > 0)
            MyCredentials.Domain = domainString;
          WebClientproxy.Credentials = MyCredentials;
        }
        HWR.Proxy = WebClientproxy;
      }
      else if (tmp_useProxy == "A") {
        Microsoft.Win32.RegistryKey myKeyIE;
        int proxyEnable = 0;
        string proxyServer = "";
        myKeyIE = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
        try {
          // ProxyEnable is a DWORD; a missing value makes the unboxing cast throw, and the catch
          // treats that as disabled.
          proxyEnable = (int)myKeyIE.GetValue("ProxyEnable");
          proxyServer = ((string)myKeyIE.GetValue("ProxyServer"));
          // ProxyServer may be a single host:port or a per-protocol list, and the http= entry is
          // taken from a list: "http=p1:8080;https=p2:8443" yields "p1:8080". Without an http=
          // entry the whole string is used.
          string[] proxyList = proxyServer.Split(';');
          for (int j = 0; j < proxyList.Length; j++) {
            if (proxyList[j].IndexOf("http=") >= 0)
              proxyServer = proxyList[j].Substring(proxyList[j].IndexOf("http=") + "http=".Length);
          }
        } catch {
          proxyEnable = 0;
          proxyServer = "";
        }

        if (proxyEnable == 1) {
          ServicePointManager.Expect100Continue = false;
          WebClientproxy = new WebProxy(proxyServer);
          // The system proxy authenticates with the current Windows user's default credentials.
          WebClientproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
          HWR.Proxy = WebClientproxy;
        } else {
          // A null Proxy sends the request directly, with no proxy.
          HWR.Proxy = null;
        }
      } else {
        HWR.Proxy = null;
      }
    }

    #endregion

    /// <summary>
    /// Registers an empty file with two GET calls to the web relay, initbinaryupload with fs=0 and
    /// then finishbinaryupload. Returns the finish reply, the init reply when its status is not 0,
    /// a synthesized finish reply, or an exception message.
    /// </summary>
    public string uploadA_0_File(string fileID,
                          bool isgroupaware,
                          string tokenString,
                          string base64FileName,
                          string attributeString,
                          string parentFolderID) {

      WebClient myWebClient;
      try {
        string result = "";
        string tmp_etag_string = "";
        string transid = "";
        XmlDocument xDocument = new XmlDocument();
        myWebClient = new WebClient();
        XmlNodeList myXnodelists;
        // An empty fileID becomes "system.new", which marks a new file; only a real id adds the
        // fi= parameter and, later, the latestchecksum value sent as lsg=.
        if (string.IsNullOrEmpty(fileID)) {
          fileID = "system.new";
        }
        string myFileID = "";
        if (fileID != "" && fileID != "system.new") {
          myFileID = "&fi=" + fileID;
        }

        string tmpTransid = "";
        if (transid != "") {
          tmpTransid = "&tx=" + transid;
        }
        // The Cookie header packs the last-action counters, versionString, the OS major and minor
        // version and sequenceID; the x-asc- headers send device and version details separately.
        myWebClient.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand
                        + ";t=" + lastActionTime.ToString()
                        + ";d=" + lastActionDelta.ToString()
                        + ";l=" + lastActionLength.ToString()
                        + ";c=0" //框次,即第幾次的請求(0為第1次)
                        + ";v=" + versionString
                        + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                        + ";sid=" + sequenceID
                        );
        myWebClient.Headers.Add("x-asc-sid", sequenceID);
        myWebClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
        myWebClient.Headers.Add("x-asc-sid-version", versionString);
        myWebClient.Headers.Add("x-asc-device-name", GetMachineName());
        myWebClient.Headers.Add("x-asc-device-maker", SystemManufacturer);
        myWebClient.Headers.Add("x-asc-device-model", SystemModel);
        
        string AuthorizeendString = "";
        // Group-aware uploads carry an Authorization header from makeAuthorizeString and igw=1 on
        // both calls.
        if (isgroupaware) {
          AuthorizeendString = "&igw=1";
          string szCommandAuthorize = makeAuthorizeString();
          myWebClient.Headers.Add("Authorization", szCommandAuthorize);
        }
        // The file name and attributes are URL-encoded; the token and parent folder id are
        // inserted as they are.
        string DownloadString_url = webRelayURL + "/webrelay/initbinaryupload/"
                                + "?tk=" + tokenString
                                + "&na=" + System.Web.HttpUtility.UrlEncode(base64FileName)
                                + "&at=" + System.Web.HttpUtility.UrlEncode(attributeString)
                                + "&fs=0"
                                + "&pa=" + parentFolderID
                                + myFileID // if myFileID is empty, we don't do.
                                + tmpTransid // if tmpTransid is empty, we don't do.
                                + AuthorizeendString;

        AddProxyToWebClient(ref myWebClient);


        // DownloadString sends a GET and returns the body; transport or HTTP errors reach the
        // outer catch, which returns the exception message.
        result = myWebClient.DownloadString(DownloadString_url);
        


        int do_count0 = 0;
        try { 
          string result_status = "";
          try { 
            xDocument.LoadXml(result);
            myXnodelists = xDocument.SelectNodes("initbinaryupload");
            result_status = myXnodelists.Item(0).SelectNodes("status").Item(0).InnerText;
          } catch { 
          }

          // Retries while the status is not 0 and is not listed in command4901RetryNot as
          // "<status>", up to command4901RetryMax extra requests, each after command4901RetryInt
          // seconds. With a list "<2>", status 4901 is retried and status 2 stops at once; an
          // unparsable reply leaves the status empty, which is retried unless the list contains
          // "<>".
          while(result_status != "0" && command4901RetryNot.IndexOf("<"+ result_status +">") < 0
                   && do_count0 < command4901RetryMax) {
            do_count0++;
            System.Threading.Thread.Sleep(command4901RetryInt*1000);
            // The proxy is re-read from the registry before each retry, so a setting changed
            // during the wait applies.
            AddProxyToWebClient(ref myWebClient);
            result = myWebClient.DownloadString(DownloadString_url);
            try { 
              result_status = "";
              xDocument.LoadXml(result);
              myXnodelists = xDocument.SelectNodes("initbinaryupload");
              result_status = myXnodelists.Item(0).SelectNodes("status").Item(0).InnerText;
            } catch { 
            }
            
            log.writeLog2("uploadAFile initbinaryupload retry responseXML:" + result, false);
          }
        } catch(Exception ex) {
          log.writeLog2("uploadAFile initbinaryupload retry err:" + ex.Message, true);
        }

        // This parse is unguarded, so a non-XML reply goes to the outer catch. A reply with a
        // non-zero status is returned unchanged, so the caller sees initbinaryupload XML rather
        // than a finish reply.
        xDocument.LoadXml(result);
        if (result.IndexOf("<status>0</status>") == -1) {
          myWebClient = null;
          return result;
        }
        myXnodelists = xDocument.SelectNodes("initbinaryupload");
        string mFileID;
        try {
          mFileID = myXnodelists.Item(0).SelectNodes("fileid").Item(0).InnerText;
        } catch {
          mFileID = "";
        }
        // When the init reply already has a fileid, the finish call is skipped and a status 0
        // finishbinaryupload reply with that id is built locally.
        if (mFileID != "") {
          result = "<finishbinaryupload><status>0</status><fileid>" + mFileID + "</fileid></finishbinaryupload>";
          myWebClient = null;
          return result;
        }
        if (fileID != "" && fileID != "system.new") {
          try {
            tmp_etag_string = myXnodelists.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
          } catch {
            tmp_etag_string = "";
          }
        }
        // The transid from the init reply ties the finish call to this init; without one, tx= is
        // sent empty.
        if (myXnodelists.Item(0).SelectNodes("transid").Count > 0) {
          transid = myXnodelists.Item(0).SelectNodes("transid").Item(0).InnerText;
        }

        // Clearing first makes the rebuilt headers replace what the collection still holds instead
        // of adding second values under the same names.
        myWebClient.Headers.Clear();
        myWebClient.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand
                        + ";t=" + lastActionTime.ToString()
                        + ";d=" + lastActionDelta.ToString()
                        + ";l=" + lastActionLength.ToString()
                        + ";c=0" //框次,即第幾次的請求(0為第1次)
                        + ";v=" + versionString
                        + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                        + ";sid=" + sequenceID
                        );
        myWebClient.Headers.Add("x-asc-sid", sequenceID);
        myWebClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
        myWebClient.Headers.Add("x-asc-sid-version", versionString);
        myWebClient.Headers.Add("x-asc-device-name", GetMachineName());
        myWebClient.Headers.Add("x-asc-device-maker", SystemManufacturer);
        myWebClient.Headers.Add("x-asc-device-model", SystemModel);

        if (isgroupaware) {
          string szCommandAuthorize = makeAuthorizeString();
          myWebClient.Headers.Add("Authorization", szCommandAuthorize);
        }

        string eTagString_latestchecksum = "";
        if (fileID != "" && fileID != "system.new") {
          eTagString_latestchecksum = "&lsg=" + tmp_etag_string;
        }

        string AuthorizeendString2 = "";

        if (isgroupaware) { AuthorizeendString2 = "&igw=1"; }
        // The finish URL carries lsg= only for existing files, plus efu=0 every time.
        string DownloadString2_url = webRelayURL
                                + "/webrelay/finishbinaryupload/"
                                + "?tk=" + tokenString
                                + "&tx=" + transid
                                +eTagString_latestchecksum
                                + AuthorizeendString2
                                + "&efu=0";

        AddProxyToWebClient(ref myWebClient);
        result = myWebClient.DownloadString(DownloadString2_url);
        

        int do_count = 0;
        try {
          // A status 999 reply, matched case-insensitively, is retried at most twice, one second
          // apart. If a retry throws, the catch logs it and the last reply received is returned.
          while(result.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("<status>999</status>") >= 0 && do_count < 2) {
                do_count++;
            System.Threading.Thread.Sleep(1000);
            AddProxyToWebClient(ref myWebClient);
            result = myWebClient.DownloadString(DownloadString2_url);
            log.writeLog2("uploadAFile finishbinaryupload retry responseXML:" + result, false);
          }
        } catch(Exception ex) {
          log.writeLog2("uploadAFile finishbinaryupload retry err:" + ex.Message, true);
        }

        myWebClient = null;
        return result;
      } catch(Exception ex) {
        myWebClient = null;
        return ex.Message;
      }
    }

    /// <summary>
    /// Sends a file as a multipart/form-data POST, with each querystring entry as a form field
    /// before the file part, and returns the response body or "" on any error. zeroByte, or an
    /// empty uploadfile path, sends the part headers without file content.
    /// </summary>
    public string UploadFileEx(string uploadfile, string url, string fileFormName, string fileName, string contenttype, NameValueCollection querystring, CookieContainer cookies, bool zeroByte) {
      FileStream fileStream = null;
      try {
        if (stringDebug > 2) {
          log.writeLog2("UploadFileEx url:" + url, false);
        }
        if (fileFormName == null || fileFormName.Length == 0) {
          fileFormName = "file";
        }
        if (contenttype == null || contenttype.Length == 0) {
          contenttype = "application/octet-stream";
        }
        // This query-style string is only written to the log; the fields themselves travel as body
        // parts.
        string postData = "?";
        if (querystring != null) {
          foreach (string key in querystring.Keys) {
            postData = postData + key + "=" + querystring.Get(key) + "&";
          }
        }
        if (stringDebug > 2) {
          log.writeLog2("UploadFileEx querystring:" + postData, false);
        }
        Uri uri = new Uri(url);
        // The boundary is "----------" followed by the current ticks in hex, so it differs from
        // call to call.
        string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
        HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
        myHttpWebRequest.CookieContainer = cookies;
        myHttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
        myHttpWebRequest.Method = "POST";
        // Timeout -1 is Timeout.Infinite: large uploads are not cut off, and a stalled server
        // blocks the call with no limit.
        myHttpWebRequest.Timeout = -1; //總TimeOut限制
        myHttpWebRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand
                        + ";t="+ lastActionTime.ToString()
                        + ";d="+ lastActionDelta.ToString()
                        + ";l="+ lastActionLength.ToString()
                        + ";c=0" //框次,即第幾次的請求(0為第1次)
                        + ";v=" + versionString
                        + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                        + ";sid=" + sequenceID
                        );
        myHttpWebRequest.Headers.Add("x-asc-sid", sequenceID);
        myHttpWebRequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
        myHttpWebRequest.Headers.Add("x-asc-sid-version", versionString);
        myHttpWebRequest.Headers.Add("x-asc-device-name", GetMachineName());
        myHttpWebRequest.Headers.Add("x-asc-device-maker", SystemManufacturer);
        myHttpWebRequest.Headers.Add("x-asc-device-model", SystemModel);

        #region "Only prepare WebProxy"
        Microsoft.Win32.RegistryKey LorraVelKey;
        WebProxy myWebProxy;

        string tmp_useProxy = "";
        string tmp_proxyUID = "";
        string tmp_proxyPassword = "";
        string tmp_proxyUrl = "";
        string tmp_proxyPort = "";
        string domainString = "";

        // This reads the BigPacker key, not the LorraVel key that AddProxyToWebClient reads, so
        // multipart uploads and relay calls can go through different proxies.
        LorraVelKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\BigPacker");
        try {
          Convert.ToInt32((string)LorraVelKey.GetValue("UploadSpeedInKbps"));
          tmp_useProxy = ((string)LorraVelKey.GetValue("UseProxy"));
          tmp_proxyUID = ((string)LorraVelKey.GetValue("ProxyUID"));
          tmp_proxyPassword = ((string)LorraVelKey.GetValue("ProxyPassword"));
          tmp_proxyUrl = ((string)LorraVelKey.GetValue("ProxyUrl"));
          tmp_proxyPort = ((string)LorraVelKey.GetValue("ProxyPort"));
        } catch {
          tmp_useProxy = "A";
          tmp_proxyUID = "";
          tmp_proxyPassword = "";
          tmp_proxyUrl = "";
          tmp_proxyPort = "";
        }

        if (tmp_useProxy == "Y") {
          ServicePointManager.Expect100Continue = false;
          string myProxy = "http://" + tmp_proxyUrl + ":" + tmp_proxyPort + "/";
          myWebProxy = new WebProxy(myProxy);
          if (!string.IsNullOrEmpty(tmp_proxyUID)) {
            NetworkCredential MyCredentials = new NetworkCredential(tmp_proxyUID, tmp_proxyPassword);
            if (domainString.Length > 0)
              MyCredentials.Domain = domainString;
            myWebProxy.Credentials = MyCredentials;
          }
          myHttpWebRequest.Proxy = myWebProxy;
        } else if (tmp_useProxy == "A") {
          Microsoft.Win32.RegistryKey myKeyIE;
          int proxyEnable = 0;
          string proxyServer = "";
          myKeyIE = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
          try {
            proxyEnable = (int)myKeyIE.GetValue("ProxyEnable");
            proxyServer = ((string)myKeyIE.GetValue("ProxyServer"));
            string[] proxyList = proxyServer.Split(';');
            for (int j = 0; j < proxyList.Length; j++) {
              if (proxyList[j].IndexOf("http=") >= 0)
                proxyServer = proxyList[j].Substring(proxyList[j].IndexOf("http=") + "http=".Length);
            }
          } catch {
            proxyEnable = 0;
            proxyServer = "";
          }

          if (proxyEnable == 1) {
            ServicePointManager.Expect100Continue = false;
            myWebProxy = new WebProxy(proxyServer);
            myWebProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
            myHttpWebRequest.Proxy = myWebProxy;
          } else {
            myHttpWebRequest.Proxy = null;
          }
        } else {
          myHttpWebRequest.Proxy = null;
        }
        #endregion

        // Each field part is "--boundary", a Content-Disposition line with the key, a blank line
        // and the value. The file part header ends with a blank line so the file bytes follow it
        // directly.
        StringBuilder sb = new StringBuilder();
        if (querystring != null) {
          foreach (string key in querystring.Keys) {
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
        sb.Append(fileName);
        sb.Append("\"");
        sb.Append("\r\n");
        sb.Append("Content-Type: ");
        sb.Append(contenttype);
        sb.Append("\r\n");
        sb.Append("\r\n");
        string postHeader = sb.ToString();
        // The part headers are UTF-8 so non-ASCII field values and file names survive; the trailer
        // is plain ASCII.
        byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);
        // The trailer written after the file is CRLF, "--", the boundary and CRLF.
        byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
        // With an empty path, zeroByte mode is forced so no file is opened.
        if (string.IsNullOrEmpty(uploadfile))
          zeroByte = true;
        if (!zeroByte) {
          fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);
          // ContentLength has to equal the bytes written: a 300-byte header, a 10,000-byte file
          // and a 31-byte trailer give 10,331.
          myHttpWebRequest.ContentLength = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
        } else {
          myHttpWebRequest.ContentLength = postHeaderBytes.Length + boundaryBytes.Length;
        }
        Stream requestStream = myHttpWebRequest.GetRequestStream();
        requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
        if (!zeroByte) {
          // The buffer holds up to 4096 bytes, fewer for a shorter file. For a 0-length file it is
          // empty and the first Read returns 0.
          byte[] buffer = new Byte[(int)Math.Min(4096L, fileStream.Length)];
          int bytesRead = 0;
          int int_Cnt2 = 0;
          int int_Cnt2_last = 0;

          while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0) {
            int_Cnt2 += bytesRead;
            if(int_Cnt2-int_Cnt2_last>102400){
              int_Cnt2_last = int_Cnt2;
            }
            requestStream.Write(buffer, 0, bytesRead);
          }
        }
        requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
        requestStream.Close();
        // GetResponse waits for the server once the body is closed; an HTTP error status throws a
        // WebException, which the catch turns into "".
        HttpWebResponse httpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
        StreamReader httpStreamReader = new StreamReader(httpWebResponse.GetResponseStream());
        if (!zeroByte) {
          fileStream.Close();
        }
        LorraVelKey.Close();
        LorraVelKey = null;
        string responseString = "";
        responseString = httpStreamReader.ReadToEnd();
        httpStreamReader.Close();
        httpWebResponse.Close();
        // Status995PopMsg receives the reply body before it is returned.
        Status995PopMsg(responseString);
        return responseString;
      } catch (Exception exceptionData) {
        if (stringDebug > 0) {
          log.writeLog2("uploadfileex web error:" + exceptionData.Message + "\n" + exceptionData.StackTrace, true);
        }
        // On the error path the file is closed here, since the success-path close was skipped.
        if (fileStream != null)
          fileStream.Close();
        return "";
      }
    }

    /// <summary>
    /// Returns the id of the folder named currentFolderName under parentFolderID, creating it when
    /// Propfind finds no such folder. Returns "" when creation ends with a non-zero status, status
    /// 2 or a ticket-mode status hit.
    /// </summary>
    private string getCurrentFolderID(
      string currentFolderName, string parentFolderID, string parentFolderUID,
      bool inProcess, string inUserID
      ) {
      // An empty etagString is replaced with "system.new" before it is sent as the scrip.
      if (etagString == "") {
        etagString = "system.new";
      }
      string szdCommandCreateRequest;
      string szdReceiveResponse;
      string currentFolderID;
      currentFolderID = "";

      // Only a status 0 Propfind whose item is a folder counts; an error, or a file with the same
      // name, leads to creation.
      InfoRelay.PropfindReturn xPropfindReturn = inInfoRelayC.API_Propfind(commandUserID, inUserID, tokenReturn.token, parentFolderID, currentFolderName, InfoRelay.FItemType.Folder);
      if (xPropfindReturn.status == "0") {
        if (xPropfindReturn.FType == InfoRelay.FItemType.Folder) {
          currentFolderID = xPropfindReturn.FID;
        }
      }

      if (String.IsNullOrEmpty(currentFolderID)) {
        #region "Create by sendig create request"
        // All three timestamps use seconds since unix_start_time, taken once.
        string mirrorTime = Convert.ToString(Convert.ToUInt32((DateTime.Now - unix_start_time).TotalSeconds));
        string uid_fitems = GetFitemUserID(parentFolderID, parentFolderUID,"");
        bool isGroupaware = false;
        // The create is group-aware when the owner from GetFitemUserID differs from commandUserID
        // or commandIsGroupaware is set: userid is then that owner, isgroupaware is 1 and postData
        // gets true. Otherwise userid is inUserID. The display name is SimpleBase64-encoded in
        // both cases.
        if(uid_fitems != commandUserID || commandIsGroupaware) {
          isGroupaware = true;
          szdCommandCreateRequest =
              "<create>" +
                "<token>" + tokenReturn.token + "</token>" + "<scrip>" + etagString + "</scrip>" +
                "<userid>" + uid_fitems +
                  "</userid>" +
                "<parent>" + parentFolderID + "</parent>" +
                "<display>" + SimpleBase64.Encode(currentFolderName) + "</display>" +
                "<isencrypted>0</isencrypted>" +
                "<issharing>0</issharing>" +
                "<attribute>" +
                  "<creationtime>" + mirrorTime + "</creationtime>" +
                  "<lastaccesstime>" + mirrorTime + "</lastaccesstime>" +
                  "<lastwritetime>" + mirrorTime + "</lastwritetime>" +
                "</attribute>" +
                  "<isgroupaware>" + (isGroupaware?1:0) + "</isgroupaware>" +
              "</create>";
        } else {
          isGroupaware = false;
          szdCommandCreateRequest =
              "<create>" +
                "<token>" + tokenReturn.token + "</token>" + "<scrip>" + etagString + "</scrip>" +
                "<userid>" + inUserID +
                  "</userid>" +
                "<parent>" + parentFolderID + "</parent>" +
                "<display>" + SimpleBase64.Encode(currentFolderName) + "</display>" +
                "<isencrypted>0</isencrypted>" +
                "<issharing>0</issharing>" +
                "<attribute>" +
                  "<creationtime>" + mirrorTime + "</creationtime>" +
                  "<lastaccesstime>" + mirrorTime + "</lastaccesstime>" +
                  "<lastwritetime>" + mirrorTime + "</lastwritetime>" +
                "</attribute>" +
              "</create>";
       
        }
        // The token is masked in the debug log.
        if (stringDebug > 3) log.writeLog2("compose xml ok " + Regex.Replace(szdCommandCreateRequest, "<token>.*?</token>", "<token>***</token>"), false);
        if(isGroupaware) {
          szdReceiveResponse = postData(infoRelayURL + "/folder/create/", szdCommandCreateRequest, true);
        } else {
          szdReceiveResponse = postData(infoRelayURL + "/folder/create/", szdCommandCreateRequest, false);
        }
        if (stringDebug > 3) log.writeLog2("http Post ok " + szdReceiveResponse, false);
        // In ticket mode a true CheckStatus2_XML ends the call with ""; otherwise status 2
        // anywhere in the reply calls Status2Handle for inUserID and returns "".
        if(commandTicketMode && CheckStatus2_XML(szdReceiveResponse)) return "";
        if(szdReceiveResponse.IndexOf("<status>2</status>") != -1) {
          Status2Handle(inUserID);
          return "";
        }

        XmlDocument myXDocument = new XmlDocument();
        string tmp_createrequest_status = "";
        XmlNodeList myXnodelists;
        
        try { 
          myXDocument.LoadXml(szdReceiveResponse);
          myXnodelists = myXDocument.SelectNodes("create");
          tmp_createrequest_status = myXnodelists.Item(0).SelectNodes("status").Item(0).InnerText;
        } catch { 
        }

        // The counter is incremented before the check, so with command4901RetryMax at 3 there are
        // at most three more posts and the fourth pass breaks. A post or parse that throws leaves
        // the previous status, so the loop keeps trying.
        int do_retry_count = 0;
        while(tmp_createrequest_status != "0" 
              && command4901RetryNot.IndexOf("<"+ tmp_createrequest_status +">") < 0) 
              {
          if (stringDebug > 0) {
            log.writeLog2("folder create err:" + szdReceiveResponse, true);
          }
          do_retry_count++;
          if (do_retry_count > command4901RetryMax) break;
          System.Threading.Thread.Sleep(command4901RetryInt*1000);
          try { 
            if(isGroupaware) {
              szdReceiveResponse = postData(infoRelayURL + "/folder/create/", szdCommandCreateRequest, true);
            } else {
              szdReceiveResponse = postData(infoRelayURL + "/folder/create/", szdCommandCreateRequest, false);
            }
            if(commandTicketMode && CheckStatus2_XML(szdReceiveResponse)) return "";
            myXDocument.LoadXml(szdReceiveResponse);
            myXnodelists = myXDocument.SelectNodes("create");
            tmp_createrequest_status = myXnodelists.Item(0).SelectNodes("status").Item(0).InnerText;
          } catch { 
          }
        }
        // A reply that still is not status 0 gives "". Parsing here is not guarded, so a status 0
        // reply without an id throws to the caller.
        if (tmp_createrequest_status != "0")
          return "";
        myXDocument.LoadXml(szdReceiveResponse);
        myXnodelists = myXDocument.SelectNodes("create");
        // A scrip in the reply replaces etagString, so the next create sends the server's latest
        // value.
        if (myXnodelists.Item(0).SelectNodes("scrip").Count>0) {
          etagString = myXnodelists.Item(0).SelectNodes("scrip").Item(0).InnerText;
        }
        currentFolderID = myXnodelists.Item(0).SelectNodes("id").Item(0).InnerText;
        #endregion
      }
      
      return currentFolderID;
    }

  }
}
