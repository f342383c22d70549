/*
 * Client for two XML-over-HTTP member calls: listing merchandise and applying for an item. Each
 * call builds its XML body by hand and POSTs it through a WebClient. The request carries a cookie
 * and x-asc-* headers built from the stored SAPI_Data, the machine name and the Windows product
 * name, plus an Authorization header and proxy settings that also come from SAPI_Data.
 * listmerchandise turns the reply into a listmerchandise_Return, and applymerchandise returns true
 * only when the reply's status is "0". Errors are caught and become empty results or false rather
 * than being thrown.
 */
using System;
using System.Text;
using System.Net;
using System.Management;
using System.Xml;
using Microsoft.VisualBasic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;


namespace RalvoRio.Lorravel
{
    public class ServicePortal
    {


        /// <summary>
        /// Every request reads its session values, URLs, authorization string and proxy setup from
        /// this field.
        /// </summary>
        private SAPI_Data SAPIDATA;

        public ServicePortal(string UID, ref SAPI_Data inSAPIDATA)
        {
            SAPIDATA = inSAPIDATA;
        }

        /// <summary>
        /// Cuts the machine name to 20 characters and Base64-encodes its UTF-8 bytes. For example,
        /// "PC" becomes "UEM=". Returns "" if encoding throws.
        /// </summary>
        private string GetMachineName()
        {
            string ret = "";
            string MachineName = Environment.MachineName;

            try
            {
                // An ASCII name is therefore at most 20 bytes, which is 28 Base64 characters in
                // the header.
                if (MachineName.Length > 20) MachineName = MachineName.Substring(0, 20);
                ret = Convert.ToBase64String(Encoding.UTF8.GetBytes(MachineName));
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// Static cache shared by all instances. An empty value means the product name has not been
        /// read yet.
        /// </summary>
        private static string nowSystemWinVersionName = "";

        public static string GetWindowsVersionName()
        {
            // The check is for empty rather than for a done flag, so a failed read leaves the
            // cache empty and the registry is tried again on the next call.
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    // The key is opened read-only. A missing key or a value that does not cast to
                    // string throws here; the catch swallows it and the cache stays empty.
                    nowSystemWinVersionName = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false).GetValue("ProductName", System.Environment.OSVersion.Version.Major);
                }
                catch { }
            }
            return nowSystemWinVersionName;
        }

        /// <summary>
        /// All fields are strings taken from element InnerText and stay null when not read. traitid
        /// is only filled by listmerchandise and is never sent by applymerchandise.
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
        /// A struct, so init must run before traits is used or the list is null. Copies share
        /// the same list object, so a trait added through one copy shows in all of them.
        /// </summary>
        public struct merchandise
        {
            public string name;
            public string displayname;
            public string type;
            /// <summary>
            /// value and unit stay null when a listmerchandise reply has no such elements.
            /// </summary>
            public string value;
            public string unit;
            public string duration;
            public string begintime;
            public string endtime;
            public List<merchandisetrait> traits;

            public void init()
            {
                traits = new List<merchandisetrait>();
            }
        }

        /// <summary>
        /// applymerchandise reads only merchandisename, merchandisedisplayname, remark and
        /// traits from this struct.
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

            public void init()
            {
                traits = new List<merchandisetrait>();
            }
        }

        /// <summary>
        /// status is "0" on success and "" when the reply cannot be parsed. It stays null for empty
        /// credentials, an empty reply, a non-"0" status or a transport error. Err_Msg holds the
        /// message of any exception caught.
        /// </summary>
        public struct listmerchandise_Return
        {
            public string status;
            public List<merchandise> merchandises;
            public string Err_Msg;
            public void init()
            {
                merchandises = new List<merchandise>();
            }
        }

        /// <summary>
        /// Posts the user ID and token and walks each merchandise element of the reply into a
        /// merchandise, including its merchandisetrait children.
        /// </summary>
        public listmerchandise_Return listmerchandise(string userID, string token)
        {
            listmerchandise_Return ret = new listmerchandise_Return();

            // init runs before any early return, so callers always get a non-null merchandises
            // list.
            ret.init();

            System.Text.StringBuilder sbPost = new System.Text.StringBuilder("");
            string devresS = "";

            try
            {
                XmlDocument xmldev = new XmlDocument();

                // No request is made; the result has a null status and no items.
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(token))
                {
                    return ret;
                }
                sbPost.Append("<listmerchandise><userid>");
                sbPost.Append(userID);
                sbPost.Append("</userid><token>");
                sbPost.Append(token);
                sbPost.Append("</token></listmerchandise>");

                XmlNodeList nodes;
                System.Net.WebClient clientd = new System.Net.WebClient();
                // Session values from SAPI_Data joined as name=value pairs separated by ';'.
                // OS_VER is the major and minor version separated by a space, for example "10 0".
                clientd.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;" +
                    "a=" + this.SAPIDATA.lastActionCommand + ";" +
                    "t=" + this.SAPIDATA.lastActionTime + ";" +
                    "d=" + this.SAPIDATA.lastActionDelta + ";" +
                    "l=" + this.SAPIDATA.lastActionLength + ";" +
                    "c=0;" +
                    "v=" + this.SAPIDATA.versionString + ";" +
                    "BRIVETIX_MANU=;BRIVETIX_PROD=;" +
                    "OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";" +
                    "sid=" + this.SAPIDATA.sequenceID);
                // The same sequence ID goes in the cookie and in this header.
                clientd.Headers.Add("x-asc-sid", this.SAPIDATA.sequenceID);
                clientd.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                clientd.Headers.Add("x-asc-sid-version", this.SAPIDATA.versionString);
                clientd.Headers.Add("x-asc-device-name", GetMachineName());
                clientd.Headers.Add("x-asc-device-maker", this.SAPIDATA.SystemManufacturer);
                clientd.Headers.Add("x-asc-device-model", this.SAPIDATA.SystemModel);

                // The Authorization string is built fresh from SAPI_Data for each request.
                string strauth = SAPIDATA.makeAuthorizeString();
                clientd.Headers.Add("Authorization", strauth);

                // Passed by ref so SAPI_Data can set the proxy on this client before the upload.
                SAPIDATA.AddProxyToWebClient(ref clientd);
                // UTF-8 is used both to encode the body and to decode the reply string.
                clientd.Encoding = System.Text.Encoding.UTF8;
                // This call uses ServiceGatewayURL, whereas applymerchandise uses
                // ServicePortalURL. An HTTP error status throws WebException, which reaches the
                // outer catch.
                devresS = clientd.UploadString(this.SAPIDATA.ServiceGatewayURL + "/member/listmerchandise/", "POST", sbPost.ToString());
                // An empty reply returns the result with status still null.
                if (devresS == "") { return ret; }
                xmldev.LoadXml(devresS);
                try
                {

                    // Selects the root element by name. If it or its status child is missing,
                    // Item(0) returns null, the access throws, and the inner catch sets status to
                    // "".
                    nodes = xmldev.SelectNodes("listmerchandise");
                    // Only the exact text "0" counts as success. Any other status returns with
                    // status null and no items.
                    if (nodes.Item(0).SelectNodes("status").Item(0).InnerText == "0")
                    {
                        ret.status = "0";

                        XmlNodeList merchandiseNodes = nodes.Item(0).SelectNodes("merchandise");

                        if (merchandiseNodes.Count > 0)
                        {
                            for (int i = 0; i <= merchandiseNodes.Count - 1; i++)
                            {
                                int ii;
                                // A fresh struct per node, and init gives each item its own trait
                                // list.
                                merchandise merchandiseItem = new merchandise();
                                merchandiseItem.init();
                                // A missing required child (displayname, name, type, duration,
                                // begintime or endtime) throws on the null Item(0). The catch
                                // swallows it and the item is still added with only the fields
                                // read before it. For example, a node without type keeps
                                // displayname and name, and the rest stay null.
                                try
                                {
                                    merchandiseItem.displayname = merchandiseNodes.Item(i).SelectNodes("displayname").Item(0).InnerText;
                                    merchandiseItem.name = merchandiseNodes.Item(i).SelectNodes("name").Item(0).InnerText;
                                    merchandiseItem.type = merchandiseNodes.Item(i).SelectNodes("type").Item(0).InnerText;
                                    merchandiseItem.duration = merchandiseNodes.Item(i).SelectNodes("duration").Item(0).InnerText;
                                    merchandiseItem.begintime = merchandiseNodes.Item(i).SelectNodes("begintime").Item(0).InnerText;
                                    merchandiseItem.endtime = merchandiseNodes.Item(i).SelectNodes("endtime").Item(0).InnerText;
                                    // value and unit are optional, so they are counted before
                                    // being read.
                                    if (merchandiseNodes.Item(i).SelectNodes("value").Count > 0)
                                    {
                                        merchandiseItem.value = merchandiseNodes.Item(i).SelectNodes("value").Item(0).InnerText;
                                    }
                                    if (merchandiseNodes.Item(i).SelectNodes("unit").Count > 0)
                                    {
                                        merchandiseItem.unit = merchandiseNodes.Item(i).SelectNodes("unit").Item(0).InnerText;
                                    }

                                    try
                                    {
                                        // A failure here drops the rest of this item's traits but
                                        // keeps the item.
                                        XmlNodeList merchandisetraitNodes = merchandiseNodes.Item(i).SelectNodes("merchandisetrait");

                                        if (merchandisetraitNodes.Count > 0)
                                        {
                                            for (ii = 0; ii <= merchandisetraitNodes.Count - 1; ii++)
                                            {
                                                merchandisetrait merchandisetraitItem = new merchandisetrait();

                                                // A trait missing a child keeps the fields read
                                                // before it and is still added. traitid is optional.
                                                try
                                                {
                                                    if (merchandisetraitNodes.Item(ii).SelectNodes("traitid").Count > 0)
                                                        merchandisetraitItem.traitid = merchandisetraitNodes.Item(ii).SelectNodes("traitid").Item(0).InnerText;
                                                    merchandisetraitItem.name = merchandisetraitNodes.Item(ii).SelectNodes("name").Item(0).InnerText;
                                                    merchandisetraitItem.type = merchandisetraitNodes.Item(ii).SelectNodes("type").Item(0).InnerText;
                                                    merchandisetraitItem.quantity = merchandisetraitNodes.Item(ii).SelectNodes("quantity").Item(0).InnerText;
                                                    merchandisetraitItem.unit = merchandisetraitNodes.Item(ii).SelectNodes("unit").Item(0).InnerText;
                                                    merchandisetraitItem.begintime = merchandisetraitNodes.Item(ii).SelectNodes("begintime").Item(0).InnerText;
                                                    merchandisetraitItem.endtime = merchandisetraitNodes.Item(ii).SelectNodes("endtime").Item(0).InnerText;
                                                    merchandisetraitItem.displayname = merchandisetraitNodes.Item(ii).SelectNodes("displayname").Item(0).InnerText;
                                                }
                                                catch { }
                                                merchandiseItem.traits.Add(merchandisetraitItem);
                                            }
                                        }
                                    }
                                    catch { }
                                }
                                catch { }
                                // The struct is copied into the list, but the copy still points to
                                // the same traits list.
                                ret.merchandises.Add(merchandiseItem);
                            }
                        }

                    }
                    else { xmldev = null; return ret; }

                }
                catch (Exception ex)
                {
                    // Reached when the reply lacks listmerchandise/status. Items added before the
                    // throw remain in merchandises.
                    ret.status = "";
                    ret.Err_Msg = ex.Message;
                }

                xmldev = null;
            }
            catch (Exception ex)
            {
                // Catches transport and LoadXml failures. status keeps whatever it held, which is
                // null when the failure comes from the transport or from LoadXml.
                System.Console.WriteLine("listmerchandise error:" + ex.Message);
                ret.Err_Msg = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// Posts an application built from merchandisename, merchandisedisplayname, remark and
        /// traits. Returns true only when the reply's listmerchandise-style status element under
        /// applymerchandise reads "0".
        /// </summary>
        public bool applymerchandise(merchandise_apply merchandise, string userID, string userPassword)
        {
            System.Text.StringBuilder sbPost = new System.Text.StringBuilder("");
            string devresS = "";
            string respString = "";

            try
            {
                XmlDocument xmldev = new XmlDocument();

                // Both values must be non-empty or no request is sent.
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(userPassword))
                {
                    return false;
                }


                sbPost.Append("<applymerchandise><userid>");
                // SecurityElement.Escape turns &, <, >, " and ' into entities, so "A&B" is sent as
                // "A&amp;B".
                sbPost.Append(System.Security.SecurityElement.Escape(userID));
                sbPost.Append("</userid><merchandisename>");
                sbPost.Append(System.Security.SecurityElement.Escape(merchandise.merchandisename));
                sbPost.Append("</merchandisename><merchandisedisplayname>");
                sbPost.Append(System.Security.SecurityElement.Escape(merchandise.merchandisedisplayname));
                sbPost.Append("</merchandisedisplayname><remark>");
                sbPost.Append(System.Security.SecurityElement.Escape(merchandise.remark));
                sbPost.Append("</remark>");

                // traits must have been set with init; a null list throws here, and the outer
                // catch turns that into false.
                if (merchandise.traits.Count > 0)
                {
                    // Each trait is written with its children in a fixed order: name, type,
                    // displayname, quantity, unit, begintime, endtime.
                    int i = default(int);
                    for (i = 0; i <= merchandise.traits.Count - 1; i++)
                    {
                        sbPost.Append("<merchandisetrait><name>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].name));
                        sbPost.Append("</name><type>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].type));
                        sbPost.Append("</type><displayname>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].displayname));
                        sbPost.Append("</displayname><quantity>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].quantity));
                        sbPost.Append("</quantity><unit>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].unit));
                        sbPost.Append("</unit><begintime>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].begintime));
                        sbPost.Append("</begintime><endtime>");
                        sbPost.Append(System.Security.SecurityElement.Escape(merchandise.traits[i].endtime));
                        sbPost.Append("</endtime></merchandisetrait>");
                    }
                }

                // The closing tag must come after the trait loop so the traits are nested inside
                // the root.
                sbPost.Append("</applymerchandise>");

                System.Net.WebClient clientd = new System.Net.WebClient();
                clientd.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;" +
                    "a=" + this.SAPIDATA.lastActionCommand + ";" +
                    "t=" + this.SAPIDATA.lastActionTime + ";" +
                    "d=" + this.SAPIDATA.lastActionDelta + ";" +
                    "l=" + this.SAPIDATA.lastActionLength + ";" +
                    "c=0;" +
                    "v=" + this.SAPIDATA.versionString + ";" +
                    "BRIVETIX_MANU=;BRIVETIX_PROD=;" +
                    "OS_VER=" + Convert.ToString(System.Environment.OSVersion.Version.Major) + " " + Convert.ToString(System.Environment.OSVersion.Version.Minor) + ";" +
                    "sid=" + this.SAPIDATA.sequenceID);
                clientd.Headers.Add("x-asc-sid", this.SAPIDATA.sequenceID);
                clientd.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                clientd.Headers.Add("x-asc-sid-version", this.SAPIDATA.versionString);
                clientd.Headers.Add("x-asc-device-name", GetMachineName());
                clientd.Headers.Add("x-asc-device-maker", this.SAPIDATA.SystemManufacturer);
                clientd.Headers.Add("x-asc-device-model", this.SAPIDATA.SystemModel);

                string strauth = SAPIDATA.makeAuthorizeString();
                clientd.Headers.Add("Authorization", strauth);

                SAPIDATA.AddProxyToWebClient(ref clientd);
                clientd.Encoding = System.Text.Encoding.UTF8;
                // This call posts to ServicePortalURL plus the applymerchandise path.
                devresS = clientd.UploadString(this.SAPIDATA.ServicePortalURL + "/member/applymerchandise/", "POST", sbPost.ToString());
                // An empty reply counts as failure.
                if (devresS == "") { return false; }
                xmldev.LoadXml(devresS);
                try
                {
                    // A missing applymerchandise or status element makes Item(0) null and throws;
                    // the catch turns that into "".
                    respString = xmldev.SelectNodes("applymerchandise").Item(0).SelectNodes("status").Item(0).InnerText;
                }
                catch
                {
                    respString = "";
                }
                // An empty status returns false without reaching the final check.
                if (respString == "")
                {
                    xmldev = null;
                    return false;
                }

                xmldev = null;
            }
            catch (Exception ex)
            {
                // Transport, parse or null-trait errors are logged here. respString is still "" at
                // that point, so the method returns false.
                System.Console.WriteLine("applymerchandise error:" + ex.Message);
            }
            // Only the exact status "0" is success; any other non-empty status gives false.
            if (respString == "0")
            {
                return true;
            }
            return false;

        }
    }
}
