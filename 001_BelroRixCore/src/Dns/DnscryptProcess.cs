using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using BelroRix.Core.Detection;
using Microsoft.Win32;

namespace BelroRix.Core.Dns;

/// <summary>
/// Owns at most one dnscrypt-proxy child at a time; every start, stop and reload goes through a
/// single gate so two callers never launch or kill concurrently.
/// </summary>
public sealed class DnscryptProcess : IDnscryptProcess, IDisposable
{
    /// <summary>
    /// Readiness comes only from the proxy's own "live servers: N" log line; any N of one or more
    /// counts as ready.
    /// </summary>
    private static readonly Regex LiveServersRegex = new(@"live servers:\s*(\d+)", RegexOptions.Compiled);

    private readonly string _exePath;
    private readonly string _configPath;
    private readonly Action<string>? _onProxyLine;
    private readonly INetworkInterfaceProvider? _nics;
    private readonly SemaphoreSlim _gate = new(1, 1);   // serializes Start / Stop / Reload
    private Process? _process;
    private volatile bool _intentionalStop;
    private volatile bool _upstreamReady;
    private volatile string? _lastUpstreamError;
    private volatile IReadOnlyList<string> _currentUpstreamIps = Array.Empty<string>();
    private bool _disposed;

    public event EventHandler? UnexpectedExit;
    public bool IsUpstreamReady => _upstreamReady;
    public string? LastUpstreamError => _lastUpstreamError;
    public IReadOnlyList<string> CurrentUpstreamIps => _currentUpstreamIps;

    public DnscryptProcess(string exePath, string configPath, Action<string>? onProxyLine = null,
        INetworkInterfaceProvider? nics = null)
    {
        _exePath = exePath;
        _configPath = configPath;
        _onProxyLine = onProxyLine;
        _nics = nics;

        // Invalidate readiness on suspend/resume — wake holds reset the radio
        // interface, which kills established QUIC sessions.
        if (OperatingSystem.IsWindows())
        {
            try { SystemEvents.PowerModeChanged += OnPowerModeChanged; } catch { /* no session message pump; ignore */ }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
        {
            _upstreamReady = false;
        }
    }

    public bool IsRunning => _process is { HasExited: false };

    public async Task StartAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default)
    {
        // Cancellation here throws before the gate is taken, so the finally never releases a gate
        // this call does not hold.
        await _gate.WaitAsync(ct);
        try
        {
            // Starting while a child is alive is a no-op; new settings only take effect through
            // ReloadAsync.
            if (IsRunning) return;
            // A child that exited on its own is still held; release it before the new one replaces it.
            KillAndCleanup();

            // A supervised proxy that survived the previous session still owns
            // port 53, so the new instance would die with "bind: Only one usage
            // of each socket address". Only processes from this install's own
            // binary are touched — a foreign resolver manager is left alone.
            KillStaleOwnProxies();

            // The config is rewritten on every start, so the proxy always reads the addresses
            // chosen in this call.
            await WriteConfigAsync(dohUrl, pinnedAddresses, ct);

            var psi = new ProcessStartInfo(_exePath, $"-config \"{_configPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            // Flags are reset before the process exists, so an exit event from the new child is
            // never mistaken for an intentional stop.
            _intentionalStop = false;
            _upstreamReady = false;
            _lastUpstreamError = null;
            _process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start dnscrypt-proxy");
            _process.EnableRaisingEvents = true;
            _process.Exited += OnProcessExited;
            // Both streams feed the same handler, so readiness and certificate errors are found
            // whichever stream the proxy logs to.
            _process.ErrorDataReceived += (_, e) => HandleProxyLine(e.Data);
            _process.OutputDataReceived += (_, e) => HandleProxyLine(e.Data);
            // Redirected streams must be drained, or the child can block once a pipe buffer fills.
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReloadAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct = default)
    {
        // Stop and start each take the gate separately, so another caller can slip in between
        // them; StartAsync then returns early if a proxy is already running.
        await StopAsync();
        await StartAsync(dohUrl, pinnedAddresses, ct);
    }

    /// <summary>Stops the proxy. Serialized per-call; concurrent Stop() is safe.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            KillAndCleanup();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate, so it must not race a pending Start or Stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (OperatingSystem.IsWindows())
        {
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        }
        KillAndCleanup();
        _gate.Dispose();
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Readiness always drops on exit; only an exit not triggered by our own stop is reported.
        _upstreamReady = false;
        if (_intentionalStop) return;
        UnexpectedExit?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Caller must hold the gate or be disposing. The stop flag is set and the Exited handler
    /// detached before the kill, so killing the child never raises UnexpectedExit.
    /// </summary>
    private void KillAndCleanup()
    {
        _intentionalStop = true;
        _upstreamReady = false;
        _currentUpstreamIps = Array.Empty<string>();

        if (_process is not null)
        {
            _process.Exited -= OnProcessExited;
        }

        if (_process is { HasExited: false })
        {
            // A kill that fails or a child that outlives the 5 s wait is ignored; the handle is
            // released regardless.
            try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch { }
        }

        _process?.Dispose();
        _process = null;
    }
    private void HandleProxyLine(string? line)
    {
        if (line is null) return;
        var m = LiveServersRegex.Match(line);
        if (m.Success && int.TryParse(m.Groups[1].Value, out var live))
        {
            // A later line reporting zero live servers clears readiness again.
            _upstreamReady = live >= 1;
        }

        if (DohUpstreamError.TryParseTlsCertMismatch(line, out var certError))
        {
            // Only the latest mismatch is kept; it is cleared again only by the next start.
            _lastUpstreamError = certError;
        }

        _onProxyLine?.Invoke(line);
    }

    /// <summary>
    /// Kills dnscrypt-proxy processes that are NOT our tracked child but run
    /// from our install directory — stale instances left by a prior session
    /// that still own port 53. Foreign resolver managers (other vendors' paths)
    /// are left alone.
    /// </summary>
    private void KillStaleOwnProxies()
    {
        string exeFull;
        try { exeFull = Path.GetFullPath(_exePath); }
        catch { return; }

        foreach (var p in Process.GetProcessesByName("dnscrypt-proxy"))
        {
            try
            {
                string? path = null;
                // Processes whose path cannot be read are never killed, since they cannot be shown
                // to come from this binary.
                try { path = p.MainModule?.FileName; } catch { /* access denied for higher-privileged procs */ }
                if (path is not null &&
                    string.Equals(Path.GetFullPath(path), exeFull, StringComparison.OrdinalIgnoreCase))
                {
                    _onProxyLine?.Invoke($"[dnscrypt-proxy] killing stale orphan PID {p.Id} ({path})");
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(2000);
                }
            }
            catch { /* already exited or unkillable — leave it */ }
            finally { p.Dispose(); }
        }
    }

    private async Task WriteConfigAsync(string dohUrl, IReadOnlyList<string> pinnedAddresses, CancellationToken ct)
    {
        // Explicitly pinned addresses win; without any, the DoH host is resolved here.
        var pinned = ParseAddresses(pinnedAddresses);

        // Name resolution happens only when no usable address was supplied and the URL parses as
        // absolute.
        if (pinned.Count == 0 && Uri.TryCreate(dohUrl, UriKind.Absolute, out var dohUri))
        {
            try
            {
                var addrs = await System.Net.Dns.GetHostAddressesAsync(dohUri.Host, ct);
                pinned = addrs.ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation propagates; any other resolution failure falls
                // through with no pinned addresses.
                _onProxyLine?.Invoke($"[dnscrypt-proxy] address pin fallback failed for {dohUri.Host}: {ex.Message}");
            }
        }

        // Filter v4/v6 by this machine's actual platform stack.
        var includeIpv6 = _nics?.HasGlobalIpv6() ?? true;
        var effective = DnscryptConfigBuilder.EffectiveAddresses(pinned, includeIpv6);
        // Published before the config is written, so callers see the addresses the proxy is about
        // to use.
        _currentUpstreamIps = effective.Select(a => a.ToString()).ToArray();

        var toml = DnscryptConfigBuilder.Build(dohUrl, "belrorix-doh", effective, true);

        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        await File.WriteAllTextAsync(_configPath, toml, ct);
    }

    private static List<IPAddress> ParseAddresses(IReadOnlyList<string> raw)
    {
        var list = new List<IPAddress>();
        foreach (var s in raw)
        {
            // Tolerate CIDR suffixes like "203.0.113.0/24" — strip the prefix length.
            if (string.IsNullOrWhiteSpace(s)) continue;
            var head = s.Split('/')[0].Trim();
            if (IPAddress.TryParse(head, out var ip)) list.Add(ip);
        }
        return list;
    }
}
