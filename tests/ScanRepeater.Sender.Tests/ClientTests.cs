using System.Collections.Concurrent;
using ScanRepeater.Sender.Protocol;

namespace ScanRepeater.Sender.Tests;

public sealed class ClientTests
{
    private static AppSettings Settings(int port, string key) => new()
    {
        ServerHost = "localhost", TcpPort = port, Channel = " line2 ", ClientName = "Desk 7", PairingKey = key, ClientId = "client-1"
    };

    [Fact]
    public async Task A_scan_after_the_handshake_is_acknowledged_even_after_an_idle_ping()
    {
        using var server = new FakeServer("secret");
        var client = new SenderClient();
        var log = new ConcurrentQueue<string>();
        client.Log += log.Enqueue;
        client.Start(Settings(server.Port, "secret"));
        Assert.True(server.Hellos.TryTake(out WireMessage? hello, 10000));
        // The channel " line2 " reaches the hello trimmed and upper-cased.
        Assert.Equal(("sender", "client-1", "Desk 7", "LINE2"), (hello!.Role, hello.ClientId, hello.Name, hello.Channel));
        TestSupport.WaitUntil(() => client.IsConnected);

        // The read loop pings after 10 s without traffic; the ack that follows must still be read.
        Thread.Sleep(11000);
        client.QueueScan("ABC-123", "ENTER", "line2", "Desk 7");
        WireMessage scan = server.NextScan();
        Assert.Equal(("ABC-123", "ENTER", "LINE2", "Desk 7"), (scan.Value, scan.Suffix, scan.Channel, scan.Source));
        TestSupport.WaitUntil(() => log.Contains("Server ACK " + scan.Id));
        await client.DisposeAsync();
    }

    [Fact]
    public async Task A_refused_hello_leaves_the_sender_disconnected_and_its_scans_dropped()
    {
        using var server = new FakeServer("secret");
        var client = new SenderClient();
        var log = new ConcurrentQueue<string>();
        var statuses = new ConcurrentQueue<string>();
        client.Log += log.Enqueue;
        client.StatusChanged += statuses.Enqueue;
        client.Start(Settings(server.Port, "wrong"));
        // FakeServer expects "secret", so the key "wrong" is refused.
        TestSupport.WaitUntil(() => log.Contains("Connection error: Server did not accept connection"));
        Assert.Contains("Нет соединения", statuses);
        Assert.False(client.IsConnected);
        // While disconnected, a scan is dropped and logged rather than queued.
        client.QueueScan("LOST", "ENTER", "line2", "Desk 7");
        Assert.Contains("Dropped scan while disconnected: LOST", log);
        await client.StopAsync();
        Assert.Equal("Остановлен", statuses.Last());
    }

    [Fact]
    public async Task Frames_are_length_prefixed_and_bounded()
    {
        var sendLock = new SemaphoreSlim(1, 1);
        var stream = new MemoryStream();
        await WireProtocol.WriteAsync(stream, new WireMessage { Type = "scan", Value = "Z9" }, sendLock, CancellationToken.None);
        byte[] frame = stream.ToArray();
        // A frame is a 4-byte Int32 length followed by that many bytes.
        Assert.Equal(frame.Length - 4, BitConverter.ToInt32(frame, 0));

        stream.Position = 0;
        Assert.Equal("Z9", (await WireProtocol.ReadAsync(stream, CancellationToken.None))!.Value);
        // The end of the stream at a frame boundary reads as null. A frame cut short throws
        // instead.
        Assert.Null(await WireProtocol.ReadAsync(stream, CancellationToken.None));
        await Assert.ThrowsAsync<EndOfStreamException>(() => WireProtocol.ReadAsync(new MemoryStream(frame, 0, frame.Length - 1), CancellationToken.None));
        // As a little-endian Int32 this length is 2,097,152, and it is refused before any body is
        // read.
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.ReadAsync(new MemoryStream(new byte[] { 0, 0, 0x20, 0 }), CancellationToken.None));
    }
}
