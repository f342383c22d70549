/*
 * Starts the form: applies the settings text, writes the process ID file, creates the data folder,
 * checks for administrator rights and starts both timers. GetMachineName gives the host name, cut
 * to 20 characters, as UTF-8 Base64, or an empty string if that fails.
 */
using Obsaza.Utility;
using System;
using System.IO;
using System.Text;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void init()
        {
            log.writeLog2("init start!", false);
            // Settings are read first, because the process ID file path comes from them.
            GetCommandFromSettingFileString();
            WriteProcessInfoFile();

            Directory.CreateDirectory(dataProgramPath);
            // Without administrator rights RunIt is cleared, but the timers below still start.
            if (!IsUserAdministrator())
            {
                log.writeLog2("Have to use administrator!", true);
                RunIt = false;
            }

            driveTimer.Interval = 50d;
            driveTimer.Enabled = true;
            driveTimer.Start();

            CheckTimer.Interval = 1000d;
            CheckTimer.Start();
            log.writeLog2("init end!", false);
        }

        private string GetMachineName()
        {
            var returnstr = "";
            var hostname = System.Environment.MachineName;
            try
            {
                if (hostname.Length > 20)
                    hostname = hostname.Substring(0, 20);
                returnstr = Convert.ToBase64String(Encoding.UTF8.GetBytes(hostname));
            }
            catch
            {
            }

            return returnstr;
        }
    }
}
