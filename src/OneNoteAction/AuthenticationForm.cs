/*
 * Shows a web sign-in page in an embedded browser and captures the access token that the OAuth
 * implicit flow returns in the fragment of the redirect URL. Each navigation event passes the URL
 * to Parse, which stores the token once the redirect appears. DocumentCompleted then closes the
 * dialog with OK after a short pause. The caller reads AccessToken after ShowDialog returns OK;
 * cancelling leaves it empty.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using OneNoteAction.Properties;
using System.Threading;

namespace OneNoteAction
{
    public class AuthenticationForm : Form
    {
        /// <summary> アクセストークン。
        /// </summary>
        private string accessToken;

        public string AccessToken
        {
            get { return accessToken; }
            set { accessToken = value; }
        }

        /// <summary>
        /// Set by Parse once a token is captured; webBrowser_DocumentCompleted reads it to decide
        /// whether to close the dialog.
        /// </summary>
        private bool isParse = false;//自動ログインURLが解析できるかどうか

        private static readonly string DEBUGLOGPATH = string.Empty;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.WebBrowser webBrowser;

        public AuthenticationForm()
        {
            InitializeComponent();
            AccessToken = string.Empty;
        }
        /// <summary>
        /// Navigation starts on Shown, once the form is visible, and requests a note read/write
        /// token returned directly in the redirect.
        /// </summary>
        private void AuthenticationForm_Shown(object sender, EventArgs e)
        {
            webBrowser.Show();
            var uri = new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=dd36dbf6-98e9-4ed6-ab40-dec27e303d81&scope=Notes.ReadWrite&redirect_uri=https%3A%2F%2Flogin.microsoftonline.com%2Fcommon%2Foauth2%2Fnativeclient&response_type=token");
            webBrowser.Url = uri;
        }
        private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            Parse(e.Url);


        }

        /// <summary>
        /// Calls to this method are left out of builds without the DEBUG symbol, and write failures
        /// are ignored.
        /// </summary>
        [Conditional("DEBUG")]
        private static void WriteDebugLog(String message)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(DEBUGLOGPATH, true))
                {
                    //ログのメッセージを書く
                    //必ず改行される
                    sw.WriteLine(message);
                }
            }
            catch
            {
                
            }
        }
        
        /// <summary>
        /// Reads only the text after the first '#', if there is one, splits it on '&amp;' and then
        /// on the first '=' of each pair. A pair with no '=' throws inside the inner try and is
        /// skipped, and a null input gives an empty collection. For example,
        /// "#access_token=abc&amp;x=1" gives access_token=abc and x=1.
        /// </summary>
        public static NameValueCollection ParseQueryString(string queryString)
        {
            //戻り値用のコレクションを作成
            NameValueCollection nvc = new NameValueCollection();
            try
            {
                if (queryString.Contains(@"#"))
                {
                    queryString = queryString.Substring(queryString.IndexOf('#') + 1);
                }
                //"&"で分割し、さらに"="で分割する
                foreach (string pair in queryString.Split('&'))
                {
                    //"キー"と"値"に分ける
                    try
                    {
                        string key = pair.Substring(0, pair.IndexOf('=')).Trim();
                        // The value keeps any further '=' characters, since only the first '='
                        // splits the pair.
                        string value = pair.Substring(pair.IndexOf('=') + 1).Trim();


                        //戻り値用のコレクションに追加
                        nvc.Add(key, value);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return nvc;
        }

        private void Parse(System.Uri url)
        {
            // The lower-cased copy is used only for the match, so the check ignores case.
            string strUrl = url.ToString().ToLowerInvariant();
            if (strUrl.Contains("https://login.microsoftonline.com/common/oauth2/nativeclient#access_token") && strUrl.IndexOf("Notes.ReadWrite",StringComparison.OrdinalIgnoreCase) >= 0 )
            {

                // The substring is taken from the original URL, not the lower-cased one, so the
                // token keeps its case. It starts at the '#', after which ParseQueryString reads.
                AccessToken = ParseQueryString(url.ToString().Substring("https://login.microsoftonline.com/common/oauth2/nativeclient".Length))["access_token"];
                isParse = true;
            }
        }

        private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            Parse(e.Url);
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            Parse(e.Url);
            // The form closes only after a page finishes loading with a token seen; Navigating and
            // Navigated may capture the token earlier but never close the form.
            if (isParse)
            {
                //ダイアログを閉じるまで少々待つ。
                Wait();
                this.DialogResult = DialogResult.OK;
            }
        }

        /// <summary> あと少しのところであるかもしれないので、少々待つ。
        /// </summary>
        static void Wait()
        {
            // Fifty rounds of a 10 ms sleep with message pumping keep the form responsive for at
            // least about half a second before it closes.
            int wait = 0;
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
                wait++;
            }   while (wait < 50);
        }

        private void webBrowser_NewWindow(object sender, CancelEventArgs e)
        {
            // Pop-up windows are refused so that the whole sign-in stays in this browser, where
            // its URLs are parsed.
            e.Cancel = true;
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthenticationForm));
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.cancelButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            resources.ApplyResources(this.webBrowser, "webBrowser");
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser_DocumentCompleted);
            this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser_Navigated);
            this.webBrowser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser_Navigating);
            this.webBrowser.NewWindow += new System.ComponentModel.CancelEventHandler(this.webBrowser_NewWindow);
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Controls.Add(this.webBrowser);
            this.panel1.Name = "panel1";
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cancelButton);
            this.MinimizeBox = false;
            this.Name = "AuthenticationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.AuthenticationForm_Shown);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
