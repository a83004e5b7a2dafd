using System.Buffers.Binary;
using System.Text.Json;

namespace ScanRepeater.Sender.Protocol;

/// <summary>
/// Serialized with web defaults, so names are camelCase on the wire and matched case-insensitively
/// on read.
/// </summary>
internal sealed class WireMessage
{
    public string Type { get; set; } = "";
    public string? Id { get; set; }
    public string? Role { get; set; }
    public string? KeyFingerprint { get; set; }
    public string? ClientId { get; set; }
    public string? Name { get; set; }
    public string? Channel { get; set; }
    public string? Value { get; set; }
    public string? Suffix { get; set; }
    public string? Source { get; set; }
    public string? SourceClientId { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
}

internal static class WireProtocol
{
    /// <summary>
    /// Caps an incoming frame at 1 MiB. Non-positive or larger lengths are rejected before the
    /// buffer is allocated.
    /// </summary>
    private const int MaxPayload = 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<WireMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // Null only when the stream ends cleanly between frames. Ending inside a frame throws
        // EndOfStreamException.
        if (!await ReadExactOrEofAsync(stream, header, cancellationToken)) return null;
        // Each frame is a 4-byte little-endian length followed by UTF-8 JSON. For example, header
        // bytes 7B 00 00 00 announce 123 payload bytes.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxPayload) throw new InvalidDataException($"Invalid frame length: {length}");
        var payload = new byte[length];
        if (!await ReadExactOrEofAsync(stream, payload, cancellationToken)) throw new EndOfStreamException();
        return JsonSerializer.Deserialize<WireMessage>(payload, JsonOptions) ?? throw new InvalidDataException("Invalid JSON payload");
    }

    public static async Task WriteAsync(Stream stream, WireMessage message, SemaphoreSlim sendLock, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        // Header and payload go out under one lock so concurrent writers cannot interleave frames.
        // Serializing happens before the wait to keep the lock short.
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await stream.WriteAsync(header, cancellationToken);
            await stream.WriteAsync(payload, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        finally { sendLock.Release(); }
    }

    private static async Task<bool> ReadExactOrEofAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken);
            if (n == 0)
            {
                // No bytes of this buffer were read, so the stream ended on a boundary.
                if (offset == 0) return false;
                throw new EndOfStreamException();
            }
            offset += n;
        }
        return true;
    }
}
