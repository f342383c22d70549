/*
 * Main window of a tray application that signs a user in to a storage gateway and maps its folders
 * (sync, collection, collaboration, project space) to drive letters with volume labels. The
 * constructor picks an ini file, reads the product name from it, builds the TokenHandler from that
 * name and seeds SimpleEncrypt with the handler's PC identifier, then sets up the tray icon and
 * menu. The login button moves through gateway entry, credential entry and a one-time-code step. A
 * watcher on a per-user flag file triggers silent re-login by refresh ticket. Helpers validate
 * IDs, read the installed version, toggle autorun, open links with an encrypted login parameter
 * and shut the app down.
 */
using Obsaza.Utility;
using Microsoft.Win32;
using Remote_Drive_Manager.API;
using Remote_Drive_Manager.Strings;
using Remote_Drive_Manager.Lorravel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;


namespace Remote_Drive_Manager
{
    public partial class Main : Form
    {
        private bool isLogout = true;
        private bool isfixDrive;
        private bool issslpass;
        private string serviceportal_URL = "https://portal01.alleren.example";
        /// <summary>
        /// Default drive letters for the four mapped folders; each comes with a matching volume
        /// label and a string "true"/"false" visibility flag below.
        /// </summary>
        private string MySyncFolderfixDrive = "X:";
        private string MyCollectionfixDrive = "Y:";
        private string CollaborationfixDrive = "Z:";
        private string ProjectSpacefixDrive = "W:";
        private string visInputSGW = "false";
        private string tripmsg = "";
        private string IniFile = "";
        private string SystemManufacturer = "";
        private string SystemModel = "";
        private List<string> UseDrives = new List<string>();
        private List<string> CanUseDrives = new List<string>();
        private List<string> Chrlist = new List<string>();
        private string FormTitle = "Remote Drive Manager";
        private string strProductName = "Remote Drive Manager";
        public ContextMenu m_menu;
        private string sgw = "https://gateway.storage.example/sg/";
        private string showAutoMount = "True";
        private string isAutoMount = "false";
        private string sProductName = "";
        private string MySyncFolderVolumnLable = "同步資料夾";
        private string MyCollectionVolumnLable = "MyCollection";
        private string CollaborationVolumnLable = "共用資料夾";
        private string ProjectSpaceVolumnLable = "專案資料夾";
        private string isAddDomain = "false";
        private string AddDomain = "";
        /// <summary>
        /// Two candidate ini files next to the executable; the constructor uses the second one
        /// whenever it exists, otherwise the first.
        /// </summary>
        private string OrgIniFile = Application.StartupPath + "\\Remote Drive Manager.ini";
        private string SupportLockUserNameIniFile = Application.StartupPath + "\\Remote Drive SManager.ini";
        private string visMyCollection = "false";
        private string visCollaboratio = "false";
        private string visMySyncFolder = "false";
        private string visProjectSpace = "false";
        private string com1txt = "";
        private string com2txt = "";
        private string com3txt = "";
        private string com4txt = "";
        private byte[] iv = new byte[8]
        {
          1,
          2,
          3,
          4,
          5,
          6,
          7,
          8
        };
        /// <summary>
        /// Watches the per-user token folder so that another process can request a ticket refresh
        /// by dropping a flag file.
        /// </summary>
        private FileSystemWatcher sfsw_CH;
        private TokenHandler TH;
        public bool isloginfinish;
        public bool isaloginok;
        /// <summary>
        /// Result of the last login attempt; fsw_Created checks its loginOK and status fields to
        /// decide between retrying and logging out.
        /// </summary>
        private Main.Login_Return LoginR;
        private SAPI_Data inSAPIData;
        private bool isrestart;
        private bool showSAML;
        private bool showOPENIDLogin;
        private bool ReflahsTickMode;
        private byte[] key;
        private bool ismove;
        private int buttoncount;
        private int pictureBox_Title_Old_Height = 159;
        private bool isdologin;
        private int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        private BrowserForm BF;
        private ServiceGateway SG;
        private string nowSystemWinVersionName = "";
        private IContainer components;
        private CheckBox checkBox_MySyncFolder;
        private CheckBox checkBox_MyCollectionx;
        private ComboBox comboBox_MySync;
        private ComboBox comboBox_MyColl;
        private Button button_Login;
        private Button button_Back;
        private Label label_DriveLatter_MySync;
        private Label label_DriveLatter_MyCollection;
        private CheckBox checkBox_Collaboration;
        private Label label_DriveLatter_Collaboration;
        private ComboBox comboBox_Collab;
        private NotifyIcon notifyIcon1;
        private CheckBox checkBox_AutoMount;
        private System.Windows.Forms.Timer timer_notifyIcon;
        private PictureBox pictureBox_Title;
        private Panel panel_OP;
        private Label label4;
        private Label label_SG;
        private TextBox textBox_SG;
        private Label label_DL_MySync;
        private Label label_DL_Collab;
        private Label label_DL_MyColl;
        private Label label_VL_MySync;
        private TextBox textBox_VL_MySync;
        private TextBox textBox_VL_Collab;
        private Label label_VL_Collab;
        private TextBox textBox_VL_MyColl;
        private Label label_VL_MyColl;
        private Panel panel_MySync;
        private Panel panel_MyColl;
        private Panel panel_Collab;
        private Panel panel_SG;
        private Panel panel_UidPwd;
        private TextBox textBox_Password;
        private TextBox textBox_userID;
        private Label label_PWD;
        private Label label_UID;
        private NotifyIcon notifyIcon2;
        private System.Windows.Forms.Timer timer_Hide;
        private System.Windows.Forms.Timer timer_Login;
        private LinkLabel linkLabel_SAML;
        private Label label_SAML;
        private LinkLabel linkLabel_ForgotPWD;
        private System.Windows.Forms.Timer timer_AccountStatusCheck;
        private Panel panel_panels;
        private Panel panel508;
        private PictureBox pictureBox508;
        private Label label_508;
        private TextBox textBox508;
        private Panel panel_PjSpace;
        private CheckBox checkBox_PjSpace;
        private Label label_DriveLetter_PjSpace;
        private ComboBox comboBox_PjSpace;
        private Label label_DL_PjSpace;
        private Label label_VL_PjSpace;
        private TextBox textBox_VL_PjSpace;

        /// <summary>
        /// P/Invoke into wininet; SetLastError lets Marshal.GetLastWin32Error report the cause
        /// after a false return.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetOption(
          IntPtr hInternet,
          int dwOption,
          IntPtr lpBuffer,
          int dwBufferLength);

        public Main()
        {
            // Controls must exist before the icon and menu assignments below touch notifyIcon1.
            this.InitializeComponent();
            if (File.Exists(this.SupportLockUserNameIniFile))
                this.IniFile = this.SupportLockUserNameIniFile;
            else
                this.IniFile = this.OrgIniFile;
            // The product name has to be known before TokenHandler is built, and TokenHandler
            // before SimpleEncrypt, which is seeded with its PCID.
            if (File.Exists(this.IniFile))
                this.strProductName = IniHelper.getSocketConfig("ProductName", this.IniFile);
            this.TH = new TokenHandler(this.strProductName);
            SimpleEncrypt.SimpleEncrypt_init(this.TH.PCID);
            // A logo.ico beside the executable overrides the embedded icon for both the window and
            // the tray; otherwise only the tray icon gets the 32x32 resource icon.
            if (File.Exists(Application.StartupPath + "\\logo.ico"))
            {
                this.Icon = Icon.ExtractAssociatedIcon(Application.StartupPath + "\\logo.ico");
                this.notifyIcon1.Icon = Icon.ExtractAssociatedIcon(Application.StartupPath + "\\logo.ico");
            }
            else
            {
                Icon icon = new Icon(Properties.Resources.RemoteDrive, new Size(32, 32));
                this.notifyIcon1.Icon = icon;
            }
            this.m_menu = new ContextMenu();
            this.ReflashMenu();
            this.notifyIcon1.ContextMenu = this.m_menu;
            this.LockUserName();
            this.TrackEvent("StartApp", "Run");
        }

        private void AddTokenControlFile_FileEventWatcher()
        {
            // Folder under the roaming AppData path; it is created first because FileSystemWatcher
            // needs an existing directory.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\T\\";
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            this.sfsw_CH = new FileSystemWatcher();
            this.sfsw_CH.InternalBufferSize = 65536;
            this.sfsw_CH.IncludeSubdirectories = false;
            // GetDirectoryName on a path ending in a backslash yields the folder itself, so the
            // watcher observes the T folder, not its parent.
            this.sfsw_CH.Path = Path.GetDirectoryName(path);
            // Only creations are handled; rewriting an existing flag file raises no event here.
            this.sfsw_CH.Created += new FileSystemEventHandler(this.fsw_Created);
            this.sfsw_CH.EnableRaisingEvents = true;
        }

        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            // Both sides are lower-cased and slashes normalised, so the check is case-insensitive
            // and works for either separator; for user "Ann" only a file named ann.flg passes.
            string lower = e.FullPath.Replace('/', '\\').ToLower(CultureInfo.InvariantCulture);
            StringBuilder stringBuilder = new StringBuilder("\\");
            stringBuilder.Append(this.inSAPIData.RuningUserID.ToLower(CultureInfo.InvariantCulture));
            stringBuilder.Append(".flg");
            if (!lower.EndsWith(stringBuilder.ToString().ToLower(CultureInfo.InvariantCulture)))
                return;
            // First attempt is made with the second argument false; retries pass true.
            Main.Login_Return loginReturn = this.Login_By_ReflashTick(this.inSAPIData.RuningUserID, false);
            // Statuses -999 and -990 are treated as retryable: the loop sleeps one second and
            // tries again for as long as one of them comes back. Any other failing status logs the
            // user out and stops.
            while (!loginReturn.loginOK)
            {
                if (loginReturn.status != "-999" && loginReturn.status != "-990")
                {
                    this.Logout_ACTION();
                    break;
                }
                Thread.Sleep(1000);
                loginReturn = this.Login_By_ReflashTick(this.inSAPIData.RuningUserID, true);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Message 17 is WM_QUERYENDSESSION; setting Result to 1 lets Windows end the session,
            // and the mount control file is written before the base handler runs.
            if (m.Msg == 17)
            {
                m.Result = (IntPtr)1;
                Console.WriteLine("winmsg: WM_QUERYENDSESSION");
                this.DiskMountControlFile(true, Program.ClientProfile.asusid);
            }
            base.WndProc(ref m);
        }

        private bool IsValidID(string inID)
        {
            try
            {
                // Rejects an ID containing any of * ? . , ; : / \ | + = < > [ ] or a tab, or
                // longer than 32 characters; "john.doe" fails on the dot, "john-doe" passes. A
                // null ID makes IsMatch throw, which the catch turns into false.
                return !new Regex("(\\*|\\?|\\.|\\,|\\;|\\:|\\/|\\\\|\\||\\+|\\=|\\<|\\>|\\[|\\]|\\t)+", RegexOptions.IgnoreCase).IsMatch(inID) && inID.Length <= 32;
            }
            catch
            {
                return false;
            }
        }

        private bool IsValidID_old(string inID)
        {
            try
            {
                // Requires a leading letter followed by letters, digits or hyphens; the repeated
                // group lets the whole ID grow past 30 characters, so "A1-B" passes and "1AB"
                // fails.
                return new Regex("^([A-Z][A-Z0-9-]{0,29})+$", RegexOptions.IgnoreCase).IsMatch(inID);
            }
            catch
            {
                return false;
            }
        }

        private string getversion()
        {
            string version = "";
            try
            {
                // OpenSubKey returns null when the product has no uninstall entry; the resulting
                // exception lands in the catch and yields an empty string.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.strProductName + "\\");
                version = (string)registryKey.GetValue("DisplayVersion");
            }
            catch
            {
                return "";
            }
            return version;
        }

        private string getversion64()
        {
            string version = "";
            try
            {
                // Same lookup under the 32-bit registry view used by 32-bit installers on 64-bit
                // Windows.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.strProductName + "\\");
                version = (string)registryKey.GetValue("DisplayVersion");
            }
            catch
            {
                return "";
            }
            return version;
        }

        private bool StartAutoRun(bool disableAutoRun, string strPDName)
        {
            try
            {
                string name = strPDName;
                string str = Application.ExecutablePath.ToString();
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (disableAutoRun)
                {
                    if (registryKey.GetValue(name) != null)
                        registryKey.DeleteValue(name, false);
                }
                else
                {
                    // Any existing value is removed before writing so the entry always points to
                    // the currently running executable, quoted and with the /s switch.
                    if (registryKey.GetValue(name) != null)
                        registryKey.DeleteValue(name, false);
                    registryKey.SetValue(name, "\"" + str + "\" /s");
                }
                registryKey.Close();
            }
            catch
            {
                // Any failure, such as a missing Run key giving a null registryKey, is reported as
                // false rather than thrown.
                return false;
            }
            return true;
        }

        private string MD5(string InStr)
        {
            MD5CryptoServiceProvider cryptoServiceProvider = new MD5CryptoServiceProvider();
            byte[] bytes = new ASCIIEncoding().GetBytes(InStr);
            byte[] hash = cryptoServiceProvider.ComputeHash(bytes);
            // Produces 32 uppercase hex characters; BitConverter's dash separators are stripped.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        private string GetWebAuthenString(string NowUserID, string NowUserPWd)
        {
            string s = "";
            long ticks = DateTime.Now.Ticks;
            // ticks % 17 is 0..16, and Substring drops that many leading digits of a fresh Ticks
            // string; with num 5 an 18-digit tick value keeps its last 13 digits. The second
            // Now.Ticks read can differ from the first.
            int num = Convert.ToInt16(ticks % 17L);
            string trimStr = this.MD5(NowUserPWd);
            // Four newline-terminated fields: user ID, password hash, truncated tick string and
            // the password itself, then AES-encrypted as a whole.
            s = NowUserID + "\n" + trimStr + "\n" + DateTime.Now.Ticks.ToString().Substring(num) + "\n" + NowUserPWd + "\n";
            string inStr = new OmniStoreLib.Utility.AES().StringEncrypt(s, "");
            return inStr;
        }

        public void OpenUrl(string linkurl, bool WithLogin = false)
        {
            string stringWebAuthenString = "";
            string fileName = "";
            try
            {
                if (string.IsNullOrEmpty(fileName))
                    fileName = "explorer.exe";
            }
            catch
            {
            }
            ProcessStartInfo processStartInfo = null;
            if (WithLogin)
            {
                try
                {
                    // The encrypted string is URL-encoded so its characters survive as a query
                    // value; if encryption throws, the link opens with an empty v value.
                    stringWebAuthenString += HttpUtility.UrlEncode(this.GetWebAuthenString(Program.ClientProfile.asusid, Program.ClientProfile.password));
                }
                catch
                {
                }
                try
                {
                    string str;
                    // Appends the auth value as v: directly when the URL already ends in "v=",
                    // with "&v=" when it already has a query, else with "?v=". A "?" at position 0
                    // does not count as a query.
                    if (Convert.ToString(linkurl).ToLower(CultureInfo.InvariantCulture).EndsWith("v="))
                        str = linkurl + stringWebAuthenString;
                    else if (Convert.ToString(linkurl).ToLower(CultureInfo.InvariantCulture).IndexOf("?") > 0)
                        str = linkurl + "&v=" + stringWebAuthenString;
                    else
                        str = linkurl + "?v=" + stringWebAuthenString;
                    if (fileName == "explorer.exe")
                    {
                        processStartInfo = new ProcessStartInfo(fileName);
                        // The URL is quoted so explorer receives it as one argument even if it
                        // contains spaces.
                        processStartInfo.Arguments = " \"" + str + "\"";
                    }
                    else
                    {
                        processStartInfo = new ProcessStartInfo(fileName);
                        processStartInfo.Arguments = " " + str;
                    }
                    try
                    {
                        processStartInfo.UseShellExecute = true;
                        // Launch failures are swallowed, so callers get no signal that the link
                        // did not open.
                        Process.Start(processStartInfo);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    if (fileName == "explorer.exe")
                    {
                        processStartInfo = new ProcessStartInfo(fileName);
                        processStartInfo.Arguments = " \"" + linkurl + "\"";
                    }
                    else
                    {
                        processStartInfo = new ProcessStartInfo(fileName);
                        processStartInfo.Arguments = " " + linkurl;
                    }
                    try
                    {
                        processStartInfo.UseShellExecute = true;
                        Process.Start(processStartInfo);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            processStartInfo = null;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The stored refresh ticket is cleared before every button path, so any login started
            // from this click cannot reuse it.
            this.TH.RegReflashTicket = "";
            // The button's Tag marks the gateway-entry step; in that step a visible SAML label
            // switches to the SAML view instead of showing the credential panels.
            if ((string)this.button_Login.Tag == "SGINPUT")
            {
                if (!this.label_SAML.Visible)
                {
                    if (string.IsNullOrEmpty(this.textBox_SG.Text))
                        MessageBox.Show(this, Strings.Strings.login_service_url, this.FormTitle, MessageBoxButtons.OK);
                    else
                        this.ChangePanelShowHide(false, this.panel_MySync.Visible, this.panel_MyColl.Visible, this.panel_Collab.Visible, this.panel_PjSpace.Visible, true, false, true);
                }
                else
                    this.ChangeSAMLLoginView(this.label_SAML.Visible);
            }
            else if (this.panel508.Visible)
            {
                // One-time-code step: the validation id kept in the picture box Tag is sent with
                // the typed code; a null Tag sends an empty id.
                if (this.pictureBox508.Tag == null)
                    Program.ClientProfile.validateid = "";
                else
                    Program.ClientProfile.validateid = (string)this.pictureBox508.Tag;
                Program.ClientProfile.OTP = this.textBox508.Text;
                this.login_action(true);
            }
            else
            {
                // Plain credential login clears any leftover code data from an earlier code step.
                Program.ClientProfile.validateid = "";
                Program.ClientProfile.OTP = "";
                if (this.showOPENIDLogin)
                    this.ChangeOPENIDLoginView(this.showOPENIDLogin);
                else {
                    // Blank volume-label boxes fall back to the default labels before login uses
                    // them.
                    if (string.IsNullOrEmpty(this.textBox_VL_MySync.Text))
                        this.textBox_VL_MySync.Text = this.MySyncFolderVolumnLable;
                    if (string.IsNullOrEmpty(this.textBox_VL_Collab.Text))
                        this.textBox_VL_Collab.Text = this.CollaborationVolumnLable;
                    if (string.IsNullOrEmpty(this.textBox_VL_MyColl.Text))
                        this.textBox_VL_MyColl.Text = this.MyCollectionVolumnLable;
                    this.login_action(true);
                }
            }
        }

        private void killRunRDDISK()
        {
            // Ends the helper processes named after the product; a process that has already exited
            // or refuses to die is ignored.
            foreach (Process process in Process.GetProcessesByName("RemoteDrive_" + this.sProductName))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
            }
        }

        private void exitAPP()
        {
            // Helpers are killed and both tray icons hidden before exiting, so no process or stale
            // tray icon stays behind.
            this.killRunRDDISK();
            this.notifyIcon1.Visible = false;
            this.notifyIcon2.Visible = false;
            Application.Exit();
        }

        private void FixTextbox_SG()
        {
            string str = this.textBox_SG.Text.Trim();
            if (!string.IsNullOrEmpty(str))
            {
                if (!str.StartsWith("https://"))
                    str = "https://" + str;
                if (str.EndsWith("/"))
                    str = str.Substring(0, str.Length - 1);
                if (!str.EndsWith("sg") && !str.EndsWith("sgssl"))
                    str += "/sg/";
                this.textBox_SG.Text = str;
            }
        }
    }
}
