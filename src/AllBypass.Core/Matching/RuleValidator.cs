/*
 * Checks one rule against the syntax of its type and, when it passes, replaces Value with a
 * normalized form. Domains go through DomainNormalizer, single addresses through
 * IpPrefix.Normalize and CIDR blocks through CidrMath.Format, while ranges become a normalized
 * start-end pair. On any failure it returns false with a message quoting the trimmed input and
 * leaves the rule unchanged.
 */
using System.Net;
using AllBypass.Core.Models;

namespace AllBypass.Core.Matching;

/// <summary>
/// Checks a user-entered rule and puts its <see cref="BypassRule.Value"/> into the normalized form the
/// matcher compares, keeping the text as typed in <see cref="BypassRule.DisplayValue"/>.
/// </summary>
public static class RuleValidator
{
    public static bool TryValidate(BypassRule rule, out string error)
    {
        error = string.Empty;
        var typed = rule.Value.Trim();
        string normalized;

        switch (rule.Type)
        {
            case RuleType.DomainSuffix:
            case RuleType.DomainExact:
                if (!DomainNormalizer.TryNormalize(typed, out normalized, out _))
                {
                    error = $"'{typed}' is not a valid domain name.";
                    return false;
                }
                break;

            case RuleType.Ip:
                if (!IPAddress.TryParse(typed, out var ip))
                {
                    error = $"'{typed}' is not an IP address.";
                    return false;
                }
                // Loopback and other special addresses are refused even when they parse.
                if (CidrMath.IsLoopbackOrSpecial(ip))
                {
                    error = $"{typed} is a loopback or special address and cannot be bypassed.";
                    return false;
                }
                normalized = IpPrefix.Normalize(ip).ToString();
                break;

            case RuleType.Cidr:
                if (!IpPrefix.TryParse(typed, out var prefix))
                {
                    error = $"'{typed}' is not a CIDR block.";
                    return false;
                }
                // A block covering every address is refused.
                if (CidrMath.IsDefaultRoute(prefix))
                {
                    error = $"{typed} would capture every destination, including the VPN server.";
                    return false;
                }
                normalized = CidrMath.Format(prefix.Address, prefix.PrefixLength);
                break;

            case RuleType.IpRange:
                if (!IpRangeToCidr.TryParseRange(typed, out var start, out var end))
                {
                    error = $"'{typed}' is not an address range (start-end).";
                    return false;
                }
                try
                {
                    // Split is called only for the ArgumentException it throws on a range it
                    // cannot convert; its result is discarded, and the rule keeps the start-end
                    // text.
                    IpRangeToCidr.Split(start, end);
                }
                catch (ArgumentException ex)
                {
                    error = ex.Message;
                    return false;
                }
                normalized = $"{IpPrefix.Normalize(start)}-{IpPrefix.Normalize(end)}";
                break;

            default:
                error = $"Unknown rule type {rule.Type}.";
                return false;
        }

        // An existing DisplayValue is kept, so validating an already normalized rule again does
        // not overwrite the text first typed.
        if (string.IsNullOrEmpty(rule.DisplayValue))
        {
            rule.DisplayValue = typed;
        }
        rule.Value = normalized;
        return true;
    }
}
