/*
 * Appends timestamped lines to a single log.txt through writeLog_old and writeLog3, each gated by
 * its own static switch. The folder defaults to a subfolder of the user's application data. If a
 * fixed folder on drive C exists at the time of a write, the static path switches there and stays
 * switched for the rest of the process. Once log.txt exceeds 10 MiB it is deleted before the next
 * line is written, so the log restarts rather than rotating. I/O errors are swallowed, so logging
 * failures do not reach callers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;



namespace Obsaza.Utility
{
    public class log
    {

        /// <summary>
        /// Gates writeLog_old only.
        /// </summary>
        public static bool useLog = true;
        /// <summary>
        /// Gates writeLog3 only; both switches default to on.
        /// </summary>
        public static bool useLog2 = true;
        /// <summary>
        /// Static and rewritten by writeLog_old and writeLog3, so the redirect to the fixed folder
        /// affects every later write from any caller.
        /// </summary>
        private static string logpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\Log";
        private static ArrayList MemeoryDebugLog;

        public static void writeLog2(string strLog, bool isError)
        {
            try
            {
                debugLog(strLog, isError);
            }
            catch { }
        }

        static void debugLogMemory(String strLog, bool isError)
        {
            try
            {
                if (MemeoryDebugLog == null)
                {
                    MemeoryDebugLog = new ArrayList();
                }
                MemeoryDebugLog.Add(strLog);
            }
            catch { }
        }

        public static void debugLog(String strLog, bool isError)
        {
        }

        static string GetApExeFolder()
        {
            string filepath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            try
            {
                while (filepath.IndexOf(":") > -1)
                {
                    int fisrtPos = filepath.IndexOf(":");
                    int secondPos = filepath.IndexOf(";", fisrtPos + 1);
                    if (fisrtPos > -1)
                    {
                        filepath = filepath.Substring(fisrtPos + 1);
                    }
                    if (secondPos < 0)
                    {
                        filepath = filepath.Substring(filepath.IndexOf(":") - 1);
                        filepath = filepath.Substring(0, filepath.LastIndexOf("/") + 1);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog3("GetApExeFolder err:" + ex.Message);
                filepath = Environment.CurrentDirectory + "\\";
            }

            return filepath;
        }




        public static void writeLog_old(String message)
        {
            if (useLog == false)
            {
                return;
            }

            // Checked on each call, but once logpath changes nothing switches it back; if that
            // folder is later removed, CreateDirectory below recreates it.
            if (Directory.Exists("C:\\RemoteDriveLog") == true && logpath != "C:\\RemoteDriveLog")
            {
                logpath = "C:\\RemoteDriveLog";
            }

            try
            {
                System.IO.Directory.CreateDirectory(logpath);

                if (!Directory.Exists(logpath))
                {
                    Directory.CreateDirectory(logpath);
                }

                // 10485760 = 10 * 1024 * 1024. The whole file is dropped, not trimmed, so all
                // earlier entries are lost.
                if (System.IO.File.Exists(logpath + "\\log.txt") && new System.IO.FileInfo(logpath + "\\log.txt").Length > 10485760)
                {
                    System.IO.File.Delete(logpath + "\\log.txt");
                }

                // Opened in append mode and closed right after the single line, so each call
                // reopens the file.
                StreamWriter log = new StreamWriter(logpath + "\\log.txt", true);
                // Line format: local time in the current culture's format, a space,
                // DateTime.Now.Ticks / 10000 (ticks are 100 ns, so this is milliseconds from
                // DateTime's zero point), a comma, then the message with each "requesttoken"
                // replaced by "acquiretoken".
                log.WriteLine(DateTime.Now.ToString() + " " + (DateTime.Now.Ticks / 10000) + "," + message.Replace("requesttoken", "acquiretoken"));
                log.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Performs the same write as writeLog_old, gated by useLog2 instead of useLog. A null
        /// message throws inside the try and the line is silently dropped.
        /// </summary>
        public static void writeLog3(String message)
        {
            if (useLog2 == false)
            {
                return;
            }

            if (Directory.Exists("C:\\RemoteDriveLog") == true && logpath != "C:\\RemoteDriveLog")
            {
                logpath = "C:\\RemoteDriveLog";
            }

            try
            {
                System.IO.Directory.CreateDirectory(logpath);

                if (System.IO.File.Exists(logpath + "\\log.txt") && new System.IO.FileInfo(logpath + "\\log.txt").Length > 10485760)
                {
                    System.IO.File.Delete(logpath + "\\log.txt");
                }

                StreamWriter log = new StreamWriter(logpath + "\\log.txt", true);
                log.WriteLine(DateTime.Now.ToString() + " " + (DateTime.Now.Ticks / 10000) + "," + message.Replace("requesttoken", "acquiretoken"));
                log.Close();
            }
            catch
            {
            }
        }
    }
}
