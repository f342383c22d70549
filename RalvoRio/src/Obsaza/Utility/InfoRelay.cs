/*
 * Sends XML requests, plus one paged JSON request, to the info relay server and turns the replies
 * into small return objects. Each API_ method builds a body and calls postData, which adds headers
 * through AddHeaders and retries requests that throw. Reply then reads the root element, sets the
 * caller's status and sends status 2 on to OnStatus2. init fills the connection fields before any
 * call. tokenString feeds GetFolderInfo and API_DeleteFitem, and etagString goes into every scrip
 * element. postData writes each successful request's timing into the shared LastAction, and
 * AddHeaders puts those values into the Cookie of the next request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml;

namespace Obsaza.Utility
{
    /// <summary>
    /// Client of the info relay service: folder browse (XML and REST), propfind, listacls,
    /// getentryinfo and remove. Call init before any request; its fields feed the x-asc headers and
    /// the Authorization signature, as in WebRelay. A reply with status 2 (token no longer valid)
    /// raises ThresholdReached in the calls whose callers have no status-2 path of their own
    /// (propfind, listacls, getentryinfo, remove); BrowseFolder and API_RestBrowsefolder hand the
    /// status back and their callers renew the token.
    /// </summary>
    public class InfoRelay
    {
        /// <summary>
        /// Base address. Each request appends a path that begins with '/', for example infoRelayURL
        /// + "/find/propfind/".
        /// </summary>
        public string infoRelayURL = "";
        public string tokenString = "";
        /// <summary>
        /// Sent as the scrip element in propfind, getentryinfo and remove. It changes only when a
        /// remove reply carries its own scrip element.
        /// </summary>
        public string etagString = "system.new";
        /// <summary>
        /// Goes out twice on every request: as sid= in the Cookie and as the x-asc-sid header.
        /// </summary>
        public string sequenceID = "";
        /// <summary>
        /// Key for the HMAC-SHA1 signature in makeAuthorizeString.
        /// </summary>
        public string stringProgKey = "";
        /// <summary>
        /// GetEntryInfo compares the requested user with this one. Any other user makes the request
        /// group-aware and signed.
        /// </summary>
        public string commandUserID = "";
        public string SystemManufacturer = "";
        public string SystemModel = "";
        public bool isPrivate = false;

        /// <summary>
        /// Set from the settings file (4901retrymax/int/not). As in Form1.postData, a request that
        /// throws is tried up to command4901RetryMax more times, command4901RetryInt seconds apart;
        /// any reply with a status is handed back at once, so command4901RetryNot is only kept.
        /// </summary>
        public int command4901RetryMax = 5;
        /// <summary>
        /// Seconds, multiplied by 1000 for Thread.Sleep. With the defaults 5 and 3, a request that
        /// keeps throwing is tried six times with five 3000 ms pauses between attempts.
        /// </summary>
        public int command4901RetryInt = 3;
        public string command4901RetryNot = "";

        /// <summary>Last "co"/"ps" browse reply, returned at once while BrowseFolder_Delay refreshes it.</summary>
        public string CO_responseXML = "";
        /// <summary>
        /// Only the object is read, when BrowseFolder_Delay runs. Changes to its fields before the
        /// sleep ends still reach the refresh.
        /// </summary>
        public BrowseFolder_Delay_Input BrowseFolder_Delay_Input_ROOT = new BrowseFolder_Delay_Input();
        /// <summary>
        /// Seconds. The default 30 becomes a 30000 ms sleep.
        /// </summary>
        public int BrowseFolder_Delay_Seconds = 30;

        /// <summary>
        /// The executing assembly's version, sent as v= in the Cookie and as x-asc-sid-version.
        /// </summary>
        internal static string versionString = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Shared request record. postData writes it after each successful reply and AddHeaders
        /// reads it, so every request reports on the one before it.
        /// </summary>
        private LastAction LastActionC;

        public InfoRelay(ref LastAction inLastActionC)
        {
            LastActionC = inLastActionC;
        }

        /// <summary>
        /// Overwrites the eight connection fields only. etagString, the retry settings and the
        /// cached browse state keep their values.
        /// </summary>
        public void init(string ininfoRelayURL, string insequenceID, string instringProgKey, string incommandUserID, string intokenString, string Manufacturer, string Model, bool inisPrivate)
        {
            infoRelayURL = ininfoRelayURL;
            sequenceID = insequenceID;
            stringProgKey = instringProgKey;
            commandUserID = incommandUserID;
            tokenString = intokenString;
            SystemManufacturer = Manufacturer;
            SystemModel = Model;
            isPrivate = inisPrivate;
        }

        #region types
        /// <summary>
        /// The lower-case alias has the same value as Folder, so comparisons against
        /// FItemType.Folder hold for either name. unknown makes API_Propfind leave out the type
        /// element.
        /// </summary>
        public enum FItemType { File, Folder, folder = Folder, unknown }

        /// <summary>
        /// OnlyForMe adds onlyforme=1 to the listacls body. All adds nothing.
        /// </summary>
        public enum ACLType { OnlyForMe, All }

        /// <summary>
        /// FromC is always "InfoRelay.cs", FromAPI is the relay URL plus the command name, and UID
        /// is the user the request was made for.
        /// </summary>
        public class ThresholdReachedEventArgs : EventArgs
        {
            public string FromC { get; set; }
            public string FromAPI { get; set; }
            public string UID { get; set; }
        }

        /// <summary>
        /// Raised only from OnStatus2, on whichever thread made the request.
        /// </summary>
        public event EventHandler<ThresholdReachedEventArgs> ThresholdReached;

        public class BrowseFolder_Delay_Input
        {
            /// <summary>
            /// The arguments BrowseFolder_Delay passes to BrowseFolder. A ParentFilesizelimit of -1
            /// is sent as the text "-1" in the limit element.
            /// </summary>
            public string inUserID = "", inToken = "", folderBrowseID = "", ParentPrivilege = "";
            public long ParentFilesizelimit = -1;
            public bool debubLog, isG;
        }

        public class PropfindReturn
        {
            /// <summary>
            /// status stays "-1" when the reply cannot be parsed, and becomes "" when it parses but
            /// lacks the propfind root.
            /// </summary>
            public string status = "-1", FID = "", uid = "";
            public FItemType FType = FItemType.unknown;
        }

        public class GetEntryInfoReturn
        {
            public string status = "-1", LastWriteTime = "";
            /// <summary>
            /// Both are 0 when the element is missing or not a whole number, through ToLong.
            /// </summary>
            public long FSize, headversion;
        }

        public class FolderInfoReturn
        {
            /// <summary>
            /// The display text exactly as the server sent it. Nothing here decodes it.
            /// </summary>
            public string status = "-1", Folderdisplay_BASE64 = "", createdtime = "";
            public bool isbackup, isgroupaware;
        }

        public class AclReturn
        {
            public bool isFolder;
            /// <summary>
            /// Parsed with ToLong, so a missing or non-numeric value reads as 0.
            /// </summary>
            public long used, quota;
        }

        public class ListACLsReturn
        {
            public string state = "-1";
            public List<AclReturn> AclLists = new List<AclReturn>();
            /// <summary>
            /// Computed on each read, so it always matches AclLists.
            /// </summary>
            public int AclLists_Count => AclLists.Count;
        }

        public struct RestBrowsefolder_field
        {
            /// <summary>
            /// API_RestBrowsefolder sends the name of each field set to true, verbatim, as a
            /// requiredColumns entry. Renaming a field changes the request.
            /// </summary>
            public bool lastModifiedTimestampMillis, createdTimestampMillis, entityMode, contributor, isShared, nonmemberPrivilege, filesize, treesize;
        }

        /// <summary>
        /// A REST listing turned into the nodes the XML browse has: status "0" on success, "2" when
        /// the token is refused (HTTP 401), "-990" when the server has no REST browse.
        /// </summary>
        public class RestBrowsefolder_Return
        {
            public string status = "-1";
            public XmlNodeList fileNodes, folderNodes;

            /// <summary>
            /// Starts with empty node lists from a bare browse element. Callers can loop over
            /// fileNodes and folderNodes even when the request fails before any page arrives.
            /// </summary>
            public RestBrowsefolder_Return()
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<browse/>");
                fileNodes = doc.DocumentElement.SelectNodes("file");
                folderNodes = doc.DocumentElement.SelectNodes("folder");
            }
        }
        #endregion

        /// <summary>
        /// Logs the event before raising it. Being virtual, a subclass can replace both steps.
        /// </summary>
        protected virtual void OnStatus2(string api, string uid)
        {
            log.writeLog2("InfoRelay status 2 from " + api + ", uid:" + uid, true);
            ThresholdReached?.Invoke(this, new ThresholdReachedEventArgs { FromC = "InfoRelay.cs", FromAPI = api, UID = uid });
        }

        /// <summary>XML folder listing, root element browse (protocol.md §2).</summary>
        public string BrowseFolder(string inUserID, string inToken, string folderBrowseID, string ParentPrivilege, long ParentFilesizelimit, bool isMobile, bool isG)
        {
            // The limit element carries ParentFilesizelimit as decimal text. isMobile and isG each
            // add one flag element only when true.
            string body = "<browse><token>" + inToken + "</token><userid>" + inUserID + "</userid><id>" + folderBrowseID + "</id><limit>" + ParentFilesizelimit + "</limit>"
                + (isMobile ? "<ismobile>1</ismobile>" : "") + (isG ? "<isgroupaware>1</isgroupaware>" : "") + "</browse>";
            // isG decides both the group-aware flag and whether postData signs the request with
            // Authorization.
            return postData(infoRelayURL + "/folder/browse/", body, isG);
        }

        /// <summary>Waits BrowseFolder_Delay_Seconds, then refreshes CO_responseXML with the inputs in BrowseFolder_Delay_Input_ROOT.</summary>
        public void BrowseFolder_Delay()
        {
            // Captures the object reference before sleeping. Replacing
            // BrowseFolder_Delay_Input_ROOT during the wait has no effect on this refresh, but
            // changing its fields does.
            BrowseFolder_Delay_Input d = BrowseFolder_Delay_Input_ROOT;
            Thread.Sleep(BrowseFolder_Delay_Seconds * 1000);
            string reply = BrowseFolder(d.inUserID, d.inToken, d.folderBrowseID, d.ParentPrivilege, d.ParentFilesizelimit, false, d.isG);
            // Only a status-0 reply replaces the cache, so a failed refresh keeps the previous
            // listing. This path does not go through Reply, so status 2 raises no event here.
            if (reply.IndexOf("<status>0</status>") >= 0)
                CO_responseXML = reply;
        }

        /// <summary>
        /// Pages through POST /rest/browsefolder and turns the entries into folder/file nodes with the
        /// child names of the XML browse. Entries carry no privilege or size limit of their own: they
        /// take the parent's.
        /// </summary>
        public RestBrowsefolder_Return API_RestBrowsefolder(string inToken, string folderBrowseID, RestBrowsefolder_field fields, string inUserID, bool isShared, string ParentPrivilege, long ParentFilesizelimit)
        {
            RestBrowsefolder_Return ret = new RestBrowsefolder_Return();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<browse/>");
            // Builds the requested column list by reflection over the struct's public fields,
            // keeping the names whose value is true.
            JsonArray columns = new JsonArray();
            foreach (var f in typeof(RestBrowsefolder_field).GetFields())
                if ((bool)f.GetValue(fields)) columns.Add(f.Name);
            try
            {
                rest_browsefolder_response page;
                // Pre-incremented in the request, so the first page asked for is 1, with up to
                // 1000 entries per page.
                int pageNo = 0;
                do
                {
                    // Convert.ToInt32 throws on a non-numeric folder ID. The general catch turns
                    // that into status "-1".
                    var request = new rest_browsefolder_request { parent = Convert.ToInt32(folderBrowseID), requiredColumns = columns, isShared = isShared ? 1 : 0, pageNo = ++pageNo, pageSize = 1000 };
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(infoRelayURL + "/rest/browsefolder");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // REST calls are always signed; the token and user travel in headers, not in
                    // the body.
                    AddHeaders(req, true);
                    req.Headers.Add("x-asc-token", inToken);
                    req.Headers.Add("x-asc-userid", inUserID);
                    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(request);
                    using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        page = JsonSerializer.Deserialize<rest_browsefolder_response>(sr.ReadToEnd());
                    // Status is overwritten page by page, so it reflects the last page read.
                    ret.status = page.status.ToString();
                    // A nonzero status on any page returns at once with the constructor's empty
                    // node lists, dropping entries already gathered from earlier pages.
                    if (page.status != 0) return ret;
                    // An owner that is missing, empty or the literal text "null" falls back to the
                    // requesting user.
                    string owner = string.IsNullOrEmpty(page.owner) || page.owner == "null" ? inUserID : page.owner;
                    // A page with no entries list counts as empty rather than failing.
                    foreach (entry e in page.entries ?? new List<entry>())
                        doc.DocumentElement.AppendChild(EntryNode(doc, e, owner, ParentPrivilege, ParentFilesizelimit));
                } while (page.hasNextPage == 1);
            }
            catch (WebException ex)
            {
                // A failure without an HTTP response, such as a timeout or DNS error, yields code
                // 0 and therefore status "-1".
                HttpStatusCode code = ex.Response is HttpWebResponse r ? r.StatusCode : 0;
                // 401 becomes "2" so callers renew the token as they would after an XML browse.
                // 404 becomes "-990". Anything else becomes "-1". No event is raised.
                ret.status = code == HttpStatusCode.Unauthorized ? "2" : code == HttpStatusCode.NotFound ? "-990" : "-1";
                log.writeLog2("API_RestBrowsefolder " + folderBrowseID + " err:" + ex.Message, true);
                return ret;
            }
            catch (Exception ex)
            {
                log.writeLog2("API_RestBrowsefolder " + folderBrowseID + " err:" + ex.Message, true);
                ret.status = "-1";
                return ret;
            }
            // The node lists are filled only after every page has succeeded.
            ret.fileNodes = doc.DocumentElement.SelectNodes("file");
            ret.folderNodes = doc.DocumentElement.SelectNodes("folder");
            return ret;
        }

        private static XmlElement EntryNode(XmlDocument doc, entry e, string owner, string ParentPrivilege, long ParentFilesizelimit)
        {
            // Builds one entry in the same shape as an XML browse item, with the element name
            // taken from isFolder.
            XmlElement node = doc.CreateElement(e.isFolder == 1 ? "folder" : "file");
            void Add(XmlElement parent, string name, object value) { parent.AppendChild(doc.CreateElement(name)).InnerText = Convert.ToString(value); }
            Add(node, "id", e.entryId);
            Add(node, "uid", owner);
            Add(node, "display", e.entryName);
            // A folder gets treesize; a file gets the same filesize under both size and filesize.
            if (e.isFolder == 1) Add(node, "treesize", e.treesize);
            else { Add(node, "size", e.filesize); Add(node, "filesize", e.filesize); }
            XmlElement attribute = doc.CreateElement("attribute");
            // Milliseconds are divided by 1000 to get the seconds the XML browse uses, so 5000
            // becomes 5. lastaccesstime reuses the modified time.
            Add(attribute, "createdtime", e.createdTimestampMillis / 1000);
            Add(attribute, "lastmodifiedtime", e.lastModifiedTimestampMillis / 1000);
            Add(attribute, "lastaccesstime", e.lastModifiedTimestampMillis / 1000);
            node.AppendChild(attribute);
            Add(node, "isharing", e.isShared);
            // Privilege and filesizelimit come from the parent, because REST entries carry
            // neither.
            Add(node, "Privilege", ParentPrivilege);
            Add(node, "filesizelimit", ParentFilesizelimit);
            // contributor and the entityMode pair are written only when the server sent them.
            if (e.contributor != null) Add(node, "contributor", e.contributor);
            if (e.entityMode != null)
            {
                Add(node, "entityMode-contributor", e.entityMode.contributor);
                Add(node, "entityMode-teamMember", e.entityMode.teamMember);
            }
            return node;
        }

        /// <summary>Looks a name up in a folder. uid is the folder's owner: another user's folder is asked group-aware.</summary>
        public PropfindReturn API_Propfind(string runUserID, string inUserID, string inToken, string parentFolderID, string name, FItemType type)
        {
            PropfindReturn ret = new PropfindReturn();
            // Looking in another user's folder makes the request group-aware and signed.
            bool isG = inUserID != runUserID;
            // The name is encoded with SimpleBase64. File maps to system.file, Folder to
            // system.folder, and unknown sends no type.
            string body = "<propfind><token>" + inToken + "</token><scrip>" + etagString + "</scrip><userid>" + inUserID + "</userid><parent>" + parentFolderID
                + "</parent><find>" + SimpleBase64.Encode(name) + "</find>" + (type == FItemType.unknown ? "" : "<type>" + (type == FItemType.File ? "system.file" : "system.folder") + "</type>")
                + (isG ? "<isgroupaware>1</isgroupaware>" : "") + "</propfind>";
            // runUserID, not the folder owner, is reported as the UID if status 2 raises the
            // event.
            XmlNode node = Reply(postData(infoRelayURL + "/find/propfind/", body, isG), "propfind", runUserID, ref ret.status);
            if (node == null || ret.status != "0") return ret;
            ret.FID = Text(node, "id");
            ret.uid = Text(node, "uid");
            // Any type other than "system.folder", including a missing one, reads as File.
            ret.FType = Text(node, "type") == "system.folder" ? FItemType.Folder : FItemType.File;
            return ret;
        }

        /// <summary>Folders shared with the user: type "projectspace" lists project spaces; OnlyForMe only the user's own.</summary>
        public ListACLsReturn API_ListACLs(string inType, string inEntryID, bool isCircle, string inUserID, string inToken, ACLType aclType, bool isAuth)
        {
            ListACLsReturn ret = new ListACLsReturn();
            string body = "<listacls><token>" + inToken + "</token><userid>" + inUserID + "</userid>" + (isCircle ? "<clientset>circle</clientset>" : "")
                + (string.IsNullOrEmpty(inType) ? "" : "<type>" + inType + "</type>") + (aclType == ACLType.OnlyForMe ? "<onlyforme>1</onlyforme>" : "") + "</listacls>";
            // isAuth alone decides whether the request is signed.
            XmlNode node = Reply(postData(infoRelayURL + "/groupawareentry/listacls/", body, isAuth), "listacls", inUserID, ref ret.state);
            if (node == null || ret.state != "0") return ret;
            foreach (XmlNode e in node.SelectNodes("entry"))
                ret.AclLists.Add(new AclReturn { isFolder = Text(e, "isfolder") == "1", used = ToLong(Text(e, "used")), quota = ToLong(Text(e, "quota")) });
            return ret;
        }

        public GetEntryInfoReturn API_GetEntryInfo(string inUserID, string inToken, string fileID, FItemType type)
        {
            GetEntryInfoReturn ret = new GetEntryInfoReturn();
            // Anything other than File, including unknown, is asked for as a folder.
            XmlNode node = Reply(GetEntryInfo(inUserID, inToken, fileID, type != FItemType.File), "getentryinfo", inUserID, ref ret.status);
            if (node == null || ret.status != "0") return ret;
            // filesize is used when that element exists, with size as the fallback.
            ret.FSize = ToLong(node.SelectSingleNode("filesize") != null ? Text(node, "filesize") : Text(node, "size"));
            ret.LastWriteTime = Text(node, "attribute/lastwritetime");
            ret.headversion = ToLong(Text(node, "headversion"));
            return ret;
        }

        /// <summary>Folder details with the token given to init.</summary>
        public FolderInfoReturn GetFolderInfo(string folderID, string inUserID)
        {
            FolderInfoReturn ret = new FolderInfoReturn();
            // Uses the token stored by init instead of a token passed in, unlike API_GetEntryInfo.
            XmlNode node = Reply(GetEntryInfo(inUserID, tokenString, folderID, true), "getentryinfo", inUserID, ref ret.status);
            if (node == null || ret.status != "0") return ret;
            ret.Folderdisplay_BASE64 = Text(node, "display");
            ret.createdtime = Text(node, "createdtime");
            ret.isbackup = Text(node, "isbackup") == "1";
            ret.isgroupaware = Text(node, "isgroupaware") == "1";
            return ret;
        }

        private string GetEntryInfo(string inUserID, string inToken, string id, bool isFolder)
        {
            // Any user other than commandUserID makes the request group-aware and signed.
            bool isG = inUserID != commandUserID;
            return postData(infoRelayURL + "/fsentry/getentryinfo/", "<getentryinfo><token>" + inToken + "</token><scrip>" + etagString + "</scrip><entryid>" + id
                + "</entryid><isfolder>" + (isFolder ? "1" : "0") + "</isfolder>" + (isG ? "<isgroupaware>1</isgroupaware>" : "") + "</getentryinfo>", isG);
        }

        /// <summary>Removes a file or folder; returns the reply's status ("" when no reply came).</summary>
        public string API_DeleteFitem(string inUserID, string fid, bool isFolder, bool isGW)
        {
            // Stays "" when no reply came or it did not parse, because Reply leaves status
            // untouched on exceptions.
            string status = "";
            string body = "<remove><token>" + tokenString + "</token><scrip>" + etagString + "</scrip><userid>" + inUserID + "</userid><id>" + fid + "</id>"
                + (isGW ? "<isgroupaware>1</isgroupaware>" : "") + "</remove>";
            // Folders and files have separate remove endpoints.
            XmlNode node = Reply(postData(infoRelayURL + (isFolder ? "/folder/remove/" : "/file/remove/"), body, isGW), "remove", inUserID, ref status);
            // Adopts the scrip the server returns, so later requests send the updated value.
            if (node != null && node.SelectSingleNode("scrip") != null) etagString = Text(node, "scrip");
            return status;
        }

        /// <summary>Parses a reply whose root is the command name; sets status and raises ThresholdReached on 2.</summary>
        private XmlNode Reply(string reply, string root, string uid, ref string status)
        {
            // Traced outcomes: unparsable text logs and returns null with status unchanged. A
            // parsed reply without the root returns null with status "". Otherwise status is the
            // status element's text.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNode node = doc.SelectSingleNode(root);
                status = Text(node, "status");
                // Only "2" raises ThresholdReached. Other error statuses are left to the caller.
                if (status == "2") OnStatus2(infoRelayURL + "/" + root, uid);
                return node;
            }
            catch (Exception ex)
            {
                log.writeLog2("InfoRelay " + root + " reply err:" + ex.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Missing nodes and null parents both give "", so callers compare strings without null
        /// checks.
        /// </summary>
        private static string Text(XmlNode node, string path) => node?.SelectSingleNode(path)?.InnerText ?? "";

        /// <summary>
        /// A failed parse returns 0, so an empty or non-numeric element reads as 0.
        /// </summary>
        private static long ToLong(string s) => long.TryParse(s, out long v) ? v : 0;

        /// <summary>
        /// Same transport as Form1.postData: POST when there is a body, else GET; a reply with a
        /// status ends the loop, a thrown request is tried again.
        /// </summary>
        public string postData(string rUrl, string dataStr, bool isgroupaware = false)
        {
            // A body with an empty userid element is refused before any network call and returns
            // "". Lower-casing makes the match case-insensitive.
            if (dataStr.ToLowerInvariant().IndexOf("<userid></userid>") >= 0)
            {
                log.writeLog2("InfoRelay postData " + rUrl + " userid is null", true);
                return "";
            }
            string backStr = "";
            // retry runs from 0 to command4901RetryMax inclusive, so the request is attempted
            // command4901RetryMax + 1 times.
            for (int retry = 0; retry <= command4901RetryMax; retry++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(rUrl);
                    request.Method = dataStr.Length > 0 ? "POST" : "GET";
                    AddHeaders(request, isgroupaware);
                    // Timed from before the body is written, so the recorded delta covers both
                    // upload and reply.
                    DateTime start = DateTime.Now;
                    if (dataStr.Length > 0)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(dataStr);
                        request.ContentLength = bytes.Length;
                        using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    }
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        backStr = sr.ReadToEnd();
                    // These fields are updated only on success, so a request that throws leaves
                    // the previous values for the next Cookie.
                    LastActionC.lastActionDelta = (long)(DateTime.Now - start).TotalMilliseconds;
                    LastActionC.lastActionCommand = rUrl;
                    LastActionC.lastActionLength = dataStr.Length;
                    // Logs only replies that contain a status element that is neither 0 nor 2.
                    // Replies with no status element are not logged.
                    if (backStr.IndexOf("<status>") >= 0 && backStr.IndexOf("<status>0</status>") < 0 && backStr.IndexOf("<status>2</status>") < 0)
                        log.writeLog2("InfoRelay postData error url:" + rUrl + " return: " + backStr, true);
                    // Any reply that arrives ends the loop, whatever its status.
                    return backStr;
                }
                catch (Exception ex)
                {
                    log.writeLog2("InfoRelay postData error:" + rUrl + " - " + ex.Message, true);
                    backStr = "";
                }
                // No pause follows the last attempt.
                if (retry < command4901RetryMax) Thread.Sleep(command4901RetryInt * 1000);
            }
            // Reached only when every attempt threw, so the result is "".
            return backStr;
        }

        private void AddHeaders(WebRequest request, bool withAuthorization)
        {
            // Added only for signed calls: the group-aware and auth flags passed by the callers,
            // and always for REST browse.
            if (withAuthorization) request.Headers.Add("Authorization", makeAuthorizeString());
            // Carries the previous request's command, time, delta and length, along with device
            // and OS details and the sequence ID.
            request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + LastActionC.lastActionCommand + ";t=" + LastActionC.lastActionTime + ";d=" + LastActionC.lastActionDelta
                + ";l=" + LastActionC.lastActionLength + ";c=0;v=" + versionString + ";BRIVETIX_MANU=" + SystemManufacturer + ";BRIVETIX_PROD=" + SystemModel
                + ";OS_VER=" + Environment.OSVersion.Version.Major + " " + Environment.OSVersion.Version.Minor + ";sid=" + sequenceID);
            request.Headers.Add("x-asc-sid", sequenceID);
            request.Headers.Add("x-asc-os-version", WebRelay.GetWindowsVersionName());
            request.Headers.Add("x-asc-sid-version", versionString);
            string name = Environment.MachineName;
            // Machine names longer than 20 characters are cut to their first 20 before UTF-8 and
            // Base64 encoding.
            request.Headers.Add("x-asc-device-name", Convert.ToBase64String(Encoding.UTF8.GetBytes(name.Length > 20 ? name.Substring(0, 20) : name)));
            request.Headers.Add("x-asc-device-maker", SystemManufacturer);
            request.Headers.Add("x-asc-device-model", SystemModel);
        }

        /// <summary>HMAC-SHA1 header signed with the program key given to init (as WebRelay.makeAuthorizeString).</summary>
        public string makeAuthorizeString()
        {
            // The same timestamp serves as both nonce and timestamp, in the header and in the
            // signed string.
            string timestamp = Convert.ToString(WebRelay.GetTimestamp(DateTime.UtcNow));
            // The signed string is URL-encoded with upper-case escapes and then hashed with
            // stringProgKey as the HMAC key.
            string signature = WebRelay.doHMacSH1(WebRelay.UrlEncodeUpperCase("nonce=" + timestamp + "&signature_method=HMAC-SHA1&timestamp=" + timestamp), stringProgKey);
            return "signature_method=\"HMAC-SHA1\",timestamp=\"" + timestamp + "\",nonce=\"" + timestamp + "\",signature=\"" + signature + "\"";
        }
    }
}
