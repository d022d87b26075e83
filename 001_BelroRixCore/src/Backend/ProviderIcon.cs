namespace BelroRix.Core.Backend;

/// <summary>
/// Decodes provider-icon payloads served from the v1 <c>GET /auth/providers</c> endpoint.
/// Icons are expected as typed <c>data:image/...;base64,XXXX</c> URLs; bare base64 literals
/// are rejected rather than decoded.
/// </summary>
public static class ProviderIcon
{
    private static readonly string[] SupportedMediaTypes =
    [
        "image/png", "image/jpeg", "image/gif", "image/bmp", "image/x-icon", "image/tiff",
    ];

    private const string Scheme = "data:";

    /// <summary>
    /// Decodes a typed <c>data:&lt;media-type&gt;[;params];base64,&lt;b64&gt;</c> icon. Returns
    /// <c>false</c> (caller falls back to the placeholder glyph) for any other shape —
    /// bare base64 literal, empty, malformed, separator-only, or an unrecognised image
    /// media type. Extra parameters between the media type and <c>base64</c> are allowed:
    /// <c>data:image/png;charset=utf-8;base64,XXXX</c> is as valid as <c>data:image/png;base64,XXXX</c>.
    /// </summary>
    public static bool TryDecode(string? iconUrl, out byte[]? bytes)
    {
        bytes = null;
        if (string.IsNullOrWhiteSpace(iconUrl))
            return false;

        var value = iconUrl.Trim();
        if (!value.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return false;

        var commaIdx = value.IndexOf(',');
        if (commaIdx < 0)
            return false;

        // Only the text between "data:" and the first comma is split, so
        // "data:image/png;base64,AAAA" gives ["image/png", "base64"]. Fewer than two entries means
        // the media type or the base64 marker is missing.
        var header = value[Scheme.Length..commaIdx].Split(';', StringSplitOptions.TrimEntries);
        if (header.Length < 2)
            return false;
        if (!header[^1].Equals("base64", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!SupportedMediaTypes.Contains(header[0], StringComparer.OrdinalIgnoreCase))
            return false;

        var b64 = value[(commaIdx + 1)..];
        if (b64.Length == 0)
            return false;

        // This is an upper bound on the decoded size: each 4 characters decode to at most 3 bytes,
        // rounded up, so 10 characters reserve 9 bytes.
        Span<byte> buffer = new byte[(b64.Length + 3) / 4 * 3];
        // Invalid base64 and a payload that decodes to zero bytes both count as failure.
        if (!Convert.TryFromBase64String(b64, buffer, out var written) || written == 0)
            return false;

        bytes = buffer[..written].ToArray();
        return true;
    }
}
