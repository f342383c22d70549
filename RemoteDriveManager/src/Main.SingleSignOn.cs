/*
 * Drives the single sign-on side of the main login form: an OpenID Connect flow with PKCE through
 * an embedded WebView2 browser, a SAML flow that starts from a user-entered gateway address, and
 * the retry timer and tray-icon paths that log in again automatically. Both sign-on flows end the
 * same way. The browser returns a query-style string, that string is turned into a gateway login
 * result and passed to Login, and on success the user ID, gateway and a password marker are
 * written to ClientProfile and the registry before login_action(true) runs. Helper methods
 * normalize gateway addresses into https URLs and derive the SAML, navigate and password-page URLs
 * from them, appending base64 client info taken from ClientProfile and the machine. A timer checks
 * the account status every 30 minutes and logs out when the password is expired or must be reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO.Compression;

using System.Web;
using Microsoft.Win32;
using System.Linq;
using Remote_Drive_Manager.Lorravel;
using Microsoft.Web.WebView2.Core;
using Remote_Drive_Manager.Properties;
using Remote_Drive_Manager.Strings;



namespace Remote_Drive_Manager
{
    public partial class Main : Form
    {
        /// <summary>
        /// Handles a double-click on the second tray icon by restoring the form, first trying one
        /// login if none has finished yet.
        /// </summary>
        private void notifyIcon2_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Only the left button reacts; other buttons leave the tray state as it is.
            if (e.Button == MouseButtons.Left)
            {


                // Stops the automatic login timer so its tick cannot run a second login_action
                // while this handler is running one.
                timer_Login.Enabled = false;
                if (!isloginfinish)
                {
                    // Passing false runs login_action in its automatic mode; its outcome is read
                    // back through isaloginok rather than a return value.
                    login_action(false);
                    if (isaloginok)
                    {
                        tripmsg = "";
                        // Resets the tray icon to the 32x32 application icon, which marks the
                        // login as done.
                        Icon ioto = new Icon(Resources.RemoteDrive, new Size(32, 32));
                        notifyIcon2.Icon = ioto;


                        Program.log.WriteLog("Auto run load finish");
                        Program.log.WriteLog("Auto run timer3 false finish");

                        // On success the form hides and notifyIcon1 takes over from notifyIcon2 in
                        // the tray.
                        Hide();
                        notifyIcon1.Visible = true;
                        notifyIcon2.Visible = false;
                    }
                    else
                        Program.log.WriteLog("Auto run timer3 load not finish");
                }


                // This restore runs whatever the login outcome, so the form is shown again even
                // after the success branch above hid it.
                Show();
                WindowState = FormWindowState.Normal;
                notifyIcon2.Visible = false;
                isrestart = false;
            }
        }

        /// <summary>
        /// Retries login on each tick until one succeeds or ten attempts have been made in total.
        /// </summary>
        private void timer_Login_Tick(object sender, EventArgs e)
        {
            // isdologin keeps a tick that fires during a slow login_action from starting a second
            // login on top of the first.
            if (!isdologin)
            {
                // buttoncount is not reset here, so the ten-attempt limit counts every tick since
                // the counter was last cleared. For example, if ticks one to nine fail, the tenth
                // tick raises it to 10 and turns the timer off even when that attempt also fails.
                buttoncount++;
                isdologin = true;

                login_action(false);
                if (isaloginok)
                {
                    tripmsg = "";
                    Icon ioto = new Icon(Resources.RemoteDrive, new Size(32, 32));
                    notifyIcon2.Icon = ioto;
                    

                    Program.log.WriteLog("Auto run load finish");
                    timer_Login.Enabled = false;
                    Program.log.WriteLog("Auto run timer3 false finish");
                    isrestart = false;
                }
                else
                    Program.log.WriteLog("Auto run timer3 load not finish");
             

                // This check also runs after a success, which has already disabled the timer.
                if (buttoncount >= 10)
                {
                    timer_Login.Enabled = false;
                    isrestart = false;
                }

                // Cleared last, so the next tick can try again only after this attempt has fully
                // finished.
                isdologin = false;
            }

        }

        /// <summary>
        /// Only a true argument changes anything: it hides the gateway panel and the user ID and
        /// password inputs, and false leaves them as they are.
        /// </summary>
        private void ShowOPENIDBeforeLoginView(bool ShowOPENID)
        {

            if (ShowOPENID)
            {

                panel_SG.Visible = false;
                label_UID.Visible = false;
                label_PWD.Visible = false;
                textBox_userID.Visible = false;
                textBox_Password.Visible = false;

            }
        }


        /// <summary>
        /// Reports whether any WebView2 runtime can be found on this machine.
        /// </summary>
        public bool  IsWebview2RuntimeInstall()
        {
            bool  isok = false;
            try
            {
                // GetAvailableBrowserVersionString throws when no runtime is installed, so the
                // catch below turns that case into false as well.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);

                 
                if (!string.IsNullOrEmpty(version))
                {
                    isok = true;
                }
            }
            catch
            {
                isok = false;

            }

            return isok;
        }
        /// <summary>
        /// With true, runs the full OpenID Connect login through the gateway and an embedded
        /// browser. With false, restores the gateway and feature panels and closes the browser
        /// window.
        /// </summary>
        private void ChangeOPENIDLoginView(bool ShowOPENID)
        {

            // Both branches need WebView2, so a missing runtime stops the method with a message
            // before any window is created.
            if (!IsWebview2RuntimeInstall())
            {
                MessageBox.Show(Strings.Strings.WebView2Req, this.Text);
                return;
            }



            try
            {
                // The browser window is created before ShowOPENID is checked. If setup throws, the
                // method returns quietly, and the false branch closes this same new window.
                BrowserWindow = new BrowserForm();
                BrowserWindow.Icon = this.Icon;

                BrowserWindow.Text = FormTitle;
                BrowserWindow.Init_WebView2();
                BrowserWindow.TopMost = true;

            }
            catch
            {
                return;
            }


            if (ShowOPENID)
            {



                // The existing gateway client is reused when one is present; otherwise one is
                // built for LoginR.UID and bound to inSAPIData by reference.
                if (ServiceGateway == null)
                {
                    ServiceGateway = new ServiceGateway(LoginR.UID, ref inSAPIData);
                }

                // Asks for all six relay types at once, so this one reply supplies both the
                // keycloak host for sign-in and the full relay lists later passed to
                // BuildRequestTokenXml.
                List<Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type> systemrelayTyupe = new List<Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type>();
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.chameleondb);
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.inforelay);
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.keycloak);
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.managerstudio);
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.navigate);
                systemrelayTyupe.Add(Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.webrelay);

                Remote_Drive_Manager.Lorravel.ServiceGateway.API_SG_Rest_SystemRelay_Return API_SG_Rest_SystemRelay_Return = ServiceGateway.API_SG_Rest_system_relay("https://gateway.example/sg", systemrelayTyupe);
                // A status_API other than "0" counts as failure and is retried exactly once; if
                // the second call also fails, the method ends without any message.
                if (API_SG_Rest_SystemRelay_Return.status_API != "0")
                    API_SG_Rest_SystemRelay_Return = ServiceGateway.API_SG_Rest_system_relay("https://gateway.example/sg", systemrelayTyupe);



                if (API_SG_Rest_SystemRelay_Return.status_API == "0")
                {
                    string openIDsg = "";
                    foreach (Remote_Drive_Manager.Lorravel.ServiceGateway.SystemRelay_Info container in API_SG_Rest_SystemRelay_Return.Relay_Info)
                    {
                        if (container.RelayType == Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.keycloak)
                        {
                            openIDsg = container.RelayUrl;
                            break;
                        }
                    }



                    // A new GUID serves as the state value for each attempt.
                    string state = Guid.NewGuid().ToString();
                    // The PKCE verifier joins two dashless, upper-cased GUIDs, which makes 64
                    // hexadecimal characters. It stays in this method and is sent only at the
                    // token exchange, while the server receives the challenge derived from it.
                    string code_verifier = Guid.NewGuid().ToString().Replace("-", "").ToUpper()+ Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                    string code_challenge = ServiceGateway.Code_VerifierTochallenge(code_verifier);





                    // With no keycloak relay in the reply, nothing is opened and the method ends.
                    if (!String.IsNullOrEmpty(openIDsg))
                    {
                         

                        StringBuilder sb = new StringBuilder();
                        sb.Append("https://");
                        sb.Append(openIDsg);
                        // Builds the authorization request: code flow with the openid scope, an
                        // identity-provider hint, the fixed desktop client ID, the state, the
                        // URL-encoded challenge with method S256 and a custom-scheme redirect URI
                        // that the browser window returns from.
                        sb.Append("/realms/omnistor/protocol/openid-connect/auth?response_type=code&scope=openid&kc_idp_hint=kh-oidc");
                        sb.Append("&client_id=desktop");
                        sb.Append("&state=");
                        sb.Append(state);
                        sb.Append("&code_challenge=");
                        sb.Append(HttpUtility.UrlEncode(code_challenge));
                        sb.Append("&code_challenge_method=S256");
                        sb.Append("&redirect_uri=asuscloudeducase%3A%2F%2Foauthlogin");
                        // The same client and device fields also appear in GetRelayState; the sid
                        // fills both x-asc-sid and x-asc-device-id.
                        sb.Append("&x-asc-sid="); 
                        sb.Append(Program.ClientProfile.sid);
                        sb.Append("&x-asc-sid-version=");
                        sb.Append(Program.ClientProfile.version);
                        sb.Append("&x-asc-device-id=");
                        sb.Append(Program.ClientProfile.sid);
                        sb.Append("&x-asc-device-name=");
                        // The machine name is cut to 20 characters and base64-encoded before it
                        // goes into the query.
                        sb.Append(GetBase64MachineName(20));
                        sb.Append("&x-asc-device-model=");
                        sb.Append(SystemModel);
                        sb.Append("&x-asc-device-maker=");
                        sb.Append(SystemManufacturer);
                        sb.Append("&x-asc-os-version=");
                        sb.Append(GetWindowsVersionName());



                        // The true argument differs from the false that both SAML paths pass to
                        // BrowseUrl.
                        BrowserWindow.BrowseUrl(sb.ToString(), true);

                        string useState = "";
                        string code = "";

                        // The modal dialog blocks here until the user finishes or closes it; any
                        // result other than OK ends the method.
                        if (BrowserWindow.ShowDialog() == DialogResult.OK)
                        {
                            string LoginReturnStr = BrowserWindow.LoginReturnStr;
                            // LoginReturnStr is read as query text. For example,
                            // "state=ab12&code=xyz" gives useState "ab12" and code "xyz".
                            string[] LoginReturnArray = LoginReturnStr.Split('&');

                            foreach (string kvstring in LoginReturnArray)
                            {
                                // Keys are matched case-insensitively, and each value is the text
                                // between the first and second '=' of its pair.
                                if (kvstring.ToLower().StartsWith("state="))
                                {
                                    useState = kvstring.Split('=')[1];
                                }
                                else if (kvstring.ToLower().StartsWith("code="))
                                {
                                    code = kvstring.Split('=')[1];
                                }
                            }



                            // get token from keycloak server
                            Remote_Drive_Manager.Lorravel.ServiceGateway.API_Keycloak_OpenidConnect_Token_Return API_Keycloak_OpenidConnect_Token_Return = ServiceGateway.API_Keycloak_OpenidConnect_Token(openIDsg, code_verifier, code);

                            if (API_Keycloak_OpenidConnect_Token_Return.status != "0")
                                API_Keycloak_OpenidConnect_Token_Return = ServiceGateway.API_Keycloak_OpenidConnect_Token(openIDsg, code_verifier, code);




                            if (API_Keycloak_OpenidConnect_Token_Return.status == "0")
                            {


                                // Exchanges the access token for a gateway session; here status is
                                // numeric, and 0 means success.
                                Remote_Drive_Manager.Lorravel.ServiceGateway.Rest_token_oidc_Return Rest_token_oidc_Return = ServiceGateway.API_SG_Rest_token_oidc("https://gateway.example/sg", API_Keycloak_OpenidConnect_Token_Return.access_token);
                                if (Rest_token_oidc_Return.status != 0)
                                {
                                    Rest_token_oidc_Return = ServiceGateway.API_SG_Rest_token_oidc("https://gateway.example/sg", API_Keycloak_OpenidConnect_Token_Return.access_token);
                                }



                                if (Rest_token_oidc_Return.status == 0)
                                {
                                    // The fixed gateway address is stored in the shared API data
                                    // and the client profile before Login runs.
                                    inSAPIData.ServiceGatewayURL = "https://gateway.example/sg";
                                    Program.ClientProfile.servicegw = "https://gateway.example/sg";

                                    List<string> inforelay = new List<string>();
                                    List<string> webrelay = new List<string>();
                                    List<string> keycloak = new List<string>();
                                    List<string> managerstudio = new List<string>();
                                    List<string> chameleondb = new List<string>();
                                    string navigate = "";



                                    // Sorts every returned relay by type. Each list type collects
                                    // all of its URLs, while navigate keeps only the last URL
                                    // seen.
                                    foreach (Remote_Drive_Manager.Lorravel.ServiceGateway.SystemRelay_Info container in API_SG_Rest_SystemRelay_Return.Relay_Info)
                                    {
                                        switch (container.RelayType)
                                        {
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.inforelay:
                                                {
                                                    inforelay.Add(container.RelayUrl);
                                                    break;
                                                }
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.webrelay:
                                                {
                                                    webrelay.Add(container.RelayUrl);
                                                    break;
                                                }
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.keycloak:
                                                {
                                                    keycloak.Add(container.RelayUrl);
                                                    break;
                                                }
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.managerstudio:
                                                {
                                                    managerstudio.Add(container.RelayUrl);
                                                    break;
                                                }
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.chameleondb:
                                                {
                                                    chameleondb.Add(container.RelayUrl);
                                                    break;
                                                }
                                            case Remote_Drive_Manager.Lorravel.ServiceGateway.SG_relay_Type.navigate:
                                                {
                                                    navigate = container.RelayUrl;
                                                    break;
                                                }

                                            default:
                                                break;
                                        }
                                    }

                                    // Packs the gateway session into the same request-token XML
                                    // form used on the SAML path, with 0 in the fifth position, so
                                    // one Login method can handle both flows.
                                    string Rest_XML = ServiceGateway.BuildRequestTokenXml(Rest_token_oidc_Return.status.ToString(),
                                                                            Rest_token_oidc_Return.message,
                                                                            Rest_token_oidc_Return.userId,
                                                                            Rest_token_oidc_Return.token,
                                                                            0,
                                                                            Rest_token_oidc_Return.refreshTicket,
                                                                            inforelay,
                                                                            webrelay,
                                                                            managerstudio,
                                                                            chameleondb,
                                                                            navigate);


                                    // Login parses that XML and reports whether it gives a usable
                                    // session, with the UID and token.
                                    Main.Login_Return theLogin_Return = Login(Rest_XML);
                                    if (theLogin_Return.loginOK)
                                    {
                                        inSAPIData.ServiceGatewayURL = "https://gateway.example/sg";
                                        // A separate gateway client built for the returned UID
                                        // checks that the account can be read with the new token
                                        // before anything is saved.
                                        Remote_Drive_Manager.Lorravel.ServiceGateway SG_TEMP = new Remote_Drive_Manager.Lorravel.ServiceGateway(theLogin_Return.UID, ref inSAPIData);

                                        Remote_Drive_Manager.Lorravel.ServiceGateway.getAccountInfo_Return API_SG_Rest_account_info_Return = SG_TEMP.getAccountInfo(theLogin_Return.UID, theLogin_Return.Token);

                                        if (API_SG_Rest_account_info_Return.status == "0")
                                        {
                                            Program.ClientProfile.asusid = theLogin_Return.UID;
                                            // The stored password is the marker "OPENID" and not a
                                            // real password; the registry gets the same marker
                                            // under USPD.
                                            Program.ClientProfile.password = "OPENID";

                                            Program.ClientProfile.SGReturn = Rest_XML;


                                            textBox_userID.Text = theLogin_Return.UID;
                                            // The password box shows "SAML" here even on this
                                            // OpenID path.
                                            textBox_Password.Text = "SAML";

                                            SetRegistryKey("SSGW", "https://gateway.example/sg");
                                            SetRegistryKey("USID", theLogin_Return.UID);
                                            SetRegistryKey("USPD", "OPENID");

                                            textBox_userID.Text = theLogin_Return.UID;


                                            // login_action(true) finishes the login with the
                                            // profile filled in above. The return that follows
                                            // skips the code after the if/else.
                                            login_action(true);

                                            return;
                                        }

                                    }
                                }
                            }
                        }

                    }

                }

            }
            else
            { 
                // ShowOPENID is false here, so every panel is made visible again.
                panel_SG.Visible = !ShowOPENID;
                panel_MySync.Visible = !ShowOPENID;
                panel_MyColl.Visible = !ShowOPENID;
                panel_Collab.Visible = !ShowOPENID;
                panel_PjSpace.Visible = !ShowOPENID;
                panel_OP.Visible = !ShowOPENID;

                // Closing is guarded because BrowserWindow may be null or already disposed; any
                // failure there is ignored.
                try
                {
                    BrowserWindow.Close();
                    BrowserWindow = null;

                }
                catch
                {
                }

            }





        }


        /// <summary>
        /// Toggles the SAML view, using the current visibility of label_SAML as the state.
        /// </summary>
        private void linkLabel_SAML_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ChangeSAMLView(!label_SAML.Visible);
        }

        /// <summary>
        /// Switches the form between SAML mode and user ID and password mode without signing in.
        /// </summary>
        private void ChangeSAMLView(bool ShowSAML)
        {
            if (ShowSAML)
            {
                label_SAML.Text = Strings.Strings.SSO_URL;
                linkLabel_SAML.Text = Strings.Strings.SSO_login_cancel;
                // When the local-machine registry value SAMLURL is set, it is copied into the
                // gateway text box; an empty value leaves the box as it was.
                if (!string.IsNullOrEmpty(GetRegistryKey_LM("SAMLURL")))
                  textBox_SG.Text=GetRegistryKey_LM("SAMLURL");

            }
            else
            {
                linkLabel_SAML.Text = Strings.Strings.SSO_login;

            }


            
            // The visibility flips keep the two modes mutually exclusive: SAML mode shows only its
            // label, and normal mode shows the gateway label, the credentials and the
            // forgot-password link.
            label_SAML.Visible = ShowSAML;
            label_SG.Visible = !ShowSAML;
            linkLabel_ForgotPWD.Visible = !ShowSAML;
            label_UID.Visible = !ShowSAML;
            label_PWD.Visible = !ShowSAML;
            textBox_userID.Visible = !ShowSAML;
            textBox_Password.Visible = !ShowSAML;



        }

        /// <summary>
        /// With true, checks that SAML is enabled at the entered gateway, signs in through it in a
        /// browser and completes the login. With false, restores the panels and closes the browser.
        /// </summary>
        private void ChangeSAMLLoginView(bool ShowSAML)
        {

            if (!IsWebview2RuntimeInstall())
            {
                MessageBox.Show(Strings.Strings.WebView2Req, this.Text);
                return;
            }

            if (ShowSAML)
            {

                // An empty result means the address was blank, the enabled check failed, or the
                // check threw.
                string SAMLURL = SSO_Check_And_Login(this.textBox_SG.Text);

                if (string.IsNullOrEmpty(SAMLURL))
                {
                    MessageBox.Show(this, Strings.Strings.login_service_url, FormTitle, MessageBoxButtons.OK);
                    return;
                }

                // A borderless 1x1 window placed 50 pixels inside this form loads the SAML URL out
                // of sight before the visible dialog opens.
                BrowserForm BFT = new BrowserForm();

                try
                {
                    BFT.ShowInMin = true;
                    BFT.ShowInMinFlag = 1;

                    BFT.StartPosition = FormStartPosition.Manual;
                    BFT.Location = new Point(this.Location.X + 50, this.Location.Y + 50);
                    BFT.FormBorderStyle = FormBorderStyle.None;
                    BFT.Width = 1;
                    BFT.Height = 1;
                    BFT.Icon = null;
                    BFT.Text = "";
                    

                    BFT.Init_WebView2();
                    BFT.BrowseUrl(SAMLURL, false);
                    BFT.Show();

                }

                catch
                {
                    // Sets 999 directly when setup throws, so the wait loop below ends at once.
                    BFT.ShowInMinFlag = 999;
                }


                // Keeps pumping window messages until ShowInMinFlag becomes 999. The hidden
                // browser can only make progress while messages are processed, and the UI stays
                // responsive during the wait.
                while (BFT.ShowInMinFlag != 999)
                {
                    Application.DoEvents();
                }


                try
                {

                    BrowserWindow = new BrowserForm();
                    BrowserWindow.Icon = this.Icon;

                    // Flag 2 marks this window as the visible second stage, as opposed to flag 1
                    // on the hidden window.
                    BrowserWindow.ShowInMinFlag = 2;

                    BrowserWindow.Text = FormTitle;
                    BrowserWindow.Init_WebView2();
                    BrowserWindow.TopMost = true;

                }
                catch
                {
                    return;
                }


                BrowserWindow.BrowseUrl(SAMLURL, false);

                if (BrowserWindow.ShowDialog() == DialogResult.OK)
                {

                    string LoginReturnStr = BrowserWindow.LoginReturnStr;

                    // FixTextbox_SG runs before the text box value is copied into
                    // ClientProfile.servicegw, so the stored gateway uses whatever form that call
                    // leaves in the box.
                    FixTextbox_SG();


                    Program.ClientProfile.servicegw = textBox_SG.Text;

                    // On this path LoginReturnStr goes to Login unchanged and is stored as
                    // SGReturn; the OpenID path builds XML first.
                    Main.Login_Return TR = Login(LoginReturnStr);
                    if (TR.loginOK)
                    {
                        // The text box gateway, the UID and the "SAML" marker are saved so the
                        // next start can restore this sign-in method.
                        SetRegistryKey("SSGW", textBox_SG.Text);
                        SetRegistryKey("USID", TR.UID);
                        SetRegistryKey("USPD", "SAML");

                        textBox_userID.Text = TR.UID;
                        textBox_Password.Text = "SAML";

                        Program.ClientProfile.asusid = TR.UID;
                        Program.ClientProfile.password = "SAML";

                        Program.ClientProfile.SGReturn = LoginReturnStr;

                        login_action(true);

                    }
                }

                // Returns so that the panel restore below runs only when ShowSAML is false.
                return;

            }
            
            label_SAML.Visible = !ShowSAML;
            panel_SG.Visible = !ShowSAML;
            panel_MySync.Visible = !ShowSAML;
            panel_MyColl.Visible = !ShowSAML;
            panel_Collab.Visible = !ShowSAML;
            panel_PjSpace.Visible = !ShowSAML;
            panel_OP.Visible = !ShowSAML;



            // BrowserWindow may be null here; the empty catch absorbs that.
            try
            {
                BrowserWindow.Close();
                BrowserWindow = null;

            }
            catch
            {
            }



        }




        private string SSO_Fix_URL(string inURL)
        {


            // Blank or whitespace-only input gives an empty string.
            if (String.IsNullOrEmpty(inURL.Trim()))
                return "";
            string tsgd = inURL;
            try
            {




                if (!tsgd.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("https://"))
                {
                    if (tsgd.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http://"))
                    {
                        tsgd = "https://" + tsgd.Substring(7);
                    }
                    else
                    {
                        // Removes leading characters that are not letters or digits before adding
                        // the scheme. If nothing is left, Substring throws, and the catch returns
                        // the empty string left so far.
                        while (!Char.IsLetterOrDigit(tsgd.Substring(0, 1).ToCharArray()[0]))
                            tsgd = tsgd.Substring(1);

                        tsgd = "https://" + tsgd;
                    }
                }

                // Only one trailing slash is removed.
                if (tsgd.EndsWith("/"))
                {
                    tsgd = tsgd.Substring(0, tsgd.Length - 1);
                }
            }
            catch
            {
            }

            // When an exception occurs, the value returned is whatever rewriting finished before
            // it.
            return tsgd;
        }

        /// <summary>
        /// Certificate callback: it accepts a chain with no errors or a loopback host, and
        /// otherwise it returns the issslpass setting.
        /// </summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {



            if (sslPolicyErrors == SslPolicyErrors.None)
            {

                return true;
            }

            string HostName = "";
            // The checks compare the exact runtime type, so each sender type can match only its
            // own branch. For any other sender type, HostName stays empty and only issslpass
            // decides.
            if (sender.GetType() == typeof(System.Net.WebRequest))
            {
                HostName = ((WebRequest)sender).RequestUri.Host;
            }
            else if (sender.GetType() == typeof(System.Net.HttpWebRequest))
            {
                HostName = ((HttpWebRequest)sender).RequestUri.Host;

            }
            else if (sender.GetType() == typeof(System.Net.WebClient))
            {
                HostName = new Uri(((WebClient)sender).BaseAddress).Host;

            }


            if (HostName == "127.0.0.1" || string.Equals(HostName, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }



            if (issslpass)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the SAML logout URL for a gateway and opens it in a new browser window; every
        /// failure is ignored.
        /// </summary>
        private void SSO_Check_And_Logout(string inURL)
        {


            if (!IsWebview2RuntimeInstall())
            {
                MessageBox.Show(Strings.Strings.WebView2Req, this.Text);
                return;
            }




            string tsgd = "";


            inURL = SSO_Fix_URL(inURL);



            try
            {
                int ti;
                int tii = inURL.IndexOf("/");
                int tiii = inURL.IndexOf("/", tii + 1);
                int tiiii = inURL.IndexOf("/", tiii + 1);

                if (tiiii > tiii && tiii > tii)
                {

                    if (inURL.Length > (tiiii + 1))
                    {
                        ti = tiiii;
                        tsgd = inURL.Substring(0, ti) + "/sg/saml/sls";
                    }
                    else
                    {
                        ti = inURL.Length;
                        tsgd = inURL + "sg/saml/sls";
                    }





                }
                else
                {
                    ti = inURL.Length;
                    tsgd = inURL + "/sg/saml/sls";
                }



                try
                {
                    BrowserWindow = new BrowserForm();
                    BrowserWindow.Icon = this.Icon;
                    
                    BrowserWindow.Text = FormTitle;
                    BrowserWindow.Init_WebView2();
                    BrowserWindow.TopMost = true;
                    
                }
                catch
                {
                    return;
                }
                // The window is only given the URL here; this method does not call Show or
                // ShowDialog on it.
                BrowserWindow.BrowseUrl(tsgd, false);
            }
            catch
            {
            }
            

        }

        

        /// <summary>
        /// Builds the RelayState query from a gateway domain and the client and device fields. The
        /// whole URL is URL-encoded as one value, so its own '?', '&amp;' and '=' survive as data.
        /// </summary>
        public string GetRelayState(string sgdomain)
        {


    

            StringBuilder relaystate = new StringBuilder();

            if (!(sgdomain.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http:") | sgdomain.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("https:")))
                relaystate.Append("https://");

            relaystate.Append(sgdomain);
            relaystate.Append("?sid=");
            relaystate.Append(Program.ClientProfile.sid);
            relaystate.Append("&x-asc-sid=");
            relaystate.Append(Program.ClientProfile.sid);
            relaystate.Append("&x-asc-sid-version=");
            relaystate.Append(Program.ClientProfile.version);
            relaystate.Append("&x-asc-device-id=");
            relaystate.Append(Program.ClientProfile.sid);
            relaystate.Append("&x-asc-device-name=");
            relaystate.Append(GetBase64MachineName(20));
            relaystate.Append("&x-asc-device-model=");
            relaystate.Append(SystemModel);
            relaystate.Append("&x-asc-device-maker=");
            relaystate.Append(SystemManufacturer);
            relaystate.Append("&x-asc-os-version=");
            relaystate.Append(GetWindowsVersionName());

           




            return "?RelayState=" + HttpUtility.UrlEncode(relaystate.ToString());







        }

        /// <summary>
        /// Builds the SAML login URL for a gateway, with RelayState, and returns it only when the
        /// gateway reports SAML as enabled; otherwise it returns an empty string.
        /// </summary>
        private string SSO_Check_And_Login(string inURL)
        {

            string retURL = "";

            // Only this empty-input case shows a message here; every other failure returns
            // silently.
            if (string.IsNullOrEmpty(inURL))
            {
                MessageBox.Show(this, Strings.Strings.login_service_url, FormTitle, MessageBoxButtons.OK);
                return retURL;
            }


            string tsgd = "";

            inURL = SSO_Fix_URL(inURL);







            int ti;
            int tii = inURL.IndexOf("/");
            int tiii = inURL.IndexOf("/", tii + 1);
            int tiiii = inURL.IndexOf("/", tiii + 1);

            if (tiiii > tiii && tiii > tii)
            {

                if (inURL.Length > (tiiii + 1))
                {
                    ti = tiiii;
                    tsgd = inURL.Substring(0, ti) + "/sg/saml/login";
                }
                else
                {
                    ti = inURL.Length;
                    tsgd = inURL + "sg/saml/login";
                }



             

            }
            else
            {
                ti = inURL.Length;
                tsgd = inURL + "/sg/saml/login";
            }

            try
            {
                WebClient wc = new WebClient();

                // The certificate callback is added to the process-wide ServicePointManager, and
                // only while issslpass is set.
                if (issslpass)
                    ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateServerCertificate);



                string strSSOenabled = "";


                try
                {
                    // Replacing the path suffix gives the matching ".../sg/saml/enabled" URL. A
                    // network error leaves the string empty, which counts as not enabled.
                    strSSOenabled = wc.DownloadString(tsgd.Replace("/sg/saml/login", "/sg/saml/enabled"));
                }
                catch { }

                bool isSSOEnableScuccess = true;

                if (string.IsNullOrEmpty(strSSOenabled))
                {
                    isSSOEnableScuccess = false;
                }
                else
                {

                    // Only the body "true", after trimming and ignoring case, enables SSO; any
                    // other text disables it.
                    if (strSSOenabled.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture) == "true")
                    {
                        isSSOEnableScuccess = true;
                    }
                    else
                    {
                        isSSOEnableScuccess = false;
                    }
                }



                if (isSSOEnableScuccess)
                {

                    inURL = GetPrivateWebUrl(inURL);
                    retURL = tsgd + GetRelayState(inURL);
                }
                else
                {
                    retURL = "";
                }
            }
            catch
            {
            }



            return retURL;




        }

        /// <summary>
        /// Returns the Windows product name from the registry and caches it in
        /// nowSystemWinVersionName after the first successful read.
        /// </summary>
        public string GetWindowsVersionName()
        {

            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    // If ProductName is missing, the default given is an int, and casting it to
                    // string throws into the catch. That leaves the cache empty, so later calls
                    // try the lookup again.
                    nowSystemWinVersionName = (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName", (object)Environment.OSVersion.Version.Major);
                }
                catch
                {
                }
            }
            return nowSystemWinVersionName;

        }

        /// <summary>
        /// Cuts the machine name to maxLen characters and base64-encodes its UTF-8 bytes. For
        /// example, a 23-character ASCII name is cut to 20 characters, and those 20 bytes give 28
        /// base64 characters.
        /// </summary>
        private string GetBase64MachineName(int maxLen)
        {
            string retstr = "";
            string machineName = Environment.MachineName;
            try
            {
                if (machineName.Length > maxLen)
                {
                    machineName = machineName.Substring(0, maxLen);
                }

                retstr = Convert.ToBase64String(Encoding.UTF8.GetBytes(machineName));
            }
            catch
            {
            }


            return retstr;
        }

        /// <summary>
        /// Appends "&amp;clientInfo=" and a URL-encoded base64 string of sid, OS major.minor,
        /// client version, machine name, maker and model. The input must already contain a query,
        /// because '&amp;' is added rather than '?'.
        /// </summary>
        private string NavigateUrlAddClientInfo(object inURL)
        {


            StringBuilder sb = new StringBuilder();

            try
            {
                StringBuilder clientinfo = new StringBuilder();
                clientinfo.Append("sid=");
                clientinfo.Append(Program.ClientProfile.sid);
                clientinfo.Append("&");
                clientinfo.Append("osVersion=");
                // Unlike the other URLs, which use the registry product name, this uses the
                // numeric major and minor version, such as "10.0".
                clientinfo.Append(Convert.ToString(Environment.OSVersion.Version.Major) + "." + Convert.ToString(Environment.OSVersion.Version.Minor));
                clientinfo.Append("&");
                clientinfo.Append("clientVersion=");
                clientinfo.Append(Program.ClientProfile.version);
                clientinfo.Append("&");
                clientinfo.Append("deviceName=");
                clientinfo.Append(GetBase64MachineName(20));
                clientinfo.Append("&");
                clientinfo.Append("deviceMaker=");
                clientinfo.Append(SystemManufacturer);
                clientinfo.Append("&");
                clientinfo.Append("deviceModel=");
                clientinfo.Append(SystemModel);

                sb.Append(inURL);
                sb.Append("&clientInfo=");
                // The inner values are not escaped individually. They are joined with '&' and '='
                // and then base64-encoded as one block.
                sb.Append(HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(clientinfo.ToString()))));
            }
            catch
            {
            }

            // If anything throws, the partial builder content is returned, which may be an empty
            // string.
            return sb.ToString();

        }

        private string GetPrivateWebUrl_PwdChange(string  inSG,string inUID)
        {

            string webURL = "";

            if (string.IsNullOrEmpty(inSG))
            {
                webURL = GetPrivateWebUrl(inSAPIData.ServiceGatewayURL) + "/pwd/change/?uid=" + System.Web.HttpUtility.UrlEncode(inSAPIData.RuningUserID);
            }
            else
            {
                webURL = GetPrivateWebUrl(inSG) + "/pwd/change/?uid=" + System.Web.HttpUtility.UrlEncode(inUID);
            }

            return NavigateUrlAddClientInfo(webURL);
        }

        /// <summary>
        /// Same URL scheme as the change page, but under /pwd/forget/, with the same fallback to
        /// session values when inSG is empty.
        /// </summary>
        private string GetPrivateWebUrl_PwdForget(string inSG, string inUID)
        {

            string webURL = "";

            if (string.IsNullOrEmpty(inSG))
            {
                webURL = GetPrivateWebUrl(inSAPIData.ServiceGatewayURL) + "/pwd/forget/?uid=" + System.Web.HttpUtility.UrlEncode(inSAPIData.RuningUserID);
            }
            else
            {
                webURL = GetPrivateWebUrl(inSG) + "/pwd/forget/?uid=" + System.Web.HttpUtility.UrlEncode(inUID);
            }

            return NavigateUrlAddClientInfo(webURL);
        }

        /// <summary>
        /// Same URL scheme again under /pwd/expired/; it is used with empty arguments, so the
        /// session gateway and user are taken.
        /// </summary>
        private string GetPrivateWebUrl_PwdExpired(string inSG, string inUID)
        {

            string webURL = "";

            if (string.IsNullOrEmpty(inSG))
            {
                webURL = GetPrivateWebUrl(inSAPIData.ServiceGatewayURL) + "/pwd/expired/?uid=" + System.Web.HttpUtility.UrlEncode(inSAPIData.RuningUserID);
            }
            else
            {
                webURL = GetPrivateWebUrl(inSG) + "/pwd/expired/?uid=" + System.Web.HttpUtility.UrlEncode(inUID);
            }

            return NavigateUrlAddClientInfo(webURL);
        }

        public string GetPrivateWebUrl(string inSG)
        {

            string webURL = "";

            // The order of these checks matters: "sg/" and "sgssl/" are tested before the forms
            // without a slash. The removal lengths keep the slash before the segment, so "h/sg"
            // becomes "h/".
            if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("sg/"))
            {

                webURL = inSG.Substring(0, inSG.Length - 3);
            }
            else
            if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("sgssl/"))
            {

                webURL = inSG.Substring(0, inSG.Length - 6);
            }
            else
            if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("/sgssl"))
            {

                webURL = inSG.Substring(0, inSG.Length - 5);
            }
            else
            if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("/sg"))
            {

                webURL = inSG.Substring(0, inSG.Length - 2);
            }
            else
            {
                webURL = inSG;
            }

            if (!webURL.EndsWith("/"))
                webURL = webURL + "/";



            webURL = webURL + "navigate";


            if (webURL.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http://"))
                webURL = "https" + webURL.Substring(4);

            if (!webURL.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http"))
                webURL = "https://" + webURL;

            return webURL;
        }

        /// <summary>
        /// Opens the forgot-password page. Private-cloud users need a gateway whose version
        /// supports the page; other users get a fixed recovery URL.
        /// </summary>
        private void linkLabel_ForgotPWD_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (Program.ClientProfile.isPrivate)
            {
                //private cloud




                if (string.IsNullOrEmpty(this.textBox_SG.Text.Trim()))
                {
                    MessageBox.Show(this, Strings.Strings.login_service_url, FormTitle, MessageBoxButtons.OK);
                    return;
                }
                // The gateway's version is fetched on every click; gateways below 1.9.5 or
                // unreachable ones get the unavailable message.
                if(GetPrivateClientForgotPwdEnable(this.textBox_SG.Text))
                OpenUrl(GetPrivateWebUrl_PwdForget(this.textBox_SG.Text, this.textBox_userID.Text), false);
                else
                    MessageBox.Show(this, Strings.Strings.forgot_password_unavailable, FormTitle, MessageBoxButtons.OK);
            }
            else
            {
                OpenUrl("https://recovery.example/recovery/?fid=1&page=null", false);
            }
        }

        /// <summary>
        /// Opens a page chosen by the status code stored as text in the balloon tip's Tag. "22"
        /// opens password change, "20" opens the expired-password page and "1300" opens the support
        /// page; other values do nothing.
        /// </summary>
        private void notifyIcon2_BalloonTipClicked(object sender, EventArgs e)
        {
            if (notifyIcon2.Tag.ToString() == "22")
            {
                OpenUrl(GetPrivateWebUrl_PwdChange("", ""), false);
            }
            else if (notifyIcon2.Tag.ToString() == "20")
            {
                OpenUrl(GetPrivateWebUrl_PwdExpired("", ""), false);
            }
            else if (notifyIcon2.Tag.ToString() == "1300")
            {
                OpenUrl("https://support.example/support.html", false);
            }





        }

        /// <summary>
        /// Reports whether the gateway's version is at least 1.9.5, which this code requires for
        /// the forgot-password page. Network errors, a missing field and unparsable versions all
        /// give false.
        /// </summary>
        public bool GetPrivateClientForgotPwdEnable(string inSG)
        {

            bool retBool = false;

            try
            {
                string strSGVersion = "";


                // Removes a trailing "/sg" or "/sg/" before "/sg/version" is appended, so the
                // request does not repeat the segment.
                if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("/sg/"))
                {

                    inSG = inSG.Substring(0, inSG.Length - 3);
                }
                else
                if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("/sg"))
                {

                    inSG = inSG.Substring(0, inSG.Length - 2);
                }



                WebClient wc = new WebClient();



                // An address without a scheme is fetched over plain http; this probe is not forced
                // to https.
                if (inSG.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http"))
                {

                    strSGVersion = wc.DownloadString(inSG + "/sg/version");
                }
                else
                {
                    strSGVersion = wc.DownloadString("http://" + inSG + "/sg/version");
                }


                // Finds the first quoted string after the word "version" and its colon. In text
                // such as "version": "2.0.1-beta", tempint ends on the opening quote.
                int tempint = strSGVersion.IndexOf("version");
                tempint = strSGVersion.IndexOf(":", tempint);
                tempint = strSGVersion.IndexOf("\"", tempint);
                int titempint = strSGVersion.IndexOf("\"", tempint + 1);


                string tempsgver = "";
                // The length runs past the closing quote, but the scan below stops at the first
                // character that is not a digit or '.', so the quote ends it.
                tempsgver = strSGVersion.Substring(tempint + 1, titempint - (tempint - 1));

                string thesgversion = "";


                // Keeps the leading run of digits and dots. For example, "2.0.1-beta" gives
                // "2.0.1", which is at least 1.9.5, so the result is true.
                foreach (char ttc in tempsgver)
                {

                    long ttchar = 0;
                    if (long.TryParse(ttc.ToString(), out ttchar))
                    {
                        thesgversion = thesgversion + ttc.ToString();
                    }
                    else if (ttc == '.')
                    {

                        thesgversion = thesgversion + ttc.ToString();

                    }
                    else
                        break;


                }

                if (thesgversion != "")
                {
                    // Version needs two to four parts, so a value such as "2" or "1.9." throws and
                    // the catch returns false.
                    Version sgver = new Version(thesgversion);
                    Version aversion = new Version("1.9.5");
                    if (sgver >= aversion)
                    {
                        retBool = true;

                    }
                }
            }
            catch
            { }


            return retBool;
        }

        /// <summary>
        /// Checks the account status, logs out when the password is expired ("20") or must be reset
        /// ("22"), and then rearms the timer for 30 minutes.
        /// </summary>
        private void timer_AccountStatusCheck_Tick(object sender, EventArgs e)
        {
            // The timer stays stopped while the synchronous gateway call runs, so slow replies
            // cannot overlap ticks.
            timer_AccountStatusCheck.Stop();
            timer_AccountStatusCheck.Enabled = false;
            // 30*60*1000 ms is 1,800,000 ms, or 30 minutes. Only the first tick uses whatever
            // interval was set before.
            timer_AccountStatusCheck.Interval = 30*60*1000;

            // A new gateway client is built on every tick for the current LoginR.UID; it replaces
            // the shared ServiceGateway field.
            ServiceGateway = new ServiceGateway(LoginR.UID, ref inSAPIData);

            Remote_Drive_Manager.Lorravel.ServiceGateway.getAccountInfo_Return accountinfo = ServiceGateway.getAccountInfo(Program.ClientProfile.asusid, Program.ClientProfile.token);
            try
            {
                // Both status branches end the RDDISK process first and then log out, and the
                // balloon stays up for 30 seconds. Its Tag keeps the code so a click can open the
                // matching page.
                if (accountinfo.status == "20")
                {
                    killRunRDDISK();
                    tripmsg = Strings.Strings.password_message_expired;
                    this.notifyIcon1.BalloonTipText = tripmsg;

                    this.notifyIcon1.Tag = "20";
                    this.notifyIcon1.ShowBalloonTip(30 * 1000);

                    LogOutIt();
                }


            }
            catch
            { }

            try
            {
                if (accountinfo.status == "22")
                {
                    killRunRDDISK();
                    tripmsg = Strings.Strings.reset_password_message;
                    notifyIcon1.BalloonTipText = tripmsg;

                    notifyIcon1.Tag = "22";
                    notifyIcon1.ShowBalloonTip(30 * 1000);
                    

                    LogOutIt();
                }


            }
            catch
            { }


            // Restarted whatever the status, so checks continue every 30 minutes after a logout as
            // well.
            timer_AccountStatusCheck.Enabled = true;
            timer_AccountStatusCheck.Start();

        }
    }
}
