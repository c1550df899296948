namespace AllBypass.Core.Models;

/// <summary>The service's live state, as reported over IPC.</summary>
public sealed class AppStatus
{
    /// <summary>Is the main switch on — the user's intent, which survives network changes.</summary>
    public bool EngineOn { get; set; }

    /// <summary>
    /// Whether the GUI can reach the privileged service at all. Assigned by the client, never by the
    /// service itself — it is the service that cannot report being unreachable.
    /// </summary>
    public bool ServiceReachable { get; set; } = true;

    /// <summary>Is a VPN adapter currently detected for the tunnel role.</summary>
    public bool VpnActive { get; set; }

    public string VpnName { get; set; } = string.Empty;
    public string VpnDescription { get; set; } = string.Empty;
    public uint VpnIfIndex { get; set; }

    public string PhysicalName { get; set; } = string.Empty;
    public string PhysicalGateway { get; set; } = string.Empty;
    public uint PhysicalIfIndex { get; set; }

    public DnsInterceptMode InterceptMode { get; set; }
    public string InterceptDegradedReason { get; set; } = string.Empty;

    public int ActiveRouteCount { get; set; }
    public int DynamicRouteCount { get; set; }

    /// <summary>Where are outbound requests coming from now — the VPN exit.</summary>
    public string? TunnelPublicIp { get; set; }

    /// <summary>Where would they come from if the engine were off — the physical exit.</summary>
    public string? BypassPublicIp { get; set; }

    /// <summary>Engine endpoint (loopback only, random port).</summary>
    public string ListenEndpoint { get; set; } = string.Empty;

    public string PacUrl { get; set; } = string.Empty;

    /// <summary>Free-form, human-readable fault detail when <see cref="EngineOn"/> but something is off.</summary>
    public string FaultMessage { get; set; } = string.Empty;

    public bool Applying { get; set; }

    /// <summary>
    /// True when Safety Guard has determined that internet egress would not be protected right now —
    /// the engine is on but no VPN is detected, or it has slept. Direct sends are refused rather than
    /// leaked; the UI uses this to tell the user why nothing is reaching the network.
    /// </summary>
    public bool DirectPathBlocked { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A local process observed talking through the tunnel. Shown in diagnostics so the user can
/// bypass per app without reaching for netstat.</summary>
public sealed class TunneledEndpoint
{
    public string Address { get; set; } = string.Empty;
    public string Ports { get; set; } = string.Empty;
    public string Programs { get; set; } = string.Empty;
    public int Connections { get; set; }

    /// <summary>A rule that would let this endpoint leave directly, when that is even possible.</summary>
    public string SuggestedBlock { get; set; } = string.Empty;
}

/// <summary>Result of testing one host or IP against the ruleset, with the route it would take.</summary>
public sealed class HostTestResult
{
    public string Host { get; set; } = string.Empty;
    public bool Matched { get; set; }
    public string? MatchedRule { get; set; }
    public List<string> ResolvedIps { get; set; } = new();
    public uint BestIfIndex { get; set; }
    public string BestInterfaceName { get; set; } = string.Empty;
    public string BestNextHop { get; set; } = string.Empty;

    /// <summary>True when the kernel would send the address out the physical interface while we own one.</summary>
    public bool HasOwnedRoute { get; set; }
    public string Summary { get; set; } = string.Empty;

    /// <summary>First public exit address observed when the test briefly routed this destination directly.</summary>
    public string? ObservedPublicIp { get; set; }
}
