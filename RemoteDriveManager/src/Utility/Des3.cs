/*
 * Encrypts bytes with Triple DES in ECB mode with PKCS7 padding; Main.des3 uses it to encrypt
 * settings text.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Remote_Drive_Manager.Utility
{
    /// <summary>3DES as the drive program's Form1.Des3 (ECB, PKCS7).</summary>
    public class Des3
    {
        public static byte[] Des3EncodeECB(byte[] key, byte[] iv, byte[] data)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                // ECB ignores the iv, and equal 8-byte blocks encrypt to equal output.
                tdes.Mode = CipherMode.ECB;
                // PKCS7 rounds the output up to the next multiple of 8, adding a whole block when
                // the input is already a multiple: 10 bytes become 16, and 16 become 24.
                tdes.Padding = PaddingMode.PKCS7;
                CryptoStream cryptoStream = new CryptoStream(memoryStream, tdes.CreateEncryptor(key, iv), CryptoStreamMode.Write);
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the padded last block; without it ToArray would miss it.
                cryptoStream.FlushFinalBlock();
                byte[] encrypted = memoryStream.ToArray();
                cryptoStream.Close();
                memoryStream.Close();
                return encrypted;
            }
            catch (CryptographicException ex)
            {
                // A key of the wrong length, or another cryptographic error, gives null rather
                // than an exception.
                Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
                return null;
            }
        }
    }
}
