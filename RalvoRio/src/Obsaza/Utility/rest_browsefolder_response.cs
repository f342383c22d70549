using System.Collections.Generic;

namespace Obsaza.Utility
{
    /// <summary>
    /// SAPIからのResponse部
    /// </summary>
    internal class rest_browsefolder_response
    {
        public int status { get; set; }
        /// <summary>
        /// status が0以外の場合はnull
        /// </summary>
        public int pageNo { get; set; }
        public long pageSize { get; set; }
        /// <summary>
        /// status できない項目作成
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// hasNextPage, like status, is an int, so a JSON true or false here fails to deserialize.
        /// </summary>
        public int hasNextPage { get; set; }
        /// <summary>
        /// 固有値（ルート用と読み直しの時に使用）
        /// </summary>
        public long folderId { get; set; }
        /// <summary>
        /// 呼び出し元folderID
        /// </summary>
        public long parent { get; set; }
        /// <summary>
        /// 独自使用（バックアップルートのみ有効）
        /// </summary>
        public long rootFolderId { get; set; }
        /// <summary>
        /// ファイルステータス用（独自使用（バックアップルートのみ有効）以下かわり）
        ///  12 ルートフォルダ名
        /// </summary>
        public string folderName { get; set; }
        /// <summary>
        /// 当該フォルダの所有者, 自分の場合はnull("null")
        ///  47 所有者
        /// </summary>
        public string owner { get; set; }
        /// <summary>
        /// 当該フォルダの所有者の組織アドレス/ニックネーム
        ///  48 所有者(名前）
        /// </summary>
        public string ownerNickname { get; set; }

        /// <summary>
        /// Stays null when the response has no entries key, so check it before iterating.
        /// </summary>
        public List<entry> entries { get; set; }
    }
}
