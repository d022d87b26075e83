using System.IO.Pipes;

namespace BelroRix.Ipc;

/// <summary>
/// The tray's side of the service pipe: one connection per request, the request as one line of
/// JSON, the response as one line back.
/// </summary>
public sealed class IpcClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Null when the service closed the pipe without answering.</summary>
    public async Task<IpcResponse?> SendAsync(IpcRequest request, CancellationToken ct = default)
    {
        await using var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ConnectTimeout, ct);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(IpcProtocol.Serialize(request).AsMemory(), ct);
        var line = await reader.ReadLineAsync(ct);
        return line is null ? null : IpcProtocol.Deserialize<IpcResponse>(line);
    }
}
