namespace BelroRix.Core.Dns;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Production <see cref="IDnsSnapshotStore"/> backed by any
/// <see cref="IKeyValueStore"/>. Keys are <c>dns-snapshot::{iface}</c>.
/// The contract:
/// - Save writes only if no snapshot exists yet (idempotent across apply retries).
/// - Load deserializes the stored row.
/// - Remove deletes.
/// - PurgeStale deletes every snapshot whose interface isn't in the
///   provided "keep" set and returns the count.
/// </summary>
public sealed class KeyValueDnsSnapshotStore(IKeyValueStore kv) : IDnsSnapshotStore
{
    private static string Key(string iface) => "dns-snapshot::" + iface;

    public void Save(string iface, AdapterDnsSettings settings)
    {
        // First write wins. A later Save for the same interface does nothing, so the settings from
        // before the first change survive repeated apply runs.
        if (kv.Get(Key(iface)) is not null) return;
        kv.Set(Key(iface), SnapshotSerializer.Serialize(settings));
    }

    public AdapterDnsSettings Load(string iface) => SnapshotSerializer.Deserialize(kv.Get(Key(iface)));

    public void Remove(string iface) => kv.Delete(Key(iface));

    public int PurgeStale(ISet<string> keepInterfaces)
    {
        var removed = 0;
        // ToArray copies the keys before any delete, so the store is never modified while being
        // enumerated.
        foreach (var k in kv.Keys().Where(k => k.StartsWith("dns-snapshot::", System.StringComparison.Ordinal)).ToArray())
        {
            // Everything after the prefix is the interface name, so names containing "::"
            // round-trip unchanged.
            var iface = k["dns-snapshot::".Length..];
            if (!keepInterfaces.Contains(iface)) { kv.Delete(k); removed++; }
        }
        return removed;
    }
}
