/*
 * Encrypts strings or byte arrays with the AES type's EncryptData and returns Base64 text, and
 * reverses that with DecryptData. Each encrypt and decrypt method picks one of two key strings: a
 * fixed system key, or a replaceable key that SimpleEncrypt_init can overwrite for the whole
 * process. Text must be decrypted with the same key choice and key it was encrypted under. Most
 * failures are logged to the console and turned into an empty string or empty array rather than
 * thrown.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Obsaza.Utility
{
    public class SimpleEncrypt
    {
        /// <summary>
        /// Used when UseSystemKey is true. It is a const, so it cannot change at run time; the key
        /// bytes are its UTF-8 encoding.
        /// </summary>
        private const string ECKey = "PLACEHOLDER_KEY1"; //AesKey
        /// <summary>
        /// Used when UseSystemKey is false. It is static, so SimpleEncrypt_init replaces it for
        /// every caller in the process.
        /// </summary>
        private static string ECKUey = "PLACEHOLDER_KEY2";//AesKey
        /// <summary>
        /// Passed unchanged to every EncryptData and DecryptData call, so encryption and decryption
        /// always use the same block and key-size settings.
        /// </summary>
        private const AES.nBlock EnB = AES.nBlock.B128;//Aes PlainText AES.block,預設值 128 
        private const AES.nKey EnK = AES.nKey.K128;//Aes Key.size,預設值 128 

        /// <summary>
        /// Null or empty input is ignored and the current replaceable key stays. Data encrypted
        /// with UseSystemKey false before this call still needs the old key to decrypt.
        /// </summary>
        public static void SimpleEncrypt_init(string EC)
        {
            if (!string.IsNullOrEmpty(EC))
            {
                ECKUey = EC;
            }
        }

        /// <summary>
        /// UTF-8 encodes the text, encrypts it with the chosen key and returns Base64. These first
        /// lines sit outside the try, so a null WEStr throws to the caller instead of returning an
        /// empty string; their arrays are placeholders replaced inside the try.
        /// </summary>
        public static string StringEncrypt(String WEStr, bool UseSystemKey)
        {
            byte[] bytIn = new byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            byte[] bytOut = new byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            byte[] bytKey = new byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];

            try
            {
                AES a1c = new AES();

                bytIn = System.Text.Encoding.UTF8.GetBytes(WEStr);

                if (UseSystemKey)
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }

                bytOut = a1c.EncryptData(ref bytIn, ref bytKey, EnB, EnK);

                // Base64 is taken before bytOut is cleared below, since the returned string is
                // built from it.
                string strEncoding = Convert.ToBase64String(bytOut, 0, bytOut.Length);

                //AES Plaintext bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;

                //AES CipherText bytes clear
                if (bytOut != null & bytOut.Length > 0) Array.Clear(bytOut, 0, bytOut.Length - 1);
                bytOut = null;

                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                return strEncoding;
            }
            catch
            {
                //AES Plaintext bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;

                //AES CipherText bytes clear
                if (bytOut != null & bytOut.Length > 0) Array.Clear(bytOut, 0, bytOut.Length - 1);
                bytOut = null;

                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                // A failure returns an empty string after the same clearing as the success path.
                return "";
            }

        }

        /// <summary>
        /// UseSystemKey defaults to false, so a one-argument call uses the replaceable key; text
        /// from StringEncrypt(x, true) needs an explicit true here. Each stage (key bytes, Base64,
        /// DecryptData, UTF-8) has its own try that logs and returns an empty string, so an empty
        /// result means empty input or a failed stage.
        /// </summary>
        public static string StringDecrypt(String WEStr, bool UseSystemKey = false)
        {
            string strOutput = null;
            AES ku;
            byte[] bytIn = new byte[0];
            byte[] bytOut = new byte[0];
            byte[] bytKey = new byte[0];

            try
            {
                strOutput = "";
                // Only the empty string takes this early exit; null passes it, then fails in
                // FromBase64String, and that catch turns it into an empty string.
                if (WEStr == "")
                {
                    return "";
                }
                ku = new AES();

            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                strOutput = "";
                return "";
            }

            try
            {
                if (UseSystemKey)
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }

            try
            {
                bytIn = Convert.FromBase64String(WEStr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }

            try
            {
                bytOut = ku.DecryptData(ref bytIn, ref bytKey, EnB, EnK);

            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }

            try
            {
                // Invalid UTF-8 does not throw here; GetString substitutes replacement characters.
                strOutput = System.Text.Encoding.UTF8.GetString(bytOut, 0, bytOut.Length);

            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                strOutput = "";
                return "";
            }

            // The plaintext string is already built, so clearing bytOut afterwards does not affect
            // the return value.
            try
            {
                ku = null;

                //AES CipherText bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;

                //AES PlainText bytes clear
                if (bytOut != null & bytOut.Length > 0) Array.Clear(bytOut, 0, bytOut.Length - 1);
                bytOut = null;

                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                return strOutput;
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The byte-array counterpart of StringEncrypt. bytIn.Length is read before the try, so a
        /// null array throws to the caller rather than returning an empty string.
        /// </summary>
        public static string BinaryEncrypt(byte[] bytIn, bool UseSystemKey)
        {
            byte[] bytOut = new byte[bytIn.Length];
            bytIn = (byte[])bytIn.Clone();
            byte[] bytKey = new byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];

            try
            {
                AES a1c = new AES();

                if (UseSystemKey)
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }

                // bytIn is a local copy, so the clearing below leaves the caller's array intact.
                bytOut = a1c.EncryptData(ref bytIn, ref bytKey, EnB, EnK);

                string strEncoding = Convert.ToBase64String(bytOut, 0, bytOut.Length);

                //AES Plaintext bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;

                //AES CipherText bytes clear
                if (bytOut != null & bytOut.Length > 0) Array.Clear(bytOut, 0, bytOut.Length - 1);
                bytOut = null;

                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                return strEncoding;
            }
            catch (Exception ex)
            {
                // The log line is labelled StringEncrypt even though it comes from this method.
                Console.WriteLine("StringEncrypt error :" + ex.Message);
                //AES Plaintext bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;

                //AES CipherText bytes clear
                if (bytOut != null & bytOut.Length > 0) Array.Clear(bytOut, 0, bytOut.Length - 1);
                bytOut = null;

                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                return "";
            }

        }

        /// <summary>
        /// Reverses BinaryEncrypt with the same key choice; unlike StringDecrypt, UseSystemKey has
        /// no default. Every failure returns an empty array, the same as for empty input, so
        /// callers cannot tell the two apart by the result.
        /// </summary>
        public static byte[] BinaryDecrypt(String WEStr, bool UseSystemKey)
        {
            byte[] bytOut = new byte[0];
            AES ku;
            byte[] bytIn = new byte[0];
            byte[] bytKey = new byte[0];

            try
            {
                if (WEStr == "")
                {
                    return bytOut;
                }
                ku = new AES();
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return bytOut;
            }

            try
            {
                if (UseSystemKey)
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    bytKey = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return bytOut;
            }

            try
            {
                bytIn = Convert.FromBase64String(WEStr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return bytOut;
            }

            try
            {
                bytOut = ku.DecryptData(ref bytIn, ref bytKey, EnB, EnK);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return bytOut;
            }

            try
            {
                // bytOut is returned to the caller, so it is left uncleared while the ciphertext
                // and key bytes are wiped.
                ku = null;

                //AES CipherText bytes clear
                if (bytIn != null & bytIn.Length > 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;
                //AES Key bytes clear
                if (bytKey != null & bytKey.Length > 0) Array.Clear(bytKey, 0, bytKey.Length - 1);
                bytKey = null;

                return bytOut;
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return bytOut;
            }
        }
    }
}
