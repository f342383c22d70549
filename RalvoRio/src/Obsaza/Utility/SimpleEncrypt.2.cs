/*
 * Encrypts and decrypts strings and byte arrays through the AES type's EncryptData and
 * DecryptData, using the B128 block and K128 key settings, and carries the ciphertext as Base64
 * text. Each call chooses between the constant ECKey and the static ECKUey, which
 * SimpleEncrypt_init can replace for the whole process. Both ends must therefore make the same
 * choice and hold the same key. Failures are not thrown to the caller: the string methods return
 * "" and BinaryDecrypt returns an empty array, and most failures are also written to the console.
 * Working buffers go through Array.Clear before each method returns.
 */
using System;
using System.Windows.Forms;

namespace Obsaza.Utility
{
    /// <summary>
    ///簡單全域加解密
    ///使用AES 128bit
    ///KEY值要輸入16碼
    /// </summary>
    public class SimpleEncrypt
    {
        /// <summary>
        /// Process-wide key used when UseSystemKey is false. It is converted to UTF-8 bytes, so its
        /// byte length, not its character count, is what reaches AES.
        /// </summary>
        private static string ECKUey = "YOUR_16CHAR_KEY!";
        private const string ECKey = "SYSTEM_AES_KEY16";
        private const AES.nBlock EnB = AES.nBlock.B128;
        private const AES.nKey EnK = AES.nKey.K128;

        #region "KEY值相關參數"

        /// <summary>
        /// Replaces the user key for every later call in the process; null or empty input keeps the
        /// current key, and no length check is made here.
        /// </summary>
        public static void SimpleEncrypt_init(string EC)
        {
            if (!string.IsNullOrEmpty(EC))
                ECKUey = EC;
        }
        #endregion "KEY值相關參數"

        #region "字串加密/解密"

        /// <summary>
        /// Encodes WEStr as UTF-8, encrypts it with the chosen key and returns the ciphertext as
        /// Base64, or "" if any step inside the try fails.
        /// </summary>
        public static string StringEncrypt(string WEStr, bool UseSystemKey)
        {
            string tmpEStr;
            AES aes;
            byte[] tmpBytes = new byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            byte[] aesBytes = new byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            byte[] keyBytes = new byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];
            try
            {
                aes = new AES();
                tmpBytes = System.Text.Encoding.UTF8.GetBytes(WEStr);

                if (UseSystemKey)
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }

                // tmpBytes and keyBytes are passed by ref, so whatever arrays they hold after this
                // call are the ones cleared below.
                aesBytes = aes.EncryptData(ref tmpBytes, ref keyBytes, EnB, EnK);

                tmpEStr = Convert.ToBase64String(aesBytes, 0, aesBytes.Length);
                aes = null;
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (aesBytes != null & aesBytes.Length != 0)
                {
                    Array.Clear(aesBytes, 0, aesBytes.Length - 1);
                }
                aesBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;

                return tmpEStr;
            }
            catch (Exception ex)
            {
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (aesBytes != null & aesBytes.Length != 0)
                {
                    Array.Clear(aesBytes, 0, aesBytes.Length - 1);
                }
                aesBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;
                aes = null;
                tmpEStr = "";
                return "";
            }
        }

        /// <summary>
        /// Reverses StringEncrypt: Base64 to bytes, decryption with the chosen key, then UTF-8 to
        /// string. Each stage has its own try, so the console message follows the stage that
        /// failed; any failure returns "".
        /// </summary>
        public static string StringDecrypt(string WEStr, bool UseSystemKey)
        {
            string tmpDStr = null;
            AES aes;
            byte[] tmpBytes = new byte[0];
            byte[] aesBytes = new byte[0];
            byte[] keyBytes = new byte[0];
            try
            {
                tmpDStr = "";
                // Empty input returns "" before any work is done; null is not caught here and
                // fails at FromBase64String instead, which also ends in "".
                if (WEStr == "") return "";

                aes = new AES();
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                tmpDStr = "";
                return "";
            }
            try
            {
                if (UseSystemKey)
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
            try
            {
                tmpBytes = Convert.FromBase64String(WEStr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
            try
            {
                // A wrong key or corrupt data is reported only if DecryptData throws. If it
                // returns bytes, they go on to UTF-8 decoding, where invalid sequences become
                // replacement characters.
                aesBytes = aes.DecryptData(ref tmpBytes, ref keyBytes, EnB, EnK);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
            try
            {

                tmpDStr = System.Text.Encoding.UTF8.GetString(aesBytes, 0, aesBytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                tmpDStr = "";
                return "";
            }
            try
            {
                aes = null;
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (aesBytes != null & aesBytes.Length != 0)
                {
                    Array.Clear(aesBytes, 0, aesBytes.Length - 1);
                }
                aesBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;

                return tmpDStr;
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
        }

        #endregion "字串加密/解密"

        #region "位元加密/解密"

        /// <summary>
        /// Encrypts raw bytes and returns Base64 text, or "" on failure. bytIn is not copied, so
        /// the clearing below can alter the caller's array; pass a copy if the plaintext is needed
        /// afterwards.
        /// </summary>
        public static string BinaryEncrypt(byte[] bytIn, bool UseSystemKey)
        {
            string tmpEStr;
            AES aes;
            byte[] tmpBytes = new byte[bytIn.Length];
            byte[] keyBytes = new byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];
            try
            {
                aes = new AES();

                if (UseSystemKey)
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }

                tmpBytes = aes.EncryptData(ref bytIn, ref keyBytes, EnB, EnK);

                tmpEStr = Convert.ToBase64String(tmpBytes, 0, tmpBytes.Length);
                aes = null;
                if (bytIn != null & bytIn.Length != 0)
                {
                    Array.Clear(bytIn, 0, bytIn.Length - 1);
                }
                bytIn = null;
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;
                return tmpEStr;
            }
            catch (Exception exp)
            {
                Console.WriteLine("StringEncrypt error :" + exp.Message);
                if (bytIn != null & bytIn.Length != 0)
                {
                    Array.Clear(bytIn, 0, bytIn.Length - 1);
                }
                bytIn = null;
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;
                aes = null;
                tmpEStr = "";
                return "";
            }
        }

        /// <summary>
        /// Turns Base64 text back into the decrypted bytes. tmpReBytes starts empty and is replaced
        /// only when DecryptData returns, so empty input and any failure up to and including
        /// decryption give a zero-length array, never null. The returned array is not cleared.
        /// </summary>
        public static byte[] BinaryDecrypt(string WEStr, bool UseSystemKey)
        {
            AES aes;
            byte[] tmpBytes = new byte[0];
            byte[] tmpReBytes = new byte[0];
            byte[] keyBytes = new byte[0];
            try
            {
                if (WEStr == "") return tmpReBytes;

                aes = new AES();
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return tmpReBytes;
            }

            try
            {
                if (UseSystemKey)
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    keyBytes = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return tmpReBytes;
            }
            try
            {
                tmpBytes = Convert.FromBase64String(WEStr);
            }
            catch (Exception exp)
            {
                Console.WriteLine("StringDecrypt error :" + exp.Message);
                return tmpReBytes;
            }

            try
            {
                tmpReBytes = aes.DecryptData(ref tmpBytes, ref keyBytes, EnB, EnK);
            }
            catch (Exception exp)
            {
                Console.WriteLine("StringDecrypt error :" + exp.Message);
                return tmpReBytes;
            }
            try
            {
                aes = null;
                if (tmpBytes != null & tmpBytes.Length != 0)
                {
                    Array.Clear(tmpBytes, 0, tmpBytes.Length - 1);
                }
                tmpBytes = null;
                if (keyBytes != null & keyBytes.Length != 0)
                {
                    Array.Clear(keyBytes, 0, keyBytes.Length - 1);
                }
                keyBytes = null;

                return tmpReBytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return tmpReBytes;
            }

        }

        #endregion "位元加密/解密"
    }
}
