namespace BelroRix.Core.Agent;

/// <summary>
/// In-memory bridge between the tray UI and the daemon runner.
/// </summary>
public sealed class AgentStatusHolder
{
    /// <summary>
    /// This is the user-facing text for the revocation case described under Notice. It tells the
    /// user to enter a registration code to reconnect.
    /// </summary>
    public const string RevokeNotice = "Your device has been deregistered. Enter a registration code to reconnect.";

    public AgentState State { get; set; }

    /// <summary>
    /// Whether the shared system proxy is currently engaged.
    /// </summary>
    public bool VpnActive { get; set; }

    /// <summary>
    /// One-shot notice shown in the popup on next open (e.g. after a server-side revocation
    /// deregisters this device). Null when there is nothing to announce.
    /// </summary>
    public string? Notice { get; set; }

    /// <summary>
    /// Why we couldn't apply protection (captive portal, awaiting assignment, etc.); shown in the tray popup.
    /// </summary>
    public string? ConnectionIssue { get; set; }
}
