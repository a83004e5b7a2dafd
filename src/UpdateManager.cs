using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ScanRepeater.Sender;

/// <summary>
/// Finds a newer sender build in the LAN server's manifest and, when set, an internet manifest;
/// downloads and checks it, then hands over to UpdateBootstrap in the new file.
/// </summary>
internal static class UpdateManager
{
    public const string ProductId = "scan-repeater-sender";
    public const string LanManifestPath = "/updates/manifest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string CurrentVersion { get; } = typeof(UpdateManager).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// This program's file. Under Mono, Environment.ProcessPath names the mono binary instead.
    /// </summary>
    public static string ProgramPath => typeof(UpdateManager).Assembly.Location;

    public static Uri BuildLanManifestUri(string host, int apiPort) =>
        new UriBuilder(Uri.UriSchemeHttp, host, apiPort, LanManifestPath).Uri;

    /// <summary>
    /// Null for a blank field. Anything but an absolute http or https address throws.
    /// </summary>
    public static Uri? ParseInternetManifestUri(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (Uri.TryCreate(text!.Trim(), UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return uri;
        throw new FormatException("адрес манифеста должен быть http или https: " + text);
    }

    /// <summary>
    /// Reads both manifests. A source that fails is named in the summary and the other still
    /// counts; of equal versions the LAN one is kept.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(Uri lan, Uri? internet, CancellationToken token)
    {
        var sources = new List<(string Name, Uri Uri)> { ("LAN", lan) };
        if (internet != null) sources.Add(("Интернет", internet));
        Version current = Version.Parse(CurrentVersion);
        AvailableUpdate? best = null;
        var failures = new List<string>();
        foreach (var (name, uri) in sources)
        {
            try
            {
                string json = await Http.GetStringAsync(uri).WaitAsync(token);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                UpdateProduct? product = manifest?.Products.FirstOrDefault(p => string.Equals(p.Id, ProductId, StringComparison.OrdinalIgnoreCase));
                if (product == null || !Version.TryParse(product.Version, out Version? version)) continue;
                if (version <= current || (best != null && version <= Version.Parse(best.Version))) continue;
                best = new AvailableUpdate(product.Version, name, new Uri(uri, product.Url), product.FileName, product.Size, product.Sha256);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                failures.Add($"{name}: {ex.Message}");
            }
        }
        string summary = best != null
            ? $"Доступна версия {best.Version} ({best.Source})"
            : failures.Count < sources.Count ? $"Установлена последняя версия {CurrentVersion}" : "Не удалось проверить обновления";
        if (failures.Count > 0) summary += "; ошибка: " + string.Join("; ", failures);
        return new UpdateCheckResult(best, summary);
    }

    /// <summary>
    /// A file whose size or SHA-256 differs from the manifest is deleted and throws.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(AvailableUpdate update, CancellationToken token)
    {
        // Saved beside the running program, where the libraries it loads at start are found.
        string folder = Path.GetDirectoryName(ProgramPath)!;
        string path = Path.Combine(folder, "update-" + Path.GetFileName(update.FileName));
        byte[] data = await Http.GetByteArrayAsync(update.Url).WaitAsync(token);
        File.WriteAllBytes(path, data);
        string actual = Convert.ToHexString(SHA256.HashData(data));
        if (data.LongLength != update.Size || !string.Equals(actual, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"SHA-256 или размер не совпадает ({update.FileName})");
        }
        return path;
    }

    /// <summary>
    /// Starts the downloaded build with the update switch; it waits for this process to end and
    /// replaces this program's file.
    /// </summary>
    public static void LaunchApply(string packagePath)
    {
        Process.Start(new ProcessStartInfo(packagePath,
            $"{UpdateBootstrap.ApplySwitch} \"{ProgramPath}\" {Process.GetCurrentProcess().Id}") { UseShellExecute = false });
    }
}

internal sealed record AvailableUpdate(string Version, string Source, Uri Url, string FileName, long Size, string Sha256);

internal sealed record UpdateCheckResult(AvailableUpdate? Selected, string Summary);

/// <summary>
/// Runs in the downloaded build: --apply-update "target" pid waits for that process, copies this
/// file over the target and starts it.
/// </summary>
internal static class UpdateBootstrap
{
    public const string ApplySwitch = "--apply-update";

    public static bool TryHandle(string[] args)
    {
        if (args.Length < 3 || !string.Equals(args[0], ApplySwitch, StringComparison.OrdinalIgnoreCase)) return false;
        string target = args[1];
        try
        {
            using Process old = Process.GetProcessById(int.Parse(args[2]));
            // Polled: under Mono, WaitForExit returns at once for a process this one did not start.
            for (var waited = Stopwatch.StartNew(); !old.HasExited && waited.ElapsedMilliseconds < 30000;)
                Thread.Sleep(200);
        }
        catch (ArgumentException) { }
        File.Copy(UpdateManager.ProgramPath, target, true);
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = false });
        return true;
    }
}

/// <summary>
/// Empty defaults keep the properties non-null when the manifest omits a field.
/// </summary>
internal sealed class UpdateManifest
{
    public int Schema { get; set; }
    public DateTimeOffset GeneratedAt { get; set; }
    public List<UpdateProduct> Products { get; set; } = [];
}

internal sealed class UpdateProduct
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}
