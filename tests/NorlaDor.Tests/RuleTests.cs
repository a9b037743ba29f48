// The rules that the windows rest on: HostPolicy, NativePreferences and AuthWindow.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorlaDor.Windows;
using Xunit;

namespace NorlaDor.Tests;

public class RuleTests
{
    private const string Origin = HostPolicy.Origin;
    /// <summary>
    /// The value is 42 copies of 'a' and then a hyphen, 43 characters in all. The row using
    /// Substring(1) shows that a 42-character value is refused.
    /// </summary>
    private static readonly string Handoff = new string('a', 42) + "-";

    /// <summary>
    /// Each row gives a rule, an address and the expected answer. For SameOrigin, the explicit port
    /// 443 passes, but port 8443, plain http, user info and a longer host all fail. BrowserSignIn
    /// takes exactly platform=browser and a handoff, in either order. It refuses a fragment, an
    /// extra, repeated or valueless parameter, a short handoff, the github provider and a path made
    /// of dot segments. AuthNavigation accepts t.me only over https, on its default port, with that
    /// exact host.
    /// </summary>
    public static TheoryData<Func<string, bool>, string, bool> Addresses => new()
    {
        { HostPolicy.SameOrigin, Origin + ":443/x", true },
        { HostPolicy.SameOrigin, Origin + ":8443/x", false },
        { HostPolicy.SameOrigin, "http://portal.studio-demo.example/x", false },
        { HostPolicy.SameOrigin, "https://user@portal.studio-demo.example/x", false },
        { HostPolicy.SameOrigin, Origin + ".other/x", false },
        { HostPolicy.MainDocument, Origin + "/index.html?x=1", true },
        { HostPolicy.MainDocument, Origin + "/app", false },
        { HostPolicy.Api, Origin + "/api/me", true },
        { HostPolicy.Api, Origin + "/apix", false },
        { HostPolicy.LoginStart, Origin + "/auth/telegram", true },
        { HostPolicy.LoginStart, Origin + "/auth/telegram/x", false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&handoff=" + Handoff, true },
        { HostPolicy.BrowserSignIn, Origin + "/auth/apple?handoff=" + Handoff + "&platform=browser", true },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&handoff=" + Handoff + "#x", false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&handoff=" + Handoff + "&x=1", false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&platform=browser", false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&handoff", false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/google?platform=browser&handoff=" + Handoff.Substring(1), false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/github?platform=browser&handoff=" + Handoff, false },
        { HostPolicy.BrowserSignIn, Origin + "/auth/" + string.Concat(Enumerable.Repeat("./", 1000)) + "google?platform=browser&handoff=" + Handoff, false },
        { HostPolicy.AuthNavigation, Origin + "/auth/callback", true },
        { HostPolicy.AuthNavigation, Origin + "/", true },
        { HostPolicy.AuthNavigation, Origin + "/app", false },
        { HostPolicy.AuthNavigation, "https://oauth.telegram.org/auth", true },
        { HostPolicy.AuthNavigation, "https://t.me/x", true },
        { HostPolicy.AuthNavigation, "http://t.me/x", false },
        { HostPolicy.AuthNavigation, "https://t.me:8443/x", false },
        { HostPolicy.AuthNavigation, "https://www.t.me/x", false },
        { HostPolicy.External, "http://elsewhere.example/", true },
        { HostPolicy.External, "ftp://elsewhere.example/", false },
        { HostPolicy.External, "https://user@elsewhere.example/", false },
        { HostPolicy.Telegram, "tg://resolve?domain=x", true },
        { HostPolicy.Telegram, "tg://msg?text=x", false },
        { HostPolicy.Telegram, "https://resolve/", false },
    };

    [Theory, MemberData(nameof(Addresses))]
    public void HostPolicyClassifiesAddresses(Func<string, bool> rule, string address, bool expected)
        => Assert.Equal(expected, rule(address));

    /// <summary>
    /// The bare origin maps to index.html. Encoded dot segments, an encoded backslash and other
    /// origins give no key, which is how the host's handler stays inside the web folder.
    /// </summary>
    [Theory]
    [InlineData(Origin + "/", "index.html")]
    [InlineData(Origin + "/app/main.js", "app/main.js")]
    [InlineData(Origin + "/app/%2e%2e%2f%2e%2e%2fsecret", null)]
    [InlineData(Origin + "/a%5Csecret", null)]
    [InlineData("https://elsewhere.example/app.js", null)]
    public void AssetKeyStaysInsideWeb(string address, string? key) => Assert.Equal(key, HostPolicy.AssetKey(address));

    /// <summary>
    /// The extension is matched without regard to case, and unknown extensions fall back to
    /// application/octet-stream.
    /// </summary>
    [Theory]
    [InlineData("app.js", "text/javascript; charset=utf-8")]
    [InlineData("LOGO.PNG", "image/png")]
    [InlineData("data.bin", "application/octet-stream")]
    public void MimeFollowsTheExtension(string path, string type) => Assert.Equal(type, HostPolicy.Mime(path));

    /// <summary>
    /// The rows cover: no file, a valid file padded with 1024 spaces, truncated JSON and an unknown
    /// theme. Each one loads the defaults. The padded row differs from a good file only in length,
    /// so length alone can cause the rejection.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{\"theme\":\"dark\",\"language\":\"en\",\"accent\":\"blue\"}", 1024)]
    [InlineData("{\"theme\":")]
    [InlineData("{\"theme\":\"neon\",\"language\":\"en\",\"accent\":\"blue\"}")]
    public void LoadFallsBackToTheDefaults(string? stored, int padding = 0)
    {
        var directory = ProgramTests.NewDirectory();
        if (stored is not null) File.WriteAllText(Path.Combine(directory, "interface-preferences.json"), stored + new string(' ', padding));
        Assert.Equal(NativePreferences.Initial, NativePreferences.Load(directory));
    }

    /// <summary>
    /// Load both corrects the accent and writes the corrected preferences back. A saved value then
    /// loads unchanged.
    /// </summary>
    [Fact]
    public void LoadRewritesANonBlueAccentAndSaveKeepsThePreferences()
    {
        var directory = ProgramTests.NewDirectory();
        var file = Path.Combine(directory, "interface-preferences.json");
        File.WriteAllText(file, "{\"theme\":\"midnight\",\"language\":\"uk\",\"accent\":\"violet\"}");
        Assert.Equal(new NativePreferences("midnight", "uk", "blue"), NativePreferences.Load(directory));
        Assert.Equal("{\"theme\":\"midnight\",\"language\":\"uk\",\"accent\":\"blue\"}", File.ReadAllText(file));
        new NativePreferences("light", "en", "blue").Save(directory);
        Assert.Equal(new NativePreferences("light", "en", "blue"), NativePreferences.Load(directory));
    }

    /// <summary>
    /// Text returns its first, second or third argument for ru, en and uk.
    /// </summary>
    [Theory]
    [InlineData("ru", "ru")]
    [InlineData("en", "en")]
    [InlineData("uk", "uk")]
    public void TextFollowsTheLanguage(string language, string text)
        => Assert.Equal(text, new NativePreferences("system", language, "blue").Text("ru", "en", "uk"));

    /// <summary>
    /// Light preferences give the Light scheme. A navigation elsewhere is cancelled, so the
    /// Telegram page stays. A new window for t.me loads in the same window, even though the user
    /// did not start it. Permission requests are denied, and downloads are cancelled.
    /// </summary>
    [Fact]
    public async Task AuthWindowKeepsToSignIn()
    {
        using var window = new AuthWindow(new NativePreferences("light", "ru", "blue"));
        window.Show();
        await window.InitializeAsync(await CoreWebView2Environment.CreateAsync(null, null), "https://oauth.telegram.org/auth?bot_id=1");
        var core = ((WebView2)window.Controls[0]).CoreWebView2;
        Assert.StartsWith("https://oauth.telegram.org/auth?bot_id=1\n", MainWindowTests.Shown(window));
        Assert.Equal(CoreWebView2PreferredColorScheme.Light, core.Profile.PreferredColorScheme);
        core.Navigate("https://elsewhere.example/");
        Assert.StartsWith("https://oauth.telegram.org/", MainWindowTests.Shown(window));
        core.OpenWindow("https://t.me/norlador", false);
        Assert.StartsWith("https://t.me/norlador\n", MainWindowTests.Shown(window));
        Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission());
        Assert.True(core.StartDownload());
        // Reaching the origin's root completes the sign-in. After DoEvents runs the queued work,
        // the window is closed and disposed.
        core.Navigate(Origin + "/");
        Application.DoEvents();
        Assert.True(window.Completed);
        Assert.True(window.IsDisposed);
    }
}
