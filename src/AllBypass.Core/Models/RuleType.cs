namespace AllBypass.Core.Models;

/// <summary>What a <see cref="BypassRule"/> value names.</summary>
public enum RuleType
{
    DomainSuffix,
    DomainExact,
    Ip,
    Cidr,
    IpRange,
}
