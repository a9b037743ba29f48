/*
 * Hosts the portal in a WebView2 control. The portal's files are answered from the web folder beside
 * the program, while /api/ requests go to the network. Only the main document loads at the top
 * level; other navigations and new windows are cancelled and handed on: /auth/telegram opens an
 * AuthWindow on the same environment, and browser sign-in, tg: links and other origins go to the
 * shell. Preferences posted by the page are saved, applied and handed to an open AuthWindow. In a
 * self-test, the first completed load writes the result file named by mode and closes the window.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorlaDor.Windows;

sealed class MainWindow : Form
{
    private readonly string? temporaryDirectory, designMode, effectsMode;
    private NativePreferences preferences;
    private CoreWebView2Environment? environment;
    private AuthWindow? authWindow;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };

    internal MainWindow(string? temporaryDirectory, string? designMode, string? effectsMode)
    {
        this.temporaryDirectory = temporaryDirectory;
        this.designMode = designMode;
        this.effectsMode = effectsMode;
        preferences = NativePreferences.Load(temporaryDirectory);
        Text = "NorlaDor";
        ClientSize = new Size(1280, 800);
        Controls.Add(web);
        Load += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The profile lives beside the preferences, so a resume self-test reopens what create left.
            environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(NativePreferences.Folder(temporaryDirectory), "WebView2"));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (temporaryDirectory is not null) Finish(false);
            else
            {
                MessageBox.Show(this, preferences.Text(
                    "Не найдена среда WebView2. Установите её со страницы загрузки.",
                    "The WebView2 runtime is missing. Install it from the download page.",
                    "Не знайдено середовище WebView2. Встановіть його зі сторінки завантаження."), "NorlaDor");
                OpenShell(HostPolicy.RuntimeDownload);
                Close();
            }
            return;
        }
        await web.EnsureCoreWebView2Async(environment);
        var core = web.CoreWebView2;
        core.AddWebResourceRequestedFilter(HostPolicy.Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            if (HostPolicy.Api(args.Request.Uri)) return;
            var key = HostPolicy.AssetKey(args.Request.Uri);
            var file = key is null ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", key);
            args.Response = file is not null && File.Exists(file)
                ? environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + HostPolicy.Mime(file))
                : environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        };
        core.NavigationStarting += (_, args) =>
        {
            if (HostPolicy.MainDocument(args.Uri)) return;
            args.Cancel = true;
            HandOn(args.Uri);
        };
        core.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            HandOn(args.Uri);
        };
        core.FrameNavigationStarting += (_, args) =>
            args.Cancel = !HostPolicy.SameOrigin(args.Uri) && !HostPolicy.ChildDocument(args.Uri);
        core.NavigationCompleted += (_, args) =>
        {
            if (temporaryDirectory is not null) Finish(args.IsSuccess);
        };
        core.WebMessageReceived += (_, args) =>
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            if (NativePreferences.Parse(document.RootElement) is not { } next) return;
            preferences = next;
            next.Save(temporaryDirectory);
            next.ApplyLocale();
            authWindow?.ApplyPreferences(next);
        };
        core.Navigate(HostPolicy.Origin + "/");
    }

    private void HandOn(string url)
    {
        if (HostPolicy.LoginStart(url)) BeginInvoke(new Action(async () => await SignInAsync(url)));
        else if (HostPolicy.BrowserSignIn(url) || HostPolicy.Telegram(url) || HostPolicy.External(url) && !HostPolicy.SameOrigin(url))
            OpenShell(url);
    }

    private async Task SignInAsync(string url)
    {
        using var window = new AuthWindow(preferences);
        authWindow = window;
        try
        {
            await window.InitializeAsync(environment!, url);
            window.ShowDialog(this);
        }
        finally { authWindow = null; }
        if (window.Completed) web.CoreWebView2.Navigate(HostPolicy.Origin + "/");
    }

    private void Finish(bool ok)
    {
        File.WriteAllText(Program.ResultFile(temporaryDirectory!, designMode, effectsMode), JsonSerializer.Serialize(new { ok }));
        if (!ok) Environment.ExitCode = 1;
        BeginInvoke(new Action(Close));
    }

    private static void OpenShell(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // A failure to start a handler is dropped.
        }
    }
}
