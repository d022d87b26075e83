// Stand-in for dnscrypt-proxy, which is not packaged for Debian here. Started as the real one is,
// `dnscrypt-proxy -config <toml>`, it reads what DnscryptConfigBuilder writes (listen_addresses,
// server_names and their static DoH stamps), probes each upstream with a DNS query and logs
// "live servers: N" (again every 10 s), then answers UDP queries on the listen addresses by
// forwarding each over DoH (RFC 8484 POST to the stamp's host and path, dialing the stamp's pinned
// address, the certificate validated for the host) and returning the upstream's reply.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

var configPath = args.SkipWhile(a => a != "-config").Skip(1).FirstOrDefault() ?? "dnscrypt-proxy.toml";
var lines = File.ReadAllLines(configPath);

List<string> ListSetting(string key) =>
    lines.Where(l => l.TrimStart().StartsWith(key + " ")).SelectMany(l => Regex.Matches(l, "'([^']*)'").Select(m => m.Groups[1].Value)).ToList();

// [static.'name'] followed by stamp = 'sdns://...'
var stamps = new Dictionary<string, string>();
string? section = null;
foreach (var line in lines.Select(l => l.Trim()))
{
    var header = Regex.Match(line, @"^\[static\.'([^']+)'\]$");
    if (header.Success) section = header.Groups[1].Value;
    else if (section is not null && Regex.Match(line, @"^stamp\s*=\s*'([^']+)'") is { Success: true } s) stamps[section] = s.Groups[1].Value;
}

var upstreams = ListSetting("server_names").Where(stamps.ContainsKey).Select(n => Upstream.FromStamp(n, stamps[n])).ToList();
var live = new List<Upstream>();
Log($"dnscrypt-proxy stand-in: {upstreams.Count} configured server(s) from {configPath}");

foreach (var listen in ListSetting("listen_addresses"))
{
    try
    {
        var udp = new UdpClient(IPEndPoint.Parse(listen));
        _ = ServeAsync(udp);
        Log($"Now listening to {listen} [UDP]");
    }
    catch (SocketException ex) { Log($"[ERROR] listen {listen}: {ex.Message}"); }
}

while (true)
{
    var results = await Task.WhenAll(upstreams.Select(async u => (u, ok: await u.ProbeAsync())));
    lock (live) { live.Clear(); live.AddRange(results.Where(r => r.ok).Select(r => r.u)); }
    Log($"live servers: {results.Count(r => r.ok)}");
    await Task.Delay(TimeSpan.FromSeconds(10));
}

async Task ServeAsync(UdpClient udp)
{
    while (true)
    {
        var request = await udp.ReceiveAsync();
        _ = Task.Run(async () =>
        {
            Upstream[] candidates;
            lock (live) candidates = live.Concat(upstreams.Except(live)).ToArray();
            foreach (var upstream in candidates)
            {
                try
                {
                    var reply = await upstream.ExchangeAsync(request.Buffer);
                    await udp.SendAsync(reply, request.RemoteEndPoint);
                    return;
                }
                catch (Exception ex) { Log($"[ERROR] {upstream.Name}: {ex.Message}"); }
            }
        });
    }
}

static void Log(string message) => Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");

sealed class Upstream
{
    private readonly HttpClient _http;
    private readonly Uri _url;
    public string Name { get; }

    private Upstream(string name, string host, string path, string? pinned)
    {
        Name = name;
        _url = new Uri($"https://{host}{path}");
        var handler = new SocketsHttpHandler
        {
            // Dial the pinned address; TLS (SNI and the certificate check) still uses the host.
            ConnectCallback = async (ctx, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(pinned is null ? ctx.DnsEndPoint : IPEndPoint.Parse(pinned), ct);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch { socket.Dispose(); throw; }
            },
            SslOptions = { RemoteCertificateValidationCallback = Validate },
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
    }

    private bool Validate(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) && cert is not null)
        {
            var names = new X509Certificate2(cert).Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .SelectMany(e => e.EnumerateDnsNames().Concat(e.EnumerateIPAddresses().Select(a => a.ToString())));
            Console.WriteLine($"[ERROR] [{Name}] x509: certificate is valid for {string.Join(", ", names)}, not {_url.Host}");
        }
        return errors == SslPolicyErrors.None;
    }

    /// <summary>A DoH stamp (protocol 0x02): props, address, hashes, host, path.</summary>
    public static Upstream FromStamp(string name, string stamp)
    {
        var b64 = stamp["sdns://".Length..].Replace('-', '+').Replace('_', '/');
        var data = Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '='));
        if (data[0] != 0x02) throw new NotSupportedException($"{name}: only DoH stamps are supported");
        var pos = 9;
        string Next() { var len = data[pos] & 0x7F; var s = Encoding.ASCII.GetString(data, pos + 1, len); pos += 1 + len; return s; }
        var addr = Next();
        while ((data[pos] & 0x80) != 0) Next();   // hashes: a set of length-prefixed values
        Next();
        var host = Next();
        var path = Next();
        return new Upstream(name, host, path, addr.Length == 0 ? null : addr);
    }

    public async Task<byte[]> ExchangeAsync(byte[] query)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new ByteArrayContent(query),
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Asks for the root's NS records; any well-formed reply counts as live.</summary>
    public async Task<bool> ProbeAsync()
    {
        try
        {
            var reply = await ExchangeAsync(new byte[] { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 1 });
            return reply.Length >= 12 && (reply[2] & 0x80) != 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NOTICE] [{Name}] probe failed: {ex.GetBaseException().Message}");
            return false;
        }
    }
}
