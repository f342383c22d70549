/*
 * Defines shell-notification, file-attribute, service-state and access-token constants and structs
 * for Form1, plus a constructor that turns a server "browse" XML reply into a directory listing.
 * The constructor parses the reply, then updates the FITEM_OP item cache: a full listing clears
 * the directory's cached entries and a single-name lookup removes just that path. Folder elements
 * are processed first, then file elements. Each one updates or replaces a cache entry keyed by its
 * full path and, unless filtered out, becomes a FileInformation in files. Folder entries use the
 * cache with the flag false and file entries with true. For files, privileges from the reply or
 * from the parent decide whether the file is listed read-only.
 */
namespace RalvoRio;

public partial class Form1 : System.Windows.Forms.Form
{
    /// <summary>
    /// The low values are item-type codes. SHCNF_FLUSH and SHCNF_FLUSHNOWAIT are separate higher
    /// bits that are added to a type code rather than replacing it.
    /// </summary>
    private enum HChangeNotifyFlags
    {
        SHCNF_DWORD = 3,
        SHCNF_IDLIST = 0,
        SHCNF_PATHA = 1,
        SHCNF_PATHW = 5,
        SHCNF_PRINTERA = 2,
        SHCNF_PRINTERW = 6,
        SHCNF_FLUSH = 4096,
        SHCNF_FLUSHNOWAIT = 8192
    }

    /// <summary>
    /// Each basic code is a single bit. The last three are masks built by OR-ing listed members:
    /// SHCNE_DISKEVENTS 145439 = 131072 + 8192 + 4096 + 2048 + 31, and SHCNE_ALLEVENTS is
    /// int.MaxValue, every bit below the sign bit.
    /// </summary>
    private enum HChangeNotifyEventID
    {
        SHCNE_RENAMEITEM = 1,
        SHCNE_CREATE = 2,
        SHCNE_DELETE = 4,
        SHCNE_MKDIR = 8,
        SHCNE_RMDIR = 16,
        SHCNE_MEDIAINSERTED = 32,
        SHCNE_MEDIAREMOVED = 64,
        SHCNE_DRIVEREMOVED = 128,
        SHCNE_DRIVEADD = 256,
        SHCNE_NETSHARE = 512,
        SHCNE_NETUNSHARE = 1024,
        SHCNE_ATTRIBUTES = 2048,
        SHCNE_UPDATEDIR = 4096,
        SHCNE_UPDATEITEM = 8192,
        SHCNE_SERVERDISCONNECT = 16384,
        SHCNE_UPDATEIMAGE = 32768,
        SHCNE_DRIVEADDGUI = 65536,
        SHCNE_RENAMEFOLDER = 131072,
        SHCNE_FREESPACE = 262144,
        SHCNE_EXTENDED_EVENT = 67108864,
        SHCNE_ASSOCCHANGED = 134217728,
        SHCNE_DISKEVENTS = 145439,
        SHCNE_GLOBALEVENTS = 201687520,
        SHCNE_ALLEVENTS = 2147483647
    }

    /// <summary>
    /// Bit values meant to be OR-ed together, for example a hidden read-only directory is 1 + 2 +
    /// 16 = 19. The numbers match the Windows FILE_ATTRIBUTE_* constants.
    /// </summary>
    private enum CBFS_Attributes
    {
        FILE_SYS_ATTR_READ_ONLY = 1,
        FILE_SYS_ATTR_HIDDEN = 2,
        FILE_SYS_ATTR_SYSTEM = 4,
        FILE_SYS_ATTR_DIRECTORY = 16,
        FILE_SYS_ATTR_ARCHIVE = 32,
        FILE_SYS_ATTR_NORMAL = 128,
        FILE_SYS_ATTR_TEMPORARY = 256,
        FILE_SYS_ATTR_SPARSE_FILE = 512,
        FILE_SYS_ATTR_REPARSE_POINT = 1024,
        FILE_SYS_ATTR_COMPRESSED = 2048,
        FILE_SYS_ATTR_OFFLINE = 4096,
        FILE_SYS_ATTR_NOT_CONTENT_INDEXED = 8192,
        FILE_SYS_ATTR_ENCRYPTED = 16384,
        FILE_SYS_ATTR_VIRTUAL = 65536,
        FILE_SYS_ATTR_RECALL_ON_OPEN = 262144
    }

    public struct requestToken_return
    {
        public string token;

        public string token_en;

        public string status;

        public string refreshticket;
    }

    private struct tempTopXmlV
    {
        public System.DateTime GetXMLTime;

        public string TopXml;
    }

    public partial class DirectoryEnumerationContext
    {
        private static readonly System.DateTime default_access_time = new System.DateTime(2008, 5, 1);

        /// <summary>
        /// Fills files from responseXML and updates the cache in FITEM_OP as a side effect. Mask
        /// "*" lists the whole directory; any other Mask names a single entry. folderBrowseID
        /// decides privilege handling: "top" sets none, "co" or "ps" read privilege from each
        /// element, and any other id inherits ParentIsG and, when needed, ParentPrivilege.
        /// </summary>
        public DirectoryEnumerationContext(string responseXML, string Mask, ref OP_FItem inFITEM_OP, string directory, string folderBrowseID, string inUserId, string inTeamFolderId, string inTeamAdminId, string ParentPrivilege, bool ParentIsG)
        {
            teamFolderAdmin = inTeamAdminId;
            teamFolderID = inTeamFolderId;
            FITEM_OP = inFITEM_OP;
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            System.Xml.XmlNodeList? xmlNodeList;
            System.Xml.XmlNodeList? xmlNodeList2 = null;
            System.Xml.XmlNodeList? xmlNodeList3 = null;
            // Created before parsing, so every early return below still leaves an empty, non-null
            // list.
            files = new System.Collections.ArrayList();
            try
            {
                // Malformed XML is logged. Construction then ends with files empty and the cache
                // untouched.
                xmlDocument.LoadXml(responseXML);
            }
            catch (System.Exception ex)
            {
                Obsaza.Utility.log.writeLog2("DirectoryEnumerationContext err:" + ex.Message, true);
                return;
            }
            // SelectNodes on the document matches only a root element named browse. Any other root
            // ends construction with an empty listing and no cache change.
            xmlNodeList = xmlDocument.SelectNodes("browse");
            if (xmlNodeList == null || xmlNodeList.Count == 0)
            {
                return;
            }
            if (xmlNodeList.Item(0).SelectNodes("scrip") != null && xmlNodeList.Item(0).SelectNodes("scrip").Count != 0)
            {
                _ = xmlNodeList.Item(0).SelectNodes("scrip").Item(0).InnerText;
            }
            // The file and folder lists stay null when the reply has none of that element. The
            // loops below test for null, and ClearPartSubItemListByPath receives them as they are.
            if (xmlNodeList.Item(0).SelectNodes("file") != null && xmlNodeList.Item(0).SelectNodes("file").Count != 0)
            {
                xmlNodeList2 = xmlNodeList.Item(0).SelectNodes("file");
            }
            if (xmlNodeList.Item(0).SelectNodes("folder") != null && xmlNodeList.Item(0).SelectNodes("folder").Count != 0)
            {
                xmlNodeList3 = xmlNodeList.Item(0).SelectNodes("folder");
            }
            string text;
            // A full listing hands both lists to ClearPartSubItemListByPath before any entry is
            // added below. A single-name lookup instead drops the cached entry for that one path,
            // so it is rebuilt from this reply.
            if (Mask == "*")
            {
                FITEM_OP.ClearPartSubItemListByPath(directory, xmlNodeList2, xmlNodeList3);
            }
            else
            {
                // Joins paths without doubling the separator at the root: directory "\" with Mask
                // "a.txt" gives "\a.txt", while "\Docs" gives "\Docs\a.txt". The same rule builds
                // every path below.
                if (directory == "\\")
                {
                    text = directory + Mask;
                }
                else
                {
                    text = directory + "\\" + Mask;
                }
                FITEM_OP.OP_Fitem_Remove(text);
                text = "";
            }
            string text4 = "";
            try
            {
                // Folder pass. An exception that escapes an iteration leaves this loop and skips
                // the remaining folders, but the file pass below still runs because it has its own
                // try.
                if (xmlNodeList3!=null ? xmlNodeList3.Count > 0 : false)
                {
                    string text2 = "";
                    long num = 0L;
                    for (int i = 0; i <= xmlNodeList3.Count - 1; i++)
                    {
                        if (xmlNodeList3.Item(i).SelectNodes("display") != null && xmlNodeList3.Item(i).SelectNodes("display").Count != 0)
                        {
                            // The display element holds the name in a form decoded by
                            // SimpleBase64. The decoded text is used both as the path segment and
                            // as the listed FileName.
                            text4 = Obsaza.Utility.SimpleBase64.Decode(xmlNodeList3.Item(i).SelectNodes("display").Item(0).InnerText);
                        }
                        if (directory == "\\")
                        {
                            text = directory + text4;
                        }
                        else
                        {
                            text = directory + "\\" + text4;
                        }
                        string text5 = "";
                        if (xmlNodeList3.Item(i).SelectNodes("uid") != null && xmlNodeList3.Item(i).SelectNodes("uid").Count != 0)
                        {
                            text5 = xmlNodeList3.Item(i).SelectNodes("uid").Item(0).InnerText;
                        }
                        if (xmlNodeList3.Item(i).SelectNodes("id") != null && xmlNodeList3.Item(i).SelectNodes("id").Count != 0)
                        {
                            text2 = xmlNodeList3.Item(i).SelectNodes("id").Item(0).InnerText;
                        }
                        itemStorage itemStorage;
                        // Every cache call for folder entries passes false; the file pass below
                        // passes true.
                        if (!FITEM_OP.OP_Fitem_Contains(text, false))
                        {
                            itemStorage = new itemStorage();
                        }
                        else
                        {
                            itemStorage = FITEM_OP.OP_Fitem_Get(text, false);
                        }
                        itemStorage.NameInServer = text4;
                        try
                        {
                            itemStorage.id = text2;
                            itemStorage.parentFolderid = folderBrowseID;
                            // A uid from the reply wins. Without one, GetFitemUserID derives the
                            // owner from the browse id, the caller's user id and the folder id.
                            if (string.IsNullOrEmpty(text5))
                            {
                                itemStorage.userId = GetFitemUserID(folderBrowseID, inUserId, itemStorage.id);
                            }
                            else
                            {
                                itemStorage.userId = text5;
                            }
                            itemStorage.type = "FOLDER";
                            // lastFolderBrowseTime goes back to 0 each time this folder is
                            // refreshed from a parent listing.
                            itemStorage.lastFolderBrowseTime = 0L;
                            itemStorage.isEncrypted = "0";
                            if (xmlNodeList3.Item(i).SelectNodes("isencrypted") != null && xmlNodeList3.Item(i).SelectNodes("isencrypted").Count != 0)
                            {
                                itemStorage.isEncrypted = xmlNodeList3.Item(i).SelectNodes("isencrypted").Item(0).InnerText;
                            }
                            itemStorage.isSharing = "";
                            if (xmlNodeList3.Item(i).SelectNodes("isharing") != null && xmlNodeList3.Item(i).SelectNodes("isharing").Count != 0)
                            {
                                itemStorage.isSharing = xmlNodeList3.Item(i).SelectNodes("isharing").Item(0).InnerText;
                            }
                            num = 0L;
                            // treesize becomes both the cached size and the listed Length. A
                            // missing or non-numeric value gives 0.
                            if (xmlNodeList3.Item(i).SelectNodes("treesize") != null && xmlNodeList3.Item(i).SelectNodes("treesize").Count != 0 && IsNumeric(xmlNodeList3.Item(i).SelectNodes("treesize").Item(0).InnerText))
                            {
                                num = System.Convert.ToInt64(xmlNodeList3.Item(i).SelectNodes("treesize").Item(0).InnerText);
                            }
                            itemStorage.size = num;
                            // The default is set first and replaced only when attribute has text
                            // and contains lastaccesstime. That value is not passed through
                            // IsNumeric, so a non-numeric one throws into the empty catch below.
                            // The cache update for this folder is then skipped, but the folder is
                            // still listed with the default time.
                            itemStorage.lastAccessTime = System.Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                            System.Xml.XmlNodeList? xmlNodeList4 = null;
                            if (xmlNodeList3.Item(i).SelectNodes("attribute") != null && xmlNodeList3.Item(i).SelectNodes("attribute").Count != 0 && !string.IsNullOrEmpty(xmlNodeList3.Item(i).SelectNodes("attribute").Item(0).InnerText))
                            {
                                xmlNodeList4 = xmlNodeList3.Item(i).SelectNodes("attribute");
                                if (xmlNodeList4.Item(0).SelectNodes("lastaccesstime").Count > 0)
                                {
                                    itemStorage.lastAccessTime = System.Convert.ToUInt32(xmlNodeList4.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText);
                                }
                            }
                            // A missing, empty or non-numeric filesizelimit is stored as -1.
                            // Otherwise the number is used, so "1048576" becomes 1048576.
                            if (xmlNodeList3.Item(i).SelectNodes("filesizelimit").Count <= 0 || string.IsNullOrEmpty(xmlNodeList3.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) || !IsNumeric(xmlNodeList3.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                            {
                                itemStorage.Filesizelimit = -1L;
                            }
                            else
                            {
                                itemStorage.Filesizelimit = System.Convert.ToInt64(xmlNodeList3.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                            }
                            // For "top", no privilege, isRootFolderisG or contributor value is
                            // touched. "co" and "ps" set isRootFolderisG and read Privilege
                            // straight from the element; other ids take ParentIsG and read only
                            // entitymode.
                            if (!(folderBrowseID == "top"))
                            {
                                if (folderBrowseID == "co" || folderBrowseID == "ps")
                                {
                                    itemStorage.isRootFolderisG = true;
                                    if (xmlNodeList3.Item(i).SelectNodes("Privilege") != null && xmlNodeList3.Item(i).SelectNodes("Privilege").Count != 0)
                                    {
                                        itemStorage.Privilege = xmlNodeList3.Item(i).SelectNodes("Privilege").Item(0).InnerText;
                                    }
                                    if (xmlNodeList3.Item(i).SelectNodes("entitymode") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Count != 0)
                                    {
                                        if (xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Count != 0)
                                        {
                                            itemStorage.contributor_contributor = xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Item(0).InnerText;
                                        }
                                        if (xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Count != 0)
                                        {
                                            itemStorage.contributor_teamMember = xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Item(0).InnerText;
                                        }
                                    }
                                }
                                else
                                {
                                    itemStorage.isRootFolderisG = ParentIsG;
                                    if (xmlNodeList3.Item(i).SelectNodes("entitymode") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Count != 0)
                                    {
                                        if (xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Count != 0)
                                        {
                                            itemStorage.contributor_contributor = xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Item(0).InnerText;
                                        }
                                        if (xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember") != null && xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Count != 0)
                                        {
                                            itemStorage.contributor_teamMember = xmlNodeList3.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Item(0).InnerText;
                                        }
                                    }
                                    // ParentPrivilege is copied only when entitymode did not
                                    // supply both contributor and teamMember, and only when
                                    // ParentPrivilege is non-empty. Otherwise Privilege keeps
                                    // whatever value it had.
                                    if (string.IsNullOrEmpty(itemStorage.contributor_contributor) || string.IsNullOrEmpty(itemStorage.contributor_teamMember))
                                    {
                                        if (!string.IsNullOrEmpty(ParentPrivilege))
                                        {
                                            itemStorage.Privilege = ParentPrivilege;
                                        }
                                    }
                                }
                            }
                            // Merge into the cache. A new path is added. An entry with the same id
                            // and parentFolderid gets the fresh values copied onto it. An entry
                            // with another id means the path now names a different folder, so the
                            // old entry is removed unless isFileOpen is set, and the new one is
                            // added.
                            if (!FITEM_OP.OP_Fitem_Contains(text, false))
                            {
                                FITEM_OP.OP_Fitem_Add(text, itemStorage, false);
                            }
                            else
                            {
                                itemStorage itemStorage2 = FITEM_OP.OP_Fitem_Get(text, false);
                                if (itemStorage2.id == itemStorage.id && itemStorage2.parentFolderid == itemStorage.parentFolderid)
                                {
                                    itemStorage2.userId = itemStorage.userId;
                                    itemStorage2.type = itemStorage.type;
                                    itemStorage2.lastFolderBrowseTime = itemStorage.lastFolderBrowseTime;
                                    itemStorage2.lastAccessTime = itemStorage.lastAccessTime;
                                    itemStorage2.Privilege = itemStorage.Privilege;
                                    itemStorage2.Filesizelimit = itemStorage.Filesizelimit;
                                }
                                else
                                {
                                    itemStorage itemStorage3 = FITEM_OP.OP_Fitem_Get(text, false);
                                    if (itemStorage3 != null && !itemStorage3.isFileOpen)
                                    {
                                        FITEM_OP.OP_Fitem_Remove(text);
                                    }
                                    FITEM_OP.OP_Fitem_Add(text, itemStorage, false);
                                }
                            }
                        }
                        catch
                        {
                        }
                        // A folder whose id is "one.my.share" stays in the cache but is left out
                        // of the listing.
                        if (xmlNodeList3.Item(i).SelectNodes("id").Item(0).InnerText != "one.my.share")
                        {
                            FileInformation item = new FileInformation
                            {
                                Attributes = System.IO.FileAttributes.Directory
                            };
                            long num2 = 0L;
                            long num3 = 0L;
                            // Converts seconds to ticks: multiply by 10,000,000 ticks per second
                            // and add unix_start_time.Ticks. For example, lastAccessTime 60 gives
                            // a moment one minute after unix_start_time. num3 is zero, so the
                            // seconds are used unchanged. Creation, access and write times all
                            // take this one value.
                            num2 = (long)(itemStorage.lastAccessTime + num3) * 10000000L + unix_start_time.Ticks;
                            System.DateTime dateTime = new System.DateTime(num2);
                            item.CreationTime = dateTime;
                            item.LastAccessTime = dateTime;
                            item.LastWriteTime = dateTime;
                            item.Length = num;
                            item.FileName = text4;
                            // Each folder name is listed once: a FileInformation whose FileName is
                            // already in files is not added again. The scan walks the whole list
                            // for every folder.
                            bool flag = false;
                            for (int j = 0; j < files.Count; j++)
                            {
                                if (((FileInformation)files[j]).FileName == item.FileName)
                                {
                                    flag = true;
                                }
                            }
                            if (!flag)
                            {
                                files.Add(item);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                if (xmlNodeList2 !=null? xmlNodeList2.Count > 0 : false)
                {
                    string text2 = text4;
                    string text3 = "";
                    long num4 = 0L;
                    System.Xml.XmlNodeList? xmlNodeList5 = null;
                    for (int i = 0; i <= xmlNodeList2.Count - 1; i++)
                    {
                        // The owner starts as RuningUserID and is replaced by uid when that
                        // element exists. GetFitemUserID below therefore runs only when uid is
                        // present but empty, or when uid is absent and RuningUserID is empty.
                        string text6 = RuningUserID;
                        if (xmlNodeList2.Item(i).SelectNodes("uid") != null && xmlNodeList2.Item(i).SelectNodes("uid").Count != 0)
                        {
                            text6 = xmlNodeList2.Item(i).SelectNodes("uid").Item(0).InnerText;
                        }
                        text3 = "";
                        num4 = 0L;
                        if (xmlNodeList2.Item(i).SelectNodes("id") != null && xmlNodeList2.Item(i).SelectNodes("id").Count != 0)
                        {
                            text3 = xmlNodeList2.Item(i).SelectNodes("id").Item(0).InnerText;
                        }
                        if (xmlNodeList2.Item(i).SelectNodes("display") != null && xmlNodeList2.Item(i).SelectNodes("display").Count != 0)
                        {
                            text2 = Obsaza.Utility.SimpleBase64.Decode(xmlNodeList2.Item(i).SelectNodes("display").Item(0).InnerText);
                        }
                        num4 = 0L;
                        // filesize overrides size when both are numeric, so size "10" with
                        // filesize "12" gives 12. With neither element, the length is 0.
                        if (xmlNodeList2.Item(i).SelectNodes("size") != null && xmlNodeList2.Item(i).SelectNodes("size").Count != 0 && IsNumeric(xmlNodeList2.Item(i).SelectNodes("size").Item(0).InnerText))
                        {
                            num4 = System.Convert.ToInt64(xmlNodeList2.Item(i).SelectNodes("size").Item(0).InnerText);
                        }
                        if (xmlNodeList2.Item(i).SelectNodes("filesize") != null && xmlNodeList2.Item(i).SelectNodes("filesize").Count != 0 && IsNumeric(xmlNodeList2.Item(i).SelectNodes("filesize").Item(0).InnerText))
                        {
                            num4 = System.Convert.ToInt64(xmlNodeList2.Item(i).SelectNodes("filesize").Item(0).InnerText);
                        }
                        // Unlike folders, each file starts from a fresh itemStorage. The cache
                        // merge below decides whether it replaces or updates the cached entry.
                        itemStorage itemStorage = new itemStorage
                        {
                            NameInServer = text2,
                            parentFolderid = folderBrowseID,
                            id = text3
                        };
                        if (string.IsNullOrEmpty(text6))
                        {
                            itemStorage.userId = GetFitemUserID(folderBrowseID, inUserId, itemStorage.id);
                        }
                        else
                        {
                            itemStorage.userId = text6;
                        }
                        itemStorage.type = "FILE";
                        itemStorage.size = num4;
                        itemStorage.isEncrypted = "0";
                        if (xmlNodeList2.Item(i).SelectNodes("isencrypted") != null && xmlNodeList2.Item(i).SelectNodes("isencrypted").Count != 0)
                        {
                            itemStorage.isEncrypted = xmlNodeList2.Item(i).SelectNodes("isencrypted").Item(0).InnerText;
                        }
                        // Uses the same -1 fallback for a missing, empty or non-numeric
                        // filesizelimit as the folder pass.
                        if (xmlNodeList2.Item(i).SelectNodes("filesizelimit").Count <= 0 || string.IsNullOrEmpty(xmlNodeList2.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) || !IsNumeric(xmlNodeList2.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                        {
                            itemStorage.Filesizelimit = -1L;
                        }
                        else
                        {
                            itemStorage.Filesizelimit = System.Convert.ToInt64(xmlNodeList2.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                        }
                        // Applies the same "top" / "co" / "ps" / other branching as for folders,
                        // including inheriting ParentPrivilege when either contributor value is
                        // missing.
                        if (!(folderBrowseID == "top"))
                        {
                            if (folderBrowseID == "co" || folderBrowseID == "ps")
                            {
                                itemStorage.isRootFolderisG = true;
                                if (xmlNodeList2.Item(i).SelectNodes("Privilege") != null && xmlNodeList2.Item(i).SelectNodes("Privilege").Count != 0)
                                {
                                    itemStorage.Privilege = xmlNodeList2.Item(i).SelectNodes("Privilege").Item(0).InnerText;
                                }
                                if (xmlNodeList2.Item(i).SelectNodes("entitymode") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Count != 0)
                                {
                                    if (xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Count != 0)
                                    {
                                        itemStorage.contributor_contributor = xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Item(0).InnerText;
                                    }
                                    if (xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Count != 0)
                                    {
                                        itemStorage.contributor_teamMember = xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Item(0).InnerText;
                                    }
                                }
                            }
                            else
                            {
                                itemStorage.isRootFolderisG = ParentIsG;
                                if (xmlNodeList2.Item(i).SelectNodes("entitymode") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Count != 0)
                                {
                                    if (xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Count != 0)
                                    {
                                        itemStorage.contributor_contributor = xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("contributor").Item(0).InnerText;
                                    }
                                    if (xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember") != null && xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Count != 0)
                                    {
                                        itemStorage.contributor_teamMember = xmlNodeList2.Item(i).SelectNodes("entitymode").Item(0).SelectNodes("teamMember").Item(0).InnerText;
                                    }
                                }
                                if (string.IsNullOrEmpty(itemStorage.contributor_contributor) || string.IsNullOrEmpty(itemStorage.contributor_teamMember))
                                {
                                    if (!string.IsNullOrEmpty(ParentPrivilege))
                                    {
                                        itemStorage.Privilege = ParentPrivilege;
                                    }
                                }
                            }
                        }
                        // lastFileOpenTime is reset and lastAccessTime defaulted. Here
                        // lastaccesstime is used only when it passes IsNumeric, so a bad value
                        // keeps the default instead of throwing.
                        itemStorage.lastFileOpenTime = 0L;
                        itemStorage.lastAccessTime = System.Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                        xmlNodeList5 = xmlNodeList2.Item(i).SelectNodes("attribute");
                        if (xmlNodeList5 != null && xmlNodeList5.Count != 0 && !string.IsNullOrEmpty(xmlNodeList5.Item(0).InnerText) && xmlNodeList5.Item(0).SelectNodes("lastaccesstime") != null && xmlNodeList5.Item(0).SelectNodes("lastaccesstime").Count != 0 && IsNumeric(xmlNodeList5.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText))
                        {
                            itemStorage.lastAccessTime = System.Convert.ToUInt32(xmlNodeList5.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText);
                        }
                        if (directory == "\\")
                        {
                            text = directory + text2;
                        }
                        else
                        {
                            text = directory + "\\" + text2;
                        }
                        // The same merge as for folders, but with the file flag true. A matching
                        // id and parent also refreshes size and lastFileOpenTime. When the path
                        // now names another file, the old entry is removed only if it is not open
                        // and has an empty replica_ID, and the new one is then added. Failures
                        // here are swallowed, so the file is still listed.
                        try
                        {
                            if (!FITEM_OP.OP_Fitem_Contains(text, true))
                            {
                                FITEM_OP.OP_Fitem_Add(text, itemStorage, true);
                            }
                            else
                            {
                                itemStorage itemStorage6 = FITEM_OP.OP_Fitem_Get(text, true);
                                if (itemStorage6.id == itemStorage.id && itemStorage6.parentFolderid == itemStorage.parentFolderid)
                                {
                                    itemStorage6.userId = itemStorage.userId;
                                    itemStorage6.type = itemStorage.type;
                                    itemStorage6.lastFolderBrowseTime = itemStorage.lastFolderBrowseTime;
                                    itemStorage6.lastAccessTime = itemStorage.lastAccessTime;
                                    itemStorage6.Privilege = itemStorage.Privilege;
                                    itemStorage6.lastFileOpenTime = itemStorage.lastFileOpenTime;
                                    itemStorage6.size = itemStorage.size;
                                    itemStorage6.Filesizelimit = itemStorage.Filesizelimit;
                                }
                                else
                                {
                                    try
                                    {
                                        itemStorage itemStorage7 = FITEM_OP.OP_Fitem_Get(text, true);
                                        if (itemStorage7 != null && !itemStorage7.isFileOpen && string.IsNullOrEmpty(itemStorage7.replica_ID))
                                        {
                                            FITEM_OP.OP_Fitem_Remove(text);
                                        }
                                        FITEM_OP.OP_Fitem_Add(text, itemStorage, true);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        // Entries with an empty name stay in the cache but are not listed.
                        if (!(text2 != ""))
                        {
                            continue;
                        }
                        FileInformation fileInformation = new FileInformation
                        {
                            Attributes = System.IO.FileAttributes.Normal
                        };
                        Function_Class.PrivilegeRight privilegeRight = new Function_Class.PrivilegeRight(true);
                        // Rights come from entitymode when both contributor values are set.
                        // Otherwise they come from ParentPrivilege, not from the entry's own
                        // Privilege.
                        privilegeRight = ((!string.IsNullOrEmpty(itemStorage.contributor_contributor) && !string.IsNullOrEmpty(itemStorage.contributor_teamMember)) ? FC.GetRightFromEntityMode(itemStorage.contributor_contributor, itemStorage.contributor_teamMember) : FC.GetRightFromPrivilege(ParentPrivilege, ""));
                        // The file's owner is checked against CanDelete and anyone else against
                        // CanDeleteT. Without that right, Attributes is replaced by ReadOnly
                        // rather than combined with it, so the Normal flag is dropped.
                        if (itemStorage.userId == RuningUserID)
                        {
                            if (!privilegeRight.CanDelete)
                            {
                                fileInformation.Attributes = System.IO.FileAttributes.ReadOnly;
                            }
                        }
                        else if (!privilegeRight.CanDeleteT)
                        {
                            fileInformation.Attributes = System.IO.FileAttributes.ReadOnly;
                        }
                        long num5 = 0L;
                        long num6 = 0L;
                        // Uses the same seconds-to-ticks conversion as the folder pass. num6 is
                        // zero.
                        num5 = (long)(itemStorage.lastAccessTime + num6) * 10000000L + unix_start_time.Ticks;
                        System.DateTime dateTime2 = new System.DateTime(num5);
                        fileInformation.CreationTime = dateTime2;
                        fileInformation.LastAccessTime = dateTime2;
                        fileInformation.LastWriteTime = dateTime2;
                        fileInformation.Length = num4;
                        fileInformation.FileName = text2;
                        // Files are appended without the duplicate-name check used for folders.
                        files.Add(fileInformation);
                    }
                }
            }
            catch
            {
            }
            // Reached only after both passes; the early returns above do not set mIndex.
            mIndex = 0;
        }
    }

    /// <summary>
    /// Numbered 1 through 7 in declaration order, matching the Windows service status codes from
    /// SERVICE_STOPPED (1) to SERVICE_PAUSED (7).
    /// </summary>
    public enum CBDriverState
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING,
        SERVICE_STOP_PENDING,
        SERVICE_RUNNING,
        SERVICE_CONTINUE_PENDING,
        SERVICE_PAUSE_PENDING,
        SERVICE_PAUSED
    }

    /// <summary>
    /// Sid is a native pointer to the SID, not the SID data, so it is only meaningful while the
    /// native buffer it came from is alive.
    /// </summary>
    public struct SID_AND_ATTRIBUTES
    {
        public nint Sid;

        public int Attributes;
    }

    public struct TOKEN_GROUPS
    {
        public int GroupCount;

        /// <summary>
        /// ByValArray with SizeConst 1 makes marshalling copy only the first SID_AND_ATTRIBUTES.
        /// When GroupCount is above 1, the other entries are not in Groups.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1)]
        public SID_AND_ATTRIBUTES[]? Groups;
    }

    private struct PropFind_Info
    {
        public System.DateTime APITime;

        public string? propFind_ID;

        public int propFind_FType;

        public string? propFind_UID;
    }

    /// <summary>
    /// TokenUser starts at 1 and each later member is one higher, so TokenOrigin is 17. This
    /// matches the Win32 TOKEN_INFORMATION_CLASS numbering used by GetTokenInformation.
    /// </summary>
    private enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
        TokenGroups,
        TokenPrivileges,
        TokenOwner,
        TokenPrimaryGroup,
        TokenDefaultDacl,
        TokenSource,
        TokenType,
        TokenImpersonationLevel,
        TokenStatistics,
        TokenRestrictedSids,
        TokenSessionId,
        TokenGroupsAndPrivileges,
        TokenSessionReference,
        TokenSandBoxInert,
        TokenAuditPolicy,
        TokenOrigin
    }

    private struct Return_GetOPUidToken
    {
        public string? UID;

        public string? TOKEN;

        public bool isG;
    }

    /// <summary>
    /// Same layout as the Win32 TOKEN_USER: a single SID_AND_ATTRIBUTES whose Sid points at the
    /// user's SID.
    /// </summary>
    private struct TOKEN_USER
    {
        public SID_AND_ATTRIBUTES User;
    }
}
