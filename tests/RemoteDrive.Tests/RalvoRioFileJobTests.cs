/*
 * Runs file jobs through the mounted drive program by typing commands on its standard input, then
 * checks what it printed, the files in the server's folder and the server's request log. Each test
 * seeds alice's folders on the server side first and then mounts, so the first listings already
 * see them. Mount appends lines to both settings files before the drive starts, Do writes one
 * command and polls the output for its end line, Requests counts logged calls, and Local makes
 * source files for put. Some tests append server settings after mounting and expect the next calls
 * to follow them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RemoteDrive.Tests
{
    /// <summary>
    /// The file jobs on the mounted drive: the CBFS stand-in raises the events Form1_Load subscribes from commands on
    /// the drive program's standard input; the storage service stand-in does the server's work on its folder of files.
    /// </summary>
    public sealed partial class RalvoRioStartTests
    {
        /// <summary>
        /// alice's MySyncFolder inside the server's files folder, which the drive shows as
        /// \MySyncFolder; for example, \MySyncFolder\a is Sync/a.
        /// </summary>
        string Sync => Path.Combine(server.FilesFolder, "alice", "MySyncFolder");

        /// <summary>Mounts with the settings file (extra lines override its keys), the server's settings given extra lines.</summary>
        void Mount(string driveLines = "", string serverLines = "")
        {
            // Appended after the defaults, so a repeated key wins: Settings.Load stores users by
            // name, case-insensitively, and fail entries by command, so the later line replaces
            // the earlier entry, as quota=2 does for alice in the size-limit test.
            File.AppendAllText(server.SettingsFile, serverLines);
            string file = SettingsFile();
            File.AppendAllText(file, driveLines);
            Start(file);
            // Commands are typed only after the drive has reported itself mounted at R:.
            WaitFor("CBFS stand-in: mounted at R:");
        }

        /// <summary>Types one drive command and returns what it printed, up to its end line ("ok" or "error …").</summary>
        string Do(string command)
        {
            // Marks where this command's output starts, so an earlier command's "ok" cannot end
            // the wait.
            int from = Output.Length;
            drive.StandardInput.WriteLine(command);
            // Up to 1200 checks 50 ms apart, about a minute; the sleep sits in the increment, so
            // the first check happens at once.
            for (int i = 0; i < 1200; i++, Thread.Sleep(50))
            {
                string o = Output.Substring(from);
                // With Multiline, ^ and $ match whole lines, so only a line that is exactly "ok"
                // or starts with the word "error" ends the command; a listing line such as one
                // ending in "book.txt" does not.
                if (Regex.IsMatch(o, @"^(ok|error\b.*)$", RegexOptions.Multiline)) return o;
            }
            // The whole output goes into the message, to show what the drive did print.
            throw new TimeoutException(command + " did not end:\n" + Output);
        }

        /// <summary>
        /// Counts log lines holding the escaped call, any path characters up to a space, then "
        /// -&gt; ", so each logged request under that prefix counts once whatever id follows it.
        /// </summary>
        int Requests(string call) => Regex.Matches(server.Output, Regex.Escape(call) + "[^ ]* -> ").Count;

        string Local(string name, string text)
        {
            // Source files for put live in the sandbox root, outside the server's folder.
            string path = Path.Combine(box.Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs once per browse mode: with restbrowse off the drive must list through the XML
        /// browse call, with it on through the REST one.
        /// </summary>
        [Theory]
        [InlineData("off", "POST /folder/browse/")]
        [InlineData("on", "POST /rest/browsefolder")]
        public void List_NestedFolders_ByXmlOrRestBrowse(string restbrowse, string call)
        {
            Directory.CreateDirectory(Path.Combine(Sync, "a", "b"));
            File.WriteAllText(Path.Combine(Sync, "a", "one.txt"), "12345");
            File.WriteAllText(Path.Combine(Sync, "a", "b", "two.txt"), "12");
            Mount(serverLines: "restbrowse = " + restbrowse + "\n");
            Assert.Matches(@"(?m)^d\t.*\tMySyncFolder\nok", Do(@"ls \"));
            // The listing of a must hold only its direct children, folder b and one.txt, and not
            // two.txt from inside b.
            Assert.Matches(@"(?m)^d\t2\t16\t.*\tb\nf\t5\t128\t.*\tone.txt\nok", Do(@"ls \MySyncFolder\a"));
            Assert.Matches(@"(?m)^f\t2\t128\t.*\ttwo.txt\nok", Do(@"ls \MySyncFolder\a\b"));
            Assert.Contains(call, server.Output);
        }

        [Fact]
        public void Read_AFileWhoseFoldersWereNeverListed()
        {
            Directory.CreateDirectory(Path.Combine(Sync, "deep", "er"));
            File.WriteAllText(Path.Combine(Sync, "deep", "er", "x.txt"), "deep text");
            Mount();
            // "data 9" is the byte count of "deep text", followed by the text itself.
            Assert.Equal("data 9\ndeep text\nok\n", Do(@"cat \MySyncFolder\deep\er\x.txt"));
            // One readreplica request is enough, even though \deep and \deep\er were never listed
            // before.
            Assert.Equal(1, Requests("GET /webrelay/readreplica/"));
        }

        [Fact]
        public void Write_NewFile_Overwrite_AndZeroBytes()
        {
            Mount();
            string big = Path.Combine(box.Root, "big.bin");
            // 200000 bytes of the pattern i*7 cut to a byte, so a chunk written at a wrong offset
            // changes the content.
            byte[] data = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(big, data);
            Assert.Equal("written 200000\nok\n", Do(@"put " + big + @" \MySyncFolder\big.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Sync, "big.bin")));
            // Overwriting with 3 bytes must shorten the file to "new", leaving none of the old
            // 200000 bytes.
            Assert.Equal("written 3\nok\n", Do(@"put " + Local("new.txt", "new") + @" \MySyncFolder\big.bin"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Sync, "big.bin")));
            Assert.Equal("written 0\nok\n", Do(@"put " + Local("zero.txt", "") + @" \MySyncFolder\zero.txt"));
            Assert.Equal(0, new FileInfo(Path.Combine(Sync, "zero.txt")).Length);
            Assert.Matches(@"(?m)^f\t3\t.*\tbig.bin\nf\t0\t.*\tzero.txt\nok", Do(@"ls \MySyncFolder"));
        }

        [Fact]
        public void MakeFolder_AndWriteIntoIt()
        {
            Mount("4901retrynot=<220>\n");
            Assert.Equal("ok\n", Do(@"mkdir \MySyncFolder\docs"));
            Assert.True(Directory.Exists(Path.Combine(Sync, "docs")));
            Assert.Equal("written 2\nok\n", Do(@"put " + Local("a.txt", "hi") + @" \MySyncFolder\docs\a.txt"));
            Assert.Equal("hi", File.ReadAllText(Path.Combine(Sync, "docs", "a.txt")));
            // Makes the server refuse the next folder create with 220, which the drive must report
            // as error 29, with no folder made.
            File.AppendAllText(server.SettingsFile, "fail = create 220 1\n");
            Assert.Equal("error 29\n", Do(@"mkdir \MySyncFolder\refused"));
            Assert.False(Directory.Exists(Path.Combine(Sync, "refused")));
        }

        [Fact]
        public void Delete_FileAndEmptyFolder_NotAnEmptyOne()
        {
            Directory.CreateDirectory(Path.Combine(Sync, "empty"));
            Directory.CreateDirectory(Path.Combine(Sync, "full"));
            File.WriteAllText(Path.Combine(Sync, "full", "f.txt"), "f");
            Mount();
            // A non-empty folder is refused with error 145 and never reaches the server, so only
            // the rmdir of empty accounts for the one folder remove counted below.
            Assert.Equal("error 145\n", Do(@"rmdir \MySyncFolder\full"));
            Assert.Equal("ok\n", Do(@"rmdir \MySyncFolder\empty"));
            Assert.Equal("ok\n", Do(@"rm \MySyncFolder\full\f.txt"));
            // Only full is left, now without its file.
            Assert.Equal(new[] { Path.Combine(Sync, "full") }, Directory.GetFileSystemEntries(Sync));
            Assert.Equal(1, Requests("POST /file/remove/"));
            Assert.Equal(1, Requests("POST /folder/remove/"));
        }

        [Fact]
        public void RenameAndMove_FilesAndFolders()
        {
            Directory.CreateDirectory(Path.Combine(Sync, "from"));
            Directory.CreateDirectory(Path.Combine(Sync, "to"));
            File.WriteAllText(Path.Combine(Sync, "from", "a.txt"), "a");
            Mount();
            // A new name in the same folder goes to a rename call, a new parent to a move call;
            // each of the four kinds is counted once below.
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\from\a.txt \MySyncFolder\from\b.txt"));
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\from\b.txt \MySyncFolder\to\b.txt"));
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\from \MySyncFolder\gone"));
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\gone \MySyncFolder\to\gone"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(Sync, "to", "b.txt")));
            Assert.True(Directory.Exists(Path.Combine(Sync, "to", "gone")));
            Assert.Matches(@"(?m)^f\t1\t128\t.*\tb.txt\nok", Do(@"ls \MySyncFolder\to"));
            foreach (string call in new[] { "/file/rename/", "/file/move/", "/folder/rename/", "/folder/move/" }) Assert.Equal(1, Requests("POST " + call));
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\to\b.txt \MySyncFolder\c.txt"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(Sync, "c.txt")));
            // A renamed folder takes its cached children along: a new folder of the old name has none.
            Assert.Equal("ok\n", Do(@"mv \MySyncFolder\to \MySyncFolder\dest"));
            Assert.Equal("ok\n", Do(@"mkdir \MySyncFolder\to"));
            Assert.Equal("error 2\n", Do(@"rmdir \MySyncFolder\to\gone"));
            // The folder moved along with to now sits under dest.
            Assert.True(Directory.Exists(Path.Combine(Sync, "dest", "gone")));
        }

        [Fact]
        public void FileInfo_IsEmpty_AndVolume()
        {
            Directory.CreateDirectory(Path.Combine(Sync, "empty"));
            File.WriteAllText(Path.Combine(Sync, "a.txt"), "12345");
            Mount();
            Assert.Matches(@"^f\t5\t128\t.*\t\\MySyncFolder\\a.txt\nok", Do(@"info \MySyncFolder\a.txt"));
            Assert.Equal("empty true\nok\n", Do(@"isempty \MySyncFolder\empty"));
            Assert.Equal("empty false\nok\n", Do(@"isempty \MySyncFolder"));
            // 1073741824 is alice's default quota, 1024 MiB shifted left by 20; the second figure
            // is the free space, matched as ten digits starting with 10.
            Assert.Matches(@"^label My Drive\nsize 1073741824 10\d{8}\nid \d+\nok", Do("vol"));
        }

        [Fact]
        public void SizeLimits_FolderLimitAndMaxFileSizeGive223_FullQuotaKeepsNoFile()
        {
            Directory.CreateDirectory(Path.Combine(Sync, "docs"));
            // Both limits are in MiB: 1500000 bytes exceed the 1 MiB file limit of 1048576 bytes.
            Mount(serverLines: "user = alice password=secret123 quota=2 maxfilesize=1\n");
            string big = Path.Combine(box.Root, "big.bin");
            File.WriteAllBytes(big, new byte[1500000]);
            // \MySyncFolder\docs carries a 1 MiB limit (its listing's filesizelimit); \MySyncFolder has the account's.
            Assert.Equal("error 223\n", Do(@"put " + big + @" \MySyncFolder\docs\big.bin"));
            Assert.Equal("error 223\n", Do(@"put " + big + @" \MySyncFolder\big.bin"));
            Assert.False(File.Exists(Path.Combine(Sync, "docs", "big.bin")));
            // The put at the top level leaves an empty big.bin behind, while the docs put leaves
            // none.
            Assert.Equal(0, new FileInfo(Path.Combine(Sync, "big.bin")).Length);
            // Over the quota the server answers finishbinaryupload with 995: the new file is removed again.
            File.WriteAllBytes(Path.Combine(Sync, "filler.bin"), new byte[1500000]);
            // 900000 bytes pass the 1 MiB limit, but with the 1500000-byte filler they reach
            // 2400000, above the 2 MiB quota of 2097152.
            File.WriteAllBytes(big, new byte[900000]);
            Assert.Equal("written 900000\nok\n", Do(@"put " + big + @" \MySyncFolder\docs\c.bin"));
            Assert.False(File.Exists(Path.Combine(Sync, "docs", "c.bin")));
        }

        [Fact]
        public void Rights_CollaborationFolderRefusesCreateAndDelete()
        {
            Directory.CreateDirectory(Path.Combine(server.FilesFolder, "alice", "Collaboration", "shared"));
            Mount("FolderID=S1;S5\n");
            Assert.Matches(@"(?m)^d\t.*\tshared\nok", Do(@"ls \Collaboration"));
            Assert.Equal("error 19\n", Do(@"mkdir \Collaboration\new"));
            Assert.Equal("error 19\n", Do(@"put " + Local("a.txt", "a") + @" \Collaboration\a.txt"));
            Assert.Equal("error 5\n", Do(@"rmdir \Collaboration\shared"));
            // Neither the refused create nor the refused delete changed the Collaboration folder
            // on the server.
            Assert.Equal(new[] { "shared" }, Directory.GetFileSystemEntries(Path.Combine(server.FilesFolder, "alice", "Collaboration")).Select(Path.GetFileName));
        }

        [Fact]
        public void Retries_Busy4901_Transient999_AndUnknownTransaction251()
        {
            // Create fails once with 4901; resumebinaryupload fails twice with 4901 and
            // finishbinaryupload twice with 999, so each upload call is expected three times: two
            // failures, then success.
            Mount("4901retryint=1\n", "fail = create 4901 1\nfail = resumebinaryupload 4901 2\nfail = finishbinaryupload 999 2\n");
            Assert.Equal("ok\n", Do(@"mkdir \MySyncFolder\busy"));
            Assert.Equal(3, Requests("POST /folder/create/"));
            Assert.Equal("written 5\nok\n", Do(@"put " + Local("a.txt", "first") + @" \MySyncFolder\busy\a.txt"));
            Assert.Equal("first", File.ReadAllText(Path.Combine(Sync, "busy", "a.txt")));
            Assert.Equal(3, Requests("POST /webrelay/resumebinaryupload/"));
            Assert.Equal(3, Requests("GET /webrelay/finishbinaryupload/"));
            // Rewriting the settings drops the earlier fail lines; only the next
            // resumebinaryupload answers 251, and the second put must still land all 6 bytes of
            // "second".
            File.WriteAllText(server.SettingsFile, StorageServer.DefaultSettings + "fail = resumebinaryupload 251 1\n");
            Assert.Equal("written 6\nok\n", Do(@"put " + Local("b.txt", "second") + @" \MySyncFolder\busy\a.txt"));
            Assert.Equal("second", File.ReadAllText(Path.Combine(Sync, "busy", "a.txt")));
            Assert.Equal(3, Requests("GET /webrelay/initreplica/"));
        }
    }
}
