using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDrive.Tests
{
    /// <summary>A temporary home, registry and data folder, and a way to run a built program in it under mono.</summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>Where this test process's own HKCU, HKLM, APPDATA and LOCALAPPDATA point (set before any test runs).</summary>
        public static readonly string InProcess = Path.Combine(Path.GetTempPath(), "rdtest-inproc-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void IsolateThisProcess()
        {
            // Mono reads $HOME and MONO_REGISTRY_PATH once at start, and a registry root once used keeps its folder.
            // (A SignInTests child keeps its sandbox HOME, which the drive programs it starts share.)
            if (Environment.GetEnvironmentVariable("RDTEST_CHILD") != null)
                return;
            Type keys = typeof(object).Assembly.GetType("Microsoft.Win32.KeyHandler");
            keys.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(InProcess, "user"));
            keys.GetField("machine_store", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(InProcess, "machine"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(InProcess, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(InProcess, "data"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(InProcess, true); } catch (Exception) { } };
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "rdtest-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");

        public Sandbox() { Directory.CreateDirectory(Home); }

        public static string Bin(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        public ProcessStartInfo StartInfo(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Bin(exe) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                WorkingDirectory = Root,
            };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return psi;
        }

        /// <summary>Runs the program to its end and returns what it printed.</summary>
        public string Run(string exe, params string[] args)
        {
            using (var p = Process.Start(StartInfo(exe, args)))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " did not end"); }
                return output;
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
