using System;
using System.IO;

namespace Remote_Drive_Manager.Utility
{
    /// <summary>Reads "key=value" lines of the manager's ini file.</summary>
    public static class IniHelper
    {
        /// <summary>Value of the first line "key=value" (key without case), trimmed; "" when the key or the file is missing.</summary>
        public static string getSocketConfig(string key, string iniPath)
        {
            if (!File.Exists(iniPath))
                return "";
            foreach (string line in File.ReadAllLines(iniPath))
            {
                int i = line.IndexOf('=');
                if (i > 0 && string.Equals(line.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(i + 1).Trim();
            }
            return "";
        }
    }
}
