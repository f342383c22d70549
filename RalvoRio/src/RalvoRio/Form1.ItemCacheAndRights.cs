/*
 * Keeps a cache of file and folder items keyed by normalized path, plus an index from each parent
 * folder path to the child paths recorded under it, and turns privilege strings into sets of
 * access flags. Every path goes through OP_Fitem_PathFix before it is used as a key, so adds,
 * lookups and removals all match on the same form. OP_Fitem_Add stores an item in the file or
 * folder dictionary and then registers it under its parent, and the two clearing methods use that
 * parent index to find which cached items to drop. DirectoryEnumerationContext hands out
 * FileInformation entries one at a time and picks the user id an item belongs to. Function_Class
 * decodes a hex digit or a pair of decimal numbers into PrivilegeRight flags.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Obsaza.Utility;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        #region "global var."
        public partial class DirectoryEnumerationContext
        {
            // 主要是在列出文件時仍記錄該目錄下所有相關的文件與文件夾

            public int mIndex;
            private OP_FItem FITEM_OP;
            
            /// <summary>
            /// Holds Form1.FileInformation entries; GetNextFileInfo casts each element to that
            /// type, so anything else stored here makes it throw.
            /// </summary>
            public ArrayList files;

            /// <summary>
            /// Private, so only code inside this class can create an instance.
            /// </summary>
            private DirectoryEnumerationContext()
            { }

            private Function_Class FC = new Function_Class();
            DateTime unix_start_time = new DateTime(1970, 1, 1);

            private string teamFolderID = "";
            private string teamFolderAdmin = "";

            /// <summary>
            /// Returns false with info set to null once mIndex reaches files.Count. Each call that
            /// returns true moves mIndex on by one, so repeated calls walk files in order. Nothing
            /// here moves the cursor back.
            /// </summary>
            public bool GetNextFileInfo(out Form1.FileInformation info)
            {
                // just returning the current item and advancing the index
                bool found = false;
                info = null;
                if (mIndex < this.files.Count)
                {
                    info = ((Form1.FileInformation)(files[mIndex]));
                    mIndex++;
                    found = true;
                }
                return found;
            }

            /// <summary>
            /// Chooses the owning user id in this order: team folder admin if FID is the team
            /// folder, then team folder admin if a non-empty PID is the team folder, then PUid if
            /// non-empty, else RuningUserID. Example: PID "", PUid "u1", FID not the team folder
            /// gives "u1".
            /// </summary>
            public string GetFitemUserID(string PID, string PUid, string FID)
            {
                if (FID == teamFolderID) {
                    return teamFolderAdmin;
                }else if (string.IsNullOrEmpty(PID)) {
                    if (string.IsNullOrEmpty(PUid)) {
                        return RuningUserID;
                    } else {
                        return PUid;
                    }
                } else {
                    // The parent is compared with the team folder only in this branch, where PID
                    // is non-empty.
                    if (PID == teamFolderID) {
                        return teamFolderAdmin;
                    }
                    if (string.IsNullOrEmpty(PUid)) {
                        return RuningUserID;
                    } else {
                        return PUid;
                    }
                }
            }
        }
        public partial class OP_FItem
        {
            public enum OP_FitemType
            {
                file,
                folder,
                both,
                None,
            }

            /// <summary>
            /// Null or empty paths and null items are ignored. A path is stored in one dictionary
            /// and removed from the other, so re-adding a former folder path as a file moves it.
            /// Any exception is logged and not rethrown.
            /// </summary>
            public void OP_Fitem_Add(string FPath, itemStorage Fitem, bool isFile = false)
            {
                if (string.IsNullOrEmpty(FPath))
                {
                    return;
                }
                if (Fitem == null)
                {
                    return;
                }
                FPath = OP_Fitem_PathFix(FPath);
                try
                {
                    if (isFile)
                    {
                        // Existing keys are overwritten through the indexer; new keys use Add, and
                        // if Add throws the indexer is used instead.
                        if (itemList_DE_FI.ContainsKey(FPath))
                        {
                            try
                            {
                                itemList_DE_FI[FPath] = Fitem;
                            }
                            catch
                            {
                                itemList_DE_FI[FPath] = Fitem;
                            }
                        }
                        else
                        {
                            try
                            {
                                itemList_DE_FI.Add(FPath, Fitem);
                            }
                            catch
                            {
                                itemList_DE_FI[FPath] = Fitem;
                            }
                        }
                        // Dropping the same path from the folder dictionary keeps each path in
                        // only one kind at a time.
                        if (itemList_DE_FO.ContainsKey(FPath))
                        {
                            itemList_DE_FO.Remove(FPath);
                        }
                    }
                    else
                    {
                        if (itemList_DE_FO.ContainsKey(FPath))
                        {
                            try
                            {
                                itemList_DE_FO[FPath] = Fitem;
                            }
                            catch
                            {
                                itemList_DE_FO[FPath] = Fitem;
                            }
                        }
                        else
                        {
                            try
                            {
                                itemList_DE_FO.Add(FPath, Fitem);
                            }
                            catch
                            {
                                itemList_DE_FO[FPath] = Fitem;
                            }
                        }
                        if (itemList_DE_FI.ContainsKey(FPath))
                        {
                            itemList_DE_FI.Remove(FPath);
                        }
                    }
                    // The parent link is recorded for files and folders alike, after the item
                    // itself is stored.
                    PFolderChilditemList_Add(FPath);
                }
                catch (Exception e)
                {
                    log.writeLog2("OP_Fitem_Add err:" + e.Message, true);
                }
            }

            /// <summary>
            /// Removes the path from both dictionaries whatever its kind; its entry in the parent's
            /// child list is left as it is.
            /// </summary>
            public void OP_Fitem_Remove(string FPathIn)
            {
                FPathIn = OP_Fitem_PathFix(FPathIn);
                itemList_DE_FI.Remove(FPathIn);
                itemList_DE_FO.Remove(FPathIn);
                return;
            }

            /// <summary>
            /// The loop checks the chosen dictionary at most six times: count goes 1 to 6 and the
            /// loop breaks at the first hit or once count passes 5.
            /// </summary>
            public bool OP_Fitem_Contains(string FPathIn, bool isFIle)
            {
                bool result = false;

                FPathIn = OP_Fitem_PathFix(FPathIn);

                int count = 0;
                while (result == false)
                {
                    count++;

                    if (isFIle)
                    {
                        result = itemList_DE_FI.ContainsKey(FPathIn);
                    }
                    else
                    {
                        result = itemList_DE_FO.ContainsKey(FPathIn);
                    }

                    if (result || count > 5)
                    {
                        break;
                    }
                    else
                    {
                        Task.Delay(20);
                    }
                }
                return result;
            }

            /// <summary>
            /// Sum of both dictionaries; ClearSubItemListByPath uses a zero result to return early.
            /// </summary>
            public int OP_Fitem_Count()
            {
                return itemList_DE_FI.Count + itemList_DE_FO.Count;
            }

            /// <summary>
            /// Looks in the folder dictionary unless isFIle is true. Lookup exceptions are
            /// swallowed, and after at most six attempts the result is null when nothing was found.
            /// </summary>
            public itemStorage OP_Fitem_Get(string FPathIn, bool isFIle = false)
            {
                itemStorage Fitem = null;
                FPathIn = OP_Fitem_PathFix(FPathIn);

                int count = 0;
                while (Fitem == null)
                {
                    count++;
                    try
                    {
                        if (isFIle)
                        {
                            Fitem = (itemStorage)(itemList_DE_FI[FPathIn]);
                        }
                        else
                        {
                            Fitem = (itemStorage)(itemList_DE_FO[FPathIn]);
                        }
                    }catch{}
                    if (Fitem != null || count > 5)
                    {
                        break;
                    }
                    else
                    {
                        Task.Delay(20);
                    }
                }
                
                return Fitem;
            }

            /// <summary>
            /// Adds inPath to the child list of its parent, taken as the text before the last
            /// backslash. Example: "\\a\\b.txt" has parent "\\a", and "\\a" gives "" which becomes
            /// the root "\\". A path with no backslash makes Substring throw, and that is logged.
            /// </summary>
            public void PFolderChilditemList_Add(string inPath)
            {
                // The root has no parent to register under.
                if (inPath == "\\")
                {
                    return;
                }
                try
                {
                    inPath = OP_Fitem_PathFix(inPath);
                    string Fpath_P = inPath.Substring(0, inPath.LastIndexOf("\\"));
                    if (Fpath_P == "")
                    {
                        Fpath_P = "\\";
                    }
                    ArrayList mList = new ArrayList();
                    // When the parent already has a list, mList is that stored list, so the Add
                    // below changes it in place.
                    if (PFolderChilditemList_DE.ContainsKey(Fpath_P))
                    {
                        mList = (ArrayList)PFolderChilditemList_DE[Fpath_P];
                    }
                    // Keeps each child path at most once per parent.
                    if (mList.Contains(inPath) == false)
                    {
                        mList.Add(inPath);
                    }
                    if (PFolderChilditemList_DE.ContainsKey(Fpath_P))
                    {
                        try
                        {
                            PFolderChilditemList_DE[Fpath_P] = mList;
                        }
                        catch
                        {
                            PFolderChilditemList_DE[Fpath_P] = mList;
                        }
                    }
                    else
                    {
                        try
                        {
                            PFolderChilditemList_DE.Add(Fpath_P, mList);
                        }
                        catch
                        {
                            PFolderChilditemList_DE[Fpath_P] = mList;
                        }
                    }
                }
                catch (Exception e)
                {                    
                    log.writeLog2("PFolderChilditemList_Add err:" + e.Message, true);
                }
            }

            /// <summary>
            /// Returns the stored list itself when there is one, so callers that change it change
            /// the index. A path whose lookup yields null gets a fresh empty list.
            /// </summary>
            public ArrayList PFolderChilditemList_Get(string inPath)
            {
                ArrayList mList = null;
                inPath = OP_Fitem_PathFix(inPath);
                mList  = (ArrayList)PFolderChilditemList_DE[inPath];
                if (mList == null)
                {
                    mList = new ArrayList();
                }
                return mList;
            }

            /// <summary>
            /// Drops only the parent's index entry; the cached items of its children stay.
            /// </summary>
            public void PFolderChilditemList_Remove(string inPath)
            {
                inPath = OP_Fitem_PathFix(inPath);
                try
                {
                    PFolderChilditemList_DE.Remove(inPath);
                }
                catch
                { }
            }
            /// <summary>
            /// 清掉啥相關文件如上層的list等清掉
            /// </summary>

            public void ClearSubItemListByPath(string inPath)
            {
                // Returns early when the cache is empty, the path is blank, or the path has no
                // child list.
                if (OP_Fitem_Count() == 0)
                {
                    return;
                }
                if (string.IsNullOrEmpty(inPath.Trim()))
                {
                    return;
                }
                inPath = OP_Fitem_PathFix(inPath);
                if (!(PFolderChilditemList_DE.ContainsKey(inPath)))
                {
                    return;
                }
                try
                {
                    ArrayList mList = PFolderChilditemList_Get(inPath);
                    // Only direct children are removed. Child folders' own child lists and the
                    // items under them are not walked.
                    foreach (string xPath in mList)
                    {
                        try
                        {
                            OP_Fitem_Remove(xPath);
                        }
                        catch
                        { }
                    }
                }
                catch
                {                
                }
                // The folder's index entry is dropped even when removing its children failed part
                // way.
                PFolderChilditemList_Remove(inPath);
            }

            /// <summary>
            /// Reconciles a folder's cached children with a fresh listing. Each node's "display"
            /// child is decoded and joined to the parent path. Any known child whose path is in
            /// neither the folder nor the file set is removed from both dictionaries and from the
            /// child list. Example: children "\\a\\x" and "\\a\\y" with a listing holding only "x"
            /// leaves "\\a\\x" and removes "\\a\\y".
            /// </summary>
            public void ClearPartSubItemListByPath(string inPathP, XmlNodeList fileNodes, XmlNodeList folderNodes)
            {
                inPathP = OP_Fitem_PathFix(inPathP);
                if (string.IsNullOrEmpty(inPathP.Trim()))
                {
                    return;
                }

                // A null node list counts as zero. An empty listing clears every child through
                // ClearSubItemListByPath.
                if ((fileNodes == null ? 0 : fileNodes.Count) + (folderNodes == null ? 0 : folderNodes.Count) == 0)
                {
                    try
                    {
                        ClearSubItemListByPath(inPathP);
                        return;
                    }
                    catch (Exception e)
                    {                        
                        log.writeLog2("ClearSubItemListByPath_new path: " + inPathP + " err 1:" + e.Message, true);
                        return;
                    }
                }
                try
                {
                    int ni;
                    string xDisplay = "";
                    string xPath = "";
                    ArrayList mList = PFolderChilditemList_Get(inPathP);
                    ArrayList fliders = new ArrayList();
                    ArrayList files = new ArrayList();
                    if (folderNodes != null && folderNodes.Count > 0)
                    {
                        for (ni = 0; ni <= folderNodes.Count - 1; ni++)
                        {
                            try
                            {
                                // A node with no "display" element or a bad value is skipped by
                                // the catch, so its path is not expected and any cached item for
                                // it gets removed below.
                                xDisplay = Obsaza.Utility.SimpleBase64.Decode(folderNodes.Item(ni).SelectNodes("display").Item(0).InnerText);
                                // Expected paths are built as parent + backslash + decoded display
                                // and run through OP_Fitem_PathFix, so they compare against the
                                // keys OP_Fitem_Add stored.
                                xPath = OP_Fitem_PathFix(inPathP.TrimEnd('\\') + "\\" + xDisplay);
                                if (!(fliders.Contains(xPath)))
                                {
                                    fliders.Add(xPath);
                                }
                            }
                            catch { }
                        }
                    }

                    if (fileNodes != null && fileNodes.Count > 0)
                    {
                        for (ni = 0; ni <= fileNodes.Count - 1; ni++)
                        {
                            try
                            {
                                xDisplay = Obsaza.Utility.SimpleBase64.Decode(fileNodes.Item(ni).SelectNodes("display").Item(0).InnerText);
                                xPath = OP_Fitem_PathFix(inPathP.TrimEnd('\\') + "\\" + xDisplay);
                                if (!(files.Contains(xPath)))
                                {
                                    files.Add(xPath);
                                }
                            }
                            catch { }
                        }
                    }
                    // Stale paths are collected first and taken out of mList afterwards, because
                    // removing from an ArrayList while a foreach runs over it throws.
                    ArrayList aftFilter = new ArrayList();
                    if (mList.Count > 0)
                    {
                        foreach (string xmPath in mList)
                        {
                            // A path counts as present if it is in either set, so a cached folder
                            // listed as a file, or the other way round, is kept.
                            if (!(fliders.Contains(xmPath)) && (!(files.Contains(xmPath))))
                            {
                                aftFilter.Add(xmPath);
                                try
                                {
                                    itemList_DE_FO.Remove(xmPath);
                                }
                                catch { }
                                try
                                {
                                    itemList_DE_FI.Remove(xmPath);
                                }
                                catch { }
                            }
                        }
                        if (aftFilter.Count > 0)
                        {
                            foreach (string rxPath in aftFilter)
                            {
                                mList.Remove(rxPath);
                            }
                            // Writes the trimmed list back under the parent key; it is the same
                            // list object PFolderChilditemList_Get returned.
                            PFolderChilditemList_DE[inPathP] = mList;
                        }
                    }
                }
                catch (Exception e)
                {                    
                    log.writeLog2("ClearSubItemListByPath_new path: " + inPathP + " err 2:" + e.Message, true);
                }
            }
        }
        #endregion
        #region "Function Class"
        public class Function_Class
        {

            /// <summary>
            /// Plain flags and the T-suffixed flags are separate. GetRightFromPrivilege sets each
            /// pair together, while GetRightFromEntityMode fills them from two different inputs.
            /// </summary>
            public struct PrivilegeRight
            {
                public bool CanWrite;
                public bool CanRead;
                public bool CanDownload;
                public bool CanCreate;
                public bool CanDelete;
                public bool CanWriteT;
                public bool CanReadT;
                public bool CanDownloadT;
                public bool CanCreateT;
                public bool CanDeleteT;

                /// <summary>
                /// Every flag starts true whatever value is passed.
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

            /// <summary>
            /// 以inPrivilege來解析目前操作使用者的雲端硬碟之角色，一律轉為小寫比較。
            /// </summary>

            public PrivilegeRight GetRightFromPrivilege(string inPrivilege, string inUserId)
            {
                PrivilegeRight Sreturn = new PrivilegeRight(true);
                // An empty privilege leaves every right on. inPrivilege must not
                // be null, because this check sits outside the try.
                if (inPrivilege.Length >= 1)
                {
                    try
                    {
                        // When inUserId matches RuningUserID ignoring case, every right stays on.
                        // A null inUserId throws inside the try and ends in the catch.
                        if (inUserId.ToLower(CultureInfo.InvariantCulture) != RuningUserID.ToLower(CultureInfo.InvariantCulture))
                        {
                            // A first character that is not a hex digit makes Convert.ToInt64
                            // throw, and the catch clears all eight flags it handles.
                            string ST = Convert.ToString(Convert.ToInt64(inPrivilege.Substring(0, 1).ToUpper(), 16), 2);
                            // Pads to four digits so digits below 8 still line up. Example: "3"
                            // gives "11", which becomes "0011".
                            while (ST.Length < 4)
                            {
                                ST = "0" + ST;
                            }
                            if (ST.Substring(0, 1) == "0")
                            {
                                Sreturn.CanCreate = false;
                                Sreturn.CanCreateT = false;
                            }
                            if (ST.Substring(1, 1) == "0")
                            {
                                Sreturn.CanRead = false;
                                Sreturn.CanReadT = false;
                            }
                            if (ST.Substring(2, 1) == "0")
                            {
                                Sreturn.CanWrite = false;
                                Sreturn.CanWriteT = false;
                            }
                            if (ST.Substring(3, 1) == "0")
                            {
                                Sreturn.CanDelete = false;
                                Sreturn.CanDeleteT = false;
                            }
                        }
                    }
                    catch
                    {
                        Sreturn.CanCreate = false;
                        Sreturn.CanCreateT = false;
                        Sreturn.CanRead = false;
                        Sreturn.CanReadT = false;
                        Sreturn.CanWrite = false;
                        Sreturn.CanWriteT = false;
                        Sreturn.CanDelete = false;
                        Sreturn.CanDeleteT = false;
                    }
                }
                return Sreturn;
            }

            /// <summary>
            /// 以中控條碼解析目前操作使用者的雲端硬碟存取權限
            /// </summary>


            public PrivilegeRight GetRightFromEntityMode(string inEntityMode_C, string inEntityMode_T)
            {
                PrivilegeRight Sreturn = new PrivilegeRight(true);
                // Both strings must be non-null; Length is read outside the try.
                if (inEntityMode_C.Length >= 1 && inEntityMode_T.Length >= 1)
                {
                    try
                    {
                        long EMC = Convert.ToInt64(inEntityMode_C.ToUpper(), 10);
                        long EMT = Convert.ToInt64(inEntityMode_T.ToUpper(), 10);
                        // Padding only adds zeros. A value above 63 has more than six digits and
                        // positions still count from its leftmost digit. Example: 64 is "1000000",
                        // which clears all five flags it controls.
                        string ST = Convert.ToString(EMC, 2);
                        string ST2 = Convert.ToString(EMT, 2);
                        while (ST.Length < 6)
                        {
                            ST = "0" + ST;
                        }
                        while (ST2.Length < 6)
                        {
                            ST2 = "0" + ST2;
                        }

                        if (ST.Substring(1, 1) == "0")
                        {
                            Sreturn.CanDownload = false;
                        }
                        if (ST.Substring(2, 1) == "0")
                        {
                            Sreturn.CanCreate = false;
                        }
                        if (ST.Substring(3, 1) == "0")
                        {
                            Sreturn.CanRead = false;
                        }
                        if (ST.Substring(4, 1) == "0")
                        {
                            Sreturn.CanWrite = false;
                        }
                        if (ST.Substring(5, 1) == "0")
                        {
                            Sreturn.CanDelete = false;
                        }

                        // ST2 comes from inEntityMode_T and sets only the T-suffixed flags, with
                        // the same positions as ST.
                        if (ST2.Substring(1, 1) == "0")
                        {
                            Sreturn.CanDownloadT = false;
                        }
                        if (ST2.Substring(2, 1) == "0")
                        {
                            Sreturn.CanCreateT = false;
                        }
                        if (ST2.Substring(3, 1) == "0")
                        {
                            Sreturn.CanReadT = false;
                        }
                        if (ST2.Substring(4, 1) == "0")
                        {
                            Sreturn.CanWriteT = false;
                        }
                        if (ST2.Substring(5, 1) == "0")
                        {
                            Sreturn.CanDeleteT = false;
                        }
                    }
                    catch
                    {
                        // Any parse failure, such as non-digit text or a value too large for
                        // Int64, clears all ten flags.
                        Sreturn.CanDownload = false;
                        Sreturn.CanCreate = false;
                        Sreturn.CanRead = false;
                        Sreturn.CanWrite = false;
                        Sreturn.CanDelete = false;
                        Sreturn.CanDownloadT = false;
                        Sreturn.CanCreateT = false;
                        Sreturn.CanReadT = false;
                        Sreturn.CanWriteT = false;
                        Sreturn.CanDeleteT = false;
                    }
                }
                return Sreturn;
            }
        }


        #endregion
    }
}
