using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using BelroRix.Ipc;
using Microsoft.Extensions.Logging;

namespace BelroRix.Service;

/// <summary>
/// The service's end of <see cref="IpcProtocol.PipeName"/>: each connection carries one request
/// line and gets one response line; connections are served side by side.
/// </summary>
public static class IpcServer
{
    public static async Task RunAsync(Func<IpcRequest, CancellationToken, Task<IpcResponse>> handle, ILogger log, CancellationToken ct)
    {
        // Off Windows every instance shares one listening socket, closed once no instance holds it:
        // this one stands by so clients queued while an accepted one is handed off are not reset.
        await using var standby = OperatingSystem.IsWindows() ? null : Create();
        while (!ct.IsCancellationRequested)
        {
            var pipe = Create();
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch
            {
                await pipe.DisposeAsync();
                if (ct.IsCancellationRequested) return;
                throw;
            }
            _ = ServeAsync(pipe, handle, log, ct);
        }
    }

    private static NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(IpcProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);

        // The service runs as LocalSystem; the signed-in user's tray must be able to connect.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(IpcProtocol.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    private static async Task ServeAsync(NamedPipeServerStream pipe, Func<IpcRequest, CancellationToken, Task<IpcResponse>> handle,
        ILogger log, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return;
            var response = await handle(IpcProtocol.Deserialize<IpcRequest>(line), ct);
            await writer.WriteLineAsync(IpcProtocol.Serialize(response).AsMemory(), ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogWarning("ipc: connection failed: {Error}", ex.Message);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
