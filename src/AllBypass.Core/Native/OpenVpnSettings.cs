using System.Text.RegularExpressions;

namespace AllBypass.Core.Native;

/// <summary>Reads OpenVPN Connect's user settings.</summary>
public static class OpenVpnSettings
{
    /// <summary>
    /// True when OpenVPN Connect's config.json (in the user's application data) sets allowLocalDnsResolvers
    /// to true. <paramref name="detail"/> is that entry as it stands in the file, or why none was read.
    /// </summary>
    public static bool AllowLocalDnsResolvers(out string detail)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "OpenVPN Connect", "config.json");
        try
        {
            var entry = Regex.Match(File.ReadAllText(path), "\"allowLocalDnsResolvers\"\\s*:\\s*[^,}\\r\\n]*");
            detail = entry.Success ? entry.Value.Trim() : "no allowLocalDnsResolvers entry in " + path;
            return entry.Success && entry.Value.EndsWith("true", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            detail = ex.Message;
            return false;
        }
    }
}
