/*
 * Builds a directory listing for one folder from a parsed REST browse response, and keeps the
 * path-keyed item cache in FITEM_OP in step with it. The constructor first drops cache entries
 * that this response replaces. It then makes one pass over folder nodes and one over file nodes.
 * Each matching node becomes an itemStorage that is added to or merged into the cache, and usually
 * also a FileInformation appended to files. A Mask of "*" lists everything, while any other Mask
 * stops after the one entry whose path matches. Server times are whole seconds counted from
 * unix_start_time and are turned into DateTime values by scaling to ticks.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Obsaza.Utility;
using System.Collections;
using System.Xml;

namespace RalvoRio
{
    public partial class Form1
    {
        public partial class DirectoryEnumerationContext
        {
            /// <summary>
            /// The whole listing is built here. inFITEM_OP is stored in the FITEM_OP field, and
            /// every later cache call goes through that field. ParentIsG, Parent_contributor and
            /// Parent_teamMember are inherited by children only when folderBrowseID is none of
            /// "top", "co" or "ps". ParentPrivilege is inherited in that same case, and is also
            /// used for file rights further down.
            /// </summary>
            public DirectoryEnumerationContext(InfoRelay.RestBrowsefolder_Return Rest_response, string Mask,
                        ref OP_FItem inFITEM_OP, string directory, string folderBrowseID, string inUserId, string inTeamFolderId, string inTeamAdminId, string ParentPrivilege, string Parent_contributor, string Parent_teamMember, bool ParentIsG)
            {
                teamFolderAdmin = inTeamAdminId;
                teamFolderID = inTeamFolderId;
                FITEM_OP = inFITEM_OP;
                // files starts empty on every construction. Folders are appended first and files
                // second, so the listing keeps that order.
                files = new ArrayList();

                XmlNodeList fileNodes;
                XmlNodeList folderNodes;
                string tempID = "";
                string tempDisplayName = "";
                long fileSize = 0;
                string tempPath = "";
                string clear_filename_Mask = "";

                fileNodes = Rest_response.fileNodes;   //'讀文件夾下的文件
                folderNodes = Rest_response.folderNodes;   //'讀文件夾下的文件夾
                // 刪除已經不存在子文件夾及文件
                if (Mask == "*" )
                {
                    // A full listing prunes the cached children of directory against both node
                    // lists before either pass runs. This order means entries re-added from this
                    // response cannot be removed by the pruning.
                    FITEM_OP.ClearPartSubItemListByPath(directory, fileNodes, folderNodes);
                }
                else
                {
                    // The masked path is built the same way as tempPath below so the two can be
                    // compared. For example, directory "\" with Mask "a.txt" gives "\a.txt", and
                    // "\docs" gives "\docs\a.txt". The root check avoids a doubled separator.
                    if (directory == @"\")
                        clear_filename_Mask = directory + Mask;
                    else
                        clear_filename_Mask = directory + @"\" + Mask;
                    // The single cached path is removed up front, whatever kind of item it is. If
                    // the server still reports it, one of the passes below adds it back when its
                    // name matches.
                    FITEM_OP.OP_Fitem_Remove(clear_filename_Mask);
                }


                // tempFItem, tempDisplayName, tempPath, tempID and fileSize are declared outside
                // both loops, so they hold their values across iterations and from the folder pass
                // into the file pass.
                itemStorage tempFItem;
                // isNamePassed records that the masked name was found. It is reset before the file
                // pass.
                bool isNamePassed= false;
                try
                {
                    for (int i=0; i < folderNodes.Count; i++)
                    {
                        // The break is tested at the top of the next iteration, so the matching
                        // node itself is fully processed before the loop ends. With "*" it never
                        // fires.
                        if (Mask != "*" && isNamePassed) { break; }
                        // The display text is decoded with SimpleBase64.Decode. A failure is only
                        // logged, and the loop carries on with whatever tempDisplayName already
                        // holds.
                        try { if (folderNodes.Item(i).SelectNodes("display").Count > 0) { tempDisplayName = SimpleBase64.Decode(folderNodes.Item(i).SelectNodes("display").Item(0).InnerText); } } catch (Exception e1) { Console.Out.WriteLine("DirectoryEnumerationContext e1" + e1.Message); }
                        try { if (directory == @"\") { tempPath = directory + tempDisplayName; } else { tempPath = directory + @"\" + tempDisplayName; } } catch (Exception e2) { Console.Out.WriteLine("DirectoryEnumerationContext e2" + e2.Message); }
                        // The comparison is case-insensitive under the invariant culture, so a
                        // Mask of "Docs" matches a node displayed as "docs".
                        if (Mask != "*" && tempPath.ToLower(CultureInfo.InvariantCulture) == clear_filename_Mask.ToLower(CultureInfo.InvariantCulture)) { isNamePassed = true; }
                        // Only the matching node, or every node when the Mask is "*", reaches the
                        // cache and the listing below.
                        if (isNamePassed == true || Mask == "*")
                        {
                            string tempUserId = "";
                            // uid is optional. When it is missing or fails to read, tempUserId
                            // stays empty and the owner is looked up through GetFitemUserID below.
                            try { if (folderNodes.Item(i).SelectNodes("uid").Count > 0) { tempUserId = folderNodes.Item(i).SelectNodes("uid").Item(0).InnerText; } } catch (Exception e3) { Console.Out.WriteLine("DirectoryEnumerationContext e3" + e3.Message); }
                            tempID = folderNodes.Item(i).SelectNodes("id").Item(0).InnerText;

                            // For folders the cache is queried with the flag false. A path that is
                            // already known reuses the cached object, so fields not set here keep
                            // their cached values.
                            if (FITEM_OP.OP_Fitem_Contains(tempPath, false) == false)
                            {
                                tempFItem = new itemStorage();
                            }else {
                                tempFItem = FITEM_OP.OP_Fitem_Get(tempPath, false);
                            }
                            tempFItem.NameInServer = tempDisplayName;

                            try
                            {
                                try
                                {
                                    tempFItem.id = tempID;
                                    tempFItem.parentFolderid = folderBrowseID;

                                    if (tempUserId == string.Empty)
                                    {
                                        // GetFitemUserID is given the browsed folder id, the
                                        // caller's user id and this folder's own id.
                                        tempFItem.userId = GetFitemUserID(folderBrowseID, inUserId, tempFItem.id);
                                    }
                                    else
                                    {
                                        tempFItem.userId = tempUserId;
                                    }

                                    // lastFolderBrowseTime is set to 0 on every folder this pass
                                    // touches, new or cached.
                                    tempFItem.type = "FOLDER"; //文件夾內文件類型
                                    tempFItem.lastFolderBrowseTime = 0;
                                    try
                                    {
                                        // isencrypted and isharing are copied as raw text. The "0"
                                        // and "" defaults apply only when reading throws. When an
                                        // element is simply absent, the field is left as it was.
                                        if (folderNodes.Item(i).SelectNodes("isencrypted").Count > 0) { tempFItem.isEncrypted = folderNodes.Item(i).SelectNodes("isencrypted").Item(0).InnerText; }
                                    }
                                    catch
                                    {
                                        tempFItem.isEncrypted = "0";
                                    }
                                    try
                                    {
                                        if (folderNodes.Item(i).SelectNodes("isharing").Count > 0) { tempFItem.isSharing = folderNodes.Item(i).SelectNodes("isharing").Item(0).InnerText; }
                                    }
                                    catch
                                    {
                                        tempFItem.isSharing = "";
                                    }

                                    try {
                                        // treesize is parsed as Int64, and text that is not a
                                        // number throws, making fileSize 0. The same value becomes
                                        // the item size and, below, the directory's Length.
                                        if (folderNodes.Item(i).SelectNodes("treesize").Count > 0) { fileSize = Convert.ToInt64(folderNodes.Item(i).SelectNodes("treesize").Item(0).InnerText); }
                                    }
                                    catch
                                    {
                                        fileSize = 0;
                                    }
                                    tempFItem.size = fileSize;
                                    try
                                    {
                                        // Item(0) throws when there is no attribute element at
                                        // all. That lands in the catch, which applies the same
                                        // defaults as an empty attribute element.
                                        if (folderNodes.Item(i).SelectNodes("attribute").Item(0).InnerText != "")
                                        {
                                            XmlNodeList attrNodes = folderNodes.Item(i).SelectNodes("attribute");
                                            // Each time that is present is parsed as UInt32
                                            // seconds. Text that is negative or not a number
                                            // throws, and the catch then resets all three times to
                                            // the default, discarding any already parsed.
                                            if (attrNodes.Item(0).SelectNodes("lastaccesstime") != null && attrNodes.Item(0).SelectNodes("lastaccesstime").Count!=0 && attrNodes.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText!=null) { tempFItem.lastAccessTime = Convert.ToUInt32(attrNodes.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText); }
                                            if (attrNodes.Item(0).SelectNodes("createdtime") != null && attrNodes.Item(0).SelectNodes("createdtime").Count != 0 && attrNodes.Item(0).SelectNodes("createdtime").Item(0).InnerText != null) { tempFItem.createdtime = Convert.ToUInt32(attrNodes.Item(0).SelectNodes("createdtime").Item(0).InnerText); }
                                            if (attrNodes.Item(0).SelectNodes("lastmodifiedtime") != null && attrNodes.Item(0).SelectNodes("lastmodifiedtime").Count != 0 && attrNodes.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText != null) { tempFItem.lastmodifiedtime = Convert.ToUInt32(attrNodes.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText); }
                                        }
                                        else
                                        {
                                            // The default is default_access_time expressed as
                                            // whole seconds since unix_start_time. Created and
                                            // modified times copy it, so all three match.
                                            tempFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                                            tempFItem.createdtime = tempFItem.lastAccessTime;
                                            tempFItem.lastmodifiedtime = tempFItem.lastAccessTime;
                                        }
                                    }
                                    catch
                                    {
                                        tempFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                                        tempFItem.createdtime = tempFItem.lastAccessTime;
                                        tempFItem.lastmodifiedtime = tempFItem.lastAccessTime;
                                    }


                                    // FileTimeC uses createdtime and falls back to
                                    // lastmodifiedtime when that is 0, while FileTimeM does the
                                    // reverse. Ticks equal seconds × 10,000,000 plus
                                    // unix_start_time.Ticks, since one DateTime tick is 100 ns.
                                    // For example, 3600 seconds adds 36,000,000,000 ticks, one
                                    // hour after unix_start_time. tempOffset stays 0, so it never
                                    // shifts the result.
                                    try
                                    {
                                        long tempOffset = 0;
                                        long tempTickTime = 0;
                                        if (tempFItem.createdtime > 0)
                                        {
                                            tempTickTime = (Convert.ToInt64(tempFItem.createdtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                            tempFItem.FileTimeC = new DateTime(tempTickTime);
                                        }
                                        else
                                        {
                                            tempTickTime = (Convert.ToInt64(tempFItem.lastmodifiedtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                            tempFItem.FileTimeC = new DateTime(tempTickTime);
                                        }
                                        if (tempFItem.lastmodifiedtime > 0)
                                        {
                                            tempTickTime = (Convert.ToInt64(tempFItem.lastmodifiedtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                            tempFItem.FileTimeM = new DateTime(tempTickTime);
                                        }
                                        else
                                        {
                                            tempTickTime = (Convert.ToInt64(tempFItem.createdtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                            tempFItem.FileTimeM = new DateTime(tempTickTime);                                        
                                        }
                                    }
                                    catch { }

                                    // Filesizelimit is taken only when the element exists, is
                                    // non-empty and passes Form1.IsNumeric. Otherwise it is -1.
                                    if (folderNodes.Item(i).SelectNodes("filesizelimit").Count > 0 && String.IsNullOrEmpty(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) == false && Form1.IsNumeric(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                                    {
                                        tempFItem.Filesizelimit = Convert.ToInt64(folderNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                                    }else{
                                        tempFItem.Filesizelimit = -1;
                                    }
                                    try
                                    {
                                        // "top" leaves the privilege and contributor fields
                                        // untouched. "co" and "ps" set isRootFolderisG and read
                                        // Privilege from the node. Any other browse id inherits
                                        // ParentIsG and ParentPrivilege and reads contributor from
                                        // the node. A missing Privilege or contributor element
                                        // throws here and is logged as e4, skipping the rest of
                                        // this branch.
                                        if (folderBrowseID != "top")
                                        {
                                            if (folderBrowseID == "co" || folderBrowseID == "ps")
                                            {
                                                tempFItem.isRootFolderisG = true;
                                                tempFItem.Privilege = folderNodes.Item(i).SelectNodes("Privilege").Item(0).InnerText;
                                            }
                                            else
                                            {
                                                tempFItem.isRootFolderisG = ParentIsG;
                                                string tmpContributor = "";
                                                tmpContributor = folderNodes.Item(i).SelectNodes("contributor").Item(0).InnerText;
                                                tempFItem.contributor = tmpContributor;
                                                // Each entityMode value falls back to the parent's
                                                // value when its element is absent.
                                                if (folderNodes.Item(i).SelectNodes("entityMode-contributor").Count > 0)
                                                {
                                                    tempFItem.contributor_contributor = folderNodes.Item(i).SelectNodes("entityMode-contributor").Item(0).InnerText;
                                                }else
                                                {
                                                    tempFItem.contributor_contributor = Parent_contributor;
                                                }
                                                if (folderNodes.Item(i).SelectNodes("entityMode-teamMember").Count > 0)
                                                {
                                                    tempFItem.contributor_teamMember = folderNodes.Item(i).SelectNodes("entityMode-teamMember").Item(0).InnerText;
                                                }else
                                                {
                                                    tempFItem.contributor_teamMember = Parent_teamMember;
                                                }
                                                tempFItem.Privilege = ParentPrivilege  ;
                                            }
                                        }
                                    }
                                    catch(Exception e4)
                                    {
                                        Console.Out.WriteLine("DirectoryEnumerationContext e4" + e4.Message);
                                    }


                                }
                                catch (Exception e5)
                                {
                                    // A failure anywhere above is only logged. The partly filled
                                    // item is still stored in the cache below.
                                    Console.Out.WriteLine("DirectoryEnumerationContext e5" + e5.Message);
                                }

                                // A path new to the cache first has zero access and modified times
                                // replaced by createdtime, then is added.
                                if (FITEM_OP.OP_Fitem_Contains(tempPath, false) == false)
                                {
                                    tempFItem.lastAccessTime = tempFItem.lastAccessTime == 0 ? tempFItem.createdtime : tempFItem.lastAccessTime;
                                    tempFItem.lastmodifiedtime = tempFItem.lastmodifiedtime == 0 ? tempFItem.createdtime : tempFItem.lastmodifiedtime;
                                    FITEM_OP.OP_Fitem_Add(tempPath, tempFItem, false);
                                }
                                else
                                {
                                    itemStorage tempFItem_Old = FITEM_OP.OP_Fitem_Get(tempPath, false);
                                    // The same id and the same parent id are taken to mean the
                                    // same server folder. The cached entry gets these fields and
                                    // is stored again under the same path.
                                    if (tempFItem_Old.id == tempFItem.id && tempFItem_Old.parentFolderid == tempFItem.parentFolderid)
                                    {
                                        tempFItem_Old.userId = tempFItem.userId;
                                        tempFItem_Old.type = tempFItem.type;
                                        tempFItem_Old.lastFolderBrowseTime = tempFItem.lastFolderBrowseTime;
                                        // Zero access and modified times fall back to createdtime
                                        // here as well, matching the add branch.
                                        tempFItem_Old.lastAccessTime = tempFItem.lastAccessTime == 0 ? tempFItem.createdtime : tempFItem.lastAccessTime;
                                        tempFItem_Old.createdtime = tempFItem.createdtime;
                                        tempFItem_Old.lastmodifiedtime = tempFItem.lastmodifiedtime == 0 ? tempFItem.createdtime : tempFItem.lastmodifiedtime;
                                        tempFItem_Old.Privilege = tempFItem.Privilege;
                                        tempFItem_Old.size = tempFItem.size;
                                        tempFItem_Old.Filesizelimit = tempFItem.Filesizelimit;
                                        FITEM_OP.OP_Fitem_Add(tempPath, tempFItem_Old, false);
                                    }
                                    else
                                    {
                                        // A different id or parent means the path now names
                                        // another server item. The old entry is removed only when
                                        // it is not open, and OP_Fitem_Add is called whether or
                                        // not the removal happened.
                                        try
                                        {
                                            itemStorage tempOFITEM = FITEM_OP.OP_Fitem_Get(tempPath, false);
                                            if (tempOFITEM != null && tempOFITEM.isFileOpen == false)
                                            {
                                                FITEM_OP.OP_Fitem_Remove(tempPath) ;
                                            }
                                            FITEM_OP.OP_Fitem_Add(tempPath, tempFItem, false);

                                        }
                                        catch(Exception e6) {
                                            Console.Out.WriteLine("DirectoryEnumerationContext e6" + e6.Message);
                                        }
                                    }
                                }
                            }
                            catch (Exception e7)
                            {
                                Console.Out.WriteLine("DirectoryEnumerationContext e7" + e7.Message);
                            }

                            // A folder whose id is "one.my.share" is cached above but left out of
                            // the listing.
                            if (folderNodes.Item(i).SelectNodes("id").Item(0).InnerText != "one.my.share")
                            {
                                FileInformation temp_fileInformation = new FileInformation();
                                temp_fileInformation.Attributes = FileAttributes.Directory;

                                long tempOffset = 0;
                                long tempTickTime = 0;
                                // The listed times come from the cache item's seconds, using the
                                // same tick formula as FileTimeC and FileTimeM.
                                tempTickTime = (Convert.ToInt64(tempFItem.lastAccessTime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime LacTime = new DateTime(tempTickTime);

                                tempTickTime = (Convert.ToInt64(tempFItem.lastmodifiedtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime LwrTime = new DateTime(tempTickTime);

                                tempTickTime = (Convert.ToInt64(tempFItem.createdtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime CrtTime = new DateTime(tempTickTime);

                                temp_fileInformation.CreationTime = CrtTime;
                                temp_fileInformation.LastAccessTime = LacTime;
                                temp_fileInformation.LastWriteTime = LwrTime;
                                // Length is the treesize value. When treesize failed to parse, it
                                // is 0.
                                temp_fileInformation.Length = fileSize;
                                temp_fileInformation.FileName = tempDisplayName;

                                //'檢查有無重覆
                                bool isNameExist = false;
                                // The duplicate test is an exact, case-sensitive name match
                                // against entries already in files, which at this point are only
                                // folders. Only the first folder with a given name is listed.
                                for (int x = 0; x < files.Count; x++)
                                {
                                    if (((FileInformation)files[x]).FileName == temp_fileInformation.FileName) { isNameExist = true; }
                                }

                                if (isNameExist == false)
                                {
                                    files.Add(temp_fileInformation);
                                }
                            }
                        }
                    }
                }
                catch(Exception e8)
                {
                    Console.Out.WriteLine("DirectoryEnumerationContext e8" + e8.Message);
                }

                try
                {
                    // The flag is reset so the masked search starts fresh for files, using the
                    // same clear_filename_Mask.
                    isNamePassed = false;
                    for (int i=0; i< fileNodes.Count; i++)
                    {
                        if (Mask != "*" && isNamePassed) { break; }
                        // tempUserId starts as RuningUserID, so GetFitemUserID is reached only
                        // when a uid element has empty text or RuningUserID is itself empty.
                        string tempUserId = RuningUserID;
                        // Unlike the folder pass, these reads have no try around each field. Any
                        // exception ends the whole file pass through e10, and files keeps what was
                        // added up to that point.
                        if ((fileNodes.Item(i).SelectNodes("display") != null) && fileNodes.Item(i).SelectNodes("display").Count != 0) { tempDisplayName = SimpleBase64.Decode(fileNodes.Item(i).SelectNodes("display").Item(0).InnerText); }

                        if (directory == @"\") { tempPath = directory + tempDisplayName; } else { tempPath = directory + @"\" + tempDisplayName; }
                        if (Mask != "*" && tempPath.ToLower(CultureInfo.InvariantCulture) == clear_filename_Mask.ToLower(CultureInfo.InvariantCulture)) { isNamePassed = true; }
                        if (isNamePassed == true || Mask == "*")
                        {
                            if (fileNodes.Item(i).SelectNodes("uid").Count > 0) { tempUserId = fileNodes.Item(i).SelectNodes("uid").Item(0).InnerText; }
                            tempID = "";
                            fileSize = 0;
                            if (fileNodes.Item(i).SelectNodes("id").Count > 0) { tempID = fileNodes.Item(i).SelectNodes("id").Item(0).InnerText; }
                            fileSize = 0;
                            if (fileNodes.Item(i).SelectNodes("size").Count > 0) { fileSize = Convert.ToInt64(fileNodes.Item(i).SelectNodes("size").Item(0).InnerText); }
                            // When both size and filesize exist, filesize wins because it is read
                            // second. Text that is not a number throws and ends the file pass.
                            if (fileNodes.Item(i).SelectNodes("filesize").Count >0) { fileSize = Convert.ToInt64(fileNodes.Item(i).SelectNodes("filesize").Item(0).InnerText); }

                            // Files always start from a new itemStorage, whereas folders reuse the
                            // cached object when it exists.
                            tempFItem = new itemStorage();
                            tempFItem.NameInServer = tempDisplayName;
                            tempFItem.parentFolderid = folderBrowseID;
                            tempFItem.id = tempID;
                            if (String.IsNullOrEmpty(tempUserId))
                            {
                                tempFItem.userId = GetFitemUserID(folderBrowseID, inUserId, tempFItem.id);
                            }else  {
                                tempFItem.userId  = tempUserId   ;
                            }

                            tempFItem.type = "FILE"; //文件夾內文件類型
                            tempFItem.size = fileSize;
                            // isEncrypted is "0" unless an isencrypted element is present.
                            tempFItem.isEncrypted = "0";
                            if (fileNodes.Item(i).SelectNodes("isencrypted").Count > 0) { tempFItem.isEncrypted = fileNodes.Item(i).SelectNodes("isencrypted").Item(0).InnerText; }


                            if (fileNodes.Item(i).SelectNodes("filesizelimit").Count > 0 && String.IsNullOrEmpty(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText) == false && Form1.IsNumeric(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText))
                            {
                                tempFItem.Filesizelimit  = Convert.ToInt64(fileNodes.Item(i).SelectNodes("filesizelimit").Item(0).InnerText);
                            }else{
                                    tempFItem.Filesizelimit = -1;
                            }

                            // The privilege rules are the same as for folders. Here, however, a
                            // missing Privilege element leaves Privilege unset, and a missing
                            // contributor gives "" instead of throwing.
                            if (folderBrowseID != "top")
                            {
                                if (folderBrowseID == "co" || folderBrowseID == "ps")
                                {
                                    tempFItem.isRootFolderisG = true;
                                    if (fileNodes.Item(i).SelectNodes("Privilege").Count > 0) { tempFItem.Privilege = fileNodes.Item(i).SelectNodes("Privilege").Item(0).InnerText; }
                                }
                                else
                                {
                                    tempFItem.isRootFolderisG = ParentIsG;
                                    string tmpContributor = "";
                                    if (fileNodes.Item(i).SelectNodes("contributor").Count > 0) { tmpContributor = fileNodes.Item(i).SelectNodes("contributor").Item(0).InnerText; }
                                    tempFItem.contributor = tmpContributor;
                                    if (fileNodes.Item(i).SelectNodes("entityMode-contributor").Count > 0)
                                    {
                                        tempFItem.contributor_contributor = fileNodes.Item(i).SelectNodes("entityMode-contributor").Item(0).InnerText;
                                    }
                                    else
                                    {
                                        tempFItem.contributor_contributor = Parent_contributor;
                                    }
                                    if (fileNodes.Item(i).SelectNodes("entityMode-teamMember").Count > 0)
                                    {
                                        tempFItem.contributor_teamMember = fileNodes.Item(i).SelectNodes("entityMode-teamMember").Item(0).InnerText;
                                    }
                                    else
                                    {
                                        tempFItem.contributor_teamMember = Parent_teamMember;
                                    }
                                    tempFItem.Privilege = ParentPrivilege ;
                                }
                            }

                            tempFItem.lastFileOpenTime = 0;
                            // Defaults are set before the attributes are read, so any time the
                            // server omits or sends as text that is not a number keeps the
                            // default_access_time value.
                            tempFItem.lastAccessTime = Convert.ToUInt32((default_access_time - unix_start_time).TotalSeconds);
                            tempFItem.createdtime = tempFItem.lastAccessTime;
                            tempFItem.lastmodifiedtime = tempFItem.lastAccessTime;
                            if (fileNodes.Item(i).SelectNodes("attribute") != null && fileNodes.Item(i).SelectNodes("attribute").Count !=0 && String.IsNullOrEmpty(fileNodes.Item(i).SelectNodes("attribute").Item(0).InnerText) == false)
                            {
                                XmlNodeList attrNodes = fileNodes.Item(i).SelectNodes("attribute");

                                // Each time is read only when its element exists and passes
                                // Form1.IsNumeric.
                                if (attrNodes.Item(0).SelectNodes("lastaccesstime") != null && attrNodes.Item(0).SelectNodes("lastaccesstime").Count != 0 && Form1.IsNumeric(attrNodes.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText))
                                {
                                    tempFItem.lastAccessTime = Convert.ToUInt32( attrNodes.Item(0).SelectNodes("lastaccesstime").Item(0).InnerText);
                                }

                                if (attrNodes.Item(0).SelectNodes("createdtime") != null && attrNodes.Item(0).SelectNodes("createdtime").Count != 0 && Form1.IsNumeric(attrNodes.Item(0).SelectNodes("createdtime").Item(0).InnerText))
                                {
                                    tempFItem.createdtime = Convert.ToUInt32(attrNodes.Item(0).SelectNodes("createdtime").Item(0).InnerText);
                                }

                                if (attrNodes.Item(0).SelectNodes("lastmodifiedtime") != null && attrNodes.Item(0).SelectNodes("lastmodifiedtime").Count != 0 && Form1.IsNumeric(attrNodes.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText))
                                {
                                    tempFItem.lastmodifiedtime = Convert.ToUInt32(attrNodes.Item(0).SelectNodes("lastmodifiedtime").Item(0).InnerText);
                                }

                                // A zero access time takes the modified time first, and the two
                                // lines after the block then turn any remaining zero into
                                // createdtime. For example, access 0, modified 0 and created 1000
                                // give access 1000 and modified 1000.
                                if (tempFItem.lastAccessTime == 0)
                                {
                                    tempFItem.lastAccessTime = tempFItem.lastmodifiedtime;
                                }
                            }
                            tempFItem.lastAccessTime = tempFItem.lastAccessTime == 0 ? tempFItem.createdtime : tempFItem.lastAccessTime;
                            tempFItem.lastmodifiedtime = tempFItem.lastmodifiedtime == 0 ? tempFItem.createdtime : tempFItem.lastmodifiedtime;
                            try
                            {
                                // All cache calls for files pass the flag true, while all calls in
                                // the folder pass use false.
                                if (FITEM_OP.OP_Fitem_Contains(tempPath, true) == false)
                                {
                                    FITEM_OP.OP_Fitem_Add(tempPath, tempFItem, true);
                                }
                                else
                                {
                                    itemStorage tempFItem_Old = FITEM_OP.OP_Fitem_Get(tempPath, true);
                                    // The same-item test matches the folder pass. The update here
                                    // also carries lastFileOpenTime, which is always 0 for files
                                    // read from the response.
                                    if (tempFItem_Old.id == tempFItem.id && tempFItem_Old.parentFolderid == tempFItem.parentFolderid)
                                    {
                                        tempFItem_Old.userId = tempFItem.userId;
                                        tempFItem_Old.type = tempFItem.type;
                                        tempFItem_Old.lastFolderBrowseTime = tempFItem.lastFolderBrowseTime;
                                        tempFItem_Old.lastAccessTime = tempFItem.lastAccessTime;
                                        tempFItem_Old.createdtime = tempFItem.createdtime;
                                        tempFItem_Old.lastmodifiedtime = tempFItem.lastmodifiedtime;
                                        tempFItem_Old.Privilege = tempFItem.Privilege;
                                        tempFItem_Old.lastFileOpenTime = tempFItem.lastFileOpenTime;
                                        tempFItem_Old.size = tempFItem.size;
                                        tempFItem_Old.Filesizelimit = tempFItem.Filesizelimit;
                                        FITEM_OP.OP_Fitem_Add(tempPath, tempFItem_Old, true);

                                    }
                                    else
                                    {
                                        itemStorage tempOFITEM = FITEM_OP.OP_Fitem_Get(tempPath, true);
                                        // For files, the old entry is also kept when it has a
                                        // replica_ID, not only when it is open. The new item is
                                        // added in either case.
                                        if (tempOFITEM != null && tempOFITEM.isFileOpen == false && String.IsNullOrEmpty(tempOFITEM.replica_ID) == true )
                                        {
                                            FITEM_OP.OP_Fitem_Remove(tempPath);
                                        }
                                        FITEM_OP.OP_Fitem_Add(tempPath , tempFItem, true);
                                    }
                                }
                            }
                            catch (Exception e9)
                            {
                                Console.Out.WriteLine("DirectoryEnumerationContext e9" + e9.Message);
                            }

                            // A file with an empty display name is cached but not listed. There is
                            // no duplicate check here, so a file sharing a folder's name is listed
                            // too.
                            if (tempDisplayName != "")
                            {
                                FileInformation temp_fileInformation = new FileInformation();
                                temp_fileInformation.Attributes = FileAttributes.Normal;
                                Function_Class.PrivilegeRight tmpRight =new Function_Class.PrivilegeRight(true);
                                // Rights come from the entity mode when both
                                // contributor_contributor and contributor_teamMember are set.
                                // Otherwise they come from ParentPrivilege with an empty second
                                // argument.
                                if (String.IsNullOrEmpty(tempFItem.contributor_contributor) == true || string.IsNullOrEmpty(tempFItem.contributor_teamMember)== true )
                                {
                                    tmpRight = FC.GetRightFromPrivilege(ParentPrivilege, "");
                                }else {
                                    tmpRight = FC.GetRightFromEntityMode(tempFItem.contributor_contributor, tempFItem.contributor_teamMember);

                                }

                                // An item owned by the running user is checked against CanDelete,
                                // and anyone else's against CanDeleteT. The assignment replaces
                                // Normal with ReadOnly rather than combining the two flags.
                                if (tempFItem.userId == RuningUserID)
                                {
                                    if (tmpRight.CanDelete == false)
                                    {
                                        temp_fileInformation.Attributes = FileAttributes.ReadOnly;
                                    }
                                }else
                                {
                                    if (tmpRight.CanDeleteT == false)
                                    {
                                        temp_fileInformation.Attributes = FileAttributes.ReadOnly;
                                    }
                                }


                                long tempOffset = 0;
                                long tempTickTime = 0;
                                // The conversion is the same seconds-to-ticks formula as in the
                                // folder pass, so equal seconds values give equal DateTime values
                                // in both lists.
                                tempTickTime = (Convert.ToInt64(tempFItem.lastAccessTime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime LacTime = new DateTime(tempTickTime);

                                tempTickTime = (Convert.ToInt64(tempFItem.lastmodifiedtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime LwrTime = new DateTime(tempTickTime);

                                tempTickTime = (Convert.ToInt64(tempFItem.createdtime) + tempOffset) * 10000000 + unix_start_time.Ticks;
                                DateTime CrtTime = new DateTime(tempTickTime);

                                temp_fileInformation.CreationTime = CrtTime;
                                temp_fileInformation.LastAccessTime = LacTime;
                                temp_fileInformation.LastWriteTime = LwrTime;
                                // Length is the size or filesize value read for this node. It is 0
                                // when neither element is present.
                                temp_fileInformation.Length = fileSize;
                                temp_fileInformation.FileName = tempDisplayName;
                                files.Add(temp_fileInformation);
                            }
                        }
                    }
                }
                catch(Exception e10)
                {
                    Console.Out.WriteLine("DirectoryEnumerationContext e10" + e10.Message);
                }

                // mIndex is set to 0 once files is built. This also happens when either pass ended
                // early through its catch.
                mIndex = 0;
            }
        }
    }
}
