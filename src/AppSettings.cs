using System.Text.Json;
using ScanRepeater.Common;

namespace ScanRepeater.Sender;

/// <summary>
/// The sender's settings, a JSON file beside the pending-scan queue. A missing or malformed file
/// gives the defaults.
/// </summary>
internal sealed class AppSettings
{
    private static string FilePath => Path.Combine(UserDataLayout.LocalFolder, "sender-settings.json");

    public string ServerHost { get; set; } = "localhost";
    public int TcpPort { get; set; } = 47650;
    public int ApiPort { get; set; } = 47651;
    public string Channel { get; set; } = "MAIN";
    public string ClientName { get; set; } = "";
    public string PairingKey { get; set; } = "";
    public string InternetUpdateManifestUrl { get; set; } = "";
    public bool AutoCheckUpdates { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public string? ScannerDeviceName { get; set; }
    public string ScannerKeyboardLayout { get; set; } = "EN-US";
    public int IdleFlushMilliseconds { get; set; } = 300;
    public string ClientId { get; set; } = "";

    /// <summary>
    /// A new ClientId is made and saved the first time, so the sender keeps one id across starts.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { }
        settings ??= new AppSettings();
        if (string.IsNullOrWhiteSpace(settings.ClientId))
        {
            settings.ClientId = Guid.NewGuid().ToString("N");
            try { settings.Save(); } catch { }
        }
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(UserDataLayout.LocalFolder);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, true);
    }
}
