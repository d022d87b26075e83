namespace BelroRix.Core.Agent;

/// <summary>
/// Daemon-side mirror of the server's per-device run policy (the checkin envelope's
/// app_settings).
/// </summary>
public readonly record struct AppTogglePolicy(bool AppEnabled, bool ToggleLocked, bool Seen)
{
    /// <summary>
    /// Default before any policy-bearing envelope has been seen: toggle ON, unlocked.
    /// </summary>
    public static AppTogglePolicy None => new(AppEnabled: true, ToggleLocked: false, Seen: false);
}
