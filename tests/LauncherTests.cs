using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace GarbeZa.Tests
{
    /// <summary>
    /// The launcher's jobs through Form1 as Program runs it, against the sign-in and rich-presence
    /// stand-ins that stubs/run starts and the WebView2 stand-in compiled into the launcher.
    /// </summary>
    public class LauncherTests
    {
        const string Entry = "GET /html5-entry.php?embedded=1 session of ayse";

        [Fact]
        public async Task SignInAgainstTheServiceGivesTheSessionForEachHost()
        {
            var session = await GameSession.Login("ayse", "tank123", "https://dorverix.com/launcher-login.php");
            Assert.Equal("AyseTopcu", session.Nickname);
            Assert.Equal("https://dorverix.com", session.Origin);
            Assert.Equal("PHPSESSID", session.CookieName);
            Assert.NotEmpty(session.SessionCookie);
            session = await GameSession.Login("mehmet", "koko456", "https://s2.dorverix.com/launcher-login.php");
            Assert.Equal("https://s2.dorverix.com", session.Origin);
            Assert.Equal("DORVERIX_S2", session.CookieName);
            Assert.NotEmpty(session.SessionCookie);
        }

        [Fact]
        public void FirstShowSendsTheSignInPresence()
        {
            // The presence log is shared by every window opened so far, so the test waits for a
            // count above the one taken before this window is shown, not for the line to exist.
            var before = LauncherWindow.Count(LauncherWindow.StubLog("presence"), "state=Giriş ekranında");
            using (new LauncherWindow())
                LauncherWindow.WaitUntil(() => LauncherWindow.Count(LauncherWindow.StubLog("presence"), "client_id=100000000000000000 state=Giriş ekranında details=artillery-game.example large_image=logo") > before);
        }

        [Fact]
        public void SignInOpensTheGameWithTheSessionCookie()
        {
            using (var window = new LauncherWindow())
            {
                // Counted before sign-in so that the wait further down sees the one entry-page
                // fetch made for this session, not one left by an earlier test.
                var pages = LauncherWindow.Count(LauncherWindow.StubLog("signin"), Entry);
                window.SignIn("ayse", "tank123");
                Assert.True(window.Field<Panel>("game").Visible);
                Assert.Equal("KOKOTANK  /  AyseTopcu", window.Field<Label>("identity").Text);
                Assert.Equal("KokoTank v3.4 · AyseTopcu", window.Read(() => window.Form.Text));
                var cookie = window.Read(() => window.Field<WebView2>("player").CoreWebView2.CookieManager.Matching(new Uri("https://dorverix.com/html5-entry.php")).Single());
                Assert.Equal("PHPSESSID", cookie.Name);
                Assert.True(cookie.IsSecure && cookie.IsHttpOnly);
                LauncherWindow.WaitUntil(() => LauncherWindow.Count(LauncherWindow.StubLog("signin"), Entry) > pages);
                // The kept secret must not be the raw password bytes, yet it must unprotect to the
                // password with no extra entropy and the current-user scope, so Form1 has to
                // protect it that same way.
                var secret = window.Field<byte[]>("refreshSecret");
                Assert.NotEqual(Encoding.UTF8.GetBytes("tank123"), secret);
                Assert.Equal("tank123", Encoding.UTF8.GetString(ProtectedData.Unprotect(secret, null, DataProtectionScope.CurrentUser)));
                LauncherWindow.WaitUntil(() => LauncherWindow.StubLog("presence").Contains("state=AyseTopcu · Oyunda"));
            }
        }

        [Fact]
        public void SignInShowsWhatIsMissingOrRefused()
        {
            using (var window = new LauncherWindow())
            {
                // An empty password must be turned away before any request: the POST count stays
                // where it was.
                var posts = LauncherWindow.Count(LauncherWindow.StubLog("signin"), "POST ");
                window.SignIn("ayse", "");
                Assert.Equal("Kullanıcı adını ve şifreni yaz.", window.Field<Label>("status").Text);
                Assert.Equal(posts, LauncherWindow.Count(LauncherWindow.StubLog("signin"), "POST "));
                // A refused password shows the error, keeps the sign-in panel and stores no
                // refresh secret.
                window.SignIn("ayse", "wrong");
                Assert.Equal("Kullanıcı adı veya şifre hatalı.", window.Field<Label>("status").Text);
                Assert.False(window.Field<Panel>("game").Visible);
                Assert.Null(window.Field<byte[]>("refreshSecret"));
            }
        }

        [Fact]
        public void OtherPagesAreBlockedAndASignInRedirectRecovers()
        {
            using (var window = new LauncherWindow())
            {
                window.SignIn("ayse", "tank123");
                var view = window.Field<WebView2>("player");
                // A page outside the game paths is blocked and logged as such, and the same view
                // stays in place, so blocking alone never triggers a recovery.
                var blocked = LauncherWindow.Count(LauncherWindow.StatusLog(), "navigation-blocked");
                window.Do(() => view.CoreWebView2.Navigate("https://dorverix.com/shop.php"));
                LauncherWindow.WaitUntil(() => LauncherWindow.Count(LauncherWindow.StatusLog(), "navigation-blocked") > blocked);
                Assert.Same(view, window.Field<WebView2>("player"));
                // A path under the game origin whose navigation does not succeed ends in the
                // notice that asks for a manual refresh, and no automatic recovery is started.
                window.Do(() => view.CoreWebView2.Navigate("https://dorverix.com/s3/missing.js"));
                LauncherWindow.WaitUntil(() => window.Field<Label>("recoveryNotice")?.Text == "Oyun bağlantısı kurulamadı. Üstteki Yenile düğmesiyle tekrar deneyebilirsin.");
                var recoveries = LauncherWindow.Count(LauncherWindow.StatusLog(), "recovery-started");
                window.Do(() => { view.CoreWebView2.CookieManager.DeleteAllCookies(); view.CoreWebView2.Navigate("https://dorverix.com/html5-entry.php?embedded=1"); });
                LauncherWindow.WaitUntil(() => LauncherWindow.Count(LauncherWindow.StatusLog(), "recovery-started") > recoveries);
                Assert.NotSame(view, window.Field<WebView2>("player"));
            }
        }

        [Fact]
        public void BrowserCrashSignsInAgainThreeTimesInFiveMinutes()
        {
            using (var window = new LauncherWindow())
            {
                window.SignIn("ayse", "tank123");
                for (int crash = 1; crash <= 4; crash++)
                {
                    var view = window.Field<WebView2>("player");
                    var signIns = LauncherWindow.Count(LauncherWindow.StubLog("signin"), "signed in ayse");
                    // Only fetching the process goes through the UI thread; Kill runs on the test
                    // thread, and the exit comes back through the environment's posted callback.
                    window.Read(() => view.CoreWebView2.Environment.BrowserProcess).Kill();
                    if (crash < 4)
                    {
                        // Waiting for busy to clear as well as for a new view means the next round
                        // reads the process of the replacement, not one that is still being set
                        // up.
                        LauncherWindow.WaitUntil(() => window.Field<WebView2>("player") != view && !window.Field<bool>("busy"));
                        Assert.Equal(signIns + 1, LauncherWindow.Count(LauncherWindow.StubLog("signin"), "signed in ayse"));
                    }
                    else
                    {
                        LauncherWindow.WaitUntil(() => window.Field<Label>("recoveryNotice")?.Text == "Bağlantı tekrar kesildi. Yenile düğmesiyle tekrar deneyebilirsin.");
                        Assert.Same(view, window.Field<WebView2>("player"));
                    }
                }
                // The status log names the failure kind, so a crash can be told apart from other
                // recoveries.
                Assert.Contains("process-BrowserProcessExited", LauncherWindow.StatusLog());
            }
        }

        [Fact]
        public void RefreshSignsInAgainAfterYes()
        {
            using (var window = new LauncherWindow())
            {
                window.SignIn("ayse", "tank123");
                var view = window.Field<WebView2>("player");
                var signIns = LauncherWindow.Count(LauncherWindow.StubLog("signin"), "signed in ayse");
                // A recovery that starts while the question is open keeps the Yes from renewing again.
                window.Click("Yenile");
                // Click only posts the click, and SetField goes through Invoke, which the open
                // question's message loop still serves, so busy turns true while the question is
                // waiting.
                window.SetField("busy", true);
                window.Answer(DialogResult.Yes);
                Assert.Same(view, window.Field<WebView2>("player"));
                // The declined renewal must leave the top bar enabled again, or the player would
                // be left without its buttons.
                Assert.True(window.Field<Panel>("top").Enabled);
                // Clearing busy by hand stands in for the other recovery finishing, so the second
                // Yes is allowed to renew.
                window.SetField("busy", false);
                window.Click("Yenile");
                window.Answer(DialogResult.Yes);
                LauncherWindow.WaitUntil(() => window.Field<WebView2>("player") != view && !window.Field<bool>("busy"));
                Assert.Equal(signIns + 1, LauncherWindow.Count(LauncherWindow.StubLog("signin"), "signed in ayse"));
                Assert.True(window.Field<Panel>("game").Visible);
            }
        }

        [Fact]
        public void ZoomStepsAreClampedAndSentToThePage()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                using (var window = new LauncherWindow())
                {
                    window.SignIn("ayse", "tank123");
                    // Here five clicks reach the 0.75 ceiling and the sixth sends the same value
                    // again, so that script text appears exactly twice; a different count would
                    // make the wait time out.
                    for (int i = 0; i < 6; i++) window.Click("Büyüt +");
                    LauncherWindow.WaitUntil(() => LauncherWindow.Count(output.ToString(), "kokoLauncherZoom=0.75;") == 2);
                    // Ten clicks down pass through zero and stop at -0.6, and the last printed
                    // script must be that value followed by the call to the page's fit function.
                    for (int i = 0; i < 10; i++) window.Click("Küçült −");
                    LauncherWindow.WaitUntil(() => output.ToString().EndsWith("kokoLauncherZoom=-0.6;if(window.kokoLauncherFit)window.kokoLauncherFit();" + Environment.NewLine));
                    Assert.Equal(-0.6, window.Field<double>("zoom"));
                    // The reset button sends zoom 0 to the page.
                    window.Click("%100");
                    LauncherWindow.WaitUntil(() => output.ToString().Contains("kokoLauncherZoom=0;"));
                }
            }
            finally { Console.SetOut(console); }
        }

        [Fact]
        public void FullscreenTogglesAndRestoresTheBounds()
        {
            using (var window = new LauncherWindow())
            {
                window.SignIn("ayse", "tank123");
                // The bounds are saved before fullscreen because the F11 toggle back must restore
                // exactly them.
                var bounds = window.Read(() => window.Form.Bounds);
                window.Click("Tam ekran");
                Assert.Equal(FormBorderStyle.None, window.Read(() => window.Form.FormBorderStyle));
                Assert.Equal(window.Read(() => Screen.FromControl(window.Form).Bounds), window.Read(() => window.Form.Bounds));
                // OnKeyDown is protected, so it is called through reflection on the UI thread to
                // deliver F11 as the form would receive it.
                window.Do(() => window.Form.GetType().GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window.Form, new object[] { new KeyEventArgs(Keys.F11) }));
                Assert.Equal(bounds, window.Read(() => window.Form.Bounds));
            }
        }

        [Fact]
        public void LogoutAndClearingCookiesReturnToSignIn()
        {
            using (var window = new LauncherWindow())
            {
                window.SignIn("ayse", "tank123");
                // Logout asks first; after Yes the sign-in panel returns with its farewell text
                // and the refresh secret is dropped.
                window.Click("Çıkış yap");
                window.Answer(DialogResult.Yes);
                LauncherWindow.WaitUntil(() => window.Field<Panel>("login").Visible);
                Assert.Equal("Tekrar görüşmek üzere!", window.Field<Label>("status").Text);
                Assert.Null(window.Field<byte[]>("refreshSecret"));
                window.SignIn("ayse", "tank123");
                // The cookie manager is taken before the clearing, because the check at the end
                // must look at this same manager after the cookies are deleted.
                var cookies = window.Read(() => window.Field<WebView2>("player").CoreWebView2.CookieManager);
                window.Click("Önbelleği yenile");
                // busy is set while the question is open, so this Yes must do nothing and the game
                // stays visible.
                window.SetField("busy", true);
                window.Answer(DialogResult.Yes);
                Assert.True(window.Field<Panel>("game").Visible);
                window.SetField("busy", false);
                window.Click("Önbelleği yenile");
                window.Answer(DialogResult.Yes);
                LauncherWindow.WaitUntil(() => window.Field<Panel>("login").Visible);
                Assert.Equal("Çerezler silindi. Tekrar giriş yapabilirsin.", window.Field<Label>("status").Text);
                Assert.Null(window.Field<byte[]>("refreshSecret"));
                // After a real clearing, no cookie is sent to the entry page any more.
                Assert.Empty(window.Read(() => cookies.Matching(new Uri("https://dorverix.com/html5-entry.php")).ToList()));
            }
        }

        [Fact]
        public void ClosingIsRefusedWhileBusy()
        {
            using (var window = new LauncherWindow())
            {
                // Close while busy is refused and the form is not disposed; busy is cleared
                // afterwards so that Dispose can close the window normally.
                window.SetField("busy", true);
                window.Do(() => window.Form.Close());
                Assert.False(window.Read(() => window.Form.IsDisposed));
                window.SetField("busy", false);
            }
        }
    }
}
