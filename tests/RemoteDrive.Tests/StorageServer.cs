/*
 * Starts the storage service through the sandbox after writing its settings file, then blocks
 * until the service prints the port it listens on. Standard output and error feed one shared
 * buffer, read through Output, and the same handler picks up the port. Dispose kills the process
 * if it still runs, and the constructor calls it when startup fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RemoteDrive.Tests
{
    /// <summary>The storage service stand-in (stubs/StorageService) running under mono in a sandbox on a free port.
    /// Its settings file and files folder are under <c>box.Root/storage</c>.</summary>
    public sealed class StorageServer : IDisposable
    {
        public const string DefaultSettings =
            "publickey = YOUR_PUBLIC_PROGRAM_KEY_HERE\n" +
            "privatekey = YOUR_PRIVATE_PROGRAM_KEY_HERE\n" +
            "restbrowse = off\n" +
            "user = alice password=secret123 quota=1024 maxfilesize=100\n";

        readonly Process process;
        /// <summary>
        /// Filled from the output and error reader threads, so every access locks on it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public int Port { get; }
        public string Url => "https://localhost:" + Port + "/";
        public string Host => "localhost:" + Port;
        /// <summary>Where the server keeps the files: one folder per user (e.g. FilesFolder/alice/MySyncFolder).</summary>
        public string FilesFolder { get; }
        /// <summary>The settings file; the server reads it again when it changes.</summary>
        public string SettingsFile { get; }
        /// <summary>What the server printed: one line per request, and errors.</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public StorageServer(Sandbox box, string settingsText = null)
        {
            string folder = Path.Combine(box.Root, "storage");
            Directory.CreateDirectory(folder);
            SettingsFile = Path.Combine(folder, "settings.txt");
            FilesFolder = Path.Combine(folder, "files");
            File.WriteAllText(SettingsFile, settingsText ?? DefaultSettings);
            int port = 0;
            // Set either by the listening line or by the process exiting, so a crashed service
            // ends the wait at once instead of after the full timeout.
            var ready = new ManualResetEventSlim();
            process = new Process { StartInfo = box.StartInfo("StorageService.exe", SettingsFile, "0"), EnableRaisingEvents = true };
            DataReceivedEventHandler log = (s, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                Match m = Regex.Match(e.Data, @"^listening on https://localhost:(\d+)/");
                if (m.Success)
                {
                    port = int.Parse(m.Groups[1].Value);
                    ready.Set();
                }
            };
            process.OutputDataReceived += log;
            process.ErrorDataReceived += log;
            process.Exited += (s, e) => ready.Set();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits at most 60 seconds and ignores the result, because port still being 0 covers
            // both a timeout and an early exit.
            ready.Wait(60000);
            if (port == 0)
            {
                Dispose();
                throw new InvalidOperationException("StorageService did not start:\n" + Output);
            }
            Port = port;
        }

        public void Dispose()
        {
            // InvalidOperationException from HasExited or Kill is swallowed so process.Dispose
            // still runs.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
