/*
 * Reconciles a client-side cache of server folder contents with one REST browse response and
 * builds the directory listing handed back to the caller. The DirectoryEnumerationContext
 * constructor first prunes stale cache entries through OP_FItem, then walks the response's XML
 * folder and file nodes. For each node it creates or refreshes an itemStorage record in the cache
 * and appends a FileInformation entry to its own files list. GetNextFileInfo then returns those
 * entries one at a time. Function_Class turns privilege strings into PrivilegeRight flags, which
 * decide whether a listed file is shown read-only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Permissions;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml;
using log4net;
using log4net.Config;
using Obsaza.Utility;
using System.Resources;
using Microsoft.VisualBasic;
using System.Linq;
using System.Security.Cryptography;

using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.Management;
using System.Web;
using Newtonsoft.Json;
using System.Diagnostics.Eventing.Reader;


namespace RalvoRio
{
    public partial class Form1 : Form
    {
        public partial class OP_FItem
        {
            /// <summary>
            /// Drops from the cache every child of inPathP that the server no longer reports, and
            /// keeps the children it does report. Names come from each node's "display" element,
            /// passed through SimpleBase64.Decode. Null for both lists means "nothing known", so
            /// every child is cleared. The pruned list is written back into PFolderChilditemList_DE
            /// under the fixed path.
            /// </summary>
            public void ClearPartSubItemListByPath(string inPathP, XmlNodeList fileNodes, XmlNodeList folderNodes)
            {
                // The path is normalized first, so the empty check and every dictionary lookup
                // below use the same form as the stored cache keys.
                inPathP = OP_Fitem_PathFix(inPathP);
                if (string.IsNullOrEmpty(inPathP.Trim())) return;

                // Non-short-circuit '&': both null checks always run. Only the case where both
                // lists are null takes the clear-everything branch.
                if (fileNodes == null & folderNodes == null)
                {
                    ClearSubItemListByPath(inPathP);
                }
                else
                {
                    try
                    {
                        // If exactly one list is null, reading its Count throws here. The catch
                        // logs "err 1" and returns, so the cache is left untouched. Two empty
                        // lists mean the server folder is empty, so all cached children are
                        // cleared.
                        if (fileNodes.Count + folderNodes.Count == 0)//目錄下無item
                        {
                            ClearSubItemListByPath(inPathP);//刪除全部Item
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.writeLog2("ClearSubItemListByPath_new path: " + inPathP + " err 1:" + ex.Message, true);
                        return;
                    }

                    try
                    {
                        if (folderNodes == null)
                        {
                            return;
                        }

                        int i;

                        string[] folderServerPath_Ary = new string[folderNodes.Count];
                        string inNameOnServer = "";
                        string tmpDeletAbleItemPath = "";
                        // This list is edited below and stored back at the end. It is the only
                        // child list the method rewrites.
                        ArrayList currentChildItemList = PFolderChilditemList_Get(inPathP);
                        ArrayList DeletAbleItemPathList = new ArrayList();
                        ArrayList folderServerPath_Have_Ary = new ArrayList();
                        ArrayList fileServerPath_Have_Ary = new ArrayList();

                        // Collects the full paths the server reports for subfolders. A node
                        // without a readable display element throws inside the inner try and is
                        // skipped silently, so it never protects a cached entry.
                        for (i = 0; i <= folderNodes.Count - 1; i++)
                        {
                            try
                            {
                                inNameOnServer = SimpleBase64.Decode(folderNodes.Item(i).SelectNodes("display").Item(0).InnerText);
                                // TrimEnd keeps the root from doubling its separator. A parent of
                                // "\\" plus name "A" gives "\\A", and a parent of "\\Docs" gives
                                // "\\Docs\\A". The result is fixed the same way as inPathP.
                                tmpDeletAbleItemPath = OP_Fitem_PathFix(inPathP.TrimEnd('\\') + "\\" + inNameOnServer);
                                if (!folderServerPath_Have_Ary.Contains(tmpDeletAbleItemPath))
                                    folderServerPath_Have_Ary.Add(tmpDeletAbleItemPath);
                            }
                            catch
                            { }
                        }

                        // Same collection for file nodes, kept in a separate list. A cached child
                        // survives if it appears in either list.
                        for (i = 0; i <= fileNodes.Count - 1; i++)
                        {
                            try
                            {
                                inNameOnServer = SimpleBase64.Decode(fileNodes.Item(i).SelectNodes("display").Item(0).InnerText);
                                tmpDeletAbleItemPath = OP_Fitem_PathFix(inPathP.TrimEnd('\\') + "\\" + inNameOnServer);
                                if (!fileServerPath_Have_Ary.Contains(tmpDeletAbleItemPath))
                                    fileServerPath_Have_Ary.Add(tmpDeletAbleItemPath);
                            }
                            catch
                            { }
                        }

                        // ArrayList.Contains compares strings with ordinal equality, so a cached
                        // path that differs only in letter case counts as absent and is removed.
                        // Each removed path is also dropped from both the folder and file
                        // dictionaries, if present.
                        foreach (var item in currentChildItemList)
                        {
                            if ((folderServerPath_Have_Ary.Contains(item.ToString())) | (fileServerPath_Have_Ary.Contains(item.ToString()))) {}
                            else
                            {
                                DeletAbleItemPathList.Add(item.ToString());
                                if (itemList_DE_FO.ContainsKey(item.ToString()))
                                    itemList_DE_FO.Remove(item.ToString());
                                if (itemList_DE_FI.ContainsKey(item.ToString()))
                                    itemList_DE_FI.Remove(item.ToString());
                            }
                        }

                        // Removal happens in a second pass. Changing currentChildItemList inside
                        // the foreach above would make the enumerator throw
                        // InvalidOperationException.
                        foreach (var item in DeletAbleItemPathList)
                        {
                            currentChildItemList.Remove(item);
                        }

                        // Example: fixed parent X, cached children X\\A and X\\old.txt, server
                        // reports folder A only. If the path fix leaves these strings unchanged,
                        // X\\old.txt is removed everywhere and the stored list becomes just X\\A.
                        PFolderChilditemList_DE[inPathP] = currentChildItemList;
                    }
                    catch (Exception ex)
                    {
                        log.writeLog2("ClearSubItemListByPath_new path: " + inPathP + " err 2:" + ex.Message, true);
                    }
                }
            }

            /// <summary>
            /// Every member has an explicit value, so casting to or from int maps file, folder,
            /// both and None to 0 through 3.
            /// </summary>
            public enum OP_FitemType
            {
                file = 0,
                folder = 1,
                both = 2,
                None  = 3
            }
        }

        public class Function_Class
        {
            /// <summary>
            /// Builds rights from the first character of inPrivilege read as one hex digit. From
            /// the high bit down, the four bits allow create, read, write and delete. Each cleared
            /// bit turns off both the own flag and the team (T) flag. Download is never cleared
            /// here. The result starts all true, so any early exit grants everything.
            /// </summary>
            public PrivilegeRight GetRightFromPrivilege(string inPrivilege, string inUserId)
            {
                PrivilegeRight inPrivilegeRight = new PrivilegeRight(true); // 'First pass, set privileges to AllTrues

                // A string of length 0 or 1 skips parsing and returns all rights. At least two
                // characters are needed, even though only the first is read.
                if (inPrivilege.Length > 1)
                {
                    try
                    {
                        // The user id is compared with RuningUserID case-insensitively under the
                        // invariant culture. A match keeps every right.
                        if ((inUserId.ToLower(System.Globalization.CultureInfo.InvariantCulture) ==
                             RuningUserID.ToLower(System.Globalization.CultureInfo.InvariantCulture)))
                        {
                            // 'i'm super master, have no need to set ....
                        }
                        else
                        {
                            // Example: "A3" takes 'A' = 10 = "1010", so create and write stay true
                            // while read and delete go false. A first character that is not a hex
                            // digit throws FormatException, which the empty catch swallows, so all
                            // rights stay true.
                            string binStr = Convert.ToString(Convert.ToInt64(inPrivilege.Substring(0, 1).ToUpper(), 16), 2);
                            // Convert.ToString drops leading zeros, so "3" would give "11". Left
                            // padding to "0011" keeps each right at a fixed position.
                            while (binStr.Length < 4)
                                binStr = "0" + binStr;

                            if ((binStr.Substring(0, 1) == "0"))
                            {
                                inPrivilegeRight.CanCreate = false;
                                inPrivilegeRight.CanCreateT = false;
                            }
                            if ((binStr.Substring(1, 1) == "0"))
                            {
                                //' object doesn't have right to READ
                                inPrivilegeRight.CanRead = false;
                                inPrivilegeRight.CanReadT = false;
                            }
                            if ((binStr.Substring(2, 1) == "0"))
                            {
                                //' object doesn't have right to WRITE
                                inPrivilegeRight.CanWrite = false;
                                inPrivilegeRight.CanWriteT = false;
                            }
                            if ((binStr.Substring(3, 1) == "0"))
                            {
                                //' object doesn't have right to DELETE
                                inPrivilegeRight.CanDelete = false;
                                inPrivilegeRight.CanDeleteT = false;
                            }
                        }
                    }

                    catch
                    {
                    }
                }

                return inPrivilegeRight;
            }

            /// <summary>
            /// Reads two decimal numbers: inEntityMode_C drives the own flags and inEntityMode_T
            /// drives the team (T) flags. Each is written in binary, padded to six digits, and
            /// positions 1 to 5 from the left map to download, create, read, write and delete. A
            /// "0" at a position clears that right.
            /// </summary>
            public PrivilegeRight GetRightFromEntityMode(string inEntityMode_C, string inEntityMode_T)
            {
                PrivilegeRight inPrivilegeRight = new PrivilegeRight(true); // 'First pass, set privileges to AllTrues

                // Both strings need at least one character. Otherwise every right stays true.
                if (inEntityMode_C.Length >= 1 && (!(inEntityMode_T.Length < 1)))
                {
                    try
                    {
                        // Both values are parsed before any flag is touched. A parse failure in
                        // either string is swallowed and leaves the result all true, never
                        // half-applied.
                        Int64 intValue_C = Convert.ToInt64(inEntityMode_C.ToUpper(), 10); //10进制
                        Int64 intValue_T = Convert.ToInt64(inEntityMode_T.ToUpper(), 10); //10进制

                        string binStr = Convert.ToString(intValue_C, 2);
                        string binStr_t = Convert.ToString(intValue_T, 2);
                        // Position 0 (value 32) is never read. Values of 64 or more give seven or
                        // more digits, so the fixed positions then read higher bits. Example: 64
                        // is "1000000", positions 1 to 5 are all "0", and all five rights are
                        // cleared.
                        while (binStr.Length < 6)
                            binStr = "0" + binStr;

                        while (binStr_t.Length < 6)
                            binStr_t = "0" + binStr_t;

                        // Example: "29" = 16+8+4+1 gives "11101", padded to "011101". Download,
                        // create, read and delete stay true, and position 4 clears write.
                        if ((binStr.Substring(1, 1) == "0"))
                        {
                            //' object doesn't have right to DOWNLOAD
                            inPrivilegeRight.CanDownload = false;
                        }
                        if ((binStr.Substring(2, 1) == "0"))
                        {
                            //' object doesn't have right to CREATE
                            inPrivilegeRight.CanCreate = false;
                        }
                        if ((binStr.Substring(3, 1) == "0"))
                        {
                            //' object doesn't have right to READ
                            inPrivilegeRight.CanRead = false;
                        }
                        if ((binStr.Substring(4, 1) == "0"))
                        {
                            //' object doesn't have right to WRITE
                            inPrivilegeRight.CanWrite = false;
                        }
                        if ((binStr.Substring(5, 1) == "0"))
                        {
                            //' object doesn't have right to DELETE
                            inPrivilegeRight.CanDelete = false;
                        }

                        // --------------Teams Privilege String-------------------

                        if ((binStr_t.Substring(1, 1) == "0"))
                        {
                            ////' object doesn't have right to DOWNLOAD
                            inPrivilegeRight.CanDownloadT = false;
                        }
                        // The team string uses the same positions as the own string above, but
                        // writes only to the T-suffixed flags.
                        if ((binStr_t.Substring(2, 1) == "0"))
                        {
                            ////' object doesn't have right to CREATE
                            inPrivilegeRight.CanCreateT = false;
                        }
                        if ((binStr_t.Substring(3, 1) == "0"))
                        {
                            ////' object doesn't have right to READ
                            inPrivilegeRight.CanReadT = false;
                        }
                        if ((binStr_t.Substring(4, 1) == "0"))
                        {
                            ////' object doesn't have right to WRITE
                            inPrivilegeRight.CanWriteT = false;
                        }
                        if ((binStr_t.Substring(5, 1) == "0"))
                        {
                            ////' object doesn't have right to DELETE
                            inPrivilegeRight.CanDeleteT = false;
                        }
                    }

                    catch
                    {
                    }
                }

                return inPrivilegeRight;
            }


            /// <summary>
            /// Rights for one item. The plain flags apply when the current user owns the item, and
            /// the T-suffixed flags apply otherwise (see the ReadOnly decision for files).
            /// Parameterless construction or default() gives all false.
            /// </summary>
            public struct PrivilegeRight
            {
                public bool CanWrite;
                public bool CanRead;
                public bool CanDownload;
                public bool CanCreate;
                public bool CanDelete;

                /// <summary>
                /// Team counterparts of the five flags above. GetRightFromEntityMode fills them
                /// from the second string, and GetRightFromPrivilege clears each pair together.
                /// </summary>
                public bool CanWriteT;
                public bool CanReadT;
                public bool CanDownloadT;
                public bool CanCreateT;
                public bool CanDeleteT;

                /// <summary>
                /// The argument's value is never read. new PrivilegeRight(false) also gives all
                /// true, and both parsers rely on that all-true starting point.
                /// </summary>
                public PrivilegeRight(bool AllTrue)
                {
                    CanWrite = true;
                    CanRead = true;
                    CanDownload = true;
                    CanCreate = true;
                    CanDelete = true;

                    CanWriteT = true;
                    CanReadT = true;
                    CanDownloadT = true;
                    CanCreateT = true;
                    CanDeleteT = true;
                }
            }
        }
        public partial class DirectoryEnumerationContext
        {
            /// <summary>
            /// FileInformation entries built by the constructor, in insertion order: folders first,
            /// then files. GetNextFileInfo reads them in that order.
            /// </summary>
            public ArrayList files;
            /// <summary>
            /// Index of the next entry GetNextFileInfo will return. The constructor sets it to 0
            /// once the list is complete.
            /// </summary>
            public int mIndex;
            private Function_Class FC = new Function_Class();
            /// <summary>
            /// Unix epoch with unspecified kind. Its Ticks serve as the base for turning the
            /// server's second counts into DateTime values.
            /// </summary>
            private DateTime unix_start_time = new System.DateTime(1970, 1, 1);
            /// <summary>
            /// Team folder id and admin given to the constructor. GetFitemUserID compares ids
            /// against teamFolderID to decide ownership.
            /// </summary>
            private string teamFolderID = "";
            private string teamFolderAdmin = "";
            private OP_FItem FITEM_OP;

            /// <summary>
            /// Private, so outside code can only get an instance through the constructor that fills
            /// files from a browse response.
            /// </summary>
            private DirectoryEnumerationContext()
            {
            }

            /// <summary>
            /// Hands out the next listed entry and advances the cursor. Once all entries are
            /// returned it yields false and sets info to null. It does not wrap, and the cursor is
            /// reset only by the constructor.
            /// </summary>
            public bool GetNextFileInfo(out FileInformation info)
            {
                bool found = false;
                info = null;

                if (mIndex < files.Count)
                {
                    info = (FileInformation)files[mIndex];
                    mIndex += 1;
                    found = true;
                }

                return found;
            }

            /// <summary>
            /// Picks the owner id for an item when the node carried none. The team admin is
            /// returned if FID equals teamFolderID, or if PID is non-empty and equals it. Otherwise
            /// PUid is returned, falling back to RuningUserID when PUid is null or empty.
            /// </summary>
            public string GetFitemUserID(string PID, string PUid, string FID)
            {
                if (FID == teamFolderID)
                {
                    return teamFolderAdmin;
                }
                else
                {
                    // An empty parent id skips the team-folder comparison on PID. Only FID can
                    // then select the team admin.
                    if (string.IsNullOrEmpty(PID))
                    {
                        if (string.IsNullOrEmpty(PUid))
                        {
                            return RuningUserID;
                        }
                        else
                        {
                            return PUid;
                        }
                    }
                    else
                    {
                        if (PID == teamFolderID)
                        {
                            return teamFolderAdmin;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(PUid))
                            {
                                return RuningUserID;
                            }
                            else
                            {
                                return PUid;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the listing for one directory from a browse response. Mask "*" lists every
            /// child. Any other mask lists only the child whose path matches directory plus the
            /// mask. Parent privilege, contributor and team-member values are inherited by children
            /// that lack their own. Any exception inside the folder or file loop, outside an inner
            /// try, ends that loop and only writes to the console.
            /// </summary>
            public DirectoryEnumerationContext(InfoRelay.RestBrowsefolder_Return Rest_response, 
                                                string Mask, ref OP_FItem inFITEM_OP, 
                                                string directory, 
                                                string folderBrowseID, 
                                                string inUserId, 
                                                string inTeamFolderId, 
                                                string inTeamAdminId, 
                                                string ParentPrivilege, 
                                                string Parent_contributor, 
                                                string Parent_teamMember, 
                                                bool ParentIsG)
            {
                teamFolderAdmin = inTeamAdminId;
                teamFolderID = inTeamFolderId;
                FITEM_OP = inFITEM_OP;
                // A fresh list on every construction, so entries never carry over from an earlier
                // browse.
                files = new System.Collections.ArrayList(); // 'create ArrayList

                XmlNodeList fileNodes;
                XmlNodeList folderNodes;
                XmlNodeList EntityMode_tmp;

                int i;
                string tmpId;
                string tmpDisp = "";
                // j holds the size of the item being processed. For folders it also becomes the
                // listed Length. It is declared outside the loops, so it persists across
                // iterations.
                long j = 0;
                string tmpDeletAbleItemPath ="";
                string deletAbleItemPath = "";


                // The same node lists feed both the cache pruning below and the listing loops.
                fileNodes = Rest_response.fileNodes;
                folderNodes = Rest_response.folderNodes;

                // '------------------- fix item list ---------------------------
                if (Mask == "*")
                {
                    // A full listing prunes cached children against everything the server
                    // reported.
                    FITEM_OP.ClearPartSubItemListByPath(directory, fileNodes, folderNodes);
                }
                else
                {
                    // A single-item lookup removes only the matching cache entry. Example:
                    // directory "\\" with mask "a.txt" gives "\\a.txt", while "\\Docs" gives
                    // "\\Docs\\a.txt". The entry is added back below if the server still reports
                    // it.
                    if (directory == "\\")
                        deletAbleItemPath = directory + Mask;
                    else
                        deletAbleItemPath = directory + "\\" + Mask;

                    FITEM_OP.OP_Fitem_Remove(deletAbleItemPath);
                }
                // '------------------- end fix item list ---------------------------

                itemStorage tmpFItem;
                // Set once the masked item is found. The folder loop and the file loop each start
                // searching with it false.
                bool found = false;
                try
                {
                    // Every folder node is processed when the mask is "*". An exception thrown
                    // outside the inner try blocks, such as a node with no "id" element, skips all
                    // remaining folder nodes.
                    for (i = 0; i <= folderNodes.Count - 1; i++)
                    {
                        if (Mask != "*")
                        {
                            // With a specific mask, the iteration after the match breaks out, so
                            // at most one folder is processed and listed.
                            if (found) // has found item , will exit loop
                            {
                                break;
                            }
                        }

                        try
                        {
                            if (folderNodes.Item(i).SelectNodes("display").Count > 0)
                                tmpDisp = SimpleBase64.Decode(folderNodes.Item(i).SelectNodes("display").Item(0).InnerText);
                        }
                        catch (Exception ex)
                        {
                            System.Console.Out.WriteLine("DirectoryEnumerationContext e1" + ex.Message);
                        }

                        try
                        {
                            // The same root rule as for the masked path: "\\" gets no extra
                            // separator, so both paths compare in the same form.
                            if (directory == "\\")
                                tmpDeletAbleItemPath = directory + tmpDisp;
                            else
                                tmpDeletAbleItemPath = directory + "\\" + tmpDisp;
                        }
                        catch (Exception ex)
                        {
                            System.Console.Out.WriteLine("DirectoryEnumerationContext e2" + ex.Message);
                        }

                        if (Mask != "*")
                        {
                            // The match ignores letter case under the invariant culture.
                            // "\\Docs\\A" matches the mask result "\\docs\\a".
                            if (tmpDeletAbleItemPath.ToLower(System.Globalization.CultureInfo.InvariantCulture) ==
                                deletAbleItemPath.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                            {
                                found = true;
                            }
                        }

                        if (found | Mask == "*")
                        {
                            string OwnerUid = "";

                            try
                            {
                                // An owner uid in the node wins. Without it, GetFitemUserID
                                // derives the owner below.
                                if (folderNodes.Item(i).SelectNodes("uid").Count > 0)
                                    OwnerUid = (folderNodes.Item(i).SelectNodes("uid").Item(0).InnerText);
                            }
                            catch (Exception ex)
                            {
                                System.Console.Out.WriteLine("DirectoryEnumerationContext e3" + ex.Message);
                            }



                            // A folder node must have an "id" element. If it is missing, this
                            // throws to the outer catch (e8) and ends the folder loop.
                            tmpId = folderNodes.Item(i).SelectNodes("id").Item(0).InnerText; // bind item id

                            // An existing cache entry is reused as the starting record, so fields
                            // the node does not supply keep their cached values.
                            if (!FITEM_OP.OP_Fitem_Contains(tmpDeletAbleItemPath))
                            {
                                tmpFItem = new itemStorage(); // new item
                            }
                            else
                            {
                                tmpFItem = FITEM_OP.OP_Fitem_Get(tmpDeletAbleItemPath); // found local item, new Item is from browse folder
                            }
                            tmpFItem.NameInServer = tmpDisp;  // file name

                            try
                            {
                                try
                                {
                                    tmpFItem.id = tmpId;

                                    tmpFItem.parentFolderid = folderBrowseID;

                                    // The browsed folder's id is passed as the parent id and
                                    // inUserId as the fallback user.
                                    if (string.IsNullOrEmpty(OwnerUid)) // verify that file item owner
                                    {
                                        tmpFItem.userId = GetFitemUserID(folderBrowseID, inUserId, tmpFItem.id);
                                    }
                                    else
                                    {
                                        tmpFItem.userId = OwnerUid;
                                    }

                                    tmpFItem.type = "FOLDER";

                                    // Reset to 0 for every folder seen in a browse.
                                    tmpFItem.lastFolderBrowseTime = 0;

                                    try
                                    {
                                        // A missing "isencrypted" element makes Item(0) null, and
                                        // the resulting exception lands in the catch, which sets
                                        // "0".
                                        tmpFItem.isEncrypted = folderNodes.Item(i).SelectNodes("isencrypted").Item(0)
                                            .InnerText;
                                    }
                                    catch
                                    {
                                        tmpFItem.isEncrypted = "0";
                                    }

                                    try
                                    {
                                        // isSharing changes only when the element is present. The
                                        // catch sets "" only when reading it throws.
                                        if (folderNodes.Item(i).SelectNodes("isharing").Count > 0)
                                            tmpFItem.isSharing = folderNodes.Item(i).SelectNodes("isharing").Item(0).InnerText;
                                    }
                                    catch
                                    {
                                        tmpFItem.isSharing = "";
                                    }

                                    try
                                    {
                                        if (folderNodes.Item(i).SelectNodes("treesize").Count > 0)
                                        {
                                            // A folder's size is its "treesize". A non-numeric
                                            // value makes the catch store 0.
                                            j = Convert.ToInt64(folderNodes.Item(i).SelectNodes("treesize").Item(0).InnerText);
                                        }
                                    }
                                    catch
                                    {
                                        j = 0;
                                    }

                                    tmpFItem.size = j;


                                    try
                                    {
                                        // A missing "attribute" element throws here, and the catch
                                        // applies the default times. Present but empty text also
                                        // uses the defaults. Each time element absent from a
                                        // non-empty attribute leaves that field unchanged.
                                        if (!(folderNodes.Item(i).SelectNodes("attribute").Item(0).InnerText == ""))
                                        {
                                            EntityMode_tmp = folderNodes.Item(i).SelectNodes("attribute");
                                            if (EntityMode_tmp.Item(0).SelectNodes("lastaccesstime") != null && EntityMode_tmp.Item(0).SelectNodes("lastaccesstime").Count != 0)
                                                tmpFItem.lastAccessTime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText);
                                            if (EntityMode_tmp.Item(0).SelectNodes("createdtime") != null && EntityMode_tmp.Item(0).SelectNodes("createdtime").Count != 0)
                                                tmpFItem.createdtime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("createdtime").Item(0).InnerText);
                                            if (EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime") != null && EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime").Count != 0)
                                                tmpFItem.lastmodifiedtime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText);
                                        }
                                        else
                                        {
                                            // default_access_time becomes whole seconds since
                                            // 1970-01-01. All three timestamps share it.
                                            tmpFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                                            tmpFItem.createdtime = tmpFItem.lastAccessTime;
                                            tmpFItem.lastmodifiedtime = tmpFItem.lastAccessTime;
                                        }



                                    }
                                    catch
                                    {
                                        // If any of the three parses fails, all three are reset to
                                        // the default, including values already parsed.
                                        tmpFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                                        tmpFItem.createdtime = tmpFItem.lastAccessTime;
                                        tmpFItem.lastmodifiedtime = tmpFItem.lastAccessTime;
                                    }



                                    // Only a present, non-empty, numeric "filesizelimit" is
                                    // stored. Anything else stores -1.
                                    if (folderNodes.Item(i).SelectNodes("filesizelimit").Count > 0 && !string.IsNullOrEmpty(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) && IsNumeric(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                                    {
                                        tmpFItem.Filesizelimit = Convert.ToInt64(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                                    }
                                    else
                                    {
                                        tmpFItem.Filesizelimit = -1;
                                    }

                                    try
                                    {
                                        // Browsing "top" sets no privilege fields. Browsing "co"
                                        // or "ps" takes "Privilege" from the node itself. Browsing
                                        // any other folder inherits from the parent arguments.
                                        if (folderBrowseID == "top")
                                        {
                                        }
                                        else if (folderBrowseID == "co" | folderBrowseID == "ps")
                                        {
                                            tmpFItem.isRootFolderisG = true;
                                            tmpFItem.Privilege = folderNodes.Item(i).SelectNodes("Privilege").Item(0).InnerText; // 'Root folder is co or ps
                                        }
                                        else
                                        {
                                            // Requires a "contributor" element. If it is absent,
                                            // the throw lands in the e4 catch, and the entity
                                            // modes and Privilege for this folder are left
                                            // unassigned.
                                            tmpFItem.isRootFolderisG = ParentIsG; // 'cache parent isG setting.

                                            string tmpContributor = "";
                                            tmpContributor = folderNodes.Item(i).SelectNodes("contributor").Item(0).InnerText;
                                            tmpFItem.contributor = tmpContributor;

                                            // Each entity-mode value falls back to the parent's
                                            // when the node lacks the element. That keeps the
                                            // rights calculation able to use entity modes deeper
                                            // in the tree.
                                            if (folderNodes.Item(i).SelectNodes("entityMode-contributor").Count > 0)
                                            {
                                                tmpFItem.contributor_contributor =
                                                    folderNodes.Item(i).SelectNodes("entityMode-contributor").Item(0)
                                                        .InnerText;
                                            }
                                            else
                                            {
                                                tmpFItem.contributor_contributor = Parent_contributor;
                                            }

                                            if (folderNodes.Item(i).SelectNodes("entityMode-teamMember").Count > 0)
                                            {
                                                tmpFItem.contributor_teamMember =
                                                    folderNodes.Item(i).SelectNodes("entityMode-teamMember").Item(0)
                                                        .InnerText;
                                            }
                                            else
                                            {
                                                tmpFItem.contributor_teamMember = Parent_teamMember;
                                            }

                                            tmpFItem.Privilege = ParentPrivilege;
                                        }
                                    }
                                    catch(Exception ex) 
                                    {
                                        System.Console.Out.WriteLine("DirectoryEnumerationContext e4" + ex.Message);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    System.Console.Out.WriteLine("DirectoryEnumerationContext e5" + ex.Message);
                                }

                                // New paths are added. For existing paths, the decision depends on
                                // whether the server item still has the same id and parent.
                                if (!FITEM_OP.OP_Fitem_Contains(tmpDeletAbleItemPath))
                                {
                                    FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, tmpFItem, false);
                                }
                                else
                                {
                                    itemStorage tmpFItem_org;

                                    tmpFItem_org = FITEM_OP.OP_Fitem_Get(tmpDeletAbleItemPath);
                                    // Same id and parent: the refreshed timestamps, owner,
                                    // Privilege, size and limit are copied onto the cached record,
                                    // which is re-added. Its other fields are not copied over.
                                    if (tmpFItem_org.id == tmpFItem.id & tmpFItem_org.parentFolderid == tmpFItem.parentFolderid)
                                    {
                                        tmpFItem_org.userId = tmpFItem.userId;
                                        tmpFItem_org.type = tmpFItem.type;
                                        tmpFItem_org.lastFolderBrowseTime = tmpFItem.lastFolderBrowseTime;
                                        tmpFItem_org.lastAccessTime = tmpFItem.lastAccessTime;
                                        tmpFItem_org.createdtime = tmpFItem.createdtime;
                                        tmpFItem_org.lastmodifiedtime = tmpFItem.lastmodifiedtime;
                                        tmpFItem_org.Privilege = tmpFItem.Privilege;
                                        tmpFItem_org.size = tmpFItem.size;
                                        tmpFItem_org.Filesizelimit = tmpFItem.Filesizelimit;
                                        FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, tmpFItem_org, false);
                                    }
                                    else
                                    {
                                        // A different id or parent at the same path means another
                                        // item now lives there. The old record is removed unless
                                        // it is marked open, and then the new record is added.
                                        try
                                        {
                                            tmpFItem_org = FITEM_OP.OP_Fitem_Get(tmpDeletAbleItemPath);

                                            if (tmpFItem_org != null)
                                            {
                                                if (!tmpFItem_org.isFileOpen)
                                                {
                                                    FITEM_OP.OP_Fitem_Remove(tmpDeletAbleItemPath);
                                                }
                                            }
                                            FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, tmpFItem, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Console.Out.WriteLine("DirectoryEnumerationContext e6" + ex.Message);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Console.Out.WriteLine("DirectoryEnumerationContext e7" + ex.Message);
                            }



                            // A folder whose id is "one.my.share" is cached above but left out of
                            // the listing.
                            if (folderNodes.Item(i).SelectNodes("id").Item(0).InnerText != "one.my.share") //'== 如果不是 share folder id
                            {
                                FileInformation fInfo = new FileInformation();
                                fInfo.Attributes = FileAttributes.Directory;
                                long ls; // long
                                // Local offset from UTC in whole seconds, positive east of UTC.
                                // Adding it turns the server's UTC seconds into local wall-clock
                                // values.
                                long s1 = (long)(DateTime.Now - DateTime.UtcNow).TotalSeconds;
                                // Seconds times 10,000,000 gives 100-ns ticks past the epoch.
                                // Example: 86400 s at an offset of 28800 gives 1970-01-02 08:00.
                                ls = (tmpFItem.lastAccessTime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime laTime = new DateTime(ls); // file last access time

                                ls = (tmpFItem.lastmodifiedtime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime lwTime = new DateTime(ls); // file last write time

                                ls = (tmpFItem.createdtime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime ctTime = new DateTime(ls); // file creation time


                                fInfo.CreationTime = ctTime;
                                fInfo.LastAccessTime = laTime;
                                fInfo.LastWriteTime = lwTime;
                                // A listed folder reports its treesize as its length.
                                fInfo.Length = j;
                                fInfo.FileName = tmpDisp;

                                bool exst = false;
                                // A folder is appended only if no entry already has the same
                                // FileName, compared case-sensitively. Every existing entry is
                                // scanned for each folder.
                                for (int loopIndex = 0; loopIndex < files.Count; loopIndex++)
                                {
                                    FileInformation day = (FileInformation)files[loopIndex]; // 'Set our return value
                                    if (day.FileName == fInfo.FileName)
                                        exst = true;
                                }
                                if (!exst)
                                {
                                    files.Add(fInfo); // file/folder list
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.Out.WriteLine("DirectoryEnumerationContext e8" + ex.Message);
                }

                try
                {
                    found = false;
                    // The file pass runs the same masked search with found reset. An exception
                    // outside the inner try, such as a non-numeric size or a missing "contributor"
                    // element, skips all remaining file nodes.
                    for (i = 0; i <= fileNodes.Count - 1; i++)
                    {
                        if (Mask != "*")
                        {
                            if (found)
                            {
                                break;
                            }
                        }
                        // Starts as the running user, so GetFitemUserID is reached only when a
                        // "uid" element exists but is empty.
                        string ownerUid = RuningUserID;

                        if (fileNodes.Item(i).SelectNodes("display")!=null && fileNodes.Item(i).SelectNodes("display").Count != 0)
                        tmpDisp = SimpleBase64.Decode(fileNodes.Item(i).SelectNodes("display").Item(0).InnerText);
                        if (directory == "\\")
                            tmpDeletAbleItemPath = directory + tmpDisp;
                        else
                            tmpDeletAbleItemPath = directory + "\\" + tmpDisp;

                        if (Mask != "*")
                        {
                            if (tmpDeletAbleItemPath.ToLower(System.Globalization.CultureInfo.InvariantCulture) ==
                                deletAbleItemPath.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                            {
                                found = true;//
                            }
                        }

                        if (found | Mask == "*")
                        {
                            if (fileNodes.Item(i).SelectNodes("uid") != null && fileNodes.Item(i).SelectNodes("uid").Count != 0)
                                ownerUid = (fileNodes.Item(i).SelectNodes("uid").Item(0).InnerText);

                            

                            tmpId = "";
                            j = 0;

                            if (fileNodes.Item(i).SelectNodes("id") != null && fileNodes.Item(i).SelectNodes("id").Count != 0)
                                tmpId = fileNodes.Item(i).SelectNodes("id").Item(0).InnerText;

                            // Checked in order, so "filesize" overrides "size" when both exist.
                            // Example: size 10 and filesize 12 give 12. With neither, the size is
                            // 0.
                            j = 0;
                            if (fileNodes.Item(i).SelectNodes("size") != null && fileNodes.Item(i).SelectNodes("size").Count != 0)
                                j = Convert.ToInt64(fileNodes.Item(i).SelectNodes("size").Item(0).InnerText);

                            if (fileNodes.Item(i).SelectNodes("filesize") != null && fileNodes.Item(i).SelectNodes("filesize").Count != 0)
                                j = Convert.ToInt64(fileNodes.Item(i).SelectNodes("filesize").Item(0).InnerText);
                            
                            // Files always start from a new record, unlike folders, which reuse
                            // the cached one. Fields not set here come from itemStorage's
                            // defaults.
                            itemStorage teamFItem = new itemStorage(); // new item
                            teamFItem.NameInServer = tmpDisp;

                            teamFItem.parentFolderid = folderBrowseID;

                            teamFItem.id = tmpId;


                            if (string.IsNullOrEmpty(ownerUid)) // verify that file item owner
                            {
                                teamFItem.userId = GetFitemUserID(folderBrowseID, inUserId, teamFItem.id);
                            }
                            else
                            {
                                teamFItem.userId = ownerUid;
                            }

                            teamFItem.type = "FILE";
                            teamFItem.size = j;


                            // "0" is kept unless the node has an "isencrypted" element.
                            teamFItem.isEncrypted = "0";
                            if (fileNodes.Item(i).SelectNodes("isencrypted") != null && fileNodes.Item(i).SelectNodes("isencrypted").Count != 0)
                                teamFItem.isEncrypted = fileNodes.Item(i).SelectNodes("isencrypted").Item(0).InnerText;

                            //------------------------------file size limit-----------------------------------------

                            if (fileNodes.Item(i).SelectNodes("filesizelimit").Count > 0 && !string.IsNullOrEmpty(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) && IsNumeric(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                            {
                                // Same rule as for folders: only a present numeric limit is kept,
                                // otherwise -1.
                                teamFItem.Filesizelimit = Convert.ToInt64(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                            }
                            else
                            {
                                teamFItem.Filesizelimit = -1;
                            }

                            //----------------------------------------------------------------------------------

                            if (folderBrowseID == "top")
                            {
                            }
                            else if (folderBrowseID == "co" | folderBrowseID == "ps")
                            {
                                // Files follow the same three-way privilege rule as folders, keyed
                                // on the browsed folder's id.
                                teamFItem.isRootFolderisG = true;
                                teamFItem.Privilege = fileNodes.Item(i).SelectNodes("Privilege").Item(0).InnerText; // 'Root folder is co or ps
                            }

                            else
                            {
                                // Unlike the folder branch, this lookup has no inner try. A file
                                // node without "contributor" throws to the e10 catch.
                                teamFItem.isRootFolderisG = ParentIsG; // 'cache parent isG setting.
                                string tmp_contributor = "";
                                tmp_contributor = fileNodes.Item(i).SelectNodes("contributor").Item(0).InnerText;
                                teamFItem.contributor = tmp_contributor; ;

                                if (fileNodes.Item(i).SelectNodes("entityMode-contributor").Count > 0)
                                {
                                    teamFItem.contributor_contributor = fileNodes.Item(i).SelectNodes("entityMode-contributor").Item(0).InnerText;
                                }
                                else
                                {
                                    teamFItem.contributor_contributor = Parent_contributor;
                                }

                                if (fileNodes.Item(i).SelectNodes("entityMode-teamMember").Count > 0)
                                {
                                    teamFItem.contributor_teamMember = fileNodes.Item(i).SelectNodes("entityMode-teamMember").Item(0).InnerText;
                                }
                                else
                                {
                                    teamFItem.contributor_teamMember = Parent_teamMember;
                                }

                                teamFItem.Privilege = ParentPrivilege;
                            }

                            teamFItem.lastFileOpenTime = 0;
                            // Defaults first, so any time absent from the attribute element, or
                            // not numeric, keeps the default_access_time value.
                            teamFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                            teamFItem.createdtime = teamFItem.lastAccessTime;
                            teamFItem.lastmodifiedtime = teamFItem.lastAccessTime;

                            if ((fileNodes.Item(i).SelectNodes("attribute") != null) && fileNodes.Item(i).SelectNodes("attribute").Count != 0 && !string.IsNullOrEmpty(fileNodes.Item(i).SelectNodes("attribute").Item(0).InnerText))
                            {
                                EntityMode_tmp = fileNodes.Item(i).SelectNodes("attribute");
                                // IsNumeric guards each conversion, so a non-numeric value leaves
                                // that default in place.
                                if (EntityMode_tmp.Item(0).SelectNodes("lastaccesstime")!=null && EntityMode_tmp.Item(0).SelectNodes("lastaccesstime").Count != 0 && IsNumeric(EntityMode_tmp.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText))
                                    teamFItem.lastAccessTime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText);
                                if (EntityMode_tmp.Item(0).SelectNodes("createdtime") != null && EntityMode_tmp.Item(0).SelectNodes("createdtime").Count != 0 && IsNumeric(EntityMode_tmp.Item(0).SelectNodes("createdtime").Item(0).InnerText))
                                    teamFItem.createdtime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("createdtime").Item(0).InnerText);
                                if (EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime") != null && EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime").Count != 0 && IsNumeric(EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText))
                                    teamFItem.lastmodifiedtime = Convert.ToUInt32(EntityMode_tmp.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText);
                                // A zero access time borrows the modified time. Example:
                                // lastaccesstime 0 and lastmodifiedtime 1000 give an access time
                                // of 1000.
                                if (teamFItem.lastAccessTime == 0)
                                    teamFItem.lastAccessTime = teamFItem.lastmodifiedtime;
                            }



                            //' check is id registed.
                            //' isID registed, mean isFID already registed, hence need to remove the old one.
                            //' isPID registed and isFID not registed, then add id
                            //' isPID not registed and isFID not registed, then add both id.

                            try
                            {
                                // File entries use the overloads that take true, for both the
                                // lookup and the add.
                                if (!FITEM_OP.OP_Fitem_Contains(tmpDeletAbleItemPath,true))
                                {
                                    FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, teamFItem, true);
                                }
                                else
                                {
                                    itemStorage teamFItem_org;

                                    teamFItem_org = FITEM_OP.OP_Fitem_Get(tmpDeletAbleItemPath,true);
                                    // Same id and parent: refreshed fields, including
                                    // lastFileOpenTime, are copied onto the cached record, which
                                    // is re-added.
                                    if (teamFItem_org.id == teamFItem.id && teamFItem_org.parentFolderid == teamFItem.parentFolderid)
                                    {
                                        teamFItem_org.userId = teamFItem.userId;
                                        teamFItem_org.type = teamFItem.type;
                                        teamFItem_org.lastFolderBrowseTime = teamFItem.lastFolderBrowseTime;
                                        teamFItem_org.lastAccessTime = teamFItem.lastAccessTime;
                                        teamFItem_org.createdtime = teamFItem.createdtime;
                                        teamFItem_org.lastmodifiedtime = teamFItem.lastmodifiedtime;
                                        teamFItem_org.Privilege = teamFItem.Privilege;
                                        teamFItem_org.lastFileOpenTime = teamFItem.lastFileOpenTime;
                                        teamFItem_org.size = teamFItem.size;
                                        teamFItem_org.Filesizelimit = teamFItem.Filesizelimit;

                                        FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, teamFItem_org, true);

                                    }
                                    else
                                    {
                                        itemStorage teamFItem_org_1;

                                        teamFItem_org_1 = FITEM_OP.OP_Fitem_Get(tmpDeletAbleItemPath,true);

                                        if (teamFItem_org_1 != null)
                                        {
                                            // A replaced record is removed only if it is not open
                                            // and has no replica_ID. The new record is added
                                            // either way.
                                            if (!teamFItem_org_1.isFileOpen && string.IsNullOrEmpty(teamFItem_org_1.replica_ID))
                                            {
                                                FITEM_OP.OP_Fitem_Remove(tmpDeletAbleItemPath);
                                            }
                                        }
                                        FITEM_OP.OP_Fitem_Add(tmpDeletAbleItemPath, teamFItem, true);
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                System.Console.Out.WriteLine("DirectoryEnumerationContext e9" + ex.Message);
                            }
                            // A file with an empty display name is cached but not listed.
                            if (tmpDisp != "")
                            {
                                FileInformation fInfo = new FileInformation();
                                fInfo.Attributes = FileAttributes.Normal;
                                Function_Class.PrivilegeRight FItem_MyRight = new Function_Class.PrivilegeRight(true);//
                                // Entity modes are used only when both strings are non-empty.
                                // Files browsed from "top", "co" or "ps" do not get them assigned
                                // here, so their rights come from ParentPrivilege instead.
                                if (string.IsNullOrEmpty(teamFItem.contributor_contributor) ||
                                    string.IsNullOrEmpty(teamFItem.contributor_teamMember))
                                {
                                    FItem_MyRight = FC.GetRightFromPrivilege(ParentPrivilege,
                                        "");
                                }
                                else
                                {
                                    FItem_MyRight = FC.GetRightFromEntityMode(teamFItem.contributor_contributor,
                                        teamFItem.contributor_teamMember);
                                }
                                // The owner's own delete flag decides for items the running user
                                // owns. The team flag decides for everyone else. Example: team
                                // mode "62" is "111110", which clears CanDeleteT, so another
                                // user's file is listed read-only.
                                if (teamFItem.userId == RuningUserID)
                                {
                                    if (!FItem_MyRight.CanDelete)
                                    { 
                                        // The assignment replaces Normal rather than adding to it,
                                        // so a listed file is either Normal or ReadOnly.
                                        fInfo.Attributes = FileAttributes.ReadOnly;
                                    }
                                }
                                else
                                {
                                    if (!FItem_MyRight.CanDeleteT)
                                    {
                                        fInfo.Attributes = FileAttributes.ReadOnly;
                                    }
                                }




                                long ls;
                                // The same UTC-to-local tick conversion as for folders, applied to
                                // the file's own timestamps.
                                long s1 = (long)(DateTime.Now - DateTime.UtcNow).TotalSeconds;
                                ls = (teamFItem.lastAccessTime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime laTime = new DateTime(ls); // file last access time

                                ls = (teamFItem.lastmodifiedtime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime lwTime = new DateTime(ls); // file last write time

                                ls = (teamFItem.createdtime + s1) * 10000000 + unix_start_time.Ticks;
                                DateTime ctTime = new DateTime(ls); // file creation time


                                fInfo.CreationTime = ctTime;
                                fInfo.LastAccessTime = laTime;
                                fInfo.LastWriteTime = lwTime;
                                fInfo.Length = j;
                                fInfo.FileName = tmpDisp;
                                // Files are appended without the duplicate-name check that folders
                                // get.
                                files.Add(fInfo);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.Out.WriteLine("DirectoryEnumerationContext e10" + ex.Message);
                }
                // Resets the cursor so the first GetNextFileInfo call returns the first folder, or
                // the first file when no folders were listed.
                mIndex = 0;
            }
        }
    }
}
