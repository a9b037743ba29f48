/*
 * Stand-in for the Windows Forms members of .NET 9 that Mono's Windows Forms lacks and NorlaDor
 * calls: SystemColorMode, HighDpiMode, Application.SetColorMode and Application.SetHighDpiMode.
 * Mono's Windows Forms has one colour scheme and no DPI modes, so SetColorMode leaves the scheme as
 * it is and SetHighDpiMode answers false. The extension lives in the global namespace, which every
 * calling line already sees.
 */
namespace System.Windows.Forms
{
    public enum SystemColorMode { Classic, System, Dark }

    public enum HighDpiMode { PerMonitorV2 }
}

public static class WindowsFormsApplicationExtensions
{
    extension(System.Windows.Forms.Application)
    {
        public static void SetColorMode(System.Windows.Forms.SystemColorMode mode) { }

        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}
