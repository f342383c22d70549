/*
 * Loads the main form's settings and keeps its per-user values under HKCU
 * Software\OBSAZA\OmniStore\<product>\. Main_Load reads the ini file first, then lets saved
 * AutoMount values from the registry override it. After that it fills the four drive-letter lists
 * and sets which panels are visible. When started with /s and AutoMount saved, it hides the window
 * and starts the login timer. The registry helpers share RegPath with TokenHandler, so both
 * classes read and write the same key.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Obsaza.Utility;
using Remote_Drive_Manager.API;
using Remote_Drive_Manager.Lorravel;

namespace Remote_Drive_Manager
{
    public partial class Main : Form
    {
        public struct Login_Return
        {
            public bool loginOK;
            public string status;
            public string UID;
            public string Token;
        }

        private ServiceGateway ServiceGateway { get { return SG; } set { SG = value; } }

        private BrowserForm BrowserWindow { get { return BF; } set { BF = value; } }

        private TokenHandler TokenHandler { get { return TH; } }

        /// <summary>
        /// This is the same path TokenHandler builds, so the values written here sit beside TK, SG,
        /// IR, WR and RT.
        /// </summary>
        private string RegPath { get { return "Software\\OBSAZA\\OmniStore\\" + strProductName + "\\"; } }

        private void SetRegistryKey(string name, string value)
        {
            // CreateSubKey opens the key and creates it if it is missing, so the first write on a
            // new profile still succeeds. A null value is stored as "".
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                key.SetValue(name, value ?? "");
        }

        private string GetRegistryKey(string name)
        {
            // The key is created if absent, so a missing key or value reads as "" and never as
            // null. Convert.ToString turns a non-string value, such as a DWORD, into text.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                return Convert.ToString(key.GetValue(name, ""));
        }

        /// <summary>A value of the machine-wide key of this product; null when the key or value is missing.</summary>
        private string GetRegistryKey_LM(string keyName)
        {
            // Unlike the HKCU helpers, this uses a separate "Remote Drive" branch under HKLM and
            // opens it read-only without creating it, so callers must handle null.
            using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey("Software\\OBSAZA\\OmniStore\\Remote Drive\\" + strProductName))
                return rkey == null ? null : (string)rkey.GetValue(keyName);
        }

        /// <summary>Settings-file encryption, the inverse of the drive program's DecodeEnSetting: 3DES-ECB, Base64.</summary>
        private string des3(string input)
        {
            // The key is built once, on first use, from the first 24 characters of the text. Those
            // give the 24 bytes a Triple DES key needs, one byte per ASCII character. In ECB mode
            // the iv is not used.
            if (key == null)
                key = Encoding.UTF8.GetBytes("PLACEHOLDER_SETTING_KEY_32_CHARS".Substring(0, 24));
            return Convert.ToBase64String(Des3.Des3EncodeECB(key, iv, Encoding.UTF8.GetBytes(input)));
        }

        /// <summary>The token a started drive process was given, by user and process id (encrypted as TK).</summary>
        private void SetRegKeyTokenByPID(string uid, string pid, string token)
        {
            // Each user id gets its own subkey. Each value in it is named after a process id and
            // holds that process's encrypted token.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath + uid + "\\"))
                key.SetValue(pid, SimpleEncrypt.StringEncrypt(token, false));
        }

        /// <summary>Opens the log folder (Obsaza.Utility.log's path).</summary>
        private void OPENLOGPATH(object sender, EventArgs e)
        {
            // An existing C:\RemoteDriveLog is preferred; otherwise the folder under the roaming
            // AppData is used.
            string path = Directory.Exists("C:\\RemoteDriveLog") ? "C:\\RemoteDriveLog" : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\Log";
            try
            {
                // The folder is created first so the shell can open it. Any failure is only logged
                // and nothing is shown to the user.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("OPENLOGPATH " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// visitorMode: the service-URL step (Login tagged SGINPUT, no Back); the folder panels as given; vloginMsg: the
        /// user id and password; p508: the captcha/OTP panel; canLogIn: Login signs in.
        /// </summary>
        private void ChangePanelShowHide(bool visitorMode, bool vMySync, bool vMyColl, bool vCollab, bool vPjSpace, bool vloginMsg, bool p508, bool canLogIn)
        {
            panel_SG.Visible = visitorMode;
            panel_UidPwd.Visible = vloginMsg;
            panel_MySync.Visible = vMySync;
            panel_MyColl.Visible = vMyColl;
            panel_Collab.Visible = vCollab;
            panel_PjSpace.Visible = vPjSpace;
            panel508.Visible = p508;
            // A Tag of "SGINPUT" marks the Login button as confirming the service URL rather than
            // signing in.
            button_Login.Tag = canLogIn ? "" : "SGINPUT";
            // Back is offered only after the service-URL step, and only when the ini allows the
            // gateway to be typed in.
            button_Back.Visible = !visitorMode && visInputSGW.ToLower() == "true";
        }

        /// <summary>With "Remote Drive SManager.ini" the user id is the Windows user's and cannot be changed.</summary>
        private void LockUserName()
        {
            if (IniFile == SupportLockUserNameIniFile)
            {
                textBox_userID.Text = Environment.UserName;
                textBox_userID.Enabled = false;
            }
        }

        private string Ini(string name, string value)
        {
            string v = IniHelper.getSocketConfig(name, IniFile);
            // An empty value counts as missing. A line such as "key=" therefore keeps the default
            // and cannot set an empty value.
            return v == "" ? value : v;
        }

        private void Main_Load(object sender, EventArgs e)
        {
            sProductName = strProductName;
            // sgw gets no default: without an ini line it is "", and the service-URL box starts
            // empty.
            sgw = IniHelper.getSocketConfig("sgw", IniFile);
            serviceportal_URL = Ini("serviceportal", serviceportal_URL);
            visInputSGW = Ini("isInputSGW", visInputSGW);
            showOPENIDLogin = Ini("showOPENID", "false").ToLower() == "true";
            issslpass = Ini("PassSSL", "false").ToLower() == "true";
            // In ticket mode the profile's gateway comes from the registry's SG, not from the ini
            // file.
            ReflahsTickMode = Ini("ticketmode", "false").ToLower() == "true";
            if (ReflahsTickMode)
                Program.ClientProfile.servicegw = TokenHandler.RegSG; // the gateway the stored refresh ticket belongs to
            isAddDomain = Ini("isAddDomain", isAddDomain);
            AddDomain = Ini("AddDomain", AddDomain);
            // MySyncFolder defaults to "true" rather than to the field's current value, unlike the
            // other three folders.
            visMySyncFolder = Ini("MySyncFolder", "true");
            visMyCollection = Ini("MyCollection", visMyCollection);
            visCollaboratio = Ini("Collaboration", visCollaboratio);
            visProjectSpace = Ini("ProjectSpace", visProjectSpace);
            isfixDrive = Ini("fixDrive", "false").ToLower() == "true";
            // The letters are split on commas without trimming. "D:, E:" gives "D:" and " E:", and
            // the items are appended to whatever Chrlist already holds.
            Chrlist.AddRange(Ini("DriveLetters", "D:,E:,F:,G:,H:,I:,J:,K:,L:,M:,N:,O:,P:,Q:,R:,S:,T:,U:,V:,W:,X:,Y:,Z:").Split(','));
            textBox_SG.Text = sgw;
            // AutoMount is compared case-sensitively with "True", the text a bool gives. The saved
            // values replace the ini ones: credentials, fixed letters, labels and checkboxes. A
            // non-empty SSGW also replaces the ini gateway.
            if (GetRegistryKey("AutoMount") == "True")
            {
                textBox_userID.Text = GetRegistryKey("USID");
                textBox_Password.Text = GetRegistryKey("USPD");
                MySyncFolderfixDrive = GetRegistryKey("MySyncFolder");
                CollaborationfixDrive = GetRegistryKey("Collaboration");
                MyCollectionfixDrive = GetRegistryKey("MyCollaboration");
                ProjectSpacefixDrive = GetRegistryKey("ProjectSpace");
                textBox_VL_MySync.Text = GetRegistryKey("label1");
                textBox_VL_MyColl.Text = GetRegistryKey("label2");
                textBox_VL_Collab.Text = GetRegistryKey("label3");
                textBox_VL_PjSpace.Text = GetRegistryKey("label4");
                checkBox_MySyncFolder.Checked = GetRegistryKey("MySyncFolderC") == "True";
                checkBox_Collaboration.Checked = GetRegistryKey("CollaborationC") == "True";
                checkBox_MyCollectionx.Checked = GetRegistryKey("MyCollaborationC") == "True";
                checkBox_PjSpace.Checked = GetRegistryKey("ProjectSpaceC") == "True";
                if (GetRegistryKey("SSGW") != "")
                    textBox_SG.Text = GetRegistryKey("SSGW");
                checkBox_AutoMount.Checked = true;
            }
            else if (visInputSGW.ToLower() == "true" && GetRegistryKey("LastSG") != "")
                textBox_SG.Text = GetRegistryKey("LastSG");
            // FillDrive must run after the registry restore so the saved letters are the ones
            // selected. Without AutoMount, the fixed-letter fields keep their earlier values.
            FillDrive(comboBox_MySync, label_DriveLatter_MySync, MySyncFolderfixDrive);
            FillDrive(comboBox_MyColl, label_DriveLatter_MyCollection, MyCollectionfixDrive);
            FillDrive(comboBox_Collab, label_DriveLatter_Collaboration, CollaborationfixDrive);
            FillDrive(comboBox_PjSpace, label_DriveLetter_PjSpace, ProjectSpacefixDrive);
            // In visitor mode the service-URL step is shown, the user id and password are hidden,
            // and Login does not sign in.
            bool visitor = visInputSGW.ToLower() == "true";
            ChangePanelShowHide(visitor, visMySyncFolder.ToLower() == "true", visMyCollection.ToLower() == "true", visCollaboratio.ToLower() == "true",
                visProjectSpace.ToLower() == "true", !visitor, false, !visitor);
            notifyIcon2.Icon = notifyIcon1.Icon;
            notifyIcon2.Text = FormTitle;
            AddTokenControlFile_FileEventWatcher();
            // IndexOf is compared with > 0 because index 0 of the command-line args is the program
            // itself, so "/s" has to be a real argument. Both conditions are needed before the
            // window hides and the login starts on its own.
            if (checkBox_AutoMount.Checked && Array.IndexOf(Environment.GetCommandLineArgs(), "/s") > 0)
            {
                isrestart = true;
                timer_Hide.Start();
                timer_Login.Start();
            }
        }

        /// <summary>The drive-letter list of one folder: the free letters, the fixed one chosen (the only one when fixDrive).</summary>
        private void FillDrive(ComboBox comboBox, Label label, string letter)
        {
            // Without fixDrive the free letters are listed. The saved letter is added if it is
            // missing, for example because it is in use or empty, so it can still be selected.
            // With fixDrive the saved letter is the only item and the list is locked.
            if (!isfixDrive)
                comboBox.Items.AddRange(GetCanUseDrives().ToArray());
            if (!comboBox.Items.Contains(letter))
                comboBox.Items.Add(letter);
            comboBox.SelectedItem = letter;
            comboBox.Enabled = !isfixDrive;
            label.Text = letter;
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close except one from Application.Exit runs exitAPP, including the window's
            // close button and a Windows shutdown.
            if (e.CloseReason != CloseReason.ApplicationExitCall)
                exitAPP();
        }

        private void checkBox_AutoMount_CheckedChanged(object sender, EventArgs e)
        {
            StartAutoRun(!checkBox_AutoMount.Checked, strProductName);
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The label mirrors the chosen letter; the other three handlers do the same for their
            // folders.
            label_DriveLatter_MySync.Text = comboBox_MySync.Text;
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            label_DriveLatter_MyCollection.Text = comboBox_MyColl.Text;
        }

        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            label_DriveLatter_Collaboration.Text = comboBox_Collab.Text;
        }

        private void comboBox_PjSpace_SelectedIndexChanged(object sender, EventArgs e)
        {
            label_DriveLetter_PjSpace.Text = comboBox_PjSpace.Text;
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Only a left double-click restores the window. Show comes first, then Normal undoes a
            // minimized state.
            if (e.Button == MouseButtons.Left)
            {
                Show();
                WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>Hides the window right after an automatic start (/s); the tray icon stays.</summary>
        private void timer_Hide_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so the window hides once and later shows are not undone.
            timer_Hide.Stop();
            Hide();
        }

        private void Main_SizeChanged(object sender, EventArgs e) { }
        private void checkBox_MySyncFolder_CheckedChanged(object sender, EventArgs e) { }
        private void label3_TextChanged(object sender, EventArgs e) { }
        private void label3_Click(object sender, EventArgs e) { }
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e) { }
        private void notifyIcon2_DoubleClick(object sender, EventArgs e) { }
        private void notifyIcon2_MouseClick(object sender, MouseEventArgs e) { }
        private void notifyIcon2_MouseMove(object sender, MouseEventArgs e) { }
        private void panel6_Paint(object sender, PaintEventArgs e) { }
        private void panel6_MouseHover(object sender, EventArgs e) { }
        private void timer_notifyIcon_Tick(object sender, EventArgs e) { }
    }
}
