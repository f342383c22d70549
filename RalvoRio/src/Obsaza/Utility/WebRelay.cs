/*
 * Downloads a byte range of a remote file over HTTP into memory, writes it to a local file, and
 * retries failed attempts. Requests from a non-owner, or made in group-aware mode, also carry an
 * HMAC-SHA1 signed Authorization header built by makeAuthorizeString from the program key. Call
 * init before Directdownload so that the base URL, sequence ID and key are set, and assign
 * SAPIDATA, whose fields fill the x-asc headers. The LastAction object passed to the constructor
 * is shared with the caller. Directdownload copies its values into each request cookie and
 * overwrites them after each completed read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Obsaza.Utility
{
    public class WebRelay
    {
        internal static string userLanguage = "en_US";

        /// <summary>
        /// Ceiling for Directdownload's failure counter. The loop stops only once the count exceeds
        /// this value, so 3 allows up to four attempts.
        /// </summary>
        internal static long commandReadMaxRetry = 3;

        /// <summary>
        /// When true, Directdownload adds igw=1 and signs the request even for the owner.
        /// </summary>
        public bool commandIsGroupaware = false;

        public string webRelayURL = "";

        public int stringDebug = 1;

        public string commandUserID = "";

        public string tokenString = "";

        public string etagString = "system.new";

        /// <summary>
        /// Version of the executing assembly, sent as v= in the download cookie.
        /// </summary>
        internal static string versionString = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public string SystemManufacturer = "";
        public string SystemModel = "";

        public string sequenceID = "";

        public string stringProgKey = "";

        /// <summary>
        /// Same object the caller passed in. Directdownload reads it into the cookie and, after a
        /// read that needs no retry, sets its delta, command and length. Its time field is never
        /// changed here.
        /// </summary>
        private LastAction LastActionC;

        /// <summary>
        /// Supplies the sequence ID, version, maker and model values for the x-asc request headers.
        /// </summary>
        public RalvoRio.SAPI_Data SAPIDATA;

        /// <summary>
        /// Static cache for GetWindowsVersionName, shared by all instances. An empty value means
        /// the name has not been read successfully yet.
        /// </summary>
        private static string nowSystemWinVersionName = "";

        public WebRelay(ref LastAction inLastActionC)
        {
            LastActionC = inLastActionC;
        }

        /// <summary>
        /// Stores the values used by later calls. The URL is the prefix of the download path, the
        /// program key signs Authorization headers, and the sequence ID goes into the cookie.
        /// </summary>
        public void init(string inwebRelayURL, string insequenceID, string instringProgKey, string incommandUserID, string intokenString, string Manufacturer, string Model)
        {
            webRelayURL = inwebRelayURL;
            sequenceID = insequenceID;
            stringProgKey = instringProgKey;
            commandUserID = incommandUserID;
            tokenString = intokenString;
            SystemManufacturer = Manufacturer;
            SystemModel = Model;
        }

        /// <summary>
        /// Cuts the machine name to its first 20 characters and Base64-encodes the UTF-8 bytes so
        /// the result fits in a header. For example, a 25-character name keeps only its first 20.
        /// Any exception leaves the result empty.
        /// </summary>
        private string GetMachineName()
        {
            string rtn = "";
            string mname = System.Environment.MachineName;
            try
            {
                if (mname.Length > 20) mname = mname.Substring(0, 20);
                rtn = Convert.ToBase64String(Encoding.UTF8.GetBytes(mname));
            }
            catch (System.Exception e)
            {

            }

            return rtn;
        }


        /// <summary>
        /// Reads the ProductName value from the Windows registry on the first successful call and
        /// caches it. Any exception is swallowed and leaves the cache empty, so the next call tries
        /// again.
        /// </summary>
        public static string GetWindowsVersionName()
        {
            //ProductName
            // --- バージョンを取得
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    nowSystemWinVersionName = (string)key.GetValue("ProductName", System.Environment.OSVersion.Version.Major);
                }
                catch { }
            }
            return nowSystemWinVersionName;
        }


        /// <summary>
        /// Fetches Size bytes of file fileid, starting at offset Index, into a buffer. Returns
        /// localFilename only when exactly Size bytes arrived and the file write succeeded;
        /// otherwise returns an empty string. When isOwner is false or group-aware mode is on, the
        /// request adds igw=1 and a signed Authorization header.
        /// </summary>
        public string Directdownload(string localFilename, string fileid, long Index, long Size, string inTokenStr, bool isOwner)
        {
            bool isAuth = false;
            if (!isOwner || commandIsGroupaware)
            {
                isAuth = true;
            }

            string sendURL = "";
            // The URL takes the form
            // {webRelayURL}/webrelay/directdownload/{token}/?fi={fileid}&of={Index}, with optional
            // flags appended after it.
            sendURL = this.webRelayURL + "/webrelay/directdownload/" + inTokenStr + "/?fi=" + fileid + "&of=" + Convert.ToString(Index);

            if (isAuth)
            {
                sendURL += "&igw=1";
            }
            // of=0 で、al= を 0以外にすると、アクセス数として記録される。
            if (Index != 0)
            {
                sendURL = sendURL + "&al=0";
            }

            // The whole range is held in memory before anything is written. Read offsets and
            // counts are cast to int.
            byte[] body = new byte[Size];
            // Counts failed attempts across all passes of the retry loop, and is never reset
            // between passes.
            int ret_code = 0;
            int snpuCount = 0; // / Read
            long bytesProcessed = 0;

            try
            {
                bool redo_flag = true;
                while (redo_flag)
                {
                    // --- Initialize
                    bytesProcessed = 0;
                    snpuCount = 0;

                    // Each pass restarts from zero and clears the buffer, so bytes from an earlier
                    // partial attempt cannot survive into this one.
                    Array.Clear(body, 0, body.Length);

                    redo_flag = false;
                    try
                    {
                        // HttpWebRequest取得
                        System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(sendURL);
                        // The cookie carries the previous LastAction values, the assembly version,
                        // the OS major and minor version separated by a space, and this instance's
                        // sequenceID.
                        webReq.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0" +
                            ";a=" + LastActionC.lastActionCommand +
                            ";t=" + LastActionC.lastActionTime.ToString() +
                            ";d=" + LastActionC.lastActionDelta.ToString() +
                            ";l=" + LastActionC.lastActionLength.ToString() +
                            ";c=0;v=" + versionString +
                            ";BRIVETIX_MANU=;BRIVETIX_PROD=" +
                            ";OS_VER=" + System.Convert.ToString(System.Environment.OSVersion.Version.Major) + " " + System.Convert.ToString(System.Environment.OSVersion.Version.Minor) +
                            ";sid=" + sequenceID);

                        webReq.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                        webReq.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                        webReq.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                        webReq.Headers.Add("x-asc-device-name", GetMachineName());
                        webReq.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                        webReq.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                        if (isAuth)
                        {
                            string makeAuthorizeStr = makeAuthorizeString();
                            webReq.Headers.Add("Authorization", makeAuthorizeStr);
                        }
                        // A Timeout of -1 waits indefinitely for the response. A null Proxy sends
                        // the request directly, without any proxy.
                        webReq.Timeout = -1;
                        webReq.Proxy = null;
                        webReq.UserAgent = "Mozilla 5.0";

                        if (webReq != null)
                        {
                            // Taken before GetResponse, so the recorded delta covers both the wait
                            // for the response and the body read.
                            DateTime s_now = DateTime.Now;
                            using (System.Net.WebResponse webRes = webReq.GetResponse())
                            {
                                if (webRes != null)
                                {
                                    string rdinfo = "0";
                                    using (var stream = webRes.GetResponseStream())
                                    { // --- GET時のレスポンスを取得

                                        // リダイレクト
                                        if (webReq.Address.AbsoluteUri.IndexOf("/?fe=") >= 0)
                                        {
                                            try
                                            {
                                                rdinfo = webReq.Address.AbsoluteUri.Substring(webReq.Address.AbsoluteUri.IndexOf("=") + 1);
                                            }
                                            catch (Exception ex)
                                            {
                                            }
                                        }

                                        if (rdinfo == "0")
                                        {
                                            // Reads until Size bytes have arrived or the stream
                                            // returns 0. A body shorter than Size ends the loop
                                            // without a retry, and the method then returns an
                                            // empty string.
                                            do
                                            {
                                                // With Size 0 the loop exits at once, and because 0
                                                // equals Size an empty file is written.
                                                if (Size <= bytesProcessed)
                                                {
                                                    break;
                                                }
                                                snpuCount = stream.Read(body, (int)bytesProcessed, (int)(Size - bytesProcessed));
                                                bytesProcessed += snpuCount;
                                            } while (snpuCount > 0);
                                        }
                                        else
                                        {
                                            // Redirect failures raise the same counter as
                                            // exceptions. Breaking here leaves the outer retry
                                            // loop.
                                            redo_flag = true;
                                            ret_code++;
                                            if (ret_code > commandReadMaxRetry)
                                            {
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(1000);
                                        }
                                    }
                                }
                                else
                                {
                                    redo_flag = true;
                                }
                            }
                            // Success

                            // Read end
                            if (!redo_flag)
                            {

                                DateTime e_now = DateTime.Now;
                                // The delta is in milliseconds, measured from just before the
                                // request until the body read ended.
                                LastActionC.lastActionDelta = (long)(e_now - s_now).TotalMilliseconds;
                                LastActionC.lastActionCommand = sendURL;
                                LastActionC.lastActionLength = bytesProcessed;
                            }
                        }
                        else
                        {
                            redo_flag = true;
                        }
                        webReq = null;
                    }
                    catch (Exception we)
                    {
                        // Every attempt that throws counts toward the limit. With
                        // commandReadMaxRetry at 3, the fourth failure ends the loop, with a
                        // one-second pause between attempts.
                        redo_flag = true;
                        ret_code++;
                        // The logged retry number is one less than the counter, so the first
                        // exception logs "retry 0".
                        log.writeLog2("TempFileReadFromDirectdownload retry " + Convert.ToString(ret_code - 1) + ": exception 2:" + we.Message + "\n" + we.StackTrace, true);

                        if (ret_code > commandReadMaxRetry)
                        {
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("TempFileReadFromDirectdownload : exception :" + ex.Message + "\n" + ex.StackTrace, true);
            }
            // Logs True or False according to whether the full Size arrived.
            log.writeLog2("TempFileReadFromDirectdownload end: " + (bytesProcessed == Size).ToString(), false);
            string rtn = "";

            // The file is written only when all Size bytes were received.
            if (bytesProcessed == Size)
            {
                try
                {
                    rtn = localFilename;
                    if (System.IO.File.Exists(rtn)) System.IO.File.Delete(rtn);
                    using (FileStream fs = new FileStream(rtn, FileMode.Create))
                    {
                        fs.Write(body, 0, (int)bytesProcessed);

                        // 末尾まで来たらsave buffer
                        fs.Flush();
                        fs.Close();
                        fs.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.writeLog2("TempFileReadFromDirectdownload Write localFilename: " + localFilename + " err:" + ex.Message, true);
                    return "";
                }

                return rtn;
            }
            else
            {
                log.writeLog2("TempFileReadFromDirectdownload bytesProcessed <= 0 ", false);
                return "";
            }
        }

        /// <summary>
        /// Subtracts the Unix epoch from the given value directly, so UTC input yields Unix
        /// milliseconds. Convert.ToInt64 rounds the fractional result to a whole number. For
        /// example, one second past the epoch gives 1000. The tzd value does not affect the result.
        /// </summary>
        public static double GetTimestamp(DateTime now)
        {
            var tzd = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;

            var d = new DateTime(1970, 1, 1);

            return Convert.ToInt64(now.Subtract(d).TotalMilliseconds);
        }

        /// <summary>
        /// Computes an HMAC-SHA1 of the UTF-8 input, keyed with the UTF-8 bytes of key, then
        /// Base64-encodes it and URL-encodes the result with uppercase escapes.
        /// </summary>
        public static string doHMacSH1(string input, string key)
        {
            string rtnHash = "";
            // HMACSHA1インスタンスを作成
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {

                // バイナリ値に変換してハッシュ値を算出
                rtnHash = UrlEncodeUpperCase(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(input))));
            }
            return rtnHash;
        }

        /// <summary>
        /// HttpUtility.UrlEncode emits lowercase hex escapes and turns spaces into '+'. The regex
        /// uppercases only the %xx triples, so "a+b=" becomes "a%2bb%3d" and then "a%2Bb%3D".
        /// </summary>
        public static string UrlEncodeUpperCase(string value)
        {
            value = HttpUtility.UrlEncode(value);

            // 大文字変換
            return Regex.Replace(value, "(%[0-9a-f][0-9a-f])", match =>
            {
                return match.ToString().ToUpper();
            });
        }

        /// <summary>
        /// Builds the Authorization header value. The nonce equals the timestamp. The base string
        /// is URL-encoded as a whole, signed with stringProgKey, and returned as comma-separated
        /// quoted fields.
        /// </summary>
        public string makeAuthorizeString()
        {
            string signature_method = "HMAC-SHA1";
            // A whole-number double converts without a decimal point, so 1000 becomes "1000".
            string timestamp = Convert.ToString(GetTimestamp(DateTime.UtcNow));
            string nonce = timestamp;

            StringBuilder targetStr = new StringBuilder();
            targetStr.Append("nonce=").Append(nonce)
                    .Append("&signature_method=").Append(signature_method)
                    .Append("&timestamp=").Append(timestamp);

            // Encoding the whole base string also escapes '=' and '&'. For example,
            // "nonce=1000&signature_method=HMAC-SHA1&timestamp=1000" is signed as
            // "nonce%3D1000%26signature_method%3DHMAC-SHA1%26timestamp%3D1000".
            string signature = doHMacSH1(UrlEncodeUpperCase(targetStr.ToString()), stringProgKey);

            StringBuilder hdStr = new StringBuilder();
            hdStr.Append("signature_method=\"").Append(signature_method).Append("\",")
                    .Append("timestamp=\"").Append(timestamp).Append("\",")
                    .Append("nonce=\"").Append(nonce).Append("\",")
                    .Append("signature=\"").Append(signature).Append("\"");
            return hdStr.ToString();
        }
    }
}
