/*
 * A WebView2 window that runs one sign-in and closes itself with the result in LoginReturnStr.
 * Init_WebView2 has to run before BrowseUrl, because it creates the webView that BrowseUrl
 * navigates. Either path ends the dialog with OK through Finish: an OpenID redirect to the custom
 * scheme is cancelled and its query kept, or a posted web message is kept as it is. For the hidden
 * probe, a finished or failed navigation, or any closing, moves ShowInMinFlag from 1 to 999.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Remote_Drive_Manager
{
    /// <summary>
    /// The sign-in browser (WebView2). OpenID: the redirect to asuscloudeducase://oauthlogin ends it with
    /// LoginReturnStr = its query (state=…&amp;code=…). SAML: the page hands the requesttoken XML over with
    /// window.chrome.webview.postMessage. The hidden probe (ShowInMin, ShowInMinFlag 1) sets ShowInMinFlag 999
    /// once its page has loaded or failed.
    /// </summary>
    public class BrowserForm : Form
    {
        public bool ShowInMin;
        public int ShowInMinFlag;
        public string LoginReturnStr = "";
        private WebView2 webView;
        private bool isOpenId;

        public BrowserForm()
        {
            Width = 800;
            Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            // Any close, by the user or by code, marks a pending probe done, so the flag reaches
            // 999 even when no navigation ever completed.
            FormClosed += (s, e) => { if (ShowInMinFlag == 1) ShowInMinFlag = 999; };
        }

        public void Init_WebView2()
        {
            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);
            webView.NavigationStarting += WebView_NavigationStarting;
            // NavigationCompleted fires on failure as well as success. ProbeDone acts only for the
            // probe, so an ordinary sign-in page stays open after it loads.
            webView.NavigationCompleted += (s, e) => ProbeDone();
            webView.WebMessageReceived += (s, e) => Finish(e.TryGetWebMessageAsString());
        }

        public void BrowseUrl(string url, bool isOpenId)
        {
            this.isOpenId = isOpenId;
            try
            {
                webView.Source = new Uri(url);
            }
            catch (Exception ex)
            {
                Program.log.WriteLog("BrowseUrl error: " + ex.Message);
                // An invalid URL makes the Uri constructor throw, and no navigation will follow.
                // Ending the probe here keeps its flag from staying at 1.
                ProbeDone();
            }
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (isOpenId && e.Uri.StartsWith("asuscloudeducase://oauthlogin", StringComparison.OrdinalIgnoreCase))
            {
                // The navigation is cancelled so the browser never tries to open the custom
                // scheme. A redirect without '?' gives an empty result, but still closes the
                // dialog with OK.
                e.Cancel = true;
                int q = e.Uri.IndexOf('?');
                Finish(q < 0 ? "" : e.Uri.Substring(q + 1));
            }
        }

        private void Finish(string loginReturn)
        {
            LoginReturnStr = loginReturn;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ProbeDone()
        {
            if (ShowInMin && ShowInMinFlag == 1)
            {
                ShowInMinFlag = 999;
                Close();
            }
        }
    }
}
