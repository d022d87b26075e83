using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace BelroRix.Core.Dns;

[SupportedOSPlatform("windows")]
public sealed class RegistryKeyValueStore : IKeyValueStore
{
    private const string SubKey = @"SOFTWARE\BelroRix\Snapshots";

    // Backup of every stored snapshot, kept under C:\ProgramData\BelroRix so the
    // captured DNS survives losing HKLM\SOFTWARE\BelroRix. The file is loaded on
    // construction; Get writes a value back into the registry when the registry
    // lost it.
    private static readonly string BackupPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelroRix", "state.json");

    private readonly Dictionary<string, string> _cache;
    private readonly object _gate = new();

    /// <summary>
    /// A missing or unreadable backup file yields an empty cache, so construction does not throw.
    /// </summary>
    public RegistryKeyValueStore()
    {
        _cache = LoadFromFile();
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            // The file is written before the registry; if the registry write throws, the backup
            // still holds the value.
            _cache[key] = value;
            SaveToFile();

            using var key2 = Registry.LocalMachine.CreateSubKey(SubKey);
            key2.SetValue(key, value, RegistryValueKind.String);
        }
    }

    public string? Get(string key)
    {
        lock (_gate)
        {
            using var key2 = Registry.LocalMachine.OpenSubKey(SubKey);
            // The registry wins over the cache whenever it holds a string, even if the two
            // disagree.
            if (key2?.GetValue(key) is string s)
                return s;

            if (_cache.TryGetValue(key, out var cached))
            {
                using var key3 = Registry.LocalMachine.CreateSubKey(SubKey);
                key3.SetValue(key, cached, RegistryValueKind.String);
                return cached;
            }

            return null;
        }
    }

    public void Delete(string key)
    {
        lock (_gate)
        {
            // The file is saved only when the cache held the key; the registry value is deleted
            // either way, unless the backup cannot be rewritten: it would bring the key back on the
            // next start, so then nothing is deleted and the failure is thrown.
            if (_cache.Remove(key, out var removed) && !SaveToFile())
            {
                _cache[key] = removed;
                throw new IOException($"Could not rewrite {BackupPath}; '{key}' was not deleted.");
            }

            using var key2 = Registry.LocalMachine.OpenSubKey(SubKey, writable: true);
            key2?.DeleteValue(key, throwOnMissingValue: false);
        }
    }

    public IEnumerable<string> Keys()
    {
        lock (_gate)
        {
            // The result is the union of backup and registry names, so a key held in only one
            // store is still listed.
            var names = new HashSet<string>(_cache.Keys, StringComparer.Ordinal);
            using var key = Registry.LocalMachine.OpenSubKey(SubKey);
            if (key is not null)
                foreach (var name in key.GetValueNames())
                    names.Add(name);
            return names.ToArray();
        }
    }

    private static Dictionary<string, string> LoadFromFile()
    {
        try
        {
            if (!File.Exists(BackupPath))
                return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BackupPath))
                   ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private bool SaveToFile()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!);
            // Set goes on after a failed write, leaving the registry as the only copy.
            File.WriteAllText(BackupPath, JsonSerializer.Serialize(_cache));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
