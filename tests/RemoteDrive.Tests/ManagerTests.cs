/*
 * Drives the manager's main form inside this test process. Each test instance runs the manager's
 * Program.Main on its own STA thread, waits for the form, and then reads private controls, changes
 * them and calls private methods by reflection, posting most of that work to the UI thread through
 * Invoke or BeginInvoke. Modal message boxes are found among the open forms and answered from the
 * test thread. Dispose closes the form and joins the UI thread, so the next test can start a fresh
 * Main. The partial class also holds the sign-in jobs that SignInTests children run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Remote_Drive_Manager;
using Xunit;

namespace RemoteDrive.Tests
{
    /// <summary>
    /// The manager started by its own Program.Main on an STA thread of this process (one per test), driven through its
    /// controls. Its StartupPath is then the test host's folder, without the ini: product name and switches are the defaults.
    /// </summary>
    public sealed partial class ManagerTests : IDisposable
    {
        /// <summary>
        /// RunKey is the per-user Run key under which the auto-start checkbox writes a value named
        /// after Product.
        /// </summary>
        const string Exe = "Remote Drive Manager.exe", Product = "Remote Drive Manager", RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly Thread ui;
        readonly Main main;

        /// <summary>
        /// By default the form counts as ready once it is visible, which is the case after a normal
        /// start.
        /// </summary>
        public ManagerTests() : this(f => f.Visible) { }

        /// <summary>ready: when the started window may be used (a start with /s hides it at once).</summary>
        internal ManagerTests(Func<Main, bool> ready)
        {
            // Program.Main is looked up by name and invoked by reflection. The thread ends when
            // Main returns, and the exit tests check this with Join.
            ui = new Thread(() => typeof(Main).Assembly.GetType("Remote_Drive_Manager.Program").GetMethod("Main").Invoke(null, null));
            // WinForms forms and dialogs need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Application.OpenForms is enumerated from this thread while the UI thread may be
            // changing it. Wait treats the resulting InvalidOperationException as "not yet".
            main = Wait(() => Application.OpenForms.Cast<Form>().OfType<Main>().FirstOrDefault(ready));
        }

        public void Dispose()
        {
            // Close is posted only while the UI thread is alive, because tests that exit the
            // program have already ended it. The join is bounded, so a hung form cannot block the
            // run.
            if (ui.IsAlive)
                main.BeginInvoke((Action)main.Close);
            ui.Join(20000);
        }

        static T Wait<T>(Func<T> get) where T : class
        {
            // Polls up to 300 times with 100 ms sleeps, about 30 s, before throwing. A null result
            // and a collection-changed exception both count as not ready.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                try
                {
                    T value = get();
                    if (value != null)
                        return value;
                }
                catch (InvalidOperationException) { }
            }
            throw new TimeoutException();
        }

        T On<T>(Func<T> f) => (T)main.Invoke(f);
        /// <summary>
        /// Reads a private field of Main without marshalling to the UI thread. It is used both for
        /// controls and for plain fields such as isLogout.
        /// </summary>
        T Control<T>(string name) => (T)typeof(Main).GetField(name, Private).GetValue(main);
        object Call(string name, params object[] args) => On(() => typeof(Main).GetMethod(name, Private).Invoke(main, args));
        /// <summary>
        /// The click is posted with BeginInvoke rather than run through On, because Invoke would
        /// wait until a modal message box opened by the click is closed, and only this thread can
        /// close it.
        /// </summary>
        void Click(string button) => main.BeginInvoke((Action)(() => Control<Button>(button).PerformClick()));

        /// <summary>Waits for the next message box, answers it, returns its text.</summary>
        static string Answer(DialogResult answer)
        {
            // Finds the visible dialog by its type name and takes its text from the private
            // msgbox_text field.
            Form box = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible));
            string text = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
            // Setting DialogResult on a modal form closes it, so the pending ShowDialog in the
            // manager returns this answer.
            box.Invoke((Action)(() => box.DialogResult = answer));
            return text;
        }

        /// <summary>
        /// Returns null when the value is absent. OpenSubKey returns null for a missing key, so the
        /// auto-start test creates the key first.
        /// </summary>
        static string RunEntry()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                return (string)run.GetValue(Product);
        }

        [Fact]
        public void StartsAsAUserStartsIt()
        {
            using (var box = new Sandbox())
            {
                // Starts the manager as a separate Mono process in the sandbox. A normal start
                // never ends on its own, so the test passes if the process is still running after
                // 8 s; if it ended, its output becomes the failure message.
                ProcessStartInfo psi = box.StartInfo(Exe);
                using (Process p = Process.Start(psi))
                {
                    bool ended = p.WaitForExit(8000);
                    if (!ended)
                        p.Kill();
                    Assert.False(ended, p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd());
                }
                string log = Path.Combine(box.Home, ".config", "RemoteDrive", "Log");
                // The log is under the sandbox HOME's .config because StartInfo points
                // XDG_CONFIG_HOME there.
                Assert.Contains(Directory.GetFiles(log, "RemoteDrive_*.log"), f => File.ReadAllText(f).Contains("RDP version = "));
            }
        }

        [Fact]
        public void StartShowsTheLoginPanelsTrayIconAndMenu()
        {
            // At start only the user/password panel and the sync-folder panel are shown; the
            // collection, second-step and gateway panels stay hidden.
            Assert.True(On(() => Control<Panel>("panel_UidPwd").Visible && Control<Panel>("panel_MySync").Visible && !Control<Panel>("panel_MyColl").Visible
                && !Control<Panel>("panel508").Visible && !Control<Panel>("panel_SG").Visible));
            NotifyIcon tray = Control<NotifyIcon>("notifyIcon2");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            // Other tests index this menu directly: 1 opens the log folder, 2 logs out (hidden at
            // start), and 3 exits.
            string[] menu = main.m_menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray();
            Assert.StartsWith("Version : ", menu[0]);
            Assert.Equal(new[] { "Open log folder", "Logout", "Exit" }, menu.Skip(1));
            Assert.False(main.m_menu.MenuItems[2].Visible);
            Assert.Same(main.m_menu, Control<NotifyIcon>("notifyIcon1").ContextMenu);
        }

        [Fact]
        public void AutoStartCheckboxAddsAndRemovesTheRunEntry()
        {
            // The Run key may not exist yet in this process's isolated registry, and RunEntry can
            // only open an existing key.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            On(() => Control<CheckBox>("checkBox_AutoMount").Checked = true);
            // The value quotes the executable path and adds /s, the switch for a hidden start.
            Assert.Equal("\"" + Application.ExecutablePath + "\" /s", RunEntry());
            On(() => Control<CheckBox>("checkBox_AutoMount").Checked = false);
            Assert.Null(RunEntry());
        }

        [Fact]
        public void LoginWithoutUserPasswordOrFolderShowsTheMessageAndSendsNothing()
        {
            Click("button_Login");
            Assert.Equal("Enter your user id and password.", Answer(DialogResult.OK));
            On(() => Control<TextBox>("textBox_userID").Text = "alice");
            Click("button_Login");
            Assert.Equal("Enter your user id and password.", Answer(DialogResult.OK));
            On(() => Control<TextBox>("textBox_Password").Text = "secret123");
            // With user and password filled in but no folder checked, the folder check is the one
            // reached.
            On(() => Control<CheckBox>("checkBox_MySyncFolder").Checked = false);
            Click("button_Login");
            Assert.Equal("Choose at least one folder to connect.", Answer(DialogResult.OK));
            // Program.ClientProfile is a static field. Its asusid still being null is the test's
            // evidence that no sign-in was sent.
            object profile = typeof(Main).Assembly.GetType("Remote_Drive_Manager.Program").GetField("ClientProfile").GetValue(null);
            Assert.Null(((Remote_Drive_Manager.Data.ClientProfile)profile).asusid);
        }

        [Fact]
        public void TrayMenuOpensTheLogFolderAndExitEndsTheProgram()
        {
            // IsolateThisProcess points this process's XDG_CONFIG_HOME at InProcess/config, so the
            // log folder is there. Deleting it first shows that the menu item creates it again.
            string logs = Path.Combine(Sandbox.InProcess, "config", "RemoteDrive", "Log");
            Directory.Delete(logs, true);
            // On needs a return value, so the click is wrapped in a lambda that returns 0.
            On(() => { main.m_menu.MenuItems[1].PerformClick(); return 0; });
            Assert.True(Directory.Exists(logs));
            // Exit asks for confirmation in a modal box, so the click is posted and Answer
            // confirms it from this thread. After that the UI thread must end.
            main.BeginInvoke((Action)(() => main.m_menu.MenuItems[3].PerformClick()));
            Assert.Equal("Exit and disconnect the drives?", Answer(DialogResult.Yes));
            Assert.True(ui.Join(20000));
        }

        [Fact]
        public void IsValidIDTakesUpTo32CharactersWithoutSymbolsOrTabs()
        {
            // Spaces are allowed; the length limit is 32, and each of the listed characters and a
            // tab make the name invalid.
            Assert.True((bool)Call("IsValidID", "Team files 2024"));
            Assert.True((bool)Call("IsValidID", new string('a', 32)));
            Assert.False((bool)Call("IsValidID", new string('a', 33)));
            foreach (string name in new[] { "a*b", "a.b", "a:b", "a\\b", "a/b", "a|b", "a<b", "a\tb" })
                Assert.False((bool)Call("IsValidID", name), name);
        }

        [Fact]
        public void FixTextbox_SGMakesAnHttpsGatewayUrl()
        {
            // Each pair is input and expected text. A bare host or a URL gets https and the /sg/
            // path, an existing sgssl path is kept without its trailing slash, and empty text
            // stays empty.
            foreach (var c in new[] { new[] { "gw.example", "https://gw.example/sg/" }, new[] { " https://gw.example/ ", "https://gw.example/sg/" },
                new[] { "https://gw.example/sgssl/", "https://gw.example/sgssl" }, new[] { "", "" } })
            {
                On(() => Control<TextBox>("textBox_SG").Text = c[0]);
                Call("FixTextbox_SG");
                Assert.Equal(c[1], On(() => Control<TextBox>("textBox_SG").Text));
            }
        }

        [Fact]
        public void SettingsAndTokenKeysMatchTheDriveProgram()
        {
            // the drive program's DecodeEnSetting: 3DES-ECB under the first 24 characters of the setting key
            byte[] cfgValue = Convert.FromBase64String((string)Call("des3", "alice@example.com"));
            // Decrypting the Base64 output of des3 with the drive program's algorithm and settings
            // shows that the manager writes values the drive program can read back.
            using (var tdes = new TripleDESCryptoServiceProvider { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7, Key = Encoding.UTF8.GetBytes("PLACEHOLDER_SETTING_KEY_32_CHARS".Substring(0, 24)) })
                Assert.Equal("alice@example.com", Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(cfgValue, 0, cfgValue.Length)));
            // its PCID with no MachineGuid: the first 16 hex digits of SHA-1(user name)
            object tokens = typeof(Main).GetField("TH", Private).GetValue(main);
            // The SHA-1 hex string is 40 digits long; only the first 16 are kept.
            string pcid = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName))).Replace("-", "").Substring(0, 16);
            Assert.Equal(pcid, tokens.GetType().GetProperty("PCID").GetValue(tokens));
        }
    }
}
