/*
 * Checks the launcher's rules and file helpers without a window: how GameSession reads a sign-in
 * reply and which endpoints Login accepts, which process failures and navigations RecoveryPolicy
 * acts on, how RecoveryBudget counts recoveries over time, how Program picks an instance slot, and
 * what Program and SafeDiagnostics write. The assembly attribute in this file turns off parallel
 * test runs for the whole test assembly, so these tests, which reset Program's static slot state,
 * never overlap with the window tests in LauncherTests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeZa.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ParseNeedsSuccessUserAndNickname()
        {
            var session = GameSession.Parse("{\"success\":true,\"user\":\"ayse\",\"nickname\":\"AyseTopcu\"}");
            Assert.Equal("ayse", session.User);
            Assert.Equal("AyseTopcu", session.Nickname);
            // Each failure has its own message: a false success passes the service's own message
            // through, a missing success gives the generic one, and an empty nickname counts as
            // missing session data.
            Assert.Equal("Şifre yanlış.", Assert.Throws<InvalidOperationException>(() => GameSession.Parse("{\"success\":false,\"message\":\"Şifre yanlış.\"}")).Message);
            Assert.Equal("Giriş yapılamadı.", Assert.Throws<InvalidOperationException>(() => GameSession.Parse("{\"user\":\"ayse\",\"nickname\":\"AyseTopcu\"}")).Message);
            Assert.Equal("Oturum bilgisi alınamadı.", Assert.Throws<InvalidOperationException>(() => GameSession.Parse("{\"success\":true,\"user\":\"ayse\",\"nickname\":\"\"}")).Message);
        }

        [Fact]
        public async Task LoginRefusesPlainHttpAndOtherHosts()
        {
            // Plain HTTP on the right host and HTTPS on another host are refused with the same
            // message.
            foreach (var endpoint in new[] { "http://dorverix.com/launcher-login.php", "https://example.com/launcher-login.php" })
                Assert.Equal("Güvenli giriş adresi gerekli.", (await Assert.ThrowsAsync<InvalidOperationException>(() => GameSession.Login("ayse", "tank123", endpoint))).Message);
        }

        [Fact]
        public void FrameRendererExitCountsOnlyForTheGameFrame()
        {
            // Browser and renderer exits always call for recovery, while a frame renderer exit
            // counts only when the second argument says the failed frame was the game's.
            Assert.True(RecoveryPolicy.RequiresRecovery(CoreWebView2ProcessFailedKind.BrowserProcessExited, false));
            Assert.True(RecoveryPolicy.RequiresRecovery(CoreWebView2ProcessFailedKind.RenderProcessExited, false));
            Assert.False(RecoveryPolicy.RequiresRecovery(CoreWebView2ProcessFailedKind.FrameRenderProcessExited, false));
            Assert.True(RecoveryPolicy.RequiresRecovery(CoreWebView2ProcessFailedKind.FrameRenderProcessExited, true));
        }

        [Fact]
        public void GameNavigationNeedsTheExactOriginAndAGamePath()
        {
            Assert.True(RecoveryPolicy.IsGameNavigation("https://dorverix.com/html5-entry.php?embedded=1", "https://dorverix.com"));
            // The origin must match exactly, port and scheme included, so a different port, plain
            // HTTP or a subdomain fails, and even on the right origin only game paths pass, not
            // other pages.
            Assert.True(RecoveryPolicy.IsGameNavigation("https://dorverix.com:8443/s3/game.js", "https://dorverix.com:8443"));
            Assert.False(RecoveryPolicy.IsGameNavigation("https://dorverix.com:8443/html5-entry.php", "https://dorverix.com"));
            Assert.False(RecoveryPolicy.IsGameNavigation("http://dorverix.com/html5-entry.php", "https://dorverix.com"));
            Assert.False(RecoveryPolicy.IsGameNavigation("https://s2.dorverix.com/html5-entry.php", "https://dorverix.com"));
            Assert.False(RecoveryPolicy.IsGameNavigation("https://dorverix.com/shop.php", "https://dorverix.com"));
        }

        [Fact]
        public void AuthenticationRedirectOnlyWhenRedirectedToASignInPage()
        {
            // Only a redirect counts, and it has to stay on the game origin and go to a sign-in
            // path, either the login page or a path under the login folder.
            Assert.True(RecoveryPolicy.IsAuthenticationRedirect("https://dorverix.com/login.php", "https://dorverix.com", true));
            Assert.True(RecoveryPolicy.IsAuthenticationRedirect("https://dorverix.com/login/expired", "https://dorverix.com", true));
            Assert.False(RecoveryPolicy.IsAuthenticationRedirect("https://dorverix.com/login.php", "https://dorverix.com", false));
            Assert.False(RecoveryPolicy.IsAuthenticationRedirect("https://s2.dorverix.com/login.php", "https://dorverix.com", true));
            Assert.False(RecoveryPolicy.IsAuthenticationRedirect("https://dorverix.com/shop.php", "https://dorverix.com", true));
        }

        [Fact]
        public void BudgetAllowsThreeRecoveriesInFiveMinutes()
        {
            var budget = new RecoveryBudget();
            var start = new DateTime(2026, 1, 1, 12, 0, 0);
            Assert.True(budget.TryBegin(start));
            Assert.True(budget.TryBegin(start.AddMinutes(1)));
            Assert.True(budget.TryBegin(start.AddMinutes(2)));
            // Three starts at 0, 1 and 2 minutes fill the budget, so 4 minutes is refused, and
            // 5:01 is allowed again.
            Assert.False(budget.TryBegin(start.AddMinutes(4)));
            Assert.True(budget.TryBegin(start.AddMinutes(5).AddSeconds(1)));
            // These two calls are not asserted, but they fill the budget once more, so the refusal
            // at 7 minutes shows that counting restarted at 5:01 rather than sliding along from
            // the calls at 1 and 2 minutes; Reset then clears it at once.
            budget.TryBegin(start.AddMinutes(6));
            budget.TryBegin(start.AddMinutes(6));
            Assert.False(budget.TryBegin(start.AddMinutes(7)));
            budget.Reset();
            Assert.True(budget.TryBegin(start.AddMinutes(7)));
        }

        [Fact]
        public void InstanceSlotSkipsAHeldLockAndStaysTheSame()
        {
            var program = typeof(Program);
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            ((FileStream)program.GetField("profileLease", flags).GetValue(null))?.Dispose();
            program.GetField("profileLease", flags).SetValue(null, null);
            program.GetField("profilePath", flags).SetValue(null, null);
            var profiles = Path.Combine(Program.GetWritableDataPath(), "Profiles");
            Directory.CreateDirectory(profiles);
            // Holding slot 0's lock file with FileShare.None makes slot 0 look taken. The call
            // should then take slot 1 and create its folder, and the second call must return the
            // same cached path instead of choosing again.
            using (new FileStream(Path.Combine(profiles, "slot-0.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var path = Program.GetInstanceDataPath();
                Assert.Equal(Path.Combine(profiles, "slot-1"), path);
                Assert.True(Directory.Exists(path));
                Assert.Equal(path, Program.GetInstanceDataPath());
            }
        }

        [Fact]
        public void FatalLogHoldsTheTypeNameOnly()
        {
            // The fatal log gets the exception's type name after a closing bracket, and never its
            // message, which may hold private detail.
            Program.LogFatal(new TimeoutException("secret detail"));
            var log = File.ReadAllText(Path.Combine(Program.GetWritableDataPath(), "launcher_error.log"));
            Assert.Contains("] TimeoutException", log);
            Assert.DoesNotContain("secret detail", log);
        }

        [Fact]
        public void DiagnosticsAppendAndDropWhatCannotBeOpened()
        {
            var path = Path.Combine(Program.GetWritableDataPath(), "diagnostics-test.log");
            File.Delete(path);
            SafeDiagnostics.Append(path, "one\n");
            SafeDiagnostics.Append(path, "two\n");
            Assert.Equal("one\ntwo\n", File.ReadAllText(path));
            // The folder of this path can't exist because its parent is a file; the test passes
            // only if Append drops the text without throwing.
            SafeDiagnostics.Append(Path.Combine(path, "missing", "x.log"), "three\n");
        }
    }
}
