using System.Threading;
using System.Threading.Tasks;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

/// <summary>
/// Runs a PowerShell script and returns its result.
/// </summary>
public interface IWindowsPowerShellRunner
{
    Task<PowerShellResult> RunAsync(string script, CancellationToken cancellationToken);
}
