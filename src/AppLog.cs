using ScanRepeater.Common;

namespace ScanRepeater.Sender;

/// <summary>
/// Appends each line the window's log shows to sender.log in the user data folder.
/// </summary>
internal static class AppLog
{
    private static readonly object Sync = new();

    public static void Write(string text)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(UserDataLayout.LocalFolder);
                File.AppendAllText(Path.Combine(UserDataLayout.LocalFolder, "sender.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
