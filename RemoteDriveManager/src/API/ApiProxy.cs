/*
 * Builds the manager's portal and gateway requests and reads their replies. Xml assembles each
 * body from name/value pairs, Post sends it with the common headers and a signature, and Node
 * reads single fields. requestservicegatewaystr must run first, because it sets cp.servicegw,
 * which the token, refresh-ticket and release requests post to. Network and parse failures become
 * status "-992", except in the requesttoken path, which returns a ready-made -992 XML reply
 * instead.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using Remote_Drive_Manager.Data;
using Remote_Drive_Manager.Lorravel;

namespace Remote_Drive_Manager.API
{
    /// <summary>The manager's portal and gateway requests, in the drive program's form (protocol.md §1).</summary>
    public static class ApiProxy
    {
        public struct requestservicegatewaystr_return
        {
            /// <summary>
            /// Left null by default until the call sets it.
            /// </summary>
            public string status;
            public string returnXML;
        }

        public struct GetReflahTicket_return
        {
            public string status;
            /// <summary>
            /// "" when the reply has no refreshticket element, and null when the request failed.
            /// </summary>
            public string ReflahTicket;
        }

        public class requestTokenxml_reflashTick_return
        {
            public string responseXML;
        }

        /// <summary>POSTs an XML body with the common headers and Authorization; the reply text.</summary>
        internal static string Post(SAPI_Data sd, string url, string body)
        {
            // The Cookie has the same layout as InfoRelay.AddHeaders and reports the previous
            // request from sd's fields.
            WebClient wc = new WebClient();
            wc.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + sd.lastActionCommand + ";t=" + sd.lastActionTime + ";d=" + sd.lastActionDelta + ";l=" + sd.lastActionLength
                + ";c=0;v=" + sd.versionString + ";BRIVETIX_MANU=" + sd.SystemManufacturer + ";BRIVETIX_PROD=" + sd.SystemModel + ";OS_VER="
                + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + sd.sequenceID);
            wc.Headers.Add("x-asc-sid", sd.sequenceID);
            wc.Headers.Add("x-asc-os-version", ServicePortal.GetWindowsVersionName());
            wc.Headers.Add("x-asc-sid-version", sd.versionString);
            string name = Environment.MachineName;
            wc.Headers.Add("x-asc-device-name", Convert.ToBase64String(Encoding.UTF8.GetBytes(name.Length > 20 ? name.Substring(0, 20) : name)));
            wc.Headers.Add("x-asc-device-maker", sd.SystemManufacturer);
            wc.Headers.Add("x-asc-device-model", sd.SystemModel);
            // Every request here is signed, unlike InfoRelay, where signing is chosen per call.
            wc.Headers.Add("Authorization", sd.makeAuthorizeString());
            sd.AddProxyToWebClient(ref wc);
            wc.Encoding = Encoding.UTF8;
            // WebClient throws WebException on an HTTP error status, so every caller wraps Post in
            // try/catch.
            string reply = wc.UploadString(url, "POST", body);
            // Set only after a reply arrives. A failed request leaves the previous command in
            // place.
            sd.lastActionCommand = url;
            return reply;
        }

        /// <summary>
        /// Reads arguments as name/value pairs. A pair with a null value is skipped, and a trailing
        /// unpaired name is ignored. For example, Xml("aaa","userid","u","otp",null) gives
        /// &lt;aaa&gt;&lt;userid&gt;u&lt;/userid&gt;&lt;/aaa&gt;.
        /// </summary>
        private static string Xml(string root, params string[] nameValues)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement main = doc.CreateElement(root);
            doc.AppendChild(main);
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                if (nameValues[i + 1] == null)
                    continue;
                XmlElement el = doc.CreateElement(nameValues[i]);
                // InnerText lets XmlDocument escape special characters in the values.
                el.InnerText = nameValues[i + 1];
                main.AppendChild(el);
            }
            return doc.OuterXml;
        }

        private static string Node(XmlDocument doc, string root, string name)
        {
            XmlNode node = doc.SelectSingleNode(root + "/" + name);
            // Returns "" for a missing element, so callers test with == "".
            return node == null ? "" : node.InnerText;
        }

        /// <summary>Asks the portal for the user's gateway and sets cp.servicegw. status "-992" when the portal cannot be reached.</summary>
        public static requestservicegatewaystr_return requestservicegatewaystr(ClientProfile cp, SAPI_Data sd)
        {
            requestservicegatewaystr_return ret = default(requestservicegatewaystr_return);
            try
            {
                // The password is sent lower-cased as hashpwd, and the time in the current
                // culture's default format.
                ret.returnXML = Post(sd, cp.serviceportal + "/member/requestservicegateway/", Xml("requestservicegateway", "userid", cp.asusid,
                    "hashpwd", cp.password.ToLowerInvariant(), "language", System.Globalization.CultureInfo.CurrentUICulture.Name, "service", "1",
                    "time", DateTime.Now.ToString(), "ignoredomain", "1"));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ret.returnXML);
                // Private profiles prefer wesservicegateway and fall back to servicegateway; other
                // profiles use the reverse order.
                string first = cp.isPrivate ? "wesservicegateway" : "servicegateway", second = cp.isPrivate ? "servicegateway" : "wesservicegateway";
                string sg = Node(doc, "requestservicegateway", first);
                if (sg == "")
                    sg = Node(doc, "requestservicegateway", second);
                if (sg != "" && !sg.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    sg = "https://" + sg;
                // Set to "" when neither element exists.
                cp.servicegw = sg;
                ret.status = Node(doc, "requestservicegateway", "status");
                // A reply without a status element counts as success, "0".
                if (ret.status == "")
                    ret.status = "0";
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("requestservicegateway error: " + ex.Message);
                // Failures get a ready-made XML reply as well, so callers can parse returnXML the
                // same way as a real reply.
                ret.status = "-992";
                ret.returnXML = "<requestservicegateway><status>-992</status></requestservicegateway>";
            }
            return ret;
        }

        /// <summary>requesttoken to cp.servicegw with the 3DES password (root aaa); status -992 when the gateway cannot be reached.</summary>
        public static string requestTokenxml(ClientProfile cp, SAPI_Data sd)
        {
            // Empty values become null so that Xml leaves out the validateid and otp elements.
            string validateid = string.IsNullOrEmpty(cp.validateid) ? null : cp.validateid;
            string otp = string.IsNullOrEmpty(cp.OTP) ? null : cp.OTP;
            return RequestToken(cp, sd, Xml("aaa", "userid", cp.asusid, "symmetrypwd", cp.symmPassword, "validateid", validateid, "otp", otp, "time", DateTime.Now.ToString()));
        }

        /// <summary>requesttoken with the refresh ticket in place of the password.</summary>
        public static requestTokenxml_reflashTick_return requestTokenxml_reflashTick(ClientProfile cp, string ticket, SAPI_Data sd)
        {
            return new requestTokenxml_reflashTick_return { responseXML = RequestToken(cp, sd, Xml("aaa", "userid", cp.asusid, "refreshticket", ticket, "time", DateTime.Now.ToString())) };
        }

        private static string RequestToken(ClientProfile cp, SAPI_Data sd, string body)
        {
            try
            {
                return Post(sd, cp.servicegw + "/member/requesttoken/", body);
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("requesttoken error: " + ex.Message);
                // Callers get a ready-made aaa reply carrying status -992, rather than a thrown
                // exception.
                return "<aaa><status>-992</status></aaa>";
            }
        }

        /// <summary>getrefreshticket for the signed-in token.</summary>
        public static GetReflahTicket_return GetReflahTicket(ClientProfile cp, SAPI_Data sd)
        {
            GetReflahTicket_return ret = default(GetReflahTicket_return);
            try
            {
                XmlDocument doc = new XmlDocument();
                // Uses the token already stored in cp, so a token must have been obtained first.
                doc.LoadXml(Post(sd, cp.servicegw + "/member/getrefreshticket/", Xml("getrefreshticket", "userid", cp.asusid, "token", cp.token)));
                ret.status = Node(doc, "getrefreshticket", "status");
                ret.ReflahTicket = Node(doc, "getrefreshticket", "refreshticket");
            }
            catch (Exception ex)
            {
                // ReflahTicket stays null on failure.
                ret.status = "-992";
                Program.log.WriteLog("getrefreshticket error: " + ex.Message);
            }
            return ret;
        }

        /// <summary>releasetoken; the reply's status, "-992" when the gateway cannot be reached.</summary>
        public static string releaseToken(ClientProfile cp, SAPI_Data sd)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Post(sd, cp.servicegw + "/member/releasetoken/", Xml("releasetoken", "userid", cp.asusid, "token", cp.token)));
                // Returns "" when the reply has no status element.
                return Node(doc, "releasetoken", "status");
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("releasetoken error: " + ex.Message);
                return "-992";
            }
        }
    }
}
