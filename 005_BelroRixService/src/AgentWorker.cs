using BelroRix.Core.Agent;
using BelroRix.Core.Dns;
using BelroRix.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelroRix.Service;

/// <summary>
/// Runs the agent: registration from the installer's pending token, the check-in and protection
/// loops, and the tray's commands over the pipe.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(5);

    private readonly AgentCoordinator _coordinator;
    private readonly AutoRegistrar _autoRegistrar;
    private readonly DeviceRegistrar _registrar;
    private readonly IProtectionApplier _applier;
    private readonly IDnscryptProcess? _proxy;
    private readonly IDeviceIdentityStore _ids;
    private readonly IProtectionStateStore _prot;
    private readonly ISystemInfoProvider _sys;
    private readonly AgentStatusHolder _status;
    private readonly string _defaultBackend;
    private readonly ILogger _log;
    // A protection pass and a deregistration never overlap, so a pass can't re-protect adapters
    // after Deregister handed them back.
    private readonly SemaphoreSlim _passGate = new(1, 1);

    public AgentWorker(AgentCoordinator coordinator, AutoRegistrar autoRegistrar, DeviceRegistrar registrar,
        IProtectionApplier applier, IDnscryptProcess? proxy, IDeviceIdentityStore ids, IProtectionStateStore prot,
        ISystemInfoProvider sys, AgentStatusHolder status, string defaultBackend, ILogger log)
    {
        _coordinator = coordinator;
        _autoRegistrar = autoRegistrar;
        _registrar = registrar;
        _applier = applier;
        _proxy = proxy;
        _ids = ids;
        _prot = prot;
        _sys = sys;
        _status = status;
        _defaultBackend = defaultBackend;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var ipc = IpcServer.RunAsync(HandleAsync, _log, stop);
        try
        {
            if (await _autoRegistrar.TryRegisterFromPendingAsync(stop))
                _log.LogInformation("registered from the installer's pending token");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning("pending-token registration failed: {Error}", ex.Message);
        }
        await Task.WhenAll(ipc, CheckInLoopAsync(stop), ProtectionLoopAsync(stop));
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        await base.StopAsync(ct);
        await _applier.RestoreAllAsync(ct);
        if (_proxy is not null) await _proxy.StopAsync();
        _log.LogInformation("stopped: adapters restored, proxy stopped");
    }

    private async Task CheckInLoopAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay((await CheckInAsync(stop)).NextInterval, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        }
    }

    private async Task ProtectionLoopAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await PassAsync(stop);
                await Task.Delay(PassInterval, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _log.LogError("protection pass failed: {Error}", ex.Message);
                await Task.Delay(PassInterval, stop).ContinueWith(_ => { });
            }
        }
    }

    private async Task<CheckInResult> CheckInAsync(CancellationToken ct)
    {
        var result = await _coordinator.CheckInAsync(ct);
        if (result.Revoked)
        {
            _status.Notice = AgentStatusHolder.RevokeNotice;
            _log.LogWarning("check-in: this device was revoked; registration cleared");
        }
        return result;
    }

    private async Task PassAsync(CancellationToken ct)
    {
        await _passGate.WaitAsync(ct);
        try
        {
            var state = await _coordinator.ApplyProtectionAsync(ct);
            if (state != _status.State)
                _log.LogInformation("state: {State}{Issue}", state, _status.ConnectionIssue is { } i ? " (" + i + ")" : "");
            _status.State = state;
        }
        finally
        {
            _passGate.Release();
        }
    }

    public async Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken ct)
    {
        _log.LogDebug("ipc: {Command}", request.Command);
        try
        {
            switch (request.Command)
            {
                case IpcCommand.Register:
                    await _registrar.RegisterAsync(request.Code ?? "", request.ServerUrl ?? _defaultBackend, ct);
                    await AfterRegistrationAsync(ct);
                    break;
                case IpcCommand.RegisterWithHandoff:
                    await _registrar.RegisterWithHandoffAsync(request.Handoff ?? "", request.ServerUrl ?? _defaultBackend, ct);
                    await AfterRegistrationAsync(ct);
                    break;
                case IpcCommand.Enable or IpcCommand.Disable:
                    if (!AppTogglePolicyReconciler.CanUserToggle(_prot.Policy))
                    {
                        var on = AppTogglePolicyReconciler.Effective(_prot.IsProtectionEnabled, _prot.Policy);
                        return new IpcResponse(false,
                            $"Your administrator manages protection on this device; it is {(on ? "on" : "off")}.", Status());
                    }
                    _prot.SetProtectionEnabled(request.Command == IpcCommand.Enable);
                    _log.LogInformation("protection turned {OnOff} by the user", request.Command == IpcCommand.Enable ? "on" : "off");
                    await PassAsync(ct);
                    break;
                case IpcCommand.Refresh:
                    await CheckInAsync(ct);
                    await PassAsync(ct);
                    break;
                case IpcCommand.Deregister:
                    await DeregisterAsync(ct);
                    break;
            }
            return new IpcResponse(true, null, Status());
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning("ipc: {Command} failed: {Error}", request.Command, ex.Message);
            return new IpcResponse(false, ex.Message, Status());
        }
    }

    private async Task AfterRegistrationAsync(CancellationToken ct)
    {
        _log.LogInformation("registered as {Device}", _ids.Load()?.Device);
        _status.Notice = null;
        _status.State = AgentState.Registered;
        await PassAsync(ct);
    }

    private async Task DeregisterAsync(CancellationToken ct)
    {
        await _passGate.WaitAsync(ct);
        try
        {
            await _applier.RestoreAllAsync(ct);
            _ids.Clear();
            _prot.SetPolicy(AppTogglePolicy.None);
            _status.State = await _coordinator.ApplyProtectionAsync(ct);
            _log.LogInformation("deregistered: DNS restored, registration cleared");
        }
        finally
        {
            _passGate.Release();
        }
    }

    public StatusDto Status()
    {
        var record = _ids.Load();
        var policy = _prot.Policy;
        return new StatusDto(
            _status.State.ToString(),
            record?.DohUrl,
            record is null ? _status.Notice : record.Aux,
            record is not null,
            _applier.ManagedInterfaces.ToList(),
            _sys.Hostname,
            _sys.MacAddress,
            record?.Device,
            AppTogglePolicyReconciler.Effective(_prot.IsProtectionEnabled, policy),
            _status.VpnActive,
            _status.ConnectionIssue,
            policy.ToggleLocked);
    }
}
