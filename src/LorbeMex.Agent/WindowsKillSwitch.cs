/*
 * Wraps a program in a Windows Firewall outbound block by building PowerShell scripts and running
 * them through the injected runner. PrepareAsync resolves the engine's server addresses from the
 * runtime config and saves the current default outbound action of the three profiles to a JSON
 * state file. It then runs one script that replaces the group's rules with per-address allow rules
 * for the program and switches every profile to Block. AllowTunnelAsync adds one interface-wide
 * allow rule to the same group. DisableAsync restores the saved actions, removes the group's rules
 * and deletes the state file, which is the only state shared between calls.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text.Json;

namespace LorbeMex.Agent;

/// <summary>
/// OS-level default-deny enforcement.  All work happens through outbound
/// per-program and per-tunnel-interface firewall rules; the original policy
/// is stored durably so crash recovery can remove only LorbeMex state.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsKillSwitch : IWindowsKillSwitch
{
    /// <summary>
    /// Every rule created here carries this group, and Prepare and Disable remove rules only by
    /// matching it.
    /// </summary>
    internal const string RuleGroup = "LorbeMex";
    /// <summary>
    /// AllowTunnel deletes any rule with this display name before adding it, so repeated calls
    /// leave a single tunnel rule.
    /// </summary>
    internal const string TunnelRuleName = "LorbeMex Allow Tunnel";
    /// <summary>
    /// The state file sits under the machine-wide application data folder and holds the profiles'
    /// outbound actions from before blocking.
    /// </summary>
    private static readonly string DefaultStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorbeMex",
        "Agent",
        "firewall-state.json");
    private readonly IWindowsPowerShellRunner runner;
    private readonly string statePath;

    /// <summary>
    /// Stays true after a failed DisableAsync, because the file is deleted only after the restore
    /// script succeeds.
    /// </summary>
    public bool HasPersistedState => File.Exists(statePath);

    public WindowsKillSwitch(IWindowsPowerShellRunner runner)
        : this(runner, DefaultStatePath) { }

    /// <summary>
    /// The path is used as given; its directory is created only when a policy is first captured,
    /// and a ".tmp" sibling is written next to it.
    /// </summary>
    public WindowsKillSwitch(IWindowsPowerShellRunner runner, string statePath)
    {
        this.runner = runner;
        this.statePath = statePath;
    }

    /// <summary>
    /// Endpoints are resolved before anything changes, so a config without a usable server fails
    /// with the firewall untouched. The policy is captured before the script sets Block, otherwise
    /// the saved actions would already read Block.
    /// </summary>
    public async Task PrepareAsync(
        string programPath,
        string runtimeConfig,
        CancellationToken cancellationToken)
    {
        // The path becomes the -Program filter of every allow rule.
        if (!File.Exists(programPath))
            throw new FileNotFoundException("sing_box_missing", programPath);

        var endpoints = await ResolveEndpointsAsync(runtimeConfig, cancellationToken)
            .ConfigureAwait(false);
        // An empty list stops here, before the policy is captured or any rule is changed.
        if (endpoints.Count == 0)
            throw new InvalidOperationException("kill_switch_endpoints_missing");

        await CaptureOriginalPolicyAsync(cancellationToken).ConfigureAwait(false);
        // On a nonzero exit this throws but leaves the state file, so a later DisableAsync can
        // still restore the captured actions.
        var result = await runner.RunAsync(
            WindowsKillSwitchScripts.Prepare(RuleGroup, programPath, endpoints),
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "kill_switch_prepare_failed");
    }

    /// <summary>
    /// The rule allows all outbound traffic on the named interface and joins the group, so
    /// DisableAsync removes it with the others.
    /// </summary>
    public async Task AllowTunnelAsync(string interfaceAlias, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(interfaceAlias))
            throw new ArgumentException("interface_alias_missing");
        var result = await runner.RunAsync(
            WindowsKillSwitchScripts.AllowTunnel(RuleGroup, TunnelRuleName, interfaceAlias),
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "kill_switch_tunnel_rule_failed");
    }

    public async Task DisableAsync(CancellationToken cancellationToken)
    {
        var policyState = await ReadPolicyStateAsync(cancellationToken).ConfigureAwait(false);
        // A missing or invalid state file yields null, so the Allow defaults are used and the
        // script restores them only if group rules exist. For example, with no file and no group
        // rules, nothing is changed.
        var profiles = policyState?.Profiles ?? FirewallProfileState.Defaults;
        var result = await runner.RunAsync(
            WindowsKillSwitchScripts.Disable(RuleGroup, profiles, policyState is null),
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "kill_switch_disable_failed");
        // Reached only on success; IO and access errors while deleting are ignored.
        TryDelete(statePath);
    }

    private async Task CaptureOriginalPolicyAsync(CancellationToken cancellationToken)
    {
        // A valid existing file is kept, so a second PrepareAsync before DisableAsync preserves
        // the policy from before the first. An invalid file throws rather than being overwritten
        // with the current, possibly blocked, actions.
        if (File.Exists(statePath))
        {
            var validExistingState = await ReadPolicyStateAsync(cancellationToken)
                .ConfigureAwait(false);
            if (validExistingState is null)
                throw new InvalidDataException("kill_switch_state_invalid");
            return;
        }

        var result = await runner.RunAsync(
            WindowsKillSwitchScripts.CapturePolicy(),
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "firewall_policy_read_failed");
        // Each output line has the form "Name|Action", for example "Public|Allow". Lines that
        // ParseProfile rejects are dropped, and exactly three valid profiles must remain.
        var profiles = result.Output
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseProfile)
            .Where(profile => profile is not null)
            .Cast<FirewallProfileState>()
            .ToArray();
        if (profiles.Length != 3)
            throw new InvalidDataException("firewall_policy_incomplete");

        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // Writing to a temporary file and then moving it over statePath means readers never see a
        // half-written state file; the JSON is UTF-8 without a BOM.
        var temporaryPath = statePath + ".tmp";
        var json = JsonSerializer.Serialize(new FirewallPolicyState(profiles));
        await File.WriteAllTextAsync(temporaryPath, json, new System.Text.UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
        File.Move(temporaryPath, statePath, overwrite: true);
    }

    /// <summary>
    /// Returns null for a missing file, malformed JSON, or anything other than three valid
    /// profiles; IO errors still propagate.
    /// </summary>
    private async Task<FirewallPolicyState?> ReadPolicyStateAsync(
        CancellationToken cancellationToken)
    {
        if (!File.Exists(statePath))
            return null;

        try
        {
            var content = await File.ReadAllTextAsync(statePath, cancellationToken)
                .ConfigureAwait(false);
            var state = JsonSerializer.Deserialize<FirewallPolicyState>(content);
            var profiles = state?.Profiles;
            if (profiles is null || profiles.Length != 3
                || profiles.Any(profile => !profile.IsValid))
            {
                return null;
            }
            return state;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static FirewallProfileState? ParseProfile(string line)
    {
        // Splits at the first '|' only, so "Domain|Allow|x" gives the action "Allow|x", which
        // IsValid rejects.
        var values = line.Split('|', 2, StringSplitOptions.TrimEntries);
        if (values.Length != 2)
            return null;

        var profile = new FirewallProfileState(values[0], values[1]);
        return profile.IsValid ? profile : null;
    }

    private static async Task<IReadOnlyList<FirewallEndpoint>> ResolveEndpointsAsync(
        string runtimeConfig,
        CancellationToken cancellationToken)
    {
        // Invalid JSON throws here; a missing or non-array "outbounds" yields an empty list
        // instead.
        using var document = JsonDocument.Parse(runtimeConfig);
        if (!document.RootElement.TryGetProperty("outbounds", out var outbounds)
            || outbounds.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FirewallEndpoint>();
        }

        // Record equality removes duplicates when several outbounds or DNS answers give the same
        // address and port.
        var endpoints = new HashSet<FirewallEndpoint>();
        foreach (var outbound in outbounds.EnumerateArray())
        {
            if (outbound.ValueKind != JsonValueKind.Object
                || !outbound.TryGetProperty("server", out var serverElement)
                || serverElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var host = serverElement.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(host))
                continue;
            // An outbound without a valid port is skipped even if it has a host.
            if (ReadPort(outbound) is not { } port)
                continue;
            // IP literals are kept in their ToString form; hostnames are resolved through DNS,
            // every returned address is added, and a lookup failure propagates.
            if (IPAddress.TryParse(host, out var address))
            {
                endpoints.Add(new FirewallEndpoint(address.ToString(), port));
                continue;
            }

            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken)
                .ConfigureAwait(false);
            foreach (var resolved in addresses)
                endpoints.Add(new FirewallEndpoint(resolved.ToString(), port));
        }

        // Ordinal sorting makes the same config produce the same rule order and numbering.
        return endpoints
            .OrderBy(static item => item.Address, StringComparer.Ordinal)
            .ThenBy(static item => item.Port)
            .ToArray();
    }

    private static int? ReadPort(JsonElement outbound)
    {
        if (!outbound.TryGetProperty("server_port", out var portElement))
            return null;
        // Accepts a number or a numeric string: 443 and "443" give 443, while 0, 70000 or a
        // boolean give null.
        var port = portElement.ValueKind switch
        {
            JsonValueKind.Number when portElement.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(portElement.GetString(), out var value) => value,
            _ => 0,
        };
        return port is > 0 and <= 65535 ? port : null;
    }

    internal static void EnsureSuccess(PowerShellResult result, string code)
    {
        if (result.ExitCode != 0)
        {
            var detail = WindowsPowerShellRunner.NormalizeOutput(result.Output);
            // The message is "code:detail"; when the normalized detail is empty, TrimEnd drops the
            // trailing colon, leaving just the code.
            throw new InvalidOperationException($"{code}:{detail}".TrimEnd(':'));
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Serialized with default naming, so the file looks like
    /// {"Profiles":[{"Name":"Domain","DefaultOutboundAction":"Allow"},...]}.
    /// </summary>
    private sealed record FirewallPolicyState(FirewallProfileState[] Profiles);
}

public sealed record FirewallEndpoint(string Address, int Port);

public sealed record FirewallProfileState(string Name, string DefaultOutboundAction)
{
    /// <summary>
    /// Returns a new array on each access; used when no valid state was captured.
    /// </summary>
    public static FirewallProfileState[] Defaults =>
    [
        new("Domain", "Allow"),
        new("Private", "Allow"),
        new("Public", "Allow"),
    ];

    /// <summary>
    /// Only these fixed tokens pass, which matters because Disable embeds Name and
    /// DefaultOutboundAction without escaping.
    /// </summary>
    internal bool IsValid =>
        Name is "Domain" or "Private" or "Public"
        && DefaultOutboundAction is "Allow" or "Block" or "NotConfigured";
}

/// <summary>Static PowerShell fragments.  Dynamic values are escaped before being embedded.</summary>
public static class WindowsKillSwitchScripts
{
    /// <summary>
    /// 'Stop' makes cmdlet errors terminating so a failing step ends the script; commands that may
    /// fail harmlessly override it with -ErrorAction SilentlyContinue.
    /// </summary>
    internal const string Preamble =
        "$ProgressPreference = 'SilentlyContinue'\n" +
        "$ConfirmPreference = 'None'\n" +
        "$ErrorActionPreference = 'Stop'";

    /// <summary>
    /// Sorting by name gives a fixed order, and the '{0}|{1}' format matches what ParseProfile
    /// splits.
    /// </summary>
    public static string CapturePolicy() =>
        Preamble + "\nGet-NetFirewallProfile | Sort-Object Name | ForEach-Object {\n" +
        "  '{0}|{1}' -f $_.Name, $_.DefaultOutboundAction\n" +
        "}";

    public static string Prepare(
        string groupName,
        string programPath,
        IReadOnlyList<FirewallEndpoint> endpoints)
    {
        // Removing the group first keeps repeated Prepare calls from piling up rules; allow rules
        // are then numbered from 1 per endpoint.
        var removal = "Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Group -eq '" +
            Escape(groupName) + "' } | Remove-NetFirewallRule -ErrorAction SilentlyContinue -Confirm:$false";
        var addRules = string.Join(Environment.NewLine, endpoints.Select((endpoint, index) =>
            $"New-NetFirewallRule -DisplayName 'LorbeMex Allow Engine {index + 1}' " +
            $"-Group '{Escape(groupName)}' -Direction Outbound -Action Allow -Enabled True " +
            $"-Profile Any -Program '{Escape(programPath)}' -RemoteAddress '{Escape(endpoint.Address)}' | Out-Null"));
        // Comes last, after the allow rules exist.
        var block = "Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction Block";
        return string.Join(Environment.NewLine, Preamble, removal, addRules, block);
    }

    public static string AllowTunnel(string groupName, string ruleName, string interfaceAlias)
    {
        // Matches on display name rather than group, so only the tunnel rule is replaced.
        var removal = "Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -eq '" +
            Escape(ruleName) + "' } | Remove-NetFirewallRule -ErrorAction SilentlyContinue -Confirm:$false";
        var add = $"New-NetFirewallRule -DisplayName '{Escape(ruleName)}' -Group '{Escape(groupName)}' " +
                  $"-Direction Outbound -Action Allow -Enabled True -Profile Any " +
                  $"-InterfaceAlias '{Escape(interfaceAlias)}' | Out-Null";
        return string.Join(Environment.NewLine, Preamble, removal, add);
    }

    public static string Disable(
        string groupName,
        IReadOnlyList<FirewallProfileState> profiles,
        bool restoreProfilesOnlyWhenRulesExist = false)
    {
        var restore = string.Join(Environment.NewLine, profiles.Select(profile =>
            "Set-NetFirewallProfile -Profile " + profile.Name + " -DefaultOutboundAction " +
            profile.DefaultOutboundAction));
        var lookup = "$galrovioRules = @(Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Group -eq '" +
            Escape(groupName) + "' })";
        var removal = "$galrovioRules | Remove-NetFirewallRule -ErrorAction SilentlyContinue -Confirm:$false";
        // In this form the captured actions are restored only when group rules are found, while
        // removal runs either way.
        if (restoreProfilesOnlyWhenRulesExist)
        {
            return string.Join(
                Environment.NewLine,
                Preamble,
                lookup,
                "if ($galrovioRules.Count -gt 0) {",
                restore,
                "}",
                removal);
        }
        // The unconditional form restores profiles first and then removes the group's rules.
        return string.Join(Environment.NewLine, Preamble, restore, lookup, removal);
    }

    /// <summary>
    /// Doubling single quotes, the typographic ones that PowerShell also takes as quotes among
    /// them, keeps values inside PowerShell single-quoted strings, where no other character is
    /// special.
    /// </summary>
    internal static string Escape(string value) =>
        System.Text.RegularExpressions.Regex.Replace(value, "['\u2018-\u201B]", "$0$0");
}
