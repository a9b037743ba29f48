/*
 * Hosts a sign-in page in a WebView2 control and records in Completed whether navigation reached
 * the site's main document. Callers construct the window, then await InitializeAsync with an
 * environment and a start URL. The handlers added there deny permissions, cancel downloads, allow
 * only sign-in navigation and hand tg: links to the shell. ApplyPreferences can run before the
 * browser core exists, so the constructor's call only sets the title, and InitializeAsync calls it
 * again to apply the color scheme.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorlaDor.Windows;

sealed class AuthWindow : Form
{
    private NativePreferences preferences;
    internal bool Completed { get; private set; }
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };

    internal AuthWindow(NativePreferences preferences)
    {
        this.preferences = preferences;
        ApplyPreferences(preferences);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 680);
        MinimumSize = new Size(360, 480);
        Controls.Add(web);
    }

    internal async System.Threading.Tasks.Task InitializeAsync(CoreWebView2Environment environment, string url)
    {
        await web.EnsureCoreWebView2Async(environment);
        var core = web.CoreWebView2;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        // This call is needed because the one in the constructor ran while CoreWebView2 was null
        // and so left the color scheme unset.
        ApplyPreferences(preferences);
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        core.NavigationStarting += (_, args) =>
        {
            // Reaching the main page means sign-in is done. The navigation is cancelled so the
            // site never loads here, and Close is queued through BeginInvoke instead of running
            // inside the handler.
            if (HostPolicy.MainDocument(args.Uri))
            {
                args.Cancel = true;
                Completed = true;
                BeginInvoke(new Action(Close));
                return;
            }
            if (HostPolicy.AuthNavigation(args.Uri)) return;
            // Every other address is blocked. Only tg: app links are passed to the system, and the
            // rest are dropped without a message.
            args.Cancel = true;
            if (HostPolicy.Telegram(args.Uri)) OpenTelegram(args.Uri);
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Setting Handled stops any popup from opening, and approved addresses load in this
            // same view instead.
            args.Handled = true;
            if (HostPolicy.AuthNavigation(args.Uri))
            {
                core.Navigate(args.Uri);
                return;
            }
            // Unlike top-level navigations, a popup may launch Telegram only when the user started
            // it.
            if (args.IsUserInitiated && HostPolicy.Telegram(args.Uri)) OpenTelegram(args.Uri);
        };
        core.Navigate(url);
    }

    internal void ApplyPreferences(NativePreferences next)
    {
        preferences = next;
        Text = next.Text(
            "Вход через Telegram · NorlaDor",
            "Telegram sign-in · NorlaDor",
            "Вхід через Telegram · NorlaDor");
        if (web.CoreWebView2 != null)
        {
            // Both dark and midnight map to Dark, and any unknown theme follows the system
            // setting.
            web.CoreWebView2.Profile.PreferredColorScheme = next.Theme switch
            {
                "dark" or "midnight" => CoreWebView2PreferredColorScheme.Dark,
                "light" => CoreWebView2PreferredColorScheme.Light,
                _ => CoreWebView2PreferredColorScheme.Auto,
            };
        }
    }

    private void OpenTelegram(string url)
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
            // Any failure to start the handler, for example when nothing is registered for tg:, is
            // reported as Telegram not being installed.
            BeginInvoke(new Action(() => MessageBox.Show(
                this,
                preferences.Text(
                    "Telegram не установлен. Продолжите вход на странице Telegram.",
                    "Telegram is not installed. Continue signing in on the Telegram page.",
                    "Telegram не встановлено. Продовжте вхід на сторінці Telegram."),
                "NorlaDor")));
        }
    }
}
