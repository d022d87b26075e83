/*
 * Reads paths and the backend URL from environment variables with fallbacks, picks the stores for
 * DNS snapshots and extension policy by platform, then either runs a one-shot command and exits
 * with 0 or builds a generic host around a single hosted AgentWorker. The worker's whole object
 * graph is built inside the hosted-service factory, so the stores, the dnscrypt process, the
 * captive-portal detector and the coordinator share one set of instances. The `--uninstall` path
 * builds its own DnsActivator over the same snapshot store, so it restores what the running
 * service recorded.
 */
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;
using BelroRix.Core.Configuration;
using BelroRix.Core.Detection;
using BelroRix.Core.Dns;
using BelroRix.Core.Extension;
using BelroRix.Service;
using BelroRix.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// BelroRix.Service — runs the agent (a Windows service on Windows, a console process elsewhere)
// and answers the tray over the BelroRix.ipc pipe.
//   --install    ensures the browser-extension policy and exits
//   --uninstall  restores every adapter with a stored DNS snapshot, removes the policy and exits

static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

// Env treats an empty variable as unset, so a blank BELRORIX_DATA_DIR still falls back to the
// BelroRix folder under CommonApplicationData.
var dataDir = Env("BELRORIX_DATA_DIR")
              ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelroRix");
var proxyDir = Path.Combine(AppContext.BaseDirectory, "dnscrypt-proxy");
var dnscryptExe = Env("BELRORIX_DNSCRYPT_EXE") ?? Path.Combine(proxyDir, "dnscrypt-proxy.exe");
var dnscryptToml = Env("BELRORIX_DNSCRYPT_TOML") ?? Path.Combine(proxyDir, "dnscrypt-proxy.toml");
// The first source with a value wins: the environment variable, then the registry value (Windows
// only), then the built-in default.
var backend = Env("BELRORIX_BACKEND_URL") ?? RegistryBackendUrl() ?? BackendConstants.DefaultBaseUrl;

// The snapshots and the extension policy live in HKLM on Windows, in the registry stand-in elsewhere.
IKeyValueStore keyValues;
IPolicyRegistry policyRegistry;
if (OperatingSystem.IsWindows())
{
    keyValues = new RegistryKeyValueStore();
    policyRegistry = new WindowsPolicyRegistry();
}
else
{
    // A single JsonRegistry serves both roles, so snapshots and policy keys share one
    // registry.json file and one lock.
    var registry = new JsonRegistry(Path.Combine(dataDir, "registry.json"));
    keyValues = registry;
    policyRegistry = registry;
}
var extensionPolicy = Env("BELRORIX_EXTENSION_ID") is { } extensionId
    ? new ExtensionPolicy(policyRegistry, extensionId)
    : new ExtensionPolicy(policyRegistry);

// `--install` is checked first, so passing both flags only installs.
if (args.Contains("--install"))
{
    foreach (var r in extensionPolicy.Ensure()) Console.WriteLine($"{r.KeyPath}: {r.Outcome}");
    return 0;
}

if (args.Contains("--uninstall"))
{
    var activator = new DnsActivator(new NetshNetworkManager(new ProcessCommandRunner()), new KeyValueDnsSnapshotStore(keyValues), Console.WriteLine);
    // The matching keys are copied to a list before any restore runs, so the set being walked is
    // fixed even if restoring edits the store; the prefix is cut off, so "dns-snapshot::Ethernet"
    // passes "Ethernet".
    foreach (var key in keyValues.Keys().Where(k => k.StartsWith("dns-snapshot::", StringComparison.Ordinal)).ToList())
        await activator.RestoreAsync(key["dns-snapshot::".Length..]);
    foreach (var r in extensionPolicy.Remove()) Console.WriteLine($"{r.KeyPath}: {r.Outcome}");
    return 0;
}

var builder = Host.CreateApplicationBuilder(args);
// Outside a Windows service, AddWindowsService has no effect, so the same host also runs as a
// console process.
builder.Services.AddWindowsService(o => o.ServiceName = "BelroRix");
builder.Services.AddHostedService(sp =>
{
    var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("BelroRix");
    void Trace(string line) => log.LogDebug("{Line}", line);
    var lines = new ProxyLineClassifier();
    void ProxyLine(string line)
    {
        // The classifier is shared by every ProxyLine call, and the lock serialises access to it;
        // lines it judges routine repeats are dropped before logging.
        lock (lines)
            if (lines.IsRoutineRepeat(line)) return;
        log.LogInformation("{Line}", line);
    }

    var ids = new JsonDeviceIdentityStore(dataDir);
    var prot = new JsonProtectionStateStore(dataDir);
    var sys = new SystemInfoProvider();
    var api = new BackendClient();
    var registrar = new DeviceRegistrar(api, new NativeAuthClient(), sys, ids, prot);
    var nics = new NetworkInterfaceProvider();
    var proxy = new DnscryptProcess(dnscryptExe, dnscryptToml, ProxyLine, nics);
    var captive = new CaptivePortalDetector(new HttpClientProbe(new HttpClient { Timeout = TimeSpan.FromSeconds(5) }),
        Env("BELRORIX_CAPTIVE_HTTPS_URL"), Env("BELRORIX_CAPTIVE_HTTP_URL"), Trace, new TlsProbe());
#pragma warning disable CA1416 // DnsClient resolves TXT off Windows too
    // This activator reports through Trace, the debug log, while the uninstall one writes to the
    // console.
    var applier = new ProtectionApplier(
        new DnsActivator(new NetshNetworkManager(new ProcessCommandRunner()), new KeyValueDnsSnapshotStore(keyValues), Trace),
        proxy, captive, nics, new DnsClientTxtResolver(), Env("BELRORIX_INTERNAL_DNS_DOMAIN"), Trace);
#pragma warning restore CA1416
    var status = new AgentStatusHolder();
    var coordinator = new AgentCoordinator(api, ids, applier, sys, prot, status, Trace);
    var autoRegistrar = new AutoRegistrar(ids, registrar, backend, new FilePendingRegistrationStore(dataDir));
    log.LogInformation("data {DataDir}, backend {Backend}, proxy {Exe}", dataDir, backend, dnscryptExe);
    return new AgentWorker(coordinator, autoRegistrar, registrar, applier, proxy, ids, prot, sys, status, backend, log);
});
await builder.Build().RunAsync();
return 0;

// As the tray resolves it: HKLM\SOFTWARE\BelroRix BackendBaseUrl on Windows.
static string? RegistryBackendUrl()
{
    // Off Windows there is no registry to consult, so the caller moves on to the default URL.
    if (!OperatingSystem.IsWindows()) return null;
    try
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BelroRix");
        return key?.GetValue("BackendBaseUrl") is string v && !string.IsNullOrWhiteSpace(v) ? v : null;
    }
    catch
    {
        // Any failure opening or reading the key is treated as no value, so startup falls through
        // to the default URL.
        return null;
    }
}
