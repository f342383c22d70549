/*
 * Installs, removes or checks a CBFS Connect file-system driver, and edits uninstall-entry icons
 * and shortcuts, all chosen by the first command-line argument. Main checks the argument count
 * and, for /i and /u, finds a cbfs.cab file before branching on the command. For /i, /u and /check
 * it then asks the driver for its status a final time and logs success or failure from that answer
 * alone. Every message goes through WriteLog, which echoes to the console and appends to a log
 * file in the user's documents folder. Errors are caught inside each step or by the outer handler,
 * so Main logs them instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using IWshRuntimeLibrary;

namespace RemoteDriveInstaller
{
    class Program
    {
        /// <summary>
        /// Values match the Win32 service current-state codes. The install branch uses them only to
        /// turn the number from GetDriverStatus into readable text.
        /// </summary>
        public enum CBDriverState
        {
            SERVICE_STOPPED = 1,
            SERVICE_START_PENDING = 2,
            SERVICE_STOP_PENDING = 3,
            SERVICE_RUNNING = 4,
            SERVICE_CONTINUE_PENDING = 5,
            SERVICE_PAUSE_PENDING = 6,
            SERVICE_PAUSED = 7,
        }

        /// <summary>
        /// Identifier passed to every GetDriverStatus, Install and Uninstall call. Install,
        /// uninstall and the final check must all use the same value, or they will not see the same
        /// driver.
        /// </summary>
        private static string mGuid = "{99B503BA-B9AE-4805-BA86-E725E0EDDD9E}";

        static void Main(string[] args)
        {
            // Milliseconds each exit path pauses after its last log line.
            int WriteLogDeleyTime = 50;  // 0.05秒
            string proPath = "";
            string cbfsPath = "";
            try
            {
                // With fewer than two arguments this index throws, and the empty catch leaves both
                // paths empty. proPath is assigned after this line, so it stays empty too. /i and
                // /u only reach the cab lookup with at least two arguments, so proPath is set
                // whenever they use it.
                cbfsPath = args[1];
                proPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }

            try
            {
                // The argument count is checked before anything reads args[0], so an empty command
                // line never indexes into the array.
                if (args.Length == 0)
                {
                    WriteLog("args Error");
                    WriteLog(" /i 'path of cbfs.cab'");
                    WriteLog(" /u 'path of cbfs.cab'");
                    WriteLog(" /iiicon 'ProductName' 'path of icon'");
                    WriteLog(" /isc 'ProductName' 'path of icon' 'path of exe' 'path of shortcut folder'");
                    WriteLog(" /usc 'ProductName'");
                    System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    return;
                }
                else if (args.Length == 1)
                {
                    // /check is the only command that may stand alone. Any other single argument
                    // is rejected here, which is why the unknown-command branch further down only
                    // sees two or more arguments.
                    if (args[0] != "/check")
                    {
                        WriteLog("args Error");
                        WriteLog(" /i 'path of cbfs.cab'");
                        WriteLog(" /u 'path of cbfs.cab'");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                        return;
                    }
                }
                else
                {
                    // Other commands skip the cab check, even though args[1] was stored in
                    // cbfsPath above. Example: "/u D:\pkg\cbfs.cab" where that file is missing
                    // falls back to cbfs.cab next to the executable, and gives up only if that
                    // file is missing too.
                    if (args[0] == "/i" || args[0] == "/u")  // 安裝or卸載才檢查cbfs.cab檔案是否存在
                    {
                        // 沒指定路徑就抓根目錄
                        if (String.IsNullOrEmpty(cbfsPath))
                        {
                            cbfsPath = proPath + @"\cbfs.cab";
                            if (!System.IO.File.Exists(cbfsPath))
                            {
                                WriteLog("cbfs.cab not Exists!");
                                System.Threading.Thread.Sleep(WriteLogDeleyTime);
                                return;
                            }
                        }
                        else // 有指定路徑到cbfs.cab
                        {
                            if (!System.IO.File.Exists(cbfsPath))// 指定的路徑找不到
                            {
                                cbfsPath = proPath + @"\cbfs.cab";// 在抓根目錄試試看
                                if (!System.IO.File.Exists(cbfsPath))
                                {//還是沒有就只好放棄
                                    WriteLog("cbfs.cab not Exists!");
                                    System.Threading.Thread.Sleep(WriteLogDeleyTime);
                                    return;
                                }
                            }
                        }
                    }
                }

                if (args[0] == "/i") // 安裝
                {
                    WriteLog("args /i");
                    try
                    {
                        callback.CBFSConnect.Cbfs Cfs = new callback.CBFSConnect.Cbfs();
                        Cfs.RuntimeLicense = "YOUR_CBFS_RUNTIME_LICENSE";

                        // A status of 0 is read as "driver not installed". The same test is used
                        // at the final check below.
                        int cbfs_status = Cfs.GetDriverStatus(mGuid, 2);
                        int i = 0;

                        //install
                        if (cbfs_status == 0)
                        {
                            try
                            {
                                WriteLog("[Install] installing cbfs driver");
                                // A nonzero return is reported as needing a reboot. An Install
                                // exception is logged but does not stop Main, so the final status
                                // check still reports the outcome.
                                i = Cfs.Install(cbfsPath, mGuid, null, 3, 5);
                                WriteLog("[Install] installing cbfs driver Success, need reboot: " + (i == 0 ? "NO" : "YES"));
                            }
                            catch (callback.CBFSConnect.CBFSConnectCbfsException ed)
                            {
                                WriteLog("[Install] installing cbfs driver Error: \"" + ed.Message + "\"");
                            }
                        }
                        else
                        {
                            WriteLog("[Install] installing cbfs driver already exist");

                            string status = "";
                            // Status values 1 to 7 map to the enum names. Any other nonzero value
                            // is reported as undefined.
                            switch (cbfs_status)
                            {
                                case (int)CBDriverState.SERVICE_CONTINUE_PENDING: status = "continue is pending"; break;
                                case (int)CBDriverState.SERVICE_PAUSE_PENDING: status = "pause is pending"; break;
                                case (int)CBDriverState.SERVICE_PAUSED: status = "is paused"; break;
                                case (int)CBDriverState.SERVICE_RUNNING: status = "is running"; break;
                                case (int)CBDriverState.SERVICE_START_PENDING: status = "is starting"; break;
                                case (int)CBDriverState.SERVICE_STOP_PENDING: status = "is stopping"; break;
                                case (int)CBDriverState.SERVICE_STOPPED: status = "is stopped"; break;
                                default: status = "in undefined state"; break;

                            }
                            WriteLog("[Install] CBFS Driver Status : " + status);
                        }
                    }
                    catch (System.Exception es)
                    {
                        WriteLog("[Install] Install CBFS Error : " + es.Message);
                    }
                }
                else if (args[0] == "/u") // 移除
                {
                    WriteLog("args /u");

                    try
                    {
                        callback.CBFSConnect.Cbfs Unfs = new callback.CBFSConnect.Cbfs();
                        Unfs.RuntimeLicense = "YOUR_CBFS_RUNTIME_LICENSE";
                        int cbfs_status = Unfs.GetDriverStatus(mGuid, 2);
                        // The four removal steps run in order: mounting point, media, storage,
                        // then the driver. Each has its own try, so a CBFS error in one step does
                        // not skip the later steps. Any other exception type from the first three
                        // steps escapes to the catch below and skips everything after it. If the
                        // status is 0, nothing is removed and the final check reports success.
                        if (cbfs_status != 0)
                        {
                            try
                            {
                                WriteLog("[UnInstall] Remove Mounting Point");
                                Unfs.RemoveMountingPoint(0, String.Empty, 0, 0);
                                WriteLog("[UnInstall] Remove Mounting Point Success");
                            }
                            catch (callback.CBFSConnect.CBFSConnectCbfsException ed)
                            {
                                WriteLog("[UnInstall] Remove Mounting Point Error : " + ed.Message);
                            }

                            try
                            {
                                WriteLog("[UnInstall] Unmount Media");

                                Unfs.UnmountMedia(true);
                                WriteLog("[UnInstall] Unmount Media Success");
                            }
                            catch (callback.CBFSConnect.CBFSConnectCbfsException ec)
                            {
                                WriteLog("[UnInstall] Unmount Error : " + ec.Message);
                            }

                            try
                            {
                                WriteLog("[UnInstall] Delete Storage");

                                Unfs.DeleteStorage(true);
                                WriteLog("[UnInstall] Delete Storage Success");
                            }
                            catch (callback.CBFSConnect.CBFSConnectCbfsException ec)
                            {
                                WriteLog("[UnInstall] Delete Storage Error : " + ec.Message);
                            }

                            try
                            {
                                WriteLog("[UnInstall] Uninstall CBFS Driver");
                                // Unlike the three steps before it, this catch takes any exception
                                // type.
                                Unfs.Uninstall(cbfsPath,mGuid,null,0);
                                WriteLog("[UnInstall] Uninstall CBFS Driver Success");
                            }
                            catch (Exception es)
                            {
                                 WriteLog("[UnInstall] Uninstall CBFS Error " + es.Message);
                            }
                        }
                    }
                    catch(Exception es)
                    {
                        WriteLog("[UnInstall] Uninstall CBFS Error " + es.Message);
                    }
                }
                else if (args[0] == "/iiicon")
                {
                    // 找尋程式安裝位置
                    RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\", true);
                    // Uninstall entries are searched for a DisplayName equal to args[1], ignoring
                    // case. Only the first match gets args[2] as its DisplayIcon. An error while
                    // reading or writing one subkey just moves on to the next. A failure opening
                    // the parent key is caught by the outer handler and logged as "Error:".
                    foreach (string subkeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            if (Convert.ToString(uninstallKey.OpenSubKey(subkeyName).GetValue("DisplayName", "")).ToLower() == args[1].ToLower())
                            {
                                uninstallKey.OpenSubKey(subkeyName, true).SetValue("DisplayIcon", args[2]);//本體icon檔案
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else if (args[0] == "/isc")// 建立捷徑
                {
                    try
                    {
                        // The link path is plain concatenation, so args[4] must end with a
                        // separator. Example: "C:\Links\" + "RemoteDrive" gives
                        // "C:\Links\RemoteDrive.lnk".
                        string objShortCutLink = args[4] + args[1] + ".lnk";//args[4]捷徑所放位置
                        // This creates the Windows Script Host shell object (its CoClass). Any
                        // failure while building or saving the shortcut is swallowed without a log
                        // entry.
                        WshShell objShell = new WshShell();
                        IWshShortcut objShortCut = (IWshShortcut)objShell.CreateShortcut(objShortCutLink);
                        objShortCut.Description = args[1];
                        objShortCut.IconLocation = args[2];// icon檔案
                        objShortCut.TargetPath = args[3];// 主程式route                  
                        objShortCut.Save();
                    }
                    catch
                    {
                    }
                }
                else if (args[0] == "/check")
                {
                    WriteLog("args /check");
                }
                else if (args[0] == "/usc") // 移除捷徑
                {
                    // args[1] is used directly as the path of the file to delete. If no file
                    // exists there, nothing happens.
                    string path_Del = args[1];
                    if (System.IO.File.Exists(path_Del))
                    {
                        System.IO.File.Delete(path_Del);
                    }
                }
                else
                {
                    // This is reached only for an unknown command with two or more arguments.
                    WriteLog("Command mode error in " + args[0]);
                    System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    return;
                }

                // 內部模組安裝與移除check: True 表示驅動已安裝 (driver installed).
                bool errorCode = false;
                // A new Cbfs object re-reads the status after the command has run. Only this value
                // decides the OK or fail message, so errors logged earlier do not change it.
                if (args[0] == "/i" || args[0] == "/u" || args[0] == "/check")
                {
                    callback.CBFSConnect.Cbfs Chfs = new callback.CBFSConnect.Cbfs();
                    Chfs.RuntimeLicense = "YOUR_CBFS_RUNTIME_LICENSE";
                    errorCode = Chfs.GetDriverStatus(mGuid, 2) != 0;
                }

                if (args[0] == "/i")
                {
                    if (errorCode)
                    {
                        WriteLog("RemoteDrive Install drivers OK!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                    else
                    {
                        WriteLog("RemoteDrive Install drivers fail!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                }
                else if (args[0] == "/u")
                {
                    // For uninstall the test is reversed: a driver that still reports a status
                    // means the removal failed.
                    if (errorCode)
                    {
                        WriteLog("RemoteDrive Uninstall drivers fail!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                    else
                    {
                        WriteLog("RemoteDrive Uninstall drivers OK!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                }

                if (args[0] == "/check")
                {
                    if (errorCode)
                    {
                        WriteLog("RemoteDrive drivers Install OK!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                    else
                    {
                        WriteLog("RemoteDrive drivers Install fail !!!");
                        System.Threading.Thread.Sleep(WriteLogDeleyTime);
                    }
                }
            }
            catch (System.Exception es)
            {
                // Catches failures not handled inside a branch. One example is an /iiicon, /isc or
                // /usc command given fewer arguments than it indexes.
                WriteLog("Error:" + es.Message);
                System.Threading.Thread.Sleep(WriteLogDeleyTime);
            }
        }

        /// <summary>
        /// Each call writes the line to the console first. It then creates the log folder under the
        /// Personal (Documents) folder if needed and appends a timestamped line to InstallErr.txt,
        /// opening and closing the file each time. A failure writing the file is swallowed, so
        /// logging never throws into Main's error handlers.
        /// </summary>
        private static void WriteLog(string logstr)
        {
            Console.WriteLine(logstr);
            try
            {
                System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\RemoteDrive\log\");
                using (StreamWriter sw = System.IO.File.AppendText(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\RemoteDrive\log\InstallErr.txt"))
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + logstr);
                }
            }
            catch
            {
            }
        }
    }
}
