/*
 * Signs the client in to a service gateway and builds the XML browse reply that stands for a list
 * of top-level folders. requestToken picks a token source in order of priority: preset reply text,
 * a stored ticket-mode token, an earn-token exchange for another user, a fresh request-token post,
 * or the token already held in tokenReturn. It then parses any reply into relay URLs and package
 * limits, initialises the info relay client and adds the root entry under "\\". GetRealFolderId
 * maps short aliases to real folder ids, and GetTopXmlFromFolderIdList uses it, with a short
 * per-list cache, to build the folder listing. These methods share Form1 fields such as
 * tokenReturn, RuningUserID, teamFolderID and inInfoRelayC, so tokenReturn must hold a token
 * before the relay lookups run.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Microsoft.VisualBasic;

namespace RalvoRio
{
    using Obsaza.Utility;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns a requestToken_return whose status is "2" or "22" when the gateway reply carries
        /// that status, "0" once a token source has been read, and "-999" otherwise; the token is
        /// in rt_return.token and can still be empty with status "0". A non-empty EarnTokenUserID,
        /// together with commandUserEarnToken and commandServiceGatewayURL, asks for that user's
        /// token; an empty one gets the running user's own token. The method also updates shared
        /// fields (URLs, package limits, rootID, tokenReturn, the root entry of itemList), so later
        /// calls see those results.
        /// </summary>
        public requestToken_return requestToken(string EarnTokenUserID)
        {
            requestToken_return rt_return = new requestToken_return();
            // "-999" stays when no branch sets a status, for instance when no service gateway URL
            // can be found, when the ticket-mode token decrypts to empty, or when an exception
            // escapes before a status is assigned.
            rt_return.status = "-999";

            string stringXML = "";
            string s_httpReturn = "";

            itemStorage item;
            XmlDocument docXML = new XmlDocument();

            // Set only on the earn-token path, so the parser reads just the token and runs the ACL
            // listing instead of reading relay URLs and package data.
            bool earnToken = false;

            log.writeLog2("Request token start", false);
            try
            {
                // Preset reply text replaces any network call but still goes through the parser
                // below, which then skips the package section because commandRequestTokenReturn is
                // set.
                if (!string.IsNullOrEmpty(commandRequestTokenReturn))
                {
                    s_httpReturn = commandRequestTokenReturn;
                }
                else if (commandTicketMode)
                {
                    /*  FTP/S3 API ticketmode. */
                    log.writeLog2("requestToken commandTicketMode", false);

                    // SimpleEncrypt_init is called with PCID before StringDecrypt, so the decrypt
                    // of RegKeyToken depends on that call coming first.
                    SimpleEncrypt.SimpleEncrypt_init(PCID);
                    rt_return.token = SimpleEncrypt.StringDecrypt(RegKeyToken, false);
                    if (string.IsNullOrEmpty(rt_return.token))
                    {
                        // An empty decrypt leaves the status at "-999"; the token check further
                        // down logs again and returns without building the root item.
                        log.writeLog2("requestToken commandTicketMode, Null reg token", true);
                    }
                    else
                    {
                        // Ticket mode has no reply text, so the parser is skipped: the relay, web
                        // relay and gateway URLs come from the stored Reg fields, and the info
                        // relay client receives its URL and token directly instead of through
                        // init.
                        rt_return.status = "0";
                        infoRelayURL = RegIR;
                        inInfoRelayC.infoRelayURL = infoRelayURL;
                        inInfoRelayC.tokenString = rt_return.token;

                        webRelayURL = RegWR;
                        serviceGatewayURL = RegSG;
                        commandServiceGatewayURL = RegSG;
                    }
                }
                else
                {
                    /* Normal entry point, For Remote Drive */
                    if (commandUserEarnToken && !string.IsNullOrEmpty(EarnTokenUserID) && !string.IsNullOrEmpty(commandServiceGatewayURL))
                    {
                        // Before earning a token for another user, the running user's own token
                        // must exist; it is fetched when tokenReturn has none, or when neither a
                        // relay URL nor a preset reply is available.
                        if (string.IsNullOrEmpty(tokenReturn.token) || (string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(commandRequestTokenReturn)))
                        {
                            // The nested call passes an empty user id, so it cannot enter this
                            // earn-token branch again and recursion stops after one level; it runs
                            // the normal request path, including the root-item setup.
                            rt_return = requestToken("");
                            if (!string.IsNullOrEmpty(rt_return.token))
                            {
                                // Only a nested call that produced a token overwrites tokenReturn,
                                // so a failed request keeps whatever token was held before.
                                tokenReturn = rt_return;
                            }
                            // The nested result is dropped so the earn-token outcome starts again
                            // from the "-999" default.
                            rt_return = new requestToken_return();
                            rt_return.status = "-999";
                        }

                        // From here the parser treats any reply as an earn-token reply; if the
                        // post fails or returns neither status checked below, control falls
                        // through to parsing with this flag still set.
                        earnToken = true;
                        log.writeLog2("token string is null,earntoken", false);
                        try
                        {
                            // The earn request always goes to the command-line gateway and
                            // overwrites any gateway found earlier.
                            serviceGatewayURL = commandServiceGatewayURL;
                            try
                            {
                                /* compose xml */
                                XmlDocument docRQ = new XmlDocument();
                                // The body is a single "aaa" element with one "userid" child, e.g.
                                // <aaa><userid>u1</userid></aaa>; InnerText escapes XML special
                                // characters in the id. If composing fails, stringXML stays empty
                                // and an empty body is posted.
                                XmlElement RQ_root = docRQ.CreateElement("aaa");
                                docRQ.AppendChild(RQ_root);
                                XmlElement RQ_el = docRQ.CreateElement("userid", "");
                                RQ_el.InnerText = EarnTokenUserID;
                                RQ_root.AppendChild(RQ_el);
                                stringXML = docRQ.OuterXml;
                                RQ_el = null;
                                RQ_root = null;
                                docRQ = null;
                            }
                            catch
                            {
                                /* silently discard error. */
                            }

                            if (stringDebug > 3)
                            {
                                log.writeLog2("earntoken XML composing ok" + stringXML, false);
                            }

                            // The reply is scanned as plain text for status tags before any XML
                            // parse is tried.
                            s_httpReturn = postData(serviceGatewayURL + "/member/earntoken/", stringXML, false);

                            if (stringDebug > 3)
                            {
                                log.writeLog2("earntoken post HTTP ok " + s_httpReturn, false);
                            }

                            // Status 2 ends the call at once with no token; the gateway URL is
                            // cleared so the normal path looks a gateway up again through
                            // requestServiceGateway.
                            if (s_httpReturn.IndexOf("<status>2</status>") >= 0)
                            {
                                rt_return.status = "2";
                                if (stringDebug > 0)
                                {
                                    log.writeLog2("earntoken Request token status 2", true);
                                }

                                serviceGatewayURL = "";

                                return rt_return;
                            }
                            else if (s_httpReturn.IndexOf("<status>22</status>") >= 0)
                            {
                                // Status 22 returns without clearing the gateway URL, unlike
                                // status 2.
                                rt_return.status = "22";
                                if (stringDebug > 0)
                                {
                                    log.writeLog2("earntoken Request token status 22", true);
                                }

                                return rt_return;
                            }
                        }
                        catch (Exception EeX)
                        {
                            // Exceptions in the exchange are only logged; if postData threw, the
                            // reply text stays empty, parsing is skipped and the call ends at the
                            // empty-token check with "-999".
                            if (stringDebug > 0)
                            {
                                log.writeLog2("EarnToken error :" + EeX.Message, true);
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(tokenReturn.token) || string.IsNullOrEmpty(infoRelayURL))
                    {
                        log.writeLog2("token string is null", false);
                        // A missing gateway URL is looked up once through requestServiceGateway;
                        // if it is still empty, the call returns "-999" with no token.
                        if (serviceGatewayURL == "")
                        {
                            requestServiceGateway();
                            if (serviceGatewayURL == "")
                            {
                                return rt_return;
                            }
                        }

                        log.writeLog2("serviceGatewayUrl = " + serviceGatewayURL, false);
                        string stringXMLD = "";
                        byte[] keys = null;
                        // The fixed IV array is passed with the key bytes to
                        // Form1.Des3.Des3EncodeECB, and the encrypted password bytes are sent as
                        // Base64 text.
                        byte[] IV = new byte[8] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

                        if (stringProgKey != null)
                        {
                            // The key is the UTF-8 bytes of the first 24 characters of
                            // stringProgKey. A key shorter than 24 characters makes Substring
                            // throw; the outer catch logs this, the status stays "-999" and the
                            // token is empty.
                            keys = Encoding.UTF8.GetBytes(stringProgKey.Substring(0, 24));
                        }

                        // Without a program key nothing is encrypted, and "symmetrypwd" is sent as
                        // an empty element.
                        if (keys != null)
                        {
                            byte[] dataD = Encoding.UTF8.GetBytes(userPassword);
                            stringXMLD = Convert.ToBase64String(Form1.Des3.Des3EncodeECB(keys, IV, dataD));
                        }

                        // isPrivate changes only the element order in the request body below; it
                        // is also passed to the info relay init later.
                        log.writeLog2("Request token isPrivate:" + isPrivate.ToString(), false);

                        /* composing xml */
                        if (!isPrivate)
                        {
                            // Here the optional "token" element, written only when commandToken is
                            // set, comes before "symmetrypwd".
                            try
                            {
                                XmlDocument docRQ = new XmlDocument();
                                XmlElement RQ_root = docRQ.CreateElement("aaa");
                                docRQ.AppendChild(RQ_root);
                                XmlElement RQ_el = docRQ.CreateElement("userid", "");
                                RQ_el.InnerText = RuningUserID;
                                RQ_root.AppendChild(RQ_el);
                                if (!string.IsNullOrEmpty(commandToken))
                                {
                                    RQ_el = docRQ.CreateElement("token", "");
                                    RQ_el.InnerText = commandToken;
                                    RQ_root.AppendChild(RQ_el);
                                }
                                RQ_el = docRQ.CreateElement("symmetrypwd", "");
                                RQ_el.InnerText = stringXMLD;
                                RQ_root.AppendChild(RQ_el);
                                RQ_el = docRQ.CreateElement("time", "");
                                // DateTime.Now.ToString() uses the current culture's default
                                // format, so the "time" text varies with the machine's locale.
                                RQ_el.InnerText = DateTime.Now.ToString();
                                RQ_root.AppendChild(RQ_el);
                                stringXML = docRQ.OuterXml;
                                RQ_el = null;
                                RQ_root = null;
                                docRQ = null;
                            }
                            catch
                            {
                                /* silently discard error. */
                            }
                        }
                        else
                        {
                            // In private mode "symmetrypwd" comes before the optional "token"; the
                            // fields are otherwise the same as the public variant.
                            try
                            {
                                XmlDocument docRQ = new XmlDocument();
                                XmlElement RQ_root = docRQ.CreateElement("aaa");
                                docRQ.AppendChild(RQ_root);
                                XmlElement RQ_el = docRQ.CreateElement("userid", "");
                                RQ_el.InnerText = RuningUserID;
                                RQ_root.AppendChild(RQ_el);

                                RQ_el = docRQ.CreateElement("symmetrypwd", "");
                                RQ_el.InnerText = stringXMLD;
                                RQ_root.AppendChild(RQ_el);

                                if (!string.IsNullOrEmpty(commandToken))
                                {
                                    RQ_el = docRQ.CreateElement("token", "");
                                    RQ_el.InnerText = commandToken;
                                    RQ_root.AppendChild(RQ_el);
                                }

                                RQ_el = docRQ.CreateElement("time", "");
                                RQ_el.InnerText = DateTime.Now.ToString();
                                RQ_root.AppendChild(RQ_el);
                                stringXML = docRQ.OuterXml;
                                RQ_el = null;
                                RQ_root = null;
                                docRQ = null;
                            }
                            catch
                            {
                                /* silently discard error. */
                            }
                        }

                        // Full request and reply bodies, including the encrypted password field,
                        // are logged only when stringDebug is above 3.
                        if (stringDebug > 3)
                        {
                            log.writeLog2("XML composing ok" + stringXML, false);
                        }

                        /* access web service and convert return string to XML */
                        s_httpReturn = postData(serviceGatewayURL + "/member/requesttoken/", stringXML, false);

                        // At the same debug level the raw reply is logged before its status is
                        // checked.
                        if (stringDebug > 3)
                        {
                            log.writeLog2("post HTTP ok " + s_httpReturn, false);
                        }

                        /* Check status. */
                        if (s_httpReturn.IndexOf("<status>2</status>") > 0)
                        {
                            if (stringDebug > 0)
                            {
                                log.writeLog2("Request token status 2", true);
                            }

                            // The token is blanked only for the running user's own request (an
                            // empty id or commandUserID). Status 2 also clears the gateway URL so
                            // the next call looks it up again; status 22 keeps it.
                            if (string.IsNullOrEmpty(EarnTokenUserID) || EarnTokenUserID == commandUserID)
                            {
                                rt_return.token = "";
                            }
                            serviceGatewayURL = "";
                            rt_return.status = "2";
                            return rt_return;
                        }
                        else if (s_httpReturn.IndexOf("<status>22</status>") > 0)
                        {
                            if (stringDebug > 0)
                            {
                                log.writeLog2("Request token status 22", true);
                            }

                            if (string.IsNullOrEmpty(EarnTokenUserID) || EarnTokenUserID == commandUserID)
                            {
                                rt_return.token = "";
                            }

                            rt_return.status = "22";
                            return rt_return;
                        }
                    }
                    else
                    {
                        // When a token and a relay URL are already held, the cached token is
                        // reused without contacting the gateway; no reply text is set, so parsing
                        // and the info relay init are skipped and only the root-item step runs.
                        rt_return.status = "0";
                        rt_return.token = tokenReturn.token;
                    }
                }

                try
                {
                    // Reply text from any of the three sources (preset, earn-token or
                    // request-token) is parsed here.
                    if (!string.IsNullOrEmpty(s_httpReturn))
                    {
                        // The token is blanked before parsing, so an own-user reply without a
                        // "token" element gives an empty token rather than a leftover value.
                        if (string.IsNullOrEmpty(EarnTokenUserID) || EarnTokenUserID == commandUserID)
                        {
                            rt_return.token = "";
                        }

                        /* load xml */
                        docXML.LoadXml(s_httpReturn);
                        // The reply must have an "aaa" root; otherwise Item(0) is null, the first
                        // member access throws, and the catch below logs it.
                        XmlNodeList nodeList_T1 = docXML.SelectNodes("aaa");

                        /* Earn token mode */
                        if (earnToken)
                        {
                            // Earn-token replies are read only for "token"; no relay URLs or
                            // package values change.
                            string tempToken = "";

                            if (nodeList_T1.Item(0).SelectNodes("token").Count > 0)
                            {
                                tempToken = nodeList_T1.Item(0).SelectNodes("token").Item(0).InnerText;
                            }
                            Obsaza.Utility.InfoRelay.ListACLsReturn ta;
                            // ACLs are listed for the earned user's id with the new token; the
                            // result is only logged and does not affect the returned status or
                            // token.
                            ta = inInfoRelayC.API_ListACLs("", "", true, EarnTokenUserID, tempToken, Obsaza.Utility.InfoRelay.ACLType.OnlyForMe, true);

                            log.writeLog2("earntoken ListACLs status:" + ta.state.ToString(), false);
                            // Status "0" is set even when the reply had no token; the empty-token
                            // check below then ends the call.
                            rt_return.status = "0";
                            rt_return.token = tempToken;
                        }
                        else
                        {
                            /* get Token */
                            if (nodeList_T1.Item(0).SelectNodes("token").Count > 0)
                            {
                                rt_return.token = nodeList_T1.Item(0).SelectNodes("token").Item(0).InnerText;
                            }

                            /* get inforelayURL */
                            rt_return.status = "0";
                            infoRelayURL = "https://" + nodeList_T1.Item(0).SelectNodes("inforelay").Item(0).InnerText;
                            if (stringDebug > 0)
                            {
                                log.writeLog2("get infoRelayURL ok " + infoRelayURL, false);
                            }

                            try
                            {
                                // "filerelay", "webrelay" and "navigate" are optional; when one is
                                // missing, its field keeps its previous value.
                                fileRelayURL = "https://" + nodeList_T1.Item(0).SelectNodes("filerelay").Item(0).InnerText;
                            }
                            catch
                            {
                                /* silently discard error. */
                            }

                            /* get webrelayURL */
                            try
                            {
                                webRelayURL = "https://" + nodeList_T1.Item(0).SelectNodes("webrelay").Item(0).InnerText;
                            }
                            catch
                            {
                                /* silently discard error. */
                            }
                            if (stringDebug > 0)
                            {
                                log.writeLog2("get webRelayURL ok " + webRelayURL, false);
                            }

                            /* get navigateURL */
                            try
                            {
                                navigateURL = "https://" + nodeList_T1.Item(0).SelectNodes("navigate").Item(0).InnerText;
                                if (stringDebug > 0)
                                {
                                    log.writeLog2("get navigateURL ok " + navigateURL, false);
                                }
                            }
                            catch
                            {
                                /* silently discard error. */
                            }

                            // Package limits are read only from a reply that came from the
                            // gateway, never from preset reply text.
                            if (string.IsNullOrEmpty(commandRequestTokenReturn))
                            {
                                try
                                {
                                    XmlNodeList nodeList_Package = nodeList_T1.Item(0).SelectNodes("package");
                                    /* Get display */
                                    if (nodeList_Package.Item(0).SelectNodes("display").Count > 0)
                                    {
                                        // packageDisplay keeps its old value when there is no
                                        // "display" element; a missing "package" element throws
                                        // and skips maxfilesize as well.
                                        packageDisplay = nodeList_Package.Item(0).SelectNodes("display").Item(0).InnerText;
                                    }

                                    if (stringDebug > 0)
                                    {
                                        log.writeLog2("get packageDisplay ok " + packageDisplay, false);
                                    }

                                    /* Get maxfilesize */
                                    try
                                    {
                                        // "maxfilesize" is multiplied by 1048576, so "20" becomes
                                        // 20971520. A missing or non-numeric value keeps the
                                        // previous GETINFO_maxfilesize.
                                        GETINFO_maxfilesize = Convert.ToInt64(nodeList_Package.Item(0).SelectNodes("maxfilesize").Item(0).InnerText) * 1048576;
                                    }
                                    catch
                                    {
                                        /* silently discard error. */
                                    }
                                }
                                catch
                                {
                                    /* silently discard error. */
                                }
                            }
                        }

                        try
                        {
                            // The client is initialised with the current relay URL and the token
                            // just parsed; in earn-token mode that is the earned user's token.
                            // Init failures are ignored.
                            inInfoRelayC.init(infoRelayURL, sequenceID, stringProgKey, RuningUserID, rt_return.token, SystemManufacturer, SystemModel, isPrivate);
                        }
                        catch
                        {

                        }
                    }
                }
                /* Error */
                catch (Exception exT1)
                {
                    log.writeLog2("Acquiretoken p xml error :" + exT1.Message, true);
                }

                /* check token. */
                if (string.IsNullOrEmpty(rt_return.token))
                {
                    log.writeLog2("RequestToken Token null", true);
                    return rt_return;
                }

                try
                {
                    /* no root item. */
                    if (itemList["\\"] == null)
                    {
                        if (stringDebug > 0)
                        {
                            log.writeLog2("item list root is null", false);
                        }

                        // Without commandFileSettingValue the root is the user's own storage:
                        // initFolder 1 selects the sync folder found through getCurrentFolderID,
                        // and any other value selects folder "0".
                        if (string.IsNullOrEmpty(commandFileSettingValue))
                        {
                            if (stringDebug > 0)
                            {
                                log.writeLog2("Add Root Folder:" + initFolder.ToString(), false);
                            }

                            item = new itemStorage();
                            if (initFolder == 1)
                            {
                                // The sync folder's real id becomes the item id, while rootID is
                                // set to "-5", the parent id passed to getCurrentFolderID.
                                item.id = getCurrentFolderID("MySyncFolder", "-5", RuningUserID, true, RuningUserID);
                                rootID = "-5";
                            }
                            else
                            {
                                item.id = "0";
                                rootID = "0";
                            }
                            if (stringDebug > 0)
                            {
                                log.writeLog2("root Folder ID=  " + item.id, false);
                            }

                            item.type = "FOLDER";
                            item.parentFolderid = rootID;
                            item.userId = GetFitemUserID(rootID, "", item.id);
                            // lastAccessTime holds the seconds from unix_start_time to now in UTC.
                            // Convert.ToUInt32 rounds the fraction and throws on a negative or
                            // oversized value, which the catch below logs.
                            item.lastAccessTime = Convert.ToUInt32(((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                            // parentFolderid is set to rootID, and the entry is stored under the
                            // key "\\" that the check above tests.
                            FITEM_OP.OP_Fitem_Add("\\", item, false);
                        }
                        else
                        {
                            if (commandSingleFolderMode)
                            {
                                item = new itemStorage();
                                string fid = "";

                                // Single-folder mode uses only the first ';'-separated entry of
                                // commandFolderID; for example, "S1;S4" roots the tree at the sync
                                // folder.
                                fid = commandFolderID.Split(';').GetValue(0).ToString();

                                /* need to set tokenreturn for GetTopXmlFromFolderIdList */
                                tokenReturn = rt_return;
                                // The alias is mapped through GetRealFolderId; an empty result
                                // means the alias is unknown or its lookup failed.
                                string tfid = GetRealFolderId(fid);
                                if (string.IsNullOrEmpty(tfid))
                                {
                                    log.writeLog2("SingleFolderMode Get Top Folder real folderid From:" + fid + " err, Remote drive terminate!", false);
                                    // No root entry is added when the mapping fails, but the steps
                                    // after this block still run.
                                    RunIt = false;
                                }
                                else
                                {
                                    // The mapped id serves as both item id and rootID, so that
                                    // single folder becomes the top of the tree.
                                    item.id = tfid;
                                    rootID = tfid;
                                    item.type = "FOLDER";
                                    item.parentFolderid = rootID;
                                    item.userId = GetFitemUserID(rootID, "", tfid);
                                    item.lastAccessTime = Convert.ToUInt32(((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                                    FITEM_OP.OP_Fitem_Add("\\", item, false);
                                }
                            }
                            else
                            {
                                item = new itemStorage();
                                // With a file setting but no single-folder mode, the root gets the
                                // literal id "top", and its parent is rootID with whatever value
                                // it already holds.
                                item.id = "top";
                                item.type = "FOLDER";
                                item.parentFolderid = rootID;
                                item.userId = GetFitemUserID(rootID, "", item.id);
                                item.lastAccessTime = Convert.ToUInt32(((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds));
                                FITEM_OP.OP_Fitem_Add("\\", item, false);
                            }
                        }

                        /* after login succeed */
                        balloonMSG = "Welcome to Remote Drive!";

                        // The shell Process.Start call is skipped whenever commandMode is set.
                        if (!commandMode)
                        {
                            /* open my computer. */
                            Process.Start("::{20d04fe0-3aea-1069-a2d8-08002b30309d}");
                        }

                        if (stringDebug > 0)
                        {
                            log.writeLog2("Acquiretoken ok", false);
                        }

                    }
                }
                catch (Exception EX)
                {
                    if (stringDebug > 0)
                    {
                        log.writeLog2("Acquiretoken create root item err :" + EX.Message, true);
                    }
                }

                docXML = null;

            }
            /* Error */
            catch (Exception ex)
            {
                if (stringDebug > 0)
                {
                    log.writeLog2("Acquiretoken error :" + ex.Message, true);
                }

                // On an unexpected error, only a request for the running user's own token is
                // blanked; an earn-token result for another user keeps the token it had.
                if (string.IsNullOrEmpty(EarnTokenUserID) || EarnTokenUserID == commandUserID)
                {
                    rt_return.token = "";
                }
            }

            // Status and token reflect the last branch that set them.
            return rt_return;
        }

        /* Get RealFolderId */
        private string GetRealFolderId(string FolderId)
        {

            // Maps a folder alias to a real id. Numeric text is returned unchanged, and "s1" to
            // "s6" in any letter case map to fixed or looked-up ids; for example, "S4" gives "-3"
            // and "12345" gives "12345". Unrecognised text, or any exception, gives "", which
            // callers treat as failure.
            string rValue = "";

            try
            {
                if (IsNumeric(FolderId))
                {
                    /* use real folderid */
                    rValue = FolderId;
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s1")
                {
                    /* root, sync folder. */
                    if (string.IsNullOrEmpty(RealFolderId_S1))
                    {
                        // The sync folder id is fetched from the server until a non-empty answer
                        // is cached in RealFolderId_S1; an empty answer is not cached, so the next
                        // call tries again.
                        rValue = getCurrentFolderID("MySyncFolder", "-5", RuningUserID, true, RuningUserID);
                    }
                    else
                    {
                        rValue = RealFolderId_S1;
                    }
                    if (!string.IsNullOrEmpty(rValue))
                    {
                        RealFolderId_S1 = rValue;
                    }
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s2")
                {
                    /* root, forme folder. */
                    rValue = "0";
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s3")
                {
                    /* team folder. */
                    try
                    {
                        // When no team folder id is known, account info is refreshed first and the
                        // disk figures are copied from it; errors there are ignored.
                        if (string.IsNullOrEmpty(teamFolderID))
                        {
                            getAccountInfo(true);
                            diskCapacity = GETINFO_diskCapacity;
                            freeSpace = GETINFO_freeSpace;
                            usedQuota = GETINFO_usedQuota;
                        }
                    }
                    catch
                    {
                        /* silently discard error. */
                    }

                    // If account info did not supply teamFolderID, it is looked up for
                    // commandTeamAdminUserID; an empty result is stored too, so later calls retry
                    // while it stays empty.
                    if (string.IsNullOrEmpty(teamFolderID))
                    {
                        teamFolderID = getTeamFolderID(commandTeamAdminUserID);
                    }
                    rValue = teamFolderID;
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s4")
                {
                    /* recyle bin folder. */
                    rValue = "-3";
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s5")
                {
                    /* torrent folder. */
                    rValue = "co";
                }
                else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s6")
                {
                    /* photos */
                    rValue = "ps";
                }
                else
                {
                    /* no support now. */
                    rValue = "";
                }
            }
            catch
            {

            }
            // Every mapping, including failures, is logged with its input and result.
            log.writeLog2("GetRealFolderId From:" + FolderId + " to:" + rValue, false);
            return rValue;

        }

        /// <summary>
        /// Builds a "browse" XML reply with one "folder" element per ';'-separated alias in
        /// FolderIdList and a "page" element that counts them. It returns "" when the list is
        /// empty, when any alias cannot be mapped, or when no folder was written. When
        /// FolderNameList has content, display names come from it by position; otherwise folder
        /// info is fetched from the info relay. Successful results are cached per FolderIdList and
        /// reused for about two seconds.
        /// </summary>
        private string GetTopXmlFromFolderIdList(string FolderIdList, string FolderNameList)
        {
            string rvTopXml;

            XmlDocument docX1;
            XmlElement el_root;
            XmlElement el_fields;
            XmlElement el_field;

            int i;
            string[] FolderIds;
            string[] FolderNames;
            bool notUseFolderNames;
            bool errorFlag;

            /* check cache. */
            if (tempTopXml.ContainsKey(FolderIdList))
            {
                try
                {
                    // The cached entry is reused when DateDiff counts at most 2 second boundaries
                    // between its time and now; a bad entry throws into the empty catch, and a
                    // fresh reply is built.
                    tempTopXmlV tx = (tempTopXmlV)tempTopXml[FolderIdList];
                    /* if < 2 sec,return cache data. */
                    if (DateAndTime.DateDiff(DateInterval.Second, tx.GetXMLTime, DateTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) <= 2)
                    {
                        return tx.TopXml;
                    }
                }
                catch
                {
                }
            }

            if (stringDebug > 2)
            {
                log.writeLog2("GetTopXmlFromFolderIdList FolderIdList= " + FolderIdList, false);
            }

            rvTopXml = "";
            i = 0;

            // An empty FolderIdList splits into one empty entry, which the second check below
            // turns into an empty result.
            FolderIds = FolderIdList.Split(';');
            FolderNames = FolderNameList.Split(';');

            if (FolderIds.Length == 0)
            {
                rvTopXml = "";
                return rvTopXml;
            }
            else if (FolderIds.Length == 1 && string.IsNullOrEmpty(FolderIds[0]))
            {
                rvTopXml = "";
                return rvTopXml;
            }

            // notUseFolderNames is true when FolderNameList has content: the supplied names are
            // then used and no folder info is requested. An empty name list switches to the info
            // relay lookup.
            notUseFolderNames = true;
            if (FolderNames.Length == 0)
            {
                notUseFolderNames = false;
            }
            else if (FolderNames.Length == 1 && string.IsNullOrEmpty(FolderNames[0]))
            {
                notUseFolderNames = false;
            }

            /* error flag. */
            errorFlag = false;

            try
            {
                docX1 = new XmlDocument();
                // The reply follows a browse-listing layout: a fixed status "0" and "scrip", an
                // empty "parentfolder" with blank name and id, the folder entries, and then the
                // paging data.
                el_root = docX1.CreateElement("browse");
                docX1.AppendChild(el_root);

                el_fields = docX1.CreateElement("status", "");
                el_fields.InnerText = "0";
                el_root.AppendChild(el_fields);

                el_fields = docX1.CreateElement("scrip", "");
                el_fields.InnerText = "1390429920174";
                el_root.AppendChild(el_fields);

                el_fields = docX1.CreateElement("parentfolder", "");
                el_root.AppendChild(el_fields);

                el_field = docX1.CreateElement("name", "");
                el_fields.AppendChild(el_field);

                el_field = docX1.CreateElement("id", "");
                el_fields.AppendChild(el_field);

                int j = 0;

                foreach (var a_foldid in FolderIds)
                {
                    // Each alias is mapped separately; "s3" may trigger account and team lookups,
                    // and "s1" a sync-folder lookup the first time it is used.
                    string fid = GetRealFolderId(a_foldid);

                    if (string.IsNullOrEmpty(fid))
                    {
                        log.writeLog2("GetTopXmlFromFolderIdList Folderid:" + a_foldid + " can not get real folderID", false);

                        // An unmapped alias does not stop the loop, but errorFlag makes the method
                        // return "" at the end, and that result is not cached.
                        errorFlag = true;
                    }
                    else
                    {
                        if (notUseFolderNames)
                        {
                            el_fields = docX1.CreateElement("folder", "");

                            el_field = docX1.CreateElement("id", "");
                            el_field.InnerText = fid;
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("treesize", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("display", "");

                            // The default display is the Base64 of the UTF-8 text "Folder " plus
                            // the alias, e.g. "Folder S4". A name at the same position in
                            // FolderNameList replaces it; a missing position throws into the empty
                            // catch, so the default stays. Supplied names are written unchanged,
                            // with no Base64 encoding applied.
                            var strBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Folder " + a_foldid));
                            try
                            {
                                strBase64 = FolderNames[j];
                            }
                            catch
                            {
                            }

                            el_field.InnerText = strBase64;
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("attribute", "");
                            el_fields.AppendChild(el_field);

                            XmlElement el_field2 = docX1.CreateElement("creationtime", "");
                            el_field2.InnerText = "0";
                            el_field.AppendChild(el_field2);

                            el_field2 = docX1.CreateElement("lastaccesstime", "");
                            el_field2.InnerText = "0";
                            el_field.AppendChild(el_field2);

                            el_field2 = docX1.CreateElement("lastwritetime", "");
                            el_field2.InnerText = "0";
                            el_field.AppendChild(el_field2);

                            el_field = docX1.CreateElement("isencrypted", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("issharing", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            // Only the team folder, when commandFolderID mentions "s3" and this id
                            // equals the mapped "s3" id, gets a "uid" holding the team admin's id.
                            // The admin sees it as owned; other users see it as not owned and
                            // group-aware. Every other folder is marked owned.
                            if (commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("s3") >= 0 && GetRealFolderId("s3") == fid)
                            {
                                el_field = docX1.CreateElement("uid", "");
                                el_field.InnerText = commandTeamAdminUserID;
                                el_fields.AppendChild(el_field);

                                if (RuningUserID == commandTeamAdminUserID)
                                {
                                    el_field = docX1.CreateElement("isowner", "");
                                    el_field.InnerText = "1";
                                    el_fields.AppendChild(el_field);
                                }
                                else
                                {
                                    el_field = docX1.CreateElement("isowner", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);
                                }
                            }
                            else
                            {
                                el_field = docX1.CreateElement("isowner", "");
                                el_field.InnerText = "1";
                                el_fields.AppendChild(el_field);
                            }

                            el_field = docX1.CreateElement("isbackup", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("isorigdeleted", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("ispublic", "");
                            el_field.InnerText = "0";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("isgroupaware", "");
                            if (commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("s3") >= 0 && GetRealFolderId("s3") == fid)
                            {
                                if (RuningUserID == commandTeamAdminUserID)
                                {
                                    el_field.InnerText = "0";
                                }
                                else
                                {
                                    el_field.InnerText = "1";
                                }
                            }
                            else
                            {
                                el_field.InnerText = "0";
                            }
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("createdtime", "");
                            el_field.InnerText = "2014-04-23 05:27:23.607";
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("markid", "");
                            el_fields.AppendChild(el_field);

                            el_field = docX1.CreateElement("metadata", "");
                            el_fields.AppendChild(el_field);

                            el_root.AppendChild(el_fields);

                            // i counts the folder elements written and feeds the page totals; j
                            // indexes FolderNameList and advances only for resolved aliases.
                            i += 1;
                            j += 1;
                        }
                        else
                        {
                            /* use real folder info. */
                            inInfoRelayC.tokenString = tokenReturn.token;
                            // The relay client's tokenString is refreshed from tokenReturn before
                            // each lookup.
                            Obsaza.Utility.InfoRelay.FolderInfoReturn f_item = inInfoRelayC.GetFolderInfo(fid, RuningUserID);
                            log.writeLog2("GetTopXmlFromFolderIdList Real Folderid:" + fid, false);

                            /* retry. */
                            if (f_item.status != "0")
                            {
                                // A failed lookup is retried once; a second failure falls back to
                                // a default entry rather than failing the whole list.
                                f_item = inInfoRelayC.GetFolderInfo(fid, RuningUserID);
                            }

                            if (f_item.status != "0")
                            {
                                log.writeLog2("GetTopXmlFromFolderIdList Folderid:" + a_foldid + " can not get folder info,use default!" + f_item.status, false);

                                el_fields = docX1.CreateElement("folder", "");
                                try
                                {
                                    el_field = docX1.CreateElement("id", "");
                                    el_field.InnerText = fid;
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("treesize", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("display", "");
                                    // The alias written exactly as "S2" gets a fixed Base64
                                    // display string. The comparison is case-sensitive, so "s2"
                                    // gets the generic "Folder s2" label.
                                    if (a_foldid == "S2")
                                    {
                                        el_field.InnerText = "5oiR55qE5pS26JeP";
                                    }
                                    else
                                    {
                                        el_field.InnerText = Convert.ToBase64String(Encoding.UTF8.GetBytes("Folder " + a_foldid));
                                    }

                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("attribute", "");
                                    el_fields.AppendChild(el_field);

                                    XmlElement el_field2 = docX1.CreateElement("creationtime", "");
                                    el_field2.InnerText = "0";
                                    el_field.AppendChild(el_field2);

                                    el_field2 = docX1.CreateElement("lastaccesstime", "");
                                    el_field2.InnerText = "0";
                                    el_field.AppendChild(el_field2);

                                    el_field2 = docX1.CreateElement("lastwritetime", "");
                                    el_field2.InnerText = "0";
                                    el_field.AppendChild(el_field2);

                                    el_field = docX1.CreateElement("isencrypted", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("issharing", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("isowner", "");
                                    el_field.InnerText = "1";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("isbackup", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("isorigdeleted", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("ispublic", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("isgroupaware", "");
                                    el_field.InnerText = "0";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("createdtime", "");
                                    el_field.InnerText = "2014-04-23 05:27:23.607";
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("markid", "");
                                    el_fields.AppendChild(el_field);

                                    el_field = docX1.CreateElement("metadata", "");
                                    el_fields.AppendChild(el_field);

                                    el_root.AppendChild(el_fields);

                                    i += 1;
                                }
                                catch
                                {

                                }
                                // continue skips the detailed entry below; i has already counted
                                // the default entry unless building it threw.
                                continue;
                            }

                            el_fields = docX1.CreateElement("folder", "");
                            try
                            {
                                el_field = docX1.CreateElement("id", "");
                                el_field.InnerText = fid;
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("treesize", "");
                                el_field.InnerText = "0";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("display", "");
                                // The detailed entry takes its display text, backup and group
                                // flags and creation time from the relay's folder info; ownership
                                // is always written as "1".
                                el_field.InnerText = f_item.Folderdisplay_BASE64;
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("attribute", "");
                                el_fields.AppendChild(el_field);

                                XmlElement el_field2 = docX1.CreateElement("creationtime", "");
                                el_field2.InnerText = "0";
                                el_field.AppendChild(el_field2);

                                el_field2 = docX1.CreateElement("lastaccesstime", "");
                                el_field2.InnerText = "0";
                                el_field.AppendChild(el_field2);

                                el_field2 = docX1.CreateElement("lastwritetime", "");
                                el_field2.InnerText = "0";
                                el_field.AppendChild(el_field2);

                                el_field = docX1.CreateElement("isencrypted", "");
                                el_field.InnerText = "0";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("issharing", "");
                                el_field.InnerText = "0";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("isowner", "");
                                el_field.InnerText = "1";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("isbackup", "");
                                if (f_item.isbackup)
                                {
                                    el_field.InnerText = "1";
                                }
                                else
                                {
                                    el_field.InnerText = "0";
                                }
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("isorigdeleted", "");
                                el_field.InnerText = "0";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("ispublic", "");
                                el_field.InnerText = "0";
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("isgroupaware", "");
                                if (f_item.isgroupaware)
                                {
                                    el_field.InnerText = "1";
                                }
                                else
                                {
                                    el_field.InnerText = "0";
                                }
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("createdtime", "");
                                el_field.InnerText = f_item.createdtime;
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("markid", "");
                                el_fields.AppendChild(el_field);

                                el_field = docX1.CreateElement("metadata", "");
                                el_fields.AppendChild(el_field);

                                el_root.AppendChild(el_fields);

                                i += 1;
                            }
                            catch
                            {

                            }
                        }
                    }
                }

                // The page block puts everything on page 1 with no next page; pagesize and
                // totalcount both equal the number of folder entries written.
                el_fields = docX1.CreateElement("page", "");
                el_root.AppendChild(el_fields);

                el_field = docX1.CreateElement("pageno", "");
                el_field.InnerText = "1";
                el_fields.AppendChild(el_field);

                el_field = docX1.CreateElement("pagesize", "");
                // For example, "S2;S4" with both lookups succeeding gives i = 2, so pagesize and
                // totalcount are both "2".
                el_field.InnerText = i.ToString();
                el_fields.AppendChild(el_field);

                el_field = docX1.CreateElement("totalcount", "");
                el_field.InnerText = i.ToString();
                el_fields.AppendChild(el_field);

                el_field = docX1.CreateElement("hasnextpage", "");
                el_field.InnerText = "0";
                el_fields.AppendChild(el_field);

                rvTopXml = docX1.OuterXml;

                el_fields = null;
                el_root = null;
                docX1 = null;
            }
            catch
            {
                rvTopXml = "";
            }
            // Failed or empty results return "" before the cache step, so the next call rebuilds
            // them instead of serving them from the cache.
            if (errorFlag)
            {
                log.writeLog2("GetTopXmlFromFolderIdList fail,GetXmlError", true);
                return "";
            }
            else if (i == 0)
            {
                log.writeLog2("GetTopXmlFromFolderIdList fail,pagesize = 0", true);
                return "";
            }

            if (stringDebug > 2)
            {
                log.writeLog2("GetTopXmlFromFolderIdList reXML= " + rvTopXml, false);
            }

            /* save cache. */
            try
            {
                tempTopXmlV txp;
                txp = new tempTopXmlV();
                txp.GetXMLTime = DateTime.Now;
                txp.TopXml = rvTopXml;

                // The entry for this FolderIdList is added or replaced with the current time,
                // which restarts its reuse window; cache errors are ignored and the reply is still
                // returned.
                if (tempTopXml.ContainsKey(FolderIdList))
                {
                    tempTopXml[FolderIdList] = txp;
                }
                else
                {
                    tempTopXml.Add(FolderIdList, txp);
                }
            }
            catch
            {
            }
            return rvTopXml;
        }

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes of src as 32 lowercase hex digits:
        /// BitConverter gives 16 dash-separated pairs such as "AB-CD-…", the dashes are removed and
        /// the text is lowercased. A null src makes GetBytes throw.
        /// </summary>
        private string convertMD5(string src)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider code = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return BitConverter.ToString(code.ComputeHash(Encoding.UTF8.GetBytes(src))).Replace("-", "").ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
