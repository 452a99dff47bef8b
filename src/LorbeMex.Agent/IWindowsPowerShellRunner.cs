namespace LorbeMex.Agent;

/// <summary>
/// Runs a PowerShell script and returns its result.
/// </summary>
public interface IWindowsPowerShellRunner
{
    Task<PowerShellResult> RunAsync(string script, CancellationToken cancellationToken);
}
