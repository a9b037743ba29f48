// What the main window does, driven on the WebView2 stand-in as a page would drive it.
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorlaDor.Windows;
using Xunit;

namespace NorlaDor.Tests;

public class MainWindowTests
{
    private const string Origin = HostPolicy.Origin;

    internal static string Shown(Form window) => ((WebView2)window.Controls[0]).Controls[0].Text;

    private static MainWindow Open(out CoreWebView2 core, out string folder)
    {
        // Mono finds local application data under XDG_DATA_HOME.
        var data = ProgramTests.NewDirectory();
        // The variable applies to the whole process, so these tests depend on the assembly-wide
        // DisableTestParallelization set in ProgramTests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        folder = Path.Combine(data, "NorlaDor");
        var window = new MainWindow(null, null, null);
        window.Show();
        core = ((WebView2)window.Controls[0]).CoreWebView2;
        return window;
    }

    [Fact]
    public void PortalFilesAreServedFromWeb()
    {
        using var window = Open(out var core, out _);
        Assert.StartsWith(Origin + "/\n<!doctype html>", Shown(window));
        var page = core.RequestResource(Origin + "/index.html")!;
        Assert.Equal((200, "Content-Type: text/html; charset=utf-8"), (page.StatusCode, page.Headers));
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html")), new StreamReader(page.Content!).ReadToEnd());
        Assert.Equal(404, core.RequestResource(Origin + "/missing.js")!.StatusCode);
        // The encoded traversal gets a 404 from the host's handler and never reaches a file
        // outside web.
        Assert.Equal(404, core.RequestResource(Origin + "/..%2fNorlaDor.exe")!.StatusCode);
        Assert.Null(core.RequestResource(Origin + "/api/session"));
    }

    [Fact]
    public void OnlyTheMainDocumentAndSameOriginFramesLoad()
    {
        using var window = Open(out var core, out _);
        // Every one of these is cancelled or marked handled. The foreign origin and the tg: link
        // are handed on to the shell, and the same-origin /settings is simply dropped, so the
        // shown page stays the first load.
        foreach (var address in new[] { "https://elsewhere.example/", "tg://resolve?domain=norlador", Origin + "/settings" })
        {
            core.Navigate(address);
            core.OpenWindow(address, true);
        }
        Assert.StartsWith(Origin + "/\n", Shown(window));
        Assert.True(core.NavigateFrame(Origin + "/frame.html"));
        Assert.True(core.NavigateFrame("about:srcdoc"));
        Assert.False(core.NavigateFrame("https://elsewhere.example/"));
    }

    [Fact]
    public void PageMessagesSetThePreferences()
    {
        using var window = Open(out var core, out var folder);
        var file = Path.Combine(folder, "interface-preferences.json");
        // The theme neon is refused when the message is parsed, so nothing is written.
        core.PostWebMessage("{\"theme\":\"neon\",\"language\":\"en\",\"accent\":\"blue\"}");
        Assert.False(File.Exists(file));
        core.PostWebMessage("{\"theme\":\"light\",\"language\":\"uk\",\"accent\":\"rose\"}");
        // The rose accent comes back as blue in the file.
        Assert.Equal("{\"theme\":\"light\",\"language\":\"uk\",\"accent\":\"blue\"}", File.ReadAllText(file));
        Assert.Equal("uk", CultureInfo.CurrentUICulture.Name);
    }

    [Fact]
    public void TelegramSignInCompletesAndReloadsTheMainDocument()
    {
        using var window = Open(out var core, out _);
        var reloads = 0;
        // The counter is added after the first load, so it counts only the reload that follows
        // sign-in.
        core.NavigationCompleted += (_, args) => reloads += args.IsSuccess ? 1 : 0;
        AuthWindow? auth = null;
        string shown = "", title = "";
        var scheme = CoreWebView2PreferredColorScheme.Auto;
        // The sign-in window is modal: a timer acts in it as a page would.
        using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) =>
        {
            // A sign-in that the main document did not complete is closed on the next tick.
            if (auth is not null && auth.Visible) auth.Close();
            if (auth is not null || Application.OpenForms.OfType<AuthWindow>().FirstOrDefault() is not { Visible: true } open) return;
            auth = open;
            shown = Shown(auth);
            // The message is posted on the main core while the sign-in window is open. MainWindow
            // saves it and passes it on, which is why the title is in English and the scheme is
            // Dark.
            core.PostWebMessage("{\"theme\":\"dark\",\"language\":\"en\",\"accent\":\"blue\"}");
            title = auth.Text;
            var authCore = ((WebView2)auth.Controls[0]).CoreWebView2;
            scheme = authCore.Profile.PreferredColorScheme;
            authCore.Navigate(Origin + "/");
        };
        // The navigation is cancelled, and HandOn queues SignInAsync with BeginInvoke. DoEvents
        // runs the queued call and stays in the dialog until it closes.
        core.Navigate(Origin + "/auth/telegram?next=%2F");
        Application.DoEvents();
        Assert.StartsWith(Origin + "/auth/telegram?next=%2F\n", shown);
        Assert.Equal(("Telegram sign-in · NorlaDor", CoreWebView2PreferredColorScheme.Dark), (title, scheme));
        Assert.True(auth!.Completed);
        Assert.Equal(1, reloads);
    }
}
