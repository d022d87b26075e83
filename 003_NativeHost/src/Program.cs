using System.Net.Http;
using BelroRix.Core.Dns;
using BelroRix.NativeHost;

// BelroRix.NativeHost — the native-messaging host the browser extension spawns.
//
// Reads BelroRix.Core.Dns.DnscryptConfigReader's REAL resolver endpoint from
// dnscrypt-proxy.toml and builds ONE `EdeLookupClient` used both by the long-live
// native-messaging server loop and by the one-shot `--query <domain>` CLI.

var client = new EdeLookupClient(BuildTransport());

// ── CLI: one-shot query from the command line ────────────────────────────────
if (args.Length >= 2 && args[0] == "--query")
{
    // Only args[1] is looked up; any further arguments are ignored, and the record type is always
    // A.
    var spikeVerdict = client.Lookup(args[1], "A");
    Console.WriteLine(EdeVerdictJson.Serialize(spikeVerdict, true));
    return 0;
}

// Reached only when "--query" comes without a domain, because the branch above takes every case
// with two or more arguments.
if (args.Length >= 1 && args[0] == "--query")
{
    Console.Error.WriteLine("usage: BelroRix.NativeHost [--query <domain>]");
    return 2;
}

// ── Long-live native-messaging server loop (stdin → stdout) ───────────────────
using Stream stdin = Console.OpenStandardInput();
using Stream stdout = Console.OpenStandardOutput();
// Serve returns only on a clean end of input or a bad frame, so exit code 0 covers both.
NativeHostServer.Serve(stdin, stdout, client);
return 0;

/// <summary>
/// Build the one transport both the long-live loop and the `--query` CLI use:
/// read the REAL resolver endpoint from `dnscrypt-proxy.toml` via
/// `DnscryptConfigReader.TryReadDohEndpoint` (DoH first, falling back to plain
/// UDP/53 on a transport failure) and use plain UDP/53 alone on an unreadable
/// file or a missing endpoint.
/// </summary>
static IDnsTransport BuildTransport()
{
    // The environment variable overrides the default path, which is resolved relative to the
    // executable's directory, not the working directory.
    var tomlPath = Environment.GetEnvironmentVariable("BELRORIX_DNSCRYPT_TOML")
                  ?? Path.GetFullPath(Path.Combine(
                        AppContext.BaseDirectory,
                        "..", "service", "dnscrypt-proxy", "dnscrypt-proxy.toml"));

    try
    {
        // The plain UDP transport is the fallback inside the DoH path and also the only transport
        // when the file is absent or holds no DoH endpoint.
        if (File.Exists(tomlPath) && DnscryptConfigReader.TryReadDohEndpoint(File.ReadAllText(tomlPath), out var dohEndpoint))
            return new FallbackDnsTransport(new DohDnsTransport(dohEndpoint), new UdpDnsTransport());
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        // Stay tolerant of a transiently-unreadable file — don't let an install
        // or UAC flap kill the whole host loop.
    }

    // Also reached after an IO or access error; any other exception from reading or parsing
    // propagates and stops startup.
    return new UdpDnsTransport();
}
