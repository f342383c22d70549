/*
 * Part of a window class that serves a virtual drive backed by a remote service, answering
 * file-metadata queries from an in-memory index of remote items. CbFsGetFileInfo resolves which
 * user and token a request runs under, refreshes parent-folder data, and then reads the entry from
 * the shared OP_FItem index. It derives read-only state from the parent folder's privileges.
 * Static helpers build an HMAC-SHA1 signed authorization string, query Windows tokens and SIDs
 * through P/Invoke, wrap Triple DES and test IPv4 ranges. The static fields hold shared session,
 * URL and cache state, and OP_FItem keeps the path-keyed file and folder lists plus a
 * parent-to-children index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Obsaza.Utility;
using log4net;
using Newtonsoft.Json;

namespace RalvoRio
{
  public partial class Form1 : Form
  {
    /// <summary>
    /// Metadata callback for one path: fills the ref parameters from the cached itemStorage entry,
    /// or sets FileExists to false when no entry is found. Every exception is caught and logged, so
    /// the caller never sees a throw. After a failure, the ref values keep whatever had been
    /// assigned so far.
    /// </summary>
    private void CbFsGetFileInfo(object sender, string FileName, ref bool FileExists, ref DateTime rCreationTime, ref DateTime rLastAccessTime, ref DateTime rLastWriteTime, ref DateTime ChangeTime, ref long EndOfFile, ref long AllocationSize, ref long FileId, ref uint Attributes, ref uint NumberOfLinks, ref string ShortFileName, ref string RealFileName)
    {
      this.QAL.Add_QuickLOG(">> CbFsGetFileInfo - " + FileName);
      this.QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + FileName);
      try
      {
        long ticks = DateTime.Now.Ticks;
        this.QAL.Add_QuickLOG("GetInfo " + FileName);
        string str1;
        string AuthHeader;
        // In per-user token mode, the request is tied to the Windows account that issued it.
        // Otherwise the running user and the shared token are used.
        if (this.commandUserEarnToken)
        {
          str1 = "";
          try
          {
            // Any failure to read the originator's identity is swallowed, which leaves str1 empty;
            // the code after this then falls back to the shared token.
            WindowsIdentity windowsIdentity = new WindowsIdentity(this.mCbFs.GetOriginatorToken());
            str1 = windowsIdentity.Name;
            windowsIdentity.Dispose();
            windowsIdentity = (WindowsIdentity) null;
          }
          catch
          {
          }
          log.writeLog2("GetFileInfo user WindowsIdentity name: " + str1, false);
          try
          {
            if (str1.IndexOf("\\") > 0)
              str1 = str1.Substring(str1.IndexOf("\\") + 1);
          }
          catch
          {
          }
          AuthHeader = "";
          // A separate token is only requested when the caller is someone other than the command
          // user. An empty result falls back to the shared Form1.tokenReturn.token.
          if (!str1.Equals(this.commandUserID))
            AuthHeader = this.GetEventUserToken("GetFileInfo", str1);
          if (string.IsNullOrEmpty(AuthHeader))
            AuthHeader = Form1.tokenReturn.token;
          // Only the token length is written to the log, never its value.
          if (this.stringDebug > 3)
            log.writeLog2("GetFileInfo user WindowsIdentity userToken length: " + (AuthHeader ?? "").Length, false);
        }
        else
        {
          str1 = Form1.RuningUserID;
          AuthHeader = Form1.tokenReturn.token;
        }
        bool sharefile = false;
        try
        {
          // Paths classified as file or both are looked up in the file list below; folder and None
          // are looked up in the folder list.
          Form1.OP_FItem.OP_FitemType opFitemType = this.FITEM_OP.OP_Fitem_Type(FileName);
          if (opFitemType == Form1.OP_FItem.OP_FitemType.file || opFitemType == Form1.OP_FItem.OP_FitemType.both)
            sharefile = true;
          else if (opFitemType == Form1.OP_FItem.OP_FitemType.None)
            log.writeLog2(" CbFsCanFileBeDeleted NONE Fitem exit: " + FileName, true);
        }
        catch
        {
        }
        try
        {
          // Runs with the resolved user and token before the lookup, so the lookup below reads the
          // index after that call has finished.
          this.LoopBrowseParentFolderInfo(FileName, str1, AuthHeader, 0);
          Form1.itemStorage opFitemGet = this.FITEM_OP.OP_Fitem_Get(FileName, sharefile);
          if (opFitemGet == null)
          {
            FileExists = false;
            if (this.stringDebug > 0)
              log.writeLog2("GetFileInformation :" + FileName + ", FileExists = false", false);
          }
          else
          {
            FileExists = true;
            long num1 = 0;
            // Offset of local time from UTC in whole seconds, for example 28800 at UTC+8.
            long num2 = (long) (DateTime.Now - DateTime.UtcNow).TotalSeconds;
            // lastAccessTime is taken as seconds since 1970. It is shifted by the offset and
            // converted to ticks at 10,000,000 per second. Example: 86400 with an offset of 0
            // gives one day after unix_start_time.
            long num3 = (opFitemGet.lastAccessTime + num2) * 10000000L + Form1.unix_start_time.Ticks;
            DateTime dateTime = new DateTime(num3);
            opFitemGet.FileTime = dateTime;
            string str2 = "";
            // The permissive default applies to the root "\", which has no parent to read
            // privileges from.
            Form1.Function_Class.PrivilegeRight privilegeRight = new Form1.Function_Class.PrivilegeRight(true);
            Form1.itemStorage itemStorage = new Form1.itemStorage();
            try
            {
              string str3 = FileName;
              if (str3 != "\\")
              {
                if (str3.EndsWith("\\"))
                  str3 = str3.Substring(0, str3.Length - 1);
                // The parent path is everything before the last backslash, for example
                // "\docs\a.txt" gives "\docs". An item at the top level, such as "\a.txt", gives
                // "" and is mapped to "\".
                str2 = str3.Substring(0, str3.LastIndexOf("\\"));
                if (string.IsNullOrEmpty(str2))
                  str2 = "\\";
                // The parent is always read from the folder list. If it is missing, itemStorage
                // becomes null and the resulting exception is swallowed by the catch below.
                itemStorage = this.FITEM_OP.OP_Fitem_Get(str2, false);
                if (itemStorage.id == "co" || itemStorage.id == "ps")
                  privilegeRight = new Form1.Function_Class.PrivilegeRight();
                // A non-empty contributor field takes priority: rights then come from the entity
                // mode instead of from the Privilege string.
                if (!string.IsNullOrEmpty(itemStorage.contributor))
                  privilegeRight = this.FC.GetRightFromEntityMode((itemStorage.contributor_contributor), itemStorage.contributor_teamMember);
                else
                  privilegeRight = this.FC.GetRightFromPrivilege(itemStorage.Privilege, itemStorage.userId);
              }
            }
            catch (Exception ex)
            {
            }
            // Only files can be marked read-only. The 1U bit is the Windows read-only attribute,
            // and it is set when write or delete rights are missing.
            if (opFitemGet.type == "FILE")
            {
              Attributes = Form1.FILE_READ_ATTRIBUTES;
              // When the running user owns the parent folder, the plain CanWrite/CanDelete rights
              // apply. Otherwise the T variants decide.
              if (itemStorage.userId.ToLower() == Form1.RuningUserID.ToLower())
              {
                if (!privilegeRight.CanWrite || !privilegeRight.CanDelete)
                  Attributes |= 1U;
              }
              else if (!privilegeRight.CanWriteT || !privilegeRight.CanDeleteT)
                Attributes |= 1U;
            }
            else
              Attributes = Form1.FILE_WRITE_EA;
            // A single timestamp is reported for creation, last access and last write alike.
            rCreationTime = opFitemGet.FileTime;
            rLastAccessTime = opFitemGet.FileTime;
            rLastWriteTime = opFitemGet.FileTime;
            // Folders report a length of zero. The allocation size is still taken from the entry.
            if (opFitemGet.type == "FOLDER")
              EndOfFile = 0L;
            else
              EndOfFile = opFitemGet.size;
            AllocationSize = opFitemGet.AllocationSize;
            if (this.stringDebug > 0)
              log.writeLog2("GetFileInformation :" + FileName + ", AllocationSize = " + AllocationSize, false);
            // Both names receive the last path segment, for example "a.txt" from "\docs\a.txt".
            ShortFileName = FileName.Substring(FileName.LastIndexOf("\\") + 1);
            RealFileName = FileName.Substring(FileName.LastIndexOf("\\") + 1);
          }
        }
        catch (Exception ex)
        {
          // Returning here skips the closing log line, and FileExists may already have been set to
          // true.
          this.QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR2:" + ex.Message);
          return;
        }
        this.QAL.Add_QuickLOG(">> CbFsGetFileInfo - " + FileName + "   End. exist:" + FileExists.ToString());
      }
      catch (Exception ex)
      {
        this.QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR1:" + ex.Message);
        this.QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR1:" + ex.Message);
      }
    }

    private bool isVirusFile(string filename)
    {
      bool flag = false;
      try
      {
      }
      catch (Exception ex)
      {
        this.QAL.Add_QuickLOG(">> isVirusFile - ERR1:" + ex.Message);
        this.QAL.Add_QuickLOG(">> isVirusFile - ERR1:" + ex.Message);
      }
      return flag;
    }

    /// <summary>
    /// Returns the milliseconds between now and 1970-01-01, rounded to a whole number and returned
    /// as a double. For example, 1.5 seconds after that instant gives 1500. The value of now is
    /// used exactly as passed in.
    /// </summary>
    public static double GetTimestamp(DateTime now)
    {
      System.TimeZone currentTimeZone = System.TimeZone.CurrentTimeZone;
      DateTime dt = DateTime.Now;
      TimeSpan utcOffset = currentTimeZone.GetUtcOffset(dt);
      double totalHours = utcOffset.TotalHours;
      DateTime dateTime = new DateTime(1970, 1, 1);
      TimeSpan timeSpan = now.Subtract(dateTime);
      double totalMilliseconds = timeSpan.TotalMilliseconds;
      return Convert.ToInt64(totalMilliseconds);
    }

    /// <summary>
    /// Keys HMAC-SHA1 with the UTF-8 bytes of key, signs the UTF-8 bytes of input, Base64-encodes
    /// the 20-byte digest (28 characters) and URL-encodes it with upper-case escapes.
    /// </summary>
    public static string doHMacSH1(string input, string key)
    {
      string empty = string.Empty;
      byte[] bytes1 = Encoding.UTF8.GetBytes(key);
      using (HMACSHA1 hmacshA1 = new HMACSHA1(bytes1))
      {
        byte[] bytes2 = Encoding.UTF8.GetBytes(input);
        byte[] gotToken = hmacshA1.ComputeHash(bytes2);
        string base64String = Convert.ToBase64String(gotToken);
        return Form1.UrlEncodeUpperCase(base64String);
      }
    }

    /// <summary>
    /// HttpUtility.UrlEncode emits lower-case escapes such as "%2f". The regex upper-cases each
    /// three-character escape, giving "%2F", and leaves all other characters unchanged.
    /// </summary>
    public static string UrlEncodeUpperCase(string value)
    {
      string str = HttpUtility.UrlEncode(value);
      return Regex.Replace(str, "(%[0-9a-f][0-9a-f])", (MatchEvaluator) (match => match.ToString().ToUpper()));
    }

    /// <summary>
    /// Builds the signed authorization value: the canonical string
    /// "nonce=…&amp;signature_method=HMAC-SHA1&amp;timestamp=…" is URL-encoded, signed with
    /// stringProgKey, and emitted as quoted name="value" pairs joined by commas.
    /// </summary>
    public string makeAuthorizeString()
    {
      string str1 = "HMAC-SHA1";
      // The timestamp is in milliseconds since 1970 and taken from UtcNow, for example
      // "1234567890123". The same string also serves as the nonce.
      string str2 = Convert.ToString(Form1.GetTimestamp(DateTime.UtcNow));
      string str4 = str2;
      StringBuilder stringBuilder1 = new StringBuilder();
      stringBuilder1.Append("nonce=").Append(str4).Append("&signature_method=").Append(str1).Append("&timestamp=").Append(str2);
      // The whole canonical string is encoded before signing, so "=" becomes %3D and "&" becomes
      // %26 in the signed input.
      string input = Form1.UrlEncodeUpperCase(stringBuilder1.ToString());
      string str5 = Form1.doHMacSH1(input, this.stringProgKey);
      StringBuilder stringBuilder2 = new StringBuilder();
      stringBuilder2.Append("signature_method=\"").Append(str1).Append("\",");
      stringBuilder2.Append("timestamp=\"").Append(str2).Append("\",");
      stringBuilder2.Append("nonce=\"").Append(str4).Append("\",");
      stringBuilder2.Append("signature=\"").Append(str5).Append("\"");
      // Any backslashes are removed from the finished header string.
      return stringBuilder2.ToString().Replace("\\", "");
    }

    /// <summary>
    /// Returns the string form of the logon SID found in a token's group list, or an empty string.
    /// A zero handle reads the current process identity instead. The flag picks which
    /// ConvertSidToStringSid overload does the conversion.
    /// </summary>
    public static string GetLogonId(IntPtr inToken, bool flag)
    {
      int TokenInformationLength = 0;
      bool tokenInformation1;
      IntPtr num;
      if (inToken == IntPtr.Zero)
      {
        log.writeLog2("GetLogonId inToken Zero", false);
        // Two-call pattern: the first call with a null buffer only reports the required size in
        // TokenInformationLength, and the second call fills the buffer allocated from it.
        tokenInformation1 = Form1.GetTokenInformation(WindowsIdentity.GetCurrent().Token, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, TokenInformationLength, ref TokenInformationLength);
        num = Marshal.AllocHGlobal(TokenInformationLength);
        tokenInformation1 = Form1.GetTokenInformation(WindowsIdentity.GetCurrent().Token, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, num, TokenInformationLength, ref TokenInformationLength);
      }
      else
      {
        log.writeLog2("GetLogonId inToken not Zero", false);
        tokenInformation1 = Form1.GetTokenInformation(inToken, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, TokenInformationLength, ref TokenInformationLength);
        num = Marshal.AllocHGlobal(TokenInformationLength);
        tokenInformation1 = Form1.GetTokenInformation(inToken, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, num, TokenInformationLength, ref TokenInformationLength);
      }
      // Only the result of the second call is checked. On failure the buffer is freed and an empty
      // string is returned.
      if (!tokenInformation1)
      {
        Marshal.FreeHGlobal(num);
        return string.Empty;
      }
      string str = string.Empty;
      Form1.TOKEN_GROUPS structure = (Form1.TOKEN_GROUPS) Marshal.PtrToStructure(num, typeof (Form1.TOKEN_GROUPS));
      int sizeOfSidAndAttributes = Marshal.SizeOf(new Form1.SID_AND_ATTRIBUTES());
      for (int index = 0; index < structure.GroupCount; ++index)
      {
        // The group array starts one pointer size into the buffer, after the count field. Entry i
        // is read at num + IntPtr.Size + i × sizeof(SID_AND_ATTRIBUTES).
        Form1.SID_AND_ATTRIBUTES SID = (Form1.SID_AND_ATTRIBUTES) Marshal.PtrToStructure(new IntPtr(num.ToInt64() + index * sizeOfSidAndAttributes + IntPtr.Size), typeof (Form1.SID_AND_ATTRIBUTES));
        // Stops at the first group whose attributes include the logon-id bit. If none matches, str
        // stays empty.
        if ((SID.Attributes & Form1.SE_GROUP_LOGON_ID) == Form1.SE_GROUP_LOGON_ID)
        {
          if (flag)
          {
            IntPtr ptr = IntPtr.Zero;
            // This overload returns native memory that has to be released with LocalFree after it
            // is copied into a managed string.
            Form1.ConvertSidToStringSid(SID.Sid, out ptr);
            str = Marshal.PtrToStringAuto(ptr);
            Form1.LocalFree(ptr);
          }
          else
          {
            string lpSidName = "";
            if (!Form1.ConvertSidToStringSid(SID.Sid, ref lpSidName))
            {
              int lastWin32Error = Marshal.GetLastWin32Error();
              // The Win32 error text is rethrown, and the buffer is not freed on this path.
              throw new Exception(new Win32Exception(lastWin32Error).Message);
            }
            str = lpSidName;
          }
          break;
        }
      }
      Marshal.FreeHGlobal(num);
      return str;
    }

    /// <summary>
    /// Despite its name, pToken is used as a process handle: it is opened for token access, the
    /// user SID is extracted, and the token handle is closed. On success SID points to HGlobal
    /// memory that the caller has to release with Marshal.FreeHGlobal.
    /// </summary>
    public static bool DumpUserInfo(IntPtr pToken, out IntPtr SID)
    {
      int num = 8;
      IntPtr TokenHandle = IntPtr.Zero;
      bool flag = false;
      SID = IntPtr.Zero;
      try
      {
        if (Form1.OpenProcessToken(pToken, num, ref TokenHandle))
        {
          flag = Form1.ProcessTokenToSid(TokenHandle, out SID);
          Form1.CloseHandle(TokenHandle);
        }
        return flag;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Reads the TokenUser information into a fixed 256-byte buffer. The SID is then copied into a
    /// separate HGlobal block, because that buffer is freed in the finally block before the method
    /// returns.
    /// </summary>
    private static bool ProcessTokenToSid(IntPtr token, out IntPtr SID)
    {
      IntPtr num1 = Marshal.AllocHGlobal(256);
      bool flag = false;
      SID = IntPtr.Zero;
      try
      {
        int TokenInformationLength = 256;
        flag = Form1.GetTokenInformation(token, Form1.TOKEN_INFORMATION_CLASS.TokenUser, num1, TokenInformationLength, ref TokenInformationLength);
        if (flag)
        {
          Form1.TOKEN_USER structure = (Form1.TOKEN_USER) Marshal.PtrToStructure(num1, typeof (Form1.TOKEN_USER));
          // SecurityIdentifier reads the native SID so that its binary length and bytes can be
          // copied.
          SecurityIdentifier sidCopy = new SecurityIdentifier(structure.User.Sid);
          byte[] sidBytes = new byte[sidCopy.BinaryLength];
          sidCopy.GetBinaryForm(sidBytes, 0);
          SID = Marshal.AllocHGlobal(sidBytes.Length);
          Marshal.Copy(sidBytes, 0, SID, sidBytes.Length);
        }
        return flag;
      }
      catch
      {
        return false;
      }
      finally
      {
        Marshal.FreeHGlobal(num1);
      }
    }

    /// <summary>
    /// Returns the process name and sets SID to its string form when the owner can be read. If that
    /// read fails, SID stays empty while the name is still returned. A missing PID or any other
    /// exception gives "Unknown".
    /// </summary>
    public static string ExGetProcessInfoByPID(int PID, out string SID)
    {
      IntPtr SID1 = IntPtr.Zero;
      SID = string.Empty;
      try
      {
        Process processById = Process.GetProcessById(PID);
        if (Form1.DumpUserInfo(processById.Handle, out SID1))
        {
          Form1.ConvertSidToStringSid(SID1, ref SID);
          // Releases the HGlobal block that DumpUserInfo allocated through ProcessTokenToSid.
          Marshal.FreeHGlobal(SID1);
        }
        return processById.ProcessName;
      }
      catch
      {
        return "Unknown";
      }
    }

    /// <summary>
    /// Converts a SID string to the form "DOMAIN\name" through two LookupAccountSid calls. An
    /// invalid SID or a failed lookup throws with the Win32 error text.
    /// </summary>
    public static string GetName(string sid)
    {
      IntPtr ptr = IntPtr.Zero;
      int Sid1 = 0;
      int Sid2 = 0;
      int peUse;
      StringBuilder stringBuilder1 = new StringBuilder();
      int num1 = 0;
      StringBuilder stringBuilder2 = new StringBuilder();
      int error;
      if (!Form1.ConvertStringSidToSid(sid, ref ptr))
      {
        error = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(ptr);
        throw new Exception(new Win32Exception(error).Message);
      }
      // The first call passes zero sizes only to learn the required lengths of the name and domain
      // buffers in Sid1 and Sid2.
      Form1.LookupAccountSid((string) null, ptr, stringBuilder2, ref Sid1, stringBuilder1, ref Sid2, out peUse);
      StringBuilder stringBuilder3 = new StringBuilder(Sid2);
      stringBuilder2 = new StringBuilder(Sid1);
      if (!Form1.LookupAccountSid((string) null, ptr, stringBuilder2, ref Sid1, stringBuilder3, ref Sid2, out peUse))
      {
        error = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(ptr);
        throw new Exception(new Win32Exception(error).Message);
      }
      Marshal.FreeHGlobal(ptr);
      return stringBuilder3.ToString() + "\\" + stringBuilder2.ToString();
    }

    /// <summary>
    /// These static fields are shared by every Form1 instance and its nested helpers.
    /// </summary>
    private static string versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    private static string dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\";
    private static LastAction inLastActionC = new LastAction();
    /// <summary>
    /// Static initializers run in textual order, so inLastActionC is created before it is passed
    /// here, and inInfoRelayC before DeleteEH. Moving these lines would hand the constructors a
    /// field that is still null.
    /// </summary>
    private static InfoRelay inInfoRelayC = new InfoRelay(ref Form1.inLastActionC);
    private static DeleteEventHandler DeleteEH = new DeleteEventHandler(ref Form1.inInfoRelayC);
    private static JustDeleteItemHandler JustDeleteH = new JustDeleteItemHandler();
    private static JustDeleteItemHandler JustDeleteH_P = new JustDeleteItemHandler();
    internal static string rootPath = "";
    internal static string serviceGatewayURL = "";
    internal static string servicePortalURL = "";
    internal static string fileRelayURL = "";
    internal static string infoRelayURL = "";
    internal static string webRelayURL = "";
    internal static string navigateURL = "https://www.cloudportal.example";
    internal static string RuningUserID = "";
    internal static string userPassword = "";
    internal static string userLanguage = "en_US";
    internal static string encryptedAPI = "";
    /// <summary>
    /// Holds the shared session token used whenever no per-user token is obtained.
    /// </summary>
    private static Form1.requestToken_return tokenReturn = new Form1.requestToken_return();
    internal static string etagString = "";
    internal static string packageDisplay = "";
    /// <summary>
    /// Fixed-capacity arrays: 100 entries for the file id and display lists, and 1000 for
    /// toBeDeleted.
    /// </summary>
    internal static string[] fileIDList = new string[100];
    internal static string[] fileDisplayList = new string[100];
    internal static string[] toBeDeleted = new string[1000];
    internal static int fileListCount = 0;
    private static object locker1 = new object();
    private static object locker2 = new object();
    internal static int realTrunkSize = 256;
    /// <summary>
    /// Epoch base that CbFsGetFileInfo adds to the converted second counts.
    /// </summary>
    internal static DateTime unix_start_time = new DateTime(1970, 1, 1, new GregorianCalendar());
    internal static int packageQuota = 0;
    internal static long lastActionTime = 0;
    internal static long lastActionDelta = 0;
    internal static long lastActionLength = 0;
    internal static string lastActionCommand = "";
    public static string commandFilePath = "";
    internal static string sequenceID_O = "YOUR_SEQUENCE_ID";
    internal static string stringProgKey_O = "YOUR_SDK_KEY";
    internal static string sequenceID_N = "YOUR_SEQUENCE_ID_N";
    internal static string stringProgKey_N = "YOUR_SDK_KEY_N";
    private static int inisPrivate = -1;
    private static bool RunIt = true;
    private static SortedList itemList = new SortedList();
    private static SortedList itemListFO = new SortedList();
    private static Hashtable PFolderChilditemList = new Hashtable();
    private static DateTime default_access_time = new DateTime(2008, 5, 1, new GregorianCalendar());
    private static string SystemManufacturer = "";
    private static string SystemModel = "";
    private static SortedList<string, Form1.PropFind_Info> inPropFind_Temp = new SortedList<string, Form1.PropFind_Info>();

    /// <summary>
    /// Plain data holder for the attributes, three timestamps, length and name of one entry.
    /// </summary>
    public class FileInformation
    {
      public FileAttributes Attributes;
      public DateTime CreationTime;
      public DateTime LastAccessTime;
      public DateTime LastWriteTime;
      public long Length;
      public string FileName;
    }

    /// <summary>
    /// Cache entry for one remote file or folder, stored in the OP_FItem lists under its normalized
    /// path, with per-item transfer buffers and browse caches.
    /// </summary>
    public class itemStorage
    {
      public string replica_ID = "";
      public long replica_Read_Count = 0;
      public long replica_Write_Count = 0;
      public string type = "";
      public string id = "";
      public string parentFolderid = "";
      public string userId = "";
      public string NameInServer = "";
      /// <summary>
      /// size is the length reported as EndOfFile for files, while AllocationSize is reported
      /// unchanged for both files and folders.
      /// </summary>
      public long size = 0;
      public long AllocationSize = 0;
      public bool OpenFileAccess_isWrite = false;
      public string localPath1 = "";
      public string localPath2 = "";
      public bool isSequentialWrite = false;
      public HttpWebRequest SequentialWriteWebrequest = (HttpWebRequest) null;
      public long isSequentialWriteCurrentPosition = 0;
      public long RandomWrite_HadWriteSize = 0;
      public string lastestChecksum = "";
      public int FileReplaceStatus = 0;
      public string LastOpUserName = "";
      public string isEncrypted = "";
      public string isSharing = "";
      public InfoRelay.RestBrowsefolder_Return folderBrowseCache_Rest = new InfoRelay.RestBrowsefolder_Return();
      public string folderBrowseCache = "";
      public string getentryinfoBrowseCache = "";
      public string contributor = "";
      public string contributor_contributor = "";
      public string contributor_teamMember = "";
      public bool isRootFolderisG = false;
      public string Privilege = "";
      /// <summary>
      /// A value of -1 means that no size limit has been set.
      /// </summary>
      public long Filesizelimit = -1;
      public ulong infoid = 0;
      /// <summary>
      /// The three buffers are allocated per entry and released by Dispose.
      /// </summary>
      public MemoryStream writeBuffer = new MemoryStream();
      public MemoryStream readBuffer = new MemoryStream();
      public MemoryStream cryptBuffer = new MemoryStream();
      public long readBufferOffset = 0;
      public ulong readBufferInfoID = 0;
      public string hashedFileName = "";
      public bool isFileOpen = false;
      public bool isFileJustCreate = false;
      /// <summary>
      /// Seconds since 1970, converted to FileTime when the entry is queried.
      /// </summary>
      public long lastAccessTime;
      public long createdtime;
      public long lastmodifiedtime;
      public DateTime FileTime;
      public long lastFileOpenTime;
      public long lastFolderBrowseTime;

      /// <summary>
      /// Releases the three memory buffers and blanks the identifying strings. The buffers are set
      /// to null, so a second call skips them. Each step swallows its own exceptions.
      /// </summary>
      public void Dispose()
      {
        try
        {
          if (this.cryptBuffer != null)
          {
            this.cryptBuffer.Dispose();
            this.cryptBuffer = (MemoryStream) null;
          }
        }
        catch
        {
        }
        try
        {
          if (this.readBuffer != null)
          {
            this.readBuffer.Dispose();
            this.readBuffer = (MemoryStream) null;
          }
        }
        catch
        {
        }
        try
        {
          if (this.writeBuffer != null)
          {
            this.writeBuffer.Dispose();
            this.writeBuffer = (MemoryStream) null;
          }
        }
        catch
        {
        }
        try
        {
          this.type = "";
          this.id = "";
          this.parentFolderid = "";
          this.userId = "";
          this.NameInServer = "";
          this.localPath1 = "";
          this.localPath2 = "";
          this.lastestChecksum = "";
          this.isEncrypted = "";
          this.isSharing = "";
          this.folderBrowseCache = "";
          this.hashedFileName = "";
        }
        catch
        {
        }
      }
    }

    public class Des3
    {
      /// <summary>
      /// Encrypts with Triple DES in CBC mode with PKCS7 padding and returns the ciphertext, or
      /// null after printing a CryptographicException.
      /// </summary>
      public static byte[] Des3EncodeCBC(byte[] key, byte[] iv, byte[] data)
      {
        try
        {
          MemoryStream memoryStream = new MemoryStream();
          TripleDESCryptoServiceProvider cryptoServiceProvider = new TripleDESCryptoServiceProvider();
          cryptoServiceProvider.Mode = System.Security.Cryptography.CipherMode.CBC;
          cryptoServiceProvider.Padding = PaddingMode.PKCS7;
          ICryptoTransform encryptor = cryptoServiceProvider.CreateEncryptor(key, iv);
          // FlushFinalBlock writes the padded final block, and it has to run before ToArray or the
          // last block would be missing.
          CryptoStream cryptoStream = new CryptoStream((Stream) memoryStream, encryptor, CryptoStreamMode.Write);
          cryptoStream.Write(data, 0, data.Length);
          cryptoStream.FlushFinalBlock();
          byte[] array = memoryStream.ToArray();
          cryptoStream.Close();
          memoryStream.Close();
          return array;
        }
        catch (CryptographicException ex)
        {
          Console.WriteLine("A Cryptographic error occurred: {0}", (object) ex.Message);
          return (byte[]) null;
        }
      }

      /// <summary>
      /// Decrypts CBC/PKCS7 ciphertext. On a CryptographicException, for example bad padding from a
      /// wrong key, it prints the message and returns null.
      /// </summary>
      public static byte[] Des3DecodeCBC(byte[] key, byte[] iv, byte[] data)
      {
        try
        {
          MemoryStream memoryStream = new MemoryStream(data);
          TripleDESCryptoServiceProvider cryptoServiceProvider = new TripleDESCryptoServiceProvider();
          cryptoServiceProvider.Mode = System.Security.Cryptography.CipherMode.CBC;
          cryptoServiceProvider.Padding = PaddingMode.PKCS7;
          CryptoStream cryptoStream = new CryptoStream((Stream) memoryStream, cryptoServiceProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
          // PKCS7 plaintext is never longer than its ciphertext, so data.Length is enough. The
          // loop reads until the stream ends, and the resize trims the padding space, for example
          // 16 bytes of ciphertext holding 5 bytes of text become 5.
          byte[] buffer = new byte[data.Length];
          int total = 0, read;
          while ((read = cryptoStream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
          Array.Resize(ref buffer, total);
          return buffer;
        }
        catch (CryptographicException ex)
        {
          Console.WriteLine("A Cryptographic error occurred: {0}", (object) ex.Message);
          return (byte[]) null;
        }
      }

      /// <summary>
      /// Same as the CBC variant but in ECB mode, where each block is encrypted independently and
      /// the iv argument has no effect.
      /// </summary>
      public static byte[] Des3EncodeECB(byte[] key, byte[] iv, byte[] data)
      {
        try
        {
          MemoryStream memoryStream = new MemoryStream();
          TripleDESCryptoServiceProvider cryptoServiceProvider = new TripleDESCryptoServiceProvider();
          cryptoServiceProvider.Mode = CipherMode.ECB;
          cryptoServiceProvider.Padding = PaddingMode.PKCS7;
          ICryptoTransform encryptor = cryptoServiceProvider.CreateEncryptor(key, iv);
          CryptoStream cryptoStream = new CryptoStream((Stream) memoryStream, encryptor, CryptoStreamMode.Write);
          cryptoStream.Write(data, 0, data.Length);
          cryptoStream.FlushFinalBlock();
          byte[] array = memoryStream.ToArray();
          cryptoStream.Close();
          memoryStream.Close();
          return array;
        }
        catch (CryptographicException ex)
        {
          Console.WriteLine("A Cryptographic error occurred: {0}", (object) ex.Message);
          return (byte[]) null;
        }
      }

      /// <summary>
      /// ECB counterpart of Des3DecodeCBC, with the same buffer sizing and the same null return on
      /// failure.
      /// </summary>
      public static byte[] Des3DecodeECB(byte[] key, byte[] iv, byte[] data)
      {
        try
        {
          MemoryStream memoryStream = new MemoryStream(data);
          TripleDESCryptoServiceProvider cryptoServiceProvider = new TripleDESCryptoServiceProvider();
          cryptoServiceProvider.Mode = CipherMode.ECB;
          cryptoServiceProvider.Padding = PaddingMode.PKCS7;
          CryptoStream cryptoStream = new CryptoStream((Stream) memoryStream, cryptoServiceProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
          byte[] buffer = new byte[data.Length];
          int total = 0, read;
          while ((read = cryptoStream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
          Array.Resize(ref buffer, total);
          return buffer;
        }
        catch (CryptographicException ex)
        {
          Console.WriteLine("A Cryptographic error occurred: {0}", (object) ex.Message);
          return (byte[]) null;
        }
      }
    }

    public static class Utils
    {
      /// <summary>
      /// Loopback addresses always count as in range. Otherwise the three dotted IPv4 strings are
      /// compared as unsigned integers, with both bounds inclusive.
      /// </summary>
      public static bool IsInRange(IPAddress source, IPAddress start, IPAddress end)
      {
        if (!IPAddress.IsLoopback(source))
          return (long) Form1.Utils.IpInUint(source.ToString().Split('.')) >= (long) Form1.Utils.IpInUint(start.ToString().Split('.')) && (long) Form1.Utils.IpInUint(source.ToString().Split('.')) <= (long) Form1.Utils.IpInUint(end.ToString().Split('.'));

        return true;
      }

      private static uint IpInUint(string[] s)
      {
        return Convert.ToUInt32(s[0]) << 24 | Convert.ToUInt32(s[1]) << 16 | Convert.ToUInt32(s[2]) << 8 | Convert.ToUInt32(s[3]);
      }
    }

    public partial class OP_FItem
    {
      /// <summary>
      /// Path-keyed file and folder lists plus a parent-to-children index. The constructor stores
      /// the objects it receives, so changes here are visible to whoever passed them in.
      /// </summary>
      private SortedList itemList_DE_FI;
      private SortedList itemList_DE_FO;
      private Hashtable PFolderChilditemList_DE;

      public OP_FItem(ref SortedList initemList_FI, ref SortedList initemList_FO, ref Hashtable inPFolderChilditemList)
      {
        this.itemList_DE_FI = initemList_FI;
        this.itemList_DE_FO = initemList_FO;
        this.PFolderChilditemList_DE = inPFolderChilditemList;
      }

      /// <summary>
      /// Normalizes a path into a list key: "\" is kept as it is; anything else is trimmed,
      /// lower-cased invariantly and loses one trailing backslash, for example " \Docs\A.TXT\"
      /// becomes "\docs\a.txt". A blank path gives "".
      /// </summary>
      public string OP_Fitem_PathFix(string inPath)
      {
        if (inPath == "\\")
          return inPath;
        string lowerInvariant = inPath.Trim().ToLower(CultureInfo.InvariantCulture);
        if (string.IsNullOrEmpty(lowerInvariant))
          return "";
        if (lowerInvariant.EndsWith("\\"))
          lowerInvariant = lowerInvariant.Substring(0, lowerInvariant.Length - 1);
        return lowerInvariant;
      }

      /// <summary>
      /// Reports file, folder, both when the key is present in each list, or None when it is in
      /// neither.
      /// </summary>
      public Form1.OP_FItem.OP_FitemType OP_Fitem_Type(string FPath)
      {
        FPath = this.OP_Fitem_PathFix(FPath);
        Form1.OP_FItem.OP_FitemType opFitemType = Form1.OP_FItem.OP_FitemType.None;
        if (this.itemList_DE_FI.ContainsKey((object) FPath))
          opFitemType = Form1.OP_FItem.OP_FitemType.file;
        if (this.itemList_DE_FO.ContainsKey((object) FPath))
          opFitemType = opFitemType != Form1.OP_FItem.OP_FitemType.file ? Form1.OP_FItem.OP_FitemType.folder : Form1.OP_FItem.OP_FitemType.both;
        return opFitemType;
      }

      /// <summary>
      /// Inserts the entry or replaces it in the chosen list and removes the same key from the
      /// other list. It then records the path under its parent in the child index.
      /// </summary>
      public void OP_Fitem_Add(string FPath, Form1.itemStorage Fitem, bool isFile)
      {
        FPath = this.OP_Fitem_PathFix(FPath);
        if (isFile)
        {
          if (this.itemList_DE_FI.ContainsKey((object) FPath))
            this.itemList_DE_FI[(object) FPath] = (object) Fitem;
          else
            this.itemList_DE_FI.Add((object) FPath, (object) Fitem);
          if (this.itemList_DE_FO.ContainsKey((object) FPath))
            this.itemList_DE_FO.Remove((object) FPath);
        }
        else
        {
          if (this.itemList_DE_FO.ContainsKey((object) FPath))
            this.itemList_DE_FO[(object) FPath] = (object) Fitem;
          else
            this.itemList_DE_FO.Add((object) FPath, (object) Fitem);
          if (this.itemList_DE_FI.ContainsKey((object) FPath))
            this.itemList_DE_FI.Remove((object) FPath);
        }
        this.PFolderChilditemList_Add(FPath);
      }

      /// <summary>
      /// Removes the key from both lists. The child index is left unchanged.
      /// </summary>
      public void OP_Fitem_Remove(string FPathIn)
      {
        FPathIn = this.OP_Fitem_PathFix(FPathIn);
        this.itemList_DE_FI.Remove((object) FPathIn);
        this.itemList_DE_FO.Remove((object) FPathIn);
      }

      public bool OP_Fitem_Contains(string FPathIn, bool isFIle)
      {
        bool flag = false;
        FPathIn = this.OP_Fitem_PathFix(FPathIn);
        flag = !isFIle ? this.itemList_DE_FO.ContainsKey((object) FPathIn) : this.itemList_DE_FI.ContainsKey((object) FPathIn);
        return flag;
      }

      public int OP_Fitem_Count()
      {
        int num = 0;
        return this.itemList_DE_FI.Count + this.itemList_DE_FO.Count;
      }

      /// <summary>
      /// The non-generic SortedList indexer returns null for a missing key, so an unknown path
      /// gives null. The catch also turns a failed cast into null.
      /// </summary>
      public Form1.itemStorage OP_Fitem_Get(string FPathIn, bool isFIle)
      {
        Form1.itemStorage itemStorage = (Form1.itemStorage) null;
        FPathIn = this.OP_Fitem_PathFix(FPathIn);
        try
        {
          itemStorage = !isFIle ? (Form1.itemStorage) this.itemList_DE_FO[(object) FPathIn] : (Form1.itemStorage) this.itemList_DE_FI[(object) FPathIn];
        }
        catch
        {
        }
        return itemStorage;
      }

      /// <summary>
      /// Records the path in its parent's child list, skipping duplicates. The parent key is the
      /// text before the last backslash, for example "\docs\a.txt" goes under "\docs" and "\a.txt"
      /// under "\". A path without a backslash makes Substring throw, and the exception is
      /// swallowed.
      /// </summary>
      public void PFolderChilditemList_Add(string inPath)
      {
        if (inPath == "\\")
          return;
        try
        {
          inPath = this.OP_Fitem_PathFix(inPath);
          string Key = inPath.Substring(0, inPath.LastIndexOf("\\"));
          if (Key == "")
            Key = "\\";
          ArrayList arrayList = new ArrayList();
          if (this.PFolderChilditemList_DE.ContainsKey((object) Key))
            arrayList = (ArrayList) this.PFolderChilditemList_DE[(object) Key];
          if (!arrayList.Contains((object) inPath))
            arrayList.Add((object) inPath);
          // The ArrayList is stored by reference, so reassigning an existing key writes back the
          // same object.
          if (this.PFolderChilditemList_DE.ContainsKey((object) Key))
            this.PFolderChilditemList_DE[(object) Key] = (object) arrayList;
          else
            this.PFolderChilditemList_DE.Add((object) Key, (object) arrayList);
        }
        catch
        {
        }
      }

      /// <summary>
      /// Returns the stored child list for the normalized path, or null when there is none.
      /// </summary>
      public ArrayList PFolderChilditemList_Get(string inPath)
      {
        ArrayList arrayList = (ArrayList) null;
        inPath = this.OP_Fitem_PathFix(inPath);
        try
        {
          arrayList = (ArrayList) this.PFolderChilditemList_DE[(object) inPath];
        }
        catch
        {
        }
        return arrayList;
      }

      public void PFolderChilditemList_Remove(string inPath)
      {
        inPath = this.OP_Fitem_PathFix(inPath);
        try
        {
          this.PFolderChilditemList_DE.Remove((object) inPath);
        }
        catch
        {
        }
      }

      /// <summary>
      /// Drops the cached entries of the direct children listed under inPath, then the path's own
      /// child-index entry. Entries of grandchildren and the children's own index entries remain.
      /// The early returns skip the work when the lists are empty or the path is blank, but a null
      /// path throws at Trim.
      /// </summary>
      public void ClearSubItemListByPath(string inPath)
      {
        if (this.OP_Fitem_Count() == 0)
          return;
        if (string.IsNullOrEmpty(inPath.Trim()))
          return;
        inPath = this.OP_Fitem_PathFix(inPath);
        if (!this.PFolderChilditemList_DE.ContainsKey((object) inPath))
          return;
        try
        {
          ArrayList arrayList = this.PFolderChilditemList_Get(inPath);
          // Each child path is removed on its own, so one failure does not stop the rest.
          foreach (string FPathIn in arrayList)
          {
            try
            {
              this.OP_Fitem_Remove(FPathIn);
            }
            catch
            {
            }
          }
        }
        catch
        {
        }
        this.PFolderChilditemList_Remove(inPath);
      }
    }
  }
}
