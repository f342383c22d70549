/*
 * Keeps downloaded copies of files in a local folder, one file for each user and file ID. Each
 * copy is named by the SHA-1 hex of "userID-fileID" and has a sibling ".info" file that holds a
 * SHA-1 of the entry's last write time, size and head version. getLocalCacheFile and
 * getLocalCacheFileStream ask checkLocalCacheFileIsLastVersion whether the stored .info still
 * matches what IR.API_GetEntryInfo reports. If it does not, they evict old files with
 * chackLocalCacheOverSize, download through WR.Directdownload and then rewrite the .info. The
 * folder path is built from a static base path that any constructor may overwrite, so all
 * instances share it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obsaza.Utility
{
    public class LocalCache
    {
        /// <summary>
        /// Shared by all instances: a constructor given a non-empty path overwrites it, and
        /// NewLocalCacheFolder's initializer reads it whenever an instance is built. So a later
        /// instance given an empty path inherits the last custom base path rather than the AppData
        /// one.
        /// </summary>
        private static string dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\";

        public string NewLocalCacheFolder = dataProgramPath + "LocalCache" + Path.DirectorySeparatorChar;
        private InfoRelay IR;
        private WebRelay WR;
        /// <summary>
        /// Limit in megabytes; chackLocalCacheOverSize multiplies it by 1024 * 1024, so the default
        /// 100 allows 104,857,600 bytes.
        /// </summary>
        public long LocalCacheMaxSize = 100;
        private string webRelayURL = "";

        public LocalCache(string indataProgramPath, ref InfoRelay inIR, ref WebRelay inWR, string inwebRelayURL)
        {
            IR = null;
            WR = null;

            IR = inIR;
            WR = inWR;

            if (!string.IsNullOrEmpty(indataProgramPath))
            {
                dataProgramPath = indataProgramPath;
                NewLocalCacheFolder = dataProgramPath + "LocalCache" + Path.DirectorySeparatorChar;
            }

            //判斷路徑
            try
            {
                // CreateDirectory does nothing when the folder already exists; a failure here is
                // ignored and only surfaces later, for example when GetDirectorySize lists the
                // folder.
                Directory.CreateDirectory(NewLocalCacheFolder);
            }
            catch { }

            webRelayURL = inwebRelayURL;
        }

        /// <summary>
        /// Makes room for inNewFileSize bytes. If that plus everything already in the folder
        /// exceeds the limit, data files are deleted oldest CreationTime first, each with its
        /// .info, until the running total drops strictly below the limit. Example: with a 100 MB
        /// limit, a 95 MB folder and a 10 MB new file give 105 MB, so the oldest files go until the
        /// total is under 100 MB.
        /// </summary>
        public void chackLocalCacheOverSize(long inNewFileSize)
        {
            long allFileSize = 0;
            long maxSize = 0;
            //1024 * 1024 =1048576=1m
            maxSize = LocalCacheMaxSize * 1024 * 1024;
            allFileSize = GetDirectorySize(NewLocalCacheFolder);
            if (inNewFileSize + allFileSize > maxSize)
            {
                //進入刪除
                DirectoryInfo Folder = new DirectoryInfo(NewLocalCacheFolder);
                FileInfo[] Files = Folder.GetFiles("*");
                Array.Sort(Files, delegate (FileInfo f1, FileInfo f2) { return f1.CreationTime.CompareTo(f2.CreationTime); });//將檔案進行時間排序
                // .info files are never candidates themselves; they are removed only together with
                // their data file.
                long temp = inNewFileSize + allFileSize;
                string tempFileName = "";
                foreach (FileInfo file in Files)
                {
                    // A file that cannot be deleted is skipped and the loop moves on to the next
                    // oldest; its length is not taken off the running total.
                    try
                    {
                        tempFileName = file.Name;
                        if (!tempFileName.ToLower(CultureInfo.InvariantCulture).EndsWith(".info"))
                        {
                            //代表檔案不是.info 檔
                            file.Delete();
                            try
                            {
                                System.IO.File.Delete(NewLocalCacheFolder + tempFileName + ".info");
                            }
                            catch { }
                            temp = temp - file.Length;
                            if (temp < maxSize)
                            {
                                //已經降到額度內了
                                //結束迴圈
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sums the lengths of the files directly inside p, .info files included; subfolders are
        /// not searched, because GetFiles searches only the top directory by default.
        /// </summary>
        private long GetDirectorySize(string p)
        {
            string[] a = Directory.GetFiles(p, "*.*");
            long b = 0;
            foreach (string name in a)
            {
                FileInfo info = new FileInfo(name);
                b += info.Length;
            }
            return b;
        }

        /// <summary>
        /// Returns the path of an up-to-date local copy, downloading it first when the version
        /// check fails. Returns "" when fileID is empty or when no file exists at the path
        /// afterwards. A stale copy costs two API_GetEntryInfo calls: one inside the check and one
        /// here, which supplies the size used for eviction and download.
        /// </summary>
        public string getLocalCacheFile(string userID, string fileID, string token, bool isOwner)
        {
            string returnFIle = "";
            if (string.IsNullOrEmpty(fileID))
            {
                //代表沒有fileID
                return "";
            }
            //取得file位置
            returnFIle = getLocalCacheFilePath(userID, fileID);
            if (!checkLocalCacheFileIsLastVersion(userID, fileID, token))
            {
                //檔案不是最新
                //重新下載一次
                InfoRelay.GetEntryInfoReturn resultO = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);
                // Eviction runs before the download so that space is freed for resultO.FSize
                // bytes; the old copy of this same file may be among the files deleted.
                chackLocalCacheOverSize(resultO.FSize);
                WR.Directdownload(returnFIle, fileID, 0, resultO.FSize, token, isOwner);

                //寫入到info檔
                string infoFilePath = getLocalCacheFilePath(userID, fileID) + ".info";
                // The .info is written after Directdownload returns and from the same resultO, so
                // the next check compares against the metadata this download was made for.
                File.WriteAllText(infoFilePath, getLocalCacheFileMD5Info(resultO.LastWriteTime, resultO.FSize, resultO.headversion));
            }

            if (!File.Exists(returnFIle))
            {
                returnFIle = "";
            }
            return returnFIle;
        }

        /// <summary>
        /// Takes the same refresh path as getLocalCacheFile but returns an open read/write stream,
        /// which the caller must dispose. Because of FileMode.OpenOrCreate, a missing file becomes
        /// a new empty file rather than null; only an empty fileID gives null.
        /// </summary>
        public System.IO.Stream getLocalCacheFileStream(string userID, string fileID, string token, bool isOwner)
        {
            System.IO.Stream returnFIle = null;
            if (string.IsNullOrEmpty(fileID))
            {
                //代表沒有fileID
                return returnFIle;
            }
            string tempfile = "";
            //取得file位置
            tempfile = getLocalCacheFilePath(userID, fileID);
            if (!checkLocalCacheFileIsLastVersion(userID, fileID, token))
            {
                //檔案不是最新
                //重新下載一次
                InfoRelay.GetEntryInfoReturn resultO = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);
                chackLocalCacheOverSize(resultO.FSize);
                WR.Directdownload(tempfile, fileID, 0, resultO.FSize, token, isOwner);

                //寫入到info檔
                string infoFilePath = getLocalCacheFilePath(userID, fileID) + ".info";
                File.WriteAllText(infoFilePath, getLocalCacheFileMD5Info(resultO.LastWriteTime, resultO.FSize, resultO.headversion));
            }

            returnFIle = File.Open(tempfile, System.IO.FileMode.OpenOrCreate);
            return returnFIle;
        }

        /// <summary>
        /// Returns true only when the .info exists, API_GetEntryInfo reports status "0", and the
        /// hash of the current metadata equals the stored text. An empty fileID, a missing .info,
        /// any other status or a mismatch all mean the copy must be downloaded again.
        /// </summary>
        public bool checkLocalCacheFileIsLastVersion(string userID, string fileID, string token)
        {
            //
            //檢查檔案是否為最新版
            //

            if (string.IsNullOrEmpty(fileID))
            {
                //代表沒有fileID
                return false;
            }

            string infoFilePath = getLocalCacheFilePath(userID, fileID) + ".info";
            if (!File.Exists(infoFilePath))
            {
                //info 檔案不存在
                //代表這個檔案不是最新檔
                return false;
            }

            string newInfoMD5 = "";
            string oldInfoMD5 = "";

            //讀取本機端目前info檔案
            oldInfoMD5 = System.IO.File.ReadAllText(infoFilePath);

            //取得最新資訊
            InfoRelay.GetEntryInfoReturn resultO = IR.API_GetEntryInfo(userID, token, fileID, InfoRelay.FItemType.File);

            if (resultO.status == "0")
            {
                //取得成功
                //產生現在這個檔案的雜湊
                newInfoMD5 = getLocalCacheFileMD5Info(resultO.LastWriteTime, resultO.FSize, resultO.headversion);
            }
            // The non-empty test stops a failed lookup or a failed hash, both of which leave
            // newInfoMD5 empty, from matching an empty .info file.
            if (newInfoMD5 == oldInfoMD5 && !string.IsNullOrEmpty(newInfoMD5))
            {
                //info 都對到，這個檔案是Local Cache中最新
                return true;
            }
            else
            {
                //資訊不同，或是沒取到新檔案資訊
                return false;
            }
        }

        /// <summary>
        /// Hashes with SHA-1: the string lastWriteTime-size-headversion, for example "t-2048-3", is
        /// UTF-8 encoded and hashed. BitConverter renders the hash as uppercase hex and the dashes
        /// are removed, giving 40 characters. Any exception yields "".
        /// </summary>
        public string getLocalCacheFileMD5Info(string inLastWriteTime, long inFSize, long inheadversion)
        {
            //
            //產生檔案info的雜湊
            //
            //修改時間 - 檔案大小 - 歷史版
            string resultMD5 = inLastWriteTime + "-" + inFSize + "-" + inheadversion;
            try
            {
                HashAlgorithm hashStr = new SHA1CryptoServiceProvider();
                resultMD5 = BitConverter.ToString(hashStr.ComputeHash(System.Text.Encoding.UTF8.GetBytes(resultMD5))).Replace("-", "");
                hashStr = null;

            }
            catch
            {
                resultMD5 = "";
            }
            return resultMD5;
        }

        /// <summary>
        /// Deletes the cached file and its .info independently, and returns false if either delete
        /// throws, for example on a locked file. File.Delete does not throw for a file that does
        /// not exist, so an entry that was never cached still returns true.
        /// </summary>
        public bool delLocalCacheFile(string userID, string fileID)
        {
            //刪除本機端的Cache檔案
            bool delReuslt = true;
            try
            {
                System.IO.File.Delete(getLocalCacheFilePath(userID, fileID));
            }
            catch
            {
                delReuslt = false;
            }

            try
            {
                System.IO.File.Delete(getLocalCacheFilePath(userID, fileID) + ".info");
            }
            catch
            {
                delReuslt = false;
            }

            return delReuslt;
        }

        /// <summary>
        /// Maps a user/file pair to a fixed name: the SHA-1 of "userID-fileID" as 40 uppercase hex
        /// characters, with no extension, inside NewLocalCacheFolder. The same fileID under two
        /// users gives two separate copies. Returns "" if hashing throws.
        /// </summary>
        public string getLocalCacheFilePath(string userID, string fileID)
        {
            //取得該檔案在Local中的Cache位置
            string resultPath = "";
            try
            {
                HashAlgorithm hashStr = new SHA1CryptoServiceProvider();
                resultPath = BitConverter.ToString(hashStr.ComputeHash(System.Text.Encoding.UTF8.GetBytes(userID + "-" + fileID))).Replace("-", "");
                hashStr = null;

            }
            catch
            {
            }

            if (string.IsNullOrEmpty(resultPath))
            {
                return "";
            }
            else
            {
                return NewLocalCacheFolder + resultPath;
            }
        }
    }
}
