using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Remote_Drive_Manager.API
{
    /// <summary>
    /// The sign-in values the manager hands to the drive program through HKCU
    /// Software\OBSAZA\OmniStore\&lt;product&gt;\ (TK, SG, IR, WR as the drive program reads them; RT the refresh ticket).
    /// </summary>
    public class TokenHandler
    {
        private readonly string regPath;
        private string _PCID;

        public TokenHandler(string productName)
        {
            regPath = "Software\\OBSAZA\\OmniStore\\" + productName + "\\";
        }

        /// <summary>
        /// Key of the token encryption; the same as the drive program's PCID (Form1.Load.cs): first 16 hex digits of
        /// SHA-1(UTF-8(MachineGuid + user name)), MachineGuid the longer of the 64- and 32-bit values, "" when absent.
        /// </summary>
        public string PCID
        {
            get
            {
                if (string.IsNullOrEmpty(_PCID))
                {
                    string guid64 = MachineGuid(RegistryView.Registry64), guid32 = MachineGuid(RegistryView.Registry32);
                    string id = (guid64.Length > guid32.Length ? guid64 : guid32) + Environment.UserName;
                    using (SHA1 sha = new SHA1CryptoServiceProvider())
                        _PCID = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").Substring(0, 16);
                }
                return _PCID;
            }
        }

        private static string MachineGuid(RegistryView view)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                return key == null ? "" : Convert.ToString(key.GetValue("MachineGuid", ""));
        }

        public string RegToken { get { return Get("TK"); } set { Set("TK", value); } }
        public string RegSG { get { return Get("SG"); } set { Set("SG", value); } }
        public string RegIR { get { return Get("IR"); } set { Set("IR", value); } }
        public string RegWR { get { return Get("WR"); } set { Set("WR", value); } }
        public string RegReflashTicket { get { return Get("RT"); } set { Set("RT", value); } }

        private string Get(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
                return (string)key.GetValue(name, "");
        }

        private void Set(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
                key.SetValue(name, value ?? "");
        }
    }
}
