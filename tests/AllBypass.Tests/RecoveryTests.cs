/*
 * Integration tests for recovery: they install real /32 host routes through the physical adapter's
 * IPv4 gateway, write a JSON ledger of owned state, and check that restore removes what the ledger
 * lists. The first test drives the CLI "restore" command against the default state path. The
 * second calls RestoreFromState directly on a temp file. Each test deletes its ledger in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AllBypass.Core.Ipc;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;
using AllBypass.Core.Recovery;

namespace AllBypass.Tests;

public class RecoveryTests
{
    /// <summary>Host routes through this machine's physical gateway, installed as the engine would own them.</summary>
    private static List<OwnedRoute> InstallOwnedRoutes(params string[] hosts)
    {
        // The null-forgiving result makes the next line throw if no physical adapter is selected;
        // the first IPv4 gateway becomes the next hop.
        var physical = TopologySelector.SelectPhysical(IpHelper.GetAdapters(), IpHelper.GetRoutes())!;
        var gateway = physical.Gateways.First(g => g.AddressFamily == AddressFamily.InterNetwork);
        return hosts.Select(host =>
        {
            var prefix = IpPrefix.Host(IPAddress.Parse(host));
            // Accepts 0 or 5010 (object already exists), so a route left over from an earlier run
            // does not fail setup.
            Assert.Contains(IpHelper.CreateRoute(prefix, physical.IfIndex, gateway, metric: 1), new[] { 0u, 5010u });
            return new OwnedRoute { Prefix = prefix.ToString(), IfIndex = physical.IfIndex, NextHop = gateway.ToString() };
        }).ToList();
    }

    private static bool InKernelTable(OwnedRoute route) => IpHelper.GetRoutes().Any(r => r.DestinationPrefix == route.Prefix);

    private static void WriteLedger(string path, EngineState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions.Indented));
    }

    [Fact]
    public async Task Restore_RemovesOwnedRoutes_ReportsNrptFailure_AndKeepsOnlyTheFailedRuleInTheLedger()
    {
        var path = RestoreEngine.DefaultStatePath;
        var routes = InstallOwnedRoutes("198.51.100.81", "198.51.100.82");
        // The NRPT rule is listed but never created, so removing it should fail while the routes
        // are still removed.
        WriteLedger(path, new EngineState { EngineOn = true, OwnedRoutes = routes, OwnedNrptRuleNames = { "AllBypassTest" } });
        try
        {
            var (code, output, _) = await Cli.RunAsync("restore");
            Assert.Equal(0, code);
            Assert.Contains("Removed: route 198.51.100.81/32", output);
            Assert.Contains("Failed: NRPT rule AllBypassTest: ", output);
            Assert.Contains("No proxy backup to restore.", output);
            Assert.DoesNotContain(routes, InKernelTable);

            var ledger = JsonSerializer.Deserialize<EngineState>(File.ReadAllText(path), JsonOptions.Indented)!;
            Assert.False(ledger.EngineOn);
            // Only the failed NRPT rule survives in the ledger; the removed routes are dropped.
            Assert.Null(ledger.LastCleanShutdownUtc);
            Assert.Empty(ledger.OwnedRoutes);
            Assert.Equal(new[] { "AllBypassTest" }, ledger.OwnedNrptRuleNames);
            // A second run removes nothing and retries the still-listed rule.
            var again = (await Cli.RunAsync("restore")).Out;
            Assert.Contains("Removed: nothing.", again);
            Assert.Contains("Failed: NRPT rule AllBypassTest: ", again);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RestoreFromState_KeepsACleanLedgerUnlessForced_AndOneFailureDoesNotStopTheRest()
    {
        var path = Path.Combine(Path.GetTempPath(), $"allbypass-{Guid.NewGuid():N}.json");
        // A missing ledger is reported in the summary, not thrown.
        Assert.StartsWith("Could not read " + path, RestoreEngine.RestoreFromState(path, force: true));

        var routes = InstallOwnedRoutes("198.51.100.83");
        // Puts a route that was never installed first, so its removal fails with 1168 (not found)
        // before the real route is handled.
        routes.Insert(0, new OwnedRoute { Prefix = "198.51.100.84/32", IfIndex = routes[0].IfIndex, NextHop = routes[0].NextHop });
        WriteLedger(path, new EngineState { LastCleanShutdownUtc = DateTimeOffset.UtcNow, OwnedRoutes = routes });
        try
        {
            // A ledger with LastCleanShutdownUtc set is left alone unless forced, so the installed
            // route stays.
            Assert.Contains("nothing restored", RestoreEngine.RestoreFromState(path, force: false));
            Assert.True(InKernelTable(routes[1]));

            var summary = RestoreEngine.RestoreFromState(path, force: true);
            Assert.Contains("route 198.51.100.84/32 via " + routes[0].NextHop + ": error 1168", summary);
            Assert.False(InKernelTable(routes[1]));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
