namespace ScanRepeater.Common;

/// <summary>
/// The sender keeps its files in the per-user local folder. Earlier builds kept them under the
/// roaming ApplicationData folder with the same relative path.
/// </summary>
internal static class UserDataLayout
{
    private static readonly string[] SenderFiles = ["sender-settings.json", "sender-pending.json", "sender.log"];

    public static string LocalFolder => Folder(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Moves each file of the earlier layout that the local folder does not hold yet. A failed
    /// move is skipped, so the start goes on.
    /// </summary>
    public static void EnsureMigrated()
    {
        string oldFolder = Folder(Environment.SpecialFolder.ApplicationData);
        string newFolder = LocalFolder;
        foreach (string file in SenderFiles)
        {
            try
            {
                string source = Path.Combine(oldFolder, file);
                string target = Path.Combine(newFolder, file);
                if (!File.Exists(source) || File.Exists(target)) continue;
                Directory.CreateDirectory(newFolder);
                File.Move(source, target);
            }
            catch { }
        }
    }

    private static string Folder(Environment.SpecialFolder root) =>
        Path.Combine(Environment.GetFolderPath(root), "RenreVik", "Scan Repeater");
}
