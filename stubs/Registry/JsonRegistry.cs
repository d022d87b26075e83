// Stand-in for the Windows registry (HKLM), for the service off Windows: one JSON file of keys,
// each holding named string values. It serves both IKeyValueStore (the DNS snapshots, under the
// key RegistryKeyValueStore uses) and IPolicyRegistry (the browser-extension policy keys).
using System.Text.Json;
using BelroRix.Core.Dns;
using BelroRix.Core.Extension;

namespace BelroRix.Stubs;

public sealed class JsonRegistry(string path) : IKeyValueStore, IPolicyRegistry
{
    private const string SnapshotsKey = @"SOFTWARE\BelroRix\Snapshots";
    private readonly object _gate = new();

    private Dictionary<string, Dictionary<string, string>> Load() =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))!
            : new();

    private void Change(Action<Dictionary<string, Dictionary<string, string>>> edit)
    {
        lock (_gate)
        {
            var keys = Load();
            edit(keys);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public IReadOnlyDictionary<string, string> ReadValues(string keyPath)
    {
        lock (_gate) return Load().GetValueOrDefault(keyPath) ?? new Dictionary<string, string>();
    }

    public void SetValue(string keyPath, string name, string value) =>
        Change(keys => (keys.TryGetValue(keyPath, out var values) ? values : keys[keyPath] = new())[name] = value);

    public void DeleteValue(string keyPath, string name) =>
        Change(keys => keys.GetValueOrDefault(keyPath)?.Remove(name));

    public string? Get(string key) => ReadValues(SnapshotsKey).GetValueOrDefault(key);

    public void Set(string key, string value) => SetValue(SnapshotsKey, key, value);

    public void Delete(string key) => DeleteValue(SnapshotsKey, key);

    public IEnumerable<string> Keys() => ReadValues(SnapshotsKey).Keys.ToArray();
}
