/*
 * Wraps the manager's calls to the service gateway and to the OpenID token endpoint, and each call
 * returns a struct whose fields are set to defaults before the request. Because every network
 * error is caught and logged, callers see a failure only as those defaults: an empty status, an
 * empty access token or a status of -1. The relay lookup is filtered down to the requested relay
 * types. The access token that comes back from the code exchange matches the bearer value the oidc
 * call sends. The sign-in results can then be rendered by BuildRequestTokenXml as an XML reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Remote_Drive_Manager.API;

namespace Remote_Drive_Manager.Lorravel
{
    /// <summary>
    /// The manager's service-gateway calls: getinfo (protocol.md §1) and the OpenID sign-in. The SG REST paths
    /// (rest/system/relay, rest/token/oidc) and their JSON are not in the repository; the forms below are assumed.
    /// </summary>
    public class ServiceGateway
    {
        /// <summary>
        /// Shared by every call here for the gateway address, the authorization header and the
        /// sequence id.
        /// </summary>
        SAPI_Data SAPIDATA;

        /// <summary>
        /// The UID argument is not used.
        /// </summary>
        public ServiceGateway(string UID, ref SAPI_Data inSAPIDATA)
        {
            SAPIDATA = inSAPIDATA;
        }

        public enum SG_relay_Type { chameleondb, inforelay, keycloak, managerstudio, navigate, webrelay }

        public struct getAccountInfo_Return { public string status; }

        public struct SystemRelay_Info
        {
            public SG_relay_Type RelayType;
            public string RelayUrl;
        }

        public struct API_SG_Rest_SystemRelay_Return
        {
            public string status_API;
            public List<SystemRelay_Info> Relay_Info;
        }

        public struct API_Keycloak_OpenidConnect_Token_Return
        {
            public string status;
            public string access_token;
        }

        public struct Rest_token_oidc_Return
        {
            public int status;
            public string message, userId, token, refreshTicket;
        }

        /// <summary>getinfo for the token; status "" when the gateway cannot be reached.</summary>
        public getAccountInfo_Return getAccountInfo(string userID, string token)
        {
            getAccountInfo_Return ret = default(getAccountInfo_Return);
            ret.status = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                // Token and user id are joined into the request text as given, and the time
                // element is a fixed value.
                doc.LoadXml(ApiProxy.Post(SAPIDATA, SAPIDATA.ServiceGatewayURL + "/member/getinfo/",
                    "<getinfo><token>" + token + "</token><userid>" + userID + "</userid><time>2008/1/1</time></getinfo>"));
                XmlNode status = doc.SelectSingleNode("getinfo/status");
                // A reply without a getinfo/status node gives the same empty status as an
                // unreachable gateway.
                ret.status = status == null ? "" : status.InnerText;
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("getinfo error: " + ex.Message);
            }
            return ret;
        }

        private static Dictionary<string, object> Json(string text)
        {
            // With JavaScriptSerializer, JSON objects become nested dictionaries and JSON arrays
            // become ArrayList, which is the type the relay loop casts to.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        private static string Str(Dictionary<string, object> d, string name)
        {
            object v;
            // A missing key or a null value gives "", and numbers are turned into text, so a JSON
            // status of 0 reads as "0".
            return d.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>GET {sg}/rest/system/relay: {"status":0,"relays":[{"type":"keycloak","url":"host"},…]}, the asked types only.</summary>
        public API_SG_Rest_SystemRelay_Return API_SG_Rest_system_relay(string sg, List<SG_relay_Type> types)
        {
            API_SG_Rest_SystemRelay_Return ret = new API_SG_Rest_SystemRelay_Return { status_API = "", Relay_Info = new List<SystemRelay_Info>() };
            try
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                wc.Headers.Add("Authorization", SAPIDATA.makeAuthorizeString());
                wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                Dictionary<string, object> reply = Json(wc.DownloadString(sg + "/rest/system/relay"));
                // Status is stored before the relays are read, so a reply without "relays" keeps
                // its status, throws on the lookup and returns an empty relay list.
                ret.status_API = Str(reply, "status");
                foreach (object o in (System.Collections.ArrayList)reply["relays"])
                {
                    Dictionary<string, object> relay = (Dictionary<string, object>)o;
                    SG_relay_Type type;
                    // Matching ignores case, so "Keycloak" parses to keycloak; types that were not
                    // requested or are unknown are dropped without a log entry.
                    if (Enum.TryParse(Str(relay, "type"), true, out type) && types.Contains(type))
                        ret.Relay_Info.Add(new SystemRelay_Info { RelayType = type, RelayUrl = Str(relay, "url") });
                }
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("system relay error: " + ex.Message);
            }
            return ret;
        }

        /// <summary>PKCE S256: Base64url(SHA-256(ASCII(verifier))) without padding.</summary>
        public string Code_VerifierTochallenge(string code_verifier)
        {
            // SHA-256 yields 32 bytes, which Base64 encodes as 44 characters ending in one '=', so
            // the challenge is 43 URL-safe characters.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(code_verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The OpenID authorization-code exchange at the keycloak host (client desktop, redirect as in the authorization URL).</summary>
        public API_Keycloak_OpenidConnect_Token_Return API_Keycloak_OpenidConnect_Token(string host, string code_verifier, string code)
        {
            API_Keycloak_OpenidConnect_Token_Return ret = new API_Keycloak_OpenidConnect_Token_Return { status = "", access_token = "" };
            try
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                // The form is sent as application/x-www-form-urlencoded by UploadValues, and the
                // code_verifier must be the one whose challenge went into the authorization
                // request.
                NameValueCollection form = new NameValueCollection { { "grant_type", "authorization_code" }, { "client_id", "desktop" }, { "code", code },
                    { "code_verifier", code_verifier }, { "redirect_uri", "asuscloudeducase://oauthlogin" } };
                Dictionary<string, object> reply = Json(Encoding.UTF8.GetString(wc.UploadValues("https://" + host + "/realms/omnistor/protocol/openid-connect/token", form)));
                ret.access_token = Str(reply, "access_token");
                // This gives three outcomes: "0" when a token came back, "1" when the reply had
                // none, and "" when the request threw.
                ret.status = ret.access_token == "" ? "1" : "0";
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("openid token error: " + ex.Message);
            }
            return ret;
        }

        /// <summary>POST {sg}/rest/token/oidc with the access token: {"status":0,"message","userId","token","refreshTicket"}; status -1 when unreachable.</summary>
        public Rest_token_oidc_Return API_SG_Rest_token_oidc(string sg, string accessToken)
        {
            Rest_token_oidc_Return ret = new Rest_token_oidc_Return { status = -1, message = "", userId = "", token = "", refreshTicket = "" };
            try
            {
                WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
                wc.Headers.Add("Authorization", "Bearer " + accessToken);
                wc.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                Dictionary<string, object> reply = Json(wc.UploadString(sg + "/rest/token/oidc", "POST", ""));
                // Status is read first with an indexer, so a reply without "status" throws here
                // and leaves status -1 with all other fields empty.
                ret.status = Convert.ToInt32(reply["status"]);
                ret.message = Str(reply, "message");
                ret.userId = Str(reply, "userId");
                ret.token = Str(reply, "token");
                ret.refreshTicket = Str(reply, "refreshTicket");
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("token oidc error: " + ex.Message);
            }
            return ret;
        }

        /// <summary>A requesttoken reply (root aaa, relays as host names) for Login(string) and the cfg SGR line.</summary>
        public string BuildRequestTokenXml(string status, string message, string userId, string token, int expires, string refreshTicket,
            List<string> inforelay, List<string> webrelay, List<string> managerstudio, List<string> chameleondb, string navigate)
        {
            XmlDocument doc = new XmlDocument();
            // The root element is aaa and no XML declaration is added, so OuterXml starts at that
            // element.
            XmlElement root = doc.CreateElement("aaa");
            doc.AppendChild(root);
            // Null values are written as empty elements, so every single-valued field is present
            // even when it has no value.
            Action<string, string> add = (name, value) => { XmlElement el = doc.CreateElement(name); el.InnerText = value ?? ""; root.AppendChild(el); };
            add("status", status);
            add("message", message);
            add("userid", userId);
            add("token", token);
            add("expires", expires.ToString());
            add("refreshticket", refreshTicket);
            // Each list entry becomes its own repeated element in this fixed order; an empty list
            // adds none, and a null list throws because it is not checked.
            inforelay.ForEach(v => add("inforelay", v));
            webrelay.ForEach(v => add("webrelay", v));
            managerstudio.ForEach(v => add("managerstudio", v));
            chameleondb.ForEach(v => add("chameleondb", v));
            add("navigate", navigate);
            return doc.OuterXml;
        }
    }
}
