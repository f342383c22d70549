using System;
using System.Text;

namespace OmniStoreLib.Utility
{
    /// <summary>String form of the Rijndael cipher (Obsaza.Utility.AES, 128-bit): Base64 of the UTF-8 text encrypted under the UTF-8 key.</summary>
    public class AES
    {
        public string StringEncrypt(string plain, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain), k = Encoding.UTF8.GetBytes(key);
            return Convert.ToBase64String(new Obsaza.Utility.AES().EncryptData(ref data, ref k, Obsaza.Utility.AES.nBlock.B128, Obsaza.Utility.AES.nKey.K128));
        }
    }
}
