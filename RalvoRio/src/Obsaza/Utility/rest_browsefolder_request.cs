/*
 * Carries the request parameters for browsing one folder page by page: the parent folder ID, the
 * wanted columns as a JSON array, a sharing flag, the sort column and direction, and the page
 * number and size.
 */
using System.Text.Json.Nodes;

namespace Obsaza.Utility
{
    /// <summary>
    /// SAPI用のデータ構造
    /// </summary>
    internal class rest_browsefolder_request
    {
        /// <summary>
        /// 1	読み取りフォルダID
        /// </summary>
        public int parent { get; set; }
        /// <summary>
        /// 取得対象カラム
        /// </summary>
        public JsonArray requiredColumns { get; set; }
        public int isShared { get; set; }
        public string orderBy { get; set; }
        /// <summary>
        /// An integer flag that pairs with the orderBy column name.
        /// </summary>
        public int isDescending { get; set; }
        public int pageNo { get; set; }
        public long pageSize { get; set; }
    }
}
