using System;
using System.Security.Cryptography;

namespace Obsaza.Utility
{
    /// <summary>
    /// Rijndael block cipher (ECB, PKCS7 padding) used by SimpleEncrypt. One source file for the manager and
    /// the drive program, so a token encrypted by one decrypts in the other. The key bytes are cut or
    /// zero-padded to the key size; DecryptData returns exactly the bytes EncryptData was given.
    /// </summary>
    public class AES
    {
        public enum nBlock { B128 = 128, B192 = 192, B256 = 256 }
        public enum nKey { K128 = 128, K192 = 192, K256 = 256 }

        public AES() { }

        public byte[] EncryptData(ref byte[] data, ref byte[] key, nBlock block, nKey keySize)
        {
            using (ICryptoTransform t = Create(key, block, keySize).CreateEncryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }

        public byte[] DecryptData(ref byte[] data, ref byte[] key, nBlock block, nKey keySize)
        {
            using (ICryptoTransform t = Create(key, block, keySize).CreateDecryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }

        private static RijndaelManaged Create(byte[] key, nBlock block, nKey keySize)
        {
            byte[] k = new byte[(int)keySize / 8];
            Array.Copy(key, k, Math.Min(key.Length, k.Length));
            return new RijndaelManaged { BlockSize = (int)block, KeySize = (int)keySize, Key = k, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
        }
    }
}
