/*
 * Answers file-information queries from a CBFS Connect virtual drive and holds the form's shared
 * static state and small helpers around that work. CbFsGetFileInfo first settles which user name
 * and token apply. It then walks the parent folders of the path so the item cache is filled, and
 * reads the cached item and its parent record to report existence, attributes, times and size. The
 * other helpers build an HMAC-SHA1 signed authorization header, read SIDs and account names
 * through Win32 token and account calls, encode and decode with Triple DES, and test IPv4 ranges.
 * OP_FItem wraps the file and folder lists, keyed by the paths that OP_Fitem_PathFix produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;	// Need a reference to System.Management.dll
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using callback.CBFSConnect;
using Obsaza.Utility;

namespace RalvoRio
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Picks the identity first. When commandUserEarnToken is set, it takes the originator's
		/// name and strips any domain prefix. It asks GetEventUserToken for a token only when that
		/// name differs from commandUserID, and falls back to the shared tokenReturn token if none
		/// comes back. Otherwise it uses RuningUserID with the shared token.
		/// </summary>
		private void CbFsGetFileInfo(object sender, CbfsGetFileInfoEventArgs e)
		{
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
			try
			{
				string userName = "";
				string userToken = "";
				if (this.commandUserEarnToken)
				{
					try
					{
						userName = OriginatorUserName();
					}
					catch
					{
					}
					log.writeLog2("GetFileInfo user WindowsIdentity name: " + userName, false);
					try
					{
						// The test is > 0, so only a backslash after the first character splits
						// the name: "CORP\bob" becomes "bob", while "\bob" is kept as it is.
						if (userName.IndexOf("\\") > 0)
						{
							userName = userName.Substring(userName.IndexOf("\\") + 1);
						}
					}
					catch
					{
					}
					// When the name equals commandUserID, no per-user token is requested, so
					// userToken stays empty and the shared token is used below.
					if (userName != this.commandUserID)
					{
						userToken = this.GetEventUserToken("GetFileInfo", userName);
					}
					if (string.IsNullOrEmpty(userToken))
					{
						userToken = Form1.tokenReturn.token;
					}
					if (this.stringDebug > 3)
					{
						log.writeLog2("GetFileInfo user WindowsIdentity userToken: " + (string.IsNullOrEmpty(userToken) ? "empty" : "set"), false);
					}
				}
				else
				{
					userName = Form1.RuningUserID;
					userToken = Form1.tokenReturn.token;
				}
				bool isFile = false;
				// Parents first, so that the type check below sees the item of a path not yet listed.
				this.LoopBrowseParentFolderInfo(e.FileName, userName, userToken, 0);
				try
				{
					// A path found in both lists counts as a file, so the item is read from the
					// file list. A None result is only logged, and the lookup below still runs
					// with isFile false.
					Form1.OP_FItem.OP_FitemType itemType = this.FITEM_OP.OP_Fitem_Type(e.FileName);
					if (itemType == Form1.OP_FItem.OP_FitemType.file || itemType == Form1.OP_FItem.OP_FitemType.both)
					{
						isFile = true;
					}
					else if (itemType == Form1.OP_FItem.OP_FitemType.None)
					{
						log.writeLog2(" CbFsGetFileInfo NONE Fitem exit: " + e.FileName, true);
					}
				}
				catch
				{
				}
				try
				{
					// The first call sits outside the inner try, so an exception here goes
					// straight to the ERR2 handler. After a null result, the loop makes up to six
					// more calls: retry reaches 6 and the loop breaks with item still null.
					Form1.itemStorage item = this.FITEM_OP.OP_Fitem_Get(e.FileName, isFile);
					int retry = 0;
					while (item == null)
					{
						retry++;
						try
						{
							item = this.FITEM_OP.OP_Fitem_Get(e.FileName, isFile);
						}
						catch
						{
						}
						if (item != null || retry > 5)
						{
							break;
						}
						Task.Delay(20);
					}
					if (item == null)
					{
						// No cached item after the retries means the path is reported as absent to
						// the driver.
						e.FileExists = false;
						if (this.stringDebug > 0)
						{
							log.writeLog2("GetFileInformation :" + e.FileName + ", FileExists = false", false);
						}
					}
					else
					{
						e.FileExists = true;
						long ticks = 0L;
						long offset = 0L;
						// The cached times are Unix seconds. Each second is 10,000,000 ticks,
						// added to the ticks of 1970-01-01. For example, createdtime 86400 gives
						// 1970-01-02 00:00. offset is zero, so it adds nothing.
						ticks = (item.createdtime + offset) * 10000000L + Form1.unix_start_time.Ticks;
						DateTime filetimeC = new DateTime(ticks);
						item.FileTimeC = filetimeC;
						ticks = (item.lastmodifiedtime + offset) * 10000000L + Form1.unix_start_time.Ticks;
						DateTime filetimeM = new DateTime(ticks);
						item.FileTimeM = filetimeM;
						string parentPath = "";
						Form1.Function_Class.PrivilegeRight privilege = new Form1.Function_Class.PrivilegeRight(true);
						Form1.itemStorage parentItem = null;
						int parentRetry = 0;
						// Finds the parent record to learn the rights and the owner. It drops one
						// trailing backslash and cuts at the last backslash: "\docs\a.txt" gives
						// "\docs", and "\a.txt" gives an empty string, which becomes "\". For the
						// root "\" no lookup happens, so the loop ends after four attempts with
						// parentItem null.
						while (parentItem == null)
						{
							parentRetry++;
							try
							{
								string filePath = e.FileName;
								if (filePath != "\\")
								{
									if (filePath.EndsWith("\\"))
									{
										filePath = filePath.Substring(0, filePath.Length - 1);
									}
									parentPath = filePath.Substring(0, filePath.LastIndexOf("\\"));
									if (string.IsNullOrEmpty(parentPath))
									{
										parentPath = "\\";
									}
									parentItem = this.FITEM_OP.OP_Fitem_Get(parentPath, false);
									if (parentItem.id == "co" || parentItem.id == "ps")
									{
										privilege = default(Form1.Function_Class.PrivilegeRight);
									}
									// A parent with a contributor value takes its rights from the
									// entity-mode fields. Any other parent takes them from its
									// Privilege string and owner id.
									if (!string.IsNullOrEmpty(parentItem.contributor))
									{
										privilege = this.FC.GetRightFromEntityMode(parentItem.contributor_contributor, parentItem.contributor_teamMember);
									}
									else
									{
										privilege = this.FC.GetRightFromPrivilege(parentItem.Privilege, parentItem.userId);
									}
								}
							}
							catch
							{
							}
							if (parentItem != null || parentRetry > 3)
							{
								break;
							}
							Task.Delay(20);
						}
						if (item.type == "FILE")
						{
							// 128 and 16 are the Windows normal-file and directory attribute
							// values, and bit 1 is read-only.
							e.Attributes = 128L;
							// A parent owned by the running user is judged by CanWrite and
							// CanDelete. A parent owned by anyone else is judged by the T
							// variants. Lacking either right makes the file read-only.
							if (parentItem.userId.ToLower() == Form1.RuningUserID.ToLower())
							{
								if (!privilege.CanWrite || !privilege.CanDelete)
								{
									e.Attributes |= 1L;
								}
							}
							else if (!privilege.CanWriteT || !privilege.CanDeleteT)
							{
								e.Attributes |= 1L;
							}
						}
						else
						{
							e.Attributes = 16L;
						}
						e.CreationTime = item.FileTimeC;
						e.LastAccessTime = item.FileTimeM;
						e.LastWriteTime = item.FileTimeM;
						// Folders report an AllocationSize of 0 and leave Size untouched. Files
						// report only Size, taken from the cached item.
						if (item.type == "FOLDER")
						{
							e.AllocationSize = 0L;
						}
						else
						{
							e.Size = item.size;
						}
						if (this.stringDebug > 0)
						{
							log.writeLog2("GetFileInformation :" + e.FileName + ", AllocationSize = " + e.AllocationSize.ToString(), false);
						}
					}
				}
				catch (Exception ex)
				{
					QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR2:" + ex.Message);
					// Returns without the closing log line. FileExists keeps whatever value was
					// set before the failure.
					return;
				}
				QAL.Add_QuickLOG(">> CbFsGetFileInfo - " + e.FileName + "   End. exist:" + e.FileExists.ToString());
			}
			catch (Exception ex2)
			{
				QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR1:" + ex2.Message);
				QAL.Add_QuickLOG(">> CbFsGetFileInfo - ERR1:" + ex2.Message);
			}
		}

		private bool isVirusFile(string filename)
		{
			return false;
		}

		/// <summary>
		/// Returns the milliseconds since 1970-01-01, rounded through Convert.ToInt64 and returned
		/// as a double. The DateTime kind is not checked, so callers pass UtcNow to get a UTC-based
		/// value.
		/// </summary>
		public static double GetTimestamp(DateTime now)
		{
			DateTime dateTime = new DateTime(1970, 1, 1);
			return Convert.ToInt64(now.Subtract(dateTime).TotalMilliseconds);
		}

		/// <summary>
		/// Keys the HMAC with the UTF-8 bytes of key and hashes the UTF-8 bytes of input. It then
		/// Base64-encodes the digest and URL-encodes the result with upper-case escapes.
		/// </summary>
		public static string doHMacSH1(string input, string key)
		{
			string result = "";
			using (HMACSHA1 hmacsha = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
			{
				byte[] inArray = hmacsha.ComputeHash(Encoding.UTF8.GetBytes(input));
				result = Form1.UrlEncodeUpperCase(Convert.ToBase64String(inArray));
			}
			return result;
		}

		public static string UrlEncodeUpperCase(string value)
		{
			// HttpUtility.UrlEncode writes lower-case hex escapes such as "%2b" and turns spaces
			// into "+". The regex upper-cases only the escapes, giving "%2B".
			value = HttpUtility.UrlEncode(value);
			return Regex.Replace(value, "(%[0-9a-f][0-9a-f])", (Match match) => match.ToString().ToUpper());
		}

		/// <summary>
		/// Builds the base string "nonce=T&amp;signature_method=HMAC-SHA1&amp;timestamp=T" with the
		/// same millisecond timestamp T as the nonce. The whole base string is URL-encoded, signed
		/// with stringProgKey, and wrapped in a quoted, comma-separated header of method,
		/// timestamp, nonce and signature.
		/// </summary>
		public string makeAuthorizeString()
		{
			string signatureMethod = "HMAC-SHA1";
			string timestamp = Convert.ToString(Form1.GetTimestamp(DateTime.UtcNow));
			string nonce = timestamp;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("nonce=").Append(nonce).Append("&signature_method=").Append(signatureMethod).Append("&timestamp=").Append(timestamp);
			string signature = Form1.doHMacSH1(Form1.UrlEncodeUpperCase(stringBuilder.ToString()), Form1.stringProgKey);
			StringBuilder stringBuilder2 = new StringBuilder();
			stringBuilder2.Append("signature_method=\"").Append(signatureMethod).Append("\",").Append("timestamp=\"").Append(timestamp).Append("\",").Append("nonce=\"").Append(nonce).Append("\",").Append("signature=\"").Append(signature).Append("\"");
			// Removes every backslash from the finished header text.
			return stringBuilder2.ToString().Replace("\\", "");
		}

		/// <summary>
		/// Returns the string SID of the first token group whose attributes contain every bit of
		/// the mask below, or an empty string if no group matches. A zero token means the current
		/// process identity is used.
		/// </summary>
		public static string GetLogonId(IntPtr inToken, bool flag)
		{
			int length = 0;
			bool success = false;
			IntPtr buffer;
			if (inToken == IntPtr.Zero)
			{
				log.writeLog2("GetLogonId inToken Zero", false);
				// Uses the two-call pattern. The first call, with a null buffer, only fills
				// length. The second fills a buffer allocated to that size.
				success = GetTokenInformation(WindowsIdentity.GetCurrent().Token, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, length, ref length);
				buffer = Marshal.AllocHGlobal(length);
				success = GetTokenInformation(WindowsIdentity.GetCurrent().Token, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, buffer, length, ref length);
			}
			else
			{
				log.writeLog2("GetLogonId inToken not Zero", false);
				success = GetTokenInformation(inToken, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, length, ref length);
				buffer = Marshal.AllocHGlobal(length);
				success = GetTokenInformation(inToken, Form1.TOKEN_INFORMATION_CLASS.TokenGroups, buffer, length, ref length);
			}
			// Only the second call's result is checked. On failure the buffer is freed and an
			// empty string is returned.
			if (!success)
			{
				Marshal.FreeHGlobal(buffer);
				return string.Empty;
			}
			string result = string.Empty;
			Form1.TOKEN_GROUPS tokenGroups = (Form1.TOKEN_GROUPS)Marshal.PtrToStructure(buffer, typeof(Form1.TOKEN_GROUPS));
			int structSize = Marshal.SizeOf(default(Form1.SID_AND_ATTRIBUTES));
			for (int i = 0; i < tokenGroups.GroupCount; i++)
			{
				// IntPtr.Size skips the GroupCount field, which is padded to pointer width before
				// the array. Entry i follows at i * structSize, so with 8-byte pointers and
				// 16-byte entries, entry 2 starts 40 bytes in.
				Form1.SID_AND_ATTRIBUTES sidAndAttributes = (Form1.SID_AND_ATTRIBUTES)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * structSize + IntPtr.Size), typeof(Form1.SID_AND_ATTRIBUTES));
				if ((sidAndAttributes.Attributes & 3221225472L) == 3221225472L)
				{
					// With flag set, the SID string comes through an out pointer that must be
					// released with LocalFree, and a conversion failure is not checked. Without
					// flag, the ref-string overload is used and a failure throws the Win32 error
					// message.
					if (flag)
					{
						IntPtr sidStringPtr = IntPtr.Zero;
						ConvertSidToStringSid(sidAndAttributes.Sid, out sidStringPtr);
						result = Marshal.PtrToStringAuto(sidStringPtr);
						LocalFree(sidStringPtr);
						break;
					}
					string str = "";
					if (!ConvertSidToStringSid(sidAndAttributes.Sid, ref str))
					{
						throw new Exception(new Win32Exception(Marshal.GetLastWin32Error()).Message);
					}
					result = str;
					break;
				}
			}
			Marshal.FreeHGlobal(buffer);
			return result;
		}

		/// <summary>
		/// Despite its name, pToken is a process handle: its token is opened with access mask 8 and
		/// handed to ProcessTokenToSid. On success the caller owns SID and must release it with
		/// Marshal.FreeHGlobal. Any exception gives false with SID left zero.
		/// </summary>
		public static bool DumpUserInfo(IntPtr pToken, out IntPtr SID)
		{
			int desiredAccess = 8;
			IntPtr tokenHandle = IntPtr.Zero;
			bool result = false;
			SID = IntPtr.Zero;
			try
			{
				if (OpenProcessToken(pToken, desiredAccess, ref tokenHandle))
				{
					result = Form1.ProcessTokenToSid(tokenHandle, out SID);
					CloseHandle(tokenHandle);
				}
				return result;
			}
			catch
			{
				return false;
			}
		}

		private static bool ProcessTokenToSid(IntPtr token, out IntPtr SID)
		{
			Form1.TOKEN_USER tokenUser;
			// A fixed 256-byte buffer is used. If the token's user data needs more,
			// GetTokenInformation fails and false is returned.
			IntPtr buffer = Marshal.AllocHGlobal(256);
			SID = IntPtr.Zero;
			bool result;
			try
			{
				int length = 256;
				bool success = GetTokenInformation(token, Form1.TOKEN_INFORMATION_CLASS.TokenUser, buffer, length, ref length);
				if (success)
				{
					tokenUser = (Form1.TOKEN_USER)Marshal.PtrToStructure(buffer, typeof(Form1.TOKEN_USER));
					// Copies the SID into its own HGlobal block through SecurityIdentifier,
					// because tokenUser.User.Sid points into buffer, which the finally block
					// frees.
					SecurityIdentifier sidCopy = new SecurityIdentifier(tokenUser.User.Sid);
					byte[] sidBytes = new byte[sidCopy.BinaryLength];
					sidCopy.GetBinaryForm(sidBytes, 0);
					SID = Marshal.AllocHGlobal(sidBytes.Length);
					Marshal.Copy(sidBytes, 0, SID, sidBytes.Length);
				}
				result = success;
			}
			catch
			{
				result = false;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			return result;
		}

		/// <summary>
		/// Returns the process name, or "Unknown" if any step throws. SID stays empty when the
		/// token cannot be read. The SID pointer from DumpUserInfo is freed here after conversion.
		/// </summary>
		public static string ExGetProcessInfoByPID(int PID, out string SID)
		{
			IntPtr sidPtr = IntPtr.Zero;
			SID = string.Empty;
			string processName;
			try
			{
				Process processById = Process.GetProcessById(PID);
				IntPtr handle = processById.Handle;
				if (Form1.DumpUserInfo(handle, out sidPtr))
				{
					ConvertSidToStringSid(sidPtr, ref SID);
					Marshal.FreeHGlobal(sidPtr);
				}
				processName = processById.ProcessName;
			}
			catch
			{
				processName = "Unknown";
			}
			return processName;
		}

		/// <summary>
		/// Resolves a string SID to "DOMAIN\account". The first LookupAccountSid call runs with
		/// zero lengths only to learn the buffer sizes. The builders are then created at those
		/// sizes for the second call. Failure of the conversion or of the second lookup throws the
		/// Win32 error message.
		/// </summary>
		public static string GetName(string sid)
		{
			IntPtr sidPtr = IntPtr.Zero;
			int nameLength = 0;
			int domainLength = 0;
			StringBuilder domainName = new StringBuilder();
			StringBuilder accountName = new StringBuilder();
			if (!ConvertStringSidToSid(sid, ref sidPtr))
			{
				int lastWin32Error = Marshal.GetLastWin32Error();
				Marshal.FreeHGlobal(sidPtr);
				throw new Exception(new Win32Exception(lastWin32Error).Message);
			}
			int sidUse;
			LookupAccountSid(null, sidPtr, accountName, ref nameLength, domainName, ref domainLength, out sidUse);
			domainName = new StringBuilder(domainLength);
			accountName = new StringBuilder(nameLength);
			if (!LookupAccountSid(null, sidPtr, accountName, ref nameLength, domainName, ref domainLength, out sidUse))
			{
				int lastWin32Error2 = Marshal.GetLastWin32Error();
				Marshal.FreeHGlobal(sidPtr);
				throw new Exception(new Win32Exception(lastWin32Error2).Message);
			}
			Marshal.FreeHGlobal(sidPtr);
			return domainName.ToString() + "\\" + accountName.ToString();
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			ClientSize = new Size(282, 253);
			Name = "Form1";
			ResumeLayout(false);
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing the form unmounts the virtual drive.
			this.Unmount_RemoteDrive();
		}

		private static string versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();

		/// <summary>
		/// The per-user application data folder with a RemoteDrive subfolder and a trailing
		/// backslash, so file names can be appended directly.
		/// </summary>
		private static string dataProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RemoteDrive\\";

		internal static string rootPath = "";

		internal static string serviceGatewayURL = "";

		internal static string servicePortalURL = "https://portal01.clouddisk.example/";

		internal static string fileRelayURL = "";

		internal static string infoRelayURL = "";

		internal static string webRelayURL = "";

		internal static string navigateURL = "https://www.clouddisk.example";

		internal static string RuningUserID = "";

		internal static string userPassword = "";

		internal static string userLanguage = "en_US";

		internal static string encryptedAPI = "";

		/// <summary>
		/// The shared token. CbFsGetFileInfo uses it for the running user and as the fallback when
		/// no per-user token is returned.
		/// </summary>
		private static Form1.requestToken_return tokenReturn;

		internal static string etagString = "";

		internal static string packageDisplay = "";

		/// <summary>
		/// Fixed capacities: 100 entries each for file ids and display names, and 1000 for pending
		/// deletions.
		/// </summary>
		internal static string[] fileIDList = new string[100];

		internal static string[] fileDisplayList = new string[100];

		internal static string[] toBeDeleted = new string[1000];

		internal static int fileListCount = 0;

		private static object locker1 = new object();

		private static object locker2 = new object();

		internal static int realTrunkSize = 256;

		/// <summary>
		/// The Unix epoch. CbFsGetFileInfo adds its ticks when turning cached second counts into
		/// DateTime values.
		/// </summary>
		internal static DateTime unix_start_time = new DateTime(1970, 1, 1, new GregorianCalendar());

		internal static int packageQuota = 0;

		internal static long lastActionTime = 0L;

		internal static long lastActionDelta = 0L;

		internal static long lastActionLength = 0L;

		internal static string lastActionCommand = "";

		public static string commandFilePath = "";

		internal static string sequenceID_O = "YOUR_PRIVATE_SID";

		internal static string stringProgKey_O = "YOUR_PRIVATE_PROGRAM_KEY_HERE";

		internal static string sequenceID_N = "YOUR_PUBLIC_SID";

		internal static string stringProgKey_N = "YOUR_PUBLIC_PROGRAM_KEY_HERE";

		private static int inisPrivate = -1;

		private static bool RunIt = true;

		/// <summary>
		/// Static initializers run in textual order. inLastActionC must be created before InfoRelay
		/// receives it, and inInfoRelayC before DeleteEventHandler receives it; reordering these
		/// lines would pass null.
		/// </summary>
		private static LastAction inLastActionC = new LastAction();

		private static InfoRelay inInfoRelayC = new InfoRelay(ref Form1.inLastActionC);

		private static DeleteEventHandler DeleteEH = new DeleteEventHandler(ref Form1.inInfoRelayC);

		private static JustDeleteItemHandler JustDeleteH = new JustDeleteItemHandler();

		private static SortedList itemList = new SortedList();

		private static SortedList itemListFO = new SortedList();

		private static Hashtable PFolderChilditemList = new Hashtable();

		/// <summary>
		/// The initial FileTimeM and FileTimeC of every new itemStorage, shown until
		/// CbFsGetFileInfo overwrites them.
		/// </summary>
		private static DateTime default_access_time = new DateTime(2008, 5, 1, new GregorianCalendar());

		private static string SystemManufacturer = "";

		private static string SystemModel = "";

		private static SortedList<string, Form1.PropFind_Info> inPropFind_Temp = new SortedList<string, Form1.PropFind_Info>();

		/// <summary>
		/// The cached record for one path. Dispose is a plain method, not IDisposable. It disposes
		/// and nulls the three buffers and blanks the main string fields, each step guarded so one
		/// failure does not stop the rest.
		/// </summary>
		public class itemStorage
		{
			public void Dispose()
			{
				if (this.cryptBuffer != null)
				{
					try
					{
						this.cryptBuffer.Dispose();
						this.cryptBuffer = null;
					}
					catch
					{
					}
				}
				if (this.readBuffer != null)
				{
					try
					{
						this.readBuffer.Dispose();
						this.readBuffer = null;
					}
					catch
					{
					}
				}
				if (this.writeBuffer != null)
				{
					try
					{
						this.writeBuffer.Dispose();
						this.writeBuffer = null;
					}
					catch
					{
					}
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

			/// <summary>
			/// Compared with "FILE" and "FOLDER" in CbFsGetFileInfo. Any other value gets directory
			/// attributes but is sized like a file.
			/// </summary>
			public string type = "";

			public string id = "";

			public string replica_ID = "";

			public string parentFolderid = "";

			public string userId = "";

			public string NameInServer = "";

			public string localPath1 = "";

			public string localPath2 = "";

			public long replica_Read_Count = 0L;

			public long replica_Write_Count = 0L;

			public long size = 0L;

			public long lastAccessTime = 0L;

			/// <summary>
			/// Seconds since 1970-01-01, as are lastmodifiedtime below. CbFsGetFileInfo converts
			/// both into FileTimeC and FileTimeM.
			/// </summary>
			public long createdtime = 0L;

			public long lastmodifiedtime = 0L;

			public string lastestChecksum = "";

			public string LastOpUserName = "";

			public DateTime FileTimeM = Form1.default_access_time;

			public DateTime FileTimeC = Form1.default_access_time;

			public string isEncrypted = "";

			public string isSharing = "";

			public string folderBrowseCache = "";

			public string getentryinfoBrowseCache = "";

			public string contributor = "";

			public string contributor_contributor = "";

			public string contributor_teamMember = "";

			public string Privilege = "";

			public bool OpenFileAccess_isWrite = false;

			public bool isSequentialWrite = false;

			public long Filesizelimit = -1L;

			public HttpWebRequest SequentialWriteWebrequest = null;

			public long isSequentialWriteCurrentPosition = 0L;

			public MemoryStream writeBuffer = new MemoryStream();

			public MemoryStream readBuffer = new MemoryStream();

			public MemoryStream cryptBuffer = new MemoryStream();

			public long RandomWrite_HadWriteSize = 0L;

			public int FileReplaceStatus = 0;

			public string hashedFileName = "";

			public InfoRelay.RestBrowsefolder_Return folderBrowseCache_Rest = null;

			public bool isRootFolderisG = false;

			public long lastFileOpenTime = 0L;

			public long lastFolderBrowseTime = 0L;

			public ulong infoid = 0UL;

			public long readBufferOffset = 0L;

			public ulong readBufferInfoID = 0UL;

			public bool isFileOpen = false;

			public bool isFileJustCreate = false;
		}

		/// <summary>
		/// Triple DES with PKCS7 padding over whole byte arrays. Each method returns null only on
		/// CryptographicException; other exceptions, such as a null data array, reach the caller.
		/// </summary>
		public class Des3
		{
			public static byte[] Des3EncodeCBC(byte[] key, byte[] iv, byte[] data)
			{
				byte[] result;
				try
				{
					MemoryStream memoryStream = new MemoryStream();
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
					tripleDESCryptoServiceProvider.Mode = CipherMode.CBC;
					tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
					CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDESCryptoServiceProvider.CreateEncryptor(key, iv), CryptoStreamMode.Write);
					cryptoStream.Write(data, 0, data.Length);
					cryptoStream.FlushFinalBlock();
					byte[] encrypted = memoryStream.ToArray();
					cryptoStream.Close();
					memoryStream.Close();
					result = encrypted;
				}
				catch (CryptographicException ex)
				{
					Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
					result = null;
				}
				return result;
			}

			public static byte[] Des3DecodeCBC(byte[] key, byte[] iv, byte[] data)
			{
				byte[] result;
				try
				{
					MemoryStream stream = new MemoryStream(data);
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
					tripleDESCryptoServiceProvider.Mode = CipherMode.CBC;
					tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
					CryptoStream cryptoStream = new CryptoStream(stream, tripleDESCryptoServiceProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
					MemoryStream plain = new MemoryStream();
					cryptoStream.CopyTo(plain);
					result = plain.ToArray();
				}
				catch (CryptographicException ex)
				{
					Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
					result = null;
				}
				return result;
			}

			public static byte[] Des3EncodeECB(byte[] key, byte[] iv, byte[] data)
			{
				byte[] result;
				try
				{
					MemoryStream memoryStream = new MemoryStream();
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
					// ECB mode does not use an IV, so iv has no effect on the output of this
					// method or of Des3DecodeECB.
					tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
					tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
					CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDESCryptoServiceProvider.CreateEncryptor(key, iv), CryptoStreamMode.Write);
					cryptoStream.Write(data, 0, data.Length);
					cryptoStream.FlushFinalBlock();
					byte[] encrypted = memoryStream.ToArray();
					cryptoStream.Close();
					memoryStream.Close();
					result = encrypted;
				}
				catch (CryptographicException ex)
				{
					Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
					result = null;
				}
				return result;
			}

			public static byte[] Des3DecodeECB(byte[] key, byte[] iv, byte[] data)
			{
				byte[] result;
				try
				{
					MemoryStream stream = new MemoryStream(data);
					TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
					tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
					tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
					CryptoStream cryptoStream = new CryptoStream(stream, tripleDESCryptoServiceProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
					MemoryStream plain = new MemoryStream();
					cryptoStream.CopyTo(plain);
					result = plain.ToArray();
				}
				catch (CryptographicException ex)
				{
					Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
					result = null;
				}
				return result;
			}
		}

		public static class Utils
		{
			/// <summary>
			/// Loopback addresses always pass. Otherwise the dotted IPv4 text of each address
			/// becomes a big-endian uint, and the range is inclusive at both ends. This works only
			/// for text with four dotted parts.
			/// </summary>
			public static bool IsInRange(IPAddress source, IPAddress start, IPAddress end)
			{
				return IPAddress.IsLoopback(source) || (IpInUint(source.ToString().Split(new char[]
				{
					'.'
				})) >= IpInUint(start.ToString().Split(new char[]
				{
					'.'
				})) && IpInUint(source.ToString().Split(new char[]
				{
					'.'
				})) <= IpInUint(end.ToString().Split(new char[]
				{
					'.'
				})));
			}

			private static uint IpInUint(string[] s)
			{
				return Convert.ToUInt32(s[0]) << 24 | Convert.ToUInt32(s[1]) << 16 | Convert.ToUInt32(s[2]) << 8 | Convert.ToUInt32(s[3]);
			}
		}

		public class FileInformation
		{
			public FileAttributes Attributes;

			public DateTime CreationTime;

			public DateTime LastAccessTime;

			public DateTime LastWriteTime;

			public long Length;

			public string FileName;
		}

		public partial class OP_FItem
		{
			/// <summary>
			/// Keeps references to the lists passed in, not copies, so changes made here are seen
			/// by every other holder of the same lists.
			/// </summary>
			public OP_FItem(ref SortedList initemList_FI, ref SortedList initemList_FO, ref Hashtable inPFolderChilditemList)
			{
				this.itemList_DE_FI = initemList_FI;
				this.itemList_DE_FO = initemList_FO;
				this.PFolderChilditemList_DE = inPFolderChilditemList;
			}

			/// <summary>
			/// Normalizes a path into the key form used by both lists: forward slashes become
			/// backslashes, the text is trimmed and lower-cased, and one trailing backslash is
			/// dropped. "/Docs/Report/" becomes "\docs\report". The root "\" is returned unchanged,
			/// and null or empty input gives "".
			/// </summary>
			public string OP_Fitem_PathFix(string inPath)
			{
				if (string.IsNullOrEmpty(inPath))
				{
					return "";
				}
				// Under Mono with MONO_IOMAP, Path.GetDirectoryName gives "/" separators.
				inPath = inPath.Replace('/', '\\');
				if (inPath == "\\")
				{
					return inPath;
				}
				string path = inPath.Trim().ToLower(CultureInfo.InvariantCulture);
				if (string.IsNullOrEmpty(path))
				{
					return "";
				}
				if (path.EndsWith("\\"))
				{
					path = path.Substring(0, path.Length - 1);
				}
				return path;
			}

			private void OP_Fitem_ClearErrData()
			{
				try
				{
					// Walks from the end so RemoveAt does not shift entries not yet visited.
					// Entries with a null value or an empty key are removed.
					for (int i = this.itemList_DE_FI.Count - 1; i >= 0; i--)
					{
						if (this.itemList_DE_FI.GetByIndex(i) == null)
						{
							this.itemList_DE_FI.RemoveAt(i);
						}
						else if (string.IsNullOrEmpty((string)this.itemList_DE_FI.GetKey(i)))
						{
							this.itemList_DE_FI.RemoveAt(i);
						}
					}
				}
				catch (Exception)
				{
				}
				try
				{
					for (int j = this.itemList_DE_FO.Count - 1; j >= 0; j--)
					{
						if (this.itemList_DE_FO.GetByIndex(j) == null)
						{
							this.itemList_DE_FO.RemoveAt(j);
						}
						else if (string.IsNullOrEmpty((string)this.itemList_DE_FO.GetKey(j)))
						{
							this.itemList_DE_FO.RemoveAt(j);
						}
					}
				}
				catch (Exception)
				{
				}
			}

			/// <summary>
			/// Normalizes the path, then checks both lists: file only gives file, folder only gives
			/// folder, and both gives both. A None result is retried up to six attempts in all
			/// before None is returned.
			/// </summary>
			public OP_FItem.OP_FitemType OP_Fitem_Type(string FPath)
			{
				FPath = this.OP_Fitem_PathFix(FPath);
				OP_FItem.OP_FitemType result = OP_FItem.OP_FitemType.None;
				int attempts = 0;
				while (result == OP_FItem.OP_FitemType.None)
				{
					attempts++;
					try
					{
						if (this.itemList_DE_FI.ContainsKey(FPath))
						{
							result = OP_FItem.OP_FitemType.file;
						}
						if (this.itemList_DE_FO.ContainsKey(FPath))
						{
							if (result == OP_FItem.OP_FitemType.file)
							{
								result = OP_FItem.OP_FitemType.both;
							}
							else
							{
								result = OP_FItem.OP_FitemType.folder;
							}
						}
					}
					catch (Exception ex)
					{
						log.writeLog2("OP_Fitem_Type err:" + ex.Message, true);
					}
					if (result == OP_FItem.OP_FitemType.file || result == OP_FItem.OP_FitemType.folder || result == OP_FItem.OP_FitemType.both || attempts > 5)
					{
						break;
					}
					Task.Delay(20);
				}
				return result;
			}

			public void OP_Fitem_Move(string FPath, string FPathNew, bool isFile)
			{
				FPath = this.OP_Fitem_PathFix(FPath);
				FPathNew = this.OP_Fitem_PathFix(FPathNew);
				if (isFile)
				{
					// A file is moved only if it exists under the old key. Any item already at the
					// new key is dropped first, because SortedList.Add throws on a duplicate key.
					if (this.itemList_DE_FI.ContainsKey(FPath))
					{
						Form1.itemStorage value = (Form1.itemStorage)this.itemList_DE_FI[FPath];
						this.itemList_DE_FI.Remove(FPath);
						if (this.itemList_DE_FI.ContainsKey(FPathNew))
						{
							this.itemList_DE_FI.Remove(FPathNew);
						}
						this.itemList_DE_FI.Add(FPathNew, value);
						return;
					}
				}
				else
				{
					// Keys are copied to an array first because entries are added and removed
					// while iterating.
					object[] keys = new object[this.itemList_DE_FO.Keys.Count];
					this.itemList_DE_FO.Keys.CopyTo(keys, 0);
					foreach (object folderKeyObject in keys)
					{
						try
						{
							string folderKey = (string)folderKeyObject;
							// Matches the folder itself and its descendants. The prefix check adds
							// a backslash, so "\a" matches "\a\b" but not "\ab".
							if (folderKey.ToLower(CultureInfo.InvariantCulture) == FPath.ToLower(CultureInfo.InvariantCulture) || folderKey.ToLower(CultureInfo.InvariantCulture).StartsWith(FPath.ToLower(CultureInfo.InvariantCulture) + "\\"))
							{
								Form1.itemStorage folderItem = (Form1.itemStorage)this.itemList_DE_FO[folderKey];
								string newFolderKey = folderKey;
								// Rewrites the key by replacing the old path text, so moving "\a"
								// to "\c" turns "\a\b" into "\c\b". Any existing entry at the new
								// key is removed, then the item is added under the new key and the
								// old key is removed.
								newFolderKey = newFolderKey.Replace(FPath.ToLower(CultureInfo.InvariantCulture), FPathNew.ToLower(CultureInfo.InvariantCulture));
								if (this.itemList_DE_FO.Contains(newFolderKey.ToLower(CultureInfo.InvariantCulture)))
								{
									this.OP_Fitem_Remove(newFolderKey);
								}
								this.OP_Fitem_Add(newFolderKey, folderItem, false);
								this.OP_Fitem_Remove(folderKey);
							}
						}
						catch
						{
						}
					}
					// Files under the moved folder are re-keyed the same way, so the file list
					// follows the folder list.
					keys = new object[this.itemList_DE_FI.Keys.Count];
					this.itemList_DE_FI.Keys.CopyTo(keys, 0);
					foreach (object fileKeyObject in keys)
					{
						try
						{
							string fileKey = (string)fileKeyObject;
							if (fileKey.ToLower(CultureInfo.InvariantCulture) == FPath.ToLower(CultureInfo.InvariantCulture) || fileKey.ToLower(CultureInfo.InvariantCulture).StartsWith(FPath.ToLower(CultureInfo.InvariantCulture) + "\\"))
							{
								Form1.itemStorage fileItem = (Form1.itemStorage)this.itemList_DE_FI[fileKey];
								string newFileKey = fileKey;
								newFileKey = newFileKey.Replace(FPath.ToLower(CultureInfo.InvariantCulture), FPathNew.ToLower(CultureInfo.InvariantCulture));
								if (this.itemList_DE_FI.Contains(newFileKey.ToLower(CultureInfo.InvariantCulture)))
								{
									this.OP_Fitem_Remove(newFileKey);
								}
								this.OP_Fitem_Add(newFileKey, fileItem, true);
								this.OP_Fitem_Remove(fileKey);
							}
						}
						catch
						{
						}
					}
				}
			}

			private SortedList itemList_DE_FI;

			private SortedList itemList_DE_FO;

			private Hashtable PFolderChilditemList_DE;
		}
	}
}
