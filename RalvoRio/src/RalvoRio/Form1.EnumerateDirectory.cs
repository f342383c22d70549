/*
 * Answers the virtual drive's directory-enumeration callback. On the first call, or on a restart,
 * it resolves the calling user and token and reads the folder's stored item. It then gets a
 * listing from one of four sources: a synthetic top-level list, the item's cached browse result, a
 * single-entry lookup for a named mask, or a fresh folder browse over REST or the XML API. The
 * listing is wrapped in a DirectoryEnumerationContext, pinned by a GCHandle whose pointer lives in
 * e.EnumerationContext, so later calls reuse it and take one entry each until nothing matches and
 * the handle is freed. The attribute-change handler only logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using callback.CBFSConnect;
using Obsaza.Utility;

namespace RalvoRio;

public partial class Form1 : Form
{
	/// <summary>
	/// Called by CBFS Connect once per returned entry of one enumeration; each call fills e with at
	/// most one entry, and e.FileFound false tells the library the enumeration is over. Any
	/// exception is caught at the end and only logged, leaving e as it was set up to that point.
	/// </summary>
	private void CbFsEnumerateDirectory(object sender, CbfsEnumerateDirectoryEventArgs e)
	{
		QAL.Add_QuickLOG(">> CbFsEnumerateDirectory - f:" + e.FileName + ", d:" + e.DirectoryName + "  Mask:" + e.Mask);
		QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
		// isExplorer only gates the reuse of cached propfind results and the recently-deleted
		// shortcut below.
		bool isExplorer = OPisExplorer(mCbFs.GetHandleCreatorProcessName(e.HandleInfo));
		try
		{
			// The folder being listed comes from FileName when it is present, else from
			// DirectoryName.
			string path = (string.IsNullOrEmpty(e.FileName) ? e.DirectoryName : e.FileName);
			DirectoryEnumerationContext directoryEnumerationContext = null;
			bool hasMask = false;
			// Any mask other than a bare "*" counts as a mask, so "*.txt" takes the named-lookup
			// path as well as "a.txt" does.
			hasMask = !e.Mask.Equals("*");
			bool listAll = false;
			string userName = "";
			string userToken = "";
			if (commandUserEarnToken)
			{
				try
				{
					userName = OriginatorUserName();
				}
				catch
				{
				}
				log.writeLog2("EnumerateDirectory user WindowsIdentity name: " + userName);
				try
				{
					if (userName.IndexOf("\\") > 0)
					{
						userName = userName.Substring(userName.IndexOf("\\") + 1);
					}
				}
				catch
				{
				}
				// A per-user token is requested only for a user other than commandUserID; an empty
				// result falls back to the shared tokenReturn.token.
				if (userName != commandUserID)
				{
					userToken = GetEventUserToken("EnumerateDirectory", userName);
				}
				if (string.IsNullOrEmpty(userToken))
				{
					userToken = tokenReturn.token;
				}
				if (stringDebug > 3)
				{
					log.writeLog2("EnumerateDirectory user WindowsIdentity userToken: " + (string.IsNullOrEmpty(userToken) ? "empty" : "set"));
				}
			}
			else
			{
				userName = RuningUserID;
				userToken = tokenReturn.token;
			}
			// Seeds the relay client's token with the shared token when it has none yet.
			if (string.IsNullOrEmpty(inInfoRelayC.tokenString))
			{
				inInfoRelayC.tokenString = tokenReturn.token;
			}
			// listAll is set only when a context is being built with the "*" mask; on later calls
			// it stays false, so entries then go through the mask-matching loop further down.
			if (e.Restart || e.EnumerationContext == IntPtr.Zero)
			{
				if (!hasMask)
				{
					listAll = true;
				}
			}
			// On a restart the old context handle is freed and the pointer zeroed, so the block
			// below rebuilds the listing from scratch.
			if (e.Restart && e.EnumerationContext != IntPtr.Zero)
			{
				if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated)
				{
					GCHandle.FromIntPtr(e.EnumerationContext).Free();
				}
				e.EnumerationContext = IntPtr.Zero;
			}
			if (e.EnumerationContext.Equals(IntPtr.Zero))
			{
				// etagString is sent as the scrip value in the getentryinfo request, and it
				// defaults to "system.new" when empty.
				if (etagString == "")
				{
					etagString = "system.new";
				}
				string browseResult = "";
				InfoRelay.RestBrowsefolder_Return restResult = default(InfoRelay.RestBrowsefolder_Return);
				string folderId = "";
				string nameInServer = "";
				long lastBrowseTime = 0L;
				_ = new XmlDocument();
				LoopBrowseParentFolderInfo(path, userName, userToken);
				itemStorage itemStorage = FITEM_OP.OP_Fitem_Get(path);
				lastBrowseTime = itemStorage.lastFolderBrowseTime;
				folderId = itemStorage.id;
				nameInServer = itemStorage.NameInServer;
				_ = DateTime.Now;
				_ = DateTime.Now;
				_ = DateTime.Now;
				_ = DateTime.Now;
				int largeFolderCount = 1000;
				string browseUserId = "";
				string contributor = "";
				string teamMember = "";
				// The "top" item is the drive root: its listing is topXML, built from the
				// configured folder ids rather than from a server browse.
				if (folderId == "top")
				{
					browseUserId = RuningUserID;
					contributor = "00";
					teamMember = "00";
					if (commandSingleFolderMode)
					{
						itemStorage = new itemStorage();
						string firstFolderId = "";
						// Only the first id of the semicolon-separated list is used, e.g. "A;B"
						// gives "A". It is resolved to a real id and stored under "\\" as the root
						// item. If resolution fails, RunIt is set false and browseResult still
						// takes topXML's current value.
						firstFolderId = commandFolderID.Split(';').GetValue(0).ToString();
						string realFolderId = GetRealFolderId(firstFolderId);
						if (string.IsNullOrEmpty(realFolderId))
						{
							log.writeLog2("SingleFolderMode Get Top Folder real folderid From:" + firstFolderId + " err, Remote drive terminate!", isDebug: true);
							RunIt = false;
						}
						else
						{
							itemStorage.id = realFolderId;
							rootID = realFolderId;
							itemStorage.type = "FOLDER";
							itemStorage.parentFolderid = rootID;
							itemStorage.userId = GetFitemUserID(rootID, "", itemStorage.id);
							// Seconds since unix_start_time, measured in UTC.
							itemStorage.lastAccessTime = Convert.ToUInt32((DateTime.Now.ToUniversalTime() - unix_start_time).TotalSeconds);
							FITEM_OP.OP_Fitem_Add("\\", itemStorage);
						}
					}
					else
					{
						topXML = GetTopXmlFromFolderIdList(commandFolderID, commandFolderName);
					}
					browseResult = topXML;
				}
				else if (DateTime.Now.Ticks - lastBrowseTime > folderBrowseCacheExpireSeconds * 10000000L || string.IsNullOrEmpty(itemStorage.folderBrowseCache))
				{
					// This branch runs when the cache has expired or is empty. Ticks are 100 ns,
					// so the setting in seconds is multiplied by 10,000,000; for example 60
					// seconds gives 600,000,000 ticks.
					bool usedEntryInfo = false;
					log.writeLog2(" CbFsEnumerateDirectory folderBrowse start :" + path);
					browseUserId = itemStorage.userId;
					browseResult = "";
					// For a named mask in an ordinary folder, the code tries to build a one-entry
					// listing (propfind by name, then getentryinfo) instead of browsing the whole
					// folder.
					if (e.Mask != "*" && !(folderId == "co") && !(folderId == "ps"))
					{
						string propFind_ID = "";
						string propFind_UID = "";
						int propFindType = 0;
						StringBuilder stringBuilder = null;
						browseResult = "";
						// The cache key is path and mask joined with no separator, then lowercased
						// and trimmed, e.g. "\Docs" and "A.txt" give "\docsa.txt".
						string propFindKey = path + e.Mask;
						propFindKey = propFindKey.ToLower(CultureInfo.InvariantCulture).Trim();
						bool cacheHit = false;
						// A cached propfind result is used only for Explorer and only while it is
						// younger than inPropFind_Temp_SEC seconds; a stale entry is removed so
						// the API is asked again.
						if (isExplorer && inPropFind_Temp.ContainsKey(propFindKey))
						{
							DateTime now = DateTime.Now;
							long ticks = now.Ticks;
							PropFind_Info propFind_Info = inPropFind_Temp[propFindKey];
							TimeSpan timeSpan = new TimeSpan(ticks - propFind_Info.APITime.Ticks);
							if (timeSpan.TotalSeconds < (double)inPropFind_Temp_SEC)
							{
								propFind_ID = inPropFind_Temp[propFindKey].propFind_ID;
								propFindType = inPropFind_Temp[propFindKey].propFind_FType;
								propFind_UID = inPropFind_Temp[propFindKey].propFind_UID;
								cacheHit = true;
							}
							else
							{
								inPropFind_Temp.Remove(propFindKey);
							}
						}
						if (!cacheHit)
						{
							// A successful propfind is stored for every caller, and the item's
							// getentryinfo cache is cleared so the entry details are fetched
							// again.
							InfoRelay.PropfindReturn propfindReturn = inInfoRelayC.API_Propfind(RuningUserID, itemStorage.userId, tokenReturn.token, folderId, e.Mask, InfoRelay.FItemType.unknown);
							if (propfindReturn.status == "0")
							{
								PropFind_Info value = default(PropFind_Info);
								propFind_ID = propfindReturn.FID;
								// A folder becomes 1 and anything else 0; this value is sent as
								// isfolder and chooses between the folder and file elements.
								propFindType = ((propfindReturn.FType == InfoRelay.FItemType.folder) ? 1 : 0);
								propFind_UID = propfindReturn.uid;
								value.propFind_FType = propFindType;
								value.propFind_ID = propFind_ID;
								value.propFind_UID = propFind_UID;
								value.APITime = DateTime.Now;
								if (inPropFind_Temp.ContainsKey(propFindKey))
								{
									inPropFind_Temp[propFindKey] = value;
								}
								else
								{
									inPropFind_Temp.Add(propFindKey, value);
								}
								itemStorage.getentryinfoBrowseCache = "";
							}
						}
						// When Explorer asks for an item that was just deleted, an empty listing
						// is returned in the REST JSON form or the XML form, so the mask matches
						// nothing.
						if (JustDeleteH.isJustDelItem(path + "\\" + e.Mask) && isExplorer)
						{
							if (IsServerHadRestBrowse)
							{
								browseResult = "{\n  \"status\" : 0,\n  \"pageNo\" : 1,\n  \"pageSize\" : 0,\n  \"hasNextPage\" : 0,\n  \"folderId\" : $folderId$,\n  \"rootFolderId\" : ,\n  \"folderName\" : \"$folderName$\",\n  \"entries\" : [ ]\n}";
								browseResult = browseResult.Replace("$folderId$", folderId);
								// Folder names go into the JSON Base64-encoded through
								// SimpleBase64.
								browseResult = browseResult.Replace("$folderName$", SimpleBase64.Encode(nameInServer));
							}
							else
							{
								browseResult = "<?xml version='1.0' encoding='utf-8' ?><browse><status>0</status><browse>";
							}
						}
						else
						{
							string entryInfoResponse = "";
							// Without a propfind id, browseResult stays empty and usedEntryInfo
							// stays false, so the full folder browse below runs.
							if (!string.IsNullOrEmpty(propFind_ID))
							{
								// Reusing the cached entry info does not set usedEntryInfo, so the
								// full browse below still runs and may replace browseResult.
								if (!string.IsNullOrEmpty(itemStorage.getentryinfoBrowseCache))
								{
									browseResult = itemStorage.getentryinfoBrowseCache;
								}
								else
								{
									stringBuilder = new StringBuilder();
									stringBuilder.Append("<getentryinfo><token>");
									stringBuilder.Append(tokenReturn.token);
									stringBuilder.Append("</token><scrip>");
									stringBuilder.Append(etagString);
									stringBuilder.Append("</scrip><entryid>");
									stringBuilder.Append(propFind_ID);
									stringBuilder.Append("</entryid><isfolder>");
									stringBuilder.Append(propFindType);
									stringBuilder.Append("</isfolder></getentryinfo>");
									string contentString = stringBuilder.ToString();
									// A response that is not XML throws in LoadXml and lands in
									// the outer handler, which only logs.
									entryInfoResponse = postData(infoRelayURL + "/fsentry/getentryinfo/", contentString, true);
									XmlDocument xmlDocument = new XmlDocument();
									xmlDocument.LoadXml(entryInfoResponse);
									XmlNodeList xmlNodeList = xmlDocument.SelectNodes("getentryinfo");
									// Success is judged by a substring search on the raw response
									// text.
									if (entryInfoResponse.IndexOf("<status>0</status>") != -1)
									{
										if (IsServerHadRestBrowse)
										{
											browseResult = "{\n  \"status\" : 0,\n  \"pageNo\" : 1,\n  \"pageSize\" : 1,\n  \"hasNextPage\" : 0,\n  \"folderId\" : $folderId$,\n  \"rootFolderId\" : ,\n  \"folderName\" : \"$folderName$\",\n  \"entries\" : [ {\n    \"entryId\" : $entryId$,\n    \"entryName\" : \"$entryName$\",\n    \"isFolder\" : $isFolder$,\n    \"filesize\" : $filesize$,\n    \"createdTimestampMillis\" : $createdTimestampMillis$,\n    \"lastModifiedTimestampMillis\" : $lastModifiedTimestampMillis$\n  } ]\n}";
											browseResult = browseResult.Replace("$folderId$", folderId);
											browseResult = browseResult.Replace("$folderName$", SimpleBase64.Encode(nameInServer));
											browseResult = browseResult.Replace("$entryId$", propFind_ID);
											browseResult = browseResult.Replace("$entryName$", SimpleBase64.Encode(xmlNodeList.Item(0).SelectNodes("display").Item(0).InnerText));
											if (propFindType == 1)
											{
												browseResult = browseResult.Replace("$isFolder$", "1");
											}
											else
											{
												browseResult = browseResult.Replace("$isFolder$", "0");
											}
											// The three lookups run in order and each one found
											// overwrites the last, so treesize beats size, which
											// beats filesize. If none is present, an empty string
											// is substituted.
											string fileSize = "";
											try
											{
												fileSize = xmlNodeList.Item(0).SelectNodes("filesize").Item(0).InnerText;
											}
											catch
											{
											}
											try
											{
												fileSize = xmlNodeList.Item(0).SelectNodes("size").Item(0).InnerText;
											}
											catch
											{
											}
											try
											{
												fileSize = xmlNodeList.Item(0).SelectNodes("treesize").Item(0).InnerText;
											}
											catch
											{
											}
											browseResult = browseResult.Replace("$filesize$", fileSize);
											// createdTime falls back to the current time when the
											// node is missing or unparseable. The same value fills
											// both the created and the last-modified timestamps.
											DateTime createdTime = DateTime.Now;
											try
											{
												createdTime = Convert.ToDateTime(xmlNodeList.Item(0).SelectNodes("createdtime").Item(0).InnerText);
											}
											catch
											{
											}
											browseResult = browseResult.Replace("$createdTimestampMillis$", GetTimestamp(createdTime).ToString());
											browseResult = browseResult.Replace("$lastModifiedTimestampMillis$", GetTimestamp(createdTime).ToString());
										}
										else
										{
											// The XML form wraps one folder or file element in a
											// browse document, with the scrip taken from the
											// response or defaulting to "system.new".
											stringBuilder = new StringBuilder();
											stringBuilder.Append("<?xml version='1.0' encoding='utf-8' ?><browse><status>0</status><scrip>");
											if (xmlNodeList.Item(0).SelectNodes("scrip").Count > 0)
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("scrip").Item(0).InnerText);
											}
											else
											{
												stringBuilder.Append("system.new");
											}
											stringBuilder.Append("</scrip>");
											if (propFindType == 1)
											{
												stringBuilder.Append("<folder>");
											}
											else
											{
												stringBuilder.Append("<file>");
											}
											// isOwner stays "1" unless an owner node exists and
											// differs from RuningUserID.
											string isOwner = "1";
											try
											{
												if (xmlNodeList.Item(0).SelectNodes("owner").Item(0).InnerText != RuningUserID)
												{
													isOwner = "0";
												}
											}
											catch
											{
											}
											stringBuilder.Append("<id>");
											stringBuilder.Append(propFind_ID);
											stringBuilder.Append("</id>");
											stringBuilder.Append("<uid>");
											stringBuilder.Append(propFind_UID);
											stringBuilder.Append("</uid>");
											stringBuilder.Append("<display>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("display").Item(0).InnerText);
											}
											catch
											{
											}
											stringBuilder.Append("</display>");
											stringBuilder.Append("<isowner>");
											try
											{
												stringBuilder.Append(isOwner);
											}
											catch
											{
											}
											stringBuilder.Append("</isowner>");
											stringBuilder.Append("<isbackup>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("isbackup").Item(0).InnerText);
											}
											catch
											{
											}
											stringBuilder.Append("</isbackup>");
											stringBuilder.Append("<createdtime>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("createdtime").Item(0).InnerText);
											}
											catch
											{
											}
											stringBuilder.Append("</createdtime>");
											stringBuilder.Append("<isgroupaware>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("isgroupaware").Item(0).InnerText);
											}
											catch
											{
											}
											stringBuilder.Append("</isgroupaware>");
											// Both filesize and size are filled from the
											// response's filesize, falling back to its size node.
											stringBuilder.Append("<filesize>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("filesize").Item(0).InnerText);
											}
											catch
											{
												try
												{
													stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("size").Item(0).InnerText);
												}
												catch
												{
												}
											}
											stringBuilder.Append("</filesize>");
											stringBuilder.Append("<size>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("filesize").Item(0).InnerText);
											}
											catch
											{
												try
												{
													stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("size").Item(0).InnerText);
												}
												catch
												{
												}
											}
											stringBuilder.Append("</size>");
											stringBuilder.Append("<attribute>");
											try
											{
												stringBuilder.Append(xmlNodeList.Item(0).SelectNodes("attribute").Item(0).InnerXml);
											}
											catch
											{
											}
											stringBuilder.Append("</attribute>");
											if (propFindType == 1)
											{
												stringBuilder.Append("</folder></browse>");
											}
											else
											{
												stringBuilder.Append("</file></browse>");
											}
											browseResult = stringBuilder.ToString();
											// The built XML is re-parsed. Only if it parses is it
											// cached and usedEntryInfo set, which skips the full
											// browse; the JSON branch above never sets
											// usedEntryInfo.
											if (!string.IsNullOrEmpty(browseResult))
											{
												try
												{
													xmlDocument.LoadXml(browseResult);
													itemStorage.getentryinfoBrowseCache = browseResult;
													usedEntryInfo = true;
												}
												catch
												{
												}
											}
											xmlDocument = null;
										}
									}
								}
							}
						}
					}
					if (!usedEntryInfo)
					{
						try
						{
							// "FF" and -1 are the privilege and size-limit defaults when no item
							// is stored.
							string folderPriv = "FF";
							long folderLimit = -1L;
							if (itemStorage != null)
							{
								folderPriv = itemStorage.Privilege;
								folderLimit = itemStorage.Filesizelimit;
							}
							bool useDelayedBrowse = true;
							if (folderId == "co" || folderId == "ps")
							{
								// For "co" and "ps", once a prior response with status 0 exists,
								// that saved XML is returned at once. BrowseFolder_Delay is then
								// started on a new thread, after its shared input fields and a
								// 30-second delay value are set. Otherwise the folder is browsed
								// synchronously and the response saved for next time.
								if (useDelayedBrowse && inInfoRelayC.CO_responseXML.IndexOf("<status>0</status>") >= 0)
								{
									browseResult = inInfoRelayC.CO_responseXML;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.inUserID = browseUserId;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.inToken = userToken;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.folderBrowseID = folderId;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.ParentPrivilege = folderPriv;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.ParentFilesizelimit = folderLimit;
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.debubLog = false;
									// isG is true when the item belongs to another user or
									// group-aware mode is on; the same expression is passed to
									// every browse call.
									inInfoRelayC.BrowseFolder_Delay_Input_ROOT.isG = itemStorage.userId != RuningUserID || commandIsGroupaware;
									inInfoRelayC.BrowseFolder_Delay_Seconds = 30;
									new Thread(inInfoRelayC.BrowseFolder_Delay).Start();
								}
                                else
								{
									browseResult = inInfoRelayC.BrowseFolder(browseUserId, userToken, folderId, folderPriv, folderLimit, isMobile: false, itemStorage.userId != RuningUserID || commandIsGroupaware);
									inInfoRelayC.CO_responseXML = browseResult;
								}
								contributor = "00";
								teamMember = "00";
							}
							else
							{
								if (IsServerHadRestBrowse)
								{
									_ = DateTime.Now;
									restResult = CallRestBrowsefolder(browseUserId, itemStorage.userId != RuningUserID || commandIsGroupaware, userToken, folderId, folderPriv, folderLimit);
									_ = DateTime.Now;
									contributor = itemStorage.contributor_contributor;
									teamMember = itemStorage.contributor_teamMember;
								}
								// The XML BrowseFolder is used when the server has no REST browse
								// or when REST answers "-990".
								if (!IsServerHadRestBrowse || restResult.status == "-990")
								{
									browseResult = inInfoRelayC.BrowseFolder(browseUserId, userToken, folderId, folderPriv, folderLimit, isMobile: false, itemStorage.userId != RuningUserID || commandIsGroupaware);
								}
							}
							// Status 2 from either API triggers Status2Handle and one retry
							// through the same route.
							if (browseResult.IndexOf("<status>2</status>") != -1 || restResult?.status == "2")
							{
								log.writeLog2(" CbFsEnumerateDirectory folderBrowse status 2");
								// If the request used the shared token, the retry re-reads
								// tokenReturn.token after Status2Handle.
								bool sharedToken = userToken == tokenReturn.token;
								Status2Handle(browseUserId);
								if (sharedToken) userToken = tokenReturn.token;
								string retryPriv = "FF";
								long retryLimit = -1L;
								if (itemStorage != null)
								{
									retryPriv = itemStorage.Privilege;
									retryLimit = itemStorage.Filesizelimit;
								}
								if (folderId == "co" || folderId == "ps")
								{
									browseResult = inInfoRelayC.BrowseFolder(browseUserId, userToken, folderId, folderPriv, folderLimit, isMobile: false, itemStorage.userId != RuningUserID || commandIsGroupaware);
									inInfoRelayC.CO_responseXML = browseResult;
								}
								else if (IsServerHadRestBrowse)
								{
									_ = DateTime.Now;
									restResult = CallRestBrowsefolder(browseUserId, itemStorage.userId != RuningUserID || commandIsGroupaware, userToken, folderId, folderPriv, folderLimit);
									_ = DateTime.Now;
								}
								else
								{
									browseResult = inInfoRelayC.BrowseFolder(browseUserId, userToken, folderId, retryPriv, retryLimit, isMobile: false, itemStorage.userId != RuningUserID || commandIsGroupaware);
								}
							}
							// A failed browse stamps lastFolderBrowseTime and clears that route's
							// cached result and browseResult.
							if (IsServerHadRestBrowse && !(folderId == "co") && !(folderId == "ps"))
							{
								if (restResult.status != "0")
								{
									log.writeLog2(" CbFsEnumerateDirectory rest folderBrowse status not 0", isDebug: true);
									itemStorage.folderBrowseCache_Rest = default(InfoRelay.RestBrowsefolder_Return);
									itemStorage.lastFolderBrowseTime = DateTime.Now.Ticks;
									browseResult = "";
								}
							}
							else if (browseResult.IndexOf("<status>0</status>") == -1)
							{
								log.writeLog2(" CbFsEnumerateDirectory folderBrowse status not 0", isDebug: true);
								itemStorage.folderBrowseCache = "";
								itemStorage.lastFolderBrowseTime = DateTime.Now.Ticks;
								browseResult = "";
							}
						}
						catch (Exception ex)
						{
							log.writeLog2(" CbFsEnumerateDirectory folderBrowse :" + ex.Message, isDebug: true);
						}
					}
					// After the browse, a failed REST result is replaced by the item's cached REST
					// result, and an empty XML result by the cached XML. Only "*" listings are
					// written to the cache, so named lookups never overwrite the full listing.
					if (IsServerHadRestBrowse && !(folderId == "co") && !(folderId == "ps"))
					{
						if (restResult.status != "0")
						{
							restResult = itemStorage.folderBrowseCache_Rest;
						}
						else if (e.Mask == "*")
						{
							itemStorage.folderBrowseCache_Rest = restResult;
							itemStorage.lastFolderBrowseTime = DateTime.Now.Ticks;
						}
					}
					else if (browseResult == "")
					{
						browseResult = itemStorage.folderBrowseCache;
					}
					else if (e.Mask == "*")
					{
						itemStorage.folderBrowseCache = browseResult;
						itemStorage.lastFolderBrowseTime = DateTime.Now.Ticks;
					}
				}
				else
				{
					log.writeLog2(" folderBrowse start using cache:" + path);
					// The cache is still fresh, so the stored result for the matching route is
					// used without calling the server.
					if (IsServerHadRestBrowse && !(folderId == "co") && !(folderId == "ps"))
					{
						restResult = itemStorage.folderBrowseCache_Rest;
					}
					else
					{
						browseResult = itemStorage.folderBrowseCache;
					}
				}
				string folderPriv2 = "FF";
				if (itemStorage != null)
				{
					folderPriv2 = itemStorage.Privilege;
				}
				// REST results feed the context for ordinary folders, together with contributor
				// and teamMember. The "top", "co" and "ps" folders, and servers without REST, use
				// the string listing.
				if (IsServerHadRestBrowse && !(folderId == "co") && !(folderId == "ps") && folderId != "top")
				{
					if (restResult.fileNodes.Count > largeFolderCount)
					{
						_ = DateTime.Now;
					}
					directoryEnumerationContext = new DirectoryEnumerationContext(restResult, e.Mask, ref FITEM_OP, path, folderId, browseUserId, teamFolderID, teamFolderAdmin, folderPriv2, contributor, teamMember, itemStorage.isRootFolderisG);
					if (restResult.fileNodes.Count > largeFolderCount)
					{
						_ = DateTime.Now;
					}
				}
				else
				{
					_ = DateTime.Now;
					directoryEnumerationContext = new DirectoryEnumerationContext(browseResult, e.Mask, ref FITEM_OP, path, folderId, browseUserId, teamFolderID, teamFolderAdmin, folderPriv2, itemStorage.isRootFolderisG);
					_ = DateTime.Now;
				}
				// The GCHandle keeps the context alive between callbacks. It is freed only when an
				// enumeration ends with no entry or when a restart replaces it.
				GCHandle handle = GCHandle.Alloc(directoryEnumerationContext);
				e.EnumerationContext = GCHandle.ToIntPtr(handle);
			}
			else
			{
				// A continuing enumeration resumes from the context stored by an earlier call.
				directoryEnumerationContext = (DirectoryEnumerationContext)GCHandle.FromIntPtr(e.EnumerationContext).Target;
			}
			e.FileFound = false;
			FileInformation fileInformation = null;
			if (listAll)
			{
				// The assignment inside the condition sets FileFound. The empty loop skips "." and
				// ".." and stops at the first other entry, or with FileFound false when the
				// context is exhausted.
				while ((e.FileFound = directoryEnumerationContext.GetNextFileInfo(out fileInformation)) && (fileInformation.FileName == "." || fileInformation.FileName == ".."))
				{
				}
			}
			else
			{
				// Each entry is tried first as an exact case-insensitive name match, then against
				// the mask turned into a regex: "*" becomes ".*", "?" becomes "." and the pattern
				// is anchored. For example, "*.txt" becomes "^.*\.txt$" and matches "Notes.TXT".
				// Entries read here are consumed, so the next call resumes after the returned one.
				while (directoryEnumerationContext.GetNextFileInfo(out fileInformation))
				{
					if (fileInformation.FileName.ToLower(CultureInfo.InvariantCulture) == e.Mask.ToLower(CultureInfo.InvariantCulture))
					{
						e.FileFound = true;
						break;
					}
					Regex regex = new Regex("^" + Regex.Escape(e.Mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
					if (regex.IsMatch(fileInformation.FileName))
					{
						e.FileFound = true;
						break;
					}
				}
			}
			if (e.FileFound)
			{
				e.FileName = fileInformation.FileName;
				e.CreationTime = fileInformation.CreationTime;
				// Times before 1971-01-01 are treated as unset and replaced by CreationTime;
				// ChangeTime follows LastWriteTime.
				e.ChangeTime = ((!(fileInformation.LastWriteTime < new DateTime(1971, 1, 1))) ? fileInformation.LastWriteTime : fileInformation.CreationTime);
				e.LastAccessTime = ((!(fileInformation.LastAccessTime < new DateTime(1971, 1, 1))) ? fileInformation.LastAccessTime : fileInformation.CreationTime);
				e.LastWriteTime = ((!(fileInformation.LastWriteTime < new DateTime(1971, 1, 1))) ? fileInformation.LastWriteTime : fileInformation.CreationTime);
				e.Size = fileInformation.Length;
				e.FileId = 0L;
				e.Attributes = Convert.ToUInt32(fileInformation.Attributes);
			}
			else
			{
				// No entry was found, so the output fields are blanked, FileId is set to -1000,
				// and the context handle is freed and zeroed so the next call starts a fresh
				// listing.
				e.FileName = "";
				e.CreationTime = DateTime.Parse("1970/1/1");
				e.LastAccessTime = DateTime.Parse("1970/1/1");
				e.LastWriteTime = DateTime.Parse("1970/1/1");
				e.AllocationSize = 0L;
				e.FileId = -1000L;
				e.Attributes = 0L;
				if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated)
				{
					GCHandle.FromIntPtr(e.EnumerationContext).Free();
				}
				e.EnumerationContext = IntPtr.Zero;
				// For a named lookup that found nothing, the lowercased path + "\\" + mask is
				// recorded in lastNotifyDirectoryChangePath.
				if (e.Mask != "*")
				{
					string notifyPath = "";
					notifyPath = path + "\\" + e.Mask;
					if (notifyPath != lastNotifyDirectoryChangePath)
					{
						lastNotifyDirectoryChangePath = notifyPath.ToLower(CultureInfo.InvariantCulture);
					}
				}
			}
		}
		catch (Exception ex2)
		{
			// Any failure is only logged; the callback returns with e as far as it was filled.
			QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " ERR - " + ex2.Message);
		}
	}

	/// <summary>
	/// Logs the file name and returns without changing any attribute.
	/// </summary>
	private void CbFsSetFileAttributes(object sender, CbfsSetFileAttributesEventArgs e)
	{
		QAL.Add_QuickLOG(">> CbFsSetFileAttributes - " + e.FileName);
		QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);
		try
		{
			_ = e.FileName;
		}
		catch
		{
		}
	}
}
