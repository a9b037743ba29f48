// NorlaDor.exe started as its users start it, under Mono on the display that the test run has.
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaDor.Tests;

/// <summary>
/// Each test starts the built NorlaDor.exe as a separate Mono process and judges it only by its
/// exit code and the files it leaves behind.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// The GUID in format N gives 32 hex digits, so every call gets a directory of its own.
    /// </summary>
    internal static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norlador-" + Guid.NewGuid().ToString("N"))).FullName;

    private static Process Start(Action<ProcessStartInfo>? setUp, params string[] args)
    {
        // The arguments are joined with spaces and not quoted. An empty mode therefore adds only a
        // trailing space: "--self-test dir" plus "" reaches the program as two arguments.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorlaDor.exe")}\" {string.Join(" ", args)}") { UseShellExecute = false };
        setUp?.Invoke(start);
        return Process.Start(start)!;
    }

    private static int Run(Action<ProcessStartInfo>? setUp, params string[] args)
    {
        using var process = Start(setUp, args);
        // A process still running after 60 seconds fails the test.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Theory]
    [InlineData("--self-test", "smoke-result.json")]
    [InlineData("--design-self-test", "design-create.json", "design-resume.json")]
    [InlineData("--effects-self-test", "effects-create.json", "effects-resume.json")]
    public void SelfTestsReportOk(string flag, params string[] results)
    {
        var directory = NewDirectory();
        foreach (var result in results)
        {
            // For "design-create.json" the split gives design, create and json, so the mode is
            // "create". The plain self-test gets an empty mode.
            var mode = flag == "--self-test" ? "" : result.Split('-', '.')[1];
            Assert.Equal(0, Run(null, flag, directory, mode));
            Assert.Equal("{\"ok\":true}", File.ReadAllText(Path.Combine(directory, result)));
        }
        // Create and resume run in the same directory, and the WebView2 profile folder stays under
        // it between the two runs.
        Assert.True(Directory.Exists(Path.Combine(directory, "WebView2")));
    }

    [Fact]
    public void StartFailureIsReportedInTheResultFile()
    {
        var directory = NewDirectory();
        // With no DISPLAY the window cannot start. The result file then carries an error field,
        // and the exit code is 1.
        Assert.Equal(1, Run(start => start.EnvironmentVariables.Remove("DISPLAY"), "--design-self-test", directory, "create"));
        Assert.StartsWith("{\"ok\":false,\"error\":", File.ReadAllText(Path.Combine(directory, "design-create.json")));
    }

    [Fact]
    public void MissingRuntimeFailsTheSelfTest()
    {
        var directory = NewDirectory();
        Assert.Equal(1, Run(start => start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = Path.Combine(directory, "missing"), "--effects-self-test", directory, "resume"));
        Assert.Equal("{\"ok\":false}", File.ReadAllText(Path.Combine(directory, "effects-resume.json")));
    }

    [Fact]
    public void StartShowsTheMainWindowWithPreferencesFromLocalApplicationData()
    {
        // Mono finds local application data under XDG_DATA_HOME.
        var data = NewDirectory();
        var folder = Directory.CreateDirectory(Path.Combine(data, "NorlaDor")).FullName;
        File.WriteAllText(Path.Combine(folder, "interface-preferences.json"), "{\"theme\":\"dark\",\"language\":\"en\",\"accent\":\"mint\"}");
        using var process = Start(start => start.EnvironmentVariables["XDG_DATA_HOME"] = data);
        try
        {
            // Polls for up to 300 × 100 ms, which is 30 seconds, until the environment has created
            // the profile folder.
            for (var wait = 0; wait < 300 && !Directory.Exists(Path.Combine(folder, "WebView2")); wait++) Thread.Sleep(100);
            Assert.True(Directory.Exists(Path.Combine(folder, "WebView2")));
            // A process still alive after one more second shows that the window stayed open.
            Assert.False(process.WaitForExit(1000));
            // The mint accent was rewritten to blue when the preferences were loaded.
            Assert.Equal("{\"theme\":\"dark\",\"language\":\"en\",\"accent\":\"blue\"}", File.ReadAllText(Path.Combine(folder, "interface-preferences.json")));
        }
        finally { process.Kill(); }
    }
}
