namespace BelroRix.Core.Backend;

/// <summary>
/// Headless-testable provider-list pipeline: fetch the public view of the OIDC providers from
/// <c>GET /api/v1/auth/providers</c> and sort by <c>order</c> ascending, providers without an
/// order going last. Remembers which server the current list was loaded from.
/// </summary>
public sealed class ProviderListLoader
{
    private readonly INativeAuthClient _client;
    private bool _loading;

    public ProviderListLoader(INativeAuthClient client) => _client = client;

    /// <summary>Server URL the last successful load was fetched from.</summary>
    public string? LoadedServer { get; private set; }

    /// <summary>
    /// LoadedServer is null before the first successful load, so every server URL needs a reload
    /// until then.
    /// </summary>
    public bool NeedsReload(string serverUrl) => serverUrl != LoadedServer;

    /// <summary>
    /// Re-entrancy guard around the fetch (single tray thread — no locks needed): if a call
    /// is already in flight, return null immediately. If the selected server URL changes
    /// while a fetch is running, the list is fetched again from the new server.
    /// </summary>
    public async Task<IReadOnlyList<OidcProvider>?> LoadAsync(Func<string> currentServer, CancellationToken ct = default)
    {
        if (_loading) return null;
        _loading = true;
        try
        {
            IReadOnlyList<OidcProvider> raw;
            string url;
            // If the server changed during a fetch, that result is discarded and the list is
            // fetched again from the new server. The loop ends only when the URL stayed the same
            // across a whole fetch.
            do
            {
                url = currentServer();
                raw = await _client.GetProvidersAsync(url, ct);
            }
            while (url != currentServer());

            LoadedServer = url;
            // OrderBy is stable, so providers with equal or missing order keep the server's order.
            // int.MaxValue puts the ones without an order after all ordered ones.
            return raw
                .OrderBy(p => p.Order ?? int.MaxValue)
                .ToList();
        }
        finally
        {
            // The flag is cleared even when the fetch throws, so one failed load never blocks
            // later ones. LoadedServer keeps its previous value in that case.
            _loading = false;
        }
    }
}
