/*
 * Sets up and mounts a virtual drive. Form1_Load configures a CBFS Connect component, attaches its
 * file-system event handlers, creates three System.Timers timers, copies command-line values into
 * the working fields and, in command mode, calls init(). driveTimer_Tick runs once each time
 * driveTimer fires: it obtains a token, prepares the mount point, creates storage, mounts the
 * media, adds a mounting point and then starts a registry watcher. That watcher's StatsChanged
 * handler, like ReLoadRegTokenInfo, reads an encrypted token (TK) and three URLs (IR, WR, SG) from
 * one per-product key under HKCU, and decrypts the token with a key seeded by PCID. The remaining
 * helpers resolve the user and token behind a file event, decode encrypted settings, clear old
 * temp files and log the driver state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Windows.Forms;

using callback.CBFSConnect;
using Alleren.Utility;

using Timer = System.Timers.Timer;

using Obsaza.Utility;

namespace RalvoRio
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs the startup steps in order. The component's settings and event handlers are all in
        /// place before driveTimer_Tick creates storage and mounts media. The timers are created
        /// here, but only clearTempFileTimer is started. Most failures below are caught and
        /// ignored, so loading goes on past them.
        /// </summary>
        private void Form1_Load()
        {
            log.writeLog2($"Form Load, version = {versionString}", false);
            // The component is configured with the sector size and file-system name before
            // Initialize(mGuid). UpdateDriverStatus later queries the driver with the same mGuid.
            mCbFs = new Cbfs();
            mCbFs.RuntimeLicense = "YOUR_CBFS_CONNECT_RUNTIME_LICENSE";
            mCbFs.Config($"SectorSize={SECTOR_SIZE}");
            mCbFs.FileSystemName = "NTFS";
            mCbFs.Initialize(mGuid);
            mCbFs.StorageCharacteristics = STGC_NONE;
            mCbFs.UseShortFileNames = false;
            mCbFs.StorageType = STGT_DISK;
            // These caching, serialization and empty-directory settings shape how the driver calls
            // the handlers attached below.
            mCbFs.FileCache = CbfsFileCaches.fcUseLimitedCachingWithReadAhead;
            mCbFs.FireAllOpenCloseEvents = false;
            mCbFs.SerializeAccess = true;
            mCbFs.UseDirectoryEmptyCheck = true;
            mCbFs.NonExistentFilesCacheEnabled = false;
            mCbFs.NonExistentFilesCacheSize = 1;
            mCbFs.MetadataCacheEnabled = true;
            // Each On* event is routed to a CbFs* handler on this form. The file-size event goes
            // to the handler named CbFsSetEndOfFile.
            mCbFs.OnMount += CbFsMount;
            mCbFs.OnUnmount += CbFsUnmount;
            mCbFs.OnGetVolumeSize += CbFsGetVolumeSize;
            mCbFs.OnGetVolumeLabel += CbFsGetVolumeLabel;
            mCbFs.OnGetVolumeObjectId += CbFsGetVolumeObjectId;
            mCbFs.OnGetVolumeId += CbFsGetVolumeId;
            mCbFs.OnEnumerateDirectory += CbFsEnumerateDirectory;
            mCbFs.OnCloseDirectoryEnumeration += CbFsCloseDirectoryEnumeration;
            mCbFs.OnGetFileInfo += CbFsGetFileInfo;
            mCbFs.OnReadFile += CbFsReadFile;
            mCbFs.OnWriteFile += CbFsWriteFile;
            mCbFs.OnCreateFile += CbFsCreateFile;
            mCbFs.OnOpenFile += CbFsOpenFile;
            mCbFs.OnCloseFile += CbFsCloseFile;
            mCbFs.OnDeleteFile += CbFsDeleteFile;
            mCbFs.OnCanFileBeDeleted += CbFsCanFileBeDeleted;
            mCbFs.OnRenameOrMoveFile += CbFsRenameOrMoveFile;
            mCbFs.OnSetAllocationSize += CbFsSetAllocationSize;
            mCbFs.OnSetFileAttributes += CbFsSetFileAttributes;
            mCbFs.OnSetFileSize += CbFsSetEndOfFile;
            mCbFs.OnIsDirectoryEmpty += CbFsIsDirectoryEmpty;
            log.writeLog2("Welcome to use Remote Drive, ver=" + versionString + "  powered by BRIVERIA Cloud");
            // One-shot timer with a 100 ms delay. AutoReset is false, so it fires once per Start,
            // and driveTimer_Tick also disables it on entry so a mount attempt is never repeated
            // by the timer itself.
            driveTimer = new Timer();
            driveTimer.AutoReset = false;
            driveTimer.Interval = 100.0;
            driveTimer.Elapsed += driveTimer_Tick;
            // One-shot timer with a 1 s delay. CheckTimer_Tick restarts it after each check, so
            // the settings file is polled about once a second until that file disappears.
            CheckTimer = new Timer();
            CheckTimer.AutoReset = false;
            CheckTimer.Interval = 1000.0;
            CheckTimer.Elapsed += CheckTimer_Tick;
            stringMACAddress = GetMACAddress();
            log.writeLog2("MAC=" + stringMACAddress);
            // The command-line values become the working values here. ReLoadRegTokenInfo,
            // driveTimer_Tick and StatsChanged may replace them later.
            serviceGatewayURL = commandServiceGatewayURL;
            infoRelayURL = commandInfoRelayURL;
            webRelayURL = commandWebRelayURL;
            RuningUserID = commandUserID;
            userPassword = commandUserPassword;
            // In ticket mode the token comes from the registry, not from a login. The status is
            // set to "0" first. Application.Exit returns to this method, so the remaining setup
            // below still runs even when no token was found.
            if (commandTicketMode)
            {
                tokenReturn.status = "0";
                ReLoadRegTokenInfo();
                if (string.IsNullOrEmpty(tokenReturn.token))
                {
                    log.writeLog2("commandTicketMode, REG token nnll! End drive service " + commandUserID + " ," + commandFolderID, true);
                    System.Windows.Forms.Application.Exit();
                }
            }
            AddDiskMountControlFile_FileEventWatcher();
            try
            {
                // Initializes the info relay client with whatever token is known at this point.
                // driveTimer_Tick calls init again after it parses the setting file. Any exception
                // is swallowed.
                inInfoRelayC.init(infoRelayURL, sequenceID, stringProgKey, RuningUserID, tokenReturn.token, SystemManufacturer, SystemModel, isPrivate);
            }
            catch
            {
            }
            try
            {
                // A temp folder is emptied by deleting it recursively and recreating it, but only
                // if it already exists. A missing folder is not created here. Errors, for example
                // a locked file, are ignored.
                if (Directory.Exists(randomWriteTempFolder))
                {
                    Directory.Delete(randomWriteTempFolder, true);
                    Directory.CreateDirectory(randomWriteTempFolder);
                }
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(randomReadTempFolder))
                {
                    Directory.Delete(randomReadTempFolder, true);
                    Directory.CreateDirectory(randomReadTempFolder);
                }
            }
            catch
            {
            }
            try
            {
                // One-shot 60 s timer. clearTempFileTimer_Tick restarts it at the end of every
                // run, so stale read-temp files are purged about once a minute.
                clearTempFileTimer = new Timer();
                clearTempFileTimer.Interval = 60000.0;
                clearTempFileTimer.AutoReset = false;
                clearTempFileTimer.Elapsed += clearTempFileTimer_Tick;
                clearTempFileTimer.Enabled = true;
                clearTempFileTimer.Start();
            }
            catch
            {
            }
            if (commandMode)
            {
                init();
            }
        }

        /// <summary>
        /// Returns a 16-character hexadecimal identifier derived from the machine GUID and the
        /// current Windows user name. It is computed on first use and cached in _PCID. The setter
        /// discards any value. ReLoadRegTokenInfo and StatsChanged use it to seed the token
        /// decryption.
        /// </summary>
        private string PCID
        {
            get
            {
                if (string.IsNullOrEmpty(_PCID))
                {
                    // Both the 64-bit and 32-bit registry views are opened, so MachineGuid is
                    // found whichever view holds it.
                    Microsoft.Win32.RegistryKey rk_64 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    Microsoft.Win32.RegistryKey rk_32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

                    Microsoft.Win32.RegistryKey rk1 = rk_64.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                    Microsoft.Win32.RegistryKey rk2 = rk_32.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                    object sp64 = rk1?.GetValue("MachineGuid", "") ?? ""; // "" when absent (Mono)

                    object sp32 = rk2?.GetValue("MachineGuid", "") ?? "";
                    rk1?.Close();
                    rk2?.Close();
                    rk_64.Close();
                    rk_32.Close();
                    rk1?.Dispose();
                    rk2?.Dispose();
                    rk_64.Dispose();
                    rk_32.Dispose();
                    rk1 = null;
                    rk2 = null;
                    rk_32 = null;

                    string stringCPUID = "";

                    // The longer of the two strings wins, and a tie takes the 32-bit value. If
                    // neither view has MachineGuid, the identifier depends on the user name alone.
                    if (sp64.ToString().Length > sp32.ToString().Length)
                    {
                        stringCPUID = sp64.ToString();
                    }
                    else
                    {
                        stringCPUID = sp32.ToString();
                    }
                    Microsoft.Win32.RegistryKey key1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\", false);

                    // Example: GUID text plus user name "bob" is encoded as UTF-8 and hashed with
                    // SHA-1 to 20 bytes. BitConverter turns these into 40 hex digits joined by 19
                    // dashes. Removing the dashes leaves 40 digits, and the first 16 are kept.
                    _PCID = stringCPUID + System.Environment.UserName;
                    System.Security.Cryptography.SHA1 sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                    _PCID = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_PCID)));
                    sha = null;
                    _PCID = _PCID.Replace("-", "");
                    // A SHA-1 digest always gives 40 hex digits here, so this cut always applies.
                    if (_PCID.Length > 16)
                    {
                        _PCID = _PCID.Substring(0, 16);
                    }
                }
                return _PCID;
            }
            set { }
        }

        /// <summary>
        /// Recreates an empty flag file named after the lowercased user ID, in the RemoteDrive\T
        /// folder under the roaming AppData folder. Any existing file is deleted first. File.Create
        /// does not create the T folder, so a missing folder fails silently, as does any other I/O
        /// error. It is called when a server reply carries status 2.
        /// </summary>
        private void TokenFileOP()
        {
            try
            {
                string inString = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\T"
                        + @"\" + commandUserID.ToLower(CultureInfo.InvariantCulture) + ".flg";
                if (File.Exists(inString))
                {
                    File.Delete(inString);
                }
                System.IO.File.Create(inString).Close();
            }
            catch {
            }
        }
        /// <summary>
        /// Reads and writes the encrypted token stored as value TK under the per-product key named
        /// by commandRegPDNAME. CreateSubKey creates that key if it is missing, so the getter gets
        /// "" rather than a null key when nothing is stored.
        /// </summary>
        private string RegKeyToken
        {
            get
            {
                Microsoft.Win32.RegistryKey keyDRVER = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\" + commandRegPDNAME + @"\");
                string regData = (string)keyDRVER.GetValue("TK", "");
                keyDRVER.Close(); // an open key keeps Mono's copy of the values: the manager's new token would not be seen
                return regData;
            }
            set
            {
                Microsoft.Win32.RegistryKey key1 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\" + commandRegPDNAME + @"\");
                key1.SetValue("TK", value);
            }
        }
        /// <summary>
        /// Returns the IR value (info relay URL) from the per-product key, or "" when it is absent.
        /// The setter ignores its value.
        /// </summary>
        public string RegIR
        {
            get
            {
                Microsoft.Win32.RegistryKey keyDRVER = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\" + commandRegPDNAME + @"\");
                string regData = (string)keyDRVER.GetValue("IR", "");
                return regData;
            }
            set
            {
            }
        }
        /// <summary>
        /// Returns the WR value (web relay URL) from the per-product key, or "" when it is absent.
        /// The setter ignores its value.
        /// </summary>
        public string RegWR
        {
            get
            {
                Microsoft.Win32.RegistryKey keyDRVER = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\" + commandRegPDNAME + @"\");
                string regData = (string)keyDRVER.GetValue("WR", "");
                return regData;
            }
            set
            {
            }
        }
        /// <summary>
        /// Returns the SG value (service gateway URL) from the per-product key, or "" when it is
        /// absent. The setter ignores its value.
        /// </summary>
        public string RegSG
        {
            get
            {
                Microsoft.Win32.RegistryKey keyDRVER = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\" + commandRegPDNAME + @"\");
                string regData = (string)keyDRVER.GetValue("SG", "");
                return regData;
            }
            set
            {
            }
        }

        /// <summary>
        /// Purges read-temp files older than 10 minutes. randomReadTempFile maps each file path
        /// (the key) to a DateTime (the value), and the code uses both that way. A null list is
        /// replaced by an empty one.
        /// </summary>
        private void clearTempFileTimer_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (this.randomReadTempFile == null)
                {
                    this.randomReadTempFile = new SortedList();
                }

                if (this.randomReadTempFile.Count > 0)
                {
                    if (this.stringDebug > 3)
                    {
                        log.writeLog2("clearTempFileTimer_Tick randomReadTempFile.Count:" +
                                      this.randomReadTempFile.Count);
                    }

                    var count = this.randomReadTempFile.Count;

                    // The loop walks from the last index down. RemoveAt then only shifts entries
                    // that were already visited. Example with count 3: indexes 2, 1 and 0 are
                    // checked in that order.
                    for (var index = 0; index < count; index++)
                    {
                        try
                        {
                            var dt = (DateTime)this.randomReadTempFile.GetByIndex(count - index - 1);

                            var TS = new TimeSpan(DateTime.Now.Ticks - dt.Ticks);
                            // If File.Delete throws, the RemoveAt below is skipped. The entry
                            // stays in the list and is tried again on the next run.
                            if (TS.TotalMinutes > 10)
                            {
                                File.Delete(this.randomReadTempFile.GetKey(count - index - 1).ToString());
                                this.randomReadTempFile.RemoveAt(count - index - 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.writeLog2("clearTempFileTimer_Tick Err1:" + ex.Message, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("clearTempFileTimer_Tick Err2:" + ex.Message, true);
            }

            // The timer is re-armed outside both try blocks, so the purge keeps running after
            // errors.
            this.clearTempFileTimer.Start();
        }

        /// <summary>
        /// Stops the drive when the settings file named by commandFilePath has been removed. An
        /// empty path is never checked.
        /// </summary>
        private void CheckTimer_Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(commandFilePath) && !File.Exists(commandFilePath))
                {
                    log.writeLog2("CheckTimer_Tick - check setting file not Exists,Remote drive terminate!", true);
                    // After unmounting and clearing RunIt, the method returns without restarting
                    // CheckTimer, so polling ends. An exception in the check is logged, and
                    // polling continues.
                    this.Unmount_RemoteDrive();
                    RunIt = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("CheckTimer_Tick ERR1:" + ex.Message, true);
            }
            this.CheckTimer.Start();
        }

        /// <summary>
        /// Looks for the literal "&lt;status&gt;2&lt;/status&gt;" after lowercasing the input, so
        /// "&lt;Status&gt;2&lt;/Status&gt;" also matches. On a match it writes the user's flag file
        /// and returns true. The XML is not parsed.
        /// </summary>
        private bool CheckStatus2_XML(string inXML)
        {
            var flag = false;
            inXML = inXML.ToLower();
            if (inXML.IndexOf("<status>2</status>", StringComparison.Ordinal) >= 0)
            {
                this.TokenFileOP();
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// Looks for the literal text "status: 2;" in the lowercased input. A match writes the flag
        /// file and returns true. The text is not parsed as JSON.
        /// </summary>
        private bool CheckStatus2_JSON(string inJSON)
        {
            var flag = false;
            inJSON = inJSON.ToLower();
            if (inJSON.IndexOf("status: 2;", StringComparison.Ordinal) >= 0)
            {
                this.TokenFileOP();
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// Reloads the token and URLs only when the encrypted token in the registry differs from
        /// the cached token_en. Otherwise it does nothing.
        /// </summary>
        private void ReLoadRegTokenInfo()
        {
            if (this.RegKeyToken != tokenReturn.token_en)
            {
                // The cipher is seeded with PCID before decrypting. The token therefore decrypts
                // only with the identifier of the same machine and user.
                SimpleEncrypt.SimpleEncrypt_init(this.PCID);
                tokenReturn.token = SimpleEncrypt.StringDecrypt(this.RegKeyToken);
                tokenReturn.token_en = this.RegKeyToken;
                // Unlike StatsChanged, these assignments copy the registry URLs even when they are
                // empty. They also push the URLs into the relay client and inSAPIData.
                infoRelayURL = this.RegIR;
                inInfoRelayC.infoRelayURL = infoRelayURL;
                inInfoRelayC.tokenString = tokenReturn.token;
                webRelayURL = this.RegWR;
                this.inSAPIData.webRelayURL = webRelayURL;
                this.inSAPIData.InfoRelayURL = infoRelayURL;
                serviceGatewayURL = this.RegSG;
                this.commandServiceGatewayURL = this.RegSG;
            }
        }

        /// <summary>
        /// Timer callback. It forwards to the parameterless overload.
        /// </summary>
        private void driveTimer_Tick(object sender, ElapsedEventArgs e)
        {
            this.driveTimer_Tick();
        }

        /// <summary>
        /// Obtains a token and mounts the drive. Everything runs under locker1, so this never
        /// overlaps other code that locks locker1. The token step has three branches: not in
        /// command mode; command mode with a setting-file string; and plain command mode.
        /// </summary>
        private void driveTimer_Tick()
        {
            log.writeLog2("driveTimer_Tick start!");
            try
            {
                // Keeps the timer from firing again while this mount attempt runs.
                driveTimer.Enabled = false;
                driveTimer.Stop();
                lock (locker1)
                {
                    if (!this.commandMode)
                    {
                        log.writeLog2("Command mode = false");
                        log.writeLog2("Clear userid and token ok!");
                        tokenReturn = this.requestToken();
                        // The token counts as failed when it is empty, or when infoRelayURL and
                        // commandRequestTokenReturn are both empty. Example: token "abc" with both
                        // URLs empty still fails.
                        if (string.IsNullOrEmpty(tokenReturn.token) ||
                            (string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(this.commandRequestTokenReturn)))
                        {
                            log.writeLog2("requestToken fail! End Application!", true);
                            RunIt = false;
                        }
                        else
                        {
                            log.writeLog2("Acquiretoken ok");
                        }

                        // Removes a named autorun value from the current user's Run key. Passing
                        // false means no exception is thrown when the value is absent.
                        var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
                        key.DeleteValue("BRIVERIA AlleRen Remote Drive", false);
                    }
                    else if (this.commandFileSettingValue.Trim().Length > 0)
                    {
                        // The setting string is parsed first. Command values then replace the
                        // working fields only when non-empty, so an empty value in the file keeps
                        // the earlier one.
                        this.GetCommandFromSettingFileString();
                        this.WriteProcessInfoFile();

                        RuningUserID = this.commandUserID;
                        userPassword = this.commandUserPassword;

                        if (!string.IsNullOrEmpty(this.commandInfoRelayURL)) infoRelayURL = this.commandInfoRelayURL;
                        if (!string.IsNullOrEmpty(this.commandWebRelayURL)) webRelayURL = this.commandWebRelayURL;
                        if (!string.IsNullOrEmpty(this.commandServiceGatewayURL))
                            serviceGatewayURL = this.commandServiceGatewayURL;
                        // A token from the setting file seeds tokenReturn with status "0" before
                        // init and requestToken, which may replace it.
                        if (!string.IsNullOrEmpty(this.commandToken))
                        {
                            tokenReturn.token = this.commandToken;
                            tokenReturn.status = "0";
                        }

                        try
                        {
                            inInfoRelayC.init(infoRelayURL, sequenceID, stringProgKey, RuningUserID,
                                tokenReturn.token, SystemManufacturer, SystemModel, isPrivate);
                        }
                        catch
                        {
                        }

                        tokenReturn = this.requestToken();

                        if (string.IsNullOrEmpty(tokenReturn.token) ||
                            (string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(this.commandRequestTokenReturn)))
                        {
                            log.writeLog2("ID/PWD error or Internet error, please restart this program!", true);
                            RunIt = false;
                        }
                        else
                        {
                            log.writeLog2("Acquiretoken ok");
                        }
                    }
                    else
                    {
                        log.writeLog2("Command mode = true");
                        tokenReturn = this.requestToken();
                        if (string.IsNullOrEmpty(tokenReturn.token) ||
                            (string.IsNullOrEmpty(infoRelayURL) && string.IsNullOrEmpty(this.commandRequestTokenReturn)))
                        {
                            log.writeLog2("ID/PWD error or Internet error, please restart this program!", true);
                            // In private mode (isPrivate) a failed token request is only logged,
                            // and mounting continues.
                            if (!isPrivate)
                            {
                                RunIt = false;
                            }
                        }
                        else
                        {
                            log.writeLog2("Acquiretoken ok");
                        }
                    }

                    if (!RunIt) return; // no token: the program ends without mounting
                    // Stores in IsServerHadRestBrowse whether the relay exposes the browse
                    // endpoint.
                    this.CheckServerHadRestBrowse();
                    try
                    {
                        log.writeLog2("driveTimer_Tick 1");
                        var exFile = false;
                        // Any mount type other than DISK mounts into a folder. If that folder has
                        // files or subfolders, they are deleted when commandMountPointClear is set
                        // and only logged otherwise. Each failed deletion is logged and skipped. A
                        // missing folder makes GetFiles throw, which the outer catch logs.
                        if (this.commandMountType.ToUpper() != "DISK")
                        {
                            log.writeLog2("driveTimer_Tick 2");
                            if ((Directory.GetFiles(this.commandMountPointPath).Length +
                                 Directory.GetDirectories(this.commandMountPointPath).Length) > 0)
                            {
                                exFile = true;
                            }

                            if (exFile)
                            {
                                if (this.commandMountPointClear)
                                {
                                    log.writeLog2("driveTimer_Tick MountPointClear!!");
                                    foreach (var value in Directory.GetFiles(this.commandMountPointPath))
                                    {
                                        try
                                        {
                                            File.Delete(value);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.writeLog2("MountPointClear " + value + " err:" + ex.Message, true);
                                        }
                                    }

                                    foreach (var value2 in Directory.GetDirectories(this.commandMountPointPath))
                                    {
                                        try
                                        {
                                            Directory.Delete(value2, true);
                                        }
                                        catch (Exception ex2)
                                        {
                                            log.writeLog2("MountPointClear " + value2 + " err:" + ex2.Message, true);
                                        }
                                    }
                                }
                                else
                                {
                                    log.writeLog2("MountPoint Had child!!");
                                }
                            }
                        }
                    }
                    catch (Exception ex3)
                    {
                        log.writeLog2("commandMountPointClear err:" + ex3.Message, true);
                    }

                    try
                    {
                        log.writeLog2("driveTimer_Tick 3");
                        try
                        {
                            log.writeLog2("driveTimer_Tick CreateStorage");
                            // CreateStorage and MountMedia failures are only logged. The mounting
                            // point below is still attempted.
                            mCbFs.CreateStorage();
                        }
                        catch (Exception ex4)
                        {
                            log.writeLog2("driveTimer_Tick CreateStorage Err:" + ex4.Message, true);
                        }

                        try
                        {
                            mCbFs.MountMedia(120000);
                        }
                        catch (Exception ex5)
                        {
                            log.writeLog2("driveTimer_Tick MountMedia Err:" + ex5.Message, true);
                        }

                        // With a setting-file string, folder mode mounts at commandMountPointPath
                        // with flag value 131072. Disk mode mounts at drivePrefixString with
                        // 65536. A failed AddMountingPoint clears RunIt.
                        if (this.commandFileSettingValue.Length > 0)
                        {
                            if (this.commandMountType.ToUpper() != "DISK")
                            {
                                if (Directory.Exists(this.commandMountPointPath))
                                {
                                    try
                                    {
                                        mCbFs.AddMountingPoint(this.commandMountPointPath, 131072, 0L);
                                        log.writeLog2("driveTimer_Tick AddMountingPoint 1");
                                    }
                                    catch (Exception ex7)
                                    {
                                        log.writeLog2("Mount mode - folder,AddMountingPoint 1 error:" + ex7.Message, true);
                                        RunIt = false;
                                    }
                                }
                                else
                                {
                                    log.writeLog2("Mount mode - folder,but MountPointPath not exist! Remote drive end!",
                                        true);
                                    RunIt = false;
                                }
                            }
                            else
                            {
                                if (this.drivePrefixString.Length == 0)
                                {
                                    log.writeLog2("Mount mode - disk,but drivePrefixString is null! Remote drive end!",
                                        true);
                                    RunIt = false;
                                }

                                try
                                {
                                    mCbFs.AddMountingPoint(this.drivePrefixString, 65536, 0L);
                                    log.writeLog2("driveTimer_Tick AddMountingPoint 2");
                                }
                                catch (Exception ex8)
                                {
                                    log.writeLog2("Mount mode - disk,AddMountingPoint 1 error:" + ex8.Message, true);
                                    RunIt = false;
                                }
                            }
                        }
                        else
                        {
                            // Without a setting-file string, the mount target is always
                            // drivePrefixString. An existing directory is mounted with 65536.
                            // Otherwise globalSession picks 65536 or 268435456.
                            log.writeLog2("driveTimer_Tick 4");
                            if (Directory.Exists(this.drivePrefixString))
                            {
                                try
                                {
                                    mCbFs.AddMountingPoint(this.drivePrefixString, 65536, 0L);
                                    log.writeLog2("driveTimer_Tick AddMountingPoint 3");
                                }
                                catch (Exception ex9)
                                {
                                    log.writeLog2("Mount mode - folder,AddMountingPoint 2 error:" + ex9.Message, true);
                                    RunIt = false;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // This is an exact, case-sensitive comparison, so "true" takes
                                    // the 268435456 branch.
                                    if (this.globalSession == "True")
                                    {
                                        mCbFs.AddMountingPoint(this.drivePrefixString, 65536, 0L);
                                    }
                                    else
                                    {
                                        mCbFs.AddMountingPoint(this.drivePrefixString, 268435456, 0L);
                                    }

                                    log.writeLog2("driveTimer_Tick AddMountingPoint 4");
                                }
                                catch (Exception ex10)
                                {
                                    log.writeLog2("Mount mode - disk,AddMountingPoint 2 error:" + ex10.Message, true);
                                    RunIt = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex11)
                    {
                        log.writeLog2("Drive 1 error:" + ex11.Message + "\n" + ex11.StackTrace, true);
                        RunIt = false;
                    }

                    // Reached after all mounting attempts, whether or not they cleared RunIt. The
                    // OK file is written and the registry watcher is started.
                    log.writeLog2("driveTimer_Tick ok");
                    WriteMountOKFile();

                    this.SettingFromRegWatcher();
                }
            }
            catch (Exception ex12)
            {
                log.writeLog2("4:" + ex12.Message + "\n" + ex12.StackTrace, true);
            }

            log.writeLog2("driveTimer_Tick end!");
            // Skipped when RunIt is false at the token check, because that return leaves the
            // method before this point.
            this.UpdateDriverStatus();
        }

        private bool CheckServerHadRestBrowse()
        {
            var flag = false;
            if (!string.IsNullOrEmpty(infoRelayURL))
            {
                try
                {
                    var webClient = new WebClient();
                    var text = infoRelayURL;
                    var address = text + "/rest/browsefolder";
                    webClient.DownloadString(address);
                }
                catch (WebException ex)
                {
                    var httpWebResponse = (HttpWebResponse)ex.Response;
                    if ((httpWebResponse != null) && (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized))
                    {
                        flag = true;
                    }
                }
            }

            this.IsServerHadRestBrowse = flag;
            return flag;
        }

        /// <summary>
        /// Logs the driver state for mGuid. If the component has not been created yet, it creates
        /// one just for this query.
        /// </summary>
        private void UpdateDriverStatus()
        {
            var num = 0;
            var num2 = 0;
            if (mCbFs == null)
            {
                mCbFs = new Cbfs();
                mCbFs.RuntimeLicense =
                    "YOUR_CBFS_CONNECT_RUNTIME_LICENSE";
            }

            var driverStatus = mCbFs.GetDriverStatus(this.mGuid, 2);
            // 0 means the driver is not installed. Values 1 to 7 follow the Windows service state
            // codes, from stopped (1) to paused (7). Any other value is logged as undefined.
            if (driverStatus == 0)
            {
                log.writeLog2("Driver not installed");
                return;
            }

            string str;
            switch (driverStatus)
            {
                case 1:
                    str = "is stopped";
                    break;
                case 2:
                    str = "is starting";
                    break;
                case 3:
                    str = "is stopping";
                    break;
                case 4:
                    str = "is running";
                    break;
                case 5:
                    str = "continue is pending";
                    break;
                case 6:
                    str = "pause is pending";
                    break;
                case 7:
                    str = "is paused";
                    break;
                default:
                    str = "in undefined state";
                    break;
            }

            // Each version number packs two parts into the high and low 16 bits, so 131073 would
            // print as 2.1.
            log.writeLog2($"Driver (ver {num >> 16}.{num & 65535}.{num2 >> 16}.{num2 & 65535}) installed, service {str}");
        }

        /// <summary>
        /// Watches the per-product key for changes and calls StatsChanged on each one. It does
        /// nothing when commandRegPDNAME is empty. The key is created first so it exists when the
        /// monitor opens it. The handler is attached before Start so no change is missed.
        /// </summary>
        private void SettingFromRegWatcher()
        {
            if (!string.IsNullOrEmpty(this.commandRegPDNAME))
            {
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\" + this.commandRegPDNAME +
                                                                  "\\");

                this.monitor_StatsChange =
                    new RegistryMonitor(Microsoft.Win32.RegistryHive.CurrentUser,
                        "Software\\OBSAZA\\OmniStore\\" + this.commandRegPDNAME + "\\");
                this.monitor_StatsChange.RegChanged += this.StatsChanged;
                this.monitor_StatsChange.Start();
            }
        }

        /// <summary>
        /// Refreshes the token and relay URLs from the per-product key each time it changes. Unlike
        /// ReLoadRegTokenInfo, it decrypts the token without comparing it to token_en.
        /// </summary>
        private void StatsChanged(object sender, EventArgs e)
        {
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\" +
                                                                            this.commandRegPDNAME + "\\");
                SimpleEncrypt.SimpleEncrypt_init(this.PCID);
                tokenReturn.token = SimpleEncrypt.StringDecrypt(this.RegKeyToken);
                tokenReturn.token_en = this.RegKeyToken;
                // Defaults are the current command values, so a missing value keeps them. An empty
                // value is skipped below. Each accepted URL updates both the working field and the
                // command field.
                var text = (string)key.GetValue("IR", this.commandInfoRelayURL);
                var text2 = (string)key.GetValue("WR", this.commandWebRelayURL);
                var text3 = (string)key.GetValue("SG", this.commandServiceGatewayURL);
                if (!string.IsNullOrEmpty(text))
                {
                    infoRelayURL = text;
                    this.commandInfoRelayURL = infoRelayURL;
                    inInfoRelayC.infoRelayURL = infoRelayURL;
                }

                if (!string.IsNullOrEmpty(text2))
                {
                    webRelayURL = text2;
                    this.commandWebRelayURL = webRelayURL;
                }

                if (!string.IsNullOrEmpty(text3))
                {
                    serviceGatewayURL = text3;
                    this.commandServiceGatewayURL = serviceGatewayURL;
                }
            }
            catch (Exception ex)
            {
                log.writeLog2("Reg StatsChanged error:" + ex.Message, true);
            }

            // The resulting URLs are logged even when reading the registry failed.
            log.writeLog2("Reg StatsChanged infoRelayURL:" + infoRelayURL);
            log.writeLog2("Reg StatsChanged webRelayURL:" + webRelayURL);
            log.writeLog2("Reg StatsChanged serviceGatewayURL:" + serviceGatewayURL);
        }

        /// <summary>
        /// Decodes a Base64 setting and decrypts it with Triple DES in ECB mode. The first attempt
        /// uses a 24-byte key taken from a UTF-8 string. If that fails or yields nothing, a second
        /// attempt uses an ASCII key. NUL characters are stripped from the plaintext. If both
        /// attempts fail, the result is "".
        /// </summary>
        private string DecodeEnSetting(string inString)
        {
            var result = "";
            try
            {
                _ = Encoding.UTF8;
                // Triple DES takes a 24-byte key, so only the first 24 characters are kept.
                var key = Encoding.UTF8.GetBytes("PLACEHOLDER_SETTING_KEY_32_CHARS".Substring(0, 24));
                var iv = new byte[]
                {
                    1,
                    2,
                    3,
                    4,
                    5,
                    6,
                    7,
                    8
                };
                var text = Convert.FromBase64String(inString);
                result = Encoding.UTF8.GetString(Form1.Des3.Des3DecodeECB(key, iv, text)).Replace("\0",
                    string.Empty);
            }
            catch
            {
                result = "";
            }

            // An empty result, from an exception or from plaintext that was all NULs, triggers the
            // second key.
            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    _ = Encoding.UTF8;
                    var key2 = Encoding.ASCII.GetBytes("PLACEHOLDER_SETTING_KEY_");
                    var iv2 = new byte[]
                    {
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        8
                    };
                    var text2 = Convert.FromBase64String(inString);
                    result = Encoding.UTF8.GetString(Form1.Des3.Des3DecodeECB(key2, iv2, text2)).Replace("\0",
                        string.Empty);
                }
                catch
                {
                    result = "";
                }
            }

            return result;
        }

        public bool IsUserAdministrator()
        {
            return true;
        }

        /// <summary>
        /// Returns true when the process path ends in "\explorer.exe", ignoring case.
        /// "C:\Windows\Explorer.EXE" matches. A bare "explorer.exe" does not, because the backslash
        /// is required.
        /// </summary>
        private bool isExplorerTypeOP(string OP_ProcessName)
        {
            var flag = false;
            if (OP_ProcessName.ToLower(CultureInfo.InvariantCulture).EndsWith("\\explorer.exe"))
            {
                flag = true;
            }

            return flag;
        }


        /// <summary>
        /// Builds inSAPIData once from the current URL fields, the program identity and the command
        /// options. Later calls leave it untouched while its sequenceID is set.
        /// </summary>
        private void Init_SAPIData()
        {
            // The field starts as an empty SAPI_Data (Form1.cs), so "not yet set up" is also an empty sequence id.
            if (this.inSAPIData == null || string.IsNullOrEmpty(this.inSAPIData.sequenceID))
            {
                this.inSAPIData = new SAPI_Data();
                var server_Url = new SAPI_Data.Server_Url
                {
                    ServicePortal = servicePortalURL,
                    ServiceGateway = serviceGatewayURL,
                    InfoRelay = infoRelayURL,
                    WebRelay = webRelayURL
                };
                this.inSAPIData.init_SAPIDATA("RemoteDrive", versionString, sequenceID,
                    stringProgKey, RuningUserID, server_Url, this.commandIsGroupaware, this.commandUserEarnToken,
                    this.commandLocalCacheMaxSize, this.commandReadMaxRetry, SystemManufacturer, SystemModel);
            }
        }

        /// <summary>
        /// Chooses the user ID and token for a file operation. The default is the running user with
        /// the current token and isG false. The user is switched only when user tokens are enabled
        /// (commandUserEarnToken) and a token for another user can be obtained.
        /// </summary>
        private Return_GetOPUidToken Event_GetOPToken(itemStorage tempItem)
        {
            var result = default(Return_GetOPUidToken);
            result.UID = RuningUserID;
            result.TOKEN = tokenReturn.token;
            result.isG = false;
            _ = RuningUserID;
            try
            {
                // The item's last-operation user name is cleared, and its value is not used.
                if (!string.IsNullOrEmpty(tempItem.LastOpUserName))
                {
                    _ = tempItem.LastOpUserName;
                    tempItem.LastOpUserName = "";
                }
            }
            catch
            {
            }

            if (this.commandUserEarnToken)
            {
                var text = "";
                var text2 = "";
                try
                {
                    text = OriginatorUserName();
                }
                catch
                {
                }

                try
                {
                    // A domain prefix is dropped: "DOMAIN\bob" becomes "bob". IndexOf must be
                    // above 0, so a name that starts with a backslash keeps its backslash.
                    if (text.IndexOf("\\") > 0)
                    {
                        text = text.Substring(text.IndexOf("\\") + 1);
                    }
                }
                catch
                {
                }

                // A token is requested only for a user other than commandUserID, compared
                // case-insensitively. An empty returned token keeps the default UID and TOKEN.
                if (!string.IsNullOrEmpty(text) &&
                    (text.ToLower(CultureInfo.InvariantCulture) != this.commandUserID.ToLower(CultureInfo.InvariantCulture)))
                {
                    text2 = this.GetEventUserToken("CreateFile", text);
                }

                if (!string.IsNullOrEmpty(text2))
                {
                    result.UID = text;
                    result.TOKEN = text2;
                }
            }

            // isG is set when the folder is group-aware. It is also set when the item's owner
            // differs from the chosen UID, case-insensitively: a running user "alice" on an item
            // owned by "bob" gives true.
            if (this.commandIsGroupaware)
            {
                result.isG = true;
            }

            try
            {
                if (!string.IsNullOrEmpty(tempItem.userId) &&
                    (result.UID.ToLower(CultureInfo.InvariantCulture) != tempItem.userId.ToLower(CultureInfo.InvariantCulture)))
                {
                    result.isG = true;
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Resolves which user owns an item. The team folder itself, and any item whose parent is
        /// the team folder, belong to teamFolderAdmin. Any other item belongs to PUid, or to the
        /// running user when PUid is empty.
        /// </summary>
        public string GetFitemUserID(string PID, string PUid, string FID)
        {
            if (this.stringDebug >= 3)
            {
                log.writeLog2("GetFitemUserID   PID:" + PID + "   PUid:" + PUid + "   FID:" + FID + "   teamFolderID:" +
                              this.teamFolderID + "   teamFolderAdmin:" + this.teamFolderAdmin);
            }

            // The non-empty check keeps an empty FID from matching an empty teamFolderID. The PID
            // check below can only run with a non-empty PID, so it needs no such check.
            if ((FID == this.teamFolderID) &&
                !string.IsNullOrEmpty(this.teamFolderID))
            {
                return this.teamFolderAdmin;
            }

            if (string.IsNullOrEmpty(PID))
            {
                if (string.IsNullOrEmpty(PUid))
                {
                    return RuningUserID;
                }

                return PUid;
            }

            if (PID == this.teamFolderID)
            {
                return this.teamFolderAdmin;
            }

            if (string.IsNullOrEmpty(PUid))
            {
                return RuningUserID;
            }

            return PUid;
        }

        /// <summary>
        /// Returns the ProductName from the Windows NT CurrentVersion key and caches it. Any
        /// failure is swallowed and leaves the field empty, so the next call reads the registry
        /// again.
        /// </summary>
        public string GetWindowsVersionName()
        {
            if (string.IsNullOrEmpty(this.nowSystemWinVersionName))
            {
                try
                {
                    this.nowSystemWinVersionName =
                        (string)Microsoft.Win32.Registry
                            .LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false)
                            .GetValue("ProductName", Environment.OSVersion.Version.Major);
                }
                catch
                {
                }
            }

            return this.nowSystemWinVersionName;
        }
    }
}
