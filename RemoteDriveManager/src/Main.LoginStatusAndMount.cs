/*
 * Runs sign-in and drive mounting for the main form. Login2 (user ID and password) and
 * Login_By_ReflashTick (stored ticket) each request token XML through ApiProxy. On status "0" they
 * save the token, relay addresses and a fresh ticket into Program.ClientProfile and TokenHandler.
 * Any other status goes to LoginStatusHandle, which shows a tray balloon when isrestart is set and
 * a modal message box otherwise. For mounting, GetCanUseDrives and GetCanUseDrive hand out free
 * drive letters, and WriteConfigFile writes one per-user, per-folder .cfg file under
 * LocalApplicationData\AWScfgFiles, optionally launching a RemoteDrive_ executable on it. Logout
 * and close clear saved credentials and those files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Obsaza.Utility;
using Remote_Drive_Manager.API;
using Remote_Drive_Manager.Strings;

namespace Remote_Drive_Manager
{
	public partial class Main : Form
	{
		/// <summary>
		/// Reads the "status" child of the reply's root element and reports it to the user. A reply
		/// without that node throws a NullReferenceException out of this method. flag is left false
		/// on every path, so the result is always false; callers here ignore it.
		/// </summary>
		private bool LoginStatusHandle(string rXML, string API_NAME)
		{
			bool flag = false;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(rXML);
			XmlElement documentElement = xmlDocument.DocumentElement;
			string innerText = documentElement.SelectSingleNode("status").InnerText;
			Program.log.WriteLog(API_NAME + "r : " + innerText);
			// Each branch follows one pattern: when isrestart is true the message goes to
			// notifyIcon2 as a 5-second balloon, otherwise to a message box owned by this form.
			if (innerText == "2")
			{
				tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_account_pw_incorrect;
				// For this status and for -992, 7, 411/412, 20 and 22, the balloon path also stops
				// timer_Login and clears isrestart. The other statuses leave both unchanged.
				if (isrestart)
				{
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
					timer_Login.Enabled = false;
					isrestart = false;
				}
				else
				{
					MessageBox.Show(this, tripmsg, FormTitle);
					// Shows the login panel again with the captcha panel hidden, because this
					// status is handled without a captcha.
					ChangePanelShowHide(visitorMode: false, panel_MySync.Visible, panel_MyColl.Visible, panel_Collab.Visible, panel_PjSpace.Visible, vloginMsg: true, p508: false, canLogIn: true);
					// Clearing the Tag drops any validateid kept from an earlier 508 reply, so it
					// is not sent with the next login attempt.
					pictureBox508.Tag = "";
					textBox_Password.Text = "";
					textBox508.Text = "";
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "-992")
			{
				tripmsg = Remote_Drive_Manager.Strings.Strings.Error_Msg_Net;
				if (isrestart)
				{
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
					timer_Login.Enabled = false;
					isrestart = false;
				}
				else
				{
					MessageBox.Show(this, tripmsg, FormTitle);
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "7")
			{
				tripmsg = Remote_Drive_Manager.Strings.Strings.ldp_msg2;
				if (isrestart)
				{
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
					timer_Login.Enabled = false;
					isrestart = false;
				}
				else
				{
					MessageBox.Show(this, tripmsg, FormTitle);
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "411" || innerText == "412")
			{
				tripmsg = Remote_Drive_Manager.Strings.Strings.ldp_msg1;
				if (isrestart)
				{
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
					timer_Login.Enabled = false;
					isrestart = false;
				}
				else
				{
					MessageBox.Show(this, tripmsg, FormTitle);
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "20")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.password_message_expired;
					notifyIcon2.BalloonTipText = tripmsg;
					// Unlike most branches, the balloon Tag keeps the status code, so whoever
					// handles the balloon can tell which case raised it.
					notifyIcon2.Tag = "20";
					notifyIcon2.ShowBalloonTip(5000);
					isrestart = false;
					timer_Login.Enabled = false;
				}
				else if (MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.password_message_expired, FormTitle) == DialogResult.OK)
				{
					// Opens the page only when the user confirms with OK. The URL is built from
					// the current service gateway and asusid.
					OpenUrl(GetPrivateWebUrl_PwdExpired(Program.ClientProfile.servicegw, Program.ClientProfile.asusid), false);
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "22")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.reset_password_message;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "22";
					notifyIcon2.ShowBalloonTip(5000);
					isrestart = false;
					timer_Login.Enabled = false;
				}
				else if (MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.reset_password_message, FormTitle) == DialogResult.OK)
				{
					OpenUrl(GetPrivateWebUrl_PwdChange(Program.ClientProfile.servicegw, Program.ClientProfile.asusid), false);
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "252")
			{
				// Status 252 is only logged. No message is shown, and isrestart and the timer are
				// left as they are.
				Program.log.WriteLog("252");
			}
			else if (innerText == "504" || innerText == "505")
			{
				if (isrestart)
				{
					// The error code goes into the template's "%error code%" placeholder. For
					// example, status "504" produces the cannot-login text containing 504.
					tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText);
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText), FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText));
				flag = false;
			}
			else if (innerText == "1018")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText);
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText), FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText));
				flag = false;
			}
			else if (innerText == "1300")
			{
				// The message text depends on whether the profile is private. The cleanup below
				// runs in both cases.
				if (Program.ClientProfile.isPrivate)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.SG_Err_1300;
				}
				else
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.SG_Error_1300;
				}
				if (isrestart)
				{
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "1300";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else if (MessageBox.Show(this, tripmsg, FormTitle) == DialogResult.OK)
				{
					OpenUrl("https://www.cloudvendor.example/support.html", false);
				}
				// Wipes the saved login the same way Logout_ACTION does, but without closing the
				// form. Any exception during cleanup is ignored so the status is still logged.
				try
				{
					DiskMountControlFile(UnMountIt: true, Program.ClientProfile.asusid);
					SetRegistryKey("USID", "");
					SetRegistryKey("USPD", "");
					SetRegistryKey("SGR", "");
					textBox_Password.Text = "";
					textBox_userID.Text = "";
					checkBox_PjSpace.Checked = false;
					checkBox_Collaboration.Checked = false;
					checkBox_MySyncFolder.Checked = false;
					checkBox_MyCollectionx.Checked = false;
					SetRegistryKey("AutoMount", "");
				}
				catch
				{
				}
				Program.log.WriteLog(tripmsg);
				flag = false;
			}
			else if (innerText == "1525")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1525;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1525, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1525);
				flag = false;
			}
			else if (innerText == "1530")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1530;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1530, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1530);
				flag = false;
			}
			else if (innerText == "1532")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1532;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1532, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1532);
				flag = false;
			}
			else if (innerText == "1533")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1533;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1533, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1533);
				flag = false;
			}
			else if (innerText == "1701")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1701;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1701, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1701);
				flag = false;
			}
			else if (innerText == "1773")
			{
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1773;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1773, FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.LDAP_error_code_1773);
				flag = false;
			}
			else if (innerText == "508")
			{
				// In restart mode no captcha can be shown, so only a balloon is raised and the
				// panel is not touched.
				if (isrestart)
				{
					tripmsg = "Error 508";
					notifyIcon2.BalloonTipText = Remote_Drive_Manager.Strings.Strings.rd_captcha_error;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
					flag = false;
				}
				else
				{
					// If the captcha panel is already visible, the captcha entry was wrong.
					// Otherwise the first 508 is reported as a wrong account or password.
					if (panel508.Visible)
					{
						MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.rd_captcha_error, FormTitle);
					}
					else
					{
						MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_account_pw_incorrect, FormTitle);
					}
					string text = "";
					string text2 = "";
					// The image URL comes from "auxpasswordurl", or from "captchaURL" when that
					// node is absent. A missing node causes a NullReferenceException, which the
					// catch absorbs; text stays "" if both are missing.
					try
					{
						text = documentElement.SelectSingleNode("auxpasswordurl").InnerText;
					}
					catch
					{
						try
						{
							text = documentElement.SelectSingleNode("captchaURL").InnerText;
						}
						catch
						{
							flag = false;
						}
					}
					try
					{
						text2 = documentElement.SelectSingleNode("validateid").InnerText;
					}
					catch
					{
					}
					if (!string.IsNullOrEmpty(text2))
					{
						text = HttpUtility.UrlDecode(text);
						if (text.IndexOf("?") > 0)
						{
							text = text + "&validateid=" + text2;
						}
						else
						{
							text = text + "?validateid=" + text2;
						}
					}
					ChangePanelShowHide(visitorMode: false, panel_MySync.Visible, panel_MyColl.Visible, panel_Collab.Visible, panel_PjSpace.Visible, vloginMsg: true, p508: true, canLogIn: true);
					// Load fetches the image synchronously into the captcha box.
					pictureBox508.Load(text);
					// The Tag keeps the validateid so the next submit can pair the typed captcha
					// with this image.
					pictureBox508.Tag = text2;
					textBox_Password.Text = "";
					textBox508.Text = "";
					flag = false;
				}
			}
			else
			{
				// Any unlisted status uses the generic cannot-login template and does not touch
				// the timer or isrestart.
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText);
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText), FormTitle);
				}
				Program.log.WriteLog(Remote_Drive_Manager.Strings.Strings.errorhint_cannot_login.Replace("%error code%", innerText));
			}
			return flag;
		}

		/// <summary>
		/// Logs in with the encrypted refresh ticket from TokenHandler. If the decrypted ticket is
		/// empty, the default result is returned: loginOK false and status null.
		/// </summary>
		private Login_Return Login_By_ReflashTick(string UID, bool ShowErrMsg)
		{
			Login_Return result = default(Login_Return);
			string regReflashTicket = TokenHandler.RegReflashTicket;
			// SimpleEncrypt is keyed with PCID here. The same key later encrypts the new token, so
			// this call must come first.
			SimpleEncrypt.SimpleEncrypt_init(TokenHandler.PCID);
			regReflashTicket = SimpleEncrypt.StringDecrypt(regReflashTicket, UseSystemKey: false);
			if (!string.IsNullOrEmpty(regReflashTicket))
			{
				XmlDocument xmlDocument = new XmlDocument();
				string text = ApiProxy.requestTokenxml_reflashTick(Program.ClientProfile, regReflashTicket, inSAPIData).responseXML;
				xmlDocument.LoadXml(text);
				XmlElement documentElement = xmlDocument.DocumentElement;
				string innerText = documentElement.SelectSingleNode("status").InnerText;
				result.status = innerText;
				if (innerText == "0")
				{
					result.Token = documentElement.SelectSingleNode("token").InnerText;
					Program.ClientProfile.token = result.Token;
					// The token is stored encrypted with the PCID key, matching how Login2 stores
					// it.
					string st = SimpleEncrypt.StringEncrypt(Program.ClientProfile.token, UseSystemKey: false);
					TokenHandler.RegToken = st;
					TokenHandler.RegSG = Program.ClientProfile.servicegw;
					// This reply's relay addresses are not read. The ones Login2 saved in
					// TokenHandler are restored instead.
					Program.ClientProfile.inforelay = TokenHandler.RegIR;
					Program.ClientProfile.webrelay = TokenHandler.RegWR;
					try
					{
						XmlNodeList xmlNodeList = documentElement.SelectNodes("package");
						// Both counts are checked before indexing, so a reply without package data
						// leaves packge_att unchanged.
						if (xmlNodeList.Count > 0 && xmlNodeList[0].SelectNodes("packageattrs").Count > 0)
						{
							Program.ClientProfile.packge_att = xmlNodeList[0].SelectNodes("packageattrs")[0].InnerText;
						}
					}
					catch
					{
					}
					// UID only fills asusid when the profile has none, so an already loaded ID is
					// never overwritten.
					if (string.IsNullOrEmpty(Program.ClientProfile.asusid) && !string.IsNullOrEmpty(UID))
					{
						Program.ClientProfile.asusid = UID;
					}
					Program.log.WriteLog("Login_By_ReflashTick:0");
					// Asks for a new refresh ticket. On any status but "0" the profile keeps its
					// previous ticket.
					ApiProxy.GetReflahTicket_return gRTReturn = API_ReflashTick();
					if (gRTReturn.status == "0")
					{
						Program.ClientProfile.ReflashTick = gRTReturn.ReflahTicket;
					}
					result.Token = Program.ClientProfile.token;
					result.UID = Program.ClientProfile.asusid;
					result.loginOK = true;
				}
				else
				{
					// Status "31" erases the stored ticket, so later starts stop retrying with it.
					if (result.status == "31")
					{
						TokenHandler.RegReflashTicket = "";
					}
					// With ShowErrMsg false the failure is silent, and only result.status tells
					// the caller what happened.
					if (ShowErrMsg)
					{
						LoginStatusHandle(text, "requestToken");
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Password login from the form's text boxes. loginOK becomes true only when the token
		/// reply has status "0".
		/// </summary>
		private Login_Return Login2()
		{
			Login_Return result = default(Login_Return);
			result.loginOK = false;
			// When the captcha panel is visible, a blank password passes validation.
			if (validate(textBox_userID.Text, textBox_Password.Text, panel508.Visible))
			{
				// The wait cursor only covers copying the trimmed ID and password into the
				// profile. It is reset before the network request.
				Cursor.Current = Cursors.WaitCursor;
				Program.ClientProfile.asusid = textBox_userID.Text.Trim();
				Program.ClientProfile.password = textBox_Password.Text.Trim();
				Cursor.Current = Cursors.Default;
				// Without a service gateway no request is sent, and a connection-failure message
				// is shown instead.
				if (!string.IsNullOrEmpty(Program.ClientProfile.servicegw))
				{
					XmlDocument xmlDocument = new XmlDocument();
					string rXML = ApiProxy.requestTokenxml(Program.ClientProfile, inSAPIData);
					xmlDocument.LoadXml(rXML);
					XmlElement documentElement = xmlDocument.DocumentElement;
					string text = "";
					// A status node directly under the document node (the root element itself
					// named "status") takes priority. Otherwise the "status" child of the root
					// element is used.
					text = ((xmlDocument.SelectNodes("status").Count > 0) ? xmlDocument.SelectNodes("status")[0].InnerText : documentElement.SelectSingleNode("status").InnerText);
					if (text == "0")
					{
						Program.ClientProfile.token = documentElement.SelectSingleNode("token").InnerText;
						string st = SimpleEncrypt.StringEncrypt(Program.ClientProfile.token, UseSystemKey: false);
						TokenHandler.RegToken = st;
						TokenHandler.RegSG = Program.ClientProfile.servicegw;
						Program.ClientProfile.inforelay = "https://" + documentElement.SelectSingleNode("inforelay").InnerText;
						TokenHandler.RegIR = Program.ClientProfile.inforelay;
						Program.ClientProfile.webrelay = "https://" + documentElement.SelectSingleNode("webrelay").InnerText;
						TokenHandler.RegWR = Program.ClientProfile.webrelay;
						try
						{
							XmlNodeList xmlNodeList = documentElement.SelectNodes("package");
							// Indexing throws when the package data is missing. The catch then
							// leaves packge_att unchanged.
							Program.ClientProfile.packge_att = xmlNodeList[0].SelectNodes("packageattrs")[0].InnerText;
						}
						catch
						{
						}
						Program.log.WriteLog("Login2:0");
						ApiProxy.GetReflahTicket_return gRTReturn = API_ReflashTick();
						if (gRTReturn.status == "0")
						{
							Program.ClientProfile.ReflashTick = gRTReturn.ReflahTicket;
						}
						result.Token = Program.ClientProfile.token;
						result.UID = Program.ClientProfile.asusid;
						result.loginOK = true;
					}
					else
					{
						// Non-zero statuses are reported through LoginStatusHandle, and
						// result.loginOK stays false.
						LoginStatusHandle(rXML, "requestToken");
					}
				}
				else
				{
					if (isrestart)
					{
						tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_server_connection_fail;
						notifyIcon2.BalloonTipText = tripmsg;
						notifyIcon2.Tag = "";
						notifyIcon2.ShowBalloonTip(5000);
					}
					else
					{
						MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_server_connection_fail, FormTitle);
					}
					Program.log.WriteLog("requestToken : " + Remote_Drive_Manager.Strings.Strings.errorhint_server_connection_fail);
					return result;
				}
			}
			else
			{
				// Validation failed. The blank-field message is shown as a balloon or a message
				// box, following the same isrestart rule.
				if (isrestart)
				{
					tripmsg = Remote_Drive_Manager.Strings.Strings.errorhint_account_signup_blank;
					notifyIcon2.BalloonTipText = tripmsg;
					notifyIcon2.Tag = "";
					notifyIcon2.ShowBalloonTip(5000);
				}
				else
				{
					MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.errorhint_account_signup_blank, FormTitle);
				}
				return result;
			}
			return result;
		}

		/// <summary>
		/// Returns false for a blank (after trimming) ID. When is508 is true, any non-blank ID
		/// passes. Otherwise the password must also be non-blank; for example ("a", " ", false)
		/// returns false and ("a", " ", true) returns true.
		/// </summary>
		private bool validate(string asusid, string password, bool is508)
		{
			if (string.IsNullOrEmpty(asusid.Trim()))
			{
				return false;
			}
			if (is508)
			{
				return true;
			}
			if (string.IsNullOrEmpty(password.Trim()))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Switches the panels to visitor mode with the login message, captcha and login button all
		/// off.
		/// </summary>
		private void button2_Click(object sender, EventArgs e)
		{
			ChangePanelShowHide(visitorMode: true, panel_MySync.Visible, panel_MyColl.Visible, panel_Collab.Visible, panel_PjSpace.Visible, vloginMsg: false, p508: false, canLogIn: false);
		}

		/// <summary>
		/// Appends a single-space line to &lt;userID&gt;.cfg, creating the folder and file if
		/// needed. It then deletes the four per-folder config files that WriteConfigFile creates.
		/// Every I/O error is swallowed, so a failed step silently skips the rest.
		/// </summary>
		private void DiskMountControlFile(bool UnMountIt, string userID)
		{
			try
			{
				string fileName = userID + ".cfg";
				string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AWScfgFiles\\";
				fileName = text + fileName;
				if (!Directory.Exists(text))
				{
					Directory.CreateDirectory(text);
				}
				StreamWriter streamWriter = File.AppendText(fileName);
				streamWriter.WriteLine(" ");
				streamWriter.Close();
				fileName = text + userID + "_MySyncFolder.cfg";
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				fileName = text + userID + "_MyCollection.cfg";
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				fileName = text + userID + "_Collaboration.cfg";
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
				fileName = text + userID + "_ProjectSpace.cfg";
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only a Yes answer removes the per-folder config files and closes the form.
		/// </summary>
		private void buttonClose_Click(object sender, EventArgs e)
		{
			DialogResult dialogResult = MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.exit_confirm_context, Remote_Drive_Manager.Strings.Strings.exit_confirm_title, MessageBoxButtons.YesNo);
			if (dialogResult == DialogResult.Yes)
			{
				DiskMountControlFile(UnMountIt: true, Program.ClientProfile.asusid);
				Close();
			}
		}

		private void buttonLogout_Click(object sender, EventArgs e)
		{
			DialogResult dialogResult = MessageBox.Show(this, Remote_Drive_Manager.Strings.Strings.dialog_logout_message, Remote_Drive_Manager.Strings.Strings.btn_logout, MessageBoxButtons.YesNo);
			if (dialogResult == DialogResult.Yes)
			{
				Logout_ACTION();
			}
		}

		/// <summary>
		/// Clears the stored token, ticket, registry credentials and auto-mount setting, and resets
		/// the login controls. LogOutIt and the tray icon hiding run before isLogout and
		/// isloginfinish are set and the form closes.
		/// </summary>
		private void Logout_ACTION()
		{
			TrackEvent("Logout", "Run");
			TokenHandler.RegToken = "";
			TokenHandler.RegReflashTicket = "";
			SetRegistryKey("USID", "");
			SetRegistryKey("USPD", "");
			SetRegistryKey("SGR", "");
			textBox_Password.Text = "";
			textBox_userID.Text = "";
			checkBox_PjSpace.Checked = false;
			checkBox_Collaboration.Checked = false;
			checkBox_MySyncFolder.Checked = false;
			checkBox_MyCollectionx.Checked = false;
			SetRegistryKey("AutoMount", "");
			LogOutIt();
			notifyIcon1.Visible = false;
			notifyIcon2.Visible = false;
			isLogout = true;
			button_Login.Enabled = true;
			isloginfinish = false;
			Close();
		}

		/// <summary>
		/// Rebuilds UseDrives from the system drives, turning "C:\" into "C:", then fills
		/// CanUseDrives with Chrlist minus those letters, in Chrlist order. The returned list is
		/// the CanUseDrives field itself.
		/// </summary>
		private List<string> GetCanUseDrives()
		{
			DriveInfo[] drives = DriveInfo.GetDrives();
			UseDrives.Clear();
			DriveInfo[] array = drives;
			foreach (DriveInfo driveInfo in array)
			{
				UseDrives.Add(driveInfo.Name.Replace("\\", ""));
			}
			CanUseDrives.Clear();
			foreach (string chr in Chrlist)
			{
				CanUseDrives.Add(chr);
			}
			foreach (string useDrive in UseDrives)
			{
				CanUseDrives.Remove(useDrive);
			}
			return CanUseDrives;
		}

		/// <summary>
		/// Takes the last free letter and marks it used, so repeated calls never return the same
		/// letter. If the last two free entries are "Y:" and "Z:", the first call returns "Z:" and
		/// the next "Y:". Returns "" when none are left.
		/// </summary>
		private string GetCanUseDrive()
		{
			int count = CanUseDrives.Count;
			string text = "";
			if (count > 0)
			{
				text = CanUseDrives[count - 1];
				UseDrives.Add(text);
			}
			// The free list is recomputed from Chrlist minus UseDrives, which includes the letter
			// just handed out.
			CanUseDrives.Clear();
			foreach (string chr in Chrlist)
			{
				CanUseDrives.Add(chr);
			}
			foreach (string useDrive in UseDrives)
			{
				CanUseDrives.Remove(useDrive);
			}
			return text;
		}

		/// <summary>
		/// Writes &lt;userID&gt;_&lt;sfunctinName&gt;.cfg as key=value lines and returns its full
		/// path. Any old copy is deleted first, so the file never holds lines from an earlier run.
		/// </summary>
		private string WriteConfigFile(string ProductName, string userID, string password, string sfunctinName, bool RunRemoteDrive, string RSG_XML)
		{
			string configfilename = userID + "_" + sfunctinName + ".cfg";
			string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AWScfgFiles\\";
			configfilename = text + configfilename;
			if (!Directory.Exists(text))
			{
				Directory.CreateDirectory(text);
			}
			if (File.Exists(configfilename))
			{
				File.Delete(configfilename);
			}
			StreamWriter streamWriter = File.AppendText(configfilename);
			streamWriter.WriteLine("PDN=" + ProductName);
			streamWriter.WriteLine("UID=" + des3(userID));
			// An empty password is written as a bare "PWD=" and is not passed through des3.
			if (string.IsNullOrEmpty(password))
			{
				streamWriter.WriteLine("PWD=");
			}
			else
			{
				streamWriter.WriteLine("PWD=" + des3(password));
			}
			// The SGR line is left out entirely when RSG_XML is null or empty.
			if (!string.IsNullOrEmpty(RSG_XML))
			{
				streamWriter.WriteLine("SGR=" + des3(RSG_XML));
			}
			if (issslpass)
			{
				streamWriter.WriteLine("PassSSl=YES");
			}
			else
			{
				streamWriter.WriteLine("PassSSl=NO");
			}
			// Ticket mode is YES only when ReflahsTickMode is on and the profile actually holds a
			// refresh ticket.
			if (ReflahsTickMode && !string.IsNullOrEmpty(Program.ClientProfile.ReflashTick))
			{
				streamWriter.WriteLine("ticketmode=YES");
			}
			else
			{
				streamWriter.WriteLine("ticketmode=NO");
			}
			// sgw is written unless it is empty or equal to serviceportal_URL, in which case the
			// profile's service gateway is used.
			if (sgw == serviceportal_URL || string.IsNullOrEmpty(sgw))
			{
				streamWriter.WriteLine("ServiceGatewayURL=" + Program.ClientProfile.servicegw);
			}
			else
			{
				streamWriter.WriteLine("ServiceGatewayURL=" + sgw);
			}
			if (sfunctinName == "MySyncFolder")
			{
				streamWriter.WriteLine("FolderID=S1");
				if (string.IsNullOrEmpty(textBox_VL_MySync.Text.Trim()))
				{
					streamWriter.WriteLine("VolumnLable=" + MySyncFolderVolumnLable);
				}
				else
				{
					streamWriter.WriteLine("VolumnLable=" + textBox_VL_MySync.Text);
				}
				streamWriter.WriteLine("DrivePrefixString=" + label_DriveLatter_MySync.Text.Trim());
				// FileStream throws if IniFile is missing, and that exception leaves this method.
				FileStream baseStream = new FileStream(IniFile, FileMode.Open, FileAccess.Read);
				StreamReader streamReader = new StreamReader(baseStream);
				bool flag = false;
				// Copies the body of the [MySyncFolder] section from IniFile. The header line
				// turns copying on, and the next "[" line or blank line turns it off; the header
				// itself is not copied. For example, "[MySyncFolder]", "A=1", "", "B=2" writes
				// only "A=1".
				for (string text2 = streamReader.ReadLine(); text2 != null; text2 = streamReader.ReadLine())
				{
					if ((text2.StartsWith("[") && flag) || text2.Trim() == "")
					{
						flag = false;
					}
					if (text2.StartsWith("[MySyncFolder]"))
					{
						flag = true;
					}
					if (flag && text2 != "[MySyncFolder]")
					{
						streamWriter.WriteLine(text2);
					}
				}
				streamReader.Close();
				baseStream.Close();
			}
			if (sfunctinName == "MyCollection")
			{
				// Same steps as MySyncFolder, using this folder's ID, label box, default label,
				// drive letter label and INI section.
				streamWriter.WriteLine("FolderID=S2");
				if (string.IsNullOrEmpty(textBox_VL_MyColl.Text.Trim()))
				{
					streamWriter.WriteLine("VolumnLable=" + MyCollectionVolumnLable);
				}
				else
				{
					streamWriter.WriteLine("VolumnLable=" + textBox_VL_MyColl.Text);
				}
				streamWriter.WriteLine("DrivePrefixString=" + label_DriveLatter_MyCollection.Text.Trim());
				FileStream baseStream2 = new FileStream(IniFile, FileMode.Open, FileAccess.Read);
				StreamReader streamReader2 = new StreamReader(baseStream2);
				bool flag2 = false;
				for (string text2 = streamReader2.ReadLine(); text2 != null; text2 = streamReader2.ReadLine())
				{
					if ((text2.StartsWith("[") && flag2) || text2.Trim() == "")
					{
						flag2 = false;
					}
					if (text2.StartsWith("[MyCollection]"))
					{
						flag2 = true;
					}
					if (flag2 && text2 != "[MyCollection]")
					{
						streamWriter.WriteLine(text2);
					}
				}
				streamReader2.Close();
				baseStream2.Close();
			}
			if (sfunctinName == "Collaboration")
			{
				// Same steps for Collaboration, with folder ID S5 and the [Collaboration] section.
				streamWriter.WriteLine("FolderID=S5");
				if (string.IsNullOrEmpty(textBox_VL_Collab.Text.Trim()))
				{
					streamWriter.WriteLine("VolumnLable=" + CollaborationVolumnLable);
				}
				else
				{
					streamWriter.WriteLine("VolumnLable=" + textBox_VL_Collab.Text);
				}
				streamWriter.WriteLine("DrivePrefixString=" + label_DriveLatter_Collaboration.Text.Trim());
				FileStream baseStream3 = new FileStream(IniFile, FileMode.Open, FileAccess.Read);
				StreamReader streamReader3 = new StreamReader(baseStream3);
				bool flag3 = false;
				for (string text2 = streamReader3.ReadLine(); text2 != null; text2 = streamReader3.ReadLine())
				{
					if ((text2.StartsWith("[") && flag3) || text2.Trim() == "")
					{
						flag3 = false;
					}
					if (text2.StartsWith("[Collaboration]"))
					{
						flag3 = true;
					}
					if (flag3 && text2 != "[Collaboration]")
					{
						streamWriter.WriteLine(text2);
					}
				}
				streamReader3.Close();
				baseStream3.Close();
			}
			if (sfunctinName == "ProjectSpace")
			{
				// Same steps for ProjectSpace, with folder ID S6 and the [ProjectSpace] section.
				streamWriter.WriteLine("FolderID=S6");
				if (string.IsNullOrEmpty(textBox_VL_PjSpace.Text.Trim()))
				{
					streamWriter.WriteLine("VolumnLable=" + ProjectSpaceVolumnLable);
				}
				else
				{
					streamWriter.WriteLine("VolumnLable=" + textBox_VL_PjSpace.Text);
				}
				streamWriter.WriteLine("DrivePrefixString=" + label_DriveLetter_PjSpace.Text.Trim());
				FileStream baseStream4 = new FileStream(IniFile, FileMode.Open, FileAccess.Read);
				StreamReader streamReader4 = new StreamReader(baseStream4);
				bool flag4 = false;
				for (string text2 = streamReader4.ReadLine(); text2 != null; text2 = streamReader4.ReadLine())
				{
					if ((text2.StartsWith("[") && flag4) || text2.Trim() == "")
					{
						flag4 = false;
					}
					if (text2.StartsWith("[ProjectSpace]"))
					{
						flag4 = true;
					}
					if (flag4 && text2 != "[ProjectSpace]")
					{
						streamWriter.WriteLine(text2);
					}
				}
				streamReader4.Close();
				baseStream4.Close();
			}
			// The writer is closed before any launch, so the started process reads a complete
			// file.
			streamWriter.Close();
			Thread.Sleep(100);
			if (RunRemoteDrive)
			{
				try
				{
					// The launch runs on a thread-pool thread, and errors inside it are swallowed.
					// The outer catch only sees failures to queue the work item.
					ThreadPool.QueueUserWorkItem(delegate
					{
						try
						{
							Process process = new Process();
							process.StartInfo.FileName = Path.Combine(Application.StartupPath, "RemoteDrive_" + sProductName + ".exe");
							process.StartInfo.UseShellExecute = false;
							process.StartInfo.CreateNoWindow = false;
							process.StartInfo.WorkingDirectory = Application.StartupPath.ToString();
							// The config path is quoted so paths containing spaces reach the
							// process as a single argument.
							process.StartInfo.Arguments = "\"" + configfilename + "\"";
							process.Start();
							// Records the token under the user ID and the new process ID right
							// after the process starts.
							SetRegKeyTokenByPID(Program.ClientProfile.asusid, Convert.ToString(process.Id), Program.ClientProfile.token);
						}
						catch
						{
						}
					});
					Thread.Sleep(100);
				}
				catch (Exception ex)
				{
					Program.log.WriteLog(ex.ToString());
				}
			}
			// The path is logged and returned whether or not a process was launched.
			Program.log.WriteLog("configfile:" + configfilename);
			return configfilename;
		}
	}
}
