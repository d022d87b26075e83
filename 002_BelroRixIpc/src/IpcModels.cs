/*
 * Defines the request, status and response records passed over the IPC channel, where a response
 * carries an ok flag, an error text and an optional status snapshot. Status snapshots compare by
 * value, including the contents of their interface list.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace BelroRix.Ipc;

public record IpcRequest(IpcCommand Command, string? Code = null, string? ServerUrl = null, string? Handoff = null);

public record StatusDto(string State, string? DohUrl, string? AuxMessage, bool Registered, IReadOnlyList<string> ProtectedInterfaces, string? Hostname = null, string? MacAddress = null, string? DeviceId = null, bool ProtectionEnabled = true, bool VpnActive = false, string? ConnectionIssue = null, bool ToggleLocked = false)
{
    /// <summary>
    /// Replaces the record's generated equality, which would compare the interface list by
    /// reference; SequenceEqual makes two snapshots equal only when their lists hold the same names
    /// in the same order.
    /// </summary>
    public virtual bool Equals(StatusDto? other) =>
        other is not null
        && State == other.State
        && DohUrl == other.DohUrl
        && AuxMessage == other.AuxMessage
        && Registered == other.Registered
        && Hostname == other.Hostname
        && MacAddress == other.MacAddress
        && DeviceId == other.DeviceId
        && ProtectionEnabled == other.ProtectionEnabled
        && VpnActive == other.VpnActive
        && ConnectionIssue == other.ConnectionIssue
        && ToggleLocked == other.ToggleLocked
        && ProtectedInterfaces.SequenceEqual(other.ProtectedInterfaces);

    public override int GetHashCode()
    {
        // HashCode.Combine takes at most eight values, so the fields are folded in two steps
        // before the list names are added in order, matching Equals.
        var hash = HashCode.Combine(State, DohUrl, AuxMessage, Registered, Hostname, MacAddress, DeviceId, ProtectionEnabled);
        hash = HashCode.Combine(hash, VpnActive, ConnectionIssue, ToggleLocked);
        foreach (var name in ProtectedInterfaces)
        {
            hash = HashCode.Combine(hash, name);
        }
        return hash;
    }
}

public record IpcResponse(bool Ok, string? Error, StatusDto? Status);
