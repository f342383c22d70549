/*
 * Client for two member endpoints of a store service, exchanging hand-built XML over HTTP POST.
 * listmerchandise sends a user id and a token, then parses the returned merchandise and their
 * traits into nested structs. applymerchandise sends one merchandise with its traits and reports
 * whether the reply status is "0". Both requests carry the same cookie string and x-asc headers
 * built from the shared SAPI_Data object, plus a Base64 machine name and a Windows version name
 * cached in a static field. Failures are caught inside each method and turned into empty results
 * or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace RalvoRio.Lorravel
{
	public class ServicePortal
	{

		/// <summary>
		/// Source of every header value, URL, authorization string and proxy setting used by both
		/// requests; it is set by the constructor.
		/// </summary>
		private SAPI_Data SAPIDATA = null;

		public ServicePortal (string UID, ref SAPI_Data inSAPIDATA)
		{
			SAPIDATA = inSAPIDATA;
		}

		/// <summary>
		/// Cuts the name to at most 20 characters before UTF-8 and Base64 encoding, so an ASCII
		/// name yields at most 28 characters (20 bytes, 7 groups of 3, 4 characters each). Any
		/// exception returns an empty string.
		/// </summary>
		private string GetMachineName()
		{

			string ret = "";

			string tmpMachineName = System.Environment.MachineName;
			try
			{
				if (tmpMachineName.Length > 20)
				{
					tmpMachineName = tmpMachineName.Substring(0, 20);
				}
				ret = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tmpMachineName));
			}
			catch
			{
			}

			return ret;

		}

		/// <summary>
		/// Reads ProductName under HKLM once and keeps it in nowSystemWinVersionName for later
		/// calls. Any failure leaves the cache empty, so the next call tries the registry again.
		/// </summary>
		public static string GetWindowsVersionName()
		{

			if (string.IsNullOrEmpty(nowSystemWinVersionName))
			{

				try
				{

          nowSystemWinVersionName = (string)(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false).GetValue("ProductName", System.Environment.OSVersion.Version.Major));

        }
        catch
				{
				}

			}

			return nowSystemWinVersionName;

		}

		//取得顧客購買的虛擬商品清單
		//將每個虛擬商品的內容(可以有多組商品特性項目)，以陣列回傳
		//傳回虛擬商品物件，再由軟體決定如何顯示
		public listmerchandise_Return listmerchandise (string userID, string token)
		{

			// A struct. init() must run before anything is added, or merchandises is null.
			listmerchandise_Return ReturnObj;
			ReturnObj = new listmerchandise_Return();
			ReturnObj.init ();

			System.Text.StringBuilder sbXML = new System.Text.StringBuilder ("");
			String UploadAPIResult = "";
			String status="";

			try{

				XmlDocument xmlDoc = new XmlDocument();
				XmlNodeList nodeItems;
				XmlNodeList nodeMerchandises;

			// An empty user id or token returns the initialized result with no request sent:
			// status and Err_Msg stay null and the list is empty.
			if (string.IsNullOrEmpty (userID) || string.IsNullOrEmpty (token))
				return ReturnObj;

			sbXML.Append ("<listmerchandise><userid>");
			sbXML.Append (userID);
			sbXML.Append ("</userid><token>");
			sbXML.Append(token);
			sbXML.Append("</token></listmerchandise>");

				WebClient postXML = new WebClient();
				// The cookie and x-asc headers are the same in applymerchandise, so a change to
				// one set needs the same change in the other.
				postXML.Headers.Add("Cookie", "Cookie="
					+ "OMNISTORE_VER=1_0;"
					+ "a=" + SAPIDATA.lastActionCommand + ";"
					+ "t=" + SAPIDATA.lastActionTime + ";"
					+ "d=" + SAPIDATA.lastActionDelta + ";"
					+ "l=" + SAPIDATA.lastActionLength + ";"
					+ "c=0;"
					+ "v=" + SAPIDATA.versionString + ";"
					+ "BRIVETIX_MANU=" + ";"
					+ "BRIVETIX_PROD=" + ";"
					+ "OS_VER=" + System.Convert.ToString(System.Environment.OSVersion.Version.Major) + " " + System.Convert.ToString(System.Environment.OSVersion.Version.Minor) + ";"
					+ "sid=" + SAPIDATA.sequenceID);

				postXML.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				postXML.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				postXML.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				postXML.Headers.Add("x-asc-device-name", GetMachineName());
				postXML.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				postXML.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
					string authorize_string = SAPIDATA.makeAuthorizeString();
				postXML.Headers.Add("Authorization", authorize_string);
				SAPIDATA.AddProxyToWebClient (ref postXML);
				// This method posts to ServiceGatewayURL, while applymerchandise posts to
				// ServicePortalURL.
				UploadAPIResult = postXML.UploadString(SAPIDATA.ServiceGatewayURL + "/member/listmerchandise/", "POST", sbXML.ToString());

				// An empty reply returns the same default result as missing credentials, so
				// callers cannot tell the two cases apart.
				if (UploadAPIResult == "") return ReturnObj;

				xmlDoc.LoadXml(UploadAPIResult);


				try{
					nodeItems = xmlDoc.SelectNodes("listmerchandise");
					// A missing listmerchandise root or status element throws here and is reported
					// through the inner catch, with status set to "".
					status = nodeItems.Item (0).SelectNodes ("status").Item(0).InnerText;
					// Only status "0" fills the result; any other value returns with status left
					// null and an empty list.
					if (status == "0") {
						ReturnObj.status = status;
						//list merchandises
						nodeMerchandises = nodeItems.Item (0).SelectNodes ("merchandise");
						if (nodeMerchandises.Count > 0) {
							for (int i = 0; i <= nodeMerchandises.Count - 1; i++) {
								// merchandise is a struct, so it is added to the list only after
								// its fields are set, and the list holds a copy of it.
								merchandise ReturnMerchandise = new merchandise();
								ReturnMerchandise.init ();
								try{
									// These six elements are read in this order. The first missing
									// one throws and leaves the later fields unset, but the partly
									// filled merchandise is still added below.
									ReturnMerchandise.displayname = nodeMerchandises.Item (i).SelectNodes ("displayname").Item (0).InnerText;
									ReturnMerchandise.name = nodeMerchandises.Item (i).SelectNodes ("name").Item (0).InnerText;
									ReturnMerchandise.type = nodeMerchandises.Item (i).SelectNodes ("type").Item (0).InnerText;
									ReturnMerchandise.duration = nodeMerchandises.Item (i).SelectNodes ("duration").Item (0).InnerText;
									ReturnMerchandise.begintime = nodeMerchandises.Item (i).SelectNodes ("begintime").Item (0).InnerText;
									ReturnMerchandise.endtime = nodeMerchandises.Item (i).SelectNodes ("endtime").Item (0).InnerText;

									// value and unit are optional and stay null when absent.
									if(nodeMerchandises.Item(i).SelectNodes("value").Count > 0)
										ReturnMerchandise.value = nodeMerchandises.Item(i).SelectNodes("value").Item(0).InnerText;
									if(nodeMerchandises.Item(i).SelectNodes("unit").Count > 0)
										ReturnMerchandise.unit = nodeMerchandises.Item(i).SelectNodes("unit").Item(0).InnerText;
									//list all merchandisetraits
									//in every adding time of merchandise
									try{
										XmlNodeList nodeMerchandisetraits = nodeMerchandises.Item (i).SelectNodes ("merchandisetrait");

										if (nodeMerchandisetraits.Count > 0) {
											for (int comcount = 0; comcount <= nodeMerchandisetraits.Count - 1; comcount++) {

												merchandisetrait	newMerchandisetrait = new merchandisetrait ();
												try
												{
													newMerchandisetrait.traitid = nodeMerchandisetraits.Item (comcount).SelectNodes ("traitid").Item (0).InnerText;
													newMerchandisetrait.name = nodeMerchandisetraits.Item (comcount).SelectNodes ("name").Item (0).InnerText;
													newMerchandisetrait.type = nodeMerchandisetraits.Item (comcount).SelectNodes ("type").Item (0).InnerText;
													newMerchandisetrait.quantity = nodeMerchandisetraits.Item (comcount).SelectNodes ("quantity").Item (0).InnerText;
													newMerchandisetrait.unit = nodeMerchandisetraits.Item (comcount).SelectNodes ("unit").Item (0).InnerText;
													newMerchandisetrait.begintime = nodeMerchandisetraits.Item (comcount).SelectNodes ("begintime").Item (0).InnerText;
													newMerchandisetrait.endtime = nodeMerchandisetraits.Item (comcount).SelectNodes ("endtime").Item (0).InnerText;
													newMerchandisetrait.displayname = nodeMerchandisetraits.Item (comcount).SelectNodes ("displayname").Item (0).InnerText;
												}catch{

												}

												// A trait missing any element is still added,
												// holding only the fields read before the missing
												// one.
												ReturnMerchandise.traits.Add (newMerchandisetrait);
											}
										}
									}catch{

									}
								}catch{
								}

								ReturnObj.merchandises.Add(ReturnMerchandise);

							}
						}

					} else {
						xmlDoc = null;
						return ReturnObj;
					}
				}catch(Exception ex){
					// Status is set to "" so a parse failure differs from the null status of the
					// early returns.
					ReturnObj.status = "";
					ReturnObj.Err_Msg = ex.Message;
				}

				xmlDoc = null;

			} catch (Exception ex) {
				Console.WriteLine ("listmerchandise error:" + ex.Message);
				// Network or XML load failures set Err_Msg but leave status null, unlike the inner
				// parse failure.
				ReturnObj.Err_Msg = ex.Message;
			}

			return ReturnObj;

		}

		/// <summary>
		/// Returns true only when the reply's applymerchandise/status is "0"; empty credentials, an
		/// empty reply, a missing status or any exception all give false. init must have been
		/// called on the merchandise, otherwise reading traits.Count throws and the method returns
		/// false.
		/// </summary>
		public bool applymerchandise (merchandise_apply merchandise, string userID, string userPassword)
		{

			System.Text.StringBuilder sbXML = new System.Text.StringBuilder ("");
			String UploadAPIResult = "";
			String status ="";

			try{

				XmlDocument xmlDoc = new XmlDocument();
				XmlNodeList nodeItems;

				if (string.IsNullOrEmpty (userID) || string.IsNullOrEmpty (userPassword))
					return false;

				sbXML.Append ("<applymerchandise><userid>");
				// Every value in the body goes through SecurityElement.Escape, which replaces XML
				// special characters such as & and < with entities.
				sbXML.Append (System.Security.SecurityElement.Escape (userID));
				sbXML.Append ("</userid><merchandisename>");
				sbXML.Append (System.Security.SecurityElement.Escape (merchandise.merchandisename));
				sbXML.Append ("</merchandisename><merchandisedisplayname>");
				sbXML.Append (System.Security.SecurityElement.Escape (merchandise.merchandisedisplayname));
				sbXML.Append ("</merchandisedisplayname><remark>");				
				sbXML.Append (System.Security.SecurityElement.Escape (merchandise.remark));
				sbXML.Append (@"</remark>");

				// Each trait becomes one merchandisetrait element with name, type, displayname,
				// quantity, unit, begintime and endtime; traitid is not sent.
				if (merchandise.traits.Count > 0) {
					for (int comcount = 0; comcount <= merchandise.traits.Count - 1; comcount++) {
						sbXML.Append (@"<merchandisetrait><name>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].name));
						sbXML.Append (@"</name><type>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].type));
						sbXML.Append (@"</type><displayname>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].displayname));
						sbXML.Append (@"</displayname><quantity>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].quantity));
						sbXML.Append (@"</quantity><unit>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].unit));
						sbXML.Append (@"</unit><begintime>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].begintime));
						sbXML.Append (@"</begintime><endtime>");
						sbXML.Append (System.Security.SecurityElement.Escape (merchandise.traits [comcount].endtime));
						sbXML.Append (@"</endtime></merchandisetrait>");

					}
				}

				sbXML.Append ("</applymerchandise>");

				WebClient postXML = new WebClient();
				postXML.Headers.Add("Cookie", "Cookie="
					+ "OMNISTORE_VER=1_0;"
					+ "a=" + SAPIDATA.lastActionCommand + ";"
					+ "t=" + SAPIDATA.lastActionTime + ";"
					+ "d=" + SAPIDATA.lastActionDelta + ";"
					+ "l=" + SAPIDATA.lastActionLength + ";"
					+ "c=0;"
					+ "v=" + SAPIDATA.versionString + ";"
					+ "BRIVETIX_MANU=" + ";"
					+ "BRIVETIX_PROD=" + ";"
					+ "OS_VER=" + System.Convert.ToString(System.Environment.OSVersion.Version.Major) + " " + System.Convert.ToString(System.Environment.OSVersion.Version.Minor) + ";"
					+ "sid=" + SAPIDATA.sequenceID);

				postXML.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
				postXML.Headers.Add("x-asc-os-version", GetWindowsVersionName());
				postXML.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
				postXML.Headers.Add("x-asc-device-name", GetMachineName());
				postXML.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
				postXML.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
				String authorize_string = SAPIDATA.makeAuthorizeString ();
				postXML.Headers.Add("Authorization", authorize_string);
				SAPIDATA.AddProxyToWebClient (ref postXML);
				UploadAPIResult = postXML.UploadString(SAPIDATA.ServicePortalURL + @"/member/applymerchandise/", "POST", sbXML.ToString());
				if (UploadAPIResult == "") return false;

				xmlDoc.LoadXml(UploadAPIResult);

				try{
					nodeItems = xmlDoc.SelectNodes("applymerchandise");
					status = nodeItems.Item (0).SelectNodes ("status").Item(0).InnerText;
				}catch{
					status = "";
				}

				// A missing status element sets status to "" and ends the method here with false.
				if (status == "") {
					xmlDoc = null;
					return false ;
				}


				xmlDoc = null;

			} catch (Exception ex) {
				// An exception leaves status at its initial empty value, so the method then
				// returns false.
				Console.WriteLine ("applymerchandise error:" + ex.Message);
			}

			//status = 0 成功, = 1 失敗
			if (status == "0")
				return true;
			else
				return false;

		}

		#region 申請商品結構
		/// <summary>
		/// Filled from one merchandise element of a listmerchandise reply. All fields hold raw
		/// element text, and traits is null until init runs.
		/// </summary>
		public struct merchandise
		{
			public string	name;					//商品名稱
			public string	displayname;			//商品顯示名稱
			public string	type;					//trafficPlan or sizePlan
			public string	value;					//trafficPlan毫秒數; sizePlan位元組數
			public string	unit;					//數值單位
			public string	duration;				//天數
			public string	begintime;				//商品起始時間 UTC 
			public string	endtime;				//商品結束時間 UTC
			public List<merchandisetrait>	traits;

			public void init()
			{
				traits	= new List<merchandisetrait> ();
			}

		}
		#endregion

		#region 申請商品(顧客下單)結構
		/// <summary>
		/// Input to applymerchandise, which reads only merchandisename, merchandisedisplayname,
		/// remark and traits from it.
		/// </summary>
		public struct merchandise_apply
		{
			public string	txid;
			public string	account;			//使用者的帳號資訊 file 
			public string	merchandiseid;		//額外動作購買的商品ID
			public string	merchandisename;	//商品名稱
			public string	type;				//trafficPlan or sizePlan
			public string	value;				//trafficPlan毫秒數; sizePlan位元組數
			public string	unit;				//數值單位
			public string	duration;			//天數
			public string	merchandisedisplayname;	//顯示名稱
			public string	begintime;			//商品起始時間 UTC 
			public string	endtime;			//商品結束時間 UTC
			public string	lastModified;		//最後修改時間
			public string	txtime;				//交易時間
			public string	merchandisestatus;	//0 進行中(啟用) 1 未開始(使用) 2 流量(空間)用完 3 已過期 
			public List<merchandisetrait>	traits;
			public string	remark;				//動作備註

			public void init()
			{
				traits	= new List<merchandisetrait>();
			}

		}
		#endregion


		#region 商品清單結構
		/// <summary>
		/// Process-wide cache for GetWindowsVersionName; the empty string means it has not been
		/// read yet.
		/// </summary>
		private static string nowSystemWinVersionName = "";

		/// <summary>
		/// Result of listmerchandise: status is "0" on success, "" after a parse failure and null
		/// otherwise. Err_Msg holds the exception message when one was caught.
		/// </summary>
		public struct listmerchandise_Return
		{
			public string	status;
			public List<merchandise>	merchandises;
			public string	Err_Msg;

			public void init()
			{
				merchandises = new List<merchandise>();
			}

		}
		#endregion

		#region 商品特徵結構
		/// <summary>
		/// Has no list field, so it needs no init; each field holds raw element text.
		/// </summary>
		public struct merchandisetrait
		{
			public string	traitid;
			public string	name;				//商品特性名稱
			public string	type;				//trafficPlan or sizePlan
			public string	quantity;			//數量
			public string	unit;				//數值單位
			public string	begintime;			//開始時間 UTC 
			public string	endtime;			//結束時間 UTC
			public string	displayname;		//顯示名稱
		}
		#endregion


	}
}
