using System.Net;

namespace AllBypass.Core.Matching;

/// <summary>
/// Decides whether a resolver address is safe to pin. A VPN frequently injects its own DNS server as the
/// default route, so pinning that address as a bypass destination would either loop queries through the
/// tunnel or forbid them from reaching the tunnel's own resolver.
/// </summary>
public static class ResolverGuard
{
    /// <summary>
    /// True when <paramref name="candidate"/> equals any address the VPN advertises as its DNS server.
    /// Comparison is on the normalized (non-mapped) form so <c>::ffff:10.0.0.1</c> still matches <c>10.0.0.1</c>.
    /// </summary>
    public static bool ShouldRejectPin(IPAddress candidate, IEnumerable<IPAddress> vpnDnsServers)
    {
        var normalized = IpPrefix.Normalize(candidate);

        foreach (var server in vpnDnsServers)
        {
            if (IpPrefix.Normalize(server).Equals(normalized))
            {
                return true;
            }
        }

        return false;
    }
}
