/*
 * Derives a pairing fingerprint as upper-case hex SHA-256 over a fixed prefix, the normalized
 * channel and the trimmed key. Short cuts it to 12 characters, or shows OPEN when it is blank.
 */
using System.Security.Cryptography;
using System.Text;

namespace ScanRepeater.Sender;

internal static class PairingKey
{
    public static string Fingerprint(string? channel, string? key)
    {
        string normalizedChannel = string.IsNullOrWhiteSpace(channel) ? "MAIN" : channel.Trim().ToUpperInvariant();
        string normalizedKey = key?.Trim() ?? "";
        // A blank key yields an empty fingerprint, which Short shows as OPEN.
        if (normalizedKey.Length == 0) return "";
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("SCAN-REPEATER|PAIRING-V1|" + normalizedChannel + "|" + normalizedKey));
        return Convert.ToHexString(bytes);
    }

    public static string Short(string fingerprint) => string.IsNullOrWhiteSpace(fingerprint)
        ? "OPEN"
        : fingerprint[..Math.Min(12, fingerprint.Length)];
}
