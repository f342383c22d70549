/*
 * Holds the data for one file or folder item, the element type of a browse-folder response's
 * entries list. Every member is a settable auto-property with no logic of its own.
 */
namespace Obsaza.Utility
{
    internal class entry
    {
        public long entryId { get; set; }
        public string entryName { get; set; }
        /// <summary>
        /// An integer flag, like the other is* members, rather than a bool.
        /// </summary>
        public int isFolder { get; set; }
        /// <summary>
        /// RC2 ファイルステータス用
        ///  column名追加 hasChildren
        /// </summary>
        public int hasChildren { get; set; }
        /// <summary>
        /// Both sizes are stored independently, and nothing here derives one from the other.
        /// </summary>
        public long treesize { get; set; }
        public long filesize { get; set; }
        /// <summary>
        /// 独自使用（他クライアントでのフォルダ作成は、フォルダ名内に半角かけるがドライブ上では利用不可のため、フォルダ名とURI内文字列を区別して管理する）
        /// </summary>
        public string rawFolderName { get; set; }
        /// <summary>
        /// ドライブ上のファイル名とSAPI上のファイル名（URL）を区別して管理するフィールド（独自使用、当該カラムが設定されていない場合はRawFileName=entryNameと見なす処理を追加すること）
        /// </summary>
        public string rawFileName { get; set; }
        /// <summary>
        /// Both timestamps are stored as long values. Any conversion is left to the code that reads
        /// them.
        /// </summary>
        public long createdTimestampMillis { get; set; }
        public long lastModifiedTimestampMillis { get; set; }
        /// <summary>
        /// ごみ箱/コンテンツルートフォルダにある時に1
        /// </summary>
        public int isOrigDeleted { get; set; }
        /// <summary>
        /// 0:プライバシーのリスク機能無効
        /// 1:プライバシーのリスクあり
        /// 2:プライバシーのリスク検査非対象
        /// </summary>
        public int isPrivacyRisk { get; set; }
        /// <summary>
        /// 1:プライバシーのリスク疑惑あり
        /// </summary>
        public int isPrivacySuspect { get; set; }
        /// <summary>
        /// ウイルス感染ソフト
        /// </summary>
        public int isInfected { get; set; }
        /// <summary>
        /// The contributor is a string here, unlike the integer contributor inside entityMode.
        /// </summary>
        public string contributor { get; set; }
        public string contributorNickname { get; set; }
        /// <summary>
        ///  1000000019	権限フィールド内容更新（共有フォルダかつroの権限が0）
        /// </summary>
        public entityMode entityMode { get; set; }
        /// <summary>
        /// An integer flag. This class places no limits on its values, and the same holds for the
        /// counters and flags that follow.
        /// </summary>
        public int isShared { get; set; }
        public int nonmemberPrivilege { get; set; }
        public int fileVersion { get; set; }
        public int isMarked { get; set; }
        /// <summary>
        ///  計算の必要が出るのでnullいれておきます
        /// </summary>
        public string eTag { get; set; }
        /// <summary>
        /// A free-form string, with no check against eTag.
        /// </summary>
        public string checksumAlgorithm { get; set; }
    }
}
