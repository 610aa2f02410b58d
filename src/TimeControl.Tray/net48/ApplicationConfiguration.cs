// net48 build-time shim: the net8 Windows Forms SDK generates ApplicationConfiguration; net48 does not.
namespace TimeControl.Tray;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created, or SetCompatibleTextRenderingDefault throws.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
