using System.Text.Json;

namespace AllBypass.Core.Native;

/// <summary>One Name Resolution Policy Table rule.</summary>
public sealed class NrptRule
{
    public string Name { get; set; } = "";
    public List<string>? Namespace { get; set; }
    public List<string> NameServers { get; set; } = new();
    public string Comment { get; set; } = "";
}

/// <summary>Reads the NRPT through PowerShell's DNS-client cmdlets.</summary>
public static class NrptQuery
{
    /// <summary>
    /// The configured rules (Get-DnsClientNrptRule), or the effective policy (Get-DnsClientNrptPolicy -Effective)
    /// when <paramref name="effective"/>. Throws with PowerShell's error text when the run fails.
    /// </summary>
    public static List<NrptRule> ListRules(bool effective)
    {
        var script = (effective ? "Get-DnsClientNrptPolicy -Effective" : "Get-DnsClientNrptRule")
            + " | Select-Object Name,Namespace,NameServers,Comment | ConvertTo-Json -Compress";
        var result = ProcessRunner.RunPowerShell(script);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.StdErr.Trim());
        }
        if (string.IsNullOrWhiteSpace(result.StdOut))
        {
            return new List<NrptRule>();
        }

        using var json = JsonDocument.Parse(result.StdOut);
        var items = json.RootElement.ValueKind == JsonValueKind.Array ? json.RootElement.EnumerateArray().ToList() : new List<JsonElement> { json.RootElement };
        return items.Select(item => new NrptRule
        {
            Name = item.GetProperty("Name").ToString(),
            Namespace = Strings(item.GetProperty("Namespace")),
            NameServers = Strings(item.GetProperty("NameServers")) ?? new List<string>(),
            Comment = item.GetProperty("Comment").ToString()
        }).ToList();
    }

    /// <summary>A JSON string or array of strings as a list; null for JSON null.</summary>
    private static List<string>? Strings(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Select(v => v.ToString()).ToList(),
        JsonValueKind.Null => null,
        _ => new List<string> { value.ToString() }
    };
}
