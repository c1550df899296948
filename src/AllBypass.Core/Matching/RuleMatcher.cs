using System.Net;
using AllBypass.Core.Models;

namespace AllBypass.Core.Matching;

/// <summary>
/// Matches hostnames and literal IPs against the enabled bypass rules. The ruleset is published as an
/// immutable snapshot, so the DNS path can read it without taking a lock while the UI replaces it.
/// </summary>
public sealed class RuleMatcher
{
    private volatile IReadOnlyList<BypassRule> _rules = Array.Empty<BypassRule>();

    /// <summary>Current immutable ruleset, as last handed to <see cref="ReplaceRules"/>.</summary>
    public IReadOnlyList<BypassRule> Rules => _rules;

    /// <summary>
    /// Swaps in an isolated copy of <paramref name="rules"/>. Clones each rule so later caller-side
    /// mutation — including its <c>ResolvedIps</c> list — cannot alter the matcher's snapshot.
    /// </summary>
    public void ReplaceRules(IEnumerable<BypassRule> rules)
    {
        _rules = rules.Select(r => r.Clone()).ToList();
    }

    /// <summary>
    /// Finds the first enabled rule matching <paramref name="host"/>. An address literal is dispatched to
    /// <see cref="Matches(IPAddress, out BypassRule?)"/>; a hostname honors domain-suffix and exact rules.
    /// </summary>
    public bool Matches(string? host, out BypassRule? rule)
    {
        rule = null;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // SocketsHttpHandler hands IP literals straight through; an IPv6 literal
        // arrives bracketed, which IPAddress.TryParse refuses. Try it before folding
        // it into the host-name path or a CIDR rule for the address never matches.
        var bracketed = host.Trim().Trim('[', ']');
        if (IPAddress.TryParse(bracketed, out var literal))
        {
            return Matches(literal, out rule);
        }

        var normalized = DomainNormalizer.NormalizeHost(host);

        foreach (var candidate in _rules)
        {
            if (!candidate.Enabled)
            {
                continue;
            }

            switch (candidate.Type)
            {
                case RuleType.DomainExact:
                    if (string.Equals(normalized, candidate.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        rule = candidate;
                        return true;
                    }
                    break;

                case RuleType.DomainSuffix:
                    if (MatchesSuffix(normalized, candidate.Value))
                    {
                        rule = candidate;
                        return true;
                    }
                    break;
            }
        }

        return false;
    }

    /// <summary>Finds the first enabled rule covering an IP literal.</summary>
    public bool Matches(IPAddress ip, out BypassRule? rule)
    {
        rule = null;
        var address = IpPrefix.Normalize(ip);

        foreach (var candidate in _rules)
        {
            if (!candidate.Enabled)
            {
                continue;
            }

            switch (candidate.Type)
            {
                case RuleType.Ip:
                    if (IPAddress.TryParse(candidate.Value, out var exact) && exact.Equals(address))
                    {
                        rule = candidate;
                        return true;
                    }
                    break;

                case RuleType.Cidr:
                    if (IpPrefix.TryParse(candidate.Value, out var prefix) && prefix.Contains(address))
                    {
                        rule = candidate;
                        return true;
                    }
                    break;

                case RuleType.IpRange:
                    if (IpRangeToCidr.TryParseRange(candidate.Value, out var start, out var end))
                    {
                        foreach (var block in IpRangeToCidr.Split(start, end))
                        {
                            if (block.Contains(address))
                            {
                                rule = candidate;
                                return true;
                            }
                        }
                    }
                    break;
            }
        }

        return false;
    }

    /// <summary>Exact host, or any label-aligned subdomain. <c>example.com</c> never matches <c>fooexample.com</c>.</summary>
    public static bool MatchesSuffix(string host, string suffix) =>
        string.Equals(host, suffix, StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decomposes a static rule into the CIDR blocks its on-link bypass routes will cover. Returns an empty
    /// list for domain rules, whose addresses arrive later through the DNS path.
    /// </summary>
    public IReadOnlyList<IpPrefix> ExpandStaticPrefixes(BypassRule rule)
    {
        switch (rule.Type)
        {
            case RuleType.Ip:
                if (!IPAddress.TryParse(rule.Value, out var ip))
                {
                    return Array.Empty<IpPrefix>();
                }
                return new[] { IpPrefix.Host(ip) };

            case RuleType.Cidr:
                if (!IpPrefix.TryParse(rule.Value, out var prefix))
                {
                    return Array.Empty<IpPrefix>();
                }
                return new[] { prefix };

            case RuleType.IpRange:
                if (!IpRangeToCidr.TryParseRange(rule.Value, out var start, out var end))
                {
                    return Array.Empty<IpPrefix>();
                }
                return IpRangeToCidr.Split(start, end);

            default:
                return Array.Empty<IpPrefix>();
        }
    }
}
