/*
 * Runs the installer program under Mono in a fresh Sandbox for each test and checks what it
 * prints, what it writes to its error log, and what it changes in the sandbox registry and file
 * system. Each test passes one mode switch with its arguments and reads the combined standard
 * output and error that Sandbox.Run returns once the program has ended.
 */
using System.IO;
using Xunit;

namespace RemoteDrive.Tests
{
    public class InstallerTests
    {
        const string Exe = "RemoteDriveInstaller.exe";

        [Fact]
        public void NoArgumentsLogsUsageToConsoleAndLogFile()
        {
            using (var box = new Sandbox())
            {
                // With no arguments the usage text goes both to the console and to InstallErr.txt
                // under the sandbox home's RemoteDrive/log folder. The two asserts check one usage
                // line in each place.
                string output = box.Run(Exe);
                Assert.Contains(" /isc 'ProductName' 'path of icon' 'path of exe' 'path of shortcut folder'", output);
                string log = File.ReadAllText(Path.Combine(box.Home, "RemoteDrive", "log", "InstallErr.txt"));
                Assert.Contains(" /usc 'ProductName'", log);
            }
        }

        [Fact]
        public void OneArgumentOtherThanCheckIsAnError()
        {
            using (var box = new Sandbox())
            {
                // Per the asserts, /i without a cab path is rejected as an argument error and does
                // not fall through to the usage listing.
                string output = box.Run(Exe, "/i");
                Assert.Contains("args Error", output);
                Assert.DoesNotContain("/iiicon", output);
            }
        }

        [Fact]
        public void InstallCheckUninstallCheck()
        {
            using (var box = new Sandbox())
            {
                string cab = Path.Combine(box.Root, "cbfs.cab");
                File.WriteAllText(cab, "cab");
                // The steps depend on this order: /check fails before any install, a second /i on
                // an installed driver reports it as running instead of installing it again, and
                // /check fails again after /u.
                Assert.Contains("RemoteDrive drivers Install fail", box.Run(Exe, "/check"));
                string install = box.Run(Exe, "/i", cab);
                Assert.Contains("installing cbfs driver Success, need reboot: NO", install);
                Assert.Contains("RemoteDrive Install drivers OK!", install);
                Assert.Contains("CBFS Driver Status : is running", box.Run(Exe, "/i", cab));
                Assert.Contains("RemoteDrive drivers Install OK!", box.Run(Exe, "/check"));
                string uninstall = box.Run(Exe, "/u", cab);
                Assert.Contains("[UnInstall] Uninstall CBFS Driver Success", uninstall);
                Assert.Contains("RemoteDrive Uninstall drivers OK!", uninstall);
                Assert.Contains("RemoteDrive drivers Install fail", box.Run(Exe, "/check"));
            }
        }

        [Fact]
        public void MissingCabFallsBackToProgramFolderThenGivesUp()
        {
            using (var box = new Sandbox())
            {
                // The given cab is missing and there is none in the program folder either, so the
                // installer gives up before echoing its /i arguments.
                string output = box.Run(Exe, "/i", Path.Combine(box.Root, "missing.cab"));
                Assert.Contains("cbfs.cab not Exists!", output);
                Assert.DoesNotContain("args /i", output);
            }
        }

        [Fact]
        public void UninstallIconSetsDisplayIconOnMatchingEntry()
        {
            using (var box = new Sandbox())
            {
                // Sandbox.StartInfo points MONO_REGISTRY_PATH at Root/registry, so this folder and
                // its values.xml hold the machine uninstall key {app}. The test seeds it with a
                // DisplayName.
                string key = Path.Combine(box.Root, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "{app}");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values><value name=\"DisplayName\" type=\"string\">Remote Drive</value></values>");
                // The product name is given in lower case while the stored DisplayName is not, so
                // DisplayIcon is written only if the entry is matched without regard to case.
                box.Run(Exe, "/iiicon", "remote drive", "/opt/rd/rd.ico");
                Assert.Contains("/opt/rd/rd.ico", File.ReadAllText(Path.Combine(key, "values.xml")));
            }
        }

        [Fact]
        public void ShortcutIsCreatedThenDeleted()
        {
            using (var box = new Sandbox())
            {
                // Because of the trailing slash, the link is expected directly in Root as
                // '<name>.lnk', which the next lines read back.
                string folder = box.Root + "/";
                box.Run(Exe, "/isc", "Remote Drive", "/opt/rd/rd.ico", "/opt/rd/rd.exe", folder);
                string link = Path.Combine(box.Root, "Remote Drive.lnk");
                Assert.Contains("/opt/rd/rd.exe", File.ReadAllText(link));
                // /usc takes the full path of the .lnk file and removes it.
                box.Run(Exe, "/usc", link);
                Assert.False(File.Exists(link));
            }
        }

        [Fact]
        public void UnknownModeIsReported()
        {
            // An unrecognised switch is named in the error text.
            using (var box = new Sandbox())
                Assert.Contains("Command mode error in /x", box.Run(Exe, "/x", "y"));
        }
    }
}
