/*
 * Runs each sign-in scenario in a child Mono process of this same test assembly, because the
 * manager looks for its ini and for the drive program beside its start path, which must be a
 * sandbox folder here. Child builds that folder once per sandbox and starts the child with a job
 * name. It forwards lines the job prints as '@drive ...' to the child's standard input, which the
 * drive programs inherit, and copies the output to out.txt, which the job polls to see what the
 * drives did. Main is the child's entry point: it opens a ManagerTests, calls the job by
 * reflection and prints '@job done' on success. The ManagerTests part below holds the jobs and the
 * helpers they share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Remote_Drive_Manager;
using Xunit;

namespace RemoteDrive.Tests
{
    /// <summary>
    /// Sign-in jobs against the storage service stand-in. The manager reads its ini and starts the drive program from
    /// Application.StartupPath, under Mono the folder of the process's first argument: in the test host that is the SDK's.
    /// So each job runs in a child process: this assembly, started as a program from a sandbox folder that links the test
    /// output and holds an ini pointing at the server (serviceportal=), runs the ManagerTests method named on its command
    /// line against a ManagerTests manager. The drive programs the manager starts share the child's standard streams:
    /// a line "@drive &lt;command&gt;" the child prints goes to their standard input, and all output is copied to out.txt.
    /// </summary>
    public sealed class SignInTests
    {
        /// <summary>
        /// The child's arguments are job name, server URL, server settings file and one extra
        /// argument; each job receives the whole array.
        /// </summary>
        public static int Main(string[] args)
        {
            int code = 0;
            try
            {
                // With /s the manager starts hidden, so the form counts as ready once its handle
                // exists rather than when it becomes visible.
                using (var t = args[3] == "/s" ? new ManagerTests(f => f.IsHandleCreated) : new ManagerTests())
                    typeof(ManagerTests).GetMethod(args[0], BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { args });
                Console.WriteLine("@job done");
            }
            catch (Exception e)
            {
                // A failure inside the job arrives wrapped by the reflection call, so the inner
                // exception is printed when there is one.
                Console.Error.WriteLine(e.InnerException ?? e);
                code = 1;
            }
            // Environment.Exit ends the process at once, whatever threads remain, so the return
            // below is never reached.
            Environment.Exit(code);
            return code;
        }

        /// <summary>Runs ManagerTests.job (args: server URL, settings file, arg) in a child; returns what it and the drive programs printed.</summary>
        static string Child(Sandbox box, StorageServer server, string job, string ini = "", string arg = "")
        {
            // bin is the start folder the manager sees. out.txt lies beside HOME, so the job finds
            // it through ManagerTests.Out.
            string bin = Path.Combine(box.Root, "bin"), iniFile = Path.Combine(bin, "Remote Drive Manager.ini"), log = Path.Combine(box.Root, "out.txt");
            if (!Directory.Exists(bin))
            {
                // cp -as links every built file, so the child runs the real output. The linked ini
                // is deleted before writing, because writing through the link would change the
                // shared ini in the build output. The new ini starts with the caller's lines and
                // the serviceportal line, followed by the original content.
                Process.Start(new ProcessStartInfo("cp", "-as \"" + Path.Combine(Sandbox.Bin(""), ".") + "\" \"" + bin + "\"") { UseShellExecute = false }).WaitForExit();
                File.Delete(iniFile);
                File.WriteAllText(iniFile, ini + "serviceportal=" + server.Url.TrimEnd('/') + "\n" + File.ReadAllText(Sandbox.Bin("Remote Drive Manager.ini")));
            }
            // Cleared on each call, so a second job in the same sandbox does not see the first
            // job's output.
            File.Delete(log);
            var output = new StringBuilder();
            var closed = new ManualResetEventSlim();
            using (var p = new Process { StartInfo = box.StartInfo(Path.Combine(bin, "RemoteDrive.Tests.exe"), job, server.Url, server.SettingsFile, arg) })
            {
                // Marks the child so that its module initializer skips isolation and keeps the
                // sandbox HOME that the drive programs share.
                p.StartInfo.EnvironmentVariables["RDTEST_CHILD"] = "1";
                p.OutputDataReceived += (s, e) =>
                {
                    // A null line means standard output has closed, which happens once every
                    // process holding it, including the drive programs, has ended.
                    if (e.Data == null) { closed.Set(); return; }
                    lock (output) { output.AppendLine(e.Data); File.AppendAllText(log, e.Data + "\n"); }
                    // Forwards the command without its 7-character prefix and flushes, so a drive
                    // program waiting on standard input gets it at once.
                    if (e.Data.StartsWith("@drive ")) { p.StandardInput.WriteLine(e.Data.Substring(7)); p.StandardInput.Flush(); }
                };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The child gets 3 minutes. After that the pipe has 30 s more to close, which
                // shows whether all the drive programs ended.
                bool exited = p.WaitForExit(180000), drivesEnded = closed.Wait(30000);
                // what the manager started and is still running (the output stays open until it ends)
                foreach (string dir in Directory.GetDirectories("/proc"))
                    try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(bin)) Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill(); } catch (Exception) { }
                lock (output)
                {
                    // These checks run only after the kill sweep, so leftover processes do not
                    // outlive a failed test. A passing job needs exit code 0 and the '@job done'
                    // line.
                    Assert.True(exited && p.ExitCode == 0 && output.ToString().Contains("@job done"), output.ToString());
                    Assert.True(drivesEnded, "a drive program did not end\n" + output);
                    return output.ToString();
                }
            }
        }

        /// <summary>
        /// Extra server accounts for the status test: one locked, and two with status 22 and status
        /// 20, which the settings file format maps to reset and expired.
        /// </summary>
        const string Users = "user = dave password=pw locked=yes\nuser = erin password=pw status=22\nuser = finn password=pw status=20\n";

        [Fact]
        public void SignInMountsTheCheckedFolderAndLogoutUnmountsIt()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
            {
                Child(box, server, "LoginMountsAndLogoutUnmounts");
                // Logging out must release the token at the server, not just unmount.
                Assert.Contains("POST /member/releasetoken/ -> 200", server.Output);
            }
        }

        [Fact]
        public void WrongPasswordLockedUnknownAndExpiredAccountsGetTheirMessages()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box, StorageServer.DefaultSettings + Users))
                Child(box, server, "StatusMessages");
        }

        [Fact]
        public void SecondStepSendsTheCodeWithTheValidateId()
        {
            // Adding otp to the default user makes sign-in need the second step.
            using (var box = new Sandbox())
            using (var server = new StorageServer(box, StorageServer.DefaultSettings.Replace("maxfilesize=100", "maxfilesize=100 otp=428913")))
                Child(box, server, "SecondStep");
        }

        [Fact]
        public void PrivateGatewayTypedInTheBoxIsUsed()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
            {
                // With isInputSGW=true the manager asks for a gateway first. Requests then go
                // under /sg/, and no gateway lookup is made.
                Child(box, server, "PrivateGateway", "isInputSGW=true\n");
                Assert.Contains("POST /sg/member/requesttoken/ -> 200", server.Output);
                Assert.DoesNotContain("requestservicegateway", server.Output);
            }
        }

        [Fact]
        public void DriveFlagMakesTheManagerRenewTheTokenByRefreshTicket()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
                Child(box, server, "TokenRefresh", "ticketmode=true\n");
        }

        [Fact]
        public void TicketModeSignsInAtTheNextStartByTheStoredRefreshTicket()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
            {
                // The first run signs in with auto-mount checked in ticket mode, so a refresh
                // ticket is stored.
                Child(box, server, "AutoMountStored", "ticketmode=true\n");
                // the stored password no longer signs in: only the refresh ticket can
                File.WriteAllText(server.SettingsFile, StorageServer.DefaultSettings.Replace("secret123", "changed"));
                // The second run starts hidden with /s. The bin folder and its ini from the first
                // call are reused, so ticket mode stays on even though the ini argument here is
                // empty.
                Child(box, server, "AutoStart", "", "/s");
            }
        }

        [Fact]
        public void TicketModeDriveWritesAFile()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
                Child(box, server, "TicketModeWrite", "ticketmode=true\n");
        }

        [Fact]
        public void AccountCheckLogsOutWhenThePasswordHasExpired()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
            {
                Child(box, server, "AccountCheck");
                Assert.Contains("POST /member/releasetoken/ -> 200", server.Output);
            }
        }

        [Fact]
        public void AutoMountSignsInAtTheNextStart()
        {
            using (var box = new Sandbox())
            using (var server = new StorageServer(box))
            {
                Child(box, server, "AutoMountStored");
                // The same sandbox is used, so this child finds the bin folder, the registry and
                // the stored settings left by the first run.
                Child(box, server, "AutoStart", "", "/s");
            }
        }
    }

    /// <summary>The jobs a SignInTests child runs.</summary>
    public sealed partial class ManagerTests
    {
        /// <summary>
        /// out.txt sits in the sandbox root, the parent of HOME, where Child copies every output
        /// line.
        /// </summary>
        static string Out => Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("HOME")), "out.txt");
        static string Cfg(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AWScfgFiles", name);
        /// <summary>
        /// args[2] is the server settings file. With the default files setting, each user's files
        /// are in files/&lt;user&gt; beside it.
        /// </summary>
        static string Stored(string[] args, string path) => Path.Combine(Path.GetDirectoryName(args[2]), "files", "alice", path);

        static void Drive(string command)
        {
            // Printed to this child's standard output, which the parent turns into a line on the
            // drive programs' standard input.
            Console.WriteLine("@drive " + command);
            Console.Out.Flush();
        }

        /// <summary>
        /// Polls out.txt rather than this process's own output, because lines from the drive
        /// programs only reach that file.
        /// </summary>
        static void WaitOut(string text) => Wait(() => File.Exists(Out) && File.ReadAllText(Out).Contains(text) ? "" : null);

        /// <summary>Lists a folder on the drive until the entry shows (the drive reads its root after mounting).</summary>
        static void List(string folder, string entry) => Wait(() =>
        {
            // Sends ls again on each try and waits a second, because early listings may come
            // before the drive has read its root. Entries show up in the output after a tab.
            Drive("ls " + folder);
            Thread.Sleep(1000);
            return File.ReadAllText(Out).Contains("\t" + entry) ? "" : null;
        });

        void SignIn(string user, string password)
        {
            On(() => Control<TextBox>("textBox_userID").Text = user);
            On(() => Control<TextBox>("textBox_Password").Text = password);
            // Click is posted, so the caller must answer any message box the sign-in opens.
            Click("button_Login");
        }

        void ExitFromTray()
        {
            main.BeginInvoke((Action)(() => main.m_menu.MenuItems[3].PerformClick()));
            Assert.Equal("Exit and disconnect the drives?", Answer(DialogResult.Yes));
            Assert.True(ui.Join(20000));
            // Exiting ends the UI thread, but the drive unmounts on its own; waiting for its line
            // keeps the next step from racing it.
            WaitOut("unmounted X:");
        }

        void LoginMountsAndLogoutUnmounts(string[] args)
        {
            // A folder on the server that the listing below must show.
            Directory.CreateDirectory(Stored(args, "MySyncFolder/fromserver"));
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            // The folder settings file the manager writes for the drive: encoded credentials, the
            // server URL as gateway, folder S1 and drive X:.
            Assert.Equal(new[] { "PDN=RalvoRio", "UID=" + Call("des3", "alice"), "PWD=" + Call("des3", "secret123"), "PassSSl=NO", "ticketmode=NO",
                "ServiceGatewayURL=" + args[1], "FolderID=S1", "VolumnLable=同步資料夾", "DrivePrefixString=X:" }, File.ReadAllLines(Cfg("alice_MySyncFolder.cfg")));
            List("\\", "MySyncFolder");
            List("\\MySyncFolder", "fromserver");
            // Logout asks before disconnecting. After Yes this manager's UI thread ends, as it
            // does after Exit.
            main.BeginInvoke((Action)(() => main.m_menu.MenuItems[2].PerformClick()));
            Assert.Equal("Log out and disconnect the drives?", Answer(DialogResult.Yes));
            Assert.True(ui.Join(20000));
            WaitOut("unmounted X:");
            // Logout keeps the user's <user>.cfg, removes the folder settings file and blanks TK
            // and RT in the registry.
            Assert.True(File.Exists(Cfg("alice.cfg")));
            Assert.False(File.Exists(Cfg("alice_MySyncFolder.cfg")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\OBSAZA\\OmniStore\\RalvoRio"))
                Assert.Equal(new object[] { "", "" }, new[] { key.GetValue("TK"), key.GetValue("RT") });
        }

        void StatusMessages(string[] args)
        {
            // A wrong password and an unknown user share one message. The locked account and the
            // accounts with status 22 and status 20 from Users each get their own.
            foreach (var c in new[] { new[] { "alice", "wrong", "The user id or password is incorrect." }, new[] { "carol", "secret123", "The user id or password is incorrect." },
                new[] { "dave", "pw", "The account is disabled." }, new[] { "erin", "pw", "Your password must be reset. Change it on the web page." },
                new[] { "finn", "pw", "Your password has expired. Change it on the web page." } })
            {
                SignIn(c[0], c[1]);
                Assert.Equal(c[2], Answer(DialogResult.OK));
            }
            // After every failure the form stays visible and no folder settings file has been
            // written.
            Assert.True(On(() => main.Visible));
            Assert.False(File.Exists(Cfg("alice_MySyncFolder.cfg")));
        }

        void SecondStep(string[] args)
        {
            SignIn("alice", "secret123");
            // The first try carries no code, so it fails like a wrong password and the second-step
            // panel opens.
            Assert.Equal("The user id or password is incorrect.", Answer(DialogResult.OK));
            // the panel is ready once the image is loaded and the validate id kept in its Tag
            Func<string> validateId = () => On(() => Control<Panel>("panel508").Visible ? (string)Control<PictureBox>("pictureBox508").Tag : null);
            string first = Wait(() => string.IsNullOrEmpty(validateId()) ? null : validateId());
            // A width of 230 shows that an image was actually loaded into the box.
            Assert.Equal(230, On(() => Control<PictureBox>("pictureBox508").Image.Width));
            On(() => Control<TextBox>("textBox508").Text = "000000");
            SignIn("alice", "secret123");
            // A wrong code fails and brings a new validate id, which the wait below requires
            // before the right code is typed.
            Assert.Equal("The verification code is incorrect.", Answer(DialogResult.OK));
            Wait(() => validateId() != first ? "" : null);
            On(() => Control<TextBox>("textBox508").Text = "428913");
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            ExitFromTray();
        }

        void PrivateGateway(string[] args)
        {
            // With isInputSGW the gateway panel shows first, while the user panel stays hidden.
            Wait(() => On(() => Control<Panel>("panel_SG").Visible && !Control<Panel>("panel_UidPwd").Visible) ? "" : null);
            // Only host and port are typed, so the manager itself must add https and /sg/.
            string host = new Uri(args[1]).Authority;
            On(() => Control<TextBox>("textBox_SG").Text = host);
            Click("button_Login");
            Wait(() => On(() => Control<Panel>("panel_UidPwd").Visible) ? "" : null);
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            Assert.Contains("ServiceGatewayURL=https://" + host + "/sg/", File.ReadAllLines(Cfg("alice_MySyncFolder.cfg")));
            ExitFromTray();
        }

        void TokenRefresh(string[] args)
        {
            Directory.CreateDirectory(Stored(args, "MySyncFolder/renewed"));
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            // ticketmode=true in the ini appears as ticketmode=YES in the drive's settings.
            Assert.Contains("ticketmode=YES", File.ReadAllLines(Cfg("alice_MySyncFolder.cfg")));
            // the service ends the token the drive program holds
            List("\\", "MySyncFolder");
            // The manager keeps TK encrypted, and StringDecrypt turns it back into the token that
            // is released at the server below.
            string tk = (string)Call("GetRegistryKey", "TK");
            object token = typeof(Main).Assembly.GetType("Obsaza.Utility.SimpleEncrypt").GetMethod("StringDecrypt").Invoke(null, new object[] { tk, false });
            new WebClient().UploadString(args[1] + "member/releasetoken/", "<releasetoken><token>" + token + "</token></releasetoken>");
            // This listing runs into the released token. Per the test name, the drive then flags
            // the manager, which renews the token by refresh ticket.
            Drive("ls \\MySyncFolder");
            // A change of TK in the registry shows that the manager wrote a new token.
            Wait(() => (string)Call("GetRegistryKey", "TK") != tk ? "" : null);
            Thread.Sleep(2000); // the drive program reads the key once a second
            List("\\MySyncFolder", "renewed");
            ExitFromTray();
        }

        void TicketModeWrite(string[] args)
        {
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            // The local file lies beside out.txt, outside the drive.
            string local = Path.Combine(Path.GetDirectoryName(Out), "a.txt");
            File.WriteAllText(local, "hello!");
            Drive("put " + local + " \\MySyncFolder\\a.txt");
            // The drive answers with 'written 6' and then 'ok' for the 6 bytes of the text.
            WaitOut("written 6\nok");
            Assert.Equal("hello!", File.ReadAllText(Stored(args, "MySyncFolder/a.txt")));
            ExitFromTray();
        }

        void AccountCheck(string[] args)
        {
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            // Sets status=20 on the default user in the server settings, then runs the
            // account-check timer handler at once instead of waiting for the timer.
            File.WriteAllText(args[2], File.ReadAllText(args[2]).Replace("maxfilesize=100", "maxfilesize=100 status=20"));
            Call("timer_AccountStatusCheck_Tick", null, EventArgs.Empty);
            WaitOut("unmounted X:");
            // isLogout is set, and the user's <user>.cfg survives, unlike the folder settings
            // file.
            Assert.True(Control<bool>("isLogout"));
            Assert.True(File.Exists(Cfg("alice.cfg")));
        }

        void AutoMountStored(string[] args)
        {
            // Checking auto-mount before signing in makes the account stored for the next start.
            On(() => Control<CheckBox>("checkBox_AutoMount").Checked = true);
            SignIn("alice", "secret123");
            WaitOut("mounted at X:");
            ExitFromTray();
        }

        void AutoStart(string[] args)
        {
            // Nothing is clicked here: the hidden start must sign in and mount by itself, and it
            // fills in the user box from the stored account.
            WaitOut("mounted at X:");
            Assert.Equal("alice", On(() => Control<TextBox>("textBox_userID").Text));
            ExitFromTray();
        }
    }
}
