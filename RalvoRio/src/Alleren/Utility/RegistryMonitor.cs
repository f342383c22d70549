using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Alleren.Utility
{
    /// <summary>
    /// Watches one registry key and raises RegChanged, on a background thread, when its values or
    /// subkeys change (for instance when the manager writes a new token). The key is read afresh
    /// once a second, which works with or without advapi32's change notification. Under Mono the
    /// registry keeps a key's values cached in the process while any RegistryKey object for it is
    /// alive, and the program leaves its keys unclosed: the unreachable ones are collected before
    /// each read, so this read, and the one in the RegChanged handler, see what another process
    /// wrote.
    /// </summary>
    public class RegistryMonitor
    {
        public event EventHandler RegChanged;

        private readonly RegistryHive hive;
        private readonly string subKey;
        private Thread thread;
        private const int PollMilliseconds = 1000;
        private static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

        public RegistryMonitor(RegistryHive registryHive, string subKey)
        {
            hive = registryHive;
            this.subKey = subKey;
        }

        public void Start()
        {
            if (thread != null) return;
            thread = new Thread(Monitor) { IsBackground = true, Name = "RegistryMonitor" };
            thread.Start();
        }

        private void Monitor()
        {
            string last = Snapshot();
            while (true)
            {
                Thread.Sleep(PollMilliseconds);
                string now = Snapshot();
                if (now == last) continue;
                last = now;
                RegChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string Snapshot()
        {
            if (isMono)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            StringBuilder sb = new StringBuilder();
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(subKey.TrimEnd('\\')))
                {
                    if (key == null) return "";
                    foreach (string name in key.GetSubKeyNames()) sb.Append("K:").Append(name).Append('\n');
                    foreach (string name in key.GetValueNames())
                    {
                        object value = key.GetValue(name);
                        sb.Append("V:").Append(name).Append('=').Append(value is byte[] b ? BitConverter.ToString(b) : Convert.ToString(value)).Append('\n');
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable key counts as empty; a later read that succeeds reports the change.
            }
            return sb.ToString();
        }
    }
}
