using System.Collections.Specialized;
using System;
using System.Web;

namespace BelroRix.Ipc;

/// <summary>
/// Parses a <c>cz.nic.hedgehog://auth?handoff=…</c> callback URL.
/// Returns false when the URL is empty, not absolute, or has another
/// scheme or host; otherwise returns true with the <c>handoff</c> and
/// <c>error</c> query values (either may be null).
/// </summary>
public static class DeepLink
{
    public const string Scheme = "cz.nic.hedgehog";

    public static bool TryParse(string? url, out string? handoff, out string? error)
    {
        // The outputs are cleared first so that every false return leaves both of them null.
        handoff = null;
        error = null;

        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (!u.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (!u.Host.Equals("auth", StringComparison.OrdinalIgnoreCase)) return false;

        // This decodes percent-escapes. A missing key yields null, and a repeated key yields its
        // values joined by commas.
        NameValueCollection q = HttpUtility.ParseQueryString(u.Query);
        handoff = q["handoff"];
        error = q["error"];
        return true;
    }
}

public static class AppPolicyView
{
    /// <summary>
    /// When protection is locked off, the user gets no toggle, and the wording below explains why.
    /// </summary>
    public static bool ShowToggle(StatusDto s) => !s.ToggleLocked;

    public static string Headline(StatusDto s) =>
        s.ToggleLocked ? "Turned off by administrator" : "Paused";

    public static string SubText(StatusDto s) =>
        s.ToggleLocked
            ? "BelroRix was turned off by your administrator."
            : "DNS handed back to your network. Tap Resume to re-enable.";
}
