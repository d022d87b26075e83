namespace BelroRix.Core.Detection;

// When standard access works the server handshakes TLS as the name it was asked
// for; behind a portal the interceptor terminates TLS itself (or redirects the
// https URL to a TLS-free page, so the handshake fails too).
public sealed class CaptivePortalDetector
{
    private readonly IHttpProbe _probe;
    private readonly ITlsProbe? _tls;
    private readonly string _httpsUrl;
    private readonly string _httpUrl;
    private readonly Action<string>? _log;
    private bool _dormantNoted;

    public CaptivePortalDetector(IHttpProbe probe, string? httpsUrl = null, string? httpUrl = null,
        Action<string>? log = null, ITlsProbe? tls = null)
    {
        _probe = probe;
        _tls = tls;
        _httpsUrl = httpsUrl ?? "https://captive-check.example/";
        _httpUrl = httpUrl ?? "http://captive-check.example/";
        _log = log;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsForceCaptiveFlagSet()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BelroRix");
            var v = key?.GetValue("ForceCaptivePortal") as int? ?? 0;
            return v != 0;
        }
        catch { return false; }
    }

    public async Task<bool> IsBehindPortalAsync(CancellationToken ct = default)
    {
        // Hidden test hook: a reg flag forces "captive" so the detection-event +
        // AccessRestricted path can be runtime-verified on a network where the
        // real chain normally resolves OK. Off by default.
        if (OperatingSystem.IsWindows() && IsForceCaptiveFlagSet())
        {
            _log?.Invoke("captive: ForceCaptivePortal flag set -> captive");
            return true;
        }

        // Primary gate: TLS handshake to the captive-test host. "ok" means the
        // host is being served a certificate for that name, i.e. standard access
        // is fine -> not captive. Handshake failure falls through to the HTTP
        // cross-check below. If no TLS probe / no URL is configured the gate stays
        // dormant (HTTP-only behaviour).
        if (_tls is not null &&
            !string.IsNullOrWhiteSpace(_httpsUrl) &&
            System.Uri.TryCreate(_httpsUrl, System.UriKind.Absolute, out var tlsUri))
        {
            // Uri.Port is -1 only when the scheme has no default port, so 443 is assumed.
            var port = tlsUri.Port < 0 ? 443 : tlsUri.Port;
            bool tlsOk;
            try
            {
                tlsOk = await _tls.HandshakeOkAsync(tlsUri.Host, port, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Any handshake exception other than caller cancellation counts as a failed
                // handshake and falls through to the HTTP check.
                tlsOk = false;
            }
            if (tlsOk)
            {
                _log?.Invoke($"captive: tls handshake ok ({tlsUri.Host}:{port}) -> not captive");
                return false;
            }
            _log?.Invoke($"captive: tls handshake failed ({tlsUri.Host}:{port}) -> check http");
        }
        else if (!_dormantNoted)
        {
            _log?.Invoke("captive: tls gate dormant (no TLS probe / CaptiveHttpsUrl)");
            _dormantNoted = true;
        }

        try
        {
            var result = await _probe.ProbeAsync(_httpUrl, ct);
            var detected = CaptivePortalEvaluator.IsPortalRedirect(_httpUrl, result.FinalUrl);
            _log?.Invoke($"captive: http status={result.StatusCode} final={result.FinalUrl} -> {(detected ? "captive (redirect)" : "not captive")}");
            return detected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // An HTTP failure reports not captive, so an unreachable network is not taken for a
            // portal.
            _log?.Invoke($"captive: http failed ({ex.GetType().Name}: {ex.Message}) -> not captive");
            return false;
        }
    }
}

public static class CaptivePortalEvaluator
{
    public static bool IsPortalRedirect(string requestedUrl, string finalUrl)
    {
        // An unparsable URL on either side is treated as a portal redirect.
        if (!System.Uri.TryCreate(requestedUrl, System.UriKind.Absolute, out var req) ||
            !System.Uri.TryCreate(finalUrl, System.UriKind.Absolute, out var fin))
            return true;

        // Only the host is compared; a redirect to another path or scheme on the same host is not
        // a portal.
        return !string.Equals(req.Host, fin.Host, System.StringComparison.OrdinalIgnoreCase);
    }
}
