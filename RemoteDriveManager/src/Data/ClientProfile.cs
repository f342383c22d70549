/*
 * Holds one client's session and account settings and builds the credentials sent with requests to
 * remote services. The sid and progkey getters pick one of two key pairs through isPrivate, which
 * reads an INI file beside the executable once and caches the result. des3, symmPassword and
 * authorization all use progkey, so they follow that same choice. Setting password also stores an
 * MD5 hex digest, and the cookie string adds version, OS and WMI-reported machine details. The
 * package methods read single characters of packge_att as flags.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Management;
using System.Net;
using System.Windows.Forms;


namespace Remote_Drive_Manager.Data
{
    public class ClientProfile
    {
        public ClientProfile() { }
        public string token = "";
        public string ReflashTick = "";
        public string inforelay = "", webrelay = "";
        public string servicegw = "";
        public string errStateCode = "0";
        public string asusid;
        private string _validateid="";
        private string _otp;
        public string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string posterror="";
        public string serviceportal = "https://portal.cloudstorage.example";
        public string aaespweb = "https://spweb.cloudservice.example";
        public readonly string omniutilsurl = "https://utils.cloudstorage.example/utils";
        public string packge_att = "";

        public string sid_n = "YOUR_PUBLIC_SID";
        public string progkey_n = "YOUR_PUBLIC_PROGRAM_KEY_HERE";

        public string sid_P = "YOUR_PRIVATE_SID";
        public string progkey_P = "YOUR_PRIVATE_PROGRAM_KEY_HERE";

        public string OTP
        {
            set { _otp = value; }
            get { return _otp; }
        }
        public string validateid
        {
            set { _validateid = value; }
            get { return _validateid; }
        }

        /// <summary>
        /// Cache for isPrivate with three states: -1 means not yet worked out, 0 means normal and 1
        /// means private. Only the isPrivate getter writes it.
        /// </summary>
        private int inisPrivate = -1;
        private string inSGReturn = "";
        /// <summary>
        /// Returns sid_P when isPrivate is true and sid_n otherwise. The first read may trigger the
        /// INI lookup.
        /// </summary>
        public string sid
        {
            get
            {
                if (this.isPrivate)
                {
                    return sid_P;
                }
                else {
                    return sid_n;
                }
            }

        }
        public string progkey
        {
            get
            {

                if (this.isPrivate)
                {
                    return this.progkey_P;
                }
                else
                {
                    return this.progkey_n;
                }
            }

        }
        /// <summary>
        /// Works out the value on the first successful read and returns it from inisPrivate after
        /// that.
        /// </summary>
        public bool isPrivate
        {
            get{
                string configKey = "";
                try
                {
                    if (this.inisPrivate == -1)
                    {
                        string allPath = Application.StartupPath + "\\Remote Drive Manager.ini";
                        if (System.IO.File.Exists(allPath))
                        {
                            configKey = Utility.IniHelper.getSocketConfig("sgw", allPath);
                        }

                        // The profile is normal only when sgw is empty and isInputSGW is not
                        // "true" in any letter case. If getSocketConfig returned null here,
                        // ToLower would throw and the catch below would leave the cache at -1.
                        if (string.IsNullOrEmpty(Utility.IniHelper.getSocketConfig("sgw", allPath)) && Utility.IniHelper.getSocketConfig("isInputSGW", allPath).ToLower(CultureInfo.InvariantCulture) != "true")
                        {
                            this.inisPrivate = 0;
                        }
                        else
                        {
                            this.inisPrivate = 1;
                        }

                        // showOPENID forces private mode even when the check above chose normal.
                        // This comparison is case-sensitive.
                        if (Utility.IniHelper.getSocketConfig("showOPENID", allPath) == "true")
                        {
                            this.inisPrivate = 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    
                }
                // After an exception inisPrivate is still -1, so this returns false and the INI is
                // read again on the next access.
                if (this.inisPrivate == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set{
            }
        }

        public string SGReturn{
            set { inSGReturn = value; }
            get { return inSGReturn; }
        }
 
        private string _pwd;
        private string _hashedPwd;

        /// <summary>
        /// Eight bytes, the Triple DES block size, passed with key to Des3EncodeECB.
        /// </summary>
        private byte[] iv = { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8 };
        /// <summary>
        /// Filled on the first des3 call from progkey and then kept. A later change in which
        /// progkey is active does not alter it.
        /// </summary>
        private byte[] key;
        private string _symmPwd;

        private string _BRIVETIX_MANU;
        private string _BRIVETIX_PROD;
        public string password
        {
            // Keeps the digest in step with the plain value. Null or empty clears it, so MD5Pwd
            // then returns null.
            set
            {
                _pwd = value;
                if (string.IsNullOrEmpty(value))
                {
                    _hashedPwd = null;
                }
                else
                {
                    _hashedPwd = hashstring(value);
                }
            }
            get { return _pwd; }
        }
        /// <summary>
        /// Lowercases the input with invariant culture, encodes it as UTF-8, hashes it with MD5 and
        /// returns 32 uppercase hex characters without dashes. Because of the lowercasing, "Abc"
        /// and "abc" give the same result. A null input throws at ToLower.
        /// </summary>
        public string hashstring(string input)
        {
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var byteOutput = md5.ComputeHash(Encoding.UTF8.GetBytes(input.ToLower(CultureInfo.InvariantCulture)));
            var stringOutput = BitConverter.ToString(byteOutput);
            return stringOutput.Replace("-", "");
        }
        /// <summary>
        /// Gives the same digest as hashstring, but as the raw 16 bytes.
        /// </summary>
        public byte[] hashstring_bytes(string input)
        {
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var byteOutput = md5.ComputeHash(Encoding.UTF8.GetBytes(input.ToLower(CultureInfo.InvariantCulture)));

            return byteOutput;
        }
        public string MD5Pwd
        {
            get
            {
                if (!string.IsNullOrEmpty(_hashedPwd))
                {
                    // Lowercases the stored uppercase digest, so callers get the form of
                    // hashstring's output in lowercase.
                    return _hashedPwd.ToLower(CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// The key is the UTF-8 bytes of the first 24 characters of progkey, which is 24 bytes when
        /// those characters are ASCII. Substring throws if progkey is shorter than 24 characters.
        /// The result is Base64, or null when no key is available or the helper returns null.
        /// </summary>
        public string des3(string input)
        {
            if (this.key == null && this.progkey != null)
            {
                this.key = Encoding.UTF8.GetBytes(this.progkey.Substring(0, 24));
            }
            if (this.key != null)
            {
                var byteInput = Encoding.UTF8.GetBytes(input); // Setup a byte array from the given string using UTF8 encoding
                var byteOutput = Utility.Des3.Des3EncodeECB(this.key, this.iv, byteInput); // Encode string, using key and iv from arguments
                if (byteOutput != null)
                {
                    return Convert.ToBase64String(byteOutput); // returning base64 encoded return value
                }
                return null;
            }
            return null;
        }
        public string symmPassword  // Password are stored in base64 encoded 3des encrypted
        {
            get
            {
                // Recomputed on every read, so the field always reflects the current password. A
                // null password throws inside Encoding.GetBytes.
                this._symmPwd = this.des3(this._pwd);

                return this._symmPwd;
            }
        }

        /// <summary>
        /// Builds the signature base "nonce=T&amp;signature_method=HMAC-SHA1&amp;timestamp=T",
        /// where the nonce reuses timestamp T, and signs it with progkey. For T=12345 the base is
        /// "nonce=12345&amp;signature_method=HMAC-SHA1&amp;timestamp=12345".
        /// </summary>
        public string authorization
        {
            get
            {
                string signatureMethod = "HMAC-SHA1";
                string timestamp = Convert.ToString(Utility.Times.GetTimestamp(DateTime.Now));
                string nonce = timestamp;
                var sign = new StringBuilder();
                sign.Append("nonce=").Append(nonce).Append("&signature_method=").Append(signatureMethod).Append("&timestamp=").Append(timestamp);
                // The whole base string, separators included, goes through the upper-case URL
                // encoder before signing.
                string urlEncode = Utility.Crypto.UrlEncodeUpperCase(sign.ToString());
                string signature = Utility.Crypto.doHMacSH1(urlEncode, this.progkey);
                var sbs = new StringBuilder();
                // The quoted name="value" pairs are joined by commas, with the signature last.
                sbs.Append("signature_method=\"").Append(signatureMethod).Append("\",")
                    .Append("timestamp=\"").Append(timestamp).Append("\",")
                    .Append("nonce=\"").Append(nonce).Append("\",")
                    .Append("signature=\"").Append(signature).Append("\"");
                return sbs.ToString();

            }
        }
        public string cookie
        {
            get
            {
                // OS_VER joins the major and minor version with a space, for example "10 0". sid
                // follows isPrivate, so this cookie changes with the INI settings.
                string result = "Cookie="+ "OMNISTORE_VER=1_0;a=;t=0;d=0;l=0;c=0;v=" + this.version + ";BRIVETIX_MANU=" + this.BRIVETIX_MANU + ";BRIVETIX_PROD=" + this.BRIVETIX_PROD + ";OS_VER=" + Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor) + ";sid=" + this.sid;
                return result;
            }
        }

        /// <summary>
        /// Queries WMI only while the cached value is null or empty, so an empty result repeats the
        /// query on each read.
        /// </summary>
        private string BRIVETIX_MANU
        {
            get
            {
                if (string.IsNullOrEmpty(this._BRIVETIX_MANU))
                {
                    this._BRIVETIX_MANU = Utility.WmiHandler.get_ComputerSystemManufacturer();
                }
                return this._BRIVETIX_MANU;
            }
        }

        private string BRIVETIX_PROD
        {
            get
            {
                if (string.IsNullOrEmpty(this._BRIVETIX_PROD))
                {
                    this._BRIVETIX_PROD = Utility.WmiHandler.get_ComputerSystemModel();
                }
                return this._BRIVETIX_PROD;
            }
        }

        public string AAEcookie
        {
            get
            {
                // A fixed string that reads no profile state.
                string result = "Set-Cookie:ONE_VER=1_0; path=/; sid=0001";
                return result;
            }
        }


        /// <summary>
        /// 目前方案是否無期限
        /// </summary>
        public bool IsNowPackageTimeUnlimited()
        {
            // Index 4 set to "1" means time-limited, and any other character there means
            // unlimited. An empty packge_att gives false, and a string shorter than 5 characters
            // throws in Substring. For example, "10B11" gives false.
            bool istimeunlimited = false;
            if (!string.IsNullOrEmpty(packge_att))
            {
                if (packge_att.Substring(4, 1) == "1")
                {
                    istimeunlimited = false;
                }
                else
                {
                    istimeunlimited = true;
                }
            }

            return istimeunlimited;
        }
        /// <summary>
        /// 目前方案是否容量不限
        /// </summary>
        public bool IsNowPackageUnlimited()
        {
            // Index 3 set to "1" means capacity-limited. For "10B11" the result is false, and for
            // "10B01" it is true.
            bool isunlimited = false;
            if (!string.IsNullOrEmpty(packge_att))
            {
                if (packge_att.Substring(3, 1) == "1")
                {
                    isunlimited = false;
                }
                else
                {
                    isunlimited = true;
                }
            }

            return isunlimited;
        }
        /// <summary>
        /// 目前方案是否付費
        /// </summary>
        public bool IsNowPackagePay()
        {
            // Only "1" at index 0 marks a paid plan. For "10B11" the result is true.
            bool ispay = false;
            if (!string.IsNullOrEmpty(packge_att))
            {
                if (packge_att.Substring(0, 1) == "1")
                {
                    ispay = true;
                }
            }

            return ispay;
        }

        /// <summary>
        /// 目前方案是否為企業級
        /// </summary>
        public bool IsNowPackageBusiness()
        {
            // Only an uppercase "B" at index 2 counts. For "10B11" the result is true, and for
            // "10b11" it is false.
            bool isBusiness = false;
            if (!string.IsNullOrEmpty(packge_att))
            {
                if (packge_att.Substring(2, 1) == "B")
                {
                    isBusiness = true;
                }
            }

            return isBusiness;
        }
    }
}
