using System;

namespace Remote_Drive_Manager.Utility
{
    class Times
    {

        /// <summary>
        /// 取得時間戳記-微秒會捨去
        /// </summary>
        /// <param name="now"></param>
        /// <returns></returns>
        public static double GetTimestamp(DateTime now)
        {

            // now is counted in UTC from the epoch, so the offset in force at now applies.
            // Convert.ToInt64 rounds to the nearest second with ties to even, so 12.5 s gives 12.
            TimeSpan cha = now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0);

            return Convert.ToInt64(cha.TotalSeconds);
        }


        /// <summary>
        /// for log time useage
        /// </summary>
        /// <param name="timestamp">GetTimestamp's result</param>
        /// <returns></returns>
        public static DateTime ConvertTimestamp2Datetime(double timestamp)
        {
            DateTime UnitTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Inverse of GetTimestamp: the epoch is treated as UTC and the result is returned as
            // local time.
            return UnitTime.AddSeconds(timestamp).ToLocalTime();
        }
    }
}
