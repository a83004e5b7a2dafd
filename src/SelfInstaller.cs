using System.Diagnostics;

namespace ScanRepeater.Installation;

/// <summary>
/// --install copies the running program's folder into a per-user install folder and starts the
/// installed copy; --uninstall removes the autostart entry and that folder.
/// </summary>
internal static class SelfInstaller
{
    /// <summary>
    /// Any other first argument, or none, returns false so the normal start goes on. The switch is
    /// matched regardless of case.
    /// </summary>
    public static bool TryHandle(string[] args)
    {
        string? command = args.FirstOrDefault()?.ToLowerInvariant();
        if (command is not ("--install" or "--uninstall")) return false;
        string installFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Scan Repeater Sender");
        if (command == "--uninstall")
        {
            ScanRepeater.Sender.StartupManager.Apply(false);
            if (Directory.Exists(installFolder)) Directory.Delete(installFolder, true);
            return true;
        }

        string exePath = ScanRepeater.Sender.UpdateManager.ProgramPath;
        string sourceFolder = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
        // Running from the install folder already skips the copy. The comparison ignores case and
        // a trailing separator.
        if (!string.Equals(sourceFolder.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(installFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string file in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                // Keeps the subfolder layout: source\x\y.dll lands at installFolder\x\y.dll.
                string target = Path.Combine(installFolder, file.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
        }
        // Starts the installed copy even when nothing was copied.
        Process.Start(new ProcessStartInfo(Path.Combine(installFolder, Path.GetFileName(exePath))) { UseShellExecute = false });
        return true;
    }
}
