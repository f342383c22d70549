/*
 * Starts the drive program as its own Mono process in a Sandbox, together with a local
 * StorageServer, and checks how it signs in, mounts, reacts to files and registry values, and
 * ends. Its standard output and error are gathered line by line into output, and its standard
 * input carries file-system commands such as ls. The asserts also read the program's log files and
 * the server's request log. Dispose kills a program that is still running before it stops the
 * server and deletes the sandbox.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace RemoteDrive.Tests
{
    /// <summary>
    /// The drive program started as the manager starts it (mono RalvoRio.exe, MONO_IOMAP=all) against the storage
    /// service stand-in; the CBFS stand-in prints its mounting points and plays the OS from standard input.
    /// </summary>
    public sealed partial class RalvoRioStartTests : IDisposable
    {
        const string Exe = "RalvoRio.exe";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own sandbox and
        /// server.
        /// </summary>
        readonly Sandbox box = new Sandbox();
        readonly StorageServer server;
        Process drive;
        readonly StringBuilder output = new StringBuilder();

        public RalvoRioStartTests() { server = new StorageServer(box); }

        public void Dispose()
        {
            if (drive != null && !drive.HasExited) drive.Kill();
            server.Dispose();
            box.Dispose();
        }

        /// <summary>UID and PWD are written 3DES-encoded, as the program reads them (Form1.Load.cs DecodeEnSetting).</summary>
        static string Des3(string s) => Convert.ToBase64String(RalvoRio.Form1.Des3.Des3EncodeECB(
            Encoding.UTF8.GetBytes("PLACEHOLDER_SETTING_KEY_"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, Encoding.UTF8.GetBytes(s)));

        /// <summary>
        /// Writes the per-user folder settings file the way the manager does: encoded UID and PWD,
        /// the server URL as gateway, folder S1 and drive R:. The tests delete or replace this file
        /// to make the program react.
        /// </summary>
        string SettingsFile(string password = "secret123")
        {
            // Inside the sandbox, XDG_DATA_HOME is HOME/.local/share, the same folder that Cfg in
            // the sign-in jobs reaches through local application data.
            string folder = Path.Combine(box.Home, ".local", "share", "AWScfgFiles");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "alice_MySyncFolder.cfg");
            File.WriteAllText(file, "PDN=RemoteDrive\nUID=" + Des3("alice") + "\nPWD=" + Des3(password) + "\nPassSSl=NO\nticketmode=NO\nServiceGatewayURL="
                + server.Url + "\nFolderID=S1\nVolumnLable=My Drive\nDrivePrefixString=R:\n");
            return file;
        }

        void Start(params string[] args)
        {
            drive = new Process { StartInfo = box.StartInfo(Exe, args) };
            // Both streams feed one buffer under a lock, because the two events are raised on
            // separate threads. A null Data marks the end of a stream and is skipped.
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            drive.OutputDataReceived += add;
            drive.ErrorDataReceived += add;
            drive.Start();
            // The asynchronous readers start right after Start, so the program cannot block on a
            // full pipe.
            drive.BeginOutputReadLine();
            drive.BeginErrorReadLine();
        }

        string Output { get { lock (output) return output.ToString(); } }

        void WaitFor(string text)
        {
            // Polls for about 30 s, then asserts, so a timeout fails with the whole output as the
            // message.
            for (int i = 0; i < 300 && Output.IndexOf(text, StringComparison.Ordinal) < 0; i++) Thread.Sleep(100);
            Assert.Contains(text, Output);
        }

        void AssertEnds()
        {
            // The message carries the output to show why the program kept running.
            Assert.True(drive.WaitForExit(30000), "the drive program did not end:\n" + Output);
        }

        /// <summary>What the program logged (the log4net config next to the exe names the file).</summary>
        string Log()
        {
            var sb = new StringBuilder();
            // Every .log file is read, because the file name comes from the logging config beside
            // the exe.
            foreach (string f in Directory.GetFiles(Path.Combine(box.Home, ".config", "RemoteDrive", "Log"), "*.log")) sb.Append(File.ReadAllText(f));
            return sb.ToString();
        }

        [Fact]
        public void SettingsFile_SignsInAndMountsAtDrivePrefix_DeletingTheFileUnmountsAndEnds()
        {
            string settings = SettingsFile();
            Start(settings);
            // Sign-in comes before mounting, so by now the server must have answered a token
            // request.
            WaitFor("CBFS stand-in: mounted at R:");
            Assert.Contains("POST /member/requesttoken/ -> 200", server.Output);
            // Removing the settings file tells the mounted program to unmount and end, and it logs
            // the reason.
            File.Delete(settings);
            AssertEnds();
            Assert.Contains("CBFS stand-in: unmounted R:", Output);
            Assert.Contains("check setting file not Exists", Log());
        }

        [Fact]
        public void SettingsFile_WrongPassword_NoMountAndTheProgramEndsSayingWhy()
        {
            Start(SettingsFile("wrong"));
            AssertEnds();
            Assert.DoesNotContain("mounted at", Output);
            Assert.Contains("ID/PWD error", Log());
        }

        [Fact]
        public void OtherArgumentCount_EndsAtOnce()
        {
            // Two arguments match neither the settings-file start nor the three- or nine-argument
            // start, so the program quits before its form loads.
            Start("alice", "secret123");
            AssertEnds();
            Assert.Contains("Pro Mode exit when not command mode!", Log());
            Assert.DoesNotContain("Form Load", Log());
        }

        [Fact]
        public void NineArguments_UseTheGivenGatewayRelaysAndDrive()
        {
            // The positional arguments are user, password, an empty value, 0, the drive, the
            // gateway URL, two relay hosts and the volume label.
            Start("alice", "secret123", "", "0", "Q:", server.Url, server.Host, server.Host, "Label");
            WaitFor("CBFS stand-in: mounted at Q:");
            Assert.Contains("POST /member/requesttoken/ -> 200", server.Output);
        }

        [Fact]
        public void ThreeArguments_UseTheGivenGatewayAndMountAtX()
        {
            // With only user, password and gateway given, the drive falls back to X:.
            Start("alice", "secret123", server.Url);
            WaitFor("CBFS stand-in: mounted at X:");
            Assert.Contains("POST /member/requesttoken/ -> 200", server.Output);
        }

        [Fact]
        public void ControlFileOfTheUser_UnmountsAndEnds()
        {
            Start(SettingsFile());
            WaitFor("CBFS stand-in: mounted at R:");
            // An empty <user>.cfg beside the folder settings file makes the mounted program
            // unmount and end.
            File.WriteAllText(Path.Combine(box.Home, ".local", "share", "AWScfgFiles", "alice.cfg"), "");
            AssertEnds();
            Assert.Contains("CBFS stand-in: unmounted R:", Output);
        }

        [Fact]
        public void TokenFromTheRegistry_IsPickedUp_AndItsStatus2RenewsTheToken()
        {
            Start(SettingsFile());
            WaitFor("CBFS stand-in: mounted at R:");
            Thread.Sleep(1500);
            WriteManagerToken();
            // Splitting on the token path gives the number of token requests so far plus one.
            // After the listing, exactly one more token request is expected.
            int tokens = server.Output.Split(new[] { "/member/requesttoken/" }, StringSplitOptions.None).Length;
            // The listing uses the registry token, which the server answers with status 2. The
            // program must then request a new token and list again.
            drive.StandardInput.WriteLine("ls \\");
            WaitFor("MySyncFolder");
            Assert.Contains("InfoRelay status 2 from", Log());
            Assert.Equal(tokens + 1, server.Output.Split(new[] { "/member/requesttoken/" }, StringSplitOptions.None).Length);
        }

        /// <summary>Writes a token to the registry as the manager does; this one is unknown to the server.</summary>
        void WriteManagerToken()
        {
            // The manager stores TK encrypted with the user key PCID (MachineGuid "" under Mono); this one is unknown
            // to the server, so the next request answers status 2.
            string pcid = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName))).Replace("-", "").Substring(0, 16);
            // The encryption class is reached through the drive program's assembly, and it must be
            // initialised with the PCID key before StringEncrypt is called.
            Type enc = typeof(RalvoRio.Form1).Assembly.GetType("Obsaza.Utility.SimpleEncrypt");
            enc.GetMethod("SimpleEncrypt_init").Invoke(null, new object[] { pcid });
            string tk = (string)enc.GetMethod("StringEncrypt").Invoke(null, new object[] { "token-from-manager", false });
            // Mono keeps the current user's registry under the sandbox HOME, with one folder and a
            // values.xml for each key.
            string key = Path.Combine(box.Home, ".mono", "registry", "CurrentUser", "software", "obsaza", "omnistore", "remotedrive");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"TK\" type=\"string\">" + tk + "</value><value name=\"IR\" type=\"string\">https://"
                + server.Host + "</value><value name=\"SG\" type=\"string\">" + server.Url + "</value></values>");
            // Waits up to about 10 s for the program to log that it saw the change, so the next
            // request uses this token.
            for (int i = 0; i < 100 && Log().IndexOf("Reg StatsChanged infoRelayURL", StringComparison.Ordinal) < 0; i++) Thread.Sleep(100);
        }

        [Fact]
        public void FolderListingAnsweredWithStatus2_RenewsTheTokenAndListsAgain()
        {
            Start(SettingsFile());
            WaitFor("CBFS stand-in: mounted at R:");
            drive.StandardInput.WriteLine("ls \\");
            WaitFor("MySyncFolder");
            // A file added on the server after the first listing appears only if the listing after
            // the token renewal is really fetched again.
            File.WriteAllText(Path.Combine(server.FilesFolder, "alice", "MySyncFolder", "seen.txt"), "x");
            WriteManagerToken();
            drive.StandardInput.WriteLine("ls \\MySyncFolder");
            WaitFor("seen.txt");
        }

        [Fact]
        public void RestBrowse_NotServed_IsMinus990_AndAnUnknownToken_Is2()
        {
            // Calls the library directly, so one client can be pointed at the server both before
            // and after the settings change.
            var last = new Obsaza.Utility.LastAction();
            var ir = new Obsaza.Utility.InfoRelay(ref last) { command4901RetryMax = 0 };
            ir.init("https://" + server.Host, "YOUR_PRIVATE_SID", "YOUR_PRIVATE_PROGRAM_KEY_HERE", "alice", "unknown", "", "", true);
            var fields = new Obsaza.Utility.InfoRelay.RestBrowsefolder_field { filesize = true };
            // While REST browse is off the call gives -990. Once it is on, the unknown token gives
            // 2.
            Assert.Equal("-990", ir.API_RestBrowsefolder("unknown", "1000", fields, "alice", false, "FF", -1).status);
            File.WriteAllText(server.SettingsFile, StorageServer.DefaultSettings.Replace("restbrowse = off", "restbrowse = on"));
            // Waits a little over a second before the second call, so the server picks up the
            // rewritten settings file.
            Thread.Sleep(1100);
            Assert.Equal("2", ir.API_RestBrowsefolder("unknown", "1000", fields, "alice", false, "FF", -1).status);
        }
    }
}
