using System.Net;
using System.Text;
using System.Text.Json;
using AllBypass.Core.Ipc;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;

namespace AllBypass.Core.Recovery;

/// <summary>
/// Emergency rollback from the ownership ledger: removes exactly the routes and NRPT rules that
/// <see cref="EngineState"/> lists, then records the engine off, keeping what could not be removed for a later
/// restore and marking a clean shutdown only when nothing failed.
/// </summary>
public static class RestoreEngine
{
    /// <summary>The ledger's default place, <c>AllBypass\state.json</c> under CommonApplicationData.</summary>
    public static string DefaultStatePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AllBypass", "state.json");

    /// <summary>
    /// Removes what the ledger at <paramref name="statePath"/> (default place when null) owns; one failure
    /// does not stop the rest. Without <paramref name="force"/> a ledger that records a clean shutdown
    /// with the engine off is left alone. Returns a summary of what was removed and what failed.
    /// </summary>
    public static string RestoreFromState(string? statePath, bool force)
    {
        statePath ??= DefaultStatePath;
        EngineState? state;
        try
        {
            state = JsonSerializer.Deserialize<EngineState>(File.ReadAllText(statePath), JsonOptions.Indented);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return $"Could not read {statePath}: {ex.Message}";
        }

        if (state is null)
        {
            return $"Could not read {statePath}: it holds no ledger.";
        }
        if (!force && !state.EngineOn && state.LastCleanShutdownUtc != null)
        {
            return $"{statePath} records a clean shutdown at {state.LastCleanShutdownUtc:u}; nothing restored.";
        }

        var removed = new List<string>();
        var failed = new List<string>();
        var kept = new EngineState();
        foreach (var route in state.OwnedRoutes)
        {
            var code = IpPrefix.TryParse(route.Prefix, out var prefix) && IPAddress.TryParse(route.NextHop, out var nextHop)
                ? IpHelper.DeleteRoute(prefix, route.IfIndex, nextHop)
                : 87u; // ERROR_INVALID_PARAMETER
            if (code == 0)
            {
                removed.Add($"route {route.Prefix} via {route.NextHop}");
            }
            else
            {
                failed.Add($"route {route.Prefix} via {route.NextHop}: error {code}");
                kept.OwnedRoutes.Add(route);
            }
        }

        foreach (var name in state.OwnedNrptRuleNames)
        {
            var result = ProcessRunner.RunPowerShell($"Remove-DnsClientNrptRule -Name '{name.Replace("'", "''")}' -Force");
            if (result.ExitCode == 0)
            {
                removed.Add("NRPT rule " + name);
            }
            else
            {
                failed.Add($"NRPT rule {name}: {result.StdErr.Trim()}");
                kept.OwnedNrptRuleNames.Add(name);
            }
        }

        kept.LastCleanShutdownUtc = failed.Count == 0 ? DateTimeOffset.UtcNow : null;
        File.WriteAllText(statePath, JsonSerializer.Serialize(kept, JsonOptions.Indented));

        var summary = new StringBuilder($"Restored from {statePath}.");
        summary.AppendLine();
        summary.AppendLine(removed.Count == 0 ? "Removed: nothing." : "Removed: " + string.Join("; ", removed));
        summary.Append(failed.Count == 0 ? "Failed: nothing." : "Failed: " + string.Join("; ", failed));
        return summary.ToString();
    }
}
