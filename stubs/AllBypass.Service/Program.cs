// Stand-in for the All Bypass Windows service. The privileged engine that installs routes and intercepts
// DNS is not rebuilt: this console program serves the CLI's pipe, one request line and one response line
// per connection, with the rules kept in memory.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AllBypass.Core.Ipc;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;

var rules = new List<BypassRule>();
var matcher = new RuleMatcher();

var listener = Listen();
while (true)
{
    await listener.WaitForConnectionAsync();
    using var pipe = listener;
    listener = Listen(); // a second instance keeps the socket listening while this one answers
    PipeResponse response;
    try
    {
        var line = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync() ?? throw new IOException("Empty request.");
        var request = JsonSerializer.Deserialize<PipeRequest>(line, JsonOptions.Compact)!;
        var payload = await HandleAsync(request.Command, request.Payload);
        response = new PipeResponse { Ok = true, Payload = JsonSerializer.SerializeToElement(payload, JsonOptions.Compact) };
    }
    catch (Exception ex)
    {
        response = new PipeResponse { Error = ex.Message };
    }

    try
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, JsonOptions.Compact) + "\n"));
    }
    catch (IOException)
    {
        // the client left without its answer
    }
}

async Task<object> HandleAsync(string command, JsonElement? payload) => command switch
{
    "GetStatus" => GetStatus(),
    "GetConfig" => new AppConfig { Rules = rules },
    "AddRule" => AddRule(Read<BypassRule>(payload)),
    "RemoveRule" => RemoveRule(Read<RemoveRuleRequest>(payload)),
    "TestHost" => await TestHostAsync(Read<TestHostRequest>(payload).Host),
    _ => throw new InvalidOperationException("Unknown command: " + command),
};

static NamedPipeServerStream Listen() =>
    new(PipeClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

static T Read<T>(JsonElement? payload) where T : class =>
    payload?.Deserialize<T>(JsonOptions.Compact) ?? throw new InvalidOperationException("The request has no payload.");

AppStatus GetStatus()
{
    var adapters = IpHelper.GetAdapters();
    var physical = TopologySelector.SelectPhysical(adapters, IpHelper.GetRoutes());
    var vpn = adapters.FirstOrDefault(a => a.IsUp && a.IsVpnLike);
    return new AppStatus
    {
        PhysicalName = physical?.Name ?? string.Empty,
        PhysicalGateway = physical?.Gateways.FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty,
        PhysicalIfIndex = physical?.IfIndex ?? 0,
        VpnActive = vpn is not null,
        VpnName = vpn?.Name ?? string.Empty,
        VpnDescription = vpn?.Description ?? string.Empty,
        VpnIfIndex = vpn?.IfIndex ?? 0,
        InterceptMode = DnsInterceptMode.ResolverOnly,
    };
}

BypassRule AddRule(BypassRule rule)
{
    if (!RuleValidator.TryValidate(rule, out var error))
    {
        throw new InvalidOperationException(error);
    }
    if (rules.Any(r => r.Type == rule.Type && string.Equals(r.Value, rule.Value, StringComparison.OrdinalIgnoreCase)))
    {
        throw new InvalidOperationException($"A {rule.Type} rule for {rule.Value} already exists.");
    }

    rules.Add(rule);
    matcher.ReplaceRules(rules);
    return rule;
}

int RemoveRule(RemoveRuleRequest request)
{
    var removed = rules.RemoveAll(r => r.Id == request.Id || string.Equals(r.Value, request.Value, StringComparison.OrdinalIgnoreCase));
    if (removed == 0)
    {
        throw new InvalidOperationException($"No rule has the id or value '{request.Value ?? request.Id}'.");
    }

    matcher.ReplaceRules(rules);
    return removed;
}

async Task<HostTestResult> TestHostAsync(string host)
{
    var result = new HostTestResult { Host = host, Matched = matcher.Matches(host, out var rule), MatchedRule = rule?.Value };
    IPAddress[] addresses;
    try
    {
        addresses = IPAddress.TryParse(host.Trim('[', ']'), out var literal) ? [literal] : await Dns.GetHostAddressesAsync(host);
    }
    catch (Exception)
    {
        addresses = [];
    }

    result.ResolvedIps = addresses.Select(a => a.ToString()).ToList();
    var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
    var route = target is null ? null : IpHelper.GetRoutes()
        .Select(r => (Route: r, Parsed: IpPrefix.TryParse(r.DestinationPrefix, out var p), Prefix: p))
        .Where(x => x.Parsed && x.Prefix.Contains(target))
        .OrderByDescending(x => x.Prefix.PrefixLength).ThenBy(x => x.Route.Metric)
        .Select(x => x.Route).FirstOrDefault();
    if (route is not null)
    {
        result.BestIfIndex = route.IfIndex;
        result.BestNextHop = route.NextHop;
        result.BestInterfaceName = IpHelper.GetAdapters().FirstOrDefault(a => a.IfIndex == route.IfIndex)?.Name ?? string.Empty;
    }

    result.Summary = (result.Matched ? $"Matches rule {rule!.Value}" : "No rule matches")
        + (target is null ? "; no IPv4 address." : route is null ? $"; no route for {target}." : $"; {target} leaves via {result.BestInterfaceName} (next hop {route.NextHop}).");
    return result;
}
