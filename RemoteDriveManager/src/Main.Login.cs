/*
 * Runs the sign-in flow of the main form. login_action checks the user ID, the password, each
 * selected drive label and each drive letter; it reports the first failure either in a message box
 * (isUIOP true) or through tripmsg and a tray balloon. It then picks a login path: Login(string)
 * for a saved private-cloud token reply, Login2 for other private-cloud logins, or Login(user,
 * password, is508) otherwise. On success it stops running RemoteDrive processes, writes one config
 * file per checked drive, saves settings to the registry and rebuilds the tray menu. TrackEvent
 * and the login methods share one SAPI_Data instance, which Init_SAPIData builds or rebuilds from
 * Program.ClientProfile.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Obsaza.Utility;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Remote_Drive_Manager.API;
using Remote_Drive_Manager.Strings;
using Remote_Drive_Manager.Lorravel;

namespace Remote_Drive_Manager
{
	public partial class Main : Form
	{
		/// <summary>
		/// Returns true only when every check passes and the server login succeeds, and sets
		/// isaloginok to match. The early returns inside the try block skip the timer start at the
		/// end. timer_AccountStatusCheck is therefore started only after a successful login or a
		/// caught exception.
		/// </summary>
		private bool login_action(bool isUIOP)
		{
			bool result = true;
			if (!isUIOP)
			{
				// Only the non-interactive call records the AutoStart event.
				TrackEvent("AutoStart", "Run");
			}
			// The flag is a string compared case-insensitively with "true". FixTextbox_SG runs,
			// then a 50 ms pause follows, before textBox_SG is read below.
			if (visInputSGW.ToLower(CultureInfo.InvariantCulture) == "true")
			{
				FixTextbox_SG();
				Thread.Sleep(50);
			}
			try
			{
				// The text is trimmed before the check, so an ID of only spaces counts as blank.
				if (string.IsNullOrEmpty(textBox_userID.Text.Trim()))
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.errorhint_account_signup_blank;
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.errorhint_account_signup_blank, FormTitle);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				// A blank password is always rejected interactively. In auto-start it is rejected
				// only when ReflahsTickMode is off, because the refresh-ticket path of
				// Login(string, string, bool) needs no password. Neither case rejects it while
				// panel508 is visible.
				if (string.IsNullOrEmpty(textBox_Password.Text.Trim()))
				{
					bool flag = false;
					if (isUIOP)
					{
						flag = true;
					}
					else if (!ReflahsTickMode)
					{
						flag = true;
					}
					if (flag && !panel508.Visible)
					{
						if (!isUIOP)
						{
							tripmsg = Strings.Strings.errorhint_account_signup_blank;
						}
						else
						{
							MessageBox.Show((IWin32Window)this, Strings.Strings.errorhint_account_signup_blank, FormTitle);
						}
						isaloginok = false;
						result = false;
						return result;
					}
				}
				// Each drive block checks its label with IsValidID, but only when its visibility
				// flag is "true" and its checkbox is ticked. The checks run in a fixed order:
				// project space, collaboration, my sync folder, my collection. The first invalid
				// label stops the login with the combined naming-rules message.
				if (visProjectSpace.ToLower(CultureInfo.InvariantCulture) == "true" && checkBox_PjSpace.Checked)
				{
					if (IsValidID(textBox_VL_PjSpace.Text))
					{
						TrackEvent("PjSpace", "ChooseFolder");
					}
					else
					{
						string text = Strings.Strings.drive_name_restriction + Environment.NewLine + Strings.Strings.maximum_characters + Environment.NewLine + Strings.Strings.no_symbols + Environment.NewLine + Strings.Strings.no_tabs;
						if (!isUIOP)
						{
							tripmsg = text;
						}
						else
						{
							MessageBox.Show((IWin32Window)this, text, FormTitle);
						}
						isaloginok = false;
						result = false;
						return result;
					}
				}
				if (visCollaboratio.ToLower(CultureInfo.InvariantCulture) == "true" && checkBox_Collaboration.Checked)
				{
					if (IsValidID(textBox_VL_Collab.Text))
					{
						TrackEvent("SharedFolder", "ChooseFolder");
					}
					else
					{
						string text2 = Strings.Strings.drive_name_restriction + Environment.NewLine + Strings.Strings.maximum_characters + Environment.NewLine + Strings.Strings.no_symbols + Environment.NewLine + Strings.Strings.no_tabs;
						if (!isUIOP)
						{
							tripmsg = text2;
						}
						else
						{
							MessageBox.Show((IWin32Window)this, text2, FormTitle);
						}
						isaloginok = false;
						result = false;
						return result;
					}
				}
				if (visMySyncFolder.ToLower(CultureInfo.InvariantCulture) == "true" && checkBox_MySyncFolder.Checked)
				{
					if (IsValidID(textBox_VL_MySync.Text))
					{
						TrackEvent("MySyncFolder", "ChooseFolder");
					}
					else
					{
						string text3 = Strings.Strings.drive_name_restriction + Environment.NewLine + Strings.Strings.maximum_characters + Environment.NewLine + Strings.Strings.no_symbols + Environment.NewLine + Strings.Strings.no_tabs;
						if (!isUIOP)
						{
							tripmsg = text3;
						}
						else
						{
							MessageBox.Show((IWin32Window)this, text3, FormTitle);
						}
						isaloginok = false;
						result = false;
						return result;
					}
				}
				if (visMyCollection.ToLower(CultureInfo.InvariantCulture) == "true" && checkBox_MyCollectionx.Checked)
				{
					if (IsValidID(textBox_VL_MyColl.Text))
					{
						TrackEvent("MyCollection", "ChooseFolder");
					}
					else
					{
						string text4 = Strings.Strings.drive_name_restriction + Environment.NewLine + Strings.Strings.maximum_characters + Environment.NewLine + Strings.Strings.no_symbols + Environment.NewLine + Strings.Strings.no_tabs;
						if (!isUIOP)
						{
							tripmsg = text4;
						}
						else
						{
							MessageBox.Show((IWin32Window)this, text4, FormTitle);
						}
						isaloginok = false;
						result = false;
						return result;
					}
				}
				// At least one drive must be ticked. This test ignores the visibility flags and
				// looks only at the checkboxes.
				if (!checkBox_MySyncFolder.Checked && !checkBox_Collaboration.Checked && !checkBox_MyCollectionx.Checked && !checkBox_PjSpace.Checked)
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.errorhint_sync_drive;
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.errorhint_sync_drive, FormTitle);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				// Every ticked drive needs a drive letter. In auto-start the message is also shown
				// as a 5000 ms tray balloon with an empty Tag.
				if (string.IsNullOrEmpty(label_DriveLatter_MySync.Text) && checkBox_MySyncFolder.Checked)
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format, FormTitle);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				if (string.IsNullOrEmpty(label_DriveLatter_MyCollection.Text) && checkBox_MyCollectionx.Checked)
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				if (string.IsNullOrEmpty(label_DriveLatter_Collaboration.Text) && checkBox_Collaboration.Checked)
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format, FormTitle);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				if (string.IsNullOrEmpty(label_DriveLetter_PjSpace.Text) && checkBox_PjSpace.Checked)
				{
					if (!isUIOP)
					{
						tripmsg = Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.settings_drive_letter + Environment.NewLine + Strings.Strings.errorhint_setup_name_format, FormTitle);
					}
					isaloginok = false;
					result = false;
					return result;
				}
				// A non-blank gateway box sets servicegw. Otherwise serviceportal is reset to
				// serviceportal_URL and servicegw keeps its current value.
				if (!string.IsNullOrEmpty(textBox_SG.Text.Trim()))
				{
					Program.ClientProfile.servicegw = textBox_SG.Text;
				}
				else
				{
					Program.ClientProfile.serviceportal = serviceportal_URL;
				}
				if (isAddDomain.ToLower(CultureInfo.InvariantCulture) == "true" && !string.IsNullOrEmpty(AddDomain) && !textBox_userID.Text.Contains("@") && !textBox_userID.Text.Contains(AddDomain))
				{
					if (!AddDomain.Contains("@"))
					{
						textBox_userID.Text = textBox_userID.Text.Trim() + "@" + AddDomain;
					}
					else
					{
						textBox_userID.Text = textBox_userID.Text.Trim() + AddDomain;
					}
				}
				// A private profile whose password is "SAML" or "OPENID" and that has a saved
				// SGReturn reuses that token reply. Other private logins call Login2, either with
				// the typed gateway (portal cleared) or with the portal copied into servicegw.
				bool loginOK = false;
				if (Program.ClientProfile.isPrivate)
				{
					if ((Program.ClientProfile.password == "SAML" || Program.ClientProfile.password == "OPENID") && !string.IsNullOrEmpty(Program.ClientProfile.SGReturn))
					{
						LoginR = Login(Program.ClientProfile.SGReturn);
						loginOK = LoginR.loginOK;
					}
					else if (!string.IsNullOrEmpty(textBox_SG.Text.Trim()))
					{
						Program.ClientProfile.serviceportal = "";
						LoginR = Login2();
						loginOK = LoginR.loginOK;
					}
					else
					{
						Program.ClientProfile.servicegw = Program.ClientProfile.serviceportal;
						LoginR = Login2();
						loginOK = LoginR.loginOK;
					}
				}
				else
				{
					LoginR = Login(textBox_userID.Text, textBox_Password.Text.Trim(), panel508.Visible);
					loginOK = LoginR.loginOK;
				}
				// A failed login returns here, before any process, config file or registry value
				// is touched.
				if (loginOK)
				{
					TrackEvent("LoginOK", "Run");
				}
				else
				{
					TrackEvent("LoginFail", "Run");
					isaloginok = false;
					result = false;
					return result;
				}
				if (visInputSGW.ToLower(CultureInfo.InvariantCulture) == "true")
				{
					sgw = textBox_SG.Text;
				}
				// Any running process named "RemoteDrive_" + sProductName is killed before the
				// config files are rewritten.
				Process[] processesByName = Process.GetProcessesByName("RemoteDrive_" + sProductName);
				for (int i = 0; i < processesByName.Length; i++)
				{
					processesByName[i].Kill();
				}
				// WriteConfigFile is called once per ticked drive, each with its drive type name
				// and the current profile credentials. The writes are separated by 100 ms pauses.
				if (checkBox_MySyncFolder.Checked)
				{
					string driver = WriteConfigFile(strProductName, Program.ClientProfile.asusid, Program.ClientProfile.password, "MySyncFolder", true, Program.ClientProfile.SGReturn);
					Thread.Sleep(100);
				}
				Thread.Sleep(100);
				if (checkBox_MyCollectionx.Checked)
				{
					string driver2 = WriteConfigFile(strProductName, Program.ClientProfile.asusid, Program.ClientProfile.password, "MyCollection", true, Program.ClientProfile.SGReturn);
				}
				Thread.Sleep(100);
				if (checkBox_Collaboration.Checked)
				{
					string driver3 = WriteConfigFile(strProductName, Program.ClientProfile.asusid, Program.ClientProfile.password, "Collaboration", true, Program.ClientProfile.SGReturn);
				}
				Thread.Sleep(100);
				if (checkBox_PjSpace.Checked)
				{
					string driver4 = WriteConfigFile(strProductName, Program.ClientProfile.asusid, Program.ClientProfile.password, "ProjectSpace", true, Program.ClientProfile.SGReturn);
				}
				Thread.Sleep(100);
				isLogout = false;
				// Settings are stored in the registry only when AutoMount is ticked. The
				// MyCollection letter and checkbox are stored under the MyCollaboration keys.
				// label1 to label4 hold the four volume labels in the order sync, collection,
				// collaboration, project space.
				if (checkBox_AutoMount.Checked)
				{
					SetRegistryKey("AutoMount", checkBox_AutoMount.Checked.ToString());
					SetRegistryKey("USID", textBox_userID.Text.Trim());
					// The password value is written only on the interactive path.
					if (!isLogout && isUIOP)
					{
						SetRegistryKey("USPD", textBox_Password.Text.Trim());
					}
					SetRegistryKey("MySyncFolder", label_DriveLatter_MySync.Text);
					SetRegistryKey("Collaboration", label_DriveLatter_Collaboration.Text);
					SetRegistryKey("MyCollaboration", label_DriveLatter_MyCollection.Text);
					SetRegistryKey("ProjectSpace", label_DriveLetter_PjSpace.Text);
					SetRegistryKey("label1", textBox_VL_MySync.Text);
					SetRegistryKey("label2", textBox_VL_MyColl.Text);
					SetRegistryKey("label3", textBox_VL_Collab.Text);
					SetRegistryKey("label4", textBox_VL_PjSpace.Text);
					SetRegistryKey("MySyncFolderC", checkBox_MySyncFolder.Checked.ToString());
					SetRegistryKey("CollaborationC", checkBox_Collaboration.Checked.ToString());
					SetRegistryKey("MyCollaborationC", checkBox_MyCollectionx.Checked.ToString());
					SetRegistryKey("ProjectSpaceC", checkBox_PjSpace.Checked.ToString());
					if (!string.IsNullOrEmpty(textBox_SG.Text))
					{
						SetRegistryKey("SSGW", textBox_SG.Text);
					}
				}
				// LastSG is written after every successful login, even when the box is empty.
				SetRegistryKey("LastSG", textBox_SG.Text);
				// isaloginok is set before ReflashMenu runs, so the rebuilt menu shows the logout
				// item.
				button_Login.Enabled = false;
				button_Back.Enabled = true;
				isloginfinish = true;
				Hide();
				notifyIcon1.Visible = true;
				notifyIcon2.Visible = false;
				isaloginok = true;
				ReflashMenu();
			}
			catch (Exception ex)
			{
				// Any exception in the flow is logged and turns the result into false. Execution
				// then falls through to the event and timer steps below.
				Program.log.WriteLog("bt1 click error!!");
				Program.log.WriteLog(ex.ToString());
				isaloginok = false;
				result = false;
			}
			if (result)
			{
				TrackEvent("LoginOK", "Run");
			}
			else
			{
				TrackEvent("LoginFail", "Run");
			}
			// Reached only after success or a caught exception, because the validation failures
			// returned earlier.
			timer_AccountStatusCheck.Enabled = true;
			timer_AccountStatusCheck.Start();
			return result;
		}

		/// <summary>
		/// Rebuilds the tray menu from scratch at fixed indexes 0 to 3: version, log file, logout,
		/// exit. Only the logout item at index 2 depends on isaloginok.
		/// </summary>
		private void ReflashMenu()
		{
			m_menu.MenuItems.Clear();
			// The version shown is the file version of the running assembly; it is also written to
			// the log.
			string text = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion.ToString();
			m_menu.MenuItems.Add(0, new MenuItem(Strings.Strings.helpbar_about_version + " : " + text));
			Program.log.WriteLog("RDP version = " + text);
			m_menu.MenuItems.Add(1, new MenuItem(Strings.Strings.helpbar_get_log_file, OPENLOGPATH));
			m_menu.MenuItems.Add(2, new MenuItem(Strings.Strings.btn_logout, buttonLogout_Click));
			m_menu.MenuItems.Add(3, new MenuItem(Strings.Strings.systemtray_exit, buttonClose_Click));
			m_menu.MenuItems[2].Visible = isaloginok;
		}

		private void BuyNow(object sender, EventArgs e)
		{
			// Opens the store page with WithLogin false.
			OpenUrl("https://store.cloudshop.example/personal/", WithLogin: false);
		}

		/// <summary>
		/// Sends one GA event through SAPI_Data. It first calls Init_SAPIData so the instance
		/// matches the current user and server URLs.
		/// </summary>
		private void TrackEvent(string strGA_EventAction, string strGA_EventCategory)
		{
			Init_SAPIData();
			inSAPIData.GA(strGA_EventAction, strGA_EventCategory);
		}

		/// <summary>
		/// Builds SAPI_Data on first use and rebuilds it when the user ID, gateway, inforelay or
		/// webrelay differ from the profile. A change to serviceportal alone does not trigger a
		/// rebuild.
		/// </summary>
		private void Init_SAPIData()
		{
			if (inSAPIData == null)
			{
				SAPI_Data.Server_Url serverURL_Current;
				try
				{
					// Manufacturer and model are queried through WMI only on first creation; later
					// rebuilds reuse the cached values. Any WMI failure is ignored, and the fields
					// keep whatever they held before.
					SelectQuery query = new SelectQuery("Select * from Win32_ComputerSystem");
					using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(query))
					{
						// When several Win32_ComputerSystem objects come back, the last one read
						// wins.
						foreach (ManagementObject item in managementObjectSearcher.Get())
						{
							item.Get();
							SystemManufacturer = (string)item["Manufacturer"];
							SystemModel = (string)item["Model"];
						}
					}
				}
				catch
				{
				}
				inSAPIData = new SAPI_Data();
				serverURL_Current = default(SAPI_Data.Server_Url);
				serverURL_Current.ServicePortal = Program.ClientProfile.serviceportal;
				serverURL_Current.ServiceGateway = Program.ClientProfile.servicegw;
				serverURL_Current.InfoRelay = Program.ClientProfile.inforelay;
				serverURL_Current.WebRelay = Program.ClientProfile.webrelay;
				inSAPIData.init_SAPIDATA("RemoteDrive", Program.ClientProfile.version, Program.ClientProfile.sid, Program.ClientProfile.progkey, Program.ClientProfile.asusid, Program.ClientProfile.token, serverURL_Current, IsAUS: false, bCSAPIServer: false, 0, 3, issslpass, Program.ClientProfile.isPrivate, SystemManufacturer, SystemModel);
				inSAPIData.PRODUCT_NAME = strProductName;
			}
			else if (inSAPIData.RuningUserID != Program.ClientProfile.asusid || inSAPIData.ServiceGatewayURL != Program.ClientProfile.servicegw || inSAPIData.InfoRelayURL != Program.ClientProfile.inforelay || inSAPIData.webRelayURL != Program.ClientProfile.webrelay)
			{
				inSAPIData = new SAPI_Data();
				SAPI_Data.Server_Url serverURL_Current2 = default(SAPI_Data.Server_Url);
				serverURL_Current2.ServicePortal = Program.ClientProfile.serviceportal;
				serverURL_Current2.ServiceGateway = Program.ClientProfile.servicegw;
				serverURL_Current2.InfoRelay = Program.ClientProfile.inforelay;
				serverURL_Current2.WebRelay = Program.ClientProfile.webrelay;
				inSAPIData.init_SAPIDATA("RemoteDrive", Program.ClientProfile.version, Program.ClientProfile.sid, Program.ClientProfile.progkey, Program.ClientProfile.asusid, Program.ClientProfile.token, serverURL_Current2, IsAUS: false, bCSAPIServer: false, 0, 3, issslpass, Program.ClientProfile.isPrivate, SystemManufacturer, SystemModel);
				inSAPIData.PRODUCT_NAME = strProductName;
			}
		}

		/// <summary>
		/// Turns a token-request XML reply into a login result. An empty reply returns the default
		/// result with loginOK false. A status other than "0" is handed to LoginStatusHandle, whose
		/// return becomes loginOK.
		/// </summary>
		private Login_Return Login(string requestTokenReturn)
		{
			Cursor.Current = Cursors.WaitCursor;
			Login_Return result = default(Login_Return);
			XmlDocument xmlDocument = null;
			if (!string.IsNullOrEmpty(requestTokenReturn))
			{
				xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(requestTokenReturn);
				XmlElement documentElement = xmlDocument.DocumentElement;
				string innerText = documentElement.SelectSingleNode("status").InnerText;
				if (innerText == "0")
				{
					Program.ClientProfile.token = documentElement.SelectSingleNode("token").InnerText;
					string secretStr = SimpleEncrypt.StringEncrypt(Program.ClientProfile.token, false);
					TokenHandler.RegToken = secretStr;
					TokenHandler.RegSG = Program.ClientProfile.servicegw;
					Program.ClientProfile.inforelay = "https://" + documentElement.SelectSingleNode("inforelay").InnerText;
					TokenHandler.RegIR = Program.ClientProfile.inforelay;
					Program.ClientProfile.webrelay = "https://" + documentElement.SelectSingleNode("webrelay").InnerText;
					TokenHandler.RegWR = Program.ClientProfile.webrelay;
					try
					{
						// The package attributes are optional. A missing package or packageattrs
						// node throws, and the catch swallows it, leaving packge_att unchanged.
						XmlNodeList xmlNodeList = documentElement.SelectNodes("package");
						Program.ClientProfile.packge_att = xmlNodeList[0].SelectNodes("packageattrs")[0].InnerText;
					}
					catch
					{
					}
					result.status = documentElement.SelectSingleNode("status").InnerText;
					result.UID = documentElement.SelectSingleNode("userid").InnerText;
					result.Token = documentElement.SelectSingleNode("token").InnerText;
					// asusid is updated before Init_SAPIData, so SAPI_Data is rebuilt for this
					// user before ServiceGateway is built on it.
					Program.ClientProfile.asusid = result.UID;
					result.loginOK = true;
					Init_SAPIData();
					ServiceGateway = new ServiceGateway(result.UID, ref inSAPIData);
					string accountstatus = ServiceGateway.getAccountInfo(result.UID, result.Token).status;
					// The final loginOK depends only on the account status: "0" succeeds, "2" also
					// clears the saved SGR value, and any other status fails with SGR left as it
					// is.
					result.loginOK = false;
					if (accountstatus == "2")
					{
						SetRegistryKey("SGR", "");
					}
					else if (accountstatus == "0")
					{
						result.loginOK = true;
						Program.log.WriteLog("SG.getAccountInfo:0");
						// A failed refresh-ticket request is only logged and does not undo the
						// successful login.
						ApiProxy.GetReflahTicket_return getReflahTicket_return = API_ReflashTick();
						if (getReflahTicket_return.status == "0")
						{
							Program.ClientProfile.ReflashTick = getReflahTicket_return.ReflahTicket;
						}
					}
					// The raw reply is saved under SGR only after a successful account check,
					// passed through des3 first.
					if (result.loginOK)
					{
						SetRegistryKey("SGR", des3(requestTokenReturn));
					}
				}
				else
				{
					result.loginOK = LoginStatusHandle(requestTokenReturn, "requestTokenReturn");
				}
			}
			Cursor.Current = Cursors.Default;
			return result;
		}

		/// <summary>
		/// On status "0" the ticket is stored encrypted in TokenHandler.RegReflashTicket, and the
		/// result carries the plain ticket for the caller to copy into the profile. Any other
		/// status is logged. The result is returned in both cases.
		/// </summary>
		private ApiProxy.GetReflahTicket_return API_ReflashTick()
		{
			string text = "";
			ApiProxy.GetReflahTicket_return getReflahTicket_return = ApiProxy.GetReflahTicket(Program.ClientProfile, inSAPIData);
			if (getReflahTicket_return.status == "0")
			{
				text = getReflahTicket_return.ReflahTicket;
				text = SimpleEncrypt.StringEncrypt(text, false);
				TokenHandler.RegReflashTicket = text;
			}
			else
			{
				Program.log.WriteLog("getrefreshticket ERR:" + getReflahTicket_return.status);
			}
			return getReflahTicket_return;
		}

		/// <summary>
		/// The stored refresh ticket is loaded first. When ReflahsTickMode is on and a ticket
		/// exists, Login_By_ReflashTick is tried. The credential path runs only when the status is
		/// still "" (no ticket attempt) or is "31"; any other ticket-login status is returned
		/// unchanged.
		/// </summary>
		private Login_Return Login(string inFNUID, string inFBPWD, bool is508)
		{
			Cursor.Current = Cursors.WaitCursor;
			Login_Return result = default(Login_Return);
			result.status = "";
			Program.ClientProfile.ReflashTick = TokenHandler.RegReflashTicket;
			if (ReflahsTickMode && !string.IsNullOrEmpty(Program.ClientProfile.ReflashTick))
			{
				Program.ClientProfile.asusid = inFNUID.Trim();
				result = Login_By_ReflashTick(inFNUID.Trim(), false);
			}
			if (result.status == "" || result.status == "31")
			{
				// If validate fails, only an error is shown. result.status stays "" or "31" and
				// loginOK stays false.
				if (validate(inFNUID.Trim(), inFBPWD.Trim(), is508))
				{
					ApiProxy.requestservicegatewaystr_return requestservicegatewaystr_return = default(ApiProxy.requestservicegatewaystr_return);
					Program.ClientProfile.asusid = inFNUID.Trim();
					Program.ClientProfile.password = inFBPWD.Trim();
					// A gateway status of "0" is not enough by itself: servicegw must also be
					// non-empty afterwards, or the connection-failure branch below runs.
					requestservicegatewaystr_return = ApiProxy.requestservicegatewaystr(Program.ClientProfile, inSAPIData);
					result.status = requestservicegatewaystr_return.status;
					result.UID = Program.ClientProfile.asusid;
					if (result.status == "0")
					{
						result.loginOK = true;
						if (!string.IsNullOrEmpty(Program.ClientProfile.servicegw))
						{
							// result.status is overwritten with the token-request status, so
							// callers see the status of the last request made.
							string requestTokenReturn = ApiProxy.requestTokenxml(Program.ClientProfile, inSAPIData);
							XmlDocument xmlDocument = new XmlDocument();
							xmlDocument.LoadXml(requestTokenReturn);
							XmlElement documentElement = xmlDocument.DocumentElement;
							string innerText = documentElement.SelectSingleNode("status").InnerText;
							result.status = innerText;
							if (innerText == "0")
							{
								Program.ClientProfile.token = documentElement.SelectSingleNode("token").InnerText;
								string secretStr = SimpleEncrypt.StringEncrypt(Program.ClientProfile.token, false);
								TokenHandler.RegToken = secretStr;
								TokenHandler.RegSG = Program.ClientProfile.servicegw;
								Program.ClientProfile.inforelay = "https://" + documentElement.SelectSingleNode("inforelay").InnerText;
								TokenHandler.RegIR = Program.ClientProfile.inforelay;
								Program.ClientProfile.webrelay = "https://" + documentElement.SelectSingleNode("webrelay").InnerText;
								TokenHandler.RegWR = Program.ClientProfile.webrelay;
								Program.log.WriteLog("ApiProxy.requestTokenxml:0");
								// As in the other Login overload, a refresh-ticket failure is
								// logged and does not fail the login.
								ApiProxy.GetReflahTicket_return getReflahTicket_return = API_ReflashTick();
								if (getReflahTicket_return.status == "0")
								{
									Program.ClientProfile.ReflashTick = getReflahTicket_return.ReflahTicket;
								}
								try
								{
									XmlNodeList xmlNodeList = documentElement.SelectNodes("package");
									Program.ClientProfile.packge_att = xmlNodeList[0].SelectNodes("packageattrs")[0].InnerText;
								}
								catch
								{
								}
							}
							else
							{
								LoginStatusHandle(requestTokenReturn, "requestToken");
								result.status = innerText;
								result.loginOK = false;
							}
						}
						else
						{
							// isrestart selects the tray balloon over the message box. The cursor
							// is reset before the modal box so it is not left as a wait cursor.
							if (isrestart)
							{
								tripmsg = Strings.Strings.errorhint_server_connection_fail;
								notifyIcon2.BalloonTipText = tripmsg;
								notifyIcon2.Tag = "";
								notifyIcon2.ShowBalloonTip(5000);
							}
							else
							{
								Cursor.Current = Cursors.Default;
								MessageBox.Show((IWin32Window)this, Strings.Strings.errorhint_server_connection_fail, FormTitle);
							}
							Program.log.WriteLog(Strings.Strings.errorhint_server_connection_fail);
							result.loginOK = false;
						}
					}
					else
					{
						// The gateway reply XML is handed to LoginStatusHandle. Its return value
						// is ignored here, and loginOK is forced to false.
						LoginStatusHandle(requestservicegatewaystr_return.returnXML, "requestservicegateway");
						result.loginOK = false;
					}
				}
				else
				{
					Cursor.Current = Cursors.Default;
					if (isrestart)
					{
						tripmsg = Strings.Strings.errorhint_account_signup_blank;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show((IWin32Window)this, Strings.Strings.errorhint_account_signup_blank, FormTitle);
					}
				}
			}
			// The cursor is reset on every path, including the ones that already reset it.
			Cursor.Current = Cursors.Default;
			return result;
		}
	}
}
