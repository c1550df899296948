using System.Text.Json.Serialization;

namespace AllBypass.Core.Models;

/// <summary>
/// Persisted ownership ledger: the exact set of kernel and registry state this product created, so a
/// fresh service instance can clean up after an unclean exit, forced termination, or reboot. Only items
/// listed here are removed during startup cleanup; nothing belonging to other software is ever touched.
/// </summary>
public sealed class EngineState
{
    public bool EngineOn { get; set; }
    public DateTimeOffset? LastCleanShutdownUtc { get; set; }
    public List<OwnedRoute> OwnedRoutes { get; set; } = new();
    public List<string> OwnedNrptRuleNames { get; set; } = new();
    public List<string> PinnedResolverIps { get; set; } = new();
}

/// <summary>One IP route the engine owns — static or dynamically learned.</summary>
public sealed class OwnedRoute
{
    public string Prefix { get; set; } = string.Empty;
    public uint IfIndex { get; set; }
    public string NextHop { get; set; } = string.Empty;
    public RouteKind Kind { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public DateTimeOffset LastUsedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The rule id that owns this static route; <c>null</c> for dynamic routes.</summary>
    public string? Source { get; set; }

    /// <summary>Connections currently riding this dynamic route. Removal is refused while nonzero.</summary>
    public int RefCount { get; set; } = 1;
}
