/*
 * Looks up the current user's nation through kernel32 and returns its friendly name or one of two
 * country codes as trimmed text. Each method gets the nation GeoID from GetUserGeoID, then calls
 * GetGeoInfo to fill a 100-character StringBuilder. Exceptions from these calls are swallowed and
 * "" is returned. The private constructor means callers use only the static methods.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Remote_Drive_Manager.Utility
{
    class RegionAndLanguageHelper
    {
        private const int GEO_FRIENDLYNAME = 8;
        //ENUM定義GetGeoInfo中geoClass的類型
        private enum GeoClass
        {
            Nation = 16,
            Region = 14
        } ;
        //獲取用戶地理位置信息，返回值應該是一個固定的值
        [DllImport("kernel32.dll",
            ExactSpelling = true,
            SetLastError = true,
            CallingConvention = CallingConvention.StdCall)]
        private static extern int GetUserGeoID(GeoClass geoClass);

        //獲取默認語言選項，返回一個數值這個數值對應當前語言的ID
        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        //獲取地理位置信息
        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, //傳入一個固定的值，這個值表示地理位置對應的一個固定的ID號
            int geoType, //傳入地理信息類型
            StringBuilder lpGeoData, //用於接受返回值的一個字符串
            int cchData, //字符串中字符的個數，sb.Capacity
            int langid //傳入當前語言的ID，可以調用其他的API獲得這個值
            );

        private RegionAndLanguageHelper()
        {
        }

        /// <summary>
        /// Returns the friendly name in the user's default language, taken from GetUserDefaultLCID.
        /// If GetGeoInfo writes nothing, the builder stays empty and "" is returned.
        /// </summary>
        public static string GetMachineCurrentLocationName()
        {
            int userGeoId = 0;
            int userDefaultLangId = 0;
            var sb = new StringBuilder(100);
            try
            {
                userGeoId = GetUserGeoID(GeoClass.Nation);
                userDefaultLangId = GetUserDefaultLCID();
                // sb.Capacity passes the buffer size, 100 characters, so the API writes no more
                // than that.
                GetGeoInfo(userGeoId, GEO_FRIENDLYNAME, sb, sb.Capacity, userDefaultLangId);
            }
            catch { }

            return sb.ToString().Trim();
        }

        public static string GetMachineCurrentLocation_ISO2()
        {
            int userGeoId = 0;
            // Both code lookups use this fixed language id rather than the user's default, so the
            // result does not change with the user's language setting.
            int userDefaultLangId = 1033;
            var sb = new StringBuilder(100);

            try
            {
                userGeoId = GetUserGeoID(GeoClass.Nation);
                GetGeoInfo(userGeoId, 4, sb, sb.Capacity, userDefaultLangId);
            }
            catch { }

            return sb.ToString().Trim();
        }

        public static string GetMachineCurrentLocation_ISO3()
        {
            int userGeoId = 0;
            int userDefaultLangId = 1033;
            var sb = new StringBuilder(100);

            try
            {
                userGeoId = GetUserGeoID(GeoClass.Nation);
                GetGeoInfo(userGeoId, 5, sb, sb.Capacity, userDefaultLangId);
            }
            catch { }

            return sb.ToString().Trim();
        }

    }
}
