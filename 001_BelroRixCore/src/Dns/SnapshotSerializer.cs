/*
 * Converts AdapterDnsSettings to and from JSON. Reading accepts separate IsDhcpV4/IsDhcpV6 flags
 * or a single IsDhcp flag for both families, and anything missing becomes an empty list or DHCP.
 */
using System.Text.Json;

namespace BelroRix.Core.Dns;

public static class SnapshotSerializer
{
    public static string Serialize(AdapterDnsSettings s) => JsonSerializer.Serialize(s);

    public static AdapterDnsSettings Deserialize(string json)
    {
        // Null or empty input returns null even though the return type is non-nullable, so callers
        // must check for it.
        if (string.IsNullOrEmpty(json))
            return null!;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var ipv4 = ReadStringArray(root, "Ipv4Dns");
        var ipv6 = ReadStringArray(root, "Ipv6Dns");

        bool dhcpV4;
        bool dhcpV6;
        // Both per-family flags must be present. If only one is, the single IsDhcp flag is used
        // instead, and GetBoolean throws on a non-boolean value.
        if (root.TryGetProperty("IsDhcpV4", out var v4) && root.TryGetProperty("IsDhcpV6", out var v6))
        {
            dhcpV4 = v4.GetBoolean();
            dhcpV6 = v6.GetBoolean();
        }
        else if (root.TryGetProperty("IsDhcp", out var legacy) &&
                 (legacy.ValueKind == JsonValueKind.True || legacy.ValueKind == JsonValueKind.False))
        {
            dhcpV4 = dhcpV6 = legacy.GetBoolean();
        }
        else
        {
            dhcpV4 = dhcpV6 = true;
        }

        return new AdapterDnsSettings(ipv4, ipv6, dhcpV4, dhcpV6);
    }

    private static List<string> ReadStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList();
    }
}
