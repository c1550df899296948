// TEMPORARY signatures so the tree compiles; the Native helper replaces this file.
using System.Net;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
namespace AllBypass.Core.Native;
public static class ServiceLookup { public static bool IsAdministrator() => Environment.IsPrivilegedProcess; }
public sealed class ProcessResult { public int ExitCode { get; init; } public string StdOut { get; init; } = ""; public string StdErr { get; init; } = ""; }
public static class ProcessRunner { public static ProcessResult Run(string fileName, string arguments, TimeSpan timeout, string? workingDirectory = null) => throw new NotImplementedException(); }
public static class IpHelper
{
    public static IReadOnlyList<AdapterInfo> GetAdapters() => throw new NotImplementedException();
    public static IReadOnlyList<RouteInfo> GetRoutes() => throw new NotImplementedException();
    public static uint CreateRoute(IpPrefix prefix, uint ifIndex, IPAddress nextHop, uint metric) => throw new NotImplementedException();
    public static uint DeleteRoute(IpPrefix prefix, uint ifIndex, IPAddress nextHop) => throw new NotImplementedException();
}
public static class TopologySelector { public static AdapterInfo? SelectPhysical(IReadOnlyList<AdapterInfo> adapters, IReadOnlyList<RouteInfo> routes, string mode = "auto", uint pinnedIfIndex = 0) => throw new NotImplementedException(); }
public static class UdpTable { public static List<PortOwner> GetUdpPort53Owners() => throw new NotImplementedException(); }
public static class OpenVpnSettings { public static bool AllowLocalDnsResolvers(out string detail) => throw new NotImplementedException(); }
public sealed class NrptRule { public string Name { get; set; } = ""; public List<string>? Namespace { get; set; } public List<string> NameServers { get; set; } = new(); public string Comment { get; set; } = ""; }
public static class NrptQuery { public static List<NrptRule> ListRules(bool effective) => throw new NotImplementedException(); }
