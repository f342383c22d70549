/*
 * Moves files between the local disk and a web relay over HTTP. uploadAFile runs the whole upload
 * in one call: hash the file, call init, send any bytes the relay still lacks, then call finish.
 * uploadAFile_init and uploadAFile_finish split that exchange in two and pass the transaction id
 * and checksum between them through private fields. Each request builder rebuilds the same cookie
 * and x-asc headers from SAPIDATA and the lastAction fields, and several builders update those
 * fields after a reply. Proxy choice, progress, indexing status and pending transaction ids are
 * all kept in per-user registry keys.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Web;
using Microsoft.Win32;
using callback;

namespace Obsaza.Utility
{
	/// <summary>
	/// Holds one transfer's settings in public fields that the caller fills in before it calls a
	/// transfer method. Results come back through returnResponseXML, return values and registry
	/// values rather than through exceptions.
	/// </summary>
	class webUpload
	{
		/// <summary>
		/// Supplies the version, device maker, device model and sequence id placed in every
		/// request's cookie and x-asc headers. These are read again each time a request is built.
		/// </summary>
		private RalvoRio.SAPI_Data SAPIDATA;
		/// <summary>
		/// Epoch used to turn DateTime.Now into whole seconds for lastActionTime. Because Now is
		/// local time, the stored count follows the local wall clock.
		/// </summary>
		private System.DateTime unix_start_time = new System.DateTime(1970, 1, 1);
		/// <summary>
		/// Number of extra init and resume attempts after a failing relay status. In postData it
		/// bounds tryCount &lt;= max, so 5 allows six attempts.
		/// </summary>
		public int command4901RetryMax = 5;
		/// <summary>
		/// Seconds slept before each retry; 3 becomes Thread.Sleep(3000).
		/// </summary>
		public int command4901RetryInt = 3;
		/// <summary>
		/// Status codes that stop the retry loops at once, each written in angle brackets. Status
		/// 214 stops retrying only if this string contains "&lt;214&gt;". An empty status forms the
		/// token "&lt;&gt;".
		/// </summary>
		public string command4901RetryNot = "";
		public string downloadPath = "";
		public string downloadFileID = "";
		/// <summary>
		/// Set to 100 by UploadFileEx and by UploadBinaryFile's general exception path.
		/// </summary>
		public int progressValue = 0;
		/// <summary>
		/// Result of the last upload call. It holds the relay's XML, a locally built finish reply
		/// for a dedup hit, "&lt;status&gt;999&lt;/status&gt;" for a failed resume, or an empty
		/// string.
		/// </summary>
		public string returnResponseXML = "";
		public string fileName = "";
		public string parentFolderID = "";
		/// <summary>
		/// Session token sent as tk. downloadFile and getCurrentFileID return early when it is
		/// empty.
		/// </summary>
		public string tokenString = "";
		public string webRelayURL = "";
		public string infoRelayURL = "";
		public string attributeString = "";
		/// <summary>
		/// Id of the remote file being replaced. Empty or "system.new" marks a new file; only other
		/// values send fi and lsg. A 214 init reply refreshes it through getCurrentFileID.
		/// </summary>
		public string fileID = "";
		/// <summary>
		/// filePath is the file that is hashed, measured and read. originalFilePath keys the stored
		/// transaction, appears in logs, and is checked for existence while bytes are sent.
		/// </summary>
		public string filePath = "";
		public string originalFilePath = "";
		public string userID = "";
		/// <summary>
		/// Sent URL-encoded as the na parameter of init.
		/// </summary>
		public string base64FileName = "";
		private string etagString = "";

		/// <summary>
		/// Describe the previous request and go into the next request's cookie as a, t, d and l.
		/// postData, UploadBinaryFile and downloadFileFromWeb set them after they read a reply.
		/// </summary>
		public string lastActionCommand = "";
		public long lastActionTime;
		public long lastActionDelta;
		public long lastActionLength;
		public bool isFileDedup = false;
		public int specialFolderListCount = 0;
		public string mainSyncFolderPath = "";
		public string[] specialFolderLastChangeSeq = new string[100];
		public string[] specialFolderIDList = new string[100];
		public string[] specialFolderDisplayList = new string[100];
		public string[] specialFolderLocalPathList = new string[100];

		public string SystemManufacturer = "";
		public string SystemModel = "";
		/// <summary>
		/// When set, every upload request carries an Authorization header from makeAuthorizeString,
		/// and init adds igw=1 to the shared URL suffix.
		/// </summary>
		public bool isgroupaware;
		/// <summary>
		/// Key for the HMAC-SHA1 signature in the Authorization header.
		/// </summary>
		public string stringProgKey = "";
		/// <summary>
		/// Skips hashing: the literal PassSHA512 is sent as sg, and uploadAFile's finish call adds
		/// efu=0.
		/// </summary>
		public bool commandPassSHA512 = false;
		/// <summary>
		/// Replaced on each AddProxyToWebClient call that picks a proxy.
		/// </summary>
		private WebProxy WebClientproxy;
		/// <summary>
		/// Process-wide cache for GetWindowsVersionName; it stays empty until a registry read
		/// succeeds.
		/// </summary>
		private static string nowSystemWinVersionName = "";
		/// <summary>
		/// These three fields carry state from uploadAFile_init to uploadAFile_finish on the same
		/// instance: the transaction id, the latest checksum, and a tick count that takes the place
		/// of the hash in the transaction key name.
		/// </summary>
		private string ftpTransactionID = "";
		private string ftpLastestChecksum = "";
		private string ftpUploadRID = "";
		public bool isBackup;
		public bool isLostFile;
		/// <summary>
		/// Values above 2 log the resume URL with the token masked.
		/// </summary>
		public int stringDebug;
		/// <summary>
		/// Keeps the SAPI_Data for building headers; no request is made until a transfer method is
		/// called.
		/// </summary>
		public webUpload(ref RalvoRio.SAPI_Data inSAPIDATA)
		{
			this.SAPIDATA = inSAPIDATA;
		}
		/// <summary>
		/// Raised through OnStatus2 when getCurrentFileID gets status 2. The args carry the API
		/// URL, the source file name and the user id.
		/// </summary>
		public delegate void ThresholdReachedEventHandlerWU(object sender, ThresholdReachedEventArgsWU e);
		public event ThresholdReachedEventHandlerWU ThresholdReached;
		/// <summary>
		/// Does nothing when no handler is attached.
		/// </summary>
		protected virtual void OnStatus2(ThresholdReachedEventArgsWU e)
		{
			if (this.ThresholdReached != null)
				this.ThresholdReached(this, e);
		}

		/// <summary>
		/// Sets HWR.Proxy from the RemoteDrive settings. UseProxy "Y" builds an http proxy from
		/// ProxyUrl and ProxyPort with optional credentials. "A" follows the Windows Internet
		/// Settings. Any other value, including a missing one, means a direct connection. The
		/// upload methods call this before every DownloadString, so each retry reads the settings
		/// again.
		/// </summary>
		public void AddProxyToWebClient(ref WebClient HWR)
		{
			RegistryKey key;
			string bUseProxy = "";
			string sProxyUId = "";
			string sProxyPassword = "";
			string sProxyUrl = "";
			string sProxyPort = "";
			string sProxyDomain = "";
			// Reads the RemoteDrive subkey, as the other request builders in this class do.
			key = (Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive"));
			try
			{
				// The parsed speed is discarded. A non-numeric value still throws, which sends
				// control to the catch and to automatic mode.
				Convert.ToInt32((string)key.GetValue("UploadSpeedInKbps"));
				bUseProxy = (string)key.GetValue("UseProxy");
				sProxyUId = (string)key.GetValue("ProxyUID");
				sProxyPassword = (string)key.GetValue("ProxyPassword");
				sProxyUrl = (string)key.GetValue("ProxyUrl");
				sProxyPort = (string)key.GetValue("ProxyPort");
			}
			catch
			{
				// Any failure while reading the settings falls back to automatic detection.
				bUseProxy = "A";
				sProxyUId = "";
				sProxyPassword = "";
				sProxyUrl = "";
				sProxyPort = "";
			}
			if (bUseProxy == "Y")
			{
				// This is a process-wide switch. It turns off the Expect: 100-continue handshake
				// for every later request, not only this client.
				System.Net.ServicePointManager.Expect100Continue = false;
				string strProxyUrl = "http://" + sProxyUrl + ":" + sProxyPort + "/";
				WebClientproxy = new WebProxy(strProxyUrl);
				if (sProxyUId.Length > 0)
				{
					NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
					if (sProxyDomain.Length > 0)
					{
						nc.Domain = sProxyDomain;
					}
					WebClientproxy.Credentials = nc;
				}
				HWR.Proxy = WebClientproxy;
			}
			else if (bUseProxy == "A")
			{
				Microsoft.Win32.RegistryKey IEKey;
				int IEProxy = 0;
				string IEProxyUrl = "";
				// CreateSubKey opens the key or creates it. A missing ProxyEnable value makes the
				// int cast throw, which lands in the catch and means no proxy.
				IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
				try
				{
					IEProxy = (int)IEKey.GetValue("ProxyEnable");
					IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
					// ProxyServer holds either one host:port or per-scheme entries. For
					// "http=p1:80;https=p2:443" the loop keeps "p1:80", since "https=" does not
					// contain "http=". With no http= entry the whole string is used as the proxy.
					String[] IEProxySetting = IEProxyUrl.Split(';');
					for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
					{
						if (IEProxySetting[IEi].IndexOf("http=") >= 0)
						{
							IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
						}
					}
				}
				catch
				{
					IEProxy = 0;
					IEProxyUrl = "";
				}
				if (IEProxy == 1)
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					this.WebClientproxy = new WebProxy(IEProxyUrl);
					// The system proxy is given the current user's network credentials.
					this.WebClientproxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					HWR.Proxy = this.WebClientproxy;
				}
				else
				{
					HWR.Proxy = null;
				}
			}
			else
			{
				HWR.Proxy = null;
			}
		}

		/// <summary>
		/// Returns the base64 of the UTF-8 machine name, cut to 20 characters, for the
		/// x-asc-device-name header. Base64 keeps the header ASCII; the result is empty if encoding
		/// fails.
		/// </summary>
		string GetMachineName()
		{
			String mName = "";

			string _SystemModel = Environment.MachineName;

			try
			{
				// An 11-character name passes unchanged; a 25-character name is cut to its first
				// 20 characters.
				if (_SystemModel.Length > 20)
					_SystemModel = _SystemModel.Substring(0, 20);
				mName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_SystemModel));
			}
			catch (Exception e)
			{

			}
			return mName;
		}

		/// <summary>
		/// Reads ProductName under the Windows NT CurrentVersion key once per process and caches it
		/// for the x-asc-os-version header.
		/// </summary>
		public static string GetWindowsVersionName()
		{
			// When the read fails the cache stays empty, and the next call tries again.
			if (String.IsNullOrEmpty(nowSystemWinVersionName))
			{
				try
				{
					nowSystemWinVersionName = (string)Microsoft.Win32.Registry.LocalMachine.
						OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false)
						.GetValue("ProductName", Environment.OSVersion.Version.Major);
				}
				catch (Exception ex)
				{
				}
			}
			return nowSystemWinVersionName;
		}
		/// <summary>
		/// Returns nothing; the outcome is left in returnResponseXML and in the Percentage and
		/// indexing registry values. Callers read returnResponseXML after the call.
		/// </summary>
		public void uploadAFile()
		{
			WebClient HWR;
			try
			{
				debugLog("INFO", "upload a file start:" + this.originalFilePath);
				string responseXML;
				string fileID2 = "";
				String latestCHKSum = "";
				long binaryOffset = 0;
				String transactionID = "";
				XmlDocument SerializedData = new XmlDocument();
				// Marks the file as indexing ("1") while the hash is computed. It is set back to
				// "0" only after hashing succeeds.
				updateIndexingStatus("1");

				XmlNodeList retNodeList;
				String hashValue = "";

				FileStream fInput = null;
				try
				{
					if(commandPassSHA512 == false)
					{
						SHA512Managed createhash = new SHA512Managed();
						// FileShare.ReadWrite lets the hash be taken while another process still
						// has the file open for writing.
						fInput = new FileStream(this.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						byte[] hashob = createhash.ComputeHash(fInput);

						updateIndexingStatus("0");
					
						// Lower-case hex with no dashes, 128 characters for SHA-512. It is sent as
						// sg and forms part of the transaction key. If opening or hashing throws,
						// hashValue stays empty.
						hashValue = BitConverter.ToString(hashob).Replace("-", "").ToLower(CultureInfo.InvariantCulture);
					}
					else
					{
						debugLog("INFO", "uploadAFile Pass SHA512");
						hashValue = "PassSHA512";
					}			
				}
				catch
				{
				}
				try
				{
					// The handle is released before any network call, so the file is not held open
					// during the upload.
					fInput.Close();
					fInput.Dispose();
					fInput = null;
				}
				catch
				{
				}				
				// A transaction id stored by an earlier interrupted attempt for the same path and
				// hash is sent as tx, so the relay can continue it. With none stored, tx is left
				// out.
				transactionID = getTransID(this.originalFilePath, hashValue);
				debugLog("INFO", "got transaction ID:" + transactionID);
				HWR = new WebClient();
				string strFileID = "";
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					// fi names the remote file to replace; it is left out for new files.
					strFileID = "&fi=" + this.fileID;
				}
				string strTransIDID = "";
				if (transactionID != "")
				{
					strTransIDID = "&tx=" + transactionID;
				}
				string strBackup = "";
				if (isBackup)
				{
					strBackup = "&bk=1";
				}
				string strLostFile = "";
				if (isLostFile)
				{
					debugLog("INFO", "L files:" + this.fileID);
					// strLostFile is reused in the resume and finish URLs, so ir=1 (and igw=1
					// below) reach all three calls.
					strLostFile = "&ir=1";
				}

				// Cookie layout: a, t, d and l repeat the previous request's URL, end time in
				// seconds, duration in milliseconds and length. Then come c=0, the version, maker
				// and model, the OS major and minor version separated by a space, and the sequence
				// id.
				HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				// The x-asc headers repeat the cookie's device data.
				HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				HWR.Headers.Add("x-asc-device-name", GetMachineName());
				HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

				if (this.isgroupaware)
				{
					// Group-aware mode adds igw=1 to the shared suffix and signs the request with
					// a fresh timestamp.
					strLostFile = strLostFile + "&igw=1";
					string authorizeString = makeAuthorizeString();
					HWR.Headers.Add("Authorization", authorizeString);
				}

				// fs is the file's current byte length from FileInfo. na and at are URL-encoded,
				// while pa and sg are inserted as they are.
				string initbinaryURL = webRelayURL
			                   + "/webrelay/initbinaryupload/?tk=" + tokenString
			                   + "&na=" + HttpUtility.UrlEncode(base64FileName)
			                   + "&at=" + HttpUtility.UrlEncode(attributeString)
			                   + "&fs=" + Convert.ToString(getFileSize(filePath))
			                   + "&pa=" + parentFolderID + "&sg=" + hashValue
			                   + strFileID + strBackup
			                   + strTransIDID + strLostFile;
				this.AddProxyToWebClient(ref HWR);
				// A WebException on this first call is not retried here; it goes to the method's
				// outer catch.
				responseXML = HWR.DownloadString(initbinaryURL);

				int retryCount = 0;
				try
				{
					string retStatus = "";
					try
					{
						// Status is read from /initbinaryupload/status. A reply that does not
						// parse leaves retStatus empty, which the loop below treats as a failure.
						SerializedData.LoadXml(responseXML);
						retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
						retStatus = retNodeList.Item(0).SelectNodes("status")
							.Item(0).InnerText;
					}
					catch
					{
					}

					// With the defaults (5 retries, 3 seconds) and an empty command4901RetryNot, a
					// relay that keeps answering 500 is called six times with 15 seconds of sleep
					// in all. A status listed in command4901RetryNot ends the loop at once. A
					// WebException inside the loop ends it too, and the last reply kept is checked
					// below.
					while (retStatus != "0" && command4901RetryNot.IndexOf("<"+retStatus+">") < 0
						&& retryCount < this.command4901RetryMax)
					{
						retryCount++;
						System.Threading.Thread.Sleep(this.command4901RetryInt * 1000);
						this.AddProxyToWebClient(ref HWR);
						responseXML = HWR.DownloadString(initbinaryURL);
						try
						{
							retStatus = "";
							SerializedData.LoadXml(responseXML);
							retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
							retStatus = retNodeList.Item(0).SelectNodes("status")
								.Item(0).InnerText;
						}
						catch
						{
						}
						log.writeLog2("uploadAFile initbinaryupload retry responseXML:" + responseXML);
					}

				}
				catch (Exception ex)
				{
					log.writeLog2("uploadAFile initbinaryupload retry err:" + ex.Message, true);
				}

				// For status 214, looks up the remote id of this name under the parent folder,
				// then repeats init with that id as fi, under the same retry rule.
				if (responseXML.IndexOf("<status>214</status>") != -1)
				{
					this.fileID = this.getCurrentFileID(parentFolderID, fileName);
					if ((this.fileID != "") && (this.fileID != "system.new"))
					{
						strFileID = "&fi=" + this.fileID;
					}
					initbinaryURL = webRelayURL
								   + "/webrelay/initbinaryupload/?tk=" + tokenString
								   + "&na=" + HttpUtility.UrlEncode(base64FileName)
								   + "&at=" + HttpUtility.UrlEncode(attributeString)
								   + "&fs=" + Convert.ToString(getFileSize(filePath))
								   + "&pa=" + parentFolderID + "&sg=" + hashValue
								   + strFileID + strBackup
								   + strTransIDID + strLostFile;
					this.AddProxyToWebClient(ref HWR);
					responseXML = HWR.DownloadString(initbinaryURL);
					try
					{
						string retStatus = "";
						try
						{
							SerializedData.LoadXml(responseXML);
							retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
							retStatus = retNodeList.Item(0).SelectNodes("status")
								.Item(0).InnerText;
						}
						catch
						{
						}
						retryCount = 0;
						while (retStatus != "0" && command4901RetryNot.IndexOf("<" + retStatus + ">") < 0
							&& retryCount < this.command4901RetryMax)
						{
							retryCount++;
							System.Threading.Thread.Sleep(this.command4901RetryInt * 1000);
							this.AddProxyToWebClient(ref HWR);
							responseXML = HWR.DownloadString(initbinaryURL);
							try
							{
								{
									retStatus = "";
									SerializedData.LoadXml(responseXML);
									retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
									retStatus = retNodeList.Item(0).SelectNodes("status")
										.Item(0).InnerText;
								}
							}
							catch
							{
							}
							log.writeLog2("uploadAFile initbinaryupload " + retStatus + " - retry responseXML:" + responseXML);
						}

					}
					catch (Exception ex)
					{
						log.writeLog2("uploadAFile initbinaryupload - retry err:" + ex.Message, true);
					}
					SerializedData.LoadXml(responseXML);
				}

				SerializedData.LoadXml(responseXML);
				// Any reply without status 0 deletes the stored transaction, so the next attempt
				// starts fresh. The reply is handed back unchanged.
				if (responseXML.IndexOf("<status>0</status>") == -1)
				{
					debugLog("ERROR", "init error:" + responseXML);
					this.setTransID(this.originalFilePath, hashValue, "");
					HWR = null;
					setPercentage("");
					this.returnResponseXML = responseXML;
					return;
				}
				debugLog("INFO", "init ok");
				retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
				try
				{
					// A fileid in the init reply is treated as a dedup hit. No bytes are sent, and
					// a finish reply carrying that id is built locally.
					fileID2 = retNodeList.Item(0).SelectNodes("fileid").Item(0).InnerText;
				}
				catch
				{
					fileID2 = "";
				}
				if (fileID2 != "")
				{
					debugLog("INFO", "file dedup");
					responseXML = "<finishbinaryupload><status>0</status><fileid>" + fileID2 + "</fileid></finishbinaryupload>";
					HWR = null;
					setPercentage("");
					this.returnResponseXML = responseXML;
					return;
				}
				try
				{
					// Offset of the first byte the relay still needs; a missing or non-numeric
					// offset becomes 0.
					binaryOffset = Convert.ToInt64(retNodeList.Item(0).SelectNodes("offset").Item(0).InnerText);
				}
				catch
				{
					binaryOffset = 0;
				}
				// transid is required here; a reply without it throws to the outer catch.
				transactionID = retNodeList.Item(0).SelectNodes("transid").Item(0).InnerText;
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					try
					{
						// latestchecksum is read only when an existing file is being replaced, and
						// it is sent back as lsg on finish.
						latestCHKSum = retNodeList.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
					}
					catch
					{
						latestCHKSum = "";
					}
				}
				// Stored before any bytes are sent, so a later run with the same path and hash can
				// continue this transaction.
				this.setTransID(this.originalFilePath, hashValue, transactionID);
				debugLog("INFO", "set transaction ok");
				long FileSize = getFileSize(this.filePath);

				// Bytes are sent when starting from zero or when the relay holds fewer bytes than
				// the file. For a 1000-byte file with offset 1000, the upload is skipped and
				// control goes straight to finish.
				if (binaryOffset == 0 || FileSize > binaryOffset)
				{
					responseXML = "";
					if(stringDebug>2)
						debugLog("INFO","resume upload:"+ webRelayURL
						                      		+ "/webrelay/resumebinaryupload/?tk=***"
						                     		 + "&tx=" + transactionID + strLostFile);
					debugLog("INFO", "uploadAFile resumebinaryupload offset :" + binaryOffset.ToString());
					// UploadBinaryFile sends bytes from offset to the end and returns the relay's
					// reply. It returns an empty string when a write fails or the byte count
					// differs from FileSize.
					responseXML = UploadBinaryFile(filePath, webRelayURL
					                               + "/webrelay/resumebinaryupload/?tk=" + tokenString
					                               + "&tx=" + transactionID + strLostFile, binaryOffset, FileSize);
					debugLog("INFO", "uploadAFile resumebinaryupload end");
					int resumeRetryCount = 0;

					string retStatus = "";
					try
					{
						SerializedData.LoadXml(responseXML);
						retNodeList = (XmlNodeList)SerializedData.SelectNodes("resumebinaryupload");
						retStatus = retNodeList.Item(0).SelectNodes("status")
							.Item(0).InnerText;
					}
					catch
					{
					}

					// Same retry rule as init. An empty reply gives status "", so it is retried
					// unless "<>" is listed. Each retry resends from the offset returned by init,
					// not from where the failed try stopped.
					while (retStatus != "0" && command4901RetryNot.IndexOf("<" + retStatus + ">") < 0
						&& resumeRetryCount < this.command4901RetryMax)
					{
						resumeRetryCount++;
						System.Threading.Thread.Sleep(this.command4901RetryInt * 1000);
						debugLog("INFO", "uploadAFile resumebinaryupload " + retStatus
								 + " retry:" + resumeRetryCount.ToString());
						responseXML = UploadBinaryFile(filePath, webRelayURL
						                               + "/webrelay/resumebinaryupload/?tk=" + tokenString
						                               + "&tx=" + transactionID + strLostFile, binaryOffset, FileSize);

						try
						{
							retStatus = "";
							SerializedData.LoadXml(responseXML);
							retNodeList = (XmlNodeList)SerializedData.SelectNodes("resumebinaryupload");
							retStatus = retNodeList.Item(0).SelectNodes("status")
								.Item(0).InnerText;
						}
						catch
						{
						}
						debugLog("INFO", "uploadAFile resumebinaryupload end");
					}

					// Still empty after the retries: returns with an empty result. The stored
					// transaction is kept, so the next call resumes it through tx.
					if (responseXML == "")
					{
						HWR = null;
						setPercentage("");
						this.returnResponseXML = "";
						return;
					}

					// A resume that answered with a non-zero status is reported to the caller as
					// "<status>999</status>".
					if (responseXML.IndexOf("<status>0</status>") == -1)
					{
						debugLog("ERROR", "resumebinaryupload error:" + responseXML);
						HWR = null;
						setPercentage("");
						this.returnResponseXML = "<status>999</status>";
						return;
					}
				}
				debugLog("INFO", "resume ok");
				string strLatestChecksum = "";
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					// lsg returns the checksum from init only when an existing file is replaced.
					strLatestChecksum = "&lsg=" + latestCHKSum;
				}

				// Cleared and rebuilt so the cookie carries the last-action values
				// UploadBinaryFile just set, and the Authorization header gets a new timestamp.
				HWR.Headers.Clear();
				HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				HWR.Headers.Add("x-asc-device-name", GetMachineName());
				HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
				if (this.isgroupaware)
				{
					string authorizeString = makeAuthorizeString();
					HWR.Headers.Add("Authorization", authorizeString);
				}

				string finishbinaryURL = "";

				// efu=0 is added only when hashing was skipped.
				if (commandPassSHA512 == true)
				{
					debugLog("INFO", "finish upload Pass SHA512 check");
					finishbinaryURL = webRelayURL + "/webrelay/finishbinaryupload/?tk="
									  + tokenString + "&tx=" + transactionID
									  + strLatestChecksum + strLostFile + "&efu=0";
					this.AddProxyToWebClient(ref HWR);
					responseXML = HWR.DownloadString(finishbinaryURL);
				}
				else
				{
					finishbinaryURL = webRelayURL + "/webrelay/finishbinaryupload/?tk="
									  + tokenString + "&tx=" + transactionID
									  + strLatestChecksum + strLostFile;

					this.AddProxyToWebClient(ref HWR);
					responseXML = HWR.DownloadString(finishbinaryURL);
				}
				retryCount = 0;

				try
				{
					// Only a 999 reply is retried here, at most twice and one second apart; the
					// match ignores case.
					while( responseXML.ToLower(CultureInfo.InvariantCulture).IndexOf("<status>999</status>") >= 0
					       && retryCount < 2)
					{
						retryCount++;
						System.Threading.Thread.Sleep(1000);
						this.AddProxyToWebClient(ref HWR);
						responseXML = HWR.DownloadString(finishbinaryURL);
						log.writeLog2("uploadAFile finishbinaryupload retry responseXML:" + responseXML);
					}					
				}
				catch (Exception ex)
				{
					log.writeLog2("uploadAFile finishbinaryupload retry err:" + ex.Message, true);
				}
				// Status 0 or 250 counts as finished and clears the stored transaction. Any other
				// reply keeps it, so a later run can resume.
				if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1)
				{
					debugLog("INFO", "finish ok");
					this.setTransID(this.originalFilePath, hashValue, "");
				}
				else
				{
					debugLog("ERROR", "finish error:" + responseXML);
				}
				HWR = null;
				this.returnResponseXML = responseXML;
			}
			catch (Exception ex)
			{
				// Reached by any exception outside the retry blocks, for example a failed first
				// request, a reply that is not XML, or a missing transid. returnResponseXML keeps
				// whatever it held before this call.
				debugLog("ERROR", "UploadAFile Error!" + ex.Message + "\n" + ex.StackTrace, true);
				setPercentage("");
				HWR = null;
			}

		}
		/// <summary>
		/// First half of a split upload. It runs init without a file size or signature and keeps
		/// the transaction id and latest checksum in fields for uploadAFile_finish. It returns
		/// "InitOK", "UploadOK" for a dedup hit, or an empty string on failure. No file bytes are
		/// sent here.
		/// </summary>
		public string uploadAFile_init()
		{
			WebClient HWR;
			try
			{
				debugLog("INFO", "init upload a file start:" + this.originalFilePath);
				string responseXML;
				string fileID2 = "";
				XmlDocument SerializedData = new XmlDocument();
				updateIndexingStatus("1");
				// A new tick count per init becomes part of the transaction key name.
				// uploadAFile_finish later clears that same key.
				ftpUploadRID = DateTime.Now.Ticks.ToString();
				HWR = new WebClient();
				XmlNodeList retNodeList;

				string sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";
				string sProxyDomain = "";
				// This local proxy setup is replaced by AddProxyToWebClient before each request,
				// which reads the same registry values.
				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
					sUseProxy = "A";
					sProxyUId = "";
					sProxyPassword = "";
					sProxyUrl = "";
					sProxyPort = "";
				}

				if (sUseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					WebProxy proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

					if (sProxyUId.Length > 0)
					{
						NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
						if (sProxyDomain.Length > 0)
						{
							nc.Domain = sProxyDomain;
						}
						proxy.Credentials = nc;
					}

					HWR.Proxy = proxy;
				}
				else if (sUseProxy == "A")
				{
					Microsoft.Win32.RegistryKey IEKey;
					int IEProxy = 0;
					string IEProxyUrl = "";
					IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						IEProxy = (int)IEKey.GetValue("ProxyEnable");
						IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
						String[] IEProxySetting = IEProxyUrl.Split(';');
						for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
						{
							if (IEProxySetting[IEi].IndexOf("http=") >= 0)
							{
								IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						IEProxy = 0;
						IEProxyUrl = "";
					}
					if (IEProxy == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						WebProxy proxy = new WebProxy(IEProxyUrl);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						HWR.Proxy = proxy;
					}
					else
					{
						HWR.Proxy = null;
					}
				}
				else
				{
					HWR.Proxy = null;
				}
				string strFileID = "";
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					strFileID = "&fi=" + this.fileID;
				}
				string strTransIDID = "";
				// tx is sent only when an earlier init on this instance left an id in
				// ftpTransactionID.
				if (ftpTransactionID!= "")
				{
					strTransIDID = "&tx=" + ftpTransactionID;
				}
				string strBackup = "";
				if (isBackup)
				{
					strBackup = "&bk=1";
				}
				string strLostFile = "";
				if (isLostFile)
				{
					debugLog("INFO", "L files:" + this.fileID);
					strLostFile = "&ir=1";
				}
				HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				HWR.Headers.Add("x-asc-device-name", GetMachineName());
				HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

				if (this.isgroupaware)
				{
					strLostFile = strLostFile + "&igw=1";
					string authorizeString = makeAuthorizeString();
					HWR.Headers.Add("Authorization", authorizeString);
				}

				// Unlike uploadAFile, fs and sg are sent empty.
				string initbinaryURL = webRelayURL
			                   + "/webrelay/initbinaryupload/?tk=" + tokenString
			                   + "&na=" + HttpUtility.UrlEncode(base64FileName)
			                   + "&at=" + HttpUtility.UrlEncode(attributeString)
			                   + "&fs=" + ""
			                   + "&pa=" + parentFolderID + "&sg=" + ""
			                   + strFileID + strBackup
			                   + strTransIDID + strLostFile;
				this.AddProxyToWebClient(ref HWR);
				responseXML = HWR.DownloadString(initbinaryURL);

				int retryCount = 0;
				try
				{
					string retStatus = "";
					try
					{
						SerializedData.LoadXml(responseXML);
						retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
						retStatus = retNodeList.Item(0).SelectNodes("status")
							.Item(0).InnerText;
					}
					catch
					{
					}

					// Same retry rule as uploadAFile: status 0 or a listed status ends the loop;
					// anything else retries up to command4901RetryMax times.
					while (retStatus != "0" && command4901RetryNot.IndexOf("<" + retStatus + ">") < 0
						&& retryCount < this.command4901RetryMax)
					{
						retryCount++;
						System.Threading.Thread.Sleep(this.command4901RetryInt * 1000);
						this.AddProxyToWebClient(ref HWR);
						responseXML = HWR.DownloadString(initbinaryURL);
						try
						{
							retStatus = "";
							SerializedData.LoadXml(responseXML);
							retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
							retStatus = retNodeList.Item(0).SelectNodes("status")
								.Item(0).InnerText;
						}
						catch
						{
						}
						log.writeLog2("uploadAFile_init initbinaryupload retry responseXML:" + responseXML);
					}

				}
				catch (Exception ex)
				{
					log.writeLog2("uploadAFile_init initbinaryupload retry err:" + ex.Message, true);
				}

				debugLog("INFO", "binaryupload init 1 responseXML" + responseXML);

				// Parsed before the 214 check, so a reply that is not XML throws to the outer
				// catch, which returns an empty string.
				SerializedData.LoadXml(responseXML);
				if (responseXML.IndexOf("<status>214</status>") != -1)
				{
					this.fileID = this.getCurrentFileID(parentFolderID, fileName);
					if ((this.fileID != "") && (this.fileID != "system.new"))
					{
						strFileID = "&fi=" + this.fileID;
					}
					initbinaryURL = webRelayURL
								   + "/webrelay/initbinaryupload/?tk=" + tokenString
								   + "&na=" + HttpUtility.UrlEncode(base64FileName)
								   + "&at=" + HttpUtility.UrlEncode(attributeString)
								   + "&fs=" + ""
								   + "&pa=" + parentFolderID + "&sg=" + ""
								   + strFileID + strBackup
								   + strTransIDID + strLostFile;
					this.AddProxyToWebClient(ref HWR);
					responseXML = HWR.DownloadString(initbinaryURL);
					retryCount = 0;
					try
					{
						string retStatus = "";
						try
						{
							SerializedData.LoadXml(responseXML);
							retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
							retStatus = retNodeList.Item(0).SelectNodes("status")
								.Item(0).InnerText;
						}
						catch
						{
						}

						while (retStatus != "0" && command4901RetryNot.IndexOf("<" + retStatus + ">") < 0
							&& retryCount < this.command4901RetryMax)
						{
							retryCount++;
							System.Threading.Thread.Sleep(this.command4901RetryInt * 1000);
							this.AddProxyToWebClient(ref HWR);
							responseXML = HWR.DownloadString(initbinaryURL);
							try
							{
								retStatus = "";
								SerializedData.LoadXml(responseXML);
								retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
								retStatus = retNodeList.Item(0).SelectNodes("status")
									.Item(0).InnerText;
							}
							catch
							{
							}
							log.writeLog2("uploadAFile_init initbinaryupload 214 - retry responseXML:" + responseXML);
						}
					}
					catch (Exception ex)
					{
						log.writeLog2("uploadAFile_init initbinaryupload 214 - retry err:" + ex.Message, true);
					}
					debugLog("INFO", "binaryupload init 2 responseXML" + responseXML);
					SerializedData.LoadXml(responseXML);
				}

				if (responseXML.IndexOf("<status>0</status>") == -1)
				{
					debugLog("ERROR", "init error:" + responseXML);
					// Clears the key made from this init's tick count, so no half-started
					// transaction stays stored.
					this.setTransID(this.originalFilePath, ftpUploadRID, "");
					HWR = null;
					setPercentage("");
					this.returnResponseXML = responseXML;
					return "";
				}
				debugLog("INFO", "init ok");
				retNodeList = (XmlNodeList)SerializedData.SelectNodes("initbinaryupload");
				try
				{
					fileID2 = retNodeList.Item(0).SelectNodes("fileid").Item(0).InnerText;
				}
				catch
				{
					fileID2 = "";
				}
				if (fileID2 != "")
				{
					debugLog("INFO", "file dedup");
					responseXML = "<finishbinaryupload><status>0</status><fileid>" + fileID2 + "</fileid></finishbinaryupload>";
					HWR = null;
					setPercentage("");
					this.returnResponseXML = responseXML;
					return "UploadOK";
				}
				try
				{
					System.Convert.ToInt64(retNodeList.Item(0).SelectNodes("offset").Item(0).InnerText);
				}
				catch
				{
				}
				// Required: a missing transid throws, and init returns an empty string.
				ftpTransactionID = retNodeList.Item(0).SelectNodes("transid").Item(0).InnerText;

				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					try
					{
						ftpLastestChecksum = retNodeList.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
					}
					catch
					{
						ftpLastestChecksum = "";
					}
				}
				// The transaction is stored under the tick-count key until uploadAFile_finish
				// succeeds.
				this.setTransID(this.originalFilePath, ftpUploadRID, ftpTransactionID);
				debugLog("INFO", "init set transaction ok");
			}
			catch (Exception ex)
			{
				debugLog("ERROR", "init Upload Error!" + ex.Message + "\n" + ex.StackTrace, true);
				setPercentage("");
				HWR = null;
				return "";
			}
			return "InitOK";
		}

		//@ return xml string: "" = error 
		public string UploadBinaryFileData(Byte[] UploadData, string url)
		{
			try
			{
				System.DateTime requestStartTime = System.DateTime.Now;
				System.DateTime writeCompleteTime = System.DateTime.Now;
				Uri uri = new Uri(url);

				HttpWebRequest REQ = null;
				if (REQ == null)
				{
					REQ = (HttpWebRequest)WebRequest.Create(uri);
				}

				REQ.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				REQ.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				REQ.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				REQ.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				REQ.Headers.Add("x-asc-device-name", GetMachineName());
				REQ.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				REQ.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

				REQ.Method = "POST";
				// -1 removes the timeout for getting the response.
				REQ.Timeout = -1;
				if (this.isgroupaware)
				{
					string authorizeString = makeAuthorizeString();
					REQ.Headers.Add("Authorization", authorizeString);
				}
				string sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";
				string sProxyDomain = "";

				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
					sUseProxy = "A";
					sProxyUId = "";
					sProxyPassword = "";
					sProxyUrl = "";
					sProxyPort = "";
				}

				if (sUseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					WebProxy proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

					if (sProxyUId.Length > 0)
					{
						NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
						if (sProxyDomain.Length > 0)
						{
							nc.Domain = sProxyDomain;
						}
						proxy.Credentials = nc;
					}

					REQ.Proxy = proxy;
				}
				else if (sUseProxy == "A")
				{
					Microsoft.Win32.RegistryKey IEKey;
					int IEProxy = 0;
					string IEProxyUrl = "";
					IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						IEProxy = (int)IEKey.GetValue("ProxyEnable");
						IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
						String[] IEProxySetting = IEProxyUrl.Split(';');
						for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
						{
							if (IEProxySetting[IEi].IndexOf("http=") >= 0)
							{
								IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						IEProxy = 0;
						IEProxyUrl = "";
					}
					if (IEProxy == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						WebProxy proxy = new WebProxy(IEProxyUrl);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						REQ.Proxy = proxy;
					}
					else
					{
						REQ.Proxy = null;
					}
				}
				else
				{
					REQ.Proxy = null;
				}

				try
				{
					// Write buffering is off, so ContentLength has to be set first; the body is
					// streamed as it is written.
					REQ.ContentLength = UploadData.Length;
					REQ.AllowWriteStreamBuffering = false;
					Stream stream = REQ.GetRequestStream();

					requestStartTime = System.DateTime.Now;

					try
					{
						stream.Write(UploadData, 0, UploadData.Length);
					}
					catch
					{
						return "";
					}
					writeCompleteTime = System.DateTime.Now;
					// Only clears Percentage after the write; byte-array uploads report no
					// progress while writing.
					setPercentage("");
				}
				catch
				{
				}
				// Reached even when getting the request stream failed above. GetResponse then
				// throws, and the outer catches return an empty string.
				StreamReader streamReader = new StreamReader(REQ.GetResponse().GetResponseStream());
				Key.Close();
				Key = null;
				
				return streamReader.ReadToEnd();
			}
			catch (WebException webex)
			{
				debugLog("ERROR", "UploadBinaryFileData Error!" + webex.Message, true);
				return "";
			}
			catch (Exception ex)
			{
				debugLog("ERROR", "UploadBinaryFileData Error!" + ex.Message, true);
				return "";
			}
		}
		/// <summary>
		/// Second half of a split upload. It sends finish for ftpTransactionID, with lsg for
		/// existing files and always with efu=0, and does not retry. It returns true for status 0
		/// or 250, after clearing the transaction key that uploadAFile_init made. Otherwise it
		/// returns false, with the reply kept in returnResponseXML.
		/// </summary>
		public bool uploadAFile_finish()
		{
			WebClient HWR;
			try
			{
				debugLog("INFO", "upload a file start:" + this.originalFilePath);
				string responseXML;
				XmlDocument SerializedData = new XmlDocument();
				updateIndexingStatus("1");
				HWR = new WebClient();

				String sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";

				// These values are read, but the proxy actually used comes from
				// AddProxyToWebClient below.
				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
				}
				string strFileID = "";
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					strFileID = "&fi=" + this.fileID;
				}
				string strTransIDID = "";
				if (ftpTransactionID != "")
				{
					strTransIDID = "&tx=" + ftpTransactionID;
				}
				string strLostFile = "";
				if (isLostFile)
				{
					debugLog("INFO", "L files:" + this.fileID);
					strLostFile = "&ir=1";
				}

				string strLatestChecksum = "";
				if ((this.fileID != "") && (this.fileID != "system.new"))
				{
					strLatestChecksum = "&lsg=" + ftpLastestChecksum;
				}

				HWR.Headers.Clear();
				HWR.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				HWR.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				HWR.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				HWR.Headers.Add("x-asc-device-name", GetMachineName());
				HWR.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				HWR.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
				if (this.isgroupaware)
				{
					string authorizeString = makeAuthorizeString();
					HWR.Headers.Add("Authorization", authorizeString);
				}

				AddProxyToWebClient(ref HWR);
				// The same ftpTransactionID from uploadAFile_init must still be in the field; an
				// empty one sends tx with no value.
				responseXML = HWR.DownloadString(webRelayURL + "/webrelay/finishbinaryupload/?tk="
								  + tokenString + "&tx=" + ftpTransactionID
								  + strLatestChecksum + strLostFile + "&efu=0");
				debugLog("INFO", "binaryupload finish 1 responseXML" + responseXML);
				if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1)
				{
					debugLog("INFO", "finish ok");
					this.setTransID(this.originalFilePath, ftpUploadRID, "");
				}
				else
				{
					debugLog("ERROR", "finish Upload error:" + responseXML);
				}
				HWR = null;
				this.returnResponseXML = responseXML;
				if (responseXML.IndexOf("<status>0</status>") != -1 || responseXML.IndexOf("<status>250</status>") != -1)
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				debugLog("ERROR", "finish Upload Error!" + ex.Message + "\n" + ex.StackTrace, true);
				setPercentage("");
				HWR = null;
				return false;
			}
		}
		/// <summary>
		/// Returns whole milliseconds since 1970-01-01 for the given time; 1.5 seconds after the
		/// epoch gives 1500. The caller passes UtcNow, so the count is in UTC.
		/// </summary>
		public static double GetTimestamp(DateTime now)
		{
			double tZoneGap = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;
			DateTime UNIXEpoch = new DateTime(1970, 1, 1);
			return Convert.ToInt64((now.Subtract(UNIXEpoch).TotalMilliseconds));
		}

		/// <summary>
		/// HMAC-SHA1 over the UTF-8 input with the UTF-8 key, then base64, then URL-encoding with
		/// upper-case escapes. A base64 result "ab+c/=" comes out as "ab%2Bc%2F%3D".
		/// </summary>
		public static string doHMacSH1(string input, string key)
		{
			string response = "";

			using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
			{
				byte[] hashData = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
				String encodeuline = Convert.ToBase64String(hashData);
				response = webUpload.UrlEncodeUpperCase(encodeuline).ToString();
			}
			return response;
		}
		/// <summary>
		/// HttpUtility writes escapes in lower case; the regex upper-cases each %xx, so "%2b"
		/// becomes "%2B". A space still becomes '+'.
		/// </summary>
		public static string UrlEncodeUpperCase(string value)
		{
			value = HttpUtility.UrlEncode(value);
			return Regex.Replace(value, "(%[0-9a-f][0-9a-f])", match => match.ToString().ToUpper());
		}
		/// <summary>
		/// Builds a signed Authorization value. The nonce and the timestamp are both the current
		/// UTC milliseconds, so the value has to be built fresh for each request.
		/// </summary>
		public string makeAuthorizeString()
		{
			string nonce;
			String signatureMethod = "HMAC-SHA1";
			String timestamp = Convert.ToString(GetTimestamp(System.DateTime.UtcNow));
			nonce = timestamp;
			StringBuilder paramBuffer = new StringBuilder();
			paramBuffer.Append("nonce=" ).Append(nonce).Append( "&signature_method=" ).Append(signatureMethod).Append( "&timestamp=" ).Append(timestamp);
			// The text to sign is URL-encoded first:
			// "nonce=T&signature_method=HMAC-SHA1&timestamp=T" becomes
			// "nonce%3DT%26signature_method%3DHMAC-SHA1%26timestamp%3DT".
			string signatureString = doHMacSH1(UrlEncodeUpperCase(paramBuffer.ToString()), this.stringProgKey);

			StringBuilder authorizeBuffer = new StringBuilder();
			// Result shape: signature_method="HMAC-SHA1",timestamp="T",nonce="T",signature="S",
			// with no spaces.
			authorizeBuffer.Append("signature_method=\"").Append(signatureMethod).Append("\",")
										.Append("timestamp=\"" ).Append(timestamp).Append("\",")
										.Append( "nonce=\"" ).Append(nonce).Append("\",")
										.Append( "signature=\"" ).Append(signatureString).Append("\"");

			return authorizeBuffer.ToString();
		}
		/// <summary>
		/// Asks the info relay for the remote id of currentFileName under currentFolderID. It
		/// returns that id, "NETWORK_ERROR" for status 999, or an empty string for a missing token,
		/// status 2, other failures or a reply that does not parse.
		/// </summary>
		public string getCurrentFileID(string currentFolderID, string currentFileName)
		{
			String responseXML, xmlString;
			String fileID2 = "";
			if (string.IsNullOrEmpty(this.tokenString))
			{
				return "";
			}
			// fileID2 is always empty at this point, so the lookup always sends scrip as
			// "system.new".
			if (fileID2 == "")
			{
				fileID2 = "system.new";
			}
			XmlDocument SerializedData = new XmlDocument();
			xmlString = "<propfind><token>" + this.tokenString + "</token>" +
				"<scrip>" + fileID2 + "</scrip>" +
				"<userid>" + this.userID + "</userid>" +
				"<parent>" + currentFolderID + "</parent>" +
				"<find>" + SimpleBase64.Encode(currentFileName) + "</find>" +
				"<type>system.file</type></propfind>";
			// postData retries failing statuses itself. Status 2 counts as success there, so it
			// reaches the check below on its first reply.
			responseXML = postData(infoRelayURL
			+ "/find/propfind/", xmlString);
			// Status 2 notifies subscribers through ThresholdReached before returning an empty
			// string.
			if (responseXML.IndexOf("<status>2</status>") != -1)
			{
					ThresholdReachedEventArgsWU evt = new ThresholdReachedEventArgsWU();
					evt.FromAPI = this.infoRelayURL + "/find/propfind/";
					evt.FromC = "webUpload.cs";
					evt.UID = this.userID;
					OnStatus2(evt);
				SerializedData = null;
				return "";
			}
			if (responseXML.IndexOf("<status>999</status>") != -1)
			{
				SerializedData = null;
				return "NETWORK_ERROR";
			}
			if (responseXML.IndexOf("<status>0</status>") == -1)
			{
				SerializedData = null;
				return "";
			}
			try
			{
				SerializedData.LoadXml(responseXML);
				XmlNodeList retNodeList = (XmlNodeList)SerializedData.SelectNodes("propfind");
				// The id is taken from /propfind/id. A reply with status 0 but missing nodes lands
				// in the catch and returns an empty string.
				fileID2 = retNodeList.Item(0).SelectNodes("scrip").Item(0).InnerText;
				String responseType = retNodeList.Item(0).SelectNodes("type").Item(0).InnerText;
				
				return retNodeList.Item(0).SelectNodes("id").Item(0).InnerText;
			}
			catch
			{
				debugLog("ERROR", "getCurrentFileID: Invalid XML.", true);
				return "";
			}
		}
		/// <summary>
		/// Writes the Indexing value for the upload key, and also for the backup key or, for files
		/// under mainSyncFolderPath, the sync-folder key.
		/// </summary>
		private void updateIndexingStatus(string status)
		{
			updateOnProcessingFileValue("OnProcessingUploadFile", "Indexing", status);
			string sFileName = fileName;

			if (sFileName.Length > 30)
			{
				sFileName = sFileName.Substring(0, 30) + "...";
			}

			if (this.isBackup)
			{
				updateOnProcessingFileValue("OnProcessingBackupFile", "Indexing", status);
			}
			else
			{
				// The prefix test ignores case. An empty mainSyncFolderPath matches every path.
				if (this.originalFilePath.ToLower(CultureInfo.InvariantCulture).StartsWith(mainSyncFolderPath.ToLower(CultureInfo.InvariantCulture)))
				{
					updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Indexing", status);
				}
			}
		}
		/// <summary>
		/// Sends dataStr to rUrl and returns the reply text. It retries after errors or failing
		/// statuses, up to command4901RetryMax extra tries, each after command4901RetryInt seconds.
		/// </summary>
		public string postData(string rUrl, string dataStr)
		{
			string returnStr = "";
			debugLog("INFO", "postData url = " + rUrl + ", Start");
			int tryCount = 0;
			bool isSuccess = false;
			do
			{
				returnStr = "";
				tryCount++;
				try
				{
					WebRequest request;
					request = WebRequest.Create(rUrl);
					// A non-empty body makes the request a POST; an empty one makes it a GET.
					if (dataStr.Length > 0)
					{
						request.Method = "POST";
					}
					else
					{
						request.Method = "GET";
					}

					WebProxy proxy = null;

					double speedLimit = 0;
					string sUseProxy = "";
					string sProxyUId = "";
					string sProxyPassword = "";
					string sProxyUrl = "";
					string sProxyPort = "";
					string sProxyDomain = "";

					RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
					// Every call except browse, getallchangeseq and propfind records the current
					// local time in SystemTrayStatus.
					if (rUrl.IndexOf ("/browse") < 0 && rUrl.IndexOf ("/getallchangeseq") < 0 && rUrl.IndexOf ("/propfind") < 0)
					{
						// The parts are not zero-padded; five past nine and three seconds is
						// written as 9:5:3.
						Key.SetValue ("SystemTrayStatus", System.DateTime.Now.Year.ToString () + "/" + System.DateTime.Now.Month.ToString () + "/" + System.DateTime.Now.Day.ToString () + " " + System.DateTime.Now.Hour.ToString () + ":" + System.DateTime.Now.Minute.ToString () + ":" + System.DateTime.Now.Second.ToString ());
					}
					try
					{
						// A missing speed value converts to 0, which means no throttling.
						speedLimit = System.Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
						sUseProxy = (string)Key.GetValue("UseProxy");
						sProxyUId = (string)Key.GetValue("ProxyUID");
						sProxyPassword = (string)Key.GetValue("ProxyPassword");
						sProxyUrl = (string)Key.GetValue("ProxyUrl");
						sProxyPort = (string)Key.GetValue("ProxyPort");
					}
					catch
					{
						speedLimit = 0;
						sUseProxy = "A";
						sProxyUId = "";
						sProxyPassword = "";
						sProxyUrl = "";
						sProxyPort = "";
						debugLog("Error", "postData: Read proxy setting failed.", true);
					}
					// The key is closed before the network work starts.
					Key.Close();
					Key = null;

					if (sUseProxy == "Y")
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

						if (sProxyUId.Length > 0)
						{
							NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
							if (sProxyDomain.Length > 0)
							{
								nc.Domain = sProxyDomain;
							}
							proxy.Credentials = nc;
						}

						request.Proxy = proxy;
					}
					else if (sUseProxy == "A")
					{
						Microsoft.Win32.RegistryKey IEKey;
						int IEProxy = 0;
						string IEProxyUrl = "";
						IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
						try
						{
							IEProxy = (int)IEKey.GetValue("ProxyEnable");
							IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
							String[] IEProxySetting = IEProxyUrl.Split(';');
							for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
							{
								if (IEProxySetting[IEi].IndexOf("http=") >= 0)
								{
									IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
								}
							}
						}
						catch
						{
							IEProxy = 0;
							IEProxyUrl = "";
						}
						if (IEProxy == 1)
						{
							System.Net.ServicePointManager.Expect100Continue = false;
							proxy = new WebProxy(IEProxyUrl);
							proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
							request.Proxy = proxy;
						}
						else
						{
							request.Proxy = null;
						}
					}
					else
					{
						request.Proxy = null;
					}

					request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
							+ this.lastActionCommand + ";t="
							+ this.lastActionTime.ToString()
							+ ";d="
							+ this.lastActionDelta.ToString()
							+ ";l="
							+ this.lastActionLength.ToString()
							+ ";c=0;v="
							+ SAPIDATA.versionString + ";BRIVETIX_MANU="
							+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
							+ SAPIDATA.SystemModel + ";OS_VER="
							+ Convert.ToString(Environment.OSVersion.Version.Major)
							+ " "
							+ Convert.ToString(Environment.OSVersion.Version.Minor)
							+ ";" + "sid=" + SAPIDATA.sequenceID);
					request.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
					request.Headers.Add("x-asc-os-version", GetWindowsVersionName());
					request.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
					request.Headers.Add("x-asc-device-name", GetMachineName());
					request.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
					request.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

					System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
					byte[] toSend = encoding.GetBytes(dataStr);
					request.ContentLength = toSend.Length;
					System.DateTime sTime = System.DateTime.Now;
					System.IO.Stream stream = request.GetRequestStream();

					// The body is written in 1024-byte pieces with a pause of 1000/limit ms after
					// each. A limit of 64 gives 15 ms per piece, after integer truncation of 15.6.
					if (speedLimit > 0)
					{
						double actual_speed_limit = (double)speedLimit;
						for (int i = 0; i < (toSend.Length); i = i + 1024)
						{
							if ((toSend.Length - i) < 1024)
							{
								stream.Write(toSend, i, (toSend.Length - i));
							}
							else
							{
								stream.Write(toSend, i, 1024);
							}
							System.Threading.Thread.Sleep((int)(1000 / actual_speed_limit));
						}

					}
					else
					{
						stream.Write(toSend, 0, toSend.Length);
					}
					stream.Close();
					WebResponse response = request.GetResponse();
					System.IO.StreamReader streamReader = new System.IO.StreamReader(response.GetResponseStream(), encoding);

					// The reply is read 256 characters at a time and appended to returnStr.
					char[] charBuffer = new char[256 + 1];
					int bytesRead = streamReader.Read(charBuffer, 0, 256);
					while (bytesRead > 0)
					{
						String str = new String(charBuffer, 0, bytesRead);
						returnStr += str;
						bytesRead = streamReader.Read(charBuffer, 0, 256);
						str = null;
					}
					response.Close();
					System.DateTime eTime = System.DateTime.Now;
					// These last-action values become the next request's cookie.
					lastActionTime = System.Convert.ToInt64((eTime - unix_start_time).TotalSeconds);
					lastActionDelta = (long)(eTime - sTime).TotalMilliseconds;
					lastActionCommand = rUrl;
					// Counts characters of the body, not bytes sent.
					lastActionLength = dataStr.Length;
					encoding = null;
					streamReader.Close();
					streamReader = null;
					charBuffer = null;
					try
					{					
						// Success means the reply has no status element at all, or has status 0 or
						// 2. Other statuses are logged and retried.
						if (returnStr.IndexOf("<status>") >= 0 && returnStr.IndexOf("<status>0</status>") < 0 && returnStr.IndexOf("<status>2</status>") < 0)
						{
							log.writeLog2("webupload postData error url:" + rUrl + " return: " + returnStr, true);
						}
						else
						{
							isSuccess = true;
						}
					}
					catch
					{					
					}
				}
				catch (WebException webex)
				{
					debugLog("ERROR", "postData WebException error, url = " + rUrl + ", error message = " + webex.Message + ", stack trace = " + webex.StackTrace, true);
					returnStr = "";
				}
				catch (Exception ex)
				{
					debugLog("ERROR", "postData Exception error, url = " + rUrl + ", error message = " + ex.Message + ", stack trace = " + ex.StackTrace, true);
					returnStr = "";
				}
				if (isSuccess)
				{
					break;
				}
				// The pause also follows the final failed try, before the loop condition ends the
				// retries.
				System.Threading.Thread.Sleep(command4901RetryInt * 1000);
			} while (tryCount <= command4901RetryMax && !isSuccess);
			debugLog("INFO", "postData url = " + rUrl + ", End");
			return returnStr;
		}

		/// <summary>
		/// FileInfo.Length throws for a missing file; inside the upload methods that ends in their
		/// outer catch.
		/// </summary>
		private long getFileSize(string path)
//		File size have to use long to accept large files
		{
			FileInfo finfo = new FileInfo(path);
			return finfo.Length;
		}
		/// <summary>
		/// Writes one string value under the user's File subkey named by key, creating the key when
		/// it is absent.
		/// </summary>
		private void updateOnProcessingFileValue(string key, string name, string value)
		{
			RegistryKey OnProcessingUploadFileKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive\\" + userID + "\\File\\" + key);
			if (value == "")
			{
				OnProcessingUploadFileKey.SetValue(name, "");
			}
			else
			{
				OnProcessingUploadFileKey.SetValue(name, value);
			}
			OnProcessingUploadFileKey.Close();
			OnProcessingUploadFileKey = null;
		}
		/// <summary>
		/// Returns the stored transaction id for a file and hash, or an empty string when the key
		/// or its TransID value is absent.
		/// </summary>
		private string getTransID(string filePath, string hashValue)
		{
			string transID = "";
			// Backslashes are not allowed in a registry key name, so C:\Docs\a.txt becomes
			// C:_Docs_a.txt. With 100 path characters plus a 128-character SHA-512 hash, the name
			// stays within the 255-character limit.
			filePath = filePath.Replace("\\", "_");
			if (filePath.Length > 100)
			{
				filePath = filePath.Substring(0, 100);
			}

			RegistryKey UploadTransKey = null;
			RegistryKey FilePathKey = null;
			UploadTransKey = Registry.CurrentUser.OpenSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive\\" + userID + "\\UploadTransaction\\");
			if (UploadTransKey == null)
			{
				return "";
			}
			FilePathKey = UploadTransKey.OpenSubKey(filePath + hashValue);
			if (FilePathKey == null)
			{
				return "";
			}
			transID = (string)FilePathKey.GetValue("TransID");
			if (transID == null)
			{
				return "";
			}
			UploadTransKey.Close();
			FilePathKey.Close();
			UploadTransKey = null;
			FilePathKey = null;
			return transID;
		}
		/// <summary>
		/// An empty transactionID deletes the file's transaction key; any other value stores it.
		/// Errors are swallowed.
		/// </summary>
		private void setTransID(string filePath, string hashValue, string transactionID)
		{
			try
			{
				filePath = filePath.Replace("\\", "_");
				if (filePath.Length > 100)
				{
					filePath = filePath.Substring(0, 100);
				}

				RegistryKey FilePathKey = null;
				if (transactionID == "")
				{
					RegistryKey key02 = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive\\" + userID + "\\UploadTransaction");
					// DeleteSubKeyTree throws when the key does not exist. The catch makes
					// clearing an absent transaction a no-op.
					key02.DeleteSubKeyTree(filePath + hashValue);
				}
				else
				{

					RegistryKey UploadTransKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive\\" + userID + "\\UploadTransaction\\");

					FilePathKey = UploadTransKey.CreateSubKey(filePath + hashValue);
					FilePathKey.SetValue("TransID", transactionID);
					// Time is set only when the key is first stored; later TransID updates leave
					// it unchanged.
					if ((string)FilePathKey.GetValue("Time") == null)
					{
						FilePathKey.SetValue("Time", System.DateTime.Now);
					}
					FilePathKey.Close();
					UploadTransKey.Close();
					FilePathKey = null;
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Streams the file from offset to its end as a raw POST body, with throttling, progress
		/// updates and checks that the file still exists. It returns the reply, an empty string on
		/// failure or a size mismatch, or null if originalFilePath disappears at a 100 KB check.
		/// </summary>
		public string UploadBinaryFile(string uploadfile, string url, long offset, long fileSize)
		{
			FileStream fs = null;
			try
			{
				System.DateTime requestStartTime = System.DateTime.Now;
				System.DateTime writeCompleteTime = System.DateTime.Now;
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
				request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="   
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				request.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				request.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				request.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				request.Headers.Add("x-asc-device-name", GetMachineName());
				request.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				request.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

				request.Method = "POST";
				request.Timeout = -1;
				if (this.isgroupaware)
				{
					string authorizeString = makeAuthorizeString();
					request.Headers.Add("Authorization", authorizeString);
				}

				
				double speedLimit = 0;
				string sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";
				string sProxyDomain = "";

				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					// A speed of 0, or an unreadable one, means no throttling.
					speedLimit = System.Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
					speedLimit = 0;
					sUseProxy = "A";
					sProxyUId = "";
					sProxyPassword = "";
					sProxyUrl = "";
					sProxyPort = "";
				}

				if (sUseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					WebProxy proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

					if (sProxyUId.Length > 0)
					{
						NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
						if (sProxyDomain.Length > 0)
						{
							nc.Domain = sProxyDomain;
						}
						proxy.Credentials = nc;
					}

					request.Proxy = proxy;
				}
				else if (sUseProxy == "A")
				{
					Microsoft.Win32.RegistryKey IEKey;
					int IEProxy = 0;
					string IEProxyUrl = "";
					IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						IEProxy = (int)IEKey.GetValue("ProxyEnable");
						IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
						String[] IEProxySetting = IEProxyUrl.Split(';');
						for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
						{
							if (IEProxySetting[IEi].IndexOf("http=") >= 0)
							{
								IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						IEProxy = 0;
						IEProxyUrl = "";
					}
					if (IEProxy == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						WebProxy proxy = new WebProxy(IEProxyUrl);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						request.Proxy = proxy;
					}
					else
					{
						request.Proxy = null;
					}
				}
				else
				{
					request.Proxy = null;
				}

				fs = new System.IO.FileStream(uploadfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				long sPos = offset;
				int percentage = 0;
				try
				{
					long size = 0;
					size = fs.Length;
					// Only the tail is declared: a 5000-byte file with offset 3000 sends 2000
					// bytes.
					request.ContentLength = size - offset;
					request.AllowWriteStreamBuffering = false;
					Stream stream = request.GetRequestStream();

					// A zero-byte file gets a zero-length buffer, so the loop ends at once and
					// sPos stays at offset.
					byte[] buffer = new Byte[(int)Math.Min(4096, fs.Length)];
					int bytesRead = 0;
					long iStep = sPos;
					// Seeks to the relay's offset so only the missing tail is read.
					fs.Position = offset;
					int pMultiple = 0;
					requestStartTime = System.DateTime.Now;
					System.DateTime iActivityTime = System.DateTime.Now;
					while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)
					{
						sPos += bytesRead;
						// After every 100 KB sent, it checks that the file still exists and
						// rereads the speed limit, so a change applies during a long upload.
						if ((sPos - iStep) > 102400)
						{
							iStep = sPos;
							if (File.Exists(this.originalFilePath) == false)
							{
								return null;
							}
							try
							{
								speedLimit = System.Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
							}
							catch
							{
								speedLimit = 0;
							}
						}

						if (speedLimit > 0)
						{
							// The pause is 4096/limit ms per block; a limit of 256 gives 16 ms.
							System.Threading.Thread.Sleep((int)(4096/ ((long)speedLimit)));
						}

						try
						{
							stream.Write(buffer, 0, bytesRead);
						}
						catch
						{

							try
							{
								fs.Close();
								fs.Dispose();
								fs = null;
							}
							catch
							{
							}
							return "";
						}
						pMultiple += bytesRead;
						
						
						// With full 4096-byte reads this runs about every 20 blocks, 81920 bytes.
						if (pMultiple >= (bytesRead * 20))
						{
							writeCompleteTime = System.DateTime.Now;
						    float RealActionSpeed = (((bytesRead * 20) * 8) / 1024)/(((float)((writeCompleteTime - iActivityTime).TotalMilliseconds))/1000);
		                    if (RealActionSpeed > 1024)
                        		  RealActionSpeed = 1024;
                    		else if (RealActionSpeed < 256)
                       		   RealActionSpeed = 256;
                   		 	else
                        		   RealActionSpeed = 512;
							iActivityTime = System.DateTime.Now;

							pMultiple = 0;
							if (File.Exists(this.originalFilePath) == false)
							{
								try
								{
									fs.Close();
									fs.Dispose();
									fs = null;
								}
								catch
								{
								}
								return "";
							}
							
							// Progress is a percentage of the whole file, including the part sent
							// before: 512000 of 1024000 bytes gives 50.
							percentage =  Convert.ToInt32((sPos * 100)/fs.Length);
							setPercentage(Convert.ToString(percentage));
						}
						
					}
					setPercentage("");
				}
				catch
				{
				}
				try
				{
					fs.Close();
					fs.Dispose();
					fs = null;
				}
				catch
				{
				}
				// fileSize comes from the caller's earlier FileInfo read. If the file changed
				// size, or the loop ended early on a swallowed error, an empty string is returned
				// before any reply is read.
				if (sPos != fileSize)
				{
					return "";
				}

				StreamReader streamReader = new StreamReader(request.GetResponse().GetResponseStream());
				writeCompleteTime = System.DateTime.Now;
				lastActionTime = System.Convert.ToInt64((writeCompleteTime - unix_start_time).TotalSeconds);
				lastActionDelta = (long)(writeCompleteTime - requestStartTime).TotalMilliseconds;
				lastActionCommand = url;
				// Records only the bytes sent in this call, not offset.
				lastActionLength = sPos - offset;
				percentage = 100;
				Key.Close();
				Key = null;
				return streamReader.ReadToEnd();
			}
			catch (WebException webex)
			{
				debugLog("ERROR", "UploadBinaryFile Error!" + webex.Message, true);
				if (fs != null)
				{
					fs.Close();
				}
				return "";
			}
			catch (Exception ex)
			{
				debugLog("ERROR", "UploadBinaryFile Error!" + ex.Message, true);
				if (fs != null)
				{
					fs.Close();
				}
				this.progressValue = 100;
				return "";
			}
		}
		/// <summary>
		/// Publishes transfer progress in the RemoteDrive key: a percentage while data moves, and
		/// an empty string when a transfer ends or fails.
		/// </summary>
		private void setPercentage(string msg)
		{
			RegistryKey key01 = (Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive"));
			key01.SetValue("Percentage", msg);
			key01.Close();
		}
		/// <summary>
		/// Posts the file as multipart/form-data, with one part per querystring entry and then the
		/// file part. It returns the reply, or null on any error or if originalFilePath disappears
		/// during the upload.
		/// </summary>
		public string UploadFileEx(string uploadfile, string url, string fileFormName,
		                           string contenttype, System.Collections.Specialized.NameValueCollection querystring,
		                           System.Net.CookieContainer cookies)
		{
			try
			{
				// A null or empty form field name defaults to "file", and the content type to
				// application/octet-stream.
				if ((fileFormName == null) ||
				    (fileFormName.Length == 0))
				{
					fileFormName = "file";
				}

				if ((contenttype == null) ||
				    (contenttype.Length == 0))
				{
					contenttype = "application/octet-stream";
				}

				string postdata;
				postdata = "?";
				if (querystring != null)
				{
					foreach (string key in querystring.Keys)
					{
						postdata += key + "=" + querystring.Get(key) + "&";
					}
				}

				Uri uri = new Uri(url);
				// The boundary is ten dashes followed by the current tick count in hex.
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
				HttpWebRequest webrequest = (HttpWebRequest) WebRequest.Create(uri);
				webrequest.CookieContainer = cookies;
				webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
				webrequest.Method = "POST";
				webrequest.Timeout = -1;

				string sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";
				string sProxyDomain = "";

				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
					sUseProxy = "A";
					sProxyUId = "";
					sProxyPassword = "";
					sProxyUrl = "";
					sProxyPort = "";
				}

				if (sUseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					WebProxy proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

					if (sProxyUId.Length > 0)
					{
						NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
						if (sProxyDomain.Length > 0)
						{
							nc.Domain = sProxyDomain;
						}
						proxy.Credentials = nc;
					}

					webrequest.Proxy = proxy;
				}
				else if (sUseProxy == "A")
				{
					Microsoft.Win32.RegistryKey IEKey;
					int IEProxy = 0;
					string IEProxyUrl = "";
					IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						IEProxy = (int)IEKey.GetValue("ProxyEnable");
						IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
						String[] IEProxySetting = IEProxyUrl.Split(';');
						for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
						{
							if (IEProxySetting[IEi].IndexOf("http=") >= 0)
							{
								IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						IEProxy = 0;
						IEProxyUrl = "";
					}
					if (IEProxy == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						WebProxy proxy = new WebProxy(IEProxyUrl);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						webrequest.Proxy = proxy;
					}
					else
					{
						webrequest.Proxy = null;
					}
				}
				else
				{
					webrequest.Proxy = null;
				}

				// Build up the post message header
				StringBuilder sb = new StringBuilder();
				// Each field becomes its own part: the boundary line, a Content-Disposition header
				// with the key, a blank line, then the value.
				if (querystring != null)
				{
					foreach (string key in querystring.Keys)
					{
						sb.Append("--");
						sb.Append(boundary);
						sb.Append("\r\n");
						sb.Append("Content-Disposition: form-data; name=\"");
						sb.Append(key);
						sb.Append("\"");
						sb.Append("\r\n\r\n");
						sb.Append(querystring.Get(key));
						sb.Append("\r\n");
					}
				}

				sb.Append("--");
				sb.Append(boundary);
				sb.Append("\r\n");
				sb.Append("Content-Disposition: form-data; name=\"");
				sb.Append(fileFormName);
				sb.Append("\"; filename=\"");
				// The part's filename is this.fileName, not the name of the file being read.
				sb.Append(this.fileName);
				sb.Append("\"");
				sb.Append("\r\n");
				sb.Append("Content-Type: ");
				sb.Append(contenttype);
				sb.Append("\r\n");
				sb.Append("\r\n");

				string postHeader = sb.ToString();
				byte[] postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(postHeader);

				// Build the trailing boundary string as a byte array
				// ensuring the boundary appears on a line by itself
				byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

				FileStream fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);

				// ContentLength has to match exactly what is written: header bytes plus file bytes
				// plus the trailing boundary.
				long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
				webrequest.ContentLength = length;

				Stream requestStream = webrequest.GetRequestStream();

				// Write out our post header
				requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

				// Write out the file contents
				byte[] buffer = new Byte[checked((uint)Math.Min(4096, fileStream.Length))];
				int bytesRead = 0;
				int totalBytesRead = 0;
				int lastTotalBytesRead = 0;
				while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					totalBytesRead += bytesRead;
					if ((totalBytesRead - lastTotalBytesRead) > 102400)
					{
						lastTotalBytesRead = totalBytesRead;
						if (File.Exists(this.originalFilePath) == false)
						{
							// Checked after each 100 KB read; returns null while the request is
							// still open.
							return null;
						}
					}
					requestStream.Write(buffer, 0, bytesRead);
				}

				// Write out the trailing boundary
				requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);

				StreamReader responseReader = new StreamReader(webrequest.GetResponse().GetResponseStream());
				this.progressValue = 100;
				fileStream.Close();
				Key.Close();
				Key = null;
				return responseReader.ReadToEnd();
			}
			catch
			{
				this.progressValue = 100;
				return null;
			}
		}
		/// <summary>
		/// Prefixes the entry with its level, as in "INFO:text".
		/// </summary>
		private void debugLog(string type, string strLog, bool isErr = false)
		{
			log.writeLog2(type + ":" + strLog, isErr);
		}
		/// <summary>
		/// Downloads downloadFileID into downloadPath from offset 0 and logs the outcome.
		/// Percentage is always cleared at the end, and a missing token skips the download
		/// entirely.
		/// </summary>
		public void downloadFile()
		{
			if (string.IsNullOrEmpty(this.tokenString))
			{
				setPercentage("");
				return;
			}
			if (this.etagString == "")
			{
				this.etagString = "system.new";
			}
			string strUrlOption = "";
			long offset = 0;
			XmlDocument SerializedData = new XmlDocument();
			try
			{
				Int64 fSize = downloadFileFromWeb(webRelayURL
					+ "/webrelay/directdownload/" + tokenString
					+ "/?fi=" + downloadFileID + strUrlOption, this.downloadPath, this.downloadPath, offset);
				// A negative size is an error code from downloadFileFromWeb: -888 for a web
				// failure, -999 for any other failure.
				if (fSize < 0)
					debugLog("ERROR", "download file fail (" + fSize + "):" + this.downloadPath, true);
				else
					debugLog("INFO", "download file ok!:" + this.downloadPath);
				setPercentage("");
			}
			catch
			{
				debugLog("ERROR", "downloadFile: Unexpected Error.", true);
				setPercentage("");
			}
		}
		/// <summary>
		/// GETs remoteFilename and writes the body to localFilename. It returns offset plus the
		/// bytes received, -888 on a WebException, or -999 on any other exception. Stream, response
		/// and file are closed on every path.
		/// </summary>
		public Int64 downloadFileFromWeb(string remoteFilename, string localFilename, string originalFilename, Int64 offset)
		{
			DateTime requestTime;
			DateTime responseTime;
			Int64 downloadedLength = offset;
			Stream stream = null;
			FileStream fs = null;
			WebResponse webresp = null;
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(remoteFilename);

				// The last-action fields are sent only when the previous request was itself a
				// direct download; otherwise the cookie leaves out a, t, d and l.
				if(lastActionCommand.Contains("/webrelay/directdownload"))
					request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a="
						+ this.lastActionCommand + ";t="
						+ this.lastActionTime.ToString()
						+ ";d="
						+ this.lastActionDelta.ToString()
						+ ";l="
						+ this.lastActionLength.ToString()
						+ ";c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
				   		+ ";" + "sid=" + SAPIDATA.sequenceID);
				else
					request.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;"
						+ "c=0;v="
						+ SAPIDATA.versionString + ";BRIVETIX_MANU="
						+ SAPIDATA.SystemManufacturer + ";BRIVETIX_PROD="
						+ SAPIDATA.SystemModel + ";OS_VER="
						+ Convert.ToString(Environment.OSVersion.Version.Major)
						+ " "
						+ Convert.ToString(Environment.OSVersion.Version.Minor)
						+ ";" + "sid=" + SAPIDATA.sequenceID);
				request.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				request.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				request.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				request.Headers.Add("x-asc-device-name", GetMachineName());
				request.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				request.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);

				string sUseProxy = "";
				string sProxyUId = "";
				string sProxyPassword = "";
				string sProxyUrl = "";
				string sProxyPort = "";
				string sProxyDomain = "";
				RegistryKey Key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\RemoteDrive");
				try
				{
					Convert.ToInt32((string)Key.GetValue("UploadSpeedInKbps"));
					sUseProxy = (string)Key.GetValue("UseProxy");
					sProxyUId = (string)Key.GetValue("ProxyUID");
					sProxyPassword = (string)Key.GetValue("ProxyPassword");
					sProxyUrl = (string)Key.GetValue("ProxyUrl");
					sProxyPort = (string)Key.GetValue("ProxyPort");
				}
				catch
				{
					// Unlike the other request builders, a failure reading the settings here means
					// a direct connection, not automatic detection.
					sUseProxy = "N";
					sProxyUId = "";
					sProxyPassword = "";
					sProxyUrl = "";
					sProxyPort = "";
				}

				if (sUseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					WebProxy proxy = new WebProxy("http://" + sProxyUrl + ":" + sProxyPort + "/");

					if (sProxyUId.Length > 0)
					{
						NetworkCredential nc = new NetworkCredential(sProxyUId, sProxyPassword);
						if (sProxyDomain.Length > 0)
						{
							nc.Domain = sProxyDomain;
						}
						proxy.Credentials = nc;
					}

					request.Proxy = proxy;
				}
				else if (sUseProxy == "A")
				{
					Microsoft.Win32.RegistryKey IEKey;
					int IEProxy = 0;
					string IEProxyUrl = "";
					IEKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						IEProxy = (int)IEKey.GetValue("ProxyEnable");
						IEProxyUrl = (string)IEKey.GetValue("ProxyServer");
						String[] IEProxySetting = IEProxyUrl.Split(';');
						for (int IEi = 0; IEi < IEProxySetting.Length; IEi++)
						{
							if (IEProxySetting[IEi].IndexOf("http=") >= 0)
							{
								IEProxyUrl = IEProxySetting[IEi].Substring(IEProxySetting[IEi].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						IEProxy = 0;
						IEProxyUrl = "";
					}
					if (IEProxy == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						WebProxy proxy = new WebProxy(IEProxyUrl);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						request.Proxy = proxy;
					}
					else
					{
						request.Proxy = null;
					}
				}
				else
				{
					request.Proxy = null;
				}

				request.UserAgent = "Mozilla 5.0";
				requestTime = System.DateTime.Now;
				if (request != null)
				{
					webresp = request.GetResponse();
					long contentLength = webresp.ContentLength;
					if (webresp != null)
					{
						stream = webresp.GetResponseStream();
						// Offset 0 creates or truncates the file; any other offset appends to the
						// existing file.
						if (offset == 0)
						{
							fs = File.Create(localFilename);
						}
						else
						{
							fs = new FileStream(localFilename, FileMode.Append ); 

						}
						byte[] buffer = new byte[1024];
						int bytesRead;
						do
						{
							bytesRead = stream.Read(buffer, 0, buffer.Length);
							fs.Write(buffer, 0, bytesRead);
							downloadedLength += bytesRead;
							int percentage = 0;
							if (contentLength > 0)
							{
								 // The percentage includes offset. With a content length of 2048,
								 // two full 1024-byte reads give 100. An unknown length of -1
								 // reports 0 throughout.
								 percentage = Convert.ToInt32((downloadedLength * 100) / contentLength);
							}
							setPercentage(Convert.ToString(percentage));
						}
						while (bytesRead > 0);
					}
					responseTime = System.DateTime.Now;
					lastActionTime = System.Convert.ToInt64((responseTime - unix_start_time).TotalSeconds);
					lastActionDelta = (long)(responseTime - requestTime).TotalMilliseconds;
					lastActionCommand = remoteFilename;
					// The recorded length includes offset, not only the bytes received in this
					// call.
					lastActionLength = downloadedLength;
				}

				if (webresp != null)
				{
					webresp.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				Key.Close();
				Key = null;
				return downloadedLength;
			}
			catch (WebException webex)
			{
				debugLog("ERROR", "downloadFileFromWeb web error, message = " + webex.Message + ", stack trace = " + webex.StackTrace, true);

				if (webresp != null)
				{
					webresp.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				return -888;
			}
			catch (Exception ex)
			{
				debugLog("ERROR", "downloadFileFromWeb error, message = " + ex.Message + ", stack trace = " + ex.StackTrace, true);

				if (webresp != null)
				{
					webresp.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				return -999;
			}
		}

		/// <summary>
		/// Certificate policy type nested in this class, implementing ICertificatePolicy.
		/// </summary>
		internal class TrustAllCertificatePolicy : ICertificatePolicy
		{
			public TrustAllCertificatePolicy()
			{
			}

			/// <summary>
			/// Returns true only when problem is 0; any non-zero problem code rejects the
			/// certificate.
			/// </summary>
			public bool CheckValidationResult(ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, WebRequest req, int problem)
			{
				return problem == 0;
			}
		}
	}
}
