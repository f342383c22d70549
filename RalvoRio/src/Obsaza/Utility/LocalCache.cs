/*
 * Keeps downloaded remote files in a local folder, one entry per user and file ID, each paired
 * with a sidecar ".info" file that holds a fingerprint of the remote entry's last write time, size
 * and head version. getLocalCacheFile and getLocalCacheFileStream follow the same path: they name
 * the entry by hashing the IDs and compare the stored fingerprint with one built from a fresh
 * InfoRelay lookup. On a mismatch they evict the oldest cached files to make room, download
 * through WebRelay and write a new fingerprint. The cache folder comes from a static base path
 * that the constructor can replace, so instances created later inherit the new base.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Obsaza.Utility;
using System.Security.Cryptography;



namespace Obsaza.Utility
{
    public class LocalCache
    {
        /// <summary>
        /// An instance field, but it is built from the static base path as that path stands when
        /// the object is created; the constructor rebuilds it when given its own base path.
        /// </summary>
        public string NewLocalCacheFolder = dataProgramPath + "LocalCache" +  System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// Static and overwritten by the constructor, so a base path passed to one instance carries
        /// over to later instances constructed with an empty path. The backslashes here are
        /// literal, while the cache folder's separator comes from Path.DirectorySeparatorChar.
        /// </summary>
        private static string dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\";

        private InfoRelay IR;
        private WebRelay WR;
        /// <summary>
        /// The size limit in megabytes; chackLocalCacheOverSize turns the default 100 into 100 *
        /// 1024 * 1024 = 104,857,600 bytes.
        /// </summary>
        public long LocalCacheMaxSize = 100;
        private string webRelayURL = "";
        /// <summary>
        /// IR and WR are kept for the lookups and downloads done later; the ref parameters are only
        /// read, never reassigned.
        /// </summary>
        public LocalCache(string indataProgramPath, ref InfoRelay inIR, ref WebRelay inWR, string inwebRelayURL)
        {
            IR = inIR;
            WR = inWR;

            if (!String.IsNullOrEmpty(indataProgramPath))
            {
                dataProgramPath = indataProgramPath;
                NewLocalCacheFolder = dataProgramPath + "LocalCache" + System.IO.Path.DirectorySeparatorChar;
            }

            // A failure to create the folder is swallowed, so construction still succeeds and the
            // missing folder only shows up in later size checks and downloads.
            try
            {
                System.IO.Directory.CreateDirectory(NewLocalCacheFolder);
            }
            catch { }
            webRelayURL = inwebRelayURL;
        }
        /// <summary>
        /// Makes room for a file of inNewFileSize bytes by deleting cached data files, oldest
        /// creation time first, until the running total drops below the limit. Example with the 100
        /// MB limit: 95 MB used plus a 10 MB new file gives 105 MB, so the oldest files are deleted
        /// until the total falls under 100 MB. The loop can end with the total still over the limit
        /// if it runs out of files.
        /// </summary>
        public void chackLocalCacheOverSize(long inNewFileSize)
        {
            long dirlength = 0;
            long availableSize = 0;
            availableSize = LocalCacheMaxSize * 1024 * 1024;
            dirlength = GetDirectorySize(NewLocalCacheFolder);
            // Nothing is removed while the sum stays at or under the limit.
            if (inNewFileSize + dirlength > availableSize)
            {
                DirectoryInfo oDirData = new DirectoryInfo(NewLocalCacheFolder);
                FileInfo[] arrFi = oDirData.GetFiles("*");
                //依建立時間對檔案做排序
                Array.Sort(arrFi, (f1, f2) => f1.CreationTime.CompareTo(f2.CreationTime));
                //可用空間由新檔案所需空間與已使用之空間做相加
                long tmpAvailableSize = inNewFileSize + dirlength;
                string filename = "";
                foreach (FileInfo fi in arrFi)
                {
                    try
                    {
                        filename = fi.Name;
                        // Sidecar .info files are skipped here and removed only together with
                        // their data file; their sizes count toward dirlength but are never
                        // subtracted.
                        if (filename.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(".info") == false)
                        {
                            // The matching .info must go too, because
                            // checkLocalCacheFileIsLastVersion reads only the .info, and a
                            // leftover one would mark the missing data as current.
                            fi.Delete();
                            try
                            {
                                System.IO.File.Delete(NewLocalCacheFolder + filename + ".info");
                            }
                            catch { }
                            // Reached only when the delete succeeded; a file whose delete throws
                            // is passed over by the outer catch and does not lower the total.
                            tmpAvailableSize = tmpAvailableSize - fi.Length;
                            // The test is strictly below, so landing exactly on the limit keeps
                            // deleting.
                            if (tmpAvailableSize < availableSize)
                            {
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Sums only the top level of the folder, .info files included. Directory.GetFiles throws
        /// if the folder is missing, and nothing here catches that.
        /// </summary>
        private long GetDirectorySize(string p)
        {
            string[] files = Directory.GetFiles(p, "*.*");
            long totalSize = 0;
            foreach (string name in files)
            {
                FileInfo info = new FileInfo(name);
                totalSize += info.Length;
            }
            return totalSize;
        }
        /// <summary>
        /// Returns the local path of an up-to-date copy, downloading it first when the stored
        /// fingerprint is missing or differs from the server's. Returns an empty string for an
        /// empty fileID or when no file exists at the path afterwards.
        /// </summary>
        public string getLocalCacheFile(string userID, string fileID, string token, bool isOwner)
        {
            string localCacheFilePath = "";
            if (String.IsNullOrEmpty(fileID))
            {
                return "";
            }
            // The name hashes userID and fileID together, so the same fileID cached for two users
            // gets two separate entries.
            localCacheFilePath = getLocalCacheFilePath(userID, fileID);
            //檢查cache是否為最新
            if (checkLocalCacheFileIsLastVersion(userID, fileID, token) == false)
            {
                //若為舊的重新下載
                //取得檔案info
                InfoRelay.GetEntryInfoReturn getFileInfoReturn = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);
                //計算空間大小，超過清除
                chackLocalCacheOverSize(getFileInfoReturn.FSize);

                // The full range from offset 0 to FSize is written straight to the cache path.
                WR.Directdownload(localCacheFilePath, fileID, 0, getFileInfoReturn.FSize, token, isOwner);

                // Written only after Directdownload returns, so if that call throws, no fresh
                // fingerprint is recorded, the mismatch persists and the next call downloads
                // again.
                System.IO.File.WriteAllText(getLocalCacheFilePath(userID, fileID) + ".info", getLocalCacheFileMD5Info(getFileInfoReturn.LastWriteTime, getFileInfoReturn.FSize, getFileInfoReturn.headversion));
            }
            if (System.IO.File.Exists(localCacheFilePath) == false)
            {
                localCacheFilePath = "";
            }
            return localCacheFilePath;
        }
        /// <summary>
        /// Uses the same refresh logic as getLocalCacheFile, but opens the cached file and hands
        /// the stream to the caller, who must dispose it. FileMode.OpenOrCreate means a missing
        /// file is created empty rather than reported; an empty fileID returns null.
        /// </summary>
        public Stream getLocalCacheFileStream(string userID, string fileID, string token, bool isOwner)
        {
            Stream fileStream = null;
            string localCacheFilePath = "";
            if (String.IsNullOrEmpty(fileID))
            {
                return fileStream;
            }
            localCacheFilePath = getLocalCacheFilePath(userID, fileID);
            //檢查cache是否為最新
            if (checkLocalCacheFileIsLastVersion(userID, fileID, token) == false)
            {
                //若為舊的重新下載
                //取得檔案info
                InfoRelay.GetEntryInfoReturn getFileInfoReturn = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);
                //計算空間大小，超過清除
                chackLocalCacheOverSize(getFileInfoReturn.FSize);

                WR.Directdownload(localCacheFilePath, fileID, 0, getFileInfoReturn.FSize, token, isOwner);
                System.IO.File.WriteAllText(getLocalCacheFilePath(userID, fileID) + ".info", getLocalCacheFileMD5Info(getFileInfoReturn.LastWriteTime, getFileInfoReturn.FSize, getFileInfoReturn.headversion));
            }
            //開啟filestream
            fileStream = System.IO.File.Open(localCacheFilePath, FileMode.OpenOrCreate);
            return fileStream;
        }
        /// <summary>
        /// True only when a .info file exists, the server lookup reports status "0", and the
        /// fingerprint built from its reply equals the stored text. Any other status leaves the
        /// server fingerprint empty, which never counts as a match, so the caller downloads again.
        /// </summary>
        public bool checkLocalCacheFileIsLastVersion(string userID, string fileID, string token)
        {
            //檢查cache內fileID之info檔是否存在
            //若不存在回傳false
            if (String.IsNullOrEmpty(fileID))
            {
                return false;
            }
            string localCacheFileInfoPath = getLocalCacheFilePath(userID, fileID) + ".info";
            if (System.IO.File.Exists(localCacheFileInfoPath) == false)
            {
                return false;
            }
            //紀錄local及雲端端info值，用於確認cache檔案要被更新
            string localFileMD5Info = "";
            string cloudFileMD5Info = "";

            //讀取目前cache info值
            localFileMD5Info = System.IO.File.ReadAllText(localCacheFileInfoPath);
            //取得檔案info
            InfoRelay.GetEntryInfoReturn getFileInfoReturn = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);
            //取得雲端端info值
            if (getFileInfoReturn.status == "0")
            {
                cloudFileMD5Info = getLocalCacheFileMD5Info(getFileInfoReturn.LastWriteTime, getFileInfoReturn.FSize, getFileInfoReturn.headversion);
            }
            // The non-empty check stops two empty fingerprints, such as a failed hash on both
            // sides, from counting as a match.
            if (cloudFileMD5Info == localFileMD5Info && !String.IsNullOrEmpty(cloudFileMD5Info))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Joins the three values as, for example, "&lt;time&gt;-1024-3", hashes the UTF-8 bytes
        /// with SHA-1 and returns the 20-byte digest as 40 uppercase hex characters, since
        /// BitConverter yields pairs like "AB-CD" and the dashes are stripped. Returns an empty
        /// string if hashing throws. The stored and server-side fingerprints both come from this
        /// function, so changing its format invalidates every existing entry.
        /// </summary>
        public string getLocalCacheFileMD5Info(string inLastWriteTime, long inFSize, long inheadversion)
        {
            //combine lastWriteTime-fileSize-headversion
            string combinString = inLastWriteTime + "-" + inFSize.ToString() + "-" + inheadversion.ToString();
            try
            {
                //convert to SHA1 hex string
                var md5Hasher = new SHA1CryptoServiceProvider();
                combinString = System.BitConverter.ToString(md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(combinString))).Replace("-", "");
            }
            catch
            {
                combinString = "";
            }
            return combinString;
        }
        /// <summary>
        /// Attempts both deletes independently and reports false if either one throws. File.Delete
        /// does not throw for an absent file, so a never-cached entry counts as deleted.
        /// </summary>
        public bool delLocalCacheFile(string userID, string fileID)
        {
            bool isDelSuccessful = true;
            try
            {
                System.IO.File.Delete(getLocalCacheFilePath(userID, fileID));
            }
            catch
            {
                isDelSuccessful = false;
            }
            try
            {
                System.IO.File.Delete(getLocalCacheFilePath(userID, fileID) + ".info");
            }
            catch
            {
                isDelSuccessful = false;
            }
            return isDelSuccessful;
        }
        /// <summary>
        /// Maps a user and a file to a fixed name in the cache folder: the SHA-1 of userID + "-" +
        /// fileID as 40 hex characters. Returns an empty string if hashing fails, and callers pass
        /// that on as the path.
        /// </summary>
        public string getLocalCacheFilePath(string userID, string fileID)
        {
            string md5string = "";
            try
            {
                var md5Hasher = new SHA1CryptoServiceProvider();
                md5string = System.BitConverter.ToString(md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(userID + "-" + fileID))).Replace("-", "");
            }
            catch { }
            if (String.IsNullOrEmpty(md5string))
            {
                return "";
            }
            return NewLocalCacheFolder + md5string;
        }
    }
}
