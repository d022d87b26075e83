using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;

namespace BelroRix.Core.Agent;

/// <summary>The agent's state as JSON files in its data directory.</summary>
internal static class JsonFile
{
    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    /// <summary>Written beside and moved into place, so a reader never sees half a file.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>The device record in <c>device.json</c>.</summary>
public sealed class JsonDeviceIdentityStore(string dataDir) : IDeviceIdentityStore
{
    private readonly string _path = Path.Combine(dataDir, "device.json");

    public DeviceIdentity? Load() => JsonFile.Read<DeviceIdentity>(_path);

    public void Save(DeviceIdentity identity) => JsonFile.Write(_path, identity);

    public void Clear() => File.Delete(_path);
}

/// <summary>The protection toggle and the backend's toggle policy in <c>protection.json</c>:
/// protection on and <see cref="AppTogglePolicy.None"/> until set.</summary>
public sealed class JsonProtectionStateStore(string dataDir) : IProtectionStateStore
{
    private sealed record State(bool ProtectionEnabled, AppTogglePolicy Policy);

    private readonly string _path = Path.Combine(dataDir, "protection.json");
    private readonly object _gate = new();

    private State Current => JsonFile.Read<State>(_path) ?? new State(true, AppTogglePolicy.None);

    public bool IsProtectionEnabled => Current.ProtectionEnabled;

    public AppTogglePolicy Policy => Current.Policy;

    public void SetProtectionEnabled(bool enabled)
    {
        lock (_gate) JsonFile.Write(_path, Current with { ProtectionEnabled = enabled });
    }

    public void SetPolicy(AppTogglePolicy policy)
    {
        lock (_gate) JsonFile.Write(_path, Current with { Policy = policy });
    }
}

/// <summary>The <c>pending-token</c> file the installer drops in the data directory.</summary>
public sealed class FilePendingRegistrationStore(string dataDir) : IPendingRegistrationStore
{
    private readonly string _path = Path.Combine(dataDir, "pending-token");

    public string? Read() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Clear() => File.Delete(_path);
}

public sealed class SystemInfoProvider : ISystemInfoProvider
{
    public string Hostname => Environment.MachineName;

    /// <summary>The MAC address of the first up, non-loopback adapter, as AA-BB-CC-DD-EE-FF.</summary>
    public string MacAddress =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))))
            .FirstOrDefault() ?? "";

    public string OsVersion => Environment.OSVersion.VersionString;

    /// <summary>The running program's informational version without its "+metadata".</summary>
    public string AgentVersion
    {
        get
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(SystemInfoProvider).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? asm.GetName().Version?.ToString() ?? "0.0.0";
            return info.Split('+')[0];
        }
    }
}
