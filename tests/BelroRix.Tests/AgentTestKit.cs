/*
 * Test doubles for the agent layer. FakeHandler stands in for the HTTP transport: it logs each
 * request together with its body read as text, then returns whatever the responder builds.
 * FakeSystemInfo reports fixed machine facts. TempDir gives the real JSON stores a fresh directory
 * and deletes it recursively on dispose. FakeApplier is a scripted protection applier whose
 * answers come from public fields; ProtectAsync replaces the Managed list, and RestoreAllAsync
 * counts its calls and empties that list.
 */
using System.Net;
using System.Text;
using BelroRix.Core.Agent;

namespace BelroRix.Tests;

/// <summary>Answers each request with the responder's reply and keeps what was sent.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Requests are appended in the order they were sent, so tests can index them, for example
    /// Sent[0] for the first call.
    /// </summary>
    public readonly List<(HttpRequestMessage Request, string Body)> Sent = new();

    public static HttpResponseMessage Reply(HttpStatusCode status, string body, string mediaType = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the responder runs so the test can still inspect it afterwards;
        // a request with no content is logged as an empty string.
        Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return respond(request);
    }
}

sealed class FakeSystemInfo : ISystemInfoProvider
{
    public string Hostname => "pc-1";
    public string MacAddress => "AA-BB-CC-DD-EE-FF";
    public string OsVersion => "Windows 11";
    public string AgentVersion => "1.2.3";
}

/// <summary>A fresh data directory for the real JSON stores.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belrorix-test-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>The platform side of protection, scripted: each answer is a settable field.</summary>
sealed class FakeApplier : IProtectionApplier
{
    public List<string> Interfaces = new() { "Ethernet" };
    /// <summary>
    /// Ready and Reachable start true, and AnyInternal, Captive and ProtectThrows start false, so
    /// an untouched fake follows the happy path.
    /// </summary>
    public bool AnyInternal, Captive, Ready = true, Reachable = true, ProtectThrows;
    public string? ReadinessError;
    public readonly List<string> Managed = new();
    public int Restores;

    public IReadOnlyCollection<string> ManagedInterfaces => Managed;
    public string? LastReadinessError => ReadinessError;
    public bool HasGlobalIpv6() => false;
    public Task<InterfaceEvaluation> EvaluateInterfacesToProtectAsync(CancellationToken ct = default) =>
        Task.FromResult(new InterfaceEvaluation(Interfaces.ToList(), AnyInternal));
    public Task<bool> IsCaptivePortalAsync(CancellationToken ct = default) => Task.FromResult(Captive);
    public Task<bool> EnsureProxyReadyAsync(string dohUrl, IReadOnlyList<string> pinned, CancellationToken ct = default) => Task.FromResult(Ready);
    public Task<bool> IsUpstreamReachableAsync(int port, CancellationToken ct = default) => Task.FromResult(Reachable);

    public Task ProtectAsync(IReadOnlyList<string> interfaces, CancellationToken ct = default)
    {
        // The throw comes before Managed is touched, so a failed protect leaves the previous list
        // in place.
        if (ProtectThrows) throw new InvalidOperationException("netsh failed");
        Managed.Clear();
        Managed.AddRange(interfaces);
        return Task.CompletedTask;
    }

    public Task RestoreAllAsync(CancellationToken ct = default)
    {
        Restores++;
        Managed.Clear();
        return Task.CompletedTask;
    }
}
