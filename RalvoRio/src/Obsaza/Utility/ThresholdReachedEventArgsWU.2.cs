using System;

namespace Obsaza.Utility
{
    /// <summary>
    /// Event payload; each property stays null until the raiser sets it.
    /// </summary>
    public class ThresholdReachedEventArgsWU : EventArgs
    {
        /// <summary>
        /// 錯誤內容
        /// </summary>
        public string FromC { get; set; }
        /// <summary>
        /// 回應內容
        /// </summary>
        public string FromAPI { get; set; }
        /// <summary>
        /// 執行人
        /// </summary>
        public string UID { get; set; }        

    }
}
