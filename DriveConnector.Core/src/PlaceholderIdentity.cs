/*
 * Serializes a key, ETag, modification time, size and directory flag as compact JSON under
 * one-letter property names, kept within IdentityMaxBytes (4096) bytes. TryParse reverses this
 * from a span, or from a native pointer and length, and returns null instead of throwing for empty
 * or malformed data.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriveConnector.Core;

public sealed class PlaceholderIdentity
{
    [JsonPropertyName("k")]
    public string Key { get; set; } = "";

    [JsonPropertyName("e")]
    public string? ETag { get; set; }

    [JsonPropertyName("m")]
    public DateTimeOffset LastModified { get; set; }

    [JsonPropertyName("s")]
    public long Size { get; set; }

    [JsonPropertyName("d")]
    public bool IsDirectory { get; set; }

    public byte[] ToBytes()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        if (bytes.Length > AppConstants.IdentityMaxBytes)
        {
            // Only the ETag is shortened, to 32 characters, and this changes the instance itself;
            // a key too long to fit still throws below.
            ETag = ETag?.Length > 32 ? ETag[..32] : ETag;
            bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        }

        if (bytes.Length > AppConstants.IdentityMaxBytes)
        {
            throw new InvalidOperationException("Placeholder identity exceeds 4 KB.");
        }

        return bytes;
    }

    public static PlaceholderIdentity? TryParse(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<PlaceholderIdentity>(data.ToArray());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static PlaceholderIdentity? TryParse(nint ptr, uint length)
    {
        if (ptr == nint.Zero || length == 0)
        {
            return null;
        }

        // The native bytes are copied first so parsing does not depend on the caller's buffer
        // staying valid.
        var copy = new byte[length];
        Marshal.Copy(ptr, copy, 0, (int)length);
        return TryParse(copy);
    }

    public override string ToString() => Encoding.UTF8.GetString(ToBytes());
}
