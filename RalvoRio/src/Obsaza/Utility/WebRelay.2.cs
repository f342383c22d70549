/*
 * Downloads one byte range of a remote file into a local file over HTTP, retrying on failure, and
 * can sign the request with an HMAC-SHA1 Authorization header. init must run first, because it
 * stores the relay address, ids and the signing key. SAPIDATA must also be assigned before
 * Directdownload, which reads its fields into the request headers. Directdownload sends the
 * previous download's figures from the shared LastAction object in a cookie and overwrites them
 * after a successful read, so each request reports the one before it. makeAuthorizeString chains
 * GetTimestamp, UrlEncodeUpperCase and doHMacSH1 to build the signature.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;

using Obsaza.Utility;

using Microsoft.Win32;
using RalvoRio;
using System.Security.Cryptography;

namespace Obsaza.Utility{
public class WebRelay {
    static internal String userLanguage = "en_US";
    /// <summary>
    /// Static, so one limit serves every instance; Directdownload checks it both for thrown errors
    /// and for a nonzero fe status.
    /// </summary>
    static internal long commandReadMaxRetry = 3;

    static internal String versionString = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Static cache for GetWindowsVersionName, so once a registry read succeeds, later calls on any
    /// instance reuse it.
    /// </summary>
    static string nowSystemWinVersionName = "";
    private LastAction LastActionC;
    /// <summary>
    /// Stores the caller's LastAction object itself, so figures Directdownload writes are seen by
    /// every holder of that object.
    /// </summary>
    public WebRelay(ref LastAction inLastActionC) {
        LastActionC = inLastActionC;
    }
    public String webRelayURL = "";
    public int stringDebug = 1;
    public String commandUserID = "";
    public String tokenString = "";
    public string etagString = "system.new";

    public string SystemManufacturer = "";
    public string SystemModel = "";
    public bool commandIsGroupaware = false;

    public String sequenceID = "";
    public String stringProgKey = ""; // Apllication key";

    /// <summary>
    /// Must run before makeAuthorizeString, whose HMAC key is stringProgKey, and before
    /// Directdownload, which builds its URL from webRelayURL.
    /// </summary>
    public void init(String inwebRelayURL, String insequenceID, String instringProgKey, String incommandUserID, String intokenString,
        string Manufacturer, string Model) {
        webRelayURL = inwebRelayURL;
        sequenceID = insequenceID;
        stringProgKey = instringProgKey;
        commandUserID = incommandUserID;
        tokenString = intokenString;

        SystemManufacturer = Manufacturer;
        SystemModel = Model;
    }

    public RalvoRio.SAPI_Data SAPIDATA = null;

    /// <summary>
    /// Cuts the name to 20 characters and Base64-encodes its UTF-8 bytes, so "PC-01" becomes
    /// "UEMtMDE="; if anything throws, "" is returned.
    /// </summary>
    private string GetMachineName() {
        string RES = "";
        string machineName = Environment.MachineName;
        try {
            if (machineName.Length > 20) {
                machineName = machineName.Substring(0, 20);
            }
            RES = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(machineName));
        } catch {
        }
        return RES;
    }

    /// <summary>
    /// Any exception is swallowed and leaves the cache empty, so a later call reads the registry
    /// again.
    /// </summary>
    public static string GetWindowsVersionName() {
        if (string.IsNullOrEmpty(nowSystemWinVersionName)) {
            try {
                nowSystemWinVersionName = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").GetValue("ProductName", Environment.OSVersion.Version.Major);
            } catch {
            }
        }
        return nowSystemWinVersionName;
    }

    /// <summary>
    /// Fetches Size bytes of fileid from offset Index and writes them to localFilename, returning
    /// that path, or "" on failure. A non-owner, or any caller while commandIsGroupaware is set,
    /// gets igw=1 in the query and a signed Authorization header; a nonzero Index adds al=0.
    /// </summary>
    public string Directdownload(String localFilename, String fileid, Int64 Index, Int64 Size, string inTokenStr, bool isOwner) {
        bool isGruopAware = false;
        if ((!isOwner) || (commandIsGroupaware)) {
            isGruopAware = true;
        }

        string reqUriString = "";
        reqUriString = webRelayURL + "/webrelay/directdownload/" + inTokenStr + "/" + "?fi=" + fileid + "&of=" + Convert.ToString(Index);
        if (isGruopAware) {
            reqUriString += "&igw=1";
        }
        if (Index != 0) {
            reqUriString += "&al=0";
        }

        // The whole range is held in memory, and the local file is not touched until the loop has
        // ended.
        byte[] result = new byte[Size];
        int noOflCheck = 0;
        int bytesread = 0;
        Int64 bytesProcessed = 0;
        bool retryFlag = true;

        try {
            // Each pass resets the counters and clears the buffer, so a partial read from a failed
            // attempt never mixes with the next one.
            while (retryFlag == true) {
                bytesProcessed = 0;
                bytesread = 0;
                Array.Clear(result, 0, result.Length);
                retryFlag = false;
                try {
                    System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)WebRequest.Create(reqUriString);
                    webRequest.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + LastActionC.lastActionCommand + ";t=" + LastActionC.lastActionTime + ";d=" + LastActionC.lastActionDelta + ";l=" + LastActionC.lastActionLength + ";c=0;v=" + versionString + ";BRIVETIX_MANU=" + ";BRIVETIX_PROD=" + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + sequenceID);

                    // These reads throw if SAPIDATA was never assigned; the inner catch then
                    // counts that as a failed attempt.
                    webRequest.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                    webRequest.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    webRequest.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                    webRequest.Headers.Add("x-asc-device-name", GetMachineName());
                    webRequest.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                    webRequest.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                    if (isGruopAware) {
                        string authorization = makeAuthorizeString();
                        webRequest.Headers.Add("Authorization", authorization);
                    }

                    // -1 means no timeout, so a stalled server holds this attempt indefinitely; a
                    // null Proxy sends the request directly.
                    webRequest.Timeout = -1;
                    webRequest.Proxy = null;
                    webRequest.UserAgent = "Mozilla 5.0";

                    if (webRequest != null) {
                        System.DateTime Ptime1 = System.DateTime.Now;
                        using (System.Net.WebResponse webResponse = webRequest.GetResponse()) {
                            if (webResponse != null) {
                                string fileExistCheckValue = "0";
                                using (Stream stream = webResponse.GetResponseStream()) {
                                    // If the final address after redirects contains /?fe=, the
                                    // text after its first = is a status; anything but "0" skips
                                    // reading, pauses one second and retries.
                                    if (webRequest.Address.AbsoluteUri.IndexOf("/?fe=") >= 0) {
                                        try {
                                            fileExistCheckValue = webRequest.Address.AbsoluteUri.Substring(webRequest.Address.AbsoluteUri.IndexOf("=") + 1);
                                        } catch {
                                        }
                                    }
                                    if (fileExistCheckValue == "0") {
                                        // Stops at Size bytes or when a read returns 0. For
                                        // example, Size 1000 arriving as 600 and then 400 bytes
                                        // takes two reads; a shorter stream leaves bytesProcessed
                                        // below Size, and the method returns "".
                                        do {
                                            if (Size > bytesProcessed) {
                                                bytesread = stream.Read(result, (int)bytesProcessed, (int)(Size - bytesProcessed));
                                                bytesProcessed += bytesread;
                                            } else {
                                                break;
                                            }
                                        } while (bytesread > 0);
                                    } else {
                                        retryFlag = true;
                                        noOflCheck++;
                                        if (noOflCheck > commandReadMaxRetry) {
                                            break;
                                        }
                                        Thread.Sleep(1000);
                                    }
                                }
                            } else {
                                retryFlag = true;
                            }
                        }
                        // Only a successful attempt records the milliseconds from before
                        // GetResponse to the end of reading, the URL and the byte count;
                        // lastActionTime is not set here.
                        if (retryFlag == false) {
                            System.DateTime Ptime2 = System.DateTime.Now;

                            LastActionC.lastActionDelta = (long)((TimeSpan)(Ptime2 - Ptime1)).TotalMilliseconds;
                            LastActionC.lastActionCommand = reqUriString;
                            LastActionC.lastActionLength = bytesProcessed;
                        }
                    } else {
                        retryFlag = true;
                    }
                    webRequest = null;
                } catch (Exception exception) {
                    retryFlag = true;
                    // Every attempt that throws counts toward the limit. With commandReadMaxRetry
                    // = 3, the fourth failure ends the loop, after three one-second pauses.
                    noOflCheck++;
                    log.writeLog2("TempFileReadFromDirectdownload retry " + Convert.ToString(noOflCheck - 1) + ": exception 2:" + exception.Message + "\n" + exception.StackTrace, true);
                    if (noOflCheck > commandReadMaxRetry) {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        } catch (Exception ex1) {
            log.writeLog2("TempFileReadFromDirectdownload : exception :" + ex1.Message + "\n" + ex1.StackTrace, true);
        }
        // Logs True only when exactly Size bytes arrived. The file below is written only when all
        // Size bytes were received.
        log.writeLog2("TempFileReadFromDirectdownload end: " + (bytesProcessed == Size).ToString(), false);
        string RES = "";
        if (bytesProcessed == Size) {
            try {
                RES = localFilename;
                // Any existing file is replaced whole; a write error is logged and the method
                // returns "".
                if (File.Exists(RES) == true) {
                    File.Delete(RES);
                }
                using (FileStream fileStream = new FileStream(RES, System.IO.FileMode.Create)) {
                    fileStream.Write(result, 0, (int)bytesProcessed);
                    fileStream.Flush();
                    fileStream.Close();
                    fileStream.Dispose();
                }
            } catch (Exception ex) {
                log.writeLog2("TempFileReadFromDirectdownload Write localFilename: " + localFilename + " err:" + ex.Message, true);
                return "";
            }
            return RES;
        } else {
            log.writeLog2("TempFileReadFromDirectdownload bytesProcessed <= 0 ", false);
            return "";
        }

    }

    /// <summary>
    /// Milliseconds from 1970-01-01 to now, rounded to a whole number but kept as a double. It is
    /// epoch time only when now is UTC, as in makeAuthorizeString; for example, 00:00:02.0004 on
    /// that day gives 2000.
    /// </summary>
    public static double GetTimestamp(DateTime now) {
        double timediff = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;
        DateTime UTCbase = new DateTime(1970, 1, 1);
        double timestamp = now.Subtract(UTCbase).TotalMilliseconds;
        timestamp = Convert.ToInt64(timestamp);
        return timestamp;
    }

    /// <summary>
    /// The hash is keyed with the UTF-8 bytes of key, then Base64-encoded and URL-encoded, so + / =
    /// come out as %2B %2F %3D.
    /// </summary>
    public static string doHMacSH1(String input, String key) {
        string RES = "";
        byte[] key_bytes = System.Text.Encoding.UTF8.GetBytes(key);
        using (HMACSHA1 hmacSHA1 = new HMACSHA1(key_bytes)) {
            byte[] resbyte = hmacSHA1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            string result = Convert.ToBase64String(resbyte);
            RES = UrlEncodeUpperCase(result);
        }
        return RES;
    }

    /// <summary>
    /// UrlEncode writes escapes in lowercase, such as %2f; the regex uppercases only those matches,
    /// giving %2F, and leaves other text as it is.
    /// </summary>
    public static string UrlEncodeUpperCase(string value) {
        value = System.Web.HttpUtility.UrlEncode(value);
        return Regex.Replace(value, "(%[0-9a-f][0-9a-f])", match => match.ToString().ToUpper());
    }

    /// <summary>
    /// The nonce repeats the timestamp. With timestamp 1000, the signed text is
    /// nonce%3D1000%26signature_method%3DHMAC-SHA1%26timestamp%3D1000, with its parameters in
    /// alphabetical order.
    /// </summary>
    public string makeAuthorizeString() {
        string signatureMethod = "HMAC-SHA1";
        string timestamp = Convert.ToString(GetTimestamp(DateTime.UtcNow));
        string nonce = timestamp;

        StringBuilder p0 = new StringBuilder();
        p0.Append("nonce=").Append(nonce)
                   .Append("&signature_method=").Append(signatureMethod)
                   .Append("&timestamp=").Append(timestamp);

        string baseString = UrlEncodeUpperCase(p0.ToString());

        string signature = doHMacSH1(baseString, stringProgKey);

        StringBuilder strBuf = new StringBuilder();
        // Quoted, comma-separated fields with no spaces; the signature is already URL-encoded.
        strBuf.Append("signature_method=\"").Append(signatureMethod).Append("\",")
              .Append("timestamp=\"").Append(timestamp).Append("\",")
              .Append("nonce=\"").Append(nonce).Append("\",")
              .Append("signature=\"").Append(signature).Append("\"");
        return strBuf.ToString();
    }

}

/// <summary>
/// Figures from the last successful download, shared between WebRelay and its creator and sent back
/// in the next request's cookie.
/// </summary>
public class LastAction {
    public long lastActionTime = 0;
    public long lastActionDelta = 0;
    public long lastActionLength = 0;
    public string lastActionCommand = "";
}
}
