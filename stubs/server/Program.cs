// Stand-in for the Scan Repeater server, which is not in this repository: it takes the sender's
// TCP connection on loopback (hello with the pairing key's fingerprint, scans and their acks, pings)
// and serves the LAN update manifest and package files over HTTP.
//
// Usage: dotnet run --project stubs/server -- [--tcp 47650] [--api 47651] [--key CHANNEL=KEY]... [package.exe]...
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ScanRepeater.Sender;
using ScanRepeater.Sender.Protocol;

int tcpPort = 47650, apiPort = 47651;
var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var packages = new List<(string Path, string Version, long Size, string Sha256)>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--tcp": tcpPort = int.Parse(args[++i]); break;
        case "--api": apiPort = int.Parse(args[++i]); break;
        case "--key":
            string[] pair = args[++i].Split('=', 2);
            keys[Channel(pair[0])] = pair.Length > 1 ? pair[1] : "";
            break;
        default:
            // Size and SHA-256 are taken once, at start; the file itself is read on each request.
            string path = Path.GetFullPath(args[i]);
            byte[] data = File.ReadAllBytes(path);
            string version = AssemblyName.GetAssemblyName(path).Version!.ToString(3);
            packages.Add((path, version, data.LongLength, Convert.ToHexString(SHA256.HashData(data))));
            Console.WriteLine($"package {Path.GetFileName(path)} {version} sha256={packages[^1].Sha256}");
            break;
    }
}

var listener = new TcpListener(IPAddress.Loopback, tcpPort);
listener.Start();
var http = new HttpListener();
http.Prefixes.Add($"http://localhost:{apiPort}/");
http.Start();
Console.WriteLine($"server stand-in: TCP 127.0.0.1:{tcpPort}, HTTP http://localhost:{apiPort}/updates/manifest.json");
_ = Task.Run(ServeHttpAsync);
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeSenderAsync(client));
}

async Task ServeSenderAsync(TcpClient client)
{
    var sendLock = new SemaphoreSlim(1, 1);
    string peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
    try
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            WireMessage? hello = await WireProtocol.ReadAsync(stream, CancellationToken.None);
            if (hello?.Type != "hello") return;
            string channel = Channel(hello.Channel);
            string expected = PairingKey.Fingerprint(channel, keys.GetValueOrDefault(channel, ""));
            Console.WriteLine($"hello from {peer}: {hello.Role} '{hello.Name}' id={hello.ClientId} channel={channel} key={PairingKey.Short(hello.KeyFingerprint ?? "")}");
            if (!string.Equals(hello.KeyFingerprint ?? "", expected, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"refused {peer}: pairing key does not match channel {channel}");
                await WireProtocol.WriteAsync(stream, new WireMessage { Type = "error", Error = "Pairing key mismatch" }, sendLock, CancellationToken.None);
                return;
            }
            await WireProtocol.WriteAsync(stream, new WireMessage { Type = "hello_ack", Channel = channel, Timestamp = DateTimeOffset.Now }, sendLock, CancellationToken.None);
            while (await WireProtocol.ReadAsync(stream, CancellationToken.None) is { } message)
            {
                if (message.Type != "scan") continue;
                Console.WriteLine($"scan channel={Channel(message.Channel)} value={message.Value} suffix={message.Suffix} source={message.Source} id={message.Id}");
                await WireProtocol.WriteAsync(stream, new WireMessage { Type = "ack", Id = message.Id }, sendLock, CancellationToken.None);
            }
        }
        Console.WriteLine($"closed {peer}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"connection {peer} ended: {ex.Message}");
    }
}

async Task ServeHttpAsync()
{
    while (true)
    {
        HttpListenerContext context = await http.GetContextAsync();
        string path = context.Request.Url!.AbsolutePath;
        byte[]? body = null;
        if (path == "/updates/manifest.json")
        {
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = 1,
                generatedAt = DateTimeOffset.Now,
                products = packages.Select(p => new
                {
                    id = "scan-repeater-sender",
                    version = p.Version,
                    fileName = Path.GetFileName(p.Path),
                    size = p.Size,
                    sha256 = p.Sha256,
                    url = "files/" + Uri.EscapeDataString(Path.GetFileName(p.Path))
                })
            });
            context.Response.ContentType = "application/json";
        }
        else if (path.StartsWith("/updates/files/"))
        {
            string name = Uri.UnescapeDataString(path["/updates/files/".Length..]);
            var package = packages.FirstOrDefault(p => Path.GetFileName(p.Path) == name);
            if (package.Path != null) body = File.ReadAllBytes(package.Path);
        }
        Console.WriteLine($"HTTP {context.Request.HttpMethod} {path} {(body == null ? 404 : 200)}");
        context.Response.StatusCode = body == null ? 404 : 200;
        if (body != null) await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
}

static string Channel(string? channel) => string.IsNullOrWhiteSpace(channel) ? "MAIN" : channel.Trim().ToUpperInvariant();
