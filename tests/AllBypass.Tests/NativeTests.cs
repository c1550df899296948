/*
 * Tests the host-facing code: the CLI's diagnose run inside its own network namespace,
 * TopologySelector's choice of uplink, and adding then removing a real host route through
 * IpHelper.
 */
using System.Net;
using System.Net.Sockets;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;

namespace AllBypass.Tests;

public class NativeTests
{
    [Fact]
    public void Diagnose_InAnIsolatedNetworkNamespace_RunsAllSixChecks_AndFailsTheGate()
    {
        var cli = Path.Combine(AppContext.BaseDirectory, "AllBypass.Cli.dll");
        // On Unix, .NET's ApplicationData folder follows XDG_CONFIG_HOME, so pointing that at a
        // temp directory makes OpenVpnSettings read the config.json written here.
        var config = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(config, "OpenVPN Connect"));
        File.WriteAllText(Path.Combine(config, "OpenVPN Connect", "config.json"), "{ \"allowLocalDnsResolvers\": false }");
        // unshare -n gives the CLI a fresh network namespace where loopback, brought up first, is
        // the only link, so no check can reach a real network. The test expects exit code 2 and
        // GATE: FAIL.
        var run = ProcessRunner.Run("unshare", $"-n sh -c \"ip link set lo up; XDG_CONFIG_HOME='{config}' exec dotnet '{cli}' diagnose\"", TimeSpan.FromMinutes(2));
        Directory.Delete(config, recursive: true);

        Assert.Equal(2, run.ExitCode);
        // The last text is the detail from OpenVpnSettings: the regex stops at the closing brace
        // and Trim drops the space before it.
        foreach (var text in new[] { "=== 1. Adapters and routes ===", "=== 2. Direct-egress proof ===", "=== 3. Port 53 bind test ===",
                     "=== 4. NRPT probe ===", "FAIL: probe listener did not receive a query.", "=== 5. WFP scan ===", "=== 6. Existing OpenVPN NRPT '.' rule ===", "Summary:", "GATE: FAIL",
                     "allowLocalDnsResolvers=false (\"allowLocalDnsResolvers\": false)" })
        {
            Assert.Contains(text, run.StdOut);
        }
    }

    [Fact]
    public void SelectPhysical_PassesOverTunnelsAndLoopback_PicksLowestDefaultRoutePlusInterfaceMetric_OrThePinnedIndex()
    {
        AdapterInfo Adapter(uint index, uint metric, uint type = 6, bool tunnel = false) =>
            new() { IfIndex = index, Ipv4Metric = metric, IfType = type, IsTunnelOrVirtual = tunnel, IsUp = true, Gateways = new[] { IPAddress.Parse("192.0.2.1") } };
        var loopback = Adapter(1, 0, type: 24);
        var tunnel = Adapter(2, 0, tunnel: true);
        var wired = Adapter(3, 50);
        var wifi = Adapter(4, 20);
        var other = Adapter(5, 1);
        // Auto mode adds each default route's metric to the interface metric: wired 10 + 50 = 60,
        // wifi 30 + 20 = 50, other 60 + 1 = 61, so wifi wins. Loopback (type 24) and the tunnel
        // are filtered out before any sum.
        var routeMetrics = new Dictionary<uint, uint> { [1] = 0, [2] = 0, [3] = 10, [4] = 30, [5] = 60 };
        var routes = routeMetrics.Select(m => new RouteInfo { DestinationPrefix = "0.0.0.0/0", IfIndex = m.Key, Metric = m.Value }).ToList();
        var adapters = new[] { loopback, tunnel, wired, wifi, other };

        Assert.Same(wifi, TopologySelector.SelectPhysical(adapters, routes));
        Assert.Same(wired, TopologySelector.SelectPhysical(adapters, routes, "pinned", 3));
        // Pinning index 2 gives null because the tunnel is filtered out before the pinned lookup.
        Assert.Null(TopologySelector.SelectPhysical(adapters, routes, "pinned", 2));
        Assert.Null(TopologySelector.SelectPhysical(new[] { loopback, tunnel }, routes));
    }

    [Fact]
    public void CreateRoute_ThenDeleteRoute_OfAHostRouteThroughThePhysicalGateway()
    {
        var physical = TopologySelector.SelectPhysical(IpHelper.GetAdapters(), IpHelper.GetRoutes())!;
        var gateway = physical.Gateways.First(g => g.AddressFamily == AddressFamily.InterNetwork);
        var prefix = IpPrefix.Host(IPAddress.Parse("198.51.100.77"));
        // Present matches prefix, next hop, interface and metric, so a different route to the same
        // host does not count.
        bool Present() => IpHelper.GetRoutes().Any(r => r.DestinationPrefix == "198.51.100.77/32" && r.NextHop == gateway.ToString() && r.IfIndex == physical.IfIndex && r.Metric == 1);

        Assert.Equal(0u, IpHelper.CreateRoute(prefix, physical.IfIndex, gateway, metric: 1));
        Assert.True(Present());
        // A second create of the same route must return 5010 rather than 0, and deleting the
        // removed route must return 1168.
        Assert.Equal(5010u, IpHelper.CreateRoute(prefix, physical.IfIndex, gateway, metric: 1));
        Assert.Equal(0u, IpHelper.DeleteRoute(prefix, physical.IfIndex, gateway));
        Assert.False(Present());
        Assert.Equal(1168u, IpHelper.DeleteRoute(prefix, physical.IfIndex, gateway));
    }
}
