/*
 * Stand-in for the WebView2 browser runtime, compiled in place of the Microsoft.Web.WebView2 package
 * where the build is not on Windows, because the real runtime can't load under Mono. It holds only
 * the types and members that Form1 and RecoveryPolicy use, under the package's names. There is no
 * renderer and no script engine: the view is a plain control painted in its background colour, a
 * child process stands for the browser process, navigations fetch the page over HTTP with the
 * cookie manager's cookies, and scripts are printed instead of run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, FrameRenderProcessExited }

    public enum CoreWebView2ProcessFailedReason { Unexpected }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        internal readonly Process BrowserProcess;
        readonly SynchronizationContext context;
        internal CoreWebView2 View;

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        CoreWebView2Environment()
        {
            // Exit events are raised on the thread that created the environment, the UI thread.
            context = SynchronizationContext.Current ?? new SynchronizationContext();
            BrowserProcess = new Process { StartInfo = new ProcessStartInfo("sleep", "infinity") { UseShellExecute = false }, EnableRaisingEvents = true };
            BrowserProcess.Exited += (s, e) => context.Post(_ => OnExited(), null);
            BrowserProcess.Start();
            Console.WriteLine("webview2 stand-in: browser process " + BrowserProcess.Id);
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // A null user data folder makes Directory.CreateDirectory throw here, while the
            // runtime then falls back to a default folder; the browser executable folder is
            // ignored here.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        void OnExited()
        {
            Console.WriteLine("webview2 stand-in: browser process " + BrowserProcess.Id + " exited with " + BrowserProcess.ExitCode);
            if (View != null && !View.Closed)
                View.RaiseProcessFailed(new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited, ExitCode = BrowserProcess.ExitCode });
            BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs());
        }

        internal void Kill()
        {
            try { BrowserProcess.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        internal readonly CoreWebView2Environment Environment;
        internal bool Closed;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            environment.View = this;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri) => Load(uri);

        /// <summary>
        /// Runs on the UI thread after Navigate has returned: each hop raises NavigationStarting
        /// and, unless cancelled, is fetched without following redirects; the last status decides
        /// NavigationCompleted.
        /// </summary>
        async void Load(string address)
        {
            await Task.Yield();
            bool redirected = false, cancelled = false;
            int status = 0;
            while (!Closed)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address, IsRedirected = redirected };
                NavigationStarting?.Invoke(this, starting);
                if (cancelled = starting.Cancel) break;
                var uri = new Uri(address);
                Uri location;
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        var cookies = string.Join("; ", CookieManager.Matching(uri).Select(c => c.Name + "=" + c.Value));
                        if (cookies.Length > 0) request.Headers.Add("Cookie", cookies);
                        using (var response = await Client.SendAsync(request))
                        {
                            status = (int)response.StatusCode;
                            location = response.Headers.Location;
                        }
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    status = 0;
                    break;
                }
                if (status < 300 || status >= 400 || location == null) break;
                address = new Uri(uri, location).AbsoluteUri;
                redirected = true;
            }
            Console.WriteLine("webview2 stand-in: navigation " + address + " status " + status + (cancelled ? " cancelled" : ""));
            if (!Closed) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !cancelled && status >= 200 && status < 300 });
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is only printed and never runs; the runtime runs it on each new document
            // and returns an id for it, where this returns an empty string.
            Console.WriteLine("webview2 stand-in: script on document created: " + javaScript);
            return Task.FromResult("");
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Nothing runs, so the result is always the JSON text null, whatever the script would
            // return in the runtime.
            Console.WriteLine("webview2 stand-in: script: " + javaScript);
            return Task.FromResult("null");
        }

        internal void RaiseProcessFailed(CoreWebView2ProcessFailedEventArgs e) => ProcessFailed?.Invoke(this, e);

        internal void Close()
        {
            Closed = true;
            Environment.Kill();
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All five settings start false here; in the runtime, dev tools, default context menus and
        /// the status bar start enabled.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

        public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) =>
            new CoreWebView2Cookie { Name = name, Value = value, Domain = Domain, Path = Path };

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            cookies.Add(cookie);
        }

        public void DeleteAllCookies() => cookies.Clear();

        internal IEnumerable<CoreWebView2Cookie> Matching(Uri uri) => cookies.Where(c =>
            (uri.Host == c.Domain || uri.Host.EndsWith("." + c.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)) &&
            uri.AbsolutePath.StartsWith(c.Path, StringComparison.Ordinal) &&
            (!c.IsSecure || uri.Scheme == Uri.UriSchemeHttps));
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool IsSecure { get; set; }
        public bool IsHttpOnly { get; set; }
    }

    public class CoreWebView2FrameInfo
    {
        public string Source { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsRedirected { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
        public CoreWebView2ProcessFailedReason Reason { get; set; }
        public int ExitCode { get; set; }
        public IReadOnlyList<CoreWebView2FrameInfo> FrameInfosForFailedProcess { get; set; } = new CoreWebView2FrameInfo[0];
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the browser process without raising ProcessFailed, as closing the real view does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
