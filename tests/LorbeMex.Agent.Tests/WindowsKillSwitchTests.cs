/*
 * Tests WindowsKillSwitch by capturing the PowerShell text it sends to FakeRunner and the state
 * file it keeps in the temporary folder. The runner answers scripts containing
 * Get-NetFirewallProfile with the Policy text, given as profile|action lines. Every other script
 * gets empty output, so tests can change the policy between calls and see which one was captured.
 */
namespace LorbeMex.Agent.Tests;

public sealed class WindowsKillSwitchTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly FakeRunner runner = new();
    private readonly WindowsKillSwitch killSwitch;
    private readonly string engine;
    /// <summary>
    /// The default uses CRLF line breaks; a later policy uses LF, so both line endings are
    /// exercised.
    /// </summary>
    private string Policy { get; set; } = "Domain|Block\r\nPrivate|Allow\r\nPublic|NotConfigured";

    public WindowsKillSwitchTests()
    {
        // The engine file name contains a typographic apostrophe, to check how the path is quoted
        // in PowerShell.
        engine = folder.Script("Ann’s sing-box.exe", string.Empty);
        runner.Answer = script => new PowerShellResult(0, script.Contains("Get-NetFirewallProfile") ? Policy : string.Empty);
        killSwitch = new WindowsKillSwitch(runner, Path.Combine(folder.Path, "firewall-state.json"));
    }

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task The_policy_is_captured_once_and_restored_on_disable()
    {
        await killSwitch.PrepareAsync(engine, TestConfig.Proxy, CancellationToken.None);
        Policy = "Domain|Block\nPrivate|Block\nPublic|Block";
        // The second prepare must not query the policy again, so the first policy stays the one
        // saved.
        await killSwitch.PrepareAsync(engine, TestConfig.Proxy, CancellationToken.None);
        Assert.Single(runner.Scripts, script => script.Contains("Get-NetFirewallProfile"));
        // The allow rule is limited to the server address from the config and to the engine
        // program. In the quoted program path, the typographic apostrophe is doubled.
        Assert.Contains("-RemoteAddress '127.0.0.1'", runner.Scripts[^1]);
        Assert.Contains($"-Program '{engine.Replace("’", "’’")}'", runner.Scripts[^1]);

        await killSwitch.DisableAsync(CancellationToken.None);

        var disable = runner.Scripts[^1];
        // Disable restores the first captured policy, not the all-Block one present at the second
        // prepare, and then removes the saved state.
        Assert.Contains("Set-NetFirewallProfile -Profile Private -DefaultOutboundAction Allow", disable);
        Assert.Contains("Set-NetFirewallProfile -Profile Public -DefaultOutboundAction NotConfigured", disable);
        Assert.DoesNotContain("if ($galrovioRules.Count -gt 0)", disable);
        Assert.False(killSwitch.HasPersistedState);
    }

    [Fact]
    public async Task Without_saved_state_disable_restores_defaults_only_where_rules_remain()
    {
        await killSwitch.DisableAsync(CancellationToken.None);

        // With no saved state, disable restores Allow only inside a guard on the count of the
        // agent's remaining rules.
        Assert.Contains("if ($galrovioRules.Count -gt 0) {\nSet-NetFirewallProfile -Profile Domain -DefaultOutboundAction Allow",
            runner.Scripts[0].ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task Prepare_refuses_a_corrupt_state_file_an_incomplete_policy_and_a_config_without_servers()
    {
        // A config whose only outbound is direct has no server to allow and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => killSwitch.PrepareAsync(engine, """{"outbounds":[{"type":"direct"}]}""", CancellationToken.None));
        // The policy lacks the Public profile, so capture fails as incomplete.
        Policy = "Domain|Block\nPrivate|Allow";
        var incomplete = await Assert.ThrowsAsync<InvalidDataException>(
            () => killSwitch.PrepareAsync(engine, TestConfig.Proxy, CancellationToken.None));
        Assert.Equal("firewall_policy_incomplete", incomplete.Message);

        // A truncated state file is refused before any script runs, as the empty script list after
        // clearing shows.
        File.WriteAllText(Path.Combine(folder.Path, "firewall-state.json"), "{\"Profiles\":[");
        runner.Scripts.Clear();
        var corrupt = await Assert.ThrowsAsync<InvalidDataException>(
            () => killSwitch.PrepareAsync(engine, TestConfig.Proxy, CancellationToken.None));
        Assert.Equal("kill_switch_state_invalid", corrupt.Message);
        Assert.Empty(runner.Scripts);
    }

    [Fact]
    public async Task A_failed_disable_carries_its_output_and_keeps_the_saved_policy()
    {
        await killSwitch.PrepareAsync(engine, TestConfig.Proxy, CancellationToken.None);
        // From here on, every script fails with exit code 1 and multi-line output.
        runner.Answer = _ => new PowerShellResult(1, "Access denied\r\n  at line 3 ");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => killSwitch.DisableAsync(CancellationToken.None));

        // The output is trimmed and its line break and indentation are reduced to single spaces in
        // the message, and the saved policy is kept for a later retry.
        Assert.Equal("kill_switch_disable_failed:Access denied at line 3", error.Message);
        Assert.True(killSwitch.HasPersistedState);
    }
}
