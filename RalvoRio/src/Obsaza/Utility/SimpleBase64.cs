/*
 * Converts strings to and from Base64 over their UTF-8 bytes, so "hi" (bytes 0x68 0x69) becomes
 * "aGk=". Both methods print the exception message to the console and return an empty string on
 * failure, such as null input or malformed Base64, so callers cannot tell that apart from encoding
 * an empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Obsaza.Utility
{
    public class SimpleBase64
    {
        public static String Encode(String WEStr)
        {
            string strEncoding = null;

            byte[] byt;
            try
            {
                byt = System.Text.Encoding.UTF8.GetBytes(WEStr);
                strEncoding = Convert.ToBase64String(byt, 0, byt.Length);
                //base64 bytes clear
                if (byt != null & byt.Length > 0) Array.Clear(byt, 0, byt.Length - 1);
                byt = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                byt = null;
                strEncoding = "";
            }
            return strEncoding;
        }

        /// <summary>
        /// Invalid UTF-8 in the decoded bytes is not an error here; GetString substitutes
        /// replacement characters.
        /// </summary>
        public static String Decode(String WEStr)
        {
            string strOutput = null;
            byte[] byt;
            try
            {
                byt = Convert.FromBase64String(WEStr);
                strOutput = System.Text.Encoding.UTF8.GetString(byt, 0, byt.Length);
                //base64 bytes clear
                if (byt != null & byt.Length > 0) Array.Clear(byt, 0, byt.Length - 1);
                byt = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                byt = null;
                strOutput = "";
            }
            return strOutput;
        }



    }
}
