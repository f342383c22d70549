/*
 * Encrypts strings and byte arrays to Base64 text and decrypts them back, and writes a diagnostic
 * log. SimpleEncrypt encrypts through the AES helper and then Base64-encodes the result; its
 * decrypt methods reverse that: Base64-decode, decrypt, then UTF-8 decode for strings. The key is
 * shared static state: the constant key when UseSystemKey is true, otherwise a replaceable key
 * that SimpleEncrypt_init can set before any call. The log class sends entries to log4net, which
 * it configures on first use from a config file next to the assembly, and falls back to appending
 * to a size-capped text file. Both paths share one log folder, which switches to a fixed C: folder
 * whenever that folder exists.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Reflection;

namespace Obsaza.Utility
{
    /// <summary>
    /// Static helpers only; encryption and decryption must use the same key choice and the same
    /// block and key size constants, or decryption fails and returns an empty result.
    /// </summary>
    public class SimpleEncrypt
    {
        /// <summary>
        /// Key used when a caller passes UseSystemKey true; its UTF-8 bytes are passed to the AES
        /// helper as the key.
        /// </summary>
        private const string ECKey = "YOUR_AES_KEY_16B";
        /// <summary>
        /// Block and key sizes are fixed here and used for every encrypt and decrypt call, so data
        /// written under one pair cannot be read back if these change.
        /// </summary>
        private const AES.nBlock EnB = AES.nBlock.B128;
        private const AES.nKey EnK = AES.nKey.K128;
        /// <summary>
        /// Key used when UseSystemKey is false; it is static, so a value set by SimpleEncrypt_init
        /// applies to every later call in the process.
        /// </summary>
        private static string ECKUey = "DEFAULT_KEY_16CH";

        /// <summary>
        /// A null or empty argument is ignored and the current key stays in place.
        /// </summary>
        public static void SimpleEncrypt_init(String EC)
        {
            if (!string.IsNullOrEmpty(EC))
            {
                SimpleEncrypt.ECKUey = EC;
            }
        }

        /// <summary>
        /// Returns the Base64 text of the encrypted UTF-8 bytes of WEStr, or an empty string if
        /// anything inside the try block throws.
        /// </summary>
        public static string StringEncrypt(string WEStr, bool UseSystemKey)
        {
            String RS1;
            AES RijnTest;
            // A null WEStr throws here, before the try block, so the exception reaches the caller
            // instead of producing an empty string.
            Byte[] TestData = new Byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            Byte[] ResultData = new Byte[System.Text.Encoding.UTF8.GetBytes(WEStr).Length];
            Byte[] Key = new Byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];
            try
            {
                RijnTest = new AES();
                TestData = System.Text.Encoding.UTF8.GetBytes(WEStr);
                if (UseSystemKey)
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
                // The data and key arrays are passed by ref, so the helper may replace them; the
                // clearing steps below act on whatever arrays the variables hold after the call.
                ResultData = RijnTest.EncryptData(ref TestData, ref Key, EnB, EnK);
                RS1 = System.Convert.ToBase64String(ResultData, 0, ResultData.Length);

                RijnTest = null;
                // Plaintext, ciphertext and key bytes are overwritten before the references are
                // dropped, on both the success path and the failure path.
                if (TestData != null && TestData.Length != 0) Array.Clear(TestData, 0, TestData.Length - 1);
                TestData = null;
                if (ResultData != null && ResultData.Length != 0) Array.Clear(ResultData, 0, ResultData.Length - 1);
                ResultData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;
                return RS1;
            }
            catch
            {
                if (TestData != null && TestData.Length != 0) Array.Clear(TestData, 0, TestData.Length - 1);
                TestData = null;
                if (ResultData != null && ResultData.Length != 0) Array.Clear(ResultData, 0, ResultData.Length - 1);
                ResultData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;
                RijnTest = null;
                RS1 = "";
                return "";
            }
        }

        /// <summary>
        /// Each stage has its own try block, so any failure (bad key, invalid Base64, decryption
        /// error or UTF-8 decoding) writes a message to the console and returns an empty string.
        /// </summary>
        public static string StringDecrypt(string WEStr, bool UseSystemKey)
        {
            string RS1 = null;
            AES RijnTest;
            Byte[] TestData = new Byte[0];
            Byte[] ResultData = new Byte[0];
            Byte[] Key = new Byte[0];
            try
            {
                RS1 = "";
                // An empty string returns at once. A null WEStr passes this test and then fails in
                // FromBase64String, which also ends in an empty string.
                if (WEStr == "")
                {
                    return "";
                }
                RijnTest = new AES();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                RS1 = "";
                return "";
            }
            try
            {
                if (UseSystemKey)
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";

            }
            try
            {
                // Text that is not valid Base64, such as output from some other encoding, throws
                // here and the method returns an empty string.
                TestData = System.Convert.FromBase64String(WEStr);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";

            }
            try
            {
                ResultData = RijnTest.DecryptData(ref TestData, ref Key, EnB, EnK);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";

            }
            try
            {
                // The decrypted bytes are read as UTF-8, matching how StringEncrypt produced them.
                RS1 = Encoding.UTF8.GetString(ResultData, 0, ResultData.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                RS1 = "";
                return "";

            }

            // Scratch arrays are cleared only after RS1 already holds the decoded text, so
            // clearing cannot affect the returned value.
            try
            {
                RijnTest = null;
                if (TestData != null && TestData.Length != 0) Array.Clear(TestData, 0, TestData.Length - 1);
                TestData = null;
                if (ResultData != null && ResultData.Length != 0) Array.Clear(ResultData, 0, ResultData.Length - 1);
                ResultData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;

                return RS1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("StringDecrypt error :" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// A copy of bytIn is encrypted and cleared, so the caller's array is left intact. A null
        /// bytIn throws at the first line, outside the try block.
        /// </summary>
        public static string BinaryEncrypt(byte[] bytIn, bool UseSystemKey)
        {
            bytIn = (byte[])bytIn.Clone();
            String RS1;

            AES RijnTest;
            byte[] ResultData = new Byte[bytIn.Length];
            Byte[] Key = new Byte[System.Text.Encoding.UTF8.GetBytes(ECKey).Length];
            try
            {
                RijnTest = new AES();
                if (UseSystemKey)
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
                // The cloned input is passed by ref, so only the copy can be changed or cleared,
                // and the caller's array stays the same.
                ResultData = RijnTest.EncryptData(ref bytIn, ref Key, EnB, EnK);
                RS1 = System.Convert.ToBase64String(ResultData, 0, ResultData.Length);

                RijnTest = null;
                if (bytIn != null && bytIn.Length != 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;
                if (ResultData != null && ResultData.Length != 0) Array.Clear(ResultData, 0, ResultData.Length - 1);
                ResultData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;
                return RS1;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringEncrypt error :" + ex.Message);
                if (bytIn != null && bytIn.Length != 0) Array.Clear(bytIn, 0, bytIn.Length - 1);
                bytIn = null;
                if (ResultData != null && ResultData.Length != 0) Array.Clear(ResultData, 0, ResultData.Length - 1);
                ResultData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;
                RijnTest = null;
                RS1 = "";
                return "";
            }
        }

        /// <summary>
        /// Returns the decrypted bytes. On empty input or any failure, it returns the zero-length
        /// array set at the start rather than null.
        /// </summary>
        public static byte[] BinaryDecrypt(string WEStr, bool UseSystemKey)
        {
            AES RijnTest;
            Byte[] TestData = new Byte[0];
            Byte[] ResultData = new Byte[0];
            Byte[] Key = new Byte[0];

            try
            {
                if (WEStr == "")
                {
                    return ResultData;
                }
                RijnTest = new AES();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                return ResultData;
            }
            try
            {
                if (UseSystemKey)
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKey);
                }
                else
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(ECKUey);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                return ResultData;

            }
            try
            {
                TestData = System.Convert.FromBase64String(WEStr);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                return ResultData;

            }
            try
            {
                // If DecryptData throws, ResultData is still the zero-length array, and that is
                // what the catch returns.
                ResultData = RijnTest.DecryptData(ref TestData, ref Key, EnB, EnK);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                return ResultData;

            }
            // ResultData is not cleared here because it is the return value; only the ciphertext
            // and key copies are wiped.
            try
            {
                RijnTest = null;
                if (TestData != null && TestData.Length != 0) Array.Clear(TestData, 0, TestData.Length - 1);
                TestData = null;
                if (Key != null && Key.Length != 0) Array.Clear(Key, 0, Key.Length - 1);
                Key = null;
                return ResultData;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StringDecrypt error :" + ex.Message);
                return ResultData;
            }

        }
    }

    /// <summary>
    /// Static logger: log4net entries go through debugLog, and plain-file lines go through
    /// writeLog3 or writeLog_old.
    /// </summary>
    public class log
    {
        /// <summary>
        /// Default folder under the user's roaming application data. The logging methods switch it
        /// to the C: folder whenever that folder exists, and because the field is static the change
        /// lasts for the rest of the process.
        /// </summary>
        private static String logpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\Log";

        /// <summary>
        /// Checked only by writeLog_old; debugLog does not check either flag.
        /// </summary>
        public static Boolean useLog = true;

        /// <summary>
        /// Checked only by writeLog3, which is also the fallback when debugLog fails.
        /// </summary>
        public static Boolean useLog2 = true;

        /// <summary>
        /// Created on the first debugLogMemory call and only grows; nothing shown removes entries.
        /// </summary>
        private static ArrayList MemeoryDebugLog = null;

        /// <summary>
        /// Same as debugLog, but any exception is swallowed so logging can never break the caller.
        /// </summary>
        public static void writeLog2(String strLog, Boolean isError)
        {
            try
            {
                debugLog(strLog, isError);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps entries in process memory only; the isError flag is not stored.
        /// </summary>
        private static void debugLogMemory(String strLog, Boolean isError)
        {
            try
            {
                if (MemeoryDebugLog == null)
                {
                    MemeoryDebugLog = new ArrayList();
                }
                MemeoryDebugLog.Add(strLog);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Two loggers resolved by name from the log4net configuration: one receives every entry,
        /// and the other receives errors only.
        /// </summary>
        private static log4net.ILog log_net = null;
        private static log4net.ILog log_net_Err = null;

        /// <summary>
        /// Each call re-checks the log folder and makes sure it exists. Configuration runs while
        /// either logger is still null, so normally it runs only on the first call. Errors are sent
        /// to both loggers, while other entries are sent only to the main logger.
        /// </summary>
        public static void debugLog(String strLog, Boolean isError)
        {
            try
            {

                // A folder created by hand at this path redirects all later logging there, even
                // after the process has started.
                if (Directory.Exists("C:\\RemoteDriveLog"))
                {
                    if (logpath != "C:\\RemoteDriveLog")
                    {
                        logpath = "C:\\RemoteDriveLog";
                    }
                }

                try
                {
                    Directory.CreateDirectory(logpath);
                }
                catch
                {

                }
                // The global properties are set before Configure so the configuration file can use
                // LogPath and RID (the process id) when it builds file names.
                if (log_net_Err == null || log_net == null)
                {
                    log4net.GlobalContext.Properties["LogPath"] = logpath;
                    log4net.GlobalContext.Properties["RID"] = Process.GetCurrentProcess().Id.ToString();
                    log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(GetApExeFolder() + "RemoteDrive.config"));
                }
                if (log_net_Err == null)
                {
                    log_net_Err = log4net.LogManager.GetLogger("RemoteDriveErr");
                }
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
                // Any failure, including a missing or invalid config file, is recorded through the
                // plain text-file logger instead.
                writeLog3("debugLog err:" + ex.Message);
            }
        }

        private static String GetApExeFolder()
        {
            String mainPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            try
            {
                while (mainPath.IndexOf(":") > -1)
                {
                    Int32 nPos1 = mainPath.IndexOf(":");
                    Int32 nPos2 = mainPath.IndexOf(";", nPos1 + 1);
                    if (nPos1 > -1)
                    {
                        mainPath = mainPath.Substring(nPos1 + 1);
                    }
                    if (nPos2 < 0)
                    {
                        mainPath = mainPath.Substring(mainPath.IndexOf(":") - 1);
                        mainPath = mainPath.Substring(0, mainPath.LastIndexOf("/") + 1);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                writeLog3("GetApExeFolder err:" + ex.Message);
                // If parsing throws, the executable's own folder is used.
                mainPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            return mainPath;
        }

        /// <summary>
        /// Same text-file writing as writeLog3, but controlled by useLog instead of useLog2.
        /// </summary>
        public static void writeLog_old(String message)
        {
            if (!useLog)
            {
                return;
            }


            if (Directory.Exists("C:\\RemoteDriveLog"))
            {
                if (logpath != "C:\\RemoteDriveLog")
                {
                    logpath = "C:\\RemoteDriveLog";
                }
            }

            try
            {

                Directory.CreateDirectory(logpath);

                if (!Directory.Exists(logpath))
                {
                    Directory.CreateDirectory(logpath);
                }

                if (File.Exists(logpath + "\\log.txt"))
                {
                    FileInfo fi = new FileInfo(logpath + "\\log.txt");

                    // Once the file exceeds 10 * 1024 * 1024 = 10,485,760 bytes it is deleted, and
                    // the write below starts a new file rather than rotating the old one.
                    if (fi.Length > 10 * 1024 * 1024)
                    {
                        fi = null;
                        File.Delete(logpath + "\\log.txt");
                    }
                    else
                    {
                        fi = null;
                    }
                }

                StreamWriter sw = new StreamWriter(logpath + "\\log.txt", true);
                // Each line is the local date and time, then DateTime.Now.Ticks / 10000 (ticks are
                // 100 ns, so this is milliseconds), then the message with "requesttoken" replaced
                // by "acquiretoken".
                sw.WriteLine(DateTime.Now.ToString() + " " + (DateTime.Now.Ticks / 10000).ToString() + "," + message.Replace("requesttoken", "acquiretoken"));
                sw.Close();
            }
            catch
            {
            }

        }



        /// <summary>
        /// Appends one line to log.txt in the log folder. Every failure is swallowed, which matters
        /// because debugLog and GetApExeFolder report their own errors through this method.
        /// </summary>
        public static void writeLog3(String message)
        {
            if (!useLog2)
            {
                return;
            }

            if (Directory.Exists("C:\\RemoteDriveLog"))
            {
                if (logpath != "C:\\RemoteDriveLog")
                {
                    logpath = "C:\\RemoteDriveLog";
                }
            }

            try
            {
                Directory.CreateDirectory(logpath);

                if (File.Exists(logpath + "\\log.txt"))
                {
                    FileInfo fi = new FileInfo(logpath + "\\log.txt");

                    // Same 10,485,760-byte limit as writeLog_old: an oversized file is deleted and
                    // logging restarts in a new file.
                    if (fi.Length > 10 * 1024 * 1024)
                    {
                        fi = null;
                        File.Delete(logpath + "\\log.txt");
                    }
                    else
                    {
                        fi = null;
                    }
                }

                StreamWriter sw = new StreamWriter(logpath + "\\log.txt", true);
                // The file is opened in append mode and closed for each line, so every call
                // reopens it; if the write throws, Close is skipped and the error is swallowed.
                sw.WriteLine(DateTime.Now.ToString() + " " + (DateTime.Now.Ticks / 10000).ToString() + "," + message.Replace("requesttoken", "acquiretoken"));
                sw.Close();
            }
            catch
            {
            }

        }
    }


}
