// Sets up Windows Forms visual styles, text rendering and per-monitor DPI scaling, then creates
// the main form and calls Run.
ApplicationConfiguration.Initialize();
System.Windows.Forms.Application.Run(new NorlaDor.Windows.MainWindow(null, null, null));

internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
