using ScanRepeater.Common;

namespace ScanRepeater.Sender.Tests;

public sealed class UserDataTests
{
    [Fact]
    public void Settings_saved_in_the_dialog_show_again_at_the_next_start()
    {
        // Updates are switched off here and stay off after the dialog is saved.
        new AppSettings { ServerHost = "localhost", TcpPort = 1, AutoCheckUpdates = false }.Save();
        using (var first = new UiThread(() => new MainForm()))
        {
            Form dialog = first.OpenSettings();
            first.Invoke(() =>
            {
                // Spaces are trimmed on save. The channel is also upper-cased.
                TestSupport.Field<TextBox>(first.Form, "_serverHost").Text = " scan-host ";
                TestSupport.Field<NumericUpDown>(first.Form, "_tcpPort").Value = 5000;
                TestSupport.Field<NumericUpDown>(first.Form, "_apiPort").Value = 5001;
                TestSupport.Field<TextBox>(first.Form, "_channel").Text = " line2 ";
                TestSupport.Field<TextBox>(first.Form, "_clientName").Text = "Desk 7";
                TestSupport.Field<TextBox>(first.Form, "_pairingKey").Text = "pass word";
                TestSupport.Field<TextBox>(first.Form, "_internetUpdateUrl").Text = "https://updates.invalid/manifest.json";
                TestSupport.Field<CheckBox>(first.Form, "_minimizeToTray").Checked = false;
                TestSupport.Field<ComboBox>(first.Form, "_scannerLayout").SelectedIndex = 1;
                Find(dialog, "Сохранить").PerformClick();
            });
            // Saving closes the dialog and gives the main window back.
            TestSupport.WaitUntil(() => first.Invoke(() => first.Form.Enabled && !dialog.Visible));
        }

        using var second = new UiThread(() => new MainForm());
        second.Invoke(() =>
        {
            Assert.Equal("scan-host", TestSupport.Field<TextBox>(second.Form, "_serverHost").Text);
            Assert.Equal(5000m, TestSupport.Field<NumericUpDown>(second.Form, "_tcpPort").Value);
            Assert.Equal(5001m, TestSupport.Field<NumericUpDown>(second.Form, "_apiPort").Value);
            Assert.Equal("LINE2", TestSupport.Field<TextBox>(second.Form, "_channel").Text);
            Assert.Equal("Desk 7", TestSupport.Field<TextBox>(second.Form, "_clientName").Text);
            Assert.Equal("pass word", TestSupport.Field<TextBox>(second.Form, "_pairingKey").Text);
            Assert.Equal("https://updates.invalid/manifest.json", TestSupport.Field<TextBox>(second.Form, "_internetUpdateUrl").Text);
            Assert.False(TestSupport.Field<CheckBox>(second.Form, "_autoCheckUpdates").Checked);
            Assert.False(TestSupport.Field<CheckBox>(second.Form, "_minimizeToTray").Checked);
            Assert.Equal("Русская", TestSupport.Field<ComboBox>(second.Form, "_scannerLayout").Text);
        });
        // Saving also writes a line to sender.log.
        Assert.Contains("Настройки сохранены", File.ReadAllText(Path.Combine(UserDataLayout.LocalFolder, "sender.log")));
    }

    /// <summary>
    /// Depth-first search. It gives null when no button has the text.
    /// </summary>
    private static Button Find(Control root, string text) => root is Button button && button.Text == text
        ? button
        : root.Controls.Cast<Control>().Select(child => Find(child, text)).FirstOrDefault(found => found != null)!;

    [Fact]
    public void A_malformed_settings_file_gives_the_defaults_and_one_lasting_client_id()
    {
        Directory.CreateDirectory(UserDataLayout.LocalFolder);
        File.WriteAllText(TestSupport.SettingsFile, "{ not json");
        AppSettings settings = AppSettings.Load();
        // A file that does not parse falls back to these defaults.
        Assert.Equal((47650, 47651, "MAIN", "EN-US"), (settings.TcpPort, settings.ApiPort, settings.Channel, settings.ScannerKeyboardLayout));
        Assert.InRange(settings.IdleFlushMilliseconds, 100, 5000);
        Assert.False(string.IsNullOrWhiteSpace(settings.ClientId));
        // The generated client id is kept, so a second load returns the same id.
        Assert.Equal(settings.ClientId, AppSettings.Load().ClientId);
    }

    [Fact]
    public void Files_of_the_earlier_layout_move_unless_the_new_folder_has_them()
    {
        // The earlier layout kept its files in this folder under the roaming AppData.
        string oldFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenreVik", "Scan Repeater");
        Directory.CreateDirectory(oldFolder);
        Directory.CreateDirectory(UserDataLayout.LocalFolder);
        File.WriteAllText(Path.Combine(oldFolder, "sender-settings.json"), "{\"Channel\":\"OLD\"}");
        File.WriteAllText(Path.Combine(oldFolder, "sender.log"), "old log");
        File.WriteAllText(Path.Combine(UserDataLayout.LocalFolder, "sender.log"), "new log");
        // No settings exist in the new folder, so they move. sender.log exists in both folders, so
        // both copies stay.
        File.Delete(TestSupport.SettingsFile);

        UserDataLayout.EnsureMigrated();

        Assert.Equal("OLD", AppSettings.Load().Channel);
        Assert.False(File.Exists(Path.Combine(oldFolder, "sender-settings.json")));
        Assert.Equal("old log", File.ReadAllText(Path.Combine(oldFolder, "sender.log")));
        Assert.Equal("new log", File.ReadAllText(Path.Combine(UserDataLayout.LocalFolder, "sender.log")));
    }

    [Fact]
    public void Device_paths_read_as_vendor_and_product()
    {
        // VID, PID and MI are read from the path and upper-cased. A path without a VID comes back
        // unchanged.
        Assert.Equal("HID-клавиатура VID 0C2E, PID 0B61, MI 00",
            DeviceNames.GetFriendlyName(@"\\?\HID#VID_0C2E&PID_0B61&MI_00#7&1f0e&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}"));
        Assert.Equal("HID-клавиатура VID 046D, PID C31C", DeviceNames.GetFriendlyName(@"\\?\HID#vid_046d&pid_c31c#7&2a3b&0&0000#{884b96c3}"));
        Assert.Equal(@"\\?\ACPI#PNP0303#4&1d401fb5&0#{884b96c3}", DeviceNames.GetFriendlyName(@"\\?\ACPI#PNP0303#4&1d401fb5&0#{884b96c3}"));
    }
}
