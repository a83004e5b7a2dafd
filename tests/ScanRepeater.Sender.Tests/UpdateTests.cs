using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ScanRepeater.Sender.Tests;

/// <summary>
/// Serves manifests and files on loopback; a path it was not given answers 404.
/// </summary>
internal sealed class FakeUpdateSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public FakeUpdateSite()
    {
        // Port 0 makes the system pick a free port. The probe is then stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Root { get; }

    public Uri Manifest(string path, string version, byte[] package, string? sha256 = null)
    {
        // The package is served at path + ".bin". The manifest's url is the last segment + ".bin",
        // resolved against the manifest: lan/a.json gives lan/a.json.bin.
        _files[path + ".bin"] = package;
        _files[path] = Encoding.UTF8.GetBytes(
            $"{{\"products\":[{{\"id\":\"other\",\"version\":\"99.0.0\"}},{{\"id\":\"{UpdateManager.ProductId}\",\"version\":\"{version}\",\"fileName\":\"ScanRepeater.Sender.exe\"," +
            $"\"size\":{package.Length},\"sha256\":\"{sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant()}\",\"url\":\"{path.Split('/').Last()}.bin\"}}]}}");
        return new Uri(Root + path);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Keys have no leading slash, so the request path drops its slash.
            bool found = _files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? body);
            context.Response.StatusCode = found ? 200 : 404;
            if (found) await context.Response.OutputStream.WriteAsync(body!, 0, body!.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class UpdateTests
{
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("new build");

    [Fact]
    public async Task The_highest_newer_version_wins_and_lan_wins_a_tie()
    {
        using var site = new FakeUpdateSite();
        Assert.Equal(site.Root + "updates/manifest.json", UpdateManager.BuildLanManifestUri("localhost", new Uri(site.Root).Port).ToString());

        // 9.1.0 from the Internet beats 9.0.0 from the LAN.
        UpdateCheckResult result = await UpdateManager.CheckAsync(site.Manifest("lan/a.json", "9.0.0", Package), site.Manifest("web/a.json", "9.1.0", Package), CancellationToken.None);
        Assert.Equal(("9.1.0", "Интернет", site.Root + "web/a.json.bin"), (result.Selected!.Version, result.Selected.Source, result.Selected.Url.ToString()));

        // With equal versions the LAN source is chosen.
        result = await UpdateManager.CheckAsync(site.Manifest("lan/b.json", "9.0.0", Package), site.Manifest("web/b.json", "9.0.0", Package), CancellationToken.None);
        Assert.Equal("LAN", result.Selected!.Source);
        Assert.Contains("9.0.0", result.Summary);

        // A source that fails is named, and the other still counts.
        result = await UpdateManager.CheckAsync(site.Manifest("lan/c.json", "9.0.0", Package), new Uri(site.Root + "missing.json"), CancellationToken.None);
        Assert.Equal("LAN", result.Selected!.Source);
        Assert.Contains("Интернет", result.Summary);

        // A version equal to the current one is not an update, though the summary still names it.
        result = await UpdateManager.CheckAsync(site.Manifest("lan/d.json", UpdateManager.CurrentVersion, Package), null, CancellationToken.None);
        Assert.Null(result.Selected);
        Assert.Contains(UpdateManager.CurrentVersion, result.Summary);

        // A blank address means no Internet source. A non-HTTP scheme throws FormatException.
        Assert.Null(UpdateManager.ParseInternetManifestUri("  "));
        Assert.Throws<FormatException>(() => UpdateManager.ParseInternetManifestUri("ftp://updates.invalid/manifest.json"));
    }

    [Fact]
    public async Task A_download_is_kept_only_when_its_sha256_matches()
    {
        using var site = new FakeUpdateSite();
        AvailableUpdate good = (await UpdateManager.CheckAsync(site.Manifest("good.json", "9.0.0", Package), null, CancellationToken.None)).Selected!;
        string path = await UpdateManager.DownloadAndVerifyAsync(good, CancellationToken.None);
        Assert.Equal(Package, File.ReadAllBytes(path));

        string wrongHash = new('0', 64);
        AvailableUpdate bad = (await UpdateManager.CheckAsync(site.Manifest("bad.json", "9.0.0", Package, wrongHash), null, CancellationToken.None)).Selected!;
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManager.DownloadAndVerifyAsync(bad, CancellationToken.None));
        // After the mismatch, no file is left at the path the good download used.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void The_update_switch_replaces_the_named_program_and_starts_it()
    {
        Assert.False(UpdateBootstrap.TryHandle(["--startup"]));

        using Process old = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false })!;
        string target = Path.Combine(Path.GetDirectoryName(UpdateManager.ProgramPath)!, "update-target.exe");
        File.WriteAllText(target, "old build");
        using var running = new RunningSender();

        // Arguments are the switch, the target path and the old process id.
        Assert.True(UpdateBootstrap.TryHandle([UpdateBootstrap.ApplySwitch, target, old.Id.ToString()]));

        Assert.True(old.HasExited, "the switch did not wait for the old program to end");
        // The target now holds the running program's bytes.
        Assert.Equal(File.ReadAllBytes(UpdateManager.ProgramPath), File.ReadAllBytes(target));
        TestSupport.WaitUntil(() => running.Activations == 1, 30000);
        File.Delete(target);
    }
}
