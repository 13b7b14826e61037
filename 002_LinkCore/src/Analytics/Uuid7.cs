using System.Text.Json.Nodes;
namespace Link.Core.Analytics;
/// <summary>Generates version-7 (timestamp-ordered) UUIDs.</summary>
public static class Uuid7
{
    /// <summary>
    /// 48 bits of Unix-millisecond time followed by random bits, with the version and
    /// variant bits set.
    /// </summary>
    public static Guid New(DateTimeOffset? now = null)
    {
        Span<byte> b = stackalloc byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(b);
        var ms = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // Writes the low 48 bits of the millisecond count big-endian into bytes 0 to 5, so byte
        // order follows time order.
        for (var i = 0; i < 6; i++) b[i] = (byte)(ms >> (8 * (5 - i)));
        // High nibble of byte 6 becomes 7, the version; byte 8 gets the 10xx variant bits.
        b[6] = (byte)((b[6] & 0x0F) | 0x70);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        return new Guid(b, bigEndian: true);
    }

    public static string NewString(DateTimeOffset? now = null) => New(now).ToString("D");
}
