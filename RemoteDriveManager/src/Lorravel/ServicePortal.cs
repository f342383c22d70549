/*
 * Wraps two calls to a remote member service: one lists the merchandise available to a user and
 * the other submits a merchandise application. Each call builds an XML request body by hand. It
 * then sets a cookie and x-asc headers from the shared SAPI_Data instance (last-action fields,
 * version string, sequence id, device maker and model), adds an Authorization value from
 * makeAuthorizeString, lets SAPI_Data attach a proxy, and POSTs the body as UTF-8 with WebClient.
 * Replies are parsed with XmlDocument, and a status element of "0" marks success. The nested
 * structs carry the request and reply data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml;

namespace Remote_Drive_Manager.Lorravel
{
    /// <summary>
    /// ServicePortal與ServiceGateway分開舉因
    /// 1. 較清楚這兩種服務身份
    /// 2. ServiceGateway直屬後台，ServicePortal為懇求者
    /// 
    /// </summary>
    public class ServicePortal
    {
        /// <summary>
        /// Both requests read their header values, authorization string, proxy settings and base
        /// URLs from this instance, so it has to be filled in before either call is made.
        /// </summary>
        SAPI_Data SAPIDATA; 

        public ServicePortal(string UID, ref SAPI_Data inSAPIDATA)
        {
            SAPIDATA = inSAPIDATA;
        }


        #region OS version relative code
        /// <summary>
        /// Caches the version name for the process. An empty value means it has not been read yet
        /// or the read failed, so the next call tries the registry again.
        /// </summary>
        static private string nowSystemWinVersionName = "";

        /// <summary>
        /// Reads ProductName from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion on the first
        /// call and returns the cached text after that. If the key cannot be opened or the value
        /// cannot be read as a string, the exception is swallowed and "" is returned.
        /// </summary>
        public static string GetWindowsVersionName()
        {
            if (String.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    // The false argument opens the key read-only.
                    nowSystemWinVersionName = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                       false).GetValue("ProductName",
                       Environment.OSVersion.Version.Major);
                }
                catch { }
            }

            return nowSystemWinVersionName;
        }
        #endregion

        /// <summary>
        /// Builds the value for the x-asc-device-name header: the machine name cut to at most 20
        /// characters, UTF-8 encoded, then Base64. For example, a 9-character ASCII name gives 9
        /// bytes and 12 Base64 characters, and a 25-character ASCII name keeps 20 characters,
        /// giving 28 Base64 characters. On any exception the method returns "".
        /// </summary>
        private static string GetMachineName()
        {
            string myMachineName = "";

            string orgMachineName = Environment.MachineName;

            try {

                // The cut counts characters, not bytes, so a name with non-ASCII characters can
                // encode to more than 20 bytes.
                if (orgMachineName.Length > 20)
                {
                    orgMachineName = orgMachineName.Substring(0, 20);
                }

                myMachineName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(orgMachineName));
            }
            catch
            {

            }

            return myMachineName;
        }

        /// <summary>
        /// Fetches the merchandise list for a user from ServiceGatewayURL. If userID or token is
        /// empty, it returns at once with status "" and no request is sent. When the reply status
        /// is "0", each merchandise element becomes one entry together with its merchandisetrait
        /// children. Any other status is returned as-is with an empty list. Network and XML-load
        /// exceptions go to the outer catch, which logs them to the console and sets Err_Msg but
        /// leaves status "".
        /// </summary>
        public listmerchandise_Return listmerchandise(string userID, string token)
        {

            // The bool constructor creates the merchandises list, so a caller can iterate it even
            // after an early return.
            listmerchandise_Return ret_obj = new listmerchandise_Return(true);

            StringBuilder postdata_str = new StringBuilder("");
            string ret_str = "";
            try
            {

                XmlDocument xmlDoc = new XmlDocument();

                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(token))
                {
                    return ret_obj;
                }

                postdata_str.Append("<listmerchandise><userid>");
                postdata_str.Append(userID);
                postdata_str.Append("</userid><token>");
                postdata_str.Append(token);
                postdata_str.Append("</token></listmerchandise>");

                System.Net.WebClient wc = new System.Net.WebClient();
                // The header value begins with "Cookie=", followed by a version tag, the a/t/d/l
                // last-action fields, c=0, the version string, two empty fields, OS_VER as major
                // and minor separated by a space (for example "10 0"), and sid.
                wc.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand 
                         + ";t=" + SAPIDATA.lastActionTime +
                         ";d=" + SAPIDATA.lastActionDelta 
                         + ";l=" + SAPIDATA.lastActionLength +
                         ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                         +";sid=" + SAPIDATA.sequenceID );
                wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                wc.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                wc.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                wc.Headers.Add("x-asc-device-name", GetMachineName());
                wc.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                wc.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                // The Authorization value is built again for each request, just before the headers
                // are completed.
                string authorTimeStamp = SAPIDATA.makeAuthorizeString();
                wc.Headers.Add("Authorization", authorTimeStamp);

                // Called after all headers are set and before the upload, so any proxy applies to
                // this request.
                SAPIDATA.AddProxyToWebClient(ref wc);

                // The WebClient uses this encoding both to encode the posted string and to decode
                // the reply string.
                wc.Encoding = System.Text.Encoding.UTF8;
                ret_str = wc.UploadString(SAPIDATA.ServiceGatewayURL + "/member/listmerchandise/", "POST", postdata_str.ToString());
                // An empty reply leaves status "" and Err_Msg "", which matches the case where no
                // request was made.
                if (ret_str == "")
                    return ret_obj;

                xmlDoc.LoadXml(ret_str);

                try
                {
                    // SelectNodes on the document matches only a root element named
                    // listmerchandise. If the root has another name, or status is missing, Item(0)
                    // is null, and the resulting exception lands in the inner catch below.
                    XmlNodeList myXNodes = xmlDoc.SelectNodes("listmerchandise");
                    ret_obj.status = myXNodes.Item(0).SelectNodes("status").Item(0).InnerText;
                    if (ret_obj.status == "0")
                    {
                        XmlNodeList eachXNodes = myXNodes.Item(0).SelectNodes("merchandise");
                        if (eachXNodes.Count > 0)
                        {
                            // Each child element is copied only when present, so a missing field
                            // keeps the "" set by the bool constructor. The entry is added to the
                            // list even if reading its fields throws partway.
                            for (int j = 0; j <= eachXNodes.Count - 1; j++)
                            {
                                merchandise eachRet_obj = new merchandise(true);
                                try
                                {
                                    if (eachXNodes.Item(j).SelectNodes("displayname").Count > 0)
                                        eachRet_obj.displayname = eachXNodes.Item(j).SelectNodes("displayname").Item(0).InnerText;

                                    if (eachXNodes.Item(j).SelectNodes("name").Count > 0)
                                        eachRet_obj.name = eachXNodes.Item(j).SelectNodes("name").Item(0).InnerText;

                                    if (eachXNodes.Item(j).SelectNodes("type").Count > 0)
                                        eachRet_obj.type = eachXNodes.Item(j).SelectNodes("type").Item(0).InnerText;

                                    if (eachXNodes.Item(j).SelectNodes("duration").Count > 0)
                                        eachRet_obj.duration = eachXNodes.Item(j).SelectNodes("duration").Item(0).InnerText;
                                    if (eachXNodes.Item(j).SelectNodes("begintime").Count > 0)
                                        eachRet_obj.begintime = eachXNodes.Item(j).SelectNodes("begintime").Item(0).InnerText;
                                    if (eachXNodes.Item(j).SelectNodes("endtime").Count > 0)
                                        eachRet_obj.endtime = eachXNodes.Item(j).SelectNodes("endtime").Item(0).InnerText;

                                    if (eachXNodes.Item(j).SelectNodes("value").Count > 0)
                                        eachRet_obj.value = eachXNodes.Item(j).SelectNodes("value").Item(0).InnerText;

                                    if (eachXNodes.Item(j).SelectNodes("unit").Count > 0)
                                        eachRet_obj.unit = eachXNodes.Item(j).SelectNodes("unit").Item(0).InnerText;

                                    try
                                    {
                                        // Traits come from new merchandisetrait(), not from an
                                        // initialising constructor, so fields missing from the
                                        // reply stay null rather than "".
                                        XmlNodeList traitXNodes = eachXNodes.Item(j).SelectNodes("merchandisetrait");
                                        if (traitXNodes.Count > 0)
                                        {
                                            for (int k = 0; k <= traitXNodes.Count - 1; k++)
                                            {


                                                merchandisetrait traitRet_obj;
                                                traitRet_obj = new merchandisetrait();

                                                try
                                                {
                                                    if (traitXNodes.Item(k).SelectNodes("traitid").Count > 0)
                                                        traitRet_obj.traitid = traitXNodes.Item(k).SelectNodes("traitid").Item(0).InnerText;

                                                    if (traitXNodes.Item(k).SelectNodes("name").Count > 0)
                                                        traitRet_obj.name = traitXNodes.Item(k).SelectNodes("name").Item(0).InnerText;

                                                    if (traitXNodes.Item(k).SelectNodes("type").Count > 0)
                                                        traitRet_obj.type = traitXNodes.Item(k).SelectNodes("type").Item(0).InnerText;

                                                    if (traitXNodes.Item(k).SelectNodes("quantity").Count > 0)
                                                        traitRet_obj.quantity = traitXNodes.Item(k).SelectNodes("quantity").Item(0).InnerText;

                                                    if (traitXNodes.Item(k).SelectNodes("unit").Count > 0)
                                                        traitRet_obj.unit = traitXNodes.Item(k).SelectNodes("unit").Item(0).InnerText;
                                                    if (traitXNodes.Item(k).SelectNodes("begintime").Count > 0)
                                                        traitRet_obj.begintime = traitXNodes.Item(k).SelectNodes("begintime").Item(0).InnerText;
                                                    if (traitXNodes.Item(k).SelectNodes("endtime").Count > 0)
                                                        traitRet_obj.endtime = traitXNodes.Item(k).SelectNodes("endtime").Item(0).InnerText;


                                                    if (traitXNodes.Item(k).SelectNodes("displayname").Count > 0)
                                                        traitRet_obj.displayname = traitXNodes.Item(k).SelectNodes("displayname").Item(0).InnerText;

                                                }
                                                catch { }

                                                // The trait is added even if reading one of its
                                                // fields threw, so it may be only partly filled.
                                                eachRet_obj.traits.Add(traitRet_obj);

                                            }
                                        }
                                    }
                                    catch { }


                                }
                                catch { }

                                ret_obj.merchandises.Add(eachRet_obj);
                            }
                        }

                    }
                    else
                    {
                        // A status other than "0" is kept in status, with an empty merchandises
                        // list and an empty Err_Msg.
                        xmlDoc = null;
                        return ret_obj;
                    }
                }
                catch (Exception ex)
                {
                    // Status is reset to "", but any merchandises already added before the
                    // exception stay in the list.
                    ret_obj.status = "";
                    ret_obj.Err_Msg = ex.Message;
                }

                xmlDoc = null;

            }
            catch (Exception ex)
            {
                // This catches WebClient failures and malformed XML from LoadXml. Status keeps its
                // "" value, so callers can tell a failure apart from a successful "0".
                System.Console.WriteLine("listmerchandise error:" + ex.Message);

                ret_obj.Err_Msg = ex.Message;
            }

            return ret_obj;
        }

        /// <summary>
        /// Sends an application for one merchandise, with its traits, to ServicePortalURL. It
        /// returns true only when the reply's status text is exactly "0". An empty userID or
        /// userPassword returns false without a request. Any exception is logged and gives false,
        /// because ret_code then stays "".
        /// </summary>
        public bool applymerchandise(merchandise_apply merchandise, string userID, string userPassword)
        {
            StringBuilder postdata_str = new StringBuilder("");
            string ret_str = "";
            string ret_code = "";

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(userPassword))
                {
                    return false;
                }

                // Values are XML-escaped. A null field appends nothing and yields an empty
                // element.
                postdata_str.Append("<applymerchandise><userid>");
                postdata_str.Append(System.Security.SecurityElement.Escape(userID));
                postdata_str.Append("</userid>");
                postdata_str.Append("<merchandisename>");
                postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.merchandisename));
                postdata_str.Append("</merchandisename>");
                postdata_str.Append("<merchandisedisplayname>");
                postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.merchandisedisplayname));
                postdata_str.Append("</merchandisedisplayname>");
                postdata_str.Append("<remark>");
                postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.remark));
                postdata_str.Append("</remark>");
                // If merchandise was created without the bool constructor, traits is null. Reading
                // Count then throws, and the outer catch turns that into false.
                if (merchandise.traits.Count > 0)
                {
                    {
                        for (int i = 0; i <= merchandise.traits.Count - 1; i++)
                        {
                            // Each trait is written as name, type, displayname, quantity, unit and
                            // begintime, in that order. traitid is not written.
                            postdata_str.Append("<merchandisetrait><name>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].name));
                            postdata_str.Append("</name><type>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].type));
                            postdata_str.Append("</type><displayname>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].displayname));
                            postdata_str.Append("</displayname><quantity>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].quantity));
                            postdata_str.Append("</quantity><unit>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].unit));
                            postdata_str.Append("</unit><begintime>");
                            postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].begintime));
                            postdata_str.Append("</begintime>");
                            // An empty or null endtime omits the element entirely. For example, a
                            // trait with endtime "" ends with </begintime></merchandisetrait>.
                            if (!string.IsNullOrEmpty(merchandise.traits[i].endtime))
                            {
                                postdata_str.Append("<endtime>");
                                postdata_str.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].endtime));
                                postdata_str.Append("</endtime>");
                            }

                            postdata_str.Append("</merchandisetrait>");

                        }
                    }
                }

                postdata_str.Append("</applymerchandise>");
                System.Net.WebClient wc = new System.Net.WebClient();
                wc.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand
                         + ";t=" + SAPIDATA.lastActionTime +
                         ";d=" + SAPIDATA.lastActionDelta
                         + ";l=" + SAPIDATA.lastActionLength +
                         ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                         + ";sid=" + SAPIDATA.sequenceID);
                wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                wc.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                wc.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                wc.Headers.Add("x-asc-device-name", GetMachineName());
                wc.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                wc.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

                string authorTimeStamp = SAPIDATA.makeAuthorizeString();
                wc.Headers.Add("Authorization", authorTimeStamp);

                SAPIDATA.AddProxyToWebClient(ref wc);

                wc.Encoding = System.Text.Encoding.UTF8;
                // This request goes to ServicePortalURL, while the listing request goes to
                // ServiceGatewayURL.
                ret_str = wc.UploadString(SAPIDATA.ServicePortalURL + "/member/applymerchandise/", "POST", postdata_str.ToString());
                if (ret_str == "")
                    return false;

                xmlDoc.LoadXml(ret_str);
                try
                {
                    XmlNodeList myXNodes = xmlDoc.SelectNodes("applymerchandise");


                    // A missing applymerchandise root or status element throws here and falls to
                    // the catch, which leaves ret_code "" so the method returns false.
                    ret_code = myXNodes.Item(0).SelectNodes("status").Item(0).InnerText;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("applymerchandise error 1:" + ex.Message);
                    ret_code = "";
                }

                if (ret_code == "")
                {
                    xmlDoc = null;
                    return false;
                }



                xmlDoc = null;

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("applymerchandise error:" + ex.Message);

            }

            // Any status other than "0" gives false, and the status code itself is not passed back
            // to the caller.
            if (ret_code == "0")
                return true;
            else
                return false;
        }

        /// <summary>
        /// One entry from the listing reply. The bool constructor sets every string to "" and
        /// creates traits; with a default struct value, these fields would be null instead. Any
        /// bool argument gives the same result.
        /// </summary>
        public struct merchandise
        {
            public string name;

            public string displayname;

            public string type;

            public string value;

            public string unit;

            public string duration;

            public string begintime;

            public string endtime;

            public List<merchandisetrait> traits;


            public merchandise(bool initit)
            {

                this.name = "";
                this.displayname = "";
                this.type = "";
                this.value = "";
                this.unit = "";
                this.duration = "";
                this.begintime = "";
                this.endtime = "";

                traits = new List<merchandisetrait>();

            }
        }

        /// <summary>
        /// Input for applymerchandise. Only merchandisename, merchandisedisplayname, remark and
        /// traits are put into the request body. Use the bool constructor so that traits is not
        /// null.
        /// </summary>
        public struct merchandise_apply
        {

            public string txid;

            public string account;

            public string merchandiseid;

            public string merchandisename;

            public string type;

            public string value;

            public string unit;

            public string duration;

            public string merchandisedisplayname;

            public string begintime;

            public string endtime;

            public string lastModified;

            public string txtime;

            public string merchandisestatus;

            public List<merchandisetrait> traits;

            public string remark;


            public merchandise_apply(bool initit)
            {

                txid = "";
                account = "";
                merchandiseid = "";
                merchandisename = "";
                type = "";
                value = "";
                unit = "";
                duration = "";
                merchandisedisplayname = "";
                begintime = "";
                endtime = "";
                lastModified = "";
                txtime = "";
                merchandisestatus = "";
                traits = new List<merchandisetrait>();
                remark = "";

            }
        }

        /// <summary>
        /// status "0" means the listing succeeded. "" means no request was made or the reply could
        /// not be read. merchandises holds the plans.
        /// </summary>
        public struct listmerchandise_Return
        {
            public string status;
            public List<merchandise> merchandises;
            /// <summary>
            /// Holds the exception message when the reply could not be read or the request failed,
            /// and "" otherwise.
            /// </summary>
            public string Err_Msg;


            public listmerchandise_Return(bool initit)
            {
                status = "";
                Err_Msg = "";

                merchandises = new List<merchandise>();
 
            }
        }


        /// <summary>
        /// Has no constructor, so new merchandisetrait() leaves every field null. In an apply
        /// request, a null field is written as an empty element.
        /// </summary>
        public struct merchandisetrait
        {
            public string traitid;

            public string name;

            public string type;

            public string quantity;

            public string unit;

            public string begintime;

            public string endtime;

            public string displayname;

        }

    }
}
