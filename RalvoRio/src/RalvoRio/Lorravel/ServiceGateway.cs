/*
 * Sends two XML-over-HTTP POST requests to the service gateway. One lists a user's merchandise for
 * a user ID and token; the other submits a merchandise application. Both build the request body by
 * string concatenation and attach the same headers: a composite Cookie, device and OS descriptors,
 * and a freshly signed Authorization value from SAPI_Data. Both let SAPI_Data set the proxy, then
 * parse the XML reply with SelectNodes. The SAPI_Data object given to the constructor is shared
 * state: its URLs, version, sequence ID, last-action fields and key are read anew on every
 * request. Exceptions are caught and turned into a result value instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.Web;
using Microsoft.Win32;
using System.Management;


namespace RalvoRio.Lorravel
{
    public class ServiceGateway
    {
        /// <summary>
        /// Refers to the caller's SAPI_Data object, not a copy, because SAPI_Data is a class. Field
        /// changes the caller makes on that object later show up in the headers of later requests.
        /// </summary>
        SAPI_Data SAPIDATA;

        /// <summary>
        /// ref changes nothing for the stored value, since only the reference is copied.
        /// Reassigning the caller's variable afterwards does not change the object this gateway
        /// uses.
        /// </summary>
        public ServiceGateway(string UID , ref SAPI_Data inSAPIDATA) {
            SAPIDATA = inSAPIDATA;    
        }

        /// <summary>
        /// Builds the device-name header: the machine name is cut to its first 20 UTF-16
        /// characters, UTF-8 encoded, then Base64 encoded. For example, "PC1" gives "UEMx". On any
        /// exception it returns the empty string.
        /// </summary>
        private string GetMachineName()
        {
            string Base64DeviceName = "";
            string MachineName = System.Environment.MachineName;
            try
            {
                // A 25-character name keeps characters 0 to 19; names of 20 characters or fewer
                // pass unchanged.
                if (MachineName.Length > 20)
                {
                    MachineName = MachineName.Substring(0, 20);
                }
                Base64DeviceName = Convert.ToBase64String(Encoding.UTF8.GetBytes(MachineName));
            }
            catch (Exception ex1)
            {
                
            }
            return Base64DeviceName;
        }

        /// <summary>
        /// A process-wide cache shared by all instances. It only counts as filled once non-empty,
        /// so a failed lookup is retried on the next call.
        /// </summary>
        private static string nowSystemWinVersionName = "";
        public static string GetWindowsVersionName()
        {
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    // Reads ProductName from the local machine's Windows NT CurrentVersion key.
                    // The fallback is the major version as a boxed int, so when ProductName is
                    // absent the string cast throws and the catch leaves the cache empty. A
                    // missing key makes OpenSubKey return null, which also ends in the catch.
                    nowSystemWinVersionName = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false).GetValue("ProductName", Environment.OSVersion.Version.Major);

                }
                catch
                {
                }
            }
            return nowSystemWinVersionName;
        }


        /// <summary>
        /// Holds one listed item parsed from a listmerchandise reply, with every value kept as the
        /// reply's text. traits is null until init runs, and because this is a struct, copies share
        /// the same traits list once it exists.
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
            /// <summary>
            /// listmerchandise calls this before filling each item, so Add on traits never meets
            /// null.
            /// </summary>
            public void init()
            {
                traits = new List<merchandisetrait>();
            }
        }

        /// <summary>
        /// One trait of an item, used both when parsing listmerchandise replies and when building
        /// an applymerchandise body. traitid is read on parse but not written on apply.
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
        /// <summary>
        /// init must run before applymerchandise reads traits; otherwise Count throws and the
        /// call returns false.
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
            /// <summary>
            /// Sent trait by trait in applymerchandise. Of the other fields, only merchandisename,
            /// merchandisedisplayname and remark go into the request body.
            /// </summary>
            public List<merchandisetrait> traits;
            public string remark;
            public void init()
            {
                traits = new List<merchandisetrait>();
            }
 
        }

        /// <summary>
        /// status is "0" after a successful reply, stays null after another status and is set to
        /// empty when parsing fails.
        /// </summary>
        public struct listmerchandise_Return
        {
            public string status;
            public List<merchandise> merchandises;
            public string Err_Msg;
            
            /// <summary>
            /// Called by listmerchandise right after construction, so adding items never meets a
            /// null list.
            /// </summary>
            public void init() {
                merchandises = new List<merchandise>();
            }

        }

        /// <summary>
        /// Requests the user's merchandise list. Empty credentials or an empty reply return status
        /// null and no items, with no Err_Msg. A network, HTTP or malformed-XML error is logged to
        /// the console and fills Err_Msg while status stays null.
        /// </summary>
        public listmerchandise_Return listmerchandise(string userID, string token) {
            listmerchandise_Return result;

            result = new listmerchandise_Return();
            result.init();

            StringBuilder SendData = new StringBuilder("");
            string retData = "";
            try
            {

                XmlDocument HttpXmlDoc = new XmlDocument();
                // Returns before any request is built, so no network call is made unless both
                // values are present.
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(token))
                {
                    return result;
                }
                //Start to make HTTP Request XML Body
                SendData.Append("<listmerchandise><userid>");
                SendData.Append(userID);
                SendData.Append("</userid><token>");
                SendData.Append(token);
                SendData.Append("</token></listmerchandise>");

                //start to make XML Http request
                XmlNodeList nodeLstCommand, nodeLst1, nodeLstTmp;
                WebClient HWR = new WebClient();
                // Packs the last-action values, version, the OS major and minor version joined by
                // a space (version 10.0 becomes "10 0") and the sequence ID into one Cookie value.
                // Each part is read from SAPIDATA at call time.
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + ";t=" + SAPIDATA.lastActionTime + ";d=" + SAPIDATA.lastActionDelta + ";l=" + SAPIDATA.lastActionLength +
                    ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                // Built anew for each request because it embeds the current time in milliseconds.
                string Authorizestring = SAPIDATA.makeAuthorizeString();
                HWR.Headers.Add("Authorization", Authorizestring);
                // Sets or clears the client's proxy from the registry; it has to run before
                // UploadString to affect this request.
                SAPIDATA.AddProxyToWebClient(ref HWR);
                // UTF-8 is used both to encode the body and to decode the reply string.
                HWR.Encoding = System.Text.Encoding.UTF8;
                // The path is appended verbatim to ServiceGatewayURL, so a base ending in a slash
                // gives a doubled slash. A non-success HTTP status makes UploadString throw, and
                // the outer catch reports it through Err_Msg.
                retData = HWR.UploadString(SAPIDATA.ServiceGatewayURL + "/member/listmerchandise/", "POST", SendData.ToString());
                if (retData == "")
                {
                    return result;
                }
                HttpXmlDoc.LoadXml(retData);
                try
                {

                    // Selects the root element by name. If it or its status child is absent,
                    // Item(0) is null, and the resulting exception sets status to empty in the
                    // catch below.
                    nodeLstCommand = HttpXmlDoc.SelectNodes("listmerchandise");
                    // Only the exact text "0" counts as success; items are read only in this case.
                    if (nodeLstCommand.Item(0).SelectNodes("status").Item(0).InnerText == "0")
                    {
                        result.status = "0";
                        nodeLst1 = nodeLstCommand.Item(0).SelectNodes("merchandise");
                        if (nodeLst1.Count > 0)
                        {
                            for (int i = 0; i <= nodeLst1.Count - 1; i++)
                            {
                                RalvoRio.Lorravel.ServiceGateway.merchandise merchandise_tmp;
                                merchandise_tmp = new merchandise();
                                merchandise_tmp.init();
                                try
                                {
                                    // These six fields are required, in this order. The first
                                    // missing one throws, the catch below swallows it, and that
                                    // field and every later one (including value, unit and traits)
                                    // stay unset, while the item is still added. For example, an
                                    // item without begintime keeps only displayname, name, type
                                    // and duration.
                                    merchandise_tmp.displayname = nodeLst1.Item(i).SelectNodes("displayname").Item(0).InnerText;
                                    merchandise_tmp.name = nodeLst1.Item(i).SelectNodes("name").Item(0).InnerText;
                                    merchandise_tmp.type = nodeLst1.Item(i).SelectNodes("type").Item(0).InnerText;
                                    merchandise_tmp.duration = nodeLst1.Item(i).SelectNodes("duration").Item(0).InnerText;
                                    merchandise_tmp.begintime = nodeLst1.Item(i).SelectNodes("begintime").Item(0).InnerText;
                                    merchandise_tmp.endtime = nodeLst1.Item(i).SelectNodes("endtime").Item(0).InnerText;
                                    // value and unit are optional; when absent they stay null
                                    // without affecting the remaining parse.
                                    if (nodeLst1.Item(i).SelectNodes("value").Count > 0)
                                    {
                                        merchandise_tmp.value = nodeLst1.Item(i).SelectNodes("value").Item(0).InnerText;
                                    }
                                    if (nodeLst1.Item(i).SelectNodes("unit").Count > 0)
                                    {
                                        merchandise_tmp.unit = nodeLst1.Item(i).SelectNodes("unit").Item(0).InnerText;
                                    }

                                    try
                                    {
                                        // Each trait element is parsed into a fresh struct and
                                        // added even when its fields are incomplete.
                                        nodeLstTmp = nodeLst1.Item(i).SelectNodes("merchandisetrait");
                                        if (nodeLstTmp.Count>0) {
                                            for (int j = 0; j <= nodeLstTmp.Count - 1; j++)
                                            {
                                                RalvoRio.Lorravel.ServiceGateway.merchandisetrait merchandisetrait_tmp;
                                                merchandisetrait_tmp = new merchandisetrait();
                                                try
                                                {
                                                    // Same rule per trait: fields after the first
                                                    // missing one stay null, and the trait is still
                                                    // added. traitid is optional.
                                                    if (nodeLstTmp.Item(j).SelectNodes("traitid").Count > 0)
                                                        merchandisetrait_tmp.traitid = nodeLstTmp.Item(j).SelectNodes("traitid").Item(0).InnerText;
                                                    merchandisetrait_tmp.name = nodeLstTmp.Item(j).SelectNodes("name").Item(0).InnerText;
                                                    merchandisetrait_tmp.type = nodeLstTmp.Item(j).SelectNodes("type").Item(0).InnerText;
                                                    merchandisetrait_tmp.quantity = nodeLstTmp.Item(j).SelectNodes("quantity").Item(0).InnerText;
                                                    merchandisetrait_tmp.unit = nodeLstTmp.Item(j).SelectNodes("unit").Item(0).InnerText;
                                                    merchandisetrait_tmp.begintime = nodeLstTmp.Item(j).SelectNodes("begintime").Item(0).InnerText;
                                                    merchandisetrait_tmp.endtime = nodeLstTmp.Item(j).SelectNodes("endtime").Item(0).InnerText;
                                                    merchandisetrait_tmp.displayname = nodeLstTmp.Item(j).SelectNodes("displayname").Item(0).InnerText;
                                                }
                                                catch
                                                {

                                                }
                                                merchandise_tmp.traits.Add(merchandisetrait_tmp);
                                            }

                                        }
                                    }
                                    catch {

                                    }
                                }
                                catch
                                {

                                }
                                // Lies outside the try, so every merchandise element yields one
                                // entry, complete or not.
                                result.merchandises.Add(merchandise_tmp);
                            }
                        }
                    }
                    else
                    {
                        // A status other than "0" returns with status still null and no items
                        // read.
                        HttpXmlDoc = null;
                        return result;
                    }
                }
                catch (Exception ex2)
                {
                    // An empty status, as opposed to null, marks a reply that arrived but lacked
                    // the expected root or status element.
                    result.status = "";
                    result.Err_Msg = ex2.Message;
                }
                HttpXmlDoc = null;
            }
            catch (Exception ex)
            {
                // Network errors, HTTP errors and malformed XML end here before any item is read,
                // so the list stays empty and status stays null.
                Console.WriteLine("listmerchandise error:" + ex.Message);
                result.Err_Msg = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Posts one merchandise application and returns true only when the reply's status element
        /// reads "0". userID and the listed fields pass through SecurityElement.Escape, which turns
        /// &lt;, &gt;, &amp;, quote and apostrophe into entities; a null field escapes to null and
        /// leaves an empty element.
        /// </summary>
        public bool applymerchandise(merchandise_apply merchandise, string userID, string userPassword)
        {
            StringBuilder SendData = new StringBuilder("");
            string retData = "";
            string resultID = "";
            try
            {

                XmlDocument HttpXmlDoc = new XmlDocument();
                // Both must be non-empty, or the method returns false without sending anything.
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(userPassword))
                {
                    return false;
                }
                //Start to make HTTP Request XML Body
                SendData.Append("<applymerchandise><userid>");
                SendData.Append(System.Security.SecurityElement.Escape(userID));
                SendData.Append("</userid><merchandisename>");
                SendData.Append(System.Security.SecurityElement.Escape(merchandise.merchandisename));
                SendData.Append("</merchandisename><merchandisedisplayname>");
                SendData.Append(System.Security.SecurityElement.Escape(merchandise.merchandisedisplayname));
                SendData.Append("</merchandisedisplayname><remark>");
                SendData.Append(System.Security.SecurityElement.Escape(merchandise.remark));
                SendData.Append("</remark>");
                if (merchandise.traits.Count > 0)
                {
                    // Each trait becomes one merchandisetrait element with seven children in fixed
                    // order, without traitid. Two traits produce two sibling elements before the
                    // closing tag.
                    for (int i = 0; i <= merchandise.traits.Count - 1; i++)
                    {
                        SendData.Append("<merchandisetrait><name>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].name));
                        SendData.Append("</name><type>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].type));
                        SendData.Append("</type><displayname>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].displayname));
                        SendData.Append("</displayname><quantity>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].quantity));
                        SendData.Append("</quantity><unit>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].unit));
                        SendData.Append("</unit><begintime>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].begintime));
                        SendData.Append("</begintime><endtime>");
                        SendData.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].endtime));
                        SendData.Append("</endtime></merchandisetrait>");
                    }
                }
                SendData.Append("</applymerchandise>");                


                //start to make XML Http request

                WebClient HWR = new WebClient();
                // Same Cookie value and header set as listmerchandise, built the same way from
                // SAPIDATA at call time.
                HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + ";t=" + SAPIDATA.lastActionTime + ";d=" + SAPIDATA.lastActionDelta + ";l=" + SAPIDATA.lastActionLength +
                    ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                HWR.Headers.Add("x-asc-device-name", GetMachineName());
                HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                string Authorizestring = SAPIDATA.makeAuthorizeString();
                HWR.Headers.Add("Authorization", Authorizestring);
                SAPIDATA.AddProxyToWebClient(ref HWR);
                HWR.Encoding = System.Text.Encoding.UTF8;
                // Uses a different path prefix from listmerchandise, still appended to
                // ServiceGatewayURL.
                retData = HWR.UploadString(SAPIDATA.ServiceGatewayURL + "/serviceportal/applymerchandise/", "POST", SendData.ToString());
                if (retData == "")
                {
                    return false;
                }
                HttpXmlDoc.LoadXml(retData);
                try
                {

                    // Reads the text of applymerchandise/status. A missing root or status element
                    // throws here and is mapped to empty, which returns false.
                    resultID  = HttpXmlDoc.SelectNodes("applymerchandise").Item(0).SelectNodes("status").Item(0).InnerText;
                }
                catch
                {
                    resultID = "";
                }
                if (resultID == "")
                {
                    return false;
                }
                HttpXmlDoc = null;
            }
            catch (Exception ex)
            {
                // Any exception, including HTTP errors and malformed XML, leaves resultID empty,
                // so the method returns false.
                Console.WriteLine("applymerchandise error:" + ex.Message);
            }
            // Any non-empty status other than "0" also gives false.
            if (resultID == "0")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
