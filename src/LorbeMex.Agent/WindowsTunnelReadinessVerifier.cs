using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LorbeMex.Agent.Core;

namespace LorbeMex.Agent;

internal interface IWindowsTunnelReadinessVerifier
{
    Task VerifyAsync(string interfaceAlias, CancellationToken cancellationToken);
}

internal sealed class WindowsTunnelReadinessVerifier : IWindowsTunnelReadinessVerifier
{
    private static readonly Uri[] ProbeUrls =
    [
        new("https://cp.cloudflare.com/generate_204"),
        new("https://www.gstatic.com/generate_204"),
    ];

    /// <summary>
    /// Winsock's IP_UNICAST_IF and IPV6_UNICAST_IF (both 31), which pin a socket to one interface;
    /// SocketOptionName has no member for them.
    /// </summary>
    private const SocketOptionName UnicastInterfaceOption = (SocketOptionName)31;

    private readonly AgentFileLogger diagnostics;

    public WindowsTunnelReadinessVerifier(AgentFileLogger diagnostics)
    {
        this.diagnostics = diagnostics;
    }

    public async Task VerifyAsync(
        string interfaceAlias,
        CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 8.5 second budget covers waiting for addresses plus both probe rounds; each round
        // gets at most 4 seconds of it.
        budget.CancelAfter(TimeSpan.FromMilliseconds(8_500));
        try
        {
            var bindings = await WaitForTunnelBindingsAsync(
                () => ReadTunnelBindings(interfaceAlias),
                budget.Token).ConfigureAwait(false);

            using var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.Zero,
                ConnectCallback = (context, token) => ConnectThroughTunnelAsync(context.DnsEndPoint, bindings, token),
            };
            using var client = new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };

            // Two rounds, with a 250 ms pause only between them, so the worst case stays inside
            // the overall budget.
            for (var attempt = 0; attempt < 2; attempt += 1)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(4));
                var probes = ProbeUrls
                    .Select(url => ProbeAsync(client, url, deadline.Token))
                    .ToList();
                // The first probe to return a 204 wins; a failed probe is dropped and the loop
                // waits on the rest.
                while (probes.Count > 0)
                {
                    var completed = await Task.WhenAny(probes).ConfigureAwait(false);
                    probes.Remove(completed);
                    if (await completed.ConfigureAwait(false))
                    {
                        // A success that lands just as the budget expires is still treated as a
                        // timeout.
                        budget.Token.ThrowIfCancellationRequested();
                        // Cancelling the round deadline stops the probe still in flight before
                        // returning.
                        await deadline.CancelAsync().ConfigureAwait(false);
                        diagnostics.Info("tunnel_probe_succeeded");
                        return;
                    }
                }
                // Leaving the loop after every probe failed still checks the budget, so a spent
                // budget ends in the failure path below.
                budget.Token.ThrowIfCancellationRequested();
                if (attempt == 0)
                    await Task.Delay(250, budget.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        // Reached when both rounds fail or the budget runs out; cancellation by the caller skips
        // this and propagates instead.
        diagnostics.Warn(
            "tunnel_probe_failed",
            "reason=https_unreachable_through_tun");
        throw new InvalidOperationException("traffic_validation_failed");
    }

    /// <summary>
    /// Polls every 125 ms until the adapter reports at least one address; transient adapter query
    /// errors count as "not yet".
    /// </summary>
    internal static async Task<TunnelBinding[]> WaitForTunnelBindingsAsync(
        Func<TunnelBinding[]> readBindings,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var bindings = readBindings();
                if (bindings.Length > 0)
                    return bindings;
            }
            catch (NetworkInformationException)
            {
            }
            await Task.Delay(125, cancellationToken).ConfigureAwait(false);
        }
    }

    internal sealed record TunnelBinding(IPAddress Address, int InterfaceIndex);

    /// <summary>
    /// Returns an empty array when no adapter with this name is up, which keeps the caller polling.
    /// </summary>
    private static TunnelBinding[] ReadTunnelBindings(string interfaceAlias)
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(candidate => string.Equals(
                candidate.Name,
                interfaceAlias,
                StringComparison.OrdinalIgnoreCase)
                && candidate.OperationalStatus == OperationalStatus.Up);
        if (adapter is null) return [];
        var properties = adapter.GetIPProperties();
        // Loopback and IPv6 link-local addresses are excluded; each remaining address carries the
        // interface index for its family.
        return properties.UnicastAddresses
            .Select(unicast => unicast.Address)
            .Where(address => !IPAddress.IsLoopback(address)
                && (address.AddressFamily == AddressFamily.InterNetwork
                    || (address.AddressFamily == AddressFamily.InterNetworkV6
                        && !address.IsIPv6LinkLocal)))
            .Select(address => new TunnelBinding(
                address,
                address.AddressFamily == AddressFamily.InterNetwork
                    ? properties.GetIPv4Properties().Index
                    : properties.GetIPv6Properties().Index))
            .ToArray();
    }

    private static async Task<bool> ProbeAsync(
        HttpClient client,
        Uri url,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Only 204 No Content counts; a redirect or portal page fails the probe because
            // redirects are not followed.
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every connection is bound to a tunnel address and pinned to its interface, so success proves
    /// traffic went through the tunnel.
    /// </summary>
    private static async ValueTask<Stream> ConnectThroughTunnelAsync(
        DnsEndPoint endpoint,
        IReadOnlyList<TunnelBinding> bindings,
        CancellationToken cancellationToken)
    {
        var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken)
            .ConfigureAwait(false);
        foreach (var binding in bindings)
        {
            // Only destinations of the same family as the bound address are tried, for example
            // IPv4 targets with an IPv4 binding.
            foreach (var destination in addresses.Where(address => address.AddressFamily == binding.Address.AddressFamily))
            {
                var socket = new Socket(
                    destination.AddressFamily,
                    SocketType.Stream,
                    ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(binding.Address, 0));
                    socket.SetSocketOption(
                        destination.AddressFamily == AddressFamily.InterNetwork
                            ? SocketOptionLevel.IP
                            : SocketOptionLevel.IPv6,
                        UnicastInterfaceOption,
                        destination.AddressFamily == AddressFamily.InterNetwork
                            ? IPAddress.HostToNetworkOrder(binding.InterfaceIndex)
                            : binding.InterfaceIndex);
                    await socket.ConnectAsync(new IPEndPoint(destination, endpoint.Port), cancellationToken)
                        .ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    // A failed attempt moves on to the next address unless the request itself was
                    // cancelled.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
        throw new HttpRequestException("traffic_validation_failed");
    }
}
