using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Static PowerShell fragments for gateway sharing. Dynamic values are escaped before being
/// embedded, and answers come back as <c>key|value</c> lines.
/// </summary>
public static class WindowsGatewayScripts
{
    /// <summary>
    /// The gateway scripts share the kill switch preamble, so a failing cmdlet stops the script and
    /// the runner sees a nonzero exit.
    /// </summary>
    private const string Preamble = WindowsKillSwitchScripts.Preamble;

    /// <summary>
    /// Loads the Windows Runtime types and defines Wait-WinRt, which blocks on an IAsyncAction,
    /// or on an IAsyncOperation when a result type is given.
    /// </summary>
    private const string WinRt =
        "Add-Type -AssemblyName System.Runtime.WindowsRuntime\n" +
        "$null = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType = WindowsRuntime]\n" +
        "$null = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager, Windows.Networking.NetworkOperators, ContentType = WindowsRuntime]\n" +
        "$asTask = @([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 })\n" +
        "function Wait-WinRt($operation, [type]$resultType) { $method = if ($resultType) { ($asTask | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0].MakeGenericMethod($resultType) } else { ($asTask | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' })[0] }; $task = $method.Invoke($null, @($operation)); $task.Wait(-1) | Out-Null; $task.Result }";

    /// <summary>
    /// Passing this type to Wait-WinRt selects the IAsyncOperation`1 overload of AsTask and returns
    /// the typed result; without it the IAsyncAction overload is used and no result comes back.
    /// </summary>
    private const string OperationResult = "([Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult])";

    /// <summary>
    /// The adapter lookup uses SilentlyContinue so that an unknown alias gives null instead of
    /// stopping the script. With no matching profile it falls back to the internet connection
    /// profile, and with neither it prints capability|Unknown.
    /// </summary>
    public static string TetheringCapability(string tunnelAlias) => string.Join(
        Environment.NewLine,
        Preamble,
        WinRt,
        $"$adapter = Get-NetAdapter -Name '{Escape(tunnelAlias)}' -ErrorAction SilentlyContinue",
        "$profile = [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $adapter -and $_.NetworkAdapter -and $_.NetworkAdapter.NetworkAdapterId -eq [guid]$adapter.InterfaceGuid } | Select-Object -First 1",
        "if (-not $profile) { $profile = [Windows.Networking.Connectivity.NetworkInformation]::GetInternetConnectionProfile() }",
        "'capability|{0}' -f $(if ($profile) { [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::GetTetheringCapabilityFromConnectionProfile($profile) } else { 'Unknown' })");

    /// <summary>
    /// The answer is Yes only when the netsh text contains "Hosted network supported", a colon and
    /// "Yes", with any spacing around the colon. Any other output gives No.
    /// </summary>
    public static string HostedNetworkSupport() => string.Join(
        Environment.NewLine,
        Preamble,
        "$drivers = netsh wlan show drivers | Out-String",
        "'hosted_network|{0}' -f $(if ($drivers -match 'Hosted network supported\\s*:\\s*Yes') { 'Yes' } else { 'No' })");

    /// <summary>Lists adapters as <c>adapter|alias|interface guid|1 when it has a connection profile</c>.</summary>
    public static string ListAdapters() => string.Join(
        Environment.NewLine,
        Preamble,
        WinRt,
        "$profiled = @([Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.NetworkAdapter } | ForEach-Object { $_.NetworkAdapter.NetworkAdapterId.ToString('B') })",
        "Get-NetAdapter | ForEach-Object { 'adapter|{0}|{1}|{2}' -f $_.Name, $_.InterfaceGuid, [int]($profiled -contains $_.InterfaceGuid) }");

    /// <summary>
    /// The script prints one rule|DisplayName line per rule in the group, and an empty group prints
    /// nothing.
    /// </summary>
    public static string ListRules(string groupName) => string.Join(
        Environment.NewLine,
        Preamble,
        RuleLookup(groupName) + " | ForEach-Object { 'rule|' + $_.DisplayName }");

    /// <summary>
    /// The access point is configured with the SSID and the decrypted passphrase before tethering
    /// starts. A missing profile or a status other than Success throws, which ends the script under
    /// the Stop preamble.
    /// </summary>
    public static string StartHotspot(string adapterId, string ssid, string credentialReference) => string.Join(
        Environment.NewLine,
        Preamble,
        WinRt,
        TetheringManager(adapterId),
        "if (-not $manager) { throw 'galrovio_tun_profile_unavailable' }",
        "Add-Type -AssemblyName System.Security",
        "$config = $manager.GetCurrentAccessPointConfiguration()",
        $"$config.Ssid = '{Escape(ssid)}'",
        "$config.Passphrase = " + Passphrase(credentialReference),
        "Wait-WinRt $manager.ConfigureAccessPointAsync($config)",
        "$result = Wait-WinRt $manager.StartTetheringAsync() " + OperationResult,
        "if ($result.Status -ne 'Success') { throw ('hotspot_start_failed:' + $result.Status) }");

    /// <summary>
    /// With no profile for the adapter, nothing is stopped and the script still succeeds. The stop
    /// result is not checked.
    /// </summary>
    public static string StopHotspot(string adapterId) => string.Join(
        Environment.NewLine,
        Preamble,
        WinRt,
        TetheringManager(adapterId),
        "if ($manager) { $result = Wait-WinRt $manager.StopTetheringAsync() " + OperationResult + " }");

    /// <summary>
    /// Starts the hosted network and shares the tunnel adapter (public side) with it (private
    /// side) through Internet Connection Sharing.
    /// </summary>
    public static string StartHostedNetwork(string adapterId, string ssid, string credentialReference) => string.Join(
        Environment.NewLine,
        Preamble,
        "Add-Type -AssemblyName System.Security",
        "$passphrase = " + Passphrase(credentialReference),
        $"netsh wlan set hostednetwork mode=allow 'ssid={Escape(ssid)}' \"key=$passphrase\" | Out-Null",
        "if ($LASTEXITCODE -ne 0) { throw 'hosted_network_configure_failed' }",
        "netsh wlan start hostednetwork | Out-Null",
        "if ($LASTEXITCODE -ne 0) { throw 'hosted_network_start_failed' }",
        "$hosted = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like '*Hosted Network*' } | Select-Object -First 1",
        "$share = New-Object -ComObject HNetCfg.HNetShare",
        $"foreach ($connection in $share.EnumEveryConnection) {{ $guid = $share.NetConnectionProps.Invoke($connection).Guid; $sharing = $share.INetSharingConfigurationForINetConnection.Invoke($connection); if ($guid -eq '{Escape(adapterId)}') {{ $sharing.EnableSharing(0) }} elseif ($hosted -and $guid -eq $hosted.InterfaceGuid) {{ $sharing.EnableSharing(1) }} }}");

    /// <summary>
    /// Sharing is turned off on every connection that has it enabled, not only on the two that
    /// StartHostedNetwork set up.
    /// </summary>
    public static string StopHostedNetwork() => string.Join(
        Environment.NewLine,
        Preamble,
        "$share = New-Object -ComObject HNetCfg.HNetShare",
        "foreach ($connection in $share.EnumEveryConnection) { $sharing = $share.INetSharingConfigurationForINetConnection.Invoke($connection); if ($sharing.SharingEnabled) { $sharing.DisableSharing() } }",
        "netsh wlan stop hostednetwork | Out-Null");

    /// <summary>
    /// Replaces the group's rules with one that blocks the downstream subnet's traffic out of the
    /// physical upstream interface.
    /// </summary>
    public static string BlockPhysicalEgress(string groupName, GatewayForwardingPlan plan) => string.Join(
        Environment.NewLine,
        Preamble,
        $"$upstream = (Get-NetAdapter -InterfaceIndex {plan.UpstreamInterfaceIndex}).Name",
        RuleLookup(groupName) + " | Remove-NetFirewallRule -ErrorAction SilentlyContinue -Confirm:$false",
        $"New-NetFirewallRule -DisplayName 'LorbeMex Gateway Block Physical Egress' -Group '{Escape(groupName)}' " +
        $"-Direction Outbound -Action Block -Enabled True -Profile Any -InterfaceAlias $upstream -LocalAddress '{Escape(plan.DownstreamSubnet)}' | Out-Null");

    /// <summary>Turns forwarding on for the tunnel and downstream interfaces only.</summary>
    public static string TunnelOnlyForwarding(string groupName, GatewayForwardingPlan plan)
    {
        var prefix = plan.DownstreamSubnet[..plan.DownstreamSubnet.LastIndexOf('.')];
        // Forwarding is enabled on the tunnel and, when an address matches, on the first matching
        // interface. The allow rule only covers traffic from the downstream subnet leaving through
        // the tunnel alias.
        return string.Join(
            Environment.NewLine,
            Preamble,
            $"$downstream = Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object {{ $_.IPAddress -like '{Escape(prefix)}.*' }} | Select-Object -First 1",
            $"Set-NetIPInterface -InterfaceAlias '{Escape(plan.TunnelInterfaceAlias)}' -AddressFamily IPv4 -Forwarding Enabled",
            "if ($downstream) { Set-NetIPInterface -InterfaceIndex $downstream.InterfaceIndex -AddressFamily IPv4 -Forwarding Enabled }",
            $"New-NetFirewallRule -DisplayName 'LorbeMex Gateway Allow Tunnel Forwarding' -Group '{Escape(groupName)}' " +
            $"-Direction Outbound -Action Allow -Enabled True -Profile Any -InterfaceAlias '{Escape(plan.TunnelInterfaceAlias)}' -LocalAddress '{Escape(plan.DownstreamSubnet)}' | Out-Null");
    }

    /// <summary>Lists the group's rules and prints the client count that sharing reports.</summary>
    public static string Probe(string groupName, GatewayDownstreamMode? mode, string? adapterId) => string.Join(
        Environment.NewLine,
        Preamble,
        ListRules(groupName),
        mode switch
        {
            GatewayDownstreamMode.MobileHotspot => string.Join(
                Environment.NewLine,
                WinRt,
                TetheringManager(adapterId ?? string.Empty),
                "'clients|{0}' -f $(if ($manager) { $manager.ClientCount } else { 0 })"),
            GatewayDownstreamMode.InternetConnectionSharing => string.Join(
                Environment.NewLine,
                "$match = [regex]::Match((netsh wlan show hostednetwork | Out-String), 'Number of clients\\s*:\\s*(\\d+)')",
                "'clients|{0}' -f $(if ($match.Success) { $match.Groups[1].Value } else { 0 })"),
            _ => "'clients|0'",
        });

    /// <summary>
    /// Missing rules or a missing tunnel alias are ignored, so cleanup also succeeds when nothing
    /// was set up.
    /// </summary>
    public static string Cleanup(string groupName, string tunnelAlias) => string.Join(
        Environment.NewLine,
        Preamble,
        RuleLookup(groupName) + " | Remove-NetFirewallRule -ErrorAction SilentlyContinue -Confirm:$false",
        $"Set-NetIPInterface -InterfaceAlias '{Escape(tunnelAlias)}' -AddressFamily IPv4 -Forwarding Disabled -ErrorAction SilentlyContinue");

    /// <summary>
    /// The group must match exactly, and an empty lookup is not an error.
    /// </summary>
    private static string RuleLookup(string groupName) =>
        "Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Group -eq '" + Escape(groupName) + "' }";

    /// <summary>The tethering manager of the tunnel adapter's connection profile, or null.</summary>
    private static string TetheringManager(string adapterId) =>
        "$profile = [Windows.Networking.Connectivity.NetworkInformation]::GetConnectionProfiles() | Where-Object { $_.NetworkAdapter -and $_.NetworkAdapter.NetworkAdapterId -eq [guid]'" + Escape(adapterId) + "' } | Select-Object -First 1\n" +
        "$manager = if ($profile) { [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::CreateFromConnectionProfile($profile) } else { $null }";

    /// <summary>
    /// The credential reference names a file that holds the passphrase protected with Windows
    /// data protection in machine scope.
    /// </summary>
    private static string Passphrase(string credentialReference) =>
        "[Text.Encoding]::UTF8.GetString([Security.Cryptography.ProtectedData]::Unprotect([IO.File]::ReadAllBytes('" +
        Escape(credentialReference) + "'), $null, 'LocalMachine'))";

    /// <summary>
    /// This uses the same quote-doubling rule as the kill switch, so values stay inside
    /// single-quoted strings.
    /// </summary>
    private static string Escape(string value) => WindowsKillSwitchScripts.Escape(value);
}
