namespace BelroRix.Core.Agent;

using BelroRix.Core.Backend;

/// <summary>Effective protection state + reconciliation of incoming toggle policy.</summary>
public static class AppTogglePolicyReconciler
{
    /// <summary>Protection state actually applied: a backend-locked policy forces
    /// the app-toggle value.</summary>
    public static bool Effective(bool localEnabled, AppTogglePolicy policy)
        => policy.ToggleLocked ? policy.AppEnabled : localEnabled;

    /// <summary>Whether the user may execute the app protection toggle.</summary>
    public static bool CanUserToggle(AppTogglePolicy policy) => !policy.ToggleLocked;

    /// <summary>Pure reconciliation of incoming policy + seed onto stored policy.
    /// A registration seed always overwrites; a check-in seed must not resurrect a
    /// value the backend already superseded.</summary>
    public static (AppTogglePolicy Stored, bool? SeedProtection) Reconcile(
        AppTogglePolicy stored,
        AppToggleState incoming,
        bool isRegistration)
    {
        // Stored policy mirrors incoming verbatim; ToggleDisabled becomes the lock flag, and Seen
        // marks that the backend has spoken at least once.
        var merged = new AppTogglePolicy(
            incoming.AppEnabled,
            incoming.ToggleDisabled,
            Seen: true);
        // Check-in seeds only when a previously seen backend value changed, so an unchanged value
        // never overrides the user's local choice; first-ever check-in (Seen false) does not seed.
        var supersededOnNextCheckin =
            isRegistration || (stored.Seen && stored.AppEnabled != incoming.AppEnabled);
        return (merged, supersededOnNextCheckin ? incoming.AppEnabled : null);
    }

    /// <summary>Seed the device's toggle policy + last-known state from a REGISTRATION
    /// payload (pure-ish seam for the registrar call sites). Registration re-pairs are
    /// backend truth and are allowed to overwrite a stale seedable floor.
    /// No-op when the backend omitted the fields (old backend / degraded response).</summary>
    public static void SeedFromRegistration(IProtectionStateStore protState, AppToggleState? incoming)
    {
        // Absent fields leave both stored policy and protection state untouched.
        if (incoming is null) return;
        var (stored, seed) = Reconcile(protState.Policy, incoming, isRegistration: true);
        protState.SetPolicy(stored);
        // Registration always yields a seed, but the null check keeps the tuple contract uniform
        // with check-in.
        if (seed is { } enabled)
            protState.SetProtectionEnabled(enabled);
    }
}
