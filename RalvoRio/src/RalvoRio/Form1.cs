/*
 * Runs a command-line driven process whose virtual drive lives in the static mCbFs object, and
 * takes that drive down again. Main fills the command* fields from one, three, five, six or nine
 * arguments. For any other count, or a missing settings file, it exits at once. Otherwise it calls
 * Form1_Load and then polls the static RunIt flag every 100 ms. fsw_Created clears RunIt when a
 * control file named after RuningUserID appears, which lets Main fall through to Form1_Closing.
 * The ApplicationExit handler, fsw_Created and Form1_Closing all tear the drive down, and each
 * teardown step sits in its own try, so a drive that is already gone only produces swallowed or
 * logged exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Web;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Principal;
using callback.CBFSConnect;
using System.Management;
using System.Resources;

using Microsoft.Win32;
using log = Obsaza.Utility.log;
using Alleren.Utility;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        //2016/6/20 add 由function所單獨出來的
        private Function_Class FC = new Function_Class();
        //2016/6/20

        bool Use_New_ServerAPI = true;
        SAPI_Data inSAPIData = new SAPI_Data();
        #region Struct and dllImport define

        /// <summary>
        /// Used by Unmount_RemoteDrive to tell the shell that the media behind drivePrefixString
        /// was removed, so open views of the drive refresh.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(HChangeNotifyEventID eventID, HChangeNotifyFlags flags, [MarshalAs(UnmanagedType.LPWStr)] String dwItem1, IntPtr item2);

        /// <summary>
        /// Returns a SafeFileHandle, so the native handle is released when the wrapper is disposed
        /// or finalized rather than through a manual CloseHandle call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The string pointer filled into ptrSid is allocated by the system and is released with
        /// LocalFree, imported below.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSid", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

        [DllImport("advapi32.dll", EntryPoint = "ConvertSidToStringSid", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(IntPtr sid, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Fills TokenHandle with a real handle that has to be closed with CloseHandle;
        /// GetCurrentProcess returns a pseudo-handle that needs no closing.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "OpenProcessToken")]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("kernel32", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// reqLength receives the number of bytes needed, so a first call with a zero length tells
        /// the caller how large a buffer TokenGroups (2) data requires.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "GetTokenInformation", CharSet = CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokeInfoLength, ref int reqLength);

        [DllImport("kernel32", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32", EntryPoint = "ConvertStringSidToSid", CharSet = CharSet.Auto)]
        private static extern bool ConvertStringSidToSid([In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid, ref IntPtr pSID);

        [DllImport("advapi32", EntryPoint = "LookupAccountSid", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountSid(string lpSystemName, IntPtr pSid, StringBuilder Account, int cbName, StringBuilder DomainName, int cbDomainName, int peUse);

        [DllImport("advapi32.dll", EntryPoint = "LookupAccountSid", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountSid([In, MarshalAs(UnmanagedType.LPTStr)] string systemName, IntPtr sid, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name, ref int cbName, StringBuilder referencedDomainName, ref int cbReferencedDomainName, out int use);
        #endregion

        private const int ERROR_INVALID_FUNCTION = 1;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_CURRENT_DIRECTORY = 16;
        private const int ERROR_And_ChangeToCopyDeleteMode = 17;
        private const int ERROR_WRITE_PROTECT = 19;
        private const int ERROR_WRITE_FAULT = 29;
        private const int ERROR_FILE_TOO_LARGE = 223;

        /// <summary>
        /// Declared uint because the high bit is set: 0xC0000904 is above int.MaxValue and would
        /// not fit an int constant without an unchecked cast.
        /// </summary>
        private const uint STATUS_FILE_TOO_LARGE = 0xC0000904;
        // CreateFile
        private const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        // for LOG
        private QuickLOG QAL = new QuickLOG();

        // for CreateFile Security
        private const uint FILE_READ_DATA = 0x0001;
        private const uint FILE_WRITE_DATA = 0x0002;
        private const uint FILE_APPEND_DATA = 0x0004;
        private const uint FILE_READ_EA = 0x0008;
        private const uint FILE_WRITE_EA = 0x0010;

        private const uint FILE_READ_ATTRIBUTES = 0x0080;
        private const uint FILE_WRITE_ATTRIBUTES = 0x0100;

        private const uint SYNCHRONIZE = 0x00100000;
        private const uint READ_CONTROL = 0x00020000;

        private const uint STANDARD_RIGHTS_READ = READ_CONTROL;
        private const uint STANDARD_RIGHTS_WRITE = READ_CONTROL;

        /// <summary>
        /// Built by OR-ing the specific rights: 0x20000 | 0x1 | 0x80 | 0x8 | 0x100000 gives
        /// 0x120089.
        /// </summary>
        private const uint GENERIC_READ = (STANDARD_RIGHTS_READ |
                                            FILE_READ_DATA |
                                            FILE_READ_ATTRIBUTES |
                                            FILE_READ_EA |
                                            SYNCHRONIZE);

        /// <summary>
        /// STANDARD_RIGHTS_WRITE equals READ_CONTROL, so both masks carry 0x20000; 0x20000 | 0x2 |
        /// 0x100 | 0x10 | 0x4 | 0x100000 gives 0x120116.
        /// </summary>
        private const uint GENERIC_WRITE = (STANDARD_RIGHTS_WRITE |
                                            FILE_WRITE_DATA |
                                            FILE_WRITE_ATTRIBUTES |
                                            FILE_WRITE_EA |
                                            FILE_APPEND_DATA |                        
                                            SYNCHRONIZE);

        // CBFS
        String mGuid = "{99B503BA-B9AE-4805-BA86-E725E0EDDD9E}";
        /// <summary>
        /// Static so that the static Form1_Closing can reach the same object that the instance
        /// method Unmount_RemoteDrive uses. If it was never assigned, every teardown call on it
        /// throws inside its try and is swallowed or logged.
        /// </summary>
        static Cbfs mCbFs;
        /// <summary>
        /// Replaced by args[3] for five or six arguments and by args[4] for nine.
        /// Unmount_RemoteDrive compares it with MountingPoint.Name using ordinal, case-sensitive
        /// ==, so "x:" would not match a mount point named "X:".
        /// </summary>
        String drivePrefixString = "X:";    // mount 為 DISK 模式時使用

        //commandLine 指令所需的相關變數:
        public bool commandMode = false;
        /// <summary>
        /// Set by Main from args.Length before the argument count is dispatched.
        /// </summary>
        public int command_Arg_Count = 0;
        /// <summary>
        /// Stays "RD" unless Main maps the sixth argument to "HC" or "HS", or the nine-argument
        /// form forces "HC".
        /// </summary>
        public string commandRemoteDriveType = "RD";
        public string commandFileSettingValue = "";
        public string commandProcessInfoFile = "";
        public string commandMountType = "DISK"; //2017/9/7 default = DISK
        /// <summary>
        /// Evaluated once per instance from the static dataProgramPath and always ends with a
        /// directory separator, so file names can be appended directly.
        /// </summary>
        public string commandLocalCacheFolder = dataProgramPath + "LocalCache" + Path.DirectorySeparatorChar;
        public string commandFolderID = "";
        public string commandFolderName = "";
        /// <summary>
        /// Only the three-argument form sets this, together with commandFolderID "S1" and DISK
        /// mount type.
        /// </summary>
        public bool commandSingleFolderMode = false;
        public string commandMountPointPath = "";
        public bool commandMountPointClear = false;
        public bool commandPassSSL = false;
        public bool commandGlobalSession = false;
        public bool commandPassSHA512 = false;
        public int command4901RetryMax = 5;
        public int command4901RetryInt = 3;
        public string command4901RetryNot = "";
        public int commandReadMaxRetry = 1;

        public bool commandCreateEmptyFile = true;
        public int commandLocalCacheMaxSize = 100;   //100MB

        //基於team version的需求新增
        public string commandTeamAdminUserID = "";
        public string commandTeamFolderID = "";
        public string commandRegPDNAME = "";

        public string commandUserID = "";
        public string commandUserPassword = "";
        public string commandRequestTokenReturn = "";
        public bool commandTicketMode = false;
        public bool commandIsGroupaware = false;
        public string commandToken = ""; //User's Token string
        /// <summary>
        /// Taken from args[2] in the three-argument form and from args[5] in the nine-argument
        /// form; other forms leave it empty.
        /// </summary>
        public string commandServiceGatewayURL = "";
        public bool commandUserEarnToken = false;
        public string commandInfoRelayURL = "";
        public string commandWebRelayURL = "";

        //Volumn Lable
        public string commandVolumnLable = "";

        public string defaultRootFolder = "";
        public int maxdownloadCount = 3;

        public string teamFolderID = "";
        public string teamFolderAdmin = "";

        //=================================================================
        public string commandSettingFromReg = "";
        public bool IsServerHadRestBrowse = false;
        //===============================================================================end

        public string commandProgKey = "";

        //for Random Write
        private string randomWriteTempFolder = dataProgramPath + "Buffer" + Path.DirectorySeparatorChar + "Write" + Path.DirectorySeparatorChar;
        private string randomReadTempFolder = dataProgramPath + "Buffer" + Path.DirectorySeparatorChar + "Write" + Path.DirectorySeparatorChar;

        private SortedList randomReadTempFile = new SortedList();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads unless a SynchronizingObject
        /// is set, so handlers must not assume they run on the form's thread.
        /// </summary>
        private System.Timers.Timer driveTimer;
        private System.Timers.Timer CheckTimer;
        private System.Timers.Timer clearTempFileTimer;

        //For Checksum Project 2012/10/26
        string globalSession = "";
        string stringMACAddress = "";
        //End For Checksum Project 2012/10/26
        //For Files_Channel_Project 2012/07/26
        public string locationPathPrefix = ""; //因為硬要分 File & Picture channel 而導致的 Path 區分. 因此增加這個 Prefix 來解決.
        //For Files_Channel_Project 2012/07/26

        ///For MainTop xml Private Use - Start
        string topXML = "";
        /// <summary>
        /// Stays "0" unless replaced by args[2] (five or six arguments) or args[3] (nine
        /// arguments).
        /// </summary>
        public string commandInitFolderStr = "0";
        public string rootID = "";
        ///For MainTop xml Private Use - End

        //For Stream Buffer 2013/12/06
        public long accumulatedBufferSize = 0;
        //End For Stream Buffer 2013/12/06

        public uint dokanTimeout = 60000;

        //new requirement 20160315
        public String MountPoint = "";


        // for Balloon Msg
        public string balloonMSG = "";

        //for Loging event
        public string volumnLable = "";

        //2017/7/4 add +++++
        internal OP_FItem FITEM_OP = new OP_FItem(ref itemList, ref itemListFO, ref PFolderChilditemList);
        public SortedList tempTopXml = new SortedList();
        public long lastGetAccountInfoTime = 0;
        public string lastGetAccountInfoXml = "";
        // 2012/08/14 新增取得 account info 的 expire 機制，預計為兩分鐘, 之後調為兩秒(除錯用)，因為會頻繁更動資料內容
        public long GetAccountInfoExpireSeconds = 2;
        //2017/7/4 add -----


        //for Login cancelButton
        private bool cancelLoginForm = false;

        //2014/4/7 for setAclData (share use)
        #region 2014/4/7 for getAccountInfo
        private long packageCapacity = 0; // new for House keeping
        private long GETINFO_diskCapacity = 0;
        private long GETINFO_usedQuota = 0;
        private long GETINFO_freeSpace = 0;
        //WDC 20160524 MaxFileSize
        private long GETINFO_maxfilesize = 0;

        /// <summary>
        /// 1 by default; only the three-argument form in Main sets it to 0.
        /// </summary>
        private int stringDebug = 1;
        private int folderBrowseCacheExpireSeconds = 10; //Change to 10 seconds 2012/8/21
        public int initFolder = 0;

        #endregion

        //2013.11.01 for Team Admin
        int STGC_NONE = 0x00000000;
        /// <summary>
        /// Each STGC value is a distinct bit, so they combine with OR; for example 0x10 | 0x2000
        /// gives 0x2010, removable media with an automatic drive letter.
        /// </summary>
        int STGC_FLOPPY_DISKETTE = 0x00000001;
        int STGC_READONLY_DEVICE = 0x00000002;
        int STGC_WRITE_ONCE_MEDIA = 0x00000008;
        int STGC_REMOVABLE_MEDIA = 0x00000010;
        int STGC_AUTOCREATE_DRIVE_LETTER = 0x00002000;
        int STGC_SHOW_IN_EJECTION_TRAY = 0x00004000;
        int STGC_ALLOW_EJECTION = 0x00008000;
        /// <summary>
        /// The STGT values are plain codes rather than bits and must not be OR-ed; 2 is not defined
        /// here.
        /// </summary>
        int STGT_DISK = 0;
        int STGT_CDROM = 1;
        int STGT_DISK_PNP = 3;
        int SECTOR_SIZE = 4096;

        string _PCID = "";

        private int MountMedia_Timeout = 60;

        //for detecting registry value change
        private RegistryMonitor monitor_StatsChange;

        private string nowSystemWinVersionName = "";

        //20150313 調整template排序，增加user一次取得多token list
        Microsoft.VisualBasic.Collection EventUserToken = new Microsoft.VisualBasic.Collection();

        //2015/12/24 add for S1 Real Folder ID
        string RealFolderId_S1 = "";

        /// <summary>
        /// Held in a field so the watcher stays referenced and keeps raising events for as long as
        /// the form lives.
        /// </summary>
        private FileSystemWatcher sfsw_CH = null;

        private long ListACL_diskCapacity = 0;
        private long ListACL_usedQuota = 0;
        private long ListACL_freeSpace = 0;

        private WebProxy WebClientproxy;

        private int CBFS_NOTIFY_FLAG_ADDED = 1;
        private int CBFS_NOTIFY_FLAG_REMOVED = 2;
        private int CBFS_NOTIFY_FLAG_MODIFIED = 3;
        private int CBFS_NOTIFY_FLAG_METADATA_MODIFIED = 4;
        private int CBFS_NOTIFY_FLAG_ALLOCATION_SIZE_MODIFIED = 5;
        private int CBFS_NOTIFY_FLAG_MODIFIED_NOT_INVALIDATE = 6;

        private ArrayList OpenEventPassAppList = new ArrayList();
        private string OpenEventPassAppStr = "N";

        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024, that is 10 MiB.
        /// </summary>
        public const int BUFFER_SIZE = 10485760;

        private int inPropFind_Temp_SEC = 0;
        private string lastNotifyDirectoryChangePath = "";
        private string inVolumeLabel = "Remote Drive";
        private bool HadReadVolumeLabel = false;
        private int VolumeId = 0;

        private long diskCapacity = 0;
        private long usedQuota = 0;
        private long freeSpace = 0;

        private int fiCount = 0;
        private int fiCount1 = 0;

        /// <summary>
        /// uint because the high bits are set; a group's attributes carry the logon-ID flag when
        /// (attributes &amp; 0xC0000000) == 0xC0000000.
        /// </summary>
        public const uint SE_GROUP_LOGON_ID = 0xC0000000;
        /// <summary>
        /// TokenGroups is the information-class index passed to GetTokenInformation, and
        /// TOKEN_QUERY is the access right passed to OpenProcessToken.
        /// </summary>
        public const int TokenGroups = 2;
        public const int TOKEN_QUERY = 8;
        private const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Picks sequenceID_O when isPrivate is true and sequenceID_N otherwise; stringProgKey
        /// follows the same rule, so both switch together on inisPrivate.
        /// </summary>
        private static string sequenceID
        {
            get
            {
                if (isPrivate)
                {
                    return sequenceID_O;
                }
                return sequenceID_N;
            }
        }

        private static string stringProgKey
        {
            get
            {
                if (isPrivate)
                {
                    return stringProgKey_O;
                }
                return stringProgKey_N;
            }
        }

        /// <summary>
        /// True only when inisPrivate is exactly 1; 0, 2 or any other value select the _N variants.
        /// </summary>
        private static bool isPrivate
        {
            get
            {
                if (inisPrivate == 1)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only wires the teardown handlers. The command fields get their values from the field
        /// initializers and afterwards from Main.
        /// </summary>
        public Form1()
        {
            //增加每次系統結束時 Mount 解除
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
        }

        /// <summary>
        /// Any exception is dropped because this handler can run after the drive is already gone;
        /// Unmount_RemoteDrive already catches per step.
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            try
            {
                Unmount_RemoteDrive();
            }
            catch
            {
            }
        }


        static void Main(string[] args)
        {
            Obsaza.Utility.log.writeLog2("Main start, version = " + versionString, false);
            Form1 C = new Form1();
            try
            {
                // Win32_ComputerSystem normally yields one instance. If several are returned, the
                // last one's values remain. If WMI fails, SystemManufacturer and SystemModel keep
                // their previous values.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_ComputerSystem")))
                {
                    foreach (ManagementObject share in searcher.Get().Cast<ManagementObject>())
                    {
                        // Refreshes the object's properties before they are read.
                        share.Get();
                        SystemManufacturer = (string)share["Manufacturer"];
                        SystemModel = (string)share["Model"];
                    }
                }
            }
            catch
            {
            }

            Obsaza.Utility.log.writeLog2("args count = " + Convert.ToString(args.Length), false);
            C.command_Arg_Count = args.Length;
            // Argument order is user ID, password and gateway URL. Like every form below, the log
            // line replaces the password argument with "***".
            if (args.Length == 3)
            {
                //web 傳入 3 個參數需認定為 OEM mode 來執行，且開啟次要模式 SingleFolderMode
                Obsaza.Utility.log.writeLog2("args = " + args[0] + " " + "***" + " " + args[2], false);
                C.commandMode = true;
                C.commandUserID = args[0];
                C.commandUserPassword = args[1];
                C.commandServiceGatewayURL = args[2];
                C.commandFolderID = "S1";
                C.commandMountType = "DISK";
                C.commandSingleFolderMode = true;

                // This is the only place where stringDebug is set to 0.
                C.stringDebug = 0;
            }
            else if (args.Length == 5)
            {
                //webTaLK 傳入 5 個參數需認定為 webTaLK mode 來執行
                Obsaza.Utility.log.writeLog2("args = " + args[0] + " " + "***" + " " + args[2] + " " + args[3] + " " + args[4], false);
                // Argument order is user ID, password, initial folder, drive letter and volume
                // label.
                C.commandMode = true;
                C.commandUserID = args[0];
                C.commandUserPassword = args[1];
                C.commandInitFolderStr = args[2];
                C.drivePrefixString = args[3];
                C.commandVolumnLable = (args[4]);
            }
            else if (args.Length == 6)
            {
                Obsaza.Utility.log.writeLog2("args = " + args[0] + " " + "***" + " " + args[2] + " " + args[3] + " " + args[4] + " " + args[5], false);
                C.commandMode = true;
                C.commandUserID = args[0];
                C.commandUserPassword = args[1];
                C.commandInitFolderStr = args[2];
                C.drivePrefixString = args[3];
                C.commandVolumnLable = (args[4]);

                // The sixth argument maps "0" to RD, "1" to HC and "2" to HS; anything else, such
                // as "3" or an empty string, falls back to RD.
                if (args[5] == "0")
                {
                    //重新衝了以後的單機版用 本機沒安裝程式 2015/07/27
                    C.commandRemoteDriveType = "RD";
                }
                else if (args[5] == "1")
                {
                    //新版企業版用 本機沒安裝程式 2015/07/16
                    C.commandRemoteDriveType = "HC";
                }
                else if (args[5] == "2")
                {
                    //新版企業版用 本機有安裝程式 2015/07/16
                    C.commandRemoteDriveType = "HS";
                }
                else
                {
                    C.commandRemoteDriveType = "RD";
                }
            }
            else if (args.Length == 9)
            {
                //for webTalk 2016.10.26
                Obsaza.Utility.log.writeLog2("args = " + args[0] + " " + "***" + " " + "***" + " " + args[3] + " " + args[4] + " " + args[5] + " " + args[6] + " " + args[7] + " " + args[8], false);
                // The token in args[2] is masked in the log along with the password. The order is
                // user, password, token, initial folder, drive letter, gateway URL, info relay
                // URL, web relay URL and volume label.
                C.commandMode = true;
                C.commandUserID = args[0];
                C.commandUserPassword = args[1];
                C.commandToken = args[2];
                C.commandInitFolderStr = args[3];
                C.drivePrefixString = args[4];
                C.commandServiceGatewayURL = args[5];
                C.commandInfoRelayURL = args[6];
                C.commandWebRelayURL = args[7];

                //Volumn Lable
                C.commandVolumnLable = args[8];

                C.commandRemoteDriveType = "HC"; //使用  Delphi 傳入的 token 需為 HC 版
            }
            else if (args.Length == 1)
            {
                //暫時地以簡易操作分辨原來的「外部參數」和現在要改成的「參數檔案」路徑
                string tempFile = GetRealPath(args[0]);
                // A single argument is a settings-file path resolved by GetRealPath. Only an
                // existing file enables command mode, and its whole text goes into
                // commandFileSettingValue. A missing file ends like a wrong argument count. The
                // static commandFilePath is deleted again by Form1_Closing.
                if (File.Exists(tempFile))
                {
                    //Load command file and setting values
                    C.commandMode = true;
#pragma warning disable CS0618 // Type or member is obsolete
                    commandFilePath = tempFile;
#pragma warning restore CS0618 // Type or member is obsolete
                    Obsaza.Utility.log.writeLog2("commandFilePath:" + commandFilePath, false);
                    C.commandFileSettingValue = File.ReadAllText(commandFilePath);
                }
                else
                {
                    C.commandMode = false;
                }
            }
            else
            {
                C.commandMode = false;
            }

            // Reached for 0, 2, 4, 7 or 8 arguments, for 10 or more, and for a single argument
            // naming no existing file.
            if (C.commandMode == false)
            {
                // 非 webTalK 及一般使用 (如此即代表 C.commandMode is false 及沒有正確的參數則一律 Krill Myself!)
                Obsaza.Utility.log.writeLog2("Pro Mode exit when not command mode!", false);
                // Returns before Form1_Load, so nothing has been mounted and Form1_Closing is not
                // called.
                RunIt = false;
                return;
            }
            else
            {
                Obsaza.Utility.log.writeLog2("Main() end Start Form!", false);
                // Called directly rather than through Application.Run; it has to return for the
                // wait loop below to start.
                C.Form1_Load();
            }
            // Keeps the process alive until some other thread, such as the FileSystemWatcher
            // handler, sets RunIt to false.
            while (RunIt == true)
            {
                Thread.Sleep(100);
            }
            // May repeat teardown that fsw_Created already did; each step in Form1_Closing
            // tolerates that.
            Form1_Closing();

        }

        private void AddDiskMountControlFile_FileEventWatcher()
        {
            // Resolves to the per-user local application data folder plus "AWScfgFiles\" and is
            // created when missing, because a watcher cannot watch a folder that does not exist.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AWScfgFiles\\";

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            sfsw_CH = new FileSystemWatcher();
            sfsw_CH.InternalBufferSize = 65536;
            sfsw_CH.IncludeSubdirectories = false;
            // GetDirectoryName on a path ending with a separator returns the folder itself:
            // "...\AWScfgFiles\" becomes "...\AWScfgFiles".
            sfsw_CH.Path = Path.GetDirectoryName(logPath);
            // Created, Changed and Renamed all go to one handler. For Renamed, FullPath is the new
            // name, so renaming any file to "<user>.cfg" also triggers teardown.
            sfsw_CH.Created += new FileSystemEventHandler(fsw_Created);
            sfsw_CH.Changed += new FileSystemEventHandler(fsw_Created);
            sfsw_CH.Renamed += new RenamedEventHandler(fsw_Created);

            // Enabled last so that no event is raised before the path and handlers are set.
            sfsw_CH.EnableRaisingEvents = true;

        }

        /// <summary>
        /// Runs on a watcher thread and can fire more than once for one file, for example Created
        /// followed by Changed. The repeated Unmount_RemoteDrive then finds no matching mount
        /// point, and its remaining steps fail inside their own catches.
        /// </summary>
        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            // Both sides are lowercased with the invariant culture, so the control file name
            // matches regardless of case; '/' separators (Mono) are compared as '\'.
            string temo_S1 = e.FullPath.Replace('/', '\\').ToLower(System.Globalization.CultureInfo.InvariantCulture);

            StringBuilder sb = new StringBuilder("\\");
            sb.Append(RuningUserID.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(".cfg");
            if (temo_S1.EndsWith(sb.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture)))
            {
                // The drive is removed before RunIt is cleared, so by the time Main leaves its
                // wait loop the mount point is already gone.
                Unmount_RemoteDrive();
                RunIt = false;
            }


        }

        /// <summary>
        /// Steps run in a fixed order: release unused files, remove the mount point named
        /// drivePrefixString, unmount the media, delete the storage, then notify the shell. Each
        /// step has its own try, so a failure in one does not skip the rest.
        /// </summary>
        private void Unmount_RemoteDrive()
        {
            try
            {
                mCbFs.ReleaseUnusedFiles();
            }
            catch
            {
            }
            try
            {
                if (mCbFs.MountingPoints.Count > 0)
                {
                    // Only the first mount point whose Name equals drivePrefixString is removed.
                    // The loop breaks right after the removal because the remaining indexes shift,
                    // and other mount points stay.
                    for (int Znum = 0; Znum < mCbFs.MountingPoints.Count; Znum++)
                    {
                        callback.CBFSConnect.MountingPoint tempMountingPoints = mCbFs.MountingPoints[Znum];
                        if (drivePrefixString == tempMountingPoints.Name)
                        {
                            if (mCbFs.MountingPoints.Count > 0)
                            {
                                mCbFs.RemoveMountingPoint(Znum, string.Empty, 0, 0);
                            }
                            break;
                        }
                    }
                }
            }
            catch (CBFSConnectCbfsException ex)
            {
                Obsaza.Utility.log.writeLog2("Remove Mounting Point Error 1: " + ex.Message, true);
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("Remove Mounting Point Error 2: " + ex.Message, true);
            }

            try
            {
                mCbFs.UnmountMedia(true);
            }
            catch (CBFSConnectCbfsException ex)
            {
                Obsaza.Utility.log.writeLog2("Unmount Media Error 1: " + ex.Message, true);
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("Unmount Media Error 2: " + ex.Message, true);
            }

            try
            {
                mCbFs.DeleteStorage(true);
            }
            catch (CBFSConnectCbfsException ex)
            {
                Obsaza.Utility.log.writeLog2("Delete Storage Error 1: " + ex.Message, true);
            }
            catch (Exception ex)
            {
                Obsaza.Utility.log.writeLog2("Delete Storage Error 2: " + ex.Message, true);
            }

            Thread.Sleep(300);
            // Passes the drive string, for example "X:", as a wide-character path, and
            // SHCNF_FLUSHNOWAIT lets the call return without waiting. Only DllNotFoundException is
            // caught.
            try { SHChangeNotify(HChangeNotifyEventID.SHCNE_MEDIAREMOVED, HChangeNotifyFlags.SHCNF_PATHW | HChangeNotifyFlags.SHCNF_FLUSHNOWAIT, drivePrefixString, new IntPtr(0)); } catch (DllNotFoundException) { }
        }

        /// <summary>
        /// Static, so it sees only static state such as commandFilePath and mCbFs, not the instance
        /// drivePrefixString. It therefore removes mount point 0 only when exactly one exists; with
        /// two or more it skips straight to UnmountMedia.
        /// </summary>
        private static void Form1_Closing()
        {
            //删除command檔,及釋放 Mount
            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                // File.Delete does not throw for a file that is already missing; a null or invalid
                // path throws and is swallowed here.
                File.Delete(commandFilePath);
#pragma warning restore CS0618 // Type or member is obsolete
            }
            catch
            {
            }
            try
            {
                mCbFs.ReleaseUnusedFiles();
            }
            catch
            {
            }
            try
            {
                try
                {
                    // The block is skipped when no mount points remain, so a drive already removed
                    // by Unmount_RemoteDrive is not unmounted and deleted a second time.
                    if (mCbFs.MountingPoints.Count > 0)
                    {
                        if (mCbFs.MountingPoints.Count == 1)
                        {
                            mCbFs.RemoveMountingPoint(0, string.Empty, 0, 0);
                        }
                        mCbFs.UnmountMedia(true);
                        mCbFs.DeleteStorage(true);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The current process counts itself, so a count above 1 means another process with the
        /// same name exists, in any session and whatever executable it came from.
        /// </summary>
        private static bool PrevInstance()
        {
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                return true;
            }
            return false;
        }
    }
}
