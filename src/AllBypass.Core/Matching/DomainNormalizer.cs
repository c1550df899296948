using System.Globalization;

namespace AllBypass.Core.Matching;

/// <summary>
/// Turns user-entered hostnames into the form the rule matcher compares: lowercased, trailing-dot and
/// scheme stripped, and converted to ASCII/punycode so unicode and ACE domains match the same rule.
/// </summary>
public static class DomainNormalizer
{
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// Normalizes <paramref name="host"/>. On success <paramref name="punycode"/> is the lowercase ASCII
    /// form used for matching and <paramref name="display"/> is the readable unicode form for the UI.
    /// </summary>
    public static bool TryNormalize(string? host, out string punycode, out string display)
    {
        punycode = string.Empty;
        display = string.Empty;

        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var trimmed = host.Trim().Trim('.');
        if (trimmed.Length == 0 || trimmed.Contains(' '))
        {
            return false;
        }

        // Reduce a pasted http(s) URL to its host; any other text containing a path is refused.
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }
            trimmed = uri.Host;
        }
        else if (trimmed.Contains('/', StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            punycode = Idn.GetAscii(trimmed).Trim('.').ToLowerInvariant();
            display = Idn.GetUnicode(punycode);

            // A valid label is letters, digits and hyphens, separated by dots.
            return punycode.Length > 0 &&
                   punycode.All(c => char.IsLetterOrDigit(c) || c is '-' or '.');
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Lowercase ASCII host with a trailing dot removed, falling back to a simple lowercase fold.</summary>
    public static string NormalizeHost(string? host)
    {
        if (TryNormalize(host, out var punycode, out _))
        {
            return punycode;
        }
        return host?.Trim().Trim('.').ToLowerInvariant() ?? string.Empty;
    }
}
