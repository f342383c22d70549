/*
 * Handles file-system callback events for a drive whose folders and files live on a remote relay
 * server, using an in-memory item cache (FITEM_OP) keyed by path. CbFsCreateFile works out the
 * acting user and token and checks create rights on the cached parent. For a directory it posts an
 * XML create request to infoRelayURL and caches the new folder. For a file it adds the item
 * through AddFileToitemList and, with the new server API, attaches a reference-counted
 * FileStreamContext to e.FileContext. CbFsSetAllocationSize enforces size limits, and
 * CbFsIsDirectoryEmpty refreshes a time-limited browse cache. These methods share etagString,
 * tokenReturn, IsServerHadRestBrowse and the cached items.
 */
using callback.CBFSConnect;
using Obsaza.Utility;
using RalvoRio;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace RalvoRio
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Failures are reported only through e.ResultCode. Early returns that don't set it leave
		/// the code as the event arrived. An exception reaching the outer catch becomes
		/// ERROR_WRITE_FAULT.
		/// </summary>
		private void CbFsCreateFile(object sender, CbfsCreateFileEventArgs e)
		{
			QAL.Add_QuickLOG(">> CbFsCreateFile - " + e.FileName);
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
			string expectedPath = e.FileName;
			// 0x10 is the Windows directory attribute bit, so flag is true for a file request and
			// false for a directory request. The branch at the "if (!flag)" test depends on this.
			bool flag = (e.Attributes & 0x10) == 0L;

			try
			{
				// Any pending entry for this path is dropped under its invariant lower-cased,
				// trimmed form. Errors are swallowed so they never block the create.
				string path2 = e.FileName;
				path2 = path2.ToLower(CultureInfo.InvariantCulture).Trim();
				if (inPropFind_Temp.ContainsKey(path2))
				{
					inPropFind_Temp.Remove(path2);
				}
			}
			catch
			{
			}
			try
			{
				DateTime dtNowCF = DateTime.Now;
				// tickCF starts as raw DateTime ticks but is later reused for whole seconds since
				// unix_start_time, so its unit depends on the branch.
				double tickCF = dtNowCF.Ticks;
				string windownCF = "";
				string userTokenCF = "";
				// In this mode every request acts as the originating Windows user with that user's
				// token. Otherwise the running user and the shared tokenReturn.token are used.
				if (commandUserEarnToken)
				{
					try
					{
						windownCF = OriginatorUserName();
					}
					catch
					{
					}

					log.writeLog2("CreateFile user WindowsIdentity name: " + windownCF, false);
					try
					{
						// Strips a domain prefix, e.g. "DOMAIN\alice" becomes "alice". The test is
						// "> 0", so a name that starts with a backslash is left unchanged.
						if (windownCF.IndexOf("\\") > 0)
						{
							windownCF = windownCF.Substring(windownCF.IndexOf("\\") + 1);
						}
					}
					catch
					{
					}
					// A separate token is fetched only for users other than commandUserID. An
					// empty result from either path falls back to the shared token.
					if (windownCF != commandUserID)
					{
						userTokenCF = GetEventUserToken("CreateFile", windownCF);
					}
					if (string.IsNullOrEmpty(userTokenCF))
					{
						userTokenCF = tokenReturn.token;
					}
					if (stringDebug > 3)
					{
						// Only the presence of the token is logged, never its value.
						log.writeLog2("CreateFile user WindowsIdentity userToken: " + (string.IsNullOrEmpty(userTokenCF) ? "" : "***"), false);
					}
				}
				else {
					windownCF = RuningUserID;
					userTokenCF = tokenReturn.token;
				}

				log.writeLog2("CreateFile usern: " + windownCF, false);
				
				itemStorage tempItem = null;
				itemStorage tempItemP = null;
				string folderDisplay = "";
				log.writeLog2("Event CreateFile Path :" + expectedPath, false);
				string key;
				try
				{
					// Splits the path into a parent key and last segment. "\Docs" gives key "\"
					// and display "Docs". "\A\B" gives "\A" and "B". "\A\B\" keeps key "\A\B\"
					// with an empty display.
					string expectedPath2 = expectedPath;
					int pos = expectedPath2.LastIndexOf("\\");
					if (pos == 0)
					{
						key = "\\";
						folderDisplay = expectedPath2.Substring(1, expectedPath2.Length - 1);
					}
					else if (pos == expectedPath2.Length - 1)
					{
						key = expectedPath2.Substring(0, expectedPath2.Length - 1) + "\\";
						folderDisplay = "";
					}
					else
					{
						key = expectedPath2.Substring(0, pos);
						folderDisplay = expectedPath2.Substring(pos + 1, expectedPath2.Length - pos - 1);
					}
					if (stringDebug > 0)
					{
						log.writeLog2("key :" + key + ", folderDisplay :" + folderDisplay, false);
					}
					// If the path is already cached, the request is treated as an open. The write
					// flag comes from DesiredAccess bit 2 (FILE_WRITE_DATA), and the method
					// returns without contacting the server.
					tempItem = FITEM_OP.OP_Fitem_Get(expectedPath, flag);
					if (tempItem != null)
					{
						try
						{
							if ((e.DesiredAccess & 2) != 0)
							{
								tempItem.OpenFileAccess_isWrite = true;
							}
							else
							{
								tempItem.OpenFileAccess_isWrite = false;
							}
						}
						catch
						{
						}
						tempItem.isFileOpen = true;
						if (stringDebug > 0)
						{
							log.writeLog2("CreateDirectory Directory exists", false);
						}
						return;
					}
					tempItem = FITEM_OP.OP_Fitem_Get(key, flag);
				}
				catch (Exception ex2)
				{
					log.writeLog2("CreateFile get tempItem error: " + ex2.Message, true);
				}
				string path = "";
				try
				{
					// The parent path is computed again by trimming one trailing backslash and
					// cutting at the last one. "\A\B\" becomes "\A", "\A" becomes "\", and "\"
					// stays "\".
					string expectedPath3 = expectedPath;
					if ((expectedPath3 ?? "") != "\\")
					{
						if (expectedPath3.EndsWith("\\"))
						{
							expectedPath3 = expectedPath3.Substring(0, expectedPath3.Length - 1);
						}
						path = expectedPath3.Substring(0, expectedPath3.LastIndexOf("\\"));
						if (string.IsNullOrEmpty(path))
						{
							path = "\\";
						}
					}
					else
					{
						path = "\\";
					}
					// The parent must already be in the cache. A missing parent, or one whose id
					// is "co" or "ps", rejects the create with ERROR_WRITE_PROTECT.
					tempItemP = FITEM_OP.OP_Fitem_Get(path, false);
					if (tempItemP == null)
					{
						e.ResultCode = ERROR_WRITE_PROTECT;
						return;
					}
					if ((tempItemP.id ?? "") == "co")
					{
						e.ResultCode = ERROR_WRITE_PROTECT;
						return;
					}
					if ((tempItemP.id ?? "") == "ps")
					{
						e.ResultCode = ERROR_WRITE_PROTECT;
						return;
					}
					// With a contributor set, rights come from the contributor entity fields;
					// otherwise from Privilege and userId. An owner (parent userId equal to
					// RuningUserID, ignoring case) needs CanCreate; anyone else needs CanCreateT.
					if (!string.IsNullOrEmpty(tempItemP.contributor))
					{
						Function_Class.PrivilegeRight pGEPriv = FC.GetRightFromEntityMode(tempItemP.contributor_contributor, tempItemP.contributor_teamMember);
						if (tempItemP.userId.ToLower() == RuningUserID.ToLower())
						{
							if (!pGEPriv.CanCreate)
							{
								e.ResultCode = ERROR_WRITE_PROTECT;
								return;
							}
						}
						else
						{
							if (!pGEPriv.CanCreateT)
							{
								e.ResultCode = ERROR_WRITE_PROTECT;
								return;
							}
						}
					}
					else
					{
						Function_Class.PrivilegeRight pPre = FC.GetRightFromPrivilege(tempItemP.Privilege, tempItemP.userId);
						if (tempItemP.userId.ToLower() == RuningUserID.ToLower())
						{
							if (!pPre.CanCreate)
							{
								e.ResultCode = ERROR_WRITE_PROTECT;
								return;
							}
						}
						else
						{
							if (!pPre.CanCreateT)
							{
								e.ResultCode = ERROR_WRITE_PROTECT;
								return;
							}
						}
					}
				}
				catch (Exception ex3)
				{
					throw ex3;
				}
				
				// Directory creation is handled entirely on the server before anything is cached
				// locally.
				if (!flag)
				{
					try
					{
						log.writeLog2("CreateDirectory :" + expectedPath + "PID:" + tempItemP.id, false);
						dtNowCF = DateTime.Now;
						// Each timestamp is whole seconds since unix_start_time in UTC.
						// Convert.ToUInt32 rounds and throws OverflowException when out of range,
						// which the catch below turns into ERROR_WRITE_FAULT.
						tickCF = dtNowCF.ToUniversalTime().Subtract(unix_start_time).TotalSeconds;
						string Fcreatedtime = Convert.ToString(Convert.ToUInt32(tickCF));
						dtNowCF = DateTime.Now;
						tickCF = dtNowCF.ToUniversalTime().Subtract(unix_start_time).TotalSeconds;
						string FtimeAccess = Convert.ToString(Convert.ToUInt32(tickCF));
						dtNowCF = DateTime.Now;
						tickCF = dtNowCF.ToUniversalTime().Subtract(unix_start_time).TotalSeconds;
						string FtimeW = Convert.ToString(Convert.ToUInt32(tickCF));
						String FtimeSTR = "<creationtime>" + Fcreatedtime + "</creationtime><lastaccesstime>" + FtimeAccess + "</lastaccesstime><lastwritetime>" + FtimeW + "</lastwritetime>";
						// etagString is shared state. It is seeded with "system.new" when empty
						// and replaced by the server's scrip after a successful create.
						if (etagString == "")
						{
							etagString = "system.new";
						}
						
						XmlDocument xmldoc = new XmlDocument();
						string FuserId = GetFitemUserID(tempItemP.id, tempItemP.userId, "");
						bool groupaware = false;
						string reu;
						if (commandUserEarnToken)
						{
							// The request is group-aware when the parent's root is flagged, the
							// owner differs from the acting user, commandIsGroupaware is set, or
							// commandFolderID is "s5" or "s6". Only the display name is
							// Base64-encoded; other values are inserted as they are.
							if (tempItemP.isRootFolderisG || FuserId != windownCF || commandIsGroupaware || (commandFolderID.ToLower() ?? "") == "s5" || (commandFolderID.ToLower() ?? "") == "s6")
							{
								groupaware = true;
								reu = "<create><token>" + userTokenCF + "</token><scrip>" + etagString + "</scrip><userid>" + windownCF + "</userid><parent>" + tempItemP.id + "</parent><display>" + SimpleBase64.Encode(folderDisplay) + "</display><isencrypted>" + tempItemP.isEncrypted + "</isencrypted><attribute>" + FtimeSTR + "</attribute>" + "<isgroupaware>1</isgroupaware>" + "</create>";
							}
							else
							{
								reu = "<create><token>" + userTokenCF + "</token><scrip>" + etagString + "</scrip><userid>" + windownCF + "</userid><parent>" + tempItemP.id + "</parent><display>" + SimpleBase64.Encode(folderDisplay) + "</display><isencrypted>" + tempItemP.isEncrypted + "</isencrypted><attribute>" + FtimeSTR + "</attribute></create>";
							}
						}
						else if (tempItemP.isRootFolderisG || FuserId != RuningUserID || commandIsGroupaware || (commandFolderID.ToLower() ?? "") == "s5" || (commandFolderID.ToLower() ?? "") == "s6")
						{
							groupaware = true;
							reu = "<create><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + FuserId + "</userid><parent>" + tempItemP.id + "</parent><display>" + SimpleBase64.Encode(folderDisplay) + "</display><isencrypted>" + tempItemP.isEncrypted + "</isencrypted><attribute>" + FtimeSTR + "</attribute>" + "<isgroupaware>1</isgroupaware>" + "</create>";
						}
						else
						{
							reu = "<create><token>" + tokenReturn.token + "</token><scrip>" + etagString + "</scrip><userid>" + RuningUserID + "</userid><parent>" + tempItemP.id + "</parent><display>" + SimpleBase64.Encode(folderDisplay) + "</display><isencrypted>" + tempItemP.isEncrypted + "</isencrypted><attribute>" + FtimeSTR + "</attribute></create>";
						}
						if (stringDebug > 3)
						{
							// The regex masks the token before logging, e.g. "<token>abc</token>"
							// is logged as "<token>***</token>".
							log.writeLog2("XML :" + Regex.Replace(reu, "<token>.*?</token>", "<token>***</token>"), false);
						}
						string sPage;
						if (groupaware)
						{
							sPage = postData(infoRelayURL + "/folder/create/", reu, groupaware);
						}
						else
						{
							sPage = postData(infoRelayURL + "/folder/create/", reu, false);
						}
						// In ticket mode, a reply that CheckStatus2_XML accepts ends the event
						// with no result code. A status 2 reply otherwise triggers Status2Handle,
						// but the request is only resent by the retry loop.
						if (commandTicketMode && CheckStatus2_XML(sPage))
						{
							return;
						}
						if (sPage.IndexOf("<status>2</status>") != -1)
						{
							Status2Handle(windownCF);
						}
						string status = "";
						// If parsing fails, status stays "", which counts as non-zero and enters
						// the retry loop.
						try
						{
							xmldoc.LoadXml(sPage);
							XmlNodeList nodelist = xmldoc.SelectNodes("create");
							status = nodelist.Item(0).SelectNodes("status").Item(0).InnerText;
						}
						catch
						{
						}
						int inTicket_i = 0;
						// Retries while the status is not "0" and "<status>" is absent from
						// command4901RetryNot. For example, status "5" with "<5>" listed stops at
						// once. With command4901RetryMax 3, at most three resends follow, each
						// after command4901RetryInt seconds.
						while (status != "0" && command4901RetryNot.IndexOf("<" + status + ">") < 0)
						{
							if (stringDebug > 0)
							{
								log.writeLog2("folder create err:" + sPage, true);
							}
							inTicket_i++;
							if (inTicket_i > command4901RetryMax)
							{
								break;
							}
							Thread.Sleep(command4901RetryInt * 1000);
							try
							{
								// Retries always send with group-aware false, whatever the first
								// attempt used.
								sPage = postData(infoRelayURL + "/folder/create/", reu, false);
								if (commandTicketMode && CheckStatus2_XML(sPage))
								{
									return;
								}
								xmldoc.LoadXml(sPage);
								XmlNodeList nodelist2 = xmldoc.SelectNodes("create");
								status = nodelist2.Item(0).SelectNodes("status").Item(0).InnerText;
							}
							catch
							{
							}
						}
						// Status 999 is logged, and the event fails with ERROR_WRITE_FAULT.
						if (sPage.IndexOf("<status>999</status>") != -1)
						{
							log.writeLog2("OnCreateDirectory http return error :" + sPage, false);
							e.ResultCode = ERROR_WRITE_FAULT;
							return;
						}
						if (stringDebug > 3)
						{
							log.writeLog2("XML :" + sPage, false);
						}
						
						// A malformed reply or missing create node throws here and becomes
						// ERROR_WRITE_FAULT. A parsed status other than "0" also ends with
						// ERROR_WRITE_FAULT.
						xmldoc.LoadXml(sPage);
						XmlNodeList nodelist3 = xmldoc.SelectNodes("create");
						string inst = "";
						string insID = "";
						if (nodelist3.Item(0).SelectNodes("status").Count > 0)
						{
							inst = nodelist3.Item(0).SelectNodes("status").Item(0).InnerText;
						}
						if ((inst ?? "") == "0")
						{
							if (nodelist3.Item(0).SelectNodes("scrip").Count > 0)
							{
								etagString = nodelist3.Item(0).SelectNodes("scrip").Item(0).InnerText;
							}
							if (nodelist3.Item(0).SelectNodes("id").Count > 0)
							{
								insID = nodelist3.Item(0).SelectNodes("id").Item(0).InnerText;
							}
							// The new folder inherits isEncrypted from its parent. Its owner is
							// derived from the parent's id and owner together with the new id.
							tempItem = new itemStorage();
							tempItem.id = insID;
							tempItem.isEncrypted = tempItemP.isEncrypted;
							tempItem.type = "FOLDER";
							tempItem.parentFolderid = tempItemP.id;
							tempItem.userId = GetFitemUserID(tempItemP.id, tempItemP.userId, tempItem.id);
							itemStorage obj = tempItem;
							dtNowCF = DateTime.Now;
							obj.lastAccessTime = Convert.ToUInt32(dtNowCF.ToUniversalTime().Subtract(unix_start_time).TotalSeconds);
							tempItem.lastAccessTime = GetTickToSec_NowTime();
							tempItem.lastmodifiedtime = GetTickToSec_NowTime();
							tempItem.createdtime = GetTickToSec_NowTime();
							long walo = 0L;
							long ftick;
							if (tempItem.createdtime > 0)
							{
								// Seconds become DateTime ticks at 10,000,000 per second from
								// unix_start_time. A createdtime of 60 lands one minute after
								// unix_start_time.
								ftick = (tempItem.createdtime + walo) * 10000000 + unix_start_time.Ticks;
								tempItem.FileTimeC = new DateTime(ftick);
							}
							if (tempItem.lastmodifiedtime > 0)
							{
								ftick = (tempItem.lastmodifiedtime + walo) * 10000000 + unix_start_time.Ticks;
								tempItem.FileTimeM = new DateTime(ftick);
							}
							path = Path.GetDirectoryName(expectedPath);
							// Resetting the parent's lastFolderBrowseTime to 0 makes the next
							// browse of the parent treat its cache as expired. Copying limits,
							// privilege and contributor fields lets later rights checks on the
							// child use the parent's rules.
							tempItemP = FITEM_OP.OP_Fitem_Get(path, false);
							if (tempItemP != null)
							{
								tempItemP.lastFolderBrowseTime = 0;
								try
								{
									if ((e.DesiredAccess & 2) != 0)
									{
										tempItemP.OpenFileAccess_isWrite = true;
									}
									else
									{
										tempItemP.OpenFileAccess_isWrite = false;
									}
								}
								catch
								{
								}
								tempItem.Filesizelimit = tempItemP.Filesizelimit;
								tempItem.Privilege = tempItemP.Privilege;
								tempItem.isRootFolderisG = tempItemP.isRootFolderisG;
								tempItem.contributor = tempItemP.contributor;
								tempItem.contributor_contributor = tempItemP.contributor_contributor;
								tempItem.contributor_teamMember = tempItemP.contributor_teamMember;
							}
							if (stringDebug > 0)
							{
								log.writeLog2("new folder id :" + tempItem.id, false);
							}
							if (stringDebug > 0)
							{
								log.writeLog2("new folder key :" + expectedPath, false);
							}
							// The item is cached under its full path, so the lookup near the top
							// of this method finds it on the next open.
							FITEM_OP.OP_Fitem_Add(expectedPath, tempItem, false);
							log.writeLog2("CreateDirectory OK: " + expectedPath + " UID:" + tempItem.userId, false);
							return;
						}
						e.ResultCode = ERROR_WRITE_FAULT;
					}
					catch
					{
						e.ResultCode = ERROR_WRITE_FAULT;
						return;
					}
				}
				else
				{
					log.writeLog2("CreateFile : " + expectedPath, false);
					itemStorage tempItemU_AddF = null;
					string Edkey = e.FileName;
					// Polls for the cached item. Each pass tries AddFileToitemList, then looks the
					// item up again. There are at most six add attempts, with a 20 ms wait between
					// them, before giving up.
					tempItemU_AddF = FITEM_OP.OP_Fitem_Get(Edkey, true);
					int inInt = 0;
					while (tempItemU_AddF == null)
					{
						try
						{
							string FuserD = GetFitemUserID(tempItemP.id, tempItemP.userId, "");
							// Per-user mode adds the file as the originator with that user's
							// token. Otherwise it adds the file as the parent's owner with the
							// shared token.
							if (commandUserEarnToken)
							{
								if (tempItemU_AddF == null)
								{
									tempItemU_AddF = AddFileToitemList(expectedPath, windownCF, userTokenCF, true, tempItemP.isRootFolderisG);
								}
								else
								{
									AddFileToitemList(expectedPath, windownCF, userTokenCF, true, tempItemP.isRootFolderisG);
								}
							}
							else if (tempItemU_AddF == null)
							{
								tempItemU_AddF = AddFileToitemList(expectedPath, FuserD, tokenReturn.token, true, tempItemP.isRootFolderisG);
							}
							else
							{
								AddFileToitemList(expectedPath, FuserD, tokenReturn.token, true, tempItemP.isRootFolderisG);
							}
						}
						catch (Exception ex)
						{
							log.writeLog2("CreateFile error: " + ex.Message + "\n" + ex.StackTrace, true);
						}
						inInt++;
						tempItemU_AddF = FITEM_OP.OP_Fitem_Get(Edkey, true);
						if (tempItemU_AddF != null || inInt > 5)
						{
							break;
						}
						Task.Delay(20).Wait();
					}
					// A still-missing item is only logged; processing continues to the stream
					// setup below.
					if (tempItemU_AddF == null)
					{
						log.writeLog2("CreateFile add LastOpUserName: tempItemU is null", false);
					}
					else
					{
						try
						{
							tempItemU_AddF.isFileOpen = true;
							tempItemU_AddF.LastOpUserName = windownCF;
							log.writeLog2("CreateFile add LastOpUserName: " + tempItemU_AddF.LastOpUserName, false);
						}
						catch (Exception ex2)
						{
							log.writeLog2("CreateFile add LastOpUserName error: " + ex2.Message, true);
						}
						
						// As for folders, the parent's browse cache is invalidated and its size
						// limit, privilege and contributor settings are copied to the new file
						// item.
						string dicpath = Path.GetDirectoryName(expectedPath);
						tempItemP = FITEM_OP.OP_Fitem_Get(dicpath, false);
						if (tempItemP != null)
						{
							tempItemP.lastFolderBrowseTime = 0L;
							tempItemU_AddF.Filesizelimit = tempItemP.Filesizelimit;
							tempItemU_AddF.Privilege = tempItemP.Privilege;
							tempItemU_AddF.isRootFolderisG = tempItemP.isRootFolderisG;
							tempItemU_AddF.contributor = tempItemP.contributor;
							tempItemU_AddF.contributor_contributor = tempItemP.contributor_contributor;
							tempItemU_AddF.contributor_teamMember = tempItemP.contributor_teamMember;
						}
					}
					// The context is passed to later events through a GCHandle stored in
					// e.FileContext. Both paths increment the context's counter once and allocate
					// one new handle to the same object.
					if (Use_New_ServerAPI)
					{
						Init_SAPIData();
						FileStreamContext Ctx = null;
						if (e.FileContext != IntPtr.Zero)
						{
							Ctx = (FileStreamContext)GCHandle.FromIntPtr(e.FileContext).Target;
							Ctx.IncrementCounter();
							e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(Ctx));
						}
						else
						{
							Ctx = new FileStreamContext();
							Ctx.NewCreateFIle = true;
							Return_GetOPUidToken UDret = default(Return_GetOPUidToken);
							if (tempItemU_AddF == null)
							{
								// Event_GetOPToken provides defaults, which the identity rules
								// below then override. These are the same group-aware rules as in
								// the folder create request.
								UDret = Event_GetOPToken(tempItemP);
							}
							else
							{
								UDret = Event_GetOPToken(tempItemU_AddF);
							}
							string FuserId = GetFitemUserID(tempItemP.id, tempItemP.userId, "");
							if (commandUserEarnToken)
							{
								if (tempItemP.isRootFolderisG || FuserId != windownCF || commandIsGroupaware || (commandFolderID.ToLower() ?? "") == "s5" || (commandFolderID.ToLower() ?? "") == "s6")
								{
									UDret.isG = true;
								}
								UDret.UID = windownCF;
								UDret.TOKEN = userTokenCF;
							}
							else
							{
								// Without per-user tokens, a group-aware stream acts as the
								// parent's owner and a plain one as RuningUserID, both with the
								// shared token.
								if (tempItemP.isRootFolderisG || FuserId != RuningUserID || commandIsGroupaware || (commandFolderID.ToLower() ?? "") == "s5" || (commandFolderID.ToLower() ?? "") == "s6")
								{
									UDret.isG = true;
									UDret.UID = FuserId;
								}
								else
								{
									UDret.UID = RuningUserID;
								}
								UDret.TOKEN = tokenReturn.token;
							}
							bool NeedNewNapiStream = false;
							// A new stream is built only when the context has none or its stream
							// belongs to a different path.
							if (Ctx.napiStream == null)
							{
								NeedNewNapiStream = true;
							}
							else if (Ctx.napiStream.FullPath != e.FileName)
							{
								NeedNewNapiStream = true;
							}
							if (NeedNewNapiStream)
							{
								long Filesizelimit = 0L;
								// Uses the parent's positive limit if it has one. Otherwise it
								// uses GETINFO_maxfilesize when the parent's owner equals
								// commandUserID (invariant, case-insensitive), or else 0. For
								// example, a limit of 0 with owner "Alice" and commandUserID
								// "alice" yields GETINFO_maxfilesize.
								if (tempItemP.Filesizelimit > 0)
								{
									Filesizelimit = tempItemP.Filesizelimit;
								}
								else if (tempItemP.userId.ToLower(CultureInfo.InvariantCulture) == commandUserID.ToLower(CultureInfo.InvariantCulture))
								{
									Filesizelimit = GETINFO_maxfilesize;
								}
								Ctx.napiStream = new NAPIStream(tempItemU_AddF.id, tempItemU_AddF.parentFolderid, e.FileName, UDret.UID, UDret.TOKEN, tempItemU_AddF.FileTimeM.ToString("yyyyMMddHHmmss"), tempItemU_AddF.size, UDret.isG, ref inSAPIData, e.DesiredAccess, mCbFs.GetHandleCreatorProcessName(e.HandleInfo), Filesizelimit, ref QAL);
								// NameInServer is the directory part for directories and the file
								// name for files, e.g. "\A\b.txt" gives "b.txt".
								if (!flag)
								{
									tempItemU_AddF.NameInServer = Path.GetDirectoryName(e.FileName);
								}
								else {
									tempItemU_AddF.NameInServer = Path.GetFileName(e.FileName);
								}
								QAL.Add_QuickLOG("Ctx.napiStream C - " + e.FileName + " ::: " + tempItemU_AddF.NameInServer);
							}
							Ctx.IncrementCounter();
							e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(Ctx));
						}
					}
				}
			}
			catch
			{
				e.ResultCode = ERROR_WRITE_FAULT;
				return;
			}
		}

		/// <summary>
		/// Rejects an allocation larger than the parent's size limit. With the new server API it
		/// also rejects sizes above GETINFO_maxfilesize when commandFolderID is "s1" or "s2".
		/// Exceptions are logged and rethrown to the event's caller.
		/// </summary>
		private void CbFsSetAllocationSize(object sender, CbfsSetAllocationSizeEventArgs e)
		{
			QAL.Add_QuickLOG(">> CbFsSetAllocationSize");
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
			try
			{
				long tickCF = DateTime.Now.Ticks;
				string inUID = "";
				string inToken = "";
				// The user name is read from the file context that CbFsCreateFile attached, then
				// stripped of any domain prefix.
				inUID = GetEventUserName("SetAllocationSize", e.FileContext);
				try
				{
					if (inUID.IndexOf("\\") > 0)
					{
						inUID = inUID.Substring(inUID.IndexOf("\\") + 1);
					}
				}
				catch
				{
				}

				if (commandUserEarnToken)
				{
					if (inUID != commandUserID)
					{
						inToken = GetEventUserToken("SetAllocationSize", inUID);
					}
					if (string.IsNullOrEmpty(inToken))
					{
						inToken = tokenReturn.token;
					}
				}
				log.writeLog2("SetAllocationSize " + e.FileName + " AllocationSize: " + e.AllocationSize.ToString() + " usern:" + inUID, false);
				string expectedPath = e.FileName;
				itemStorage tempItem5656 = FITEM_OP.OP_Fitem_Get(expectedPath, true);
				string path = "";
				itemStorage tempItemP = null;
				try
				{
					string expectedPath2 = e.FileName;
					if ((expectedPath2 ?? "") != "\\")
					{
						if (expectedPath2.EndsWith("\\"))
						{
							expectedPath2 = expectedPath2.Substring(0, expectedPath2.Length - 1);
						}
						path = expectedPath2.Substring(0, expectedPath2.LastIndexOf("\\"));
						if (string.IsNullOrEmpty(path))
						{
							path = "\\";
						}
						tempItemP = FITEM_OP.OP_Fitem_Get(path, false);
						// A negative Filesizelimit disables this check, and 0 rejects any positive
						// size. With a limit of 1048576, a request for 2000000 sets
						// ERROR_FILE_TOO_LARGE, but execution still continues to the server-API
						// check.
						if (tempItemP.Filesizelimit >= 0L)
						{
							if (e.AllocationSize > tempItemP.Filesizelimit)
							{
								((FileStreamContext)GCHandle.FromIntPtr(e.FileContext).Target).HadUploadLimitError = true;
								e.ResultCode = ERROR_FILE_TOO_LARGE;
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.writeLog2("SetAllocationSize " + e.FileName + " err1: " + ex.Message, true);
					throw ex;
				}
				if (Use_New_ServerAPI)
				{
					_ = (FileStreamContext)GCHandle.FromIntPtr(e.FileContext).Target;
					if (e.AllocationSize > GETINFO_maxfilesize && ((commandFolderID.ToLower(CultureInfo.InvariantCulture) ?? "") == "s1" || (commandFolderID.ToLower(CultureInfo.InvariantCulture) ?? "") == "s2"))
					{
						e.ResultCode = ERROR_FILE_TOO_LARGE;
						log.writeLog2("SetAllocationSize " + e.FileName + " size > maxfilesize", false);
					}
				}
			}
			catch (Exception ex2)
			{
				log.writeLog2("SetAllocationSize " + e.FileName + " err2: " + ex2.Message, true);
				throw ex2;
			}
		}

		/// <summary>
		/// Requests the listed fields through the REST browse API. Status "-990" switches
		/// IsServerHadRestBrowse off, so later browses in CbFsIsDirectoryEmpty use the XML
		/// BrowseFolder path. The reply is still returned unchanged.
		/// </summary>
		private InfoRelay.RestBrowsefolder_Return CallRestBrowsefolder(string inUserID, bool isShared, string inToken, string folderBrowseID, string ParentPrivilege, long ParentFilesizelimit, bool debubLog = false)
		{
			InfoRelay.RestBrowsefolder_field inSelectFields_Return = default(InfoRelay.RestBrowsefolder_field);
			inSelectFields_Return.lastModifiedTimestampMillis = true;
			inSelectFields_Return.createdTimestampMillis = true;
			inSelectFields_Return.entityMode = true;
			inSelectFields_Return.contributor = true;
			inSelectFields_Return.isShared = true;
			inSelectFields_Return.nonmemberPrivilege = true;
			inSelectFields_Return.filesize = true;
			inSelectFields_Return.treesize = true;
			InfoRelay.RestBrowsefolder_Return ret = inInfoRelayC.API_RestBrowsefolder(inToken, folderBrowseID, inSelectFields_Return, inUserID, isShared, ParentPrivilege, ParentFilesizelimit);
			if ((ret.status ?? "") == "-990")
			{
				IsServerHadRestBrowse = false;
			}
			return ret;
		}

		/// <summary>
		/// Reports whether a folder has entries by building a DirectoryEnumerationContext with
		/// pattern "*" from a REST or XML listing. If an exception is caught, e.IsEmpty is left as
		/// it arrived.
		/// </summary>
		private void CbFsIsDirectoryEmpty(object Sender, CbfsIsDirectoryEmptyEventArgs e) {

			QAL.Add_QuickLOG(">> CbFsIsDirectoryEmpty");
			try
			{
				string expectedPath = e.DirectoryName;
				string inUID = "";
				string inToken = "";
				
				// The user and token are resolved the same way as in CbFsCreateFile.
				if (commandUserEarnToken)
				{
					try
					{
						inUID = OriginatorUserName();
					}
					catch
					{
					}

					log.writeLog2("IsDirectoryEmpty user WindowsIdentity name: " + inUID, false);
					try
					{
						if (inUID.IndexOf("\\") > 0)
						{
							inUID = inUID.Substring(inUID.IndexOf("\\") + 1);
						}
					}
					catch
					{
					}
					if (inUID != commandUserID)
					{
						inToken = GetEventUserToken("IsDirectoryEmpty", inUID);
					}
					if (string.IsNullOrEmpty(inToken))
					{
						inToken = tokenReturn.token;
					}
					if (stringDebug > 3)
					{
						log.writeLog2("IsDirectoryEmpty user WindowsIdentity userToken: " + (string.IsNullOrEmpty(inToken) ? "" : "***"), false);
					}
				}
				else {
					inUID = RuningUserID;
					inToken = tokenReturn.token;
				}
				
				log.writeLog2("IsDirectoryEmpty usern: " + inUID, false);
				if (stringDebug > 0)
				{
					log.writeLog2("IsDirectoryEmpty :" + expectedPath, false);
				}
				if (etagString == "")
				{
					etagString = "system.new";
				}

				string browsefolder_s = "";
				InfoRelay.RestBrowsefolder_Return RestBrowsefolder_ret = default(InfoRelay.RestBrowsefolder_Return);

				string folderBrowseID;
				long lastTimeCollectDictList = 0L;
				XmlDocument xmldoc = new XmlDocument();
				// Makes sure the parent chain is cached before the folder item is read from
				// FITEM_OP.
				LoopBrowseParentFolderInfo(expectedPath, inUID, inToken, 0);
				itemStorage temptempItem = null;
				temptempItem = FITEM_OP.OP_Fitem_Get(expectedPath, false);
				lastTimeCollectDictList = temptempItem.lastFolderBrowseTime;
				folderBrowseID = temptempItem.id;

				string FuserID_IEmpty_Browse = "";
				string Fcontributor_contributor = "";
				string Fcontributor_teamMember = "";
				try
				{
					// lastFolderBrowseTime is in ticks, and the expiry is seconds times
					// 10,000,000. With 30 seconds, the listing is refetched once it is over
					// 300,000,000 ticks old, or whenever the XML cache string is empty.
					if (DateTime.Now.Ticks - lastTimeCollectDictList > folderBrowseCacheExpireSeconds * 10000000L || string.IsNullOrEmpty(temptempItem.folderBrowseCache))
					{
						// The browse runs under the folder owner's id, with the token of the
						// acting user.
						FuserID_IEmpty_Browse = temptempItem.userId;
						log.writeLog2(" CbFsIsDirectoryEmpty folderBrowse start :" + expectedPath, false);
						string ParentPriv = "FF";
						long ParentFilesizelimit = -1L;
						if (temptempItem != null)
						{
							ParentPriv = temptempItem.Privilege;
							ParentFilesizelimit = temptempItem.Filesizelimit;
						}
						if (IsServerHadRestBrowse)
						{
							RestBrowsefolder_ret = CallRestBrowsefolder(FuserID_IEmpty_Browse, false, inToken, folderBrowseID, ParentPriv, ParentFilesizelimit, false);
							// After status "2", Status2Handle runs and the browse is retried once
							// with the parent values read again.
							if ((RestBrowsefolder_ret.status ?? "") == "2")
							{
								Status2Handle(FuserID_IEmpty_Browse);
								if (temptempItem != null)
								{
									ParentPriv = temptempItem.Privilege;
									ParentFilesizelimit = temptempItem.Filesizelimit;
								}
								RestBrowsefolder_ret = CallRestBrowsefolder(FuserID_IEmpty_Browse, false, inToken, folderBrowseID, ParentPriv, ParentFilesizelimit, false);
							}
							// A failed REST browse clears the XML cache and stamps the time. The
							// stored REST result is then reused at the fallback below.
							if ((RestBrowsefolder_ret.status ?? "") != "0")
							{
								temptempItem.folderBrowseCache = "";
								temptempItem.lastFolderBrowseTime = DateTime.Now.Ticks;
								browsefolder_s = "";
							}
							else
							{
								Fcontributor_contributor = temptempItem.contributor_contributor;
								Fcontributor_teamMember = temptempItem.contributor_teamMember;
							}
						}
						else
						{
							browsefolder_s = inInfoRelayC.BrowseFolder(FuserID_IEmpty_Browse, inToken, folderBrowseID, ParentPriv, ParentFilesizelimit, false, false);
							if (browsefolder_s.IndexOf("<status>2</status>") != -1)
							{
								Status2Handle(FuserID_IEmpty_Browse);
								if (temptempItem != null)
								{
									ParentPriv = temptempItem.Privilege;
									ParentFilesizelimit = temptempItem.Filesizelimit;
								}
								browsefolder_s = inInfoRelayC.BrowseFolder(FuserID_IEmpty_Browse, inToken, folderBrowseID, ParentPriv, ParentFilesizelimit, false, false);
							}
							// A failed XML browse clears the cache and zeroes the time, so the
							// next call refetches. It returns without setting IsEmpty.
							if (browsefolder_s.IndexOf("<status>0</status>") == -1)
							{
								temptempItem.folderBrowseCache = "";
								temptempItem.lastFolderBrowseTime = 0L;
								return;
							}
						}
						// Successful results are stored with a fresh timestamp. An empty XML
						// result falls back to the cached string.
						if (IsServerHadRestBrowse)
						{
							if ((RestBrowsefolder_ret.status ?? "") == "0")
							{
								temptempItem.folderBrowseCache_Rest = RestBrowsefolder_ret;
								temptempItem.lastFolderBrowseTime = DateTime.Now.Ticks;
							}
							else
							{
								RestBrowsefolder_ret = temptempItem.folderBrowseCache_Rest;
							}
						}
						else if (browsefolder_s == "")
						{
							browsefolder_s = temptempItem.folderBrowseCache;
						}
						else
						{
							temptempItem.folderBrowseCache = browsefolder_s;
							temptempItem.lastFolderBrowseTime = DateTime.Now.Ticks;
						}
					}
					else if (IsServerHadRestBrowse)
					{
						log.writeLog2(" rest folderBrowse  start using cache:" + expectedPath, false);
						RestBrowsefolder_ret = temptempItem.folderBrowseCache_Rest;
					}
					else
					{
						log.writeLog2(" folderBrowse start using cache:" + expectedPath, false);
						browsefolder_s = temptempItem.folderBrowseCache;
					}
					
					string ParentPriv2 = "FF";
					if (temptempItem != null)
					{
						ParentPriv2 = temptempItem.Privilege;
					}
					DirectoryEnumerationContext DEC = null;
					if (IsServerHadRestBrowse)
					{
						DEC = new DirectoryEnumerationContext(RestBrowsefolder_ret, "*", ref FITEM_OP, expectedPath, folderBrowseID, FuserID_IEmpty_Browse, teamFolderID, teamFolderAdmin, ParentPriv2, Fcontributor_contributor, Fcontributor_teamMember, temptempItem.isRootFolderisG);
					}
					else
					{
						DEC = new DirectoryEnumerationContext(browsefolder_s, "*", ref FITEM_OP, expectedPath, folderBrowseID, FuserID_IEmpty_Browse, teamFolderID, teamFolderAdmin, ParentPriv2, temptempItem.isRootFolderisG);
					}
					// Any enumerated entry makes the folder non-empty.
					if (DEC.files.Count > 0)
					{
						e.IsEmpty = false;
					}
					else
					{
						e.IsEmpty = true;
					}

					log.writeLog2("CbFsIsDirectoryEmpty IsEmpty:" + e.IsEmpty.ToString(), false);
					return;
				}
				catch (Exception ex)
				{
					log.writeLog2("CbFsIsDirectoryEmpty error:"+ ex.Message, true);
				}
			}
			catch
			{
				return;
			}

		}

		/// <summary>
		/// Returns true when the last path segment of appname, lower-cased, is in the pass list.
		/// For example, "C:\Tools\App.EXE" is checked as "app.exe". Any exception yields false.
		/// </summary>
		private bool AppInRgOpenEventPassList(string appname)
		{
			bool rbool = false;
			try
			{
				// The list is loaded from GetRegistryKey_LM("OpenEventPass") only while it is
				// empty and OpenEventPassAppStr is "N". Entries are lower-cased and split on ";".
				// If the value is missing, the lookup repeats on each call.
				if (OpenEventPassAppList.Count == 0 && (OpenEventPassAppStr ?? "") == "N" && !string.IsNullOrEmpty(GetRegistryKey_LM("OpenEventPass")))
				{
					OpenEventPassAppStr = GetRegistryKey_LM("OpenEventPass").ToLower();
					OpenEventPassAppList.AddRange(OpenEventPassAppStr.Split(';'));
				}
				if (OpenEventPassAppList.Count > 0)
				{
					appname = appname.Split('\\')[appname.Split('\\').Length - 1];
					if (OpenEventPassAppList.Contains(appname.ToLower()))
					{
						rbool = true;
					}
				}
			}
			catch
			{
			}
			return rbool;
		}

	}
}
