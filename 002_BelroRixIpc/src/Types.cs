/*
 * Holds the pipe name, JSON helpers for messages and the command set for this IPC protocol.
 */
using System.Text.Json.Serialization;

namespace BelroRix.Ipc;

public static class IpcProtocol
{
    public const string PipeName = "BelroRix.ipc";

    public static string Serialize<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value);
    /// <summary>
    /// Uses default serializer options, so property names must match case exactly when reading.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(json)!;
}

public enum IpcCommand
{
    GetStatus,
    Register,
    Enable,
    Disable,
    Refresh,
    Deregister,
    RegisterWithHandoff
}
