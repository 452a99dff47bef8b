/*
 * Runs a sing-box tunnel on Windows from JSON runtime configs and brings it back after a restart.
 * Every config first gets a probe route added in front of its rules. It is then written under the
 * agent's runtime folder, recorded in desired-state.json, and paired with the kill switch being
 * prepared or disabled before the supervisor launches the process. After launch, the tunnel
 * interface is allowed through the kill switch and readiness is verified. RestoreAsync replays the
 * recorded state, ConnectAsync and SwitchAsync share ReplaceAsync, and DisconnectAsync and
 * SafeResetAsync tear everything down. The methods share lastVerifiedAt and activeInterfaceAlias,
 * and failures stop the supervisor and disable the kill switch before rethrowing.
 */
using LorbeMex.Agent.Core;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeMex.Agent;

public sealed class WindowsAgentTunnelRuntime : IAgentTunnelRuntime
{
    /// <summary>
    /// Fallback alias, returned by ConfiguredTunnelAlias when no tun inbound declares a non-blank
    /// interface_name.
    /// </summary>
    private const string TunnelInterfaceAlias = "LorbeMex";
    private readonly IAgentTunnelSupervisor supervisor;
    private readonly IWindowsKillSwitch killSwitch;
    private readonly AgentFileLogger diagnostics;
    private readonly string runtimeRoot;
    private readonly string desiredStatePath;
    private readonly string singBoxPath;
    private readonly IWindowsTunnelReadinessVerifier readinessVerifier;
    /// <summary>
    /// Stopwatch timestamp of the last successful readiness check; zero means none, and every reset
    /// to zero forces the next VerifyHealthAsync call to verify.
    /// </summary>
    private long lastVerifiedAt;
    /// <summary>
    /// Alias taken from the most recently written config; VerifyHealthAsync checks this interface.
    /// </summary>
    private string activeInterfaceAlias = TunnelInterfaceAlias;
    private static readonly string DefaultAgentRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorbeMex",
        "Agent");

    public WindowsAgentTunnelRuntime(TunnelSupervisor supervisor, IWindowsKillSwitch killSwitch, AgentFileLogger diagnostics)
        : this(
            new TunnelSupervisorAdapter(supervisor),
            killSwitch,
            diagnostics,
            DefaultAgentRoot,
            ResolveSingBoxPath(AppContext.BaseDirectory))
    {
    }

    /// <summary>
    /// Paths are made absolute here, so the prefix test in RestoreAsync compares full paths on both
    /// sides.
    /// </summary>
    internal WindowsAgentTunnelRuntime(
        IAgentTunnelSupervisor supervisor,
        IWindowsKillSwitch killSwitch,
        AgentFileLogger diagnostics,
        string agentRoot,
        string singBoxPath,
        IWindowsTunnelReadinessVerifier? readinessVerifier = null)
    {
        this.supervisor = supervisor;
        this.killSwitch = killSwitch;
        this.diagnostics = diagnostics;
        var root = Path.GetFullPath(agentRoot);
        runtimeRoot = Path.Combine(root, "runtime");
        desiredStatePath = Path.Combine(root, "desired-state.json");
        this.singBoxPath = Path.GetFullPath(singBoxPath);
        this.readinessVerifier = readinessVerifier ?? new WindowsTunnelReadinessVerifier(diagnostics);
    }

    /// <summary>
    /// Prefers sing-box.exe beside the executable, then one folder up; with base C:\app\bin\ it
    /// tries C:\app\bin\sing-box.exe, then C:\app\sing-box.exe. If neither exists it returns the
    /// first, and ReplaceAsync later fails with sing_box_missing.
    /// </summary>
    internal static string ResolveSingBoxPath(string baseDirectory, Func<string, bool>? fileExists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        fileExists ??= File.Exists;
        var embedded = Path.Combine(baseDirectory, "sing-box.exe");
        if (fileExists(embedded)) return embedded;

        var developmentBin = Path.GetFullPath(Path.Combine(baseDirectory, "..", "sing-box.exe"));
        return fileExists(developmentBin) ? developmentBin : embedded;
    }

    public bool IsRunning => supervisor.IsRunning;

    public async Task VerifyHealthAsync(CancellationToken cancellationToken)
    {
        // Throttles checks to one per 15 seconds: verified at t=0, a call at t=10 returns at once,
        // while a call at t=16 verifies again.
        if (lastVerifiedAt != 0 && Stopwatch.GetElapsedTime(lastVerifiedAt) < TimeSpan.FromSeconds(15))
        {
            return;
        }
        await VerifyReadinessAsync(activeInterfaceAlias, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The timestamp is recorded only after the verifier passes and the supervisor still reports
    /// running; if either fails, the old timestamp stays, so the next health call retries.
    /// </summary>
    private async Task VerifyReadinessAsync(string interfaceAlias, CancellationToken cancellationToken)
    {
        await readinessVerifier.VerifyAsync(interfaceAlias, cancellationToken).ConfigureAwait(false);
        if (!supervisor.IsRunning) throw new InvalidOperationException("traffic_validation_failed");
        lastVerifiedAt = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Returns the interface_name of the first tun inbound that has a non-blank one. Callers pass
    /// config already parsed by WithVerifiedProbeRoute.
    /// </summary>
    private static string ConfiguredTunnelAlias(string runtimeConfig)
    {
        using var document = JsonDocument.Parse(runtimeConfig);
        if (document.RootElement.TryGetProperty("inbounds", out var inbounds))
        {
            foreach (var inbound in inbounds.EnumerateArray())
                if (inbound.TryGetProperty("type", out var type)
                    && type.GetString() == "tun"
                    && inbound.TryGetProperty("interface_name", out var alias)
                    && !string.IsNullOrWhiteSpace(alias.GetString()))
                    return alias.GetString()!;
        }
        return TunnelInterfaceAlias;
    }

    // Inject the narrow validation route immediately before persisting the desired runtime.
    private string WithVerifiedProbeRoute(string runtimeConfig)
    {
        // The root must be an object, route.final must be a non-blank string naming the proxy, and
        // outbounds must be an array, or the config is rejected.
        if (JsonNode.Parse(runtimeConfig) is not JsonObject document
            || document["route"] is not JsonObject route
            || route["final"] is not JsonValue final
            || !final.TryGetValue<string>(out var proxyTag)
            || string.IsNullOrWhiteSpace(proxyTag)
            || document["outbounds"] is not JsonArray outbounds)
            throw new InvalidOperationException("invalid_runtime_config");

        // Each outbound needs a non-blank string tag, and TryAdd rejects a duplicate tag, so a tag
        // always maps to exactly one outbound.
        var byTag = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var child in outbounds)
            if (child is not JsonObject outbound
                || outbound["tag"] is not JsonValue tag
                || !tag.TryGetValue<string>(out var value)
                || string.IsNullOrWhiteSpace(value)
                || !byTag.TryAdd(value, outbound))
                throw new InvalidOperationException("invalid_runtime_config");

        // The probe will be routed through route.final, so that tag must resolve to a real proxy
        // rather than a direct, block or dns action.
        if (!IsProxyOutbound(proxyTag, byTag, new HashSet<string>(StringComparer.Ordinal)))
            throw new InvalidOperationException("invalid_runtime_config");

        // Rules may be absent or null, but a rules value of any other type is rejected instead of
        // overwritten.
        var existingRules = route["rules"] as JsonArray;
        if (route["rules"] is not null && existingRules is null)
            throw new InvalidOperationException("invalid_runtime_config");

        // Match this exact TCP/443 connection only. A process-wide direct route would bypass
        // the VPN for unrelated agent/browser/DNS traffic.
        JsonNode? probe = new JsonObject
        {
            ["process_path"] = new JsonArray(Path.Combine(AppContext.BaseDirectory, "LorbeMex.Agent.exe")),
            ["network"] = "tcp",
            ["port"] = 443,
            ["action"] = "route",
            ["outbound"] = proxyTag
        };
        // The probe is placed first, ahead of every existing rule.
        var rules = new JsonArray(probe);
        var existing = existingRules ?? new JsonArray();
        // Existing rules identical to the probe are skipped, so rewriting an already rewritten
        // config, as RestoreAsync does, does not stack duplicate probes.
        foreach (var rule in existing)
            // JsonNode instances must have a single parent. Deep clone existing rules before
            // reusing them in the replacement route array.
            if (!JsonNode.DeepEquals(rule, probe))
                rules.Add(rule?.DeepClone());
        route["rules"] = rules;
        // Turned on so the process_path match in the probe rule can take effect.
        route["find_process"] = true;
        return document.ToJsonString();
    }

    /// <summary>
    /// Recursively checks that a tag resolves to a proxy. The visiting set holds the tags on the
    /// current path, so a cycle such as A to B to A returns false. Removing the tag in finally lets
    /// two branches share a child. Example: selector S with children [V, D], where V is vless and D
    /// is direct, fails because D returns false.
    /// </summary>
    private static bool IsProxyOutbound(
        string tag,
        IReadOnlyDictionary<string, JsonObject> outbounds,
        HashSet<string> visiting)
    {
        if (!visiting.Add(tag) || !outbounds.TryGetValue(tag, out var outbound)
            || outbound["type"] is not JsonValue type
            || !type.TryGetValue<string>(out var value)) return false;
        try
        {
            // Direct/block/DNS are connection actions, not VPN proxies. Selector and URLTest
            // groups are valid only when each declared child resolves to a proxy outbound.
            if (value is "direct" or "block" or "dns") return false;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Any other non-blank type counts as a proxy.
            if (value is not ("selector" or "urltest")) return true;
            if (outbound["outbounds"] is not JsonArray children || children.Count == 0) return false;
            return children.All(child => child is JsonValue childJson
                && childJson.TryGetValue<string>(out var childTag)
                && !string.IsNullOrWhiteSpace(childTag)
                && IsProxyOutbound(childTag, outbounds, visiting));
        }
        finally { visiting.Remove(tag); }
    }

    /// <summary>
    /// Returns null when the tunnel is already running or there is nothing valid to restore.
    /// Otherwise it relaunches the recorded generation and returns it with the rewritten config.
    /// </summary>
    public async Task<RestoredTunnelState?> RestoreAsync(CancellationToken cancellationToken)
    {
        diagnostics.Info("restore_tunnel_started", $"desired_state_exists={File.Exists(desiredStatePath)}");
        if (supervisor.IsRunning)
        {
            return null;
        }

        if (!File.Exists(desiredStatePath))
        {
            // With no recorded tunnel, the kill switch is disabled so leftover blocking does not
            // cut traffic.
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            diagnostics.Info("restore_tunnel_skipped", "reason=no_desired_state");
            return null;
        }

        DesiredTunnelState? desired;
        try
        {
            var desiredJson = await File.ReadAllTextAsync(desiredStatePath, cancellationToken).ConfigureAwait(false);
            desired = JsonSerializer.Deserialize<DesiredTunnelState>(
                desiredJson,
                AgentProtocol.JsonOptions);
        }
        catch (JsonException exception)
        {
            // Unparseable state is deleted because it can never be restored. IO and access errors
            // below keep the file, since it may still be valid, and rethrow after cleanup.
            TryDelete(desiredStatePath);
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            diagnostics.Warn("restore_tunnel_skipped", "reason=invalid_desired_state error=" + AgentFileLogger.Sanitize(exception.Message));
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            diagnostics.Error("restore_tunnel_state_read_failed", exception);
            await StopAndDisableKillSwitchAfterFailureAsync().ConfigureAwait(false);
            throw;
        }

        // Generation ids must be positive; null or non-positive state is discarded like corrupt
        // state.
        if (desired is null || desired.GenerationId <= 0)
        {
            TryDelete(desiredStatePath);
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            return null;
        }

        string runtimeConfig;
        try
        {
            var configPath = Path.GetFullPath(desired.ConfigurationPath);
            // The config must lie inside runtimeRoot; appending the separator makes a sibling such
            // as C:\x\runtime-old\a.json fail against C:\x\runtime. Otherwise the state is
            // discarded.
            if (!configPath.StartsWith(Path.GetFullPath(runtimeRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(configPath))
            {
                TryDelete(desiredStatePath);
                await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
                return null;
            }

            runtimeConfig = await File.ReadAllTextAsync(configPath, cancellationToken).ConfigureAwait(false);
            diagnostics.Info("restore_tunnel_config_loaded", $"generation={desired.GenerationId} config_sha256={AgentFileLogger.Fingerprint(runtimeConfig)}");
            // The probe route is reapplied and written back before launch, so the file on disk
            // matches what the kill switch and supervisor receive.
            runtimeConfig = WithVerifiedProbeRoute(runtimeConfig);
            await File.WriteAllTextAsync(configPath, runtimeConfig, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            activeInterfaceAlias = ConfiguredTunnelAlias(runtimeConfig);
            if (desired.KillSwitchEnabled)
            {
                // Same order as ReplaceAsync: prepare the kill switch with this config, then
                // launch, then allow the tunnel interface, then verify.
                await killSwitch.PrepareAsync(singBoxPath, runtimeConfig, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            }
            await supervisor.ReplaceAsync(desired.GenerationId, new TunnelLaunchSpec(singBoxPath, configPath), cancellationToken).ConfigureAwait(false);
            if (desired.KillSwitchEnabled)
            {
                await killSwitch.AllowTunnelAsync(activeInterfaceAlias, cancellationToken).ConfigureAwait(false);
            }
            await VerifyReadinessAsync(activeInterfaceAlias, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any failure, including an invalid config, stops the tunnel and disables the kill
            // switch, but keeps desired-state.json before rethrowing.
            diagnostics.Error("restore_tunnel_failed", exception, $"generation={desired.GenerationId}");
            await StopAndDisableKillSwitchAfterFailureAsync().ConfigureAwait(false);
            throw;
        }

        diagnostics.Info("restore_tunnel_succeeded", $"generation={desired.GenerationId}");
        return new RestoredTunnelState(
            desired.GenerationId,
            new TunnelRequestPayload(
                runtimeConfig,
                desired.SelectedServerId,
                desired.KillSwitchEnabled));
    }

    /// <summary>
    /// Connecting and switching share one path; the supervisor replaces whatever generation is
    /// running.
    /// </summary>
    public Task ConnectAsync(long generationId, TunnelRequestPayload payload, CancellationToken cancellationToken) =>
        ReplaceAsync(generationId, payload, cancellationToken);

    public Task SwitchAsync(long generationId, TunnelRequestPayload payload, CancellationToken cancellationToken) =>
        ReplaceAsync(generationId, payload, cancellationToken);

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        diagnostics.Info("disconnect_started");
        // Cleared first, so no health check is skipped on the strength of a check made before
        // disconnecting.
        lastVerifiedAt = 0;
        try
        {
            await supervisor.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if stopping throws. CancellationToken.None keeps a cancelled request from
            // skipping kill switch removal, and deleting the state and configs keeps RestoreAsync
            // from relaunching.
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            TryDelete(desiredStatePath);
            DeleteRuntimeFiles();
        }
        diagnostics.Info("disconnect_finished");
    }

    /// <summary>
    /// Performs the same steps as DisconnectAsync under different log events.
    /// </summary>
    public async Task SafeResetAsync(CancellationToken cancellationToken)
    {
        diagnostics.Info("safe_reset_started");
        lastVerifiedAt = 0;
        try
        {
            await supervisor.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
            TryDelete(desiredStatePath);
            DeleteRuntimeFiles();
        }
        diagnostics.Info("safe_reset_finished");
    }

    /// <summary>
    /// Writes the config and desired state, launches the generation and verifies it. On any failure
    /// it rolls the recorded state back and leaves the tunnel stopped with the kill switch off.
    /// </summary>
    private async Task ReplaceAsync(long generationId, TunnelRequestPayload payload, CancellationToken cancellationToken)
    {
        diagnostics.Info("runtime_replace_started", $"generation={generationId} config_sha256={AgentFileLogger.Fingerprint(payload.RuntimeConfig)} config_chars={payload.RuntimeConfig.Length} kill_switch={payload.KillSwitchEnabled}");
        // A missing binary also stops the current tunnel and clears the kill switch before
        // throwing; desired-state.json is left as it was.
        if (!File.Exists(singBoxPath))
        {
            await StopAndDisableKillSwitchAfterFailureAsync().ConfigureAwait(false);
            throw new FileNotFoundException("sing_box_missing");
        }

        // One config file per generation, so a failed attempt can delete its own file without
        // touching the running generation's file.
        var configPath = Path.Combine(runtimeRoot, $"runtime-{generationId}.json");
        string? previousDesiredJson = null;
        DesiredTunnelState? previousDesired = null;
        var previousDesiredReadFailed = false;
        try
        {
            lastVerifiedAt = 0;
            var runtimeConfig = WithVerifiedProbeRoute(payload.RuntimeConfig);
            activeInterfaceAlias = ConfiguredTunnelAlias(runtimeConfig);
            Directory.CreateDirectory(runtimeRoot);
            // The previous state is kept as a rollback candidate. If reading it throws, the flag
            // stops the failure handler from deleting a file it never saw.
            if (File.Exists(desiredStatePath))
            {
                try
                {
                    previousDesiredJson = await File.ReadAllTextAsync(desiredStatePath, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    previousDesiredReadFailed = true;
                    throw;
                }
            }
            if (!string.IsNullOrWhiteSpace(previousDesiredJson))
            {
                try
                {
                    previousDesired = JsonSerializer.Deserialize<DesiredTunnelState>(
                        previousDesiredJson,
                        AgentProtocol.JsonOptions);
                }
                catch (JsonException)
                {
                    // A corrupt/partial prior generation cannot be used as the next rollback.
                    previousDesiredJson = null;
                }
            }
            // The config is written before the desired state, so the recorded state never points
            // at a missing file.
            await File.WriteAllTextAsync(configPath, runtimeConfig, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            diagnostics.Info("runtime_config_written", $"generation={generationId} path={configPath}");
            await PersistDesiredStateAsync(
                new DesiredTunnelState(generationId, configPath, payload.SelectedServerId, payload.KillSwitchEnabled),
                cancellationToken).ConfigureAwait(false);
            // Preparation happens before the supervisor starts sing-box, and the interface is
            // allowed only after launch.
            if (payload.KillSwitchEnabled)
            {
                await killSwitch.PrepareAsync(singBoxPath, runtimeConfig, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await killSwitch.DisableAsync(cancellationToken).ConfigureAwait(false);
            }
            await supervisor.ReplaceAsync(generationId, new TunnelLaunchSpec(singBoxPath, configPath), cancellationToken).ConfigureAwait(false);
            if (payload.KillSwitchEnabled)
            {
                await killSwitch.AllowTunnelAsync(activeInterfaceAlias, cancellationToken).ConfigureAwait(false);
            }
            await VerifyReadinessAsync(activeInterfaceAlias, cancellationToken).ConfigureAwait(false);
            // Only the active generation needs a configuration file for crash recovery.
            DeleteRuntimeFiles(exceptConfig: configPath);
            diagnostics.Info("runtime_replace_succeeded", $"generation={generationId}");
        }
        catch (Exception exception)
        {
            diagnostics.Error("runtime_replace_failed", exception, $"generation={generationId} config={configPath}");
            // Removes a half-written temporary state and this generation's config.
            TryDelete(desiredStatePath + ".tmp");
            TryDelete(configPath);
            // The previous state is written back only when the old and new requests both enabled
            // the kill switch and the old JSON parsed. Its config still exists because old files
            // are removed only after success. Example: new true, previous false means the state is
            // deleted instead.
            if (payload.KillSwitchEnabled && previousDesired?.KillSwitchEnabled == true && !string.IsNullOrWhiteSpace(previousDesiredJson))
                await File.WriteAllTextAsync(desiredStatePath, previousDesiredJson, new UTF8Encoding(false), CancellationToken.None).ConfigureAwait(false);
            else if (!previousDesiredReadFailed)
                TryDelete(desiredStatePath);
            await StopAndDisableKillSwitchAfterFailureAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each step has its own try, so a failed stop does not prevent kill switch removal; errors are
    /// only logged so the original exception is what callers see.
    /// </summary>
    private async Task StopAndDisableKillSwitchAfterFailureAsync()
    {
        try
        {
            await supervisor.StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            diagnostics.Warn("runtime_failed_start_cleanup_stop", AgentFileLogger.Sanitize(exception.Message));
        }

        try
        {
            await killSwitch.DisableAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            diagnostics.Warn("runtime_failed_start_cleanup_kill_switch", AgentFileLogger.Sanitize(exception.Message));
        }
    }

    /// <summary>
    /// The JSON is written to a .tmp file and then moved over the target, so a crash mid-write
    /// leaves the .tmp rather than a truncated desired-state.json.
    /// </summary>
    private async Task PersistDesiredStateAsync(DesiredTunnelState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(desiredStatePath)!);
        var temporaryPath = desiredStatePath + ".tmp";
        var json = JsonSerializer.Serialize(state, AgentProtocol.JsonOptions);
        await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, desiredStatePath, overwrite: true);
    }

    /// <summary>
    /// Deletes only runtime-*.json files. exceptConfig is built from runtimeRoot the same way the
    /// enumerated paths are, so the case-insensitive comparison matches the kept file.
    /// </summary>
    private void DeleteRuntimeFiles(string? exceptConfig = null)
    {
        if (!Directory.Exists(runtimeRoot))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(runtimeRoot, "runtime-*.json"))
        {
            if (!string.Equals(file, exceptConfig, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so only IO and access errors need catching.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // Removal is best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Avoid converting cleanup races into orchestration failures.
        }
    }

    /// <summary>
    /// Persisted form of the last requested tunnel; RestoreAsync treats a non-positive GenerationId
    /// as invalid.
    /// </summary>
    private sealed record DesiredTunnelState(long GenerationId, string ConfigurationPath, string SelectedServerId, bool KillSwitchEnabled = false);
}
