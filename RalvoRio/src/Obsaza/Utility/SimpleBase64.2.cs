/*
 * Converts strings to and from Base64 over their UTF-8 bytes, returning "" instead of throwing
 * when the conversion fails.
 */
using System;

namespace Obsaza.Utility
{
    public class SimpleBase64
    {
        /// <summary>
        /// 字串Base64
        /// </summary>
        public static string Encode(string WEStr)
        {
            string tmpEStr = null;
            byte[] tmpBytes;
            // A null input makes GetBytes throw, so it comes back as "" after the message is
            // written to the console; "hi", for example, encodes to "aGk=".
            try
            {
                tmpBytes = System.Text.Encoding.UTF8.GetBytes(WEStr);
                tmpEStr = Convert.ToBase64String(tmpBytes, 0, tmpBytes.Length);
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
            }
            catch(Exception exp)
            {
                Console.WriteLine(exp.Message);
                tmpBytes = null;
                tmpEStr = "";
            }
            return tmpEStr;
        }

        /// <summary>
        /// 字串UnBase64
        /// </summary>
        public static string Decode(string WEStr)
        {
            string tmpDStr = null;
            byte[] tmpBytes;
            // Null or malformed Base64 lands in the catch and returns "". Decoded bytes that are
            // not valid UTF-8 become replacement characters rather than an error.
            try
            {
                tmpBytes = Convert.FromBase64String(WEStr);
                tmpDStr = System.Text.Encoding.UTF8.GetString(tmpBytes, 0, tmpBytes.Length);
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
            }
            catch(Exception exp)
            {
                Console.WriteLine(exp.Message);
                tmpBytes = null;
                tmpDStr = "";
            }
            return tmpDStr;
        }
    }
}
