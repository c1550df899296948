using System.Net;

namespace AllBypass.Core.Models;

/// <summary>A point-in-time view of network topology, produced by the adapter/route gate.</summary>
public sealed class TopologySnapshot
{
    public DateTimeOffset CapturedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The chosen non-VPN physical uplink — the only path bypass traffic may use.</summary>
    public uint PhysicalIfIndex { get; init; }
    /// <summary>Interface LUID for the chosen physical uplink. The diagnostic bypass socket may use
    /// <c>IPPROTO_UNICAST_IF</c> only after resolving this LUID to the same live index.</summary>
    public ulong PhysicalLuid { get; init; }
    public string PhysicalName { get; init; } = string.Empty;
    public string PhysicalDescription { get; init; } = string.Empty;
    public IPAddress? GatewayV4 { get; init; }
    public IPAddress? GatewayV6 { get; init; }
    public IReadOnlyList<string> PhysicalSubnets { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IPAddress> PhysicalDnsServers { get; init; } = Array.Empty<IPAddress>();

    public bool VpnActive { get; init; }
    public IReadOnlyList<AdapterInfo> VpnInterfaces { get; init; } = Array.Empty<AdapterInfo>();
    public IReadOnlyList<IPAddress> VpnDnsServers { get; init; } = Array.Empty<IPAddress>();

    public IReadOnlyList<AdapterInfo> AllAdapters { get; init; } = Array.Empty<AdapterInfo>();
    public IReadOnlyList<RouteInfo> Routes { get; init; } = Array.Empty<RouteInfo>();

    public static TopologySnapshot Empty { get; } = new();
}

public sealed class AdapterInfo
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public uint IfIndex { get; init; }
    public ulong Luid { get; init; }
    public uint IfType { get; init; }
    public string OperStatus { get; init; } = string.Empty;
    public IReadOnlyList<IPAddress> UnicastAddresses { get; init; } = Array.Empty<IPAddress>();
    public IReadOnlyList<IPAddress> Gateways { get; init; } = Array.Empty<IPAddress>();
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = Array.Empty<IPAddress>();
    public uint Ipv4Metric { get; init; }
    public bool IsTunnelOrVirtual { get; init; }
    public bool IsVpnLike { get; init; }
    public bool IsUp { get; init; }
    public IReadOnlyList<string> Subnets { get; init; } = Array.Empty<string>();
}

public sealed class RouteInfo
{
    public string DestinationPrefix { get; init; } = string.Empty;
    public string NextHop { get; init; } = string.Empty;
    public uint IfIndex { get; init; }
    public uint Metric { get; init; }
    public string Protocol { get; init; } = string.Empty;
}

/// <summary>Disposition of one readiness/diagnostic check.</summary>
public enum CheckResult
{
    Pass,
    Warn,
    Fail,
    Skip,
}
