using System.Net.NetworkInformation;
using System.Net.Sockets;
using AllBypass.Core.Models;

namespace AllBypass.Core.Native;

/// <summary>Picks the physical uplink that bypass traffic leaves through.</summary>
public static class TopologySelector
{
    /// <summary>
    /// Among adapters that are up, not loopback, not tunnel or virtual and have an IPv4 gateway: in "auto" mode
    /// the one whose IPv4 default route metric plus interface metric is lowest, in any other mode the one with
    /// <paramref name="pinnedIfIndex"/>. Null when there is none.
    /// </summary>
    public static AdapterInfo? SelectPhysical(IReadOnlyList<AdapterInfo> adapters, IReadOnlyList<RouteInfo> routes, string mode = "auto", uint pinnedIfIndex = 0)
    {
        var candidates = adapters.Where(a => a.IsUp && a.IfType != (uint)NetworkInterfaceType.Loopback && !a.IsTunnelOrVirtual
            && a.Gateways.Any(g => g.AddressFamily == AddressFamily.InterNetwork));
        if (mode != "auto")
        {
            return candidates.FirstOrDefault(a => a.IfIndex == pinnedIfIndex);
        }
        return candidates.MinBy(a => routes.Where(r => r.IfIndex == a.IfIndex && r.DestinationPrefix == "0.0.0.0/0")
            .Select(r => (long)r.Metric + a.Ipv4Metric).DefaultIfEmpty(long.MaxValue).Min());
    }
}
