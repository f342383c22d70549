// Stand-in for the CBFS Connect library: plays the OS on a mounted drive. Once the first mounting point is added, a
// background thread raises the volume queries Windows makes for a new drive (label, id, size; nothing printed), then
// reads one command a line from standard input (until its end, or until the drive is unmounted)
// and raises the event sequence Windows would raise for it, on unmanaged buffers, printing what comes back.
// Paths on the drive are in Windows form (\folder\file.txt); '/' is read as '\'; quote an argument with spaces.
//
//   ls <dir>                 EnumerateDirectory: one entry line per file, then the end line
//   cat <file>               data <n>, then exactly n raw bytes and a newline, then the end line
//   put <local file> <file>  written <n>, then the end line (creates the file or overwrites it)
//   mkdir <dir>   rm <file>   rmdir <empty dir>   mv <path> <new path>
//   info <path>              one entry line for the path
//   isempty <dir>            empty true|false
//   vol                      label <label> / size <total bytes> <free bytes> / id <volume id>
//
// Entry line: d|f TAB size TAB attributes TAB created TAB last written (yyyy-MM-ddTHH:mm:ss) TAB name.
// End line of every command: "ok", or "error <code> [text]" where code is the ResultCode a handler set, or the
// Windows code the OS itself would give: 2 not found, 3 folder not found, 5 access denied, 29 short write,
// 145 folder not empty, 183 already exists, 267 not a folder, 1359 handler threw without a code, 1/87 bad command.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace callback.CBFSConnect
{
    public partial class Cbfs
    {
        private const int ReadAccess = 0x120089, WriteAccess = 0x120116, ListAccess = 0x100001, DeleteAccess = 0x110080;
        private const int Chunk = 65536;
        private Thread player;
        private long handles;

        private class OsError : Exception
        {
            public readonly int Code;
            public OsError(int code, string text = "") : base(text) { Code = code; }
        }

        /// <summary>Started by the first AddMountingPoint: reads commands from standard input while mounted.</summary>
        private void StartPlayer()
        {
            if (player != null) return;
            player = new Thread(() =>
            {
                // Windows asks a new drive for its label, id and size as soon as it appears; what they answer is not shown.
                try { Call(new CbfsGetVolumeLabelEventArgs()); Call(new CbfsGetVolumeIdEventArgs()); Call(new CbfsGetVolumeSizeEventArgs()); }
                catch (OsError) { }
                string line;
                while ((line = Console.In.ReadLine()) != null && mediaMounted && MountingPoints.Count > 0)
                {
                    if (line.Trim().Length == 0) continue;
                    string end = "ok";
                    try { Play(line); }
                    catch (OsError ex) { end = ("error " + ex.Code + " " + ex.Message).TrimEnd(); }
                    catch (Exception ex) { end = "error 1359 " + ex.Message; }
                    Print(end);
                }
                player = null;
            }) { IsBackground = true, Name = "CBFS OS player" };
            player.Start();
        }

        private static void Print(string line)
        {
            lock (Console.Out) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        private void Play(string line)
        {
            var a = new System.Collections.Generic.List<string>();
            foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")) a.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            int need = " vol ".Contains(" " + a[0] + " ") ? 1 : " put mv ".Contains(" " + a[0] + " ") ? 3
                : " ls cat mkdir rm rmdir info isempty ".Contains(" " + a[0] + " ") ? 2 : throw new OsError(1, "unknown command " + a[0]);
            if (a.Count != need) throw new OsError(87, "usage: see the top of OsPlayer.cs");
            string p = need > 1 ? DrivePath(a[need - 1]) : "";
            switch (a[0])
            {
                case "ls": List(p); break;
                case "cat": Cat(p); break;
                case "put": Put(a[1], p); break;
                case "mkdir": MakeFolder(p); break;
                case "rm": Delete(p, false); break;
                case "rmdir": Delete(p, true); break;
                case "mv": Move(DrivePath(a[1]), p); break;
                case "info": var i = Info(p, 2); Print(Entry(i.Attributes, i.Size, i.CreationTime, i.LastWriteTime, p)); break;
                case "isempty": Print("empty " + (IsEmpty(p) ? "true" : "false")); break;
                case "vol": Volume(); break;
            }
        }

        private static string DrivePath(string p)
        {
            p = p.Replace('/', '\\');
            if (!p.StartsWith("\\")) p = "\\" + p;
            return p.Length > 1 ? p.TrimEnd('\\') : p;
        }

        private static string Entry(long attributes, long size, DateTime created, DateTime written, string name) =>
            ((attributes & 0x10) != 0 ? "d" : "f") + "\t" + size + "\t" + attributes + "\t" + created.ToString("s") + "\t" + written.ToString("s") + "\t" + name;

        /// <summary>Raises the event; a ResultCode the handler set, or an exception it threw, fails the command.</summary>
        private T Call<T>(T e) where T : EventArgs
        {
            PropertyInfo rc = typeof(T).GetProperty("ResultCode");
            try { Raise(e); }
            catch (TargetInvocationException ex)
            {
                int c = rc == null ? 0 : (int)rc.GetValue(e);
                throw new OsError(c != 0 ? c : 1359, (ex.InnerException ?? ex).Message);
            }
            int code = rc == null ? 0 : (int)rc.GetValue(e);
            if (code != 0) throw new OsError(code);
            return e;
        }

        /// <summary>GetFileInfo; notFound is the code when the path does not exist (0: return it anyway).</summary>
        private CbfsGetFileInfoEventArgs Info(string path, int notFound)
        {
            var e = Call(new CbfsGetFileInfoEventArgs { FileName = path });
            if (!e.FileExists && notFound != 0) throw new OsError(notFound);
            return e;
        }

        private static bool IsDir(CbfsGetFileInfoEventArgs i) => (i.Attributes & 0x10) != 0;

        private CbfsFileEventArgs Open(string path, bool create, int access, long attributes)
        {
            long h = Interlocked.Increment(ref handles);
            if (create) return Call(new CbfsCreateFileEventArgs { FileName = path, DesiredAccess = access, Attributes = attributes, HandleInfo = h });
            return Call(new CbfsOpenFileEventArgs { FileName = path, DesiredAccess = access, Attributes = attributes, HandleInfo = h });
        }

        private void Close(CbfsFileEventArgs f, bool failing)
        {
            try { Call(new CbfsCloseFileEventArgs { FileName = f.FileName, FileContext = f.FileContext, HandleInfo = f.HandleInfo }); }
            catch (OsError) { if (!failing) throw; }
        }

        private void List(string dir)
        {
            if (dir != "\\" && !IsDir(Info(dir, 3))) throw new OsError(267);
            var f = Open(dir, false, ListAccess, 0x10);
            IntPtr ctx = IntPtr.Zero;
            bool ok = false;
            try
            {
                for (bool first = true; ; first = false)
                {
                    var e = Call(new CbfsEnumerateDirectoryEventArgs { DirectoryName = dir, Mask = "*", Restart = first, EnumerationContext = ctx, HandleInfo = f.HandleInfo });
                    ctx = e.EnumerationContext;
                    if (!e.FileFound) break;
                    Print(Entry(e.Attributes, e.Size, e.CreationTime, e.LastWriteTime, e.FileName));
                }
                ok = true;
            }
            finally
            {
                try { Call(new CbfsCloseDirectoryEnumerationEventArgs { DirectoryName = dir, DirectoryContext = ctx, EnumerationContext = ctx }); }
                catch (OsError) { if (ok) throw; }
                Close(f, !ok);
            }
        }

        private void Cat(string path)
        {
            var info = Info(path, 2);
            if (IsDir(info)) throw new OsError(5);
            var f = Open(path, false, ReadAccess, info.Attributes);
            var data = new MemoryStream();
            IntPtr buf = Marshal.AllocHGlobal(Chunk);
            bool ok = false;
            try
            {
                var bytes = new byte[Chunk];
                while (data.Length < info.Size)
                {
                    var e = Call(new CbfsReadFileEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo,
                        Position = data.Length, Buffer = buf, BytesToRead = Math.Min(Chunk, info.Size - data.Length) });
                    if (e.BytesRead <= 0) break;
                    Marshal.Copy(buf, bytes, 0, (int)e.BytesRead);
                    data.Write(bytes, 0, (int)e.BytesRead);
                }
                ok = true;
            }
            finally { Marshal.FreeHGlobal(buf); Close(f, !ok); }
            lock (Console.Out)
            {
                Console.Out.Write("data " + data.Length + "\n");
                Console.Out.Flush();
                Stream stdout = Console.OpenStandardOutput();
                data.WriteTo(stdout);
                stdout.WriteByte((byte)'\n');
                stdout.Flush();
            }
        }

        private void Put(string local, string path)
        {
            if (!File.Exists(local)) throw new OsError(2, "no local file " + local);
            var info = Info(path, 0);
            if (info.FileExists && IsDir(info)) throw new OsError(5);
            var f = Open(path, !info.FileExists, WriteAccess, info.FileExists ? info.Attributes : 0x80);
            long written = 0;
            IntPtr buf = Marshal.AllocHGlobal(Chunk);
            bool ok = false;
            try
            {
                using (var src = File.OpenRead(local))
                {
                    if (info.FileExists && info.Size > 0)
                    {
                        Call(new CbfsSetFileSizeEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo, Size = 0 });
                        Call(new CbfsSetAllocationSizeEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo, AllocationSize = 0 });
                    }
                    if (src.Length > 0)
                        Call(new CbfsSetAllocationSizeEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo, AllocationSize = src.Length });
                    var bytes = new byte[Chunk];
                    int n;
                    while ((n = src.Read(bytes, 0, Chunk)) > 0)
                    {
                        Marshal.Copy(bytes, 0, buf, n);
                        var e = Call(new CbfsWriteFileEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo,
                            Position = written, Buffer = buf, BytesToWrite = n });
                        written += e.BytesWritten;
                        if (e.BytesWritten != n) { Print("written " + written); throw new OsError(29, "short write"); }
                    }
                    if (written > 0)
                        Call(new CbfsSetFileSizeEventArgs { FileName = path, FileContext = f.FileContext, HandleInfo = f.HandleInfo, Size = written });
                }
                ok = true;
            }
            finally { Marshal.FreeHGlobal(buf); Close(f, !ok); }
            Print("written " + written);
        }

        private void MakeFolder(string path)
        {
            if (Info(path, 0).FileExists) throw new OsError(183);
            Close(Open(path, true, ListAccess, 0x10), false);
        }

        private bool IsEmpty(string dir) => Call(new CbfsIsDirectoryEmptyEventArgs { DirectoryName = dir }).IsEmpty;

        private void Delete(string path, bool folder)
        {
            var info = Info(path, 2);
            if (IsDir(info) != folder) throw new OsError(folder ? 267 : 5);
            if (folder && UseDirectoryEmptyCheck && !IsEmpty(path)) throw new OsError(145);
            if (!Call(new CbfsCanFileBeDeletedEventArgs { FileName = path, HandleInfo = Interlocked.Increment(ref handles) }).CanBeDeleted)
                throw new OsError(5);
            Call(new CbfsDeleteFileEventArgs { FileName = path });
        }

        private void Move(string path, string newPath)
        {
            var info = Info(path, 2);
            if (Info(newPath, 0).FileExists) throw new OsError(183);
            var f = Open(path, false, DeleteAccess, info.Attributes);
            bool ok = false;
            try
            {
                Call(new CbfsRenameOrMoveFileEventArgs { FileName = path, NewFileName = newPath, FileContext = f.FileContext, HandleInfo = f.HandleInfo });
                f.FileName = newPath;
                ok = true;
            }
            finally { Close(f, !ok); }
        }

        private void Volume()
        {
            Print("label " + Call(new CbfsGetVolumeLabelEventArgs()).Buffer);
            var s = Call(new CbfsGetVolumeSizeEventArgs());
            long sector = long.TryParse(Config("SectorSize"), out long v) && v > 0 ? v : 4096;
            Print("size " + s.TotalSectors * sector + " " + s.AvailableSectors * sector);
            Print("id " + Call(new CbfsGetVolumeIdEventArgs()).VolumeId);
        }
    }
}
