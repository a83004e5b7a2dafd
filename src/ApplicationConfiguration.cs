namespace ScanRepeater.Sender;

/// <summary>
/// What the .NET 6+ source generator writes for Windows Forms projects, for net48: visual styles
/// and the default text rendering.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
