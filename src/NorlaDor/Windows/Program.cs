/*
 * Starts the main window on an STA thread after parsing optional self-test arguments, loading
 * preferences, applying their culture and mapping the theme to a Windows Forms colour mode. In a
 * self-test mode, the given directory holds both the preferences file and any failure result.
 * Otherwise, preferences come from local application data and failures appear in a message box.
 */
using System.Text.Json;

namespace NorlaDor.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string? temporaryDirectory = null, designMode = null, effectsMode = null;
        // Any other argument shape leaves all three values null, so the app starts normally with
        // the default storage folder.
        if (args.Length == 2 && args[0] == "--self-test") { temporaryDirectory = Path.GetFullPath(args[1]); Directory.CreateDirectory(temporaryDirectory); }
        else if (args.Length == 3 && args[0] == "--design-self-test" && args[2] is "create" or "resume") { temporaryDirectory = Path.GetFullPath(args[1]); designMode = args[2]; Directory.CreateDirectory(temporaryDirectory); }
        else if (args.Length == 3 && args[0] == "--effects-self-test" && args[2] is "create" or "resume") { temporaryDirectory = Path.GetFullPath(args[1]); effectsMode = args[2]; Directory.CreateDirectory(temporaryDirectory); }

        try
        {
            ApplicationConfiguration.Initialize();
            var preferences = NativePreferences.Load(temporaryDirectory);
            preferences.ApplyLocale();
            // dark and midnight both map to Dark, light to Classic, and system follows the
            // operating system setting.
            System.Windows.Forms.Application.SetColorMode(preferences.Theme is "dark" or "midnight"
                ? System.Windows.Forms.SystemColorMode.Dark
                : preferences.Theme == "light"
                    ? System.Windows.Forms.SystemColorMode.Classic
                    : System.Windows.Forms.SystemColorMode.System);
            System.Windows.Forms.Application.Run(new MainWindow(temporaryDirectory, designMode, effectsMode));
        }
        catch (Exception ex)
        {
            if (temporaryDirectory is not null)
                File.WriteAllText(ResultFile(temporaryDirectory, designMode, effectsMode), JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
            else System.Windows.Forms.MessageBox.Show("Не удалось открыть NorlaDor.\n\n" + ex.Message, "NorlaDor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }

    // The result file is named by mode, for example effects-create.json,
    // design-resume.json, or smoke-result.json for the plain self-test.
    internal static string ResultFile(string temporaryDirectory, string? designMode, string? effectsMode)
        => Path.Combine(temporaryDirectory, effectsMode is not null ? $"effects-{effectsMode}.json" : designMode is null ? "smoke-result.json" : $"design-{designMode}.json");
}
