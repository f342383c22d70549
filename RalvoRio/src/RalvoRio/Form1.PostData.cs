/*
 * Sends a request to a URL, retries it on failure and returns the reply text, with helpers for URL
 * encoding and for a storage-full notice. postData optionally encrypts the body, adds an
 * Authorization header in group-aware mode plus a cookie and device headers, then posts or gets,
 * reads the reply and decrypts it. Each reply that is read updates the last-action fields that the
 * next request reports in its cookie. The reply's status tag decides between success, a retry and
 * giving up, and every reply is passed to Status995PopMsg.
 */
using Obsaza.Utility;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        public string postData(string rUrl, string dataStr, bool isgroupaware = false)
        {
            // A payload with an empty userid element, matched without regard to case, is never
            // sent; the caller gets an empty string at once.
            if (dataStr.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("<userid></userid>") >= 0)
            {
                log.writeLog2("postData " + rUrl + " userid is null", true);
                return "";
            }

            string backStr = "";

            if (stringDebug > 2)
            {
                log.writeLog2("postData :" + rUrl, false);
            }

            DateTime ProcessTime;
            // retryInt counts attempts from 1, and the loop runs while it is at most
            // command4901RetryMax, so a maximum of 2 allows up to 3 attempts and 0 allows one.
            int retryInt = 0;
            bool isPostSuccess = false;
            do
            {
                backStr = "";
                retryInt++;
                try
                {
                    var sendStr = dataStr;
                    // With encryptedAPI "1" the body is encrypted here and the reply is decrypted
                    // after reading; any other value sends plain text.
                    if (encryptedAPI == "1")
                        sendStr = SimpleEncrypt.StringEncrypt(dataStr, true);

                    WebRequest request = System.Net.WebRequest.Create(rUrl);

                    // An empty body gives a GET. A body of only whitespace still sets POST but
                    // writes no bytes, because the write below checks the trimmed text.
                    if (sendStr.Length > 0)
                    {
                        request.Method = "POST";
                    }
                    else
                    {
                        request.Method = "GET";
                    }

                    var authorizeString = makeAuthorizeString();
                    if (isgroupaware)
                        request.Headers.Add("Authorization", authorizeString);
                    // The cookie reports the URL, duration and body length of the last request
                    // whose reply was read; those fields are set only after a response, so the
                    // first call sends whatever they held before.
                    request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0" +
                                                  ";a=" + lastActionCommand +
                                                  ";t=" + lastActionTime.ToString() +
                                                  ";d=" + lastActionDelta.ToString() +
                                                  ";l=" + lastActionLength.ToString() +
                                                  ";c=0" +
                                                  ";v=" + versionString +
                                                  ";BRIVETIX_MANU= " +
                                                  ";BRIVETIX_PROD= " +
                                                  ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) +
                                                  ";sid=" + sequenceID);
                    request.Headers.Add("x-asc-sid", sequenceID);
                    request.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                    request.Headers.Add("x-asc-sid-version", versionString);
                    request.Headers.Add("x-asc-device-name", GetMachineName());
                    request.Headers.Add("x-asc-device-maker", SystemManufacturer);
                    request.Headers.Add("x-asc-device-model", SystemModel);

                    UTF8Encoding encoding = new UTF8Encoding();
                    if (!(sendStr == null) && sendStr.Trim().Length > 0)
                    {
                        byte[] requestBytes = encoding.GetBytes(sendStr);
                        // ContentLength is the UTF-8 byte count, which exceeds the character count
                        // when the text has non-ASCII characters.
                        request.ContentLength = requestBytes.Length;

                        Stream requestStream = request.GetRequestStream();
                        requestStream.Write(requestBytes, 0, requestBytes.Length);
                        requestStream.Close();
                    }

                    // Timing starts after the body is written, so lastActionDelta covers waiting
                    // for and reading the reply.
                    ProcessTime = DateTime.Now;
                    WebResponse response = request.GetResponse();

                    StreamReader stream = new StreamReader(response.GetResponseStream(), encoding);
                    var cbuf = new char[257];
                    // The reply is read in chunks of up to 256 characters until Read returns 0.
                    var i = stream.Read(cbuf, 0, 256);
                    while (i > 0)
                    {
                        var tmpstr = new string(cbuf, 0, i);
                        backStr = backStr + tmpstr;
                        i = stream.Read(cbuf, 0, 256);
                        tmpstr = null;
                    }

                    response.Close();
                    lastActionDelta = (long)(DateTime.Now - ProcessTime).TotalMilliseconds;
                    lastActionCommand = rUrl;
                    lastActionLength = sendStr.Length;

                    if (encryptedAPI == "1")
                        backStr = SimpleEncrypt.StringDecrypt(backStr, true);


                    encoding = null;
                    stream = null;
                    cbuf = null;

                    // Any reply without status 0, status 2 included, is logged here; this check
                    // ignores case, while the checks below do not.
                    if (backStr.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("<status>0</status>") < 0)
                    {
                        QAL.Add_QuickLOG("form postdata ERR in " + rUrl);
                        QAL.Add_QuickLOG(backStr);
                    }

                    Status995PopMsg(backStr);
                    try
                    {
                        // Success means no status tag at all, or status 0 or 2; success ends the
                        // loop at the check below.
                        if (backStr.IndexOf("<status>") >= 0 && backStr.IndexOf("<status>0</status>") < 0 && backStr.IndexOf("<status>2</status>") < 0)
                        {
                            log.writeLog2("form1 postData error url:" + rUrl + " return: " + backStr, true);
                        }
                        else
                        {
                            isPostSuccess = true;
                        }

                        // A reply with a status tag other than 218 or 219 leaves the loop here even
                        // when it is an error. The retry wait below serves requests that threw or
                        // got 218 or 219.
                        if (backStr.IndexOf("<status>") >= 0 && backStr.IndexOf("<status>218</status>") < 0 && backStr.IndexOf("<status>219</status>") < 0)
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                catch (WebException ex1)
                {
                    log.writeLog2("postData web error:" + ex1.Message, true);
                    QAL.Add_QuickLOG("form postdata ERR in " + rUrl);
                    QAL.Add_QuickLOG("ERR:" + ex1.Message);
                    // After an exception the reply is cleared, so the loop retries while attempts
                    // remain and returns an empty string if none succeed.
                    backStr = "";
                }
                catch (Exception ex2)
                {
                    log.writeLog2("postData error:" + rUrl + " - " + ex2.Message, true);
                    QAL.Add_QuickLOG("form postdata ERR in " + rUrl);
                    QAL.Add_QuickLOG("ERR:" + ex2.Message);
                    backStr = "";
                }

                if (isPostSuccess)
                {
                    break;
                }

                // The wait is command4901RetryInt seconds and is skipped after the last attempt;
                // for example an interval of 3 with a maximum of 2 waits 3 s after the first and
                // second attempts only.
                if (retryInt <= command4901RetryMax && !isPostSuccess)
                {
                    Thread.Sleep(command4901RetryInt * 1000);
                }
            } while (retryInt <= command4901RetryMax && !isPostSuccess);

            if (stringDebug > 2)
            {
                log.writeLog2("postData End:" + rUrl, false);
            }

            if (string.IsNullOrEmpty(backStr))
            {
                backStr = "";
            }

            return backStr;
        }

        /// <summary>
        /// 將字串進行URL編碼，並將百分比編碼轉為大寫
        /// </summary>
        /// <param name="s">欲進行url編碼的字串</param>
        /// <returns>採大寫編碼後的字串</returns>
        public static string UpperCaseUrlEncode(string s)
        {
            char[] temp = HttpUtility.UrlEncode(s).ToCharArray();
            // The loop stops two short of the end so i + 2 stays in range; for example HttpUtility
            // turns "a b/c" into "a+b%2fc", and this gives "a+b%2Fc".
            for (int i = 0; i < temp.Length - 2; i++)
            {
                if (temp[i] == '%')
                {
                    temp[i + 1] = char.ToUpper(temp[i + 1]);
                    temp[i + 2] = char.ToUpper(temp[i + 2]);
                }
            }

            return new string(temp);
        }

        private void Status995PopMsg(string backStr)
        {
            try
            {
                // Only runs when the settingfromreg setting was given; its value and the drive
                // prefix form the message stored as NewPop under the current user's key, and any
                // registry error is ignored.
                if (!string.IsNullOrEmpty(commandSettingFromReg))
                {
                    if (backStr.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("<status>995</status>") >= 0)
                    {
                        var regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\LorraVel\");
                        regKey.SetValue("NewPop", commandSettingFromReg + "(" + drivePrefixString + ") - Unable to upload due to insufficient storage space!");
                    }
                }
            }
            catch
            {
            }
        }

    }
}
