/*
 * Stand-in for Microsoft.Web.WebView2 (the WinForms control and its Core), holding only the members
 * that NorlaDor calls. The real package loads WebView2Loader.dll and the Edge WebView2 Runtime, a
 * Windows renderer that does not run here. There is no HTML, script or network: Navigate raises the
 * host's events and loads what a WebResourceRequested handler answers, and the control shows that
 * address and text. The methods under "What a page does" raise the events that a page would, so
 * that runs and tests drive the host's own handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox page = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

        public WebView2() => Controls.Add(page);

        // Mono lays out the filling text box only once the control exists.
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            PerformLayout();
        }

        // Null until EnsureCoreWebView2Async has run, as in the real control, whose API has no nullable annotations.
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The real control creates its CoreWebView2 asynchronously, from the runtime; this
            // stub builds it at once and returns a finished task. A second call keeps the core
            // that already exists.
            CoreWebView2 ??= new CoreWebView2((address, text) => page.Text = address + Environment.NewLine + text);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public enum CoreWebView2WebResourceContext { All }

    public class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
        {
            // The real loader also throws WebView2RuntimeNotFoundException when no runtime is
            // installed at all. This stub throws only when a named browser folder does not exist,
            // so an unset or empty folder always gives an environment.
            var browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser))
                return Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException("No WebView2 runtime in " + browser));
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// The reason phrase is dropped here, while the real response keeps it.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, headers);
    }

    public class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string headers)
    {
        public Stream? Content => content;
        public int StatusCode => statusCode;
        public string Headers => headers;
    }

    public class CoreWebView2WebResourceRequest(string uri)
    {
        public string Uri => uri;
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess => isSuccess;
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri => uri;
        public bool IsUserInitiated => isUserInitiated;
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
    {
        public string WebMessageAsJson => webMessageAsJson;
    }

    public class CoreWebView2
    {
        private readonly Action<string, string> show;
        private readonly List<string> filters = [];

        internal CoreWebView2(Action<string, string> show) => this.show = show;

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

        public void Navigate(string uri)
        {
            // Here the events run one after another inside this call, before it returns; the real
            // Navigate returns at once and raises them later, while the page loads.
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            // With no network here, an address that no handler answers fails to load.
            var response = RequestResource(uri);
            using (var reader = new StreamReader(response?.Content ?? Stream.Null)) show(uri, reader.ReadToEnd());
            NavigationCompleted?.Invoke(this, new(response?.StatusCode is >= 200 and < 300));
        }

        // What a page does.

        public CoreWebView2WebResourceResponse? RequestResource(string uri)
        {
            if (!filters.Exists(filter => filter.EndsWith("*") ? uri.StartsWith(filter.Substring(0, filter.Length - 1), StringComparison.Ordinal) : uri == filter))
                return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs(uri);
            WebResourceRequested?.Invoke(this, args);
            return args.Response;
        }

        public void OpenWindow(string uri, bool isUserInitiated) => NewWindowRequested?.Invoke(this, new(uri, isUserInitiated));

        public bool NavigateFrame(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            FrameNavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        public void PostWebMessage(string json)
        {
            if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new(json));
        }

        public CoreWebView2PermissionState RequestPermission()
        {
            var args = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, args);
            return args.State;
        }

        public bool StartDownload()
        {
            var args = new CoreWebView2DownloadStartingEventArgs();
            DownloadStarting?.Invoke(this, args);
            return args.Cancel;
        }
    }
}
