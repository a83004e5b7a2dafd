using Microsoft.Win32;
using ScanRepeater.Installation;

namespace ScanRepeater.Sender.Tests;

public sealed class InstallerTests
{
    [Fact]
    public void Install_copies_and_starts_the_program_and_uninstall_removes_it()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Scan Repeater Sender");
        // Other switches are left for the normal start.
        Assert.False(SelfInstaller.TryHandle(["--startup"]));
        // The test needs a machine where the program is not installed.
        Assert.False(Directory.Exists(folder));

        using (var running = new RunningSender())
        {
            Assert.True(SelfInstaller.TryHandle(["--install"]));
            Assert.True(File.Exists(Path.Combine(folder, "ScanRepeater.Sender.exe")));
            // The copy that --install starts is seen as one activation of the running sender.
            TestSupport.WaitUntil(() => running.Activations == 1, 30000);
        }

        // The autostart entry is set first, so --uninstall is seen removing it.
        StartupManager.Apply(true);
        Assert.True(SelfInstaller.TryHandle(["--uninstall"]));
        Assert.False(Directory.Exists(folder));
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        Assert.Null(run?.GetValue("Scan Repeater Sender"));
    }
}
