/*
 * Static logging entry points that share one log folder under AppData, switched to
 * C:\RemoteDriveLog whenever that folder exists. debugLog, reached through writeLog2, configures
 * log4net from RemoteDrive.config beside the assembly and writes to its "RemoteDrive" logger,
 * copying errors to "RemoteDriveErr". writeLog3 and writeLog_old append to a plain log.txt
 * instead, and writeLog3 also receives debugLog's own failures.
 */
using log4net;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Obsaza.Utility
{
    public class log
    {
        private static string logpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\Log";
        /// <summary>
        /// useLog gates only writeLog_old and useLog2 gates only writeLog3; neither flag stops
        /// debugLog.
        /// </summary>
        public static bool useLog = true;
        public static bool useLog2 = true;
        private static ILog log_net = null;
        private static ILog log_net_Err = null;

        /// <summary>
        /// Forwards to debugLog and swallows anything it throws, so logging cannot fail the caller;
        /// isDebug is not used.
        /// </summary>
        public static void writeLog2(string strLog, bool isError = false, bool isDebug = false)
        {
            try
            {
                debugLog(strLog, isError);

            }
            catch 
            {
                
            }
        
        }
      


        private static ArrayList MemeoryDebugLog;
        /// <summary>
        /// Appends to a list created on first use; isError is not recorded.
        /// </summary>
        private static void debugLogMemory(string strLog, bool isError)
        {

            try
            {
                if (MemeoryDebugLog == null)
                    MemeoryDebugLog = new ArrayList();

                MemeoryDebugLog.Add(strLog);



            }
            catch
            {
                //出現任何錯誤不做任何動作
            }
        }
        /// <summary>
        /// log4net is set up while either logger is still null, so after the first successful call,
        /// later changes to logpath do not move log4net's output. LogPath and RID (the process id)
        /// are set as global properties before Configure, so the config file can refer to them.
        /// Errors go to both loggers; everything else goes only to "RemoteDrive".
        /// </summary>
        public static void debugLog(string strLog, bool isError)
        {
            //正式寫log
            try
            {
                //這段是用來檢查system drive 的 log
                if (Directory.Exists("C:\\RemoteDriveLog") && (logpath != "C:\\RemoteDriveLog"))
                    logpath = "C:\\RemoteDriveLog";


                try
                {
                    Directory.CreateDirectory(logpath);

                }
                catch { }
                if (log_net == null || log_net_Err == null)
                {
                    log4net.GlobalContext.Properties["LogPath"] = logpath;
                    log4net.GlobalContext.Properties["RID"] = Process.GetCurrentProcess().Id.ToString();
                    log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(Obsaza.Utility.log.GetApExeFolder() + "RemoteDrive.config"));

                }
                //Error
                if (log_net_Err == null)
                {
                    log_net_Err = log4net.LogManager.GetLogger("RemoteDriveErr");
                }
                //All

                if (log_net == null)
                {
                    log_net = log4net.LogManager.GetLogger("RemoteDrive");

                }
                if (isError)
                {
                    log_net.Error(strLog);
                    log_net_Err.Error(strLog);
                }
                else
                {

                    log_net.Info(strLog);

                }

            }
            catch (Exception ex)
            {
                // Falls back to the plain-file writer, which does not use log4net, so a broken
                // configuration cannot recurse back into debugLog.
                writeLog3("debugLog err:" + ex.Message);
            }

        }
        private static string GetApExeFolder()
        {
            string strTemp = Assembly.GetExecutingAssembly().GetName().CodeBase;

            try
            {
                while (strTemp.IndexOf(":") > -1)//將路徑頭去除 file:///D:/C#/remote/bin/Debug/
                {
                    int position = strTemp.IndexOf(":");
                    int position2 = strTemp.IndexOf(";", position + 1);
                    if (position > -1) strTemp = strTemp.Substring(position + 1);

                    if (position2 < 0)
                    {
                        strTemp = strTemp.Substring(strTemp.IndexOf(":") - 1);
                        strTemp = strTemp.Substring(0, strTemp.LastIndexOf("/") + 1);
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                writeLog3("GetApExeFolder err:" + ex.Message);
                strTemp = AppDomain.CurrentDomain.BaseDirectory;
            }

            return strTemp;
        }


        public static void writeLog_old(string message)
        {
            if (!useLog)
                return;

            if (Directory.Exists("C:\\RemoteDriveLog") && (logpath != "C:\\RemoteDriveLog"))
                logpath = "C:\\RemoteDriveLog";


            try
            {
                Directory.CreateDirectory(logpath);
                if (!Directory.Exists(logpath))
                {
                    Directory.CreateDirectory(logpath);

                }

                StreamWriter sw;
                if (File.Exists(logpath + "\\log.txt"))
                {
                    FileInfo fi = new FileInfo(logpath + "\\log.txt");
                    // Once log.txt passes 10,485,760 bytes (10 MB), it is deleted rather than
                    // rotated, so the next line starts a fresh file and the earlier lines are
                    // lost.
                    if (fi.Length > 10485760)
                    {
                        fi = null;
                        File.Delete(logpath + "\\log.txt");
                    }
                    else
                        fi = null;

                }
                sw = new StreamWriter(logpath + "\\log.txt", true);


                // Each line starts with the local time and a millisecond counter (Ticks / 10000),
                // and every "requesttoken" in the message is written as "acquiretoken".
                sw.WriteLine(DateTime.Now + " " + DateTime.Now.Ticks / 10000 + "," + message.Replace("requesttoken", "acquiretoken"));
                sw.Close();
            }
            catch { }

        }

        /// <summary>
        /// Same plain-file writer as writeLog_old but gated by useLog2. debugLog and GetApExeFolder
        /// use it to report their own errors, and it swallows every exception itself.
        /// </summary>
        public static void writeLog3(string message)
        {
            if (!useLog2)
                return;

            if (Directory.Exists("C:\\RemoteDriveLog") && (logpath != "C:\\RemoteDriveLog"))
                logpath = "C:\\RemoteDriveLog";



            try
            {
                Directory.CreateDirectory(logpath);


                StreamWriter sw;
                if (File.Exists(logpath + "\\log.txt"))
                {
                    FileInfo fi = new FileInfo(logpath + "\\log.txt");
                    if (fi.Length > 10485760)
                    {
                        fi = null;
                        File.Delete(logpath + "\\log.txt");
                    }
                    else
                        fi = null;

                }
                sw = new StreamWriter(logpath + "\\log.txt", true);


                sw.WriteLine(DateTime.Now + " " + DateTime.Now.Ticks / 10000 + "," + message.Replace("requesttoken", "acquiretoken"));
                sw.Close();
            }
            catch { }

        }

    }

}
