using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LorbeMex.Agent.Core;
using Microsoft.Extensions.Hosting;

namespace LorbeMex.Agent;

/// <summary>
/// Serves AgentProtocol.PipeName: one JSON AgentRequest per line, answered by one AgentResponse
/// line. Commands that change the tunnel run one at a time; Status and the gateway commands do
/// not wait for them.
/// </summary>
public sealed class AgentPipeService : BackgroundService
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly IAgentTunnelRuntime tunnel;
    private readonly IAgentGatewayRuntime gateway;
    private readonly AgentFileLogger diagnostics;
    private readonly SemaphoreSlim commandGate = new(1, 1);
    private readonly object sync = new();
    private AgentStatus status = AgentStatus.Idle;
    private AgentStatus? runningCommandStatus;
    private long activeGenerationId;

    public AgentPipeService(IAgentTunnelRuntime tunnel, IAgentGatewayRuntime gateway, AgentFileLogger diagnostics)
    {
        this.tunnel = tunnel;
        this.gateway = gateway;
        this.diagnostics = diagnostics;
    }

    private AgentStatus CurrentStatus
    {
        get { lock (sync) return runningCommandStatus ?? status; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await RestoreAsync(stoppingToken).ConfigureAwait(false);
        diagnostics.Info("pipe_listening", $"name={AgentProtocol.PipeName}");
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            _ = ServeConnectionAsync(pipe, stoppingToken);
        }
    }

    private async Task RestoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            var restored = await tunnel.RestoreAsync(cancellationToken).ConfigureAwait(false);
            if (restored is not null)
            {
                lock (sync)
                {
                    status = AgentStatus.Connected;
                    activeGenerationId = restored.GenerationId;
                }
            }
        }
        catch (Exception exception)
        {
            // The runtime has already rolled back; the client can connect again.
            diagnostics.Error("agent_restore_failed", exception);
            lock (sync) status = AgentStatus.Failed;
        }

        try
        {
            await gateway.RestoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            diagnostics.Error("gateway_restore_failed", exception);
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(
                AgentProtocol.PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        // The service runs as LocalService; signed-in users' clients may read and write.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            AgentProtocol.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security);
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, Utf8, 4096, leaveOpen: true) { AutoFlush = true };
                while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                {
                    var response = await HandleLineAsync(line, cancellationToken).ConfigureAwait(false);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(response, AgentProtocol.JsonOptions)).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or the service is stopping.
            }
        }
    }

    private async Task<AgentResponse> HandleLineAsync(string line, CancellationToken cancellationToken)
    {
        AgentRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<AgentRequest>(line, AgentProtocol.JsonOptions);
        }
        catch (JsonException)
        {
            request = null;
        }
        if (request is null)
        {
            return AgentResponse.Failure(string.Empty, 0, CurrentStatus, "invalid_request", gatewayStatus: gateway.Status);
        }

        var validation = AgentProtocol.Validate(request);
        if (!validation.IsValid)
        {
            return Failure(request, CurrentStatus, new AgentFailure(validation.ErrorCode!, string.Empty));
        }

        try
        {
            return request.Command switch
            {
                AgentCommand.Status => await StatusAsync(request, cancellationToken).ConfigureAwait(false),
                AgentCommand.Connect or AgentCommand.SwitchServer => await ReplaceTunnelAsync(request, cancellationToken).ConfigureAwait(false),
                AgentCommand.Disconnect or AgentCommand.SafeReset => await StopTunnelAsync(request, cancellationToken).ConfigureAwait(false),
                AgentCommand.GatewayStatus => Success(request, CurrentStatus),
                AgentCommand.GatewayEnable => await EnableGatewayAsync(request, cancellationToken).ConfigureAwait(false),
                AgentCommand.GatewayDisable => await DisableGatewayAsync(request, cancellationToken).ConfigureAwait(false),
                _ => Failure(request, CurrentStatus, new AgentFailure("unsupported_command", string.Empty)),
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            diagnostics.Error("request_failed", exception, $"command={request.Command}");
            return Failure(request, CurrentStatus, AgentFailureMapper.Map(exception));
        }
    }

    private async Task<AgentResponse> StatusAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        AgentStatus reported;
        long generationId;
        lock (sync)
        {
            reported = runningCommandStatus ?? status;
            generationId = activeGenerationId;
            if (runningCommandStatus is not null)
            {
                return AgentResponse.Success(request.RequestId, generationId, reported, gateway.Status);
            }
        }

        if (tunnel.IsRunning)
        {
            try
            {
                await tunnel.VerifyHealthAsync(cancellationToken).ConfigureAwait(false);
                return AgentResponse.Success(request.RequestId, generationId, AgentStatus.Connected, gateway.Status);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                var failure = AgentFailureMapper.Map(exception);
                return AgentResponse.Failure(request.RequestId, generationId, AgentStatus.Degraded, failure.Code, failure.Message, gateway.Status);
            }
        }

        if (reported is AgentStatus.Connected or AgentStatus.Degraded)
        {
            // The engine stopped by itself.
            lock (sync) status = reported = AgentStatus.Failed;
        }
        return AgentResponse.Success(request.RequestId, generationId, reported, gateway.Status);
    }

    private async Task<AgentResponse> ReplaceTunnelAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        TunnelRequestPayload? payload;
        try
        {
            payload = request.Payload?.Deserialize<TunnelRequestPayload>(AgentProtocol.JsonOptions);
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null
            || string.IsNullOrWhiteSpace(payload.RuntimeConfig)
            || payload.RuntimeConfig.Length > AgentProtocol.MaxRuntimeConfigCharacters)
        {
            return Failure(request, CurrentStatus, new AgentFailure("invalid_runtime_config", string.Empty));
        }

        var switching = request.Command is AgentCommand.SwitchServer;
        return await RunTunnelCommandAsync(
            request,
            switching ? AgentStatus.Switching : AgentStatus.Connecting,
            async () =>
            {
                try
                {
                    if (switching)
                        await tunnel.SwitchAsync(request.GenerationId, payload, cancellationToken).ConfigureAwait(false);
                    else
                        await tunnel.ConnectAsync(request.GenerationId, payload, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    diagnostics.WriteFailureSnapshot(request.GenerationId, payload.RuntimeConfig, exception);
                    throw;
                }
                return (AgentStatus.Connected, request.GenerationId);
            },
            cancellationToken).ConfigureAwait(false);
    }

    private Task<AgentResponse> StopTunnelAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        var reset = request.Command is AgentCommand.SafeReset;
        return RunTunnelCommandAsync(
            request,
            AgentStatus.Disconnecting,
            async () =>
            {
                try
                {
                    if (reset)
                        await tunnel.SafeResetAsync(cancellationToken).ConfigureAwait(false);
                    else
                        await tunnel.DisconnectAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (reset)
                        await gateway.DisableAsync(null, cancellationToken).ConfigureAwait(false);
                }
                return (AgentStatus.Idle, 0L);
            },
            cancellationToken);
    }

    /// <summary>
    /// Runs one tunnel change under the command gate: sharing is suspended before it and
    /// reconciled with the tunnel after it, whether it succeeded or not.
    /// </summary>
    private async Task<AgentResponse> RunTunnelCommandAsync(
        AgentRequest request,
        AgentStatus runningStatus,
        Func<Task<(AgentStatus Status, long GenerationId)>> change,
        CancellationToken cancellationToken)
    {
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (sync) runningCommandStatus = runningStatus;
            await gateway.SuspendForTunnelChangeAsync(cancellationToken).ConfigureAwait(false);
            AgentResponse response;
            try
            {
                var (finalStatus, generationId) = await change().ConfigureAwait(false);
                lock (sync)
                {
                    status = finalStatus;
                    activeGenerationId = generationId;
                }
                response = Success(request, finalStatus);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                diagnostics.Error("command_failed", exception, $"command={request.Command} generation={request.GenerationId}");
                lock (sync)
                {
                    status = AgentStatus.Failed;
                    activeGenerationId = 0;
                }
                response = Failure(request, AgentStatus.Failed, AgentFailureMapper.Map(exception));
            }
            finally
            {
                await gateway.ReconcileTunnelAsync(tunnel.IsRunning, cancellationToken).ConfigureAwait(false);
            }
            return response with { GatewayStatus = gateway.Status };
        }
        finally
        {
            lock (sync) runningCommandStatus = null;
            commandGate.Release();
        }
    }

    private async Task<AgentResponse> EnableGatewayAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        var payload = request.Payload!.Value.Deserialize<GatewayEnablePayload>(AgentProtocol.JsonOptions)!;
        await gateway.EnableAsync(payload, cancellationToken).ConfigureAwait(false);
        return Success(request, CurrentStatus);
    }

    private async Task<AgentResponse> DisableGatewayAsync(AgentRequest request, CancellationToken cancellationToken)
    {
        string? correlationId = null;
        if (request.Payload is { ValueKind: JsonValueKind.Object } payload
            && payload.TryGetProperty("correlation_id", out var value)
            && value.ValueKind is JsonValueKind.String)
        {
            correlationId = value.GetString();
        }
        await gateway.DisableAsync(correlationId, cancellationToken).ConfigureAwait(false);
        return Success(request, CurrentStatus);
    }

    private AgentResponse Success(AgentRequest request, AgentStatus reported) =>
        AgentResponse.Success(request.RequestId, request.GenerationId, reported, gateway.Status);

    private AgentResponse Failure(AgentRequest request, AgentStatus reported, AgentFailure failure) =>
        AgentResponse.Failure(
            request.RequestId,
            request.GenerationId,
            reported,
            failure.Code,
            string.IsNullOrEmpty(failure.Message) ? null : failure.Message,
            gateway.Status);
}
