/*
 * Exercises AuthenticationForm without loading a page. The private navigation handlers are called
 * by reflection with made-up addresses, and ShowAuthentificationDialog is run with a WinForms
 * timer that finds the shown dialog and acts on it. The token is expected in the fragment after #
 * of the redirect address.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace OneNoteAction.Tests
{
    /// <summary> The sign-in dialog; no page loads in its browser here, so its handlers are fed the addresses. </summary>
    public class AuthenticationFormTests
    {
        /// <summary>
        /// The token sits among other pairs after the #, with mixed case, a dot and an underscore,
        /// so the expected value also shows it is neither lower-cased nor cut short.
        /// </summary>
        private const string Redirect = "https://login.microsoftonline.com/common/oauth2/nativeclient#access_token=EwB4A-Mixed_Case.Token&token_type=bearer&expires_in=3600&scope=Notes.ReadWrite";

        private static void Navigate(AuthenticationForm form, string handler, EventArgs e)
        {
            // The handlers are private instance methods taking (sender, e); sender is passed as
            // null.
            typeof(AuthenticationForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, e });
        }

        /// <summary> Opens the dialog as DoAction's sign-in does and acts on it once it is shown. </summary>
        private static string SignIn(Action<AuthenticationForm> onShown)
        {
            // A System.Windows.Forms.Timer ticks on the UI thread while the dialog's message loop
            // runs, so it can reach the form before the call below returns.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Only a visible form counts, so the tick waits until the dialog is on screen;
                    // stopping the timer first keeps onShown from running twice.
                    var form = Application.OpenForms.OfType<AuthenticationForm>().FirstOrDefault(shown => shown.Visible);
                    if (form != null)
                    {
                        timer.Stop();
                        onShown(form);
                    }
                };
                timer.Start();
                return new OneNoteActionImpl().ShowAuthentificationDialog(null);
            }
        }

        [Fact]
        public void SignInTakesTheTokenFromTheRedirect()
        {
            string token = SignIn(form => Navigate(form, "webBrowser_DocumentCompleted", new WebBrowserDocumentCompletedEventArgs(new Uri(Redirect))));

            Assert.Equal("EwB4A-Mixed_Case.Token", token);
        }

        [Fact]
        public void CancelledSignInGivesAnEmptyToken()
        {
            // Cancelling closes the dialog with no token, and the result is an empty string, not
            // null.
            Assert.Equal(string.Empty, SignIn(form => form.CancelButton.PerformClick()));
        }

        [Fact]
        public void AddressWithoutTheTokenLeavesTheDialogOpen()
        {
            using (var form = new AuthenticationForm())
            {
                var login = new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?scope=Notes.ReadWrite");
                Navigate(form, "webBrowser_Navigated", new WebBrowserNavigatedEventArgs(login));
                Navigate(form, "webBrowser_DocumentCompleted", new WebBrowserDocumentCompletedEventArgs(login));

                // The sign-in address carries no token after #, so neither handler closes the
                // dialog.
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Equal(string.Empty, form.AccessToken);
            }
        }

        [Fact]
        public void ParseQueryStringReadsPairsAfterTheHashOnly()
        {
            // a=1 lies before the # and is ignored, flag has no = and is dropped, and both values
            // of the repeated k are kept in order.
            var pairs = AuthenticationForm.ParseQueryString("https://host/path?a=1#k=v&flag&k=w");

            Assert.Equal(new[] { "k" }, pairs.AllKeys);
            Assert.Equal(new[] { "v", "w" }, pairs.GetValues("k"));
        }
    }
}
