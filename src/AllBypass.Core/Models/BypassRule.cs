namespace AllBypass.Core.Models;

/// <summary>A single user-defined destination that should leave the tunnel.</summary>
public sealed class BypassRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public RuleType Type { get; set; }

    /// <summary>Normalized form: punycode domain, or canonical CIDR/IP string.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Human-readable form, e.g. the unicode domain the user originally typed.</summary>
    public string DisplayValue { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
    public string Note { get; set; } = string.Empty;
    public string Group { get; set; } = "Default";

    /// <summary>Last successfully resolved IPs for domain rules. Reused while a refresh is in flight.</summary>
    public List<string> ResolvedIps { get; set; } = new();

    public DateTimeOffset? LastRefreshUtc { get; set; }

    public BypassRule Clone() => new()
    {
        Id = Id,
        Type = Type,
        Value = Value,
        DisplayValue = DisplayValue,
        Enabled = Enabled,
        Note = Note,
        Group = Group,
        ResolvedIps = new List<string>(ResolvedIps),
        LastRefreshUtc = LastRefreshUtc,
    };
}
