/*
 * Turns setting values into paths and writes marker files that hold this process's ID. GetRealPath
 * expands one %NAME% environment variable in a path. The .pid and .ok files both get the current
 * process ID, at paths made from the processinfofile setting, and nothing is written when that
 * setting is empty.
 */
using Obsaza.Utility;
using Microsoft.VisualBasic;
using System;
using System.IO;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private static string GetRealPath(string inPath)
        {
            string result = "";
            if (inPath.IndexOf("%") > -1)
            {
                int i, j;
                string varvalue = "";
                string stmp = "";
                // Only the first %...% pair is expanded, though every copy of that same pair is
                // replaced; for example "%TEMP%\a" becomes the TEMP value followed by "\a". With a
                // single %, j is -1 and Substring throws.
                i = inPath.IndexOf("%");
                j = inPath.IndexOf("%", i + 1);
                stmp = inPath.Substring(i + 1, j - i - 1);
                varvalue = Interaction.Environ(stmp);
                result = inPath.Replace("%" + stmp + "%", varvalue);
            }
            else
            {
                result = inPath;
            }

            return result;
        }

        private void WriteProcessInfoFile()
        {
            try
            {
                if (!string.IsNullOrEmpty(commandProcessInfoFile))
                {
                    File.WriteAllText(commandProcessInfoFile + ".pid", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, so start-up continues.
                log.writeLog2("WriteProcessInfoFile err:" + ex.Message, true);
            }
        }

        private void WriteMountOKFile()
        {
            try
            {
                if (!string.IsNullOrEmpty(commandProcessInfoFile))
                {
                    File.WriteAllText(commandProcessInfoFile + ".ok", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("WriteMountOKFile err:" + ex.Message, true);
            }
        }


    }
}
