/*
 * Runs six Windows networking checks in a fixed order and collects the results into one
 * DiagnosticsReport: adapters and routes, a direct-egress test through a temporary host route,
 * port 53 binding, an NRPT redirection probe, a WFP filter export, and a search for existing
 * catch-all '.' NRPT rules. Each step appends its own section to a shared StringBuilder and
 * returns a DiagnosticCheck, and each step turns its exceptions into a Fail result, so a later
 * step still runs after an earlier one throws. The direct-egress step reads the adapters result
 * and is skipped unless it passed. After all checks, RunAsync turns certain outcomes into
 * suggested actions for the user.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using AllBypass.Core.Dns;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;

namespace AllBypass.Core.Diagnostics;

/// <summary>
/// Feasibility diagnostics. Each step checks a precondition that the design depends on.
/// </summary>
public static class DiagnosticsRunner
{
    /// <summary>
    /// Returns the report with one check per step, added in the order the steps run, plus RawText
    /// holding the full log. The cancellation token is passed only to the two async steps.
    /// </summary>
    public static async Task<DiagnosticsReport> RunAsync(CancellationToken cancellationToken = default)
    {
        // The administrator flag is read once here for the report header. The steps that need it
        // query it again themselves.
        var report = new DiagnosticsReport { IsAdministrator = ServiceLookup.IsAdministrator() };
        var raw = new StringBuilder();
        raw.AppendLine("All Bypass Phase 0 diagnostics");
        raw.AppendLine("Designed by Tortavo — https://tortavo.example");
        raw.AppendLine($"Administrator: {report.IsAdministrator}");
        raw.AppendLine();

        // The adapters result is kept because RunDirectEgressAsync only proceeds when it passed.
        var adapters = RunAdapters(raw);
        report.Checks.Add(adapters);

        var direct = await RunDirectEgressAsync(adapters, raw, cancellationToken).ConfigureAwait(false);
        report.Checks.Add(direct);

        var port53 = RunPort53(raw);
        report.Checks.Add(port53);

        var nrpt = await RunNrptProbeAsync(raw, cancellationToken).ConfigureAwait(false);
        report.Checks.Add(nrpt);

        var wfp = RunWfp(raw);
        report.Checks.Add(wfp);

        var ovpn = RunOpenVpnNrpt(raw);
        report.Checks.Add(ovpn);

        // Actions are derived only after every check has run: a failed port 53 bind, a WFP detail
        // string that contains the local-resolver setting as false, and any NRPT result other than
        // Pass, including Skip.
        if (port53.Result == CheckResult.Fail)
        {
            report.Actions.Add("UDP/TCP port 53 could not be bound. Stop and disable the SharedAccess (Internet Connection Sharing) service, or keep DNS intercept in ResolverOnly mode.");
        }
        // Both spellings are matched because the OpenVpnSettings detail text is embedded verbatim,
        // in parentheses, in the WFP check's Detail. The exact format of that text is decided
        // there.
        if (wfp.Detail.Contains("allowLocalDnsResolvers\": false", StringComparison.OrdinalIgnoreCase) ||
            wfp.Detail.Contains("allowLocalDnsResolvers: false", StringComparison.OrdinalIgnoreCase))
        {
            report.Actions.Add("OpenVPN Connect -> Settings -> enable 'Allow using local DNS resolvers', or add pull-filter ignore \"block-outside-dns\" to the profile.");
        }
        if (nrpt.Result != CheckResult.Pass)
        {
            report.Actions.Add("NRPT probe failed. The service will default to ResolverOnly unless intercept is forced.");
        }

        report.RawText = raw.ToString();
        return report;
    }

    /// <summary>
    /// Logs every adapter and route, then asks TopologySelector for the physical interface. The
    /// check passes only if one is found, and the Detail reports how many tunnel or virtual
    /// adapters are up.
    /// </summary>
    private static DiagnosticCheck RunAdapters(StringBuilder raw)
    {
        raw.AppendLine("=== 1. Adapters and routes ===");
        try
        {
            var adapters = IpHelper.GetAdapters();
            var routes = IpHelper.GetRoutes();
            foreach (var adapter in adapters)
            {
                raw.AppendLine($"ifIndex={adapter.IfIndex} name={adapter.Name} type={adapter.IfType} metric={adapter.Ipv4Metric} up={adapter.IsUp} tunnel={adapter.IsTunnelOrVirtual}");
                raw.AppendLine($"  desc={adapter.Description}");
                raw.AppendLine($"  unicast={string.Join(", ", adapter.UnicastAddresses)} gw={string.Join(", ", adapter.Gateways)} dns={string.Join(", ", adapter.DnsServers)}");
            }
            raw.AppendLine("Routes:");
            // Routes are sorted by destination prefix only, so the log is easy to scan; the order
            // has no effect on the result.
            foreach (var route in routes.OrderBy(r => r.DestinationPrefix))
            {
                raw.AppendLine($"  {route.DestinationPrefix} via {route.NextHop} ifIndex={route.IfIndex} metric={route.Metric} proto={route.Protocol}");
            }

            var physical = TopologySelector.SelectPhysical(adapters, routes);
            if (physical == null)
            {
                raw.AppendLine("FAIL: no physical interface with a gateway was detected.");
                return Fail("adapters", "Adapters", "No physical interface with a gateway was detected.");
            }

            raw.AppendLine($"Physical ifIndex={physical.IfIndex} luid={physical.Luid} name={physical.Name} gw={string.Join(",", physical.Gateways)} dns={string.Join(",", physical.DnsServers)}");
            var tunnels = adapters.Where(a => a.IsTunnelOrVirtual && a.IsUp).ToList();
            raw.AppendLine($"Tunnel interfaces: {(tunnels.Count == 0 ? "(none up)" : string.Join(", ", tunnels.Select(t => $"{t.Name}#{t.IfIndex}")))}");
            raw.AppendLine("PASS");
            return Pass("adapters", "Adapters", $"Physical {physical.Name} ifIndex={physical.IfIndex}; tunnels={tunnels.Count}");
        }
        catch (Exception ex)
        {
            raw.AppendLine("FAIL: " + ex.Message);
            return Fail("adapters", "Adapters", ex.Message);
        }
    }

    /// <summary>
    /// Shows that traffic to one host can leave through the physical gateway instead of the tunnel.
    /// It compares the public IP seen through the default path with the one seen after adding a
    /// host route to the physical interface.
    /// </summary>
    private static async Task<DiagnosticCheck> RunDirectEgressAsync(DiagnosticCheck adaptersCheck, StringBuilder raw, CancellationToken cancellationToken)
    {
        raw.AppendLine();
        raw.AppendLine("=== 2. Direct-egress proof ===");
        if (adaptersCheck.Result != CheckResult.Pass)
        {
            raw.AppendLine("SKIP: adapters check did not pass.");
            return Skip("direct-egress", "Direct egress", "Adapters check did not pass.");
        }
        if (!ServiceLookup.IsAdministrator())
        {
            raw.AppendLine("SKIP: administrator rights are required to add a temporary host route.");
            return Skip("direct-egress", "Direct egress", "Administrator rights are required.");
        }

        // Set only when this method created the route, so the finally block never deletes a route
        // that already existed.
        OwnedRoute? added = null;
        try
        {
            // Adapters and routes are read again rather than reused from the adapters check,
            // because that check returns only a summary DiagnosticCheck.
            var adapters = IpHelper.GetAdapters();
            var routes = IpHelper.GetRoutes();
            var physical = TopologySelector.SelectPhysical(adapters, routes);
            // Only an IPv4 gateway qualifies; an interface with only IPv6 gateways fails here.
            var gateway = physical?.Gateways.FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork);
            if (physical == null || gateway == null)
            {
                raw.AppendLine("FAIL: no IPv4 physical gateway.");
                return Fail("direct-egress", "Direct egress", "No IPv4 physical gateway.");
            }

            var before = await FetchPublicIpAsync(null, cancellationToken).ConfigureAwait(false);
            raw.AppendLine($"Public IP before route: {before ?? "(unavailable)"}");

            // resolve api.ipify.org directly through the physical DNS server
            var dns = physical.DnsServers.FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Parse("1.1.1.1");
            var directAddresses = await ResolveDirectAsync("api.ipify.org", dns, cancellationToken).ConfigureAwait(false);
            raw.AppendLine($"api.ipify.org via {dns}: {string.Join(", ", directAddresses)}");
            if (directAddresses.Count == 0)
            {
                raw.AppendLine("FAIL: could not resolve api.ipify.org via the physical DNS server.");
                return Fail("direct-egress", "Direct egress", "Could not resolve api.ipify.org.");
            }

            // Only the first resolved address gets a route. The pinned handler below connects to
            // that same address so the second fetch uses the route.
            var prefix = IpPrefix.Host(directAddresses[0]);
            uint addResult = IpHelper.CreateRoute(prefix, physical.IfIndex, gateway, metric: 1);
            raw.AppendLine($"CreateIpForwardEntry2 {prefix} via {gateway} ifIndex={physical.IfIndex}: {addResult}");
            // A result of 0 or 5010 lets the test continue. With 5010 no OwnedRoute is recorded,
            // so the route is not removed afterwards.
            if (addResult != 0 && addResult != 5010)
            {
                return Fail("direct-egress", "Direct egress", "CreateIpForwardEntry2 failed: " + addResult);
            }
            if (addResult == 0)
            {
                added = new OwnedRoute { Prefix = prefix.ToString(), IfIndex = physical.IfIndex, NextHop = gateway.ToString() };
            }
            // Cancellable pause between creating the route and the second fetch.
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);

            // fetch again through the routed address, not whatever the system resolver returns
            using var pinned = new SocketsHttpHandler
            {
                ConnectCallback = async (context, token) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    // Ignores DNS entirely and dials the routed address on the requested port, so
                    // the TLS host name still comes from the URL while the TCP path follows the
                    // new route.
                    await socket.ConnectAsync(directAddresses[0], context.DnsEndPoint.Port, token).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
            };
            var after = await FetchPublicIpAsync(pinned, cancellationToken).ConfigureAwait(false);
            raw.AppendLine($"Public IP after route: {after ?? "(unavailable)"}");

            var result = after != null && before != null && !after.Equals(before, StringComparison.Ordinal);
            raw.AppendLine(result ? "PASS (before and after public IPs differ)" : "WARN/FAIL: public IPs did not differ; VPN may be off or a kill switch is active.");
            return result ? Pass("direct-egress", "Direct egress", $"before={before} after={after}") : Fail("direct-egress", "Direct egress", $"before={before} after={after}");
        }
        catch (Exception ex)
        {
            raw.AppendLine("FAIL: " + ex.Message);
            return Fail("direct-egress", "Direct egress", ex.Message);
        }
        finally
        {
            // The route is rebuilt from the strings stored in OwnedRoute. It is deleted on every
            // exit path, including after exceptions and early returns.
            if (added != null && IpPrefix.TryParse(added.Prefix, out var prefix) && IPAddress.TryParse(added.NextHop, out var nh))
            {
                var delResult = IpHelper.DeleteRoute(prefix, added.IfIndex, nh);
                raw.AppendLine($"Deleted temporary route: {delResult}");
            }
        }
    }

    private static DiagnosticCheck RunPort53(StringBuilder raw)
    {
        raw.AppendLine();
        raw.AppendLine("=== 3. Port 53 bind test ===");
        var results = new List<string>();
        var ok = false;
        foreach (var address in new[] { "127.0.0.53", "127.0.0.1" })
        {
            var udp = TryBind(address, 53, SocketType.Dgram, ProtocolType.Udp);
            var tcp = TryBind(address, 53, SocketType.Stream, ProtocolType.Tcp);
            results.Add($"{address} UDP={(udp ? "OK" : "FAIL")} TCP={(tcp ? "OK" : "FAIL")}");
            ok |= udp || tcp;
        }
        raw.AppendLine(string.Join("; ", results));
        if (!ok)
        {
            // Owners are looked up only on failure, and only for UDP port 53, to show which
            // process or service holds the port.
            var owners = UdpTable.GetUdpPort53Owners();
            foreach (var owner in owners)
            {
                raw.AppendLine($"owner {owner.Address}:53 pid={owner.ProcessId} process={owner.ProcessName} service={owner.ServiceName}");
            }
            raw.AppendLine("FAIL: could not bind 127.0.0.53:53 or 127.0.0.1:53.");
            return Fail("port53", "Port 53", string.Join(" | ", results) + " owners=" + string.Join(",", owners.Select(o => $"{o.ServiceName}:{o.ProcessId}")));
        }
        raw.AppendLine("PASS");
        return Pass("port53", "Port 53", string.Join(" | ", results));
    }

    private static async Task<DiagnosticCheck> RunNrptProbeAsync(StringBuilder raw, CancellationToken cancellationToken)
    {
        raw.AppendLine();
        raw.AppendLine("=== 4. NRPT probe ===");
        if (!ServiceLookup.IsAdministrator())
        {
            raw.AppendLine("SKIP: administrator rights are required to add an NRPT rule.");
            return Skip("nrpt", "NRPT probe", "Administrator rights are required.");
        }

        UdpClient? listener = null;
        var sawQuery = false;
        try
        {
            try
            {
                // If the port is taken, the probe is skipped rather than failed. A running proxy
                // on the same address would receive the query instead.
                listener = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.53"), 53));
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                raw.AppendLine("SKIP: 127.0.0.53:53 is already bound (All Bypass DNS proxy is running).");
                return Skip("nrpt", "NRPT probe", "Port already bound by the running DNS proxy.");
            }

            // capture one query in the background
            var receive = Task.Run(async () =>
            {
                try
                {
                    // The receive is started before the rule is added so that a query arriving
                    // quickly is not missed. Any exception, including the one caused by disposing
                    // the listener in finally, only leaves sawQuery false.
                    var received = await listener.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    sawQuery = received.Buffer.Length > 0;
                }
                catch (Exception)
                {
                }
            }, cancellationToken);

            // The rule is tagged with a fixed comment, which the finally block uses to find and
            // remove it.
            var script = "Add-DnsClientNrptRule -Namespace 'nrpt-probe.invalid' -NameServers '127.0.0.53' -Comment 'AllBypassProbe' -DisplayName 'AllBypassProbe' | Out-Null\r\n"
                       + "Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'AllBypassProbe' } | ConvertTo-Json -Compress";
            var result = RunEncoded(script);
            raw.AppendLine("Add-DnsClientNrptRule: " + result.StdOut.Trim());
            if (result.ExitCode != 0) raw.AppendLine(result.StdErr.Trim());

            // trigger a query through the DNS client, which applies the NRPT (nslookup does not)
            var lookup = RunEncoded("Resolve-DnsName -Name 'nrpt-probe.invalid' -DnsOnly");
            raw.AppendLine("Resolve-DnsName: " + lookup.StdOut.Trim());

            // Whichever finishes first ends the wait: a received datagram or 3 seconds. On
            // timeout, sawQuery is still false.
            await Task.WhenAny(receive, Task.Delay(3000, cancellationToken)).ConfigureAwait(false);
            raw.AppendLine(sawQuery ? "PASS: probe listener received a query." : "FAIL: probe listener did not receive a query.");
            return sawQuery ? Pass("nrpt", "NRPT probe", "Listener received the probe query.") : Fail("nrpt", "NRPT probe", "Listener did not receive the probe query.");
        }
        catch (Exception ex)
        {
            raw.AppendLine("FAIL: " + ex.Message);
            return Fail("nrpt", "NRPT probe", ex.Message);
        }
        finally
        {
            listener?.Dispose();
            // Removal runs even when adding the rule failed. It removes every rule carrying the
            // probe comment, including ones left behind by earlier runs.
            RunEncoded("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'AllBypassProbe' } | ForEach-Object { Remove-DnsClientNrptRule -Name $_.Name -Force }");
        }
    }

    /// <summary>
    /// Exports the active WFP filters with netsh and counts mentions of "openvpn" and of port 53 in
    /// the output, and records the local-resolver setting. A netsh failure is reported as Skip, not
    /// Fail; only exceptions produce Fail.
    /// </summary>
    private static DiagnosticCheck RunWfp(StringBuilder raw)
    {
        raw.AppendLine();
        raw.AppendLine("=== 5. WFP scan ===");
        try
        {
            var file = Path.Combine(Path.GetTempPath(), "allbypass-wfp.xml");
            var result = ProcessRunner.Run("netsh", $"wfp show filters file=\"{file}\"", TimeSpan.FromSeconds(40));
            raw.AppendLine($"netsh exit={result.ExitCode}");
            // Prefers the exported XML file and falls back to netsh stdout when no file was
            // written. The temp file is deleted right away, and any error while deleting it is
            // ignored.
            var content = File.Exists(file) ? File.ReadAllText(file) : result.StdOut;
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }

            var openVpnHits = CountOccurrences(content, "openvpn", StringComparison.OrdinalIgnoreCase);
            // Detects port 53 only by these two literal text forms, as an attribute value or as
            // element text.
            var port53 = content.Contains("port=\"53\"", StringComparison.OrdinalIgnoreCase) || content.Contains(">53<", StringComparison.Ordinal);
            raw.AppendLine($"openvpn mentions={openVpnHits} port53-mentions={port53}");

            var allow = OpenVpnSettings.AllowLocalDnsResolvers(out var detail);
            var allowText = allow.ToString().ToLowerInvariant();
            raw.AppendLine($"OpenVPN allowLocalDnsResolvers={allowText} ({detail})");

            var exported = result.ExitCode == 0;
            raw.AppendLine(exported ? "PASS (scan completed; inspect mentions above)" : "WARN: netsh could not export the filter list (administrator rights required).");
            return new DiagnosticCheck
            {
                Id = "wfp",
                Title = "WFP scan",
                Result = exported ? CheckResult.Pass : CheckResult.Skip,
                Detail = $"netshExit={result.ExitCode}; openvpnHits={openVpnHits}; port53Mentions={port53}; allowLocalDnsResolvers={allowText} ({detail})"
            };
        }
        catch (Exception ex)
        {
            raw.AppendLine("FAIL: " + ex.Message);
            return Fail("wfp", "WFP scan", ex.Message);
        }
    }

    /// <summary>
    /// Lists configured (not effective) NRPT rules and keeps those whose namespace list contains
    /// the catch-all '.' in either of its two spellings. Finding none gives Warn, not Fail.
    /// </summary>
    private static DiagnosticCheck RunOpenVpnNrpt(StringBuilder raw)
    {
        raw.AppendLine();
        raw.AppendLine("=== 6. Existing OpenVPN NRPT '.' rule ===");
        try
        {
            // A null namespace list is treated as empty, so those rules never match, and Namespace
            // is non-null for every rule that is kept.
            var rules = NrptQuery.ListRules(effective: false).Where(r => (r.Namespace ?? new List<string>()).Any(ns => ns == "." || ns == "DNSRULE:.")).ToList();
            if (rules.Count == 0)
            {
                raw.AppendLine("WARN: no namespace '.' NRPT rule is present (VPN may be disconnected).");
                return new DiagnosticCheck { Id = "openvpn-nrpt", Title = "OpenVPN NRPT", Result = CheckResult.Warn, Detail = "No '.' NRPT rule present." };
            }
            foreach (var rule in rules)
            {
                raw.AppendLine($"name={rule.Name} ns={string.Join(",", rule.Namespace)} servers={string.Join(",", rule.NameServers)} comment={rule.Comment}");
            }
            raw.AppendLine("PASS");
            return Pass("openvpn-nrpt", "OpenVPN NRPT", string.Join(" | ", rules.Select(r => r.Name)));
        }
        catch (Exception ex)
        {
            raw.AppendLine("FAIL: " + ex.Message);
            return Fail("openvpn-nrpt", "OpenVPN NRPT", ex.Message);
        }
    }

    /// <summary>
    /// Reports whether a socket can own the address and port. ReuseAddress is set and exclusive use
    /// is turned off, so the bind is non-exclusive. Any exception returns false.
    /// </summary>
    private static bool TryBind(string address, int port, SocketType type, ProtocolType protocol)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.ExclusiveAddressUse = false;
            socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
            // For TCP, binding and listening counts as success; no connection is attempted.
            if (type == SocketType.Stream)
            {
                socket.Listen(1);
                return true;
            }
            // confirm UDP delivers by sending a probe to ourselves
            var probe = new byte[] { 0xAB, 0xCD, 0xEF, 0x01 };
            // For UDP, success also requires the 4-byte datagram sent to ourselves to come back
            // within 600 ms. A timeout raises SocketException, which the catch turns into false.
            socket.ReceiveTimeout = 600;
            using var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sender.SendTo(probe, new IPEndPoint(IPAddress.Parse(address), port));
            var buffer = new byte[64];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            return socket.ReceiveFrom(buffer, ref remote) == probe.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends one A-record query (qType 1) with a fixed transaction id straight to the given server
    /// over UDP, bypassing the system resolver and NRPT. It waits at most 3 seconds; a timeout
    /// exception reaches the caller's catch.
    /// </summary>
    private static async Task<List<IPAddress>> ResolveDirectAsync(string host, IPAddress dns, CancellationToken cancellationToken)
    {
        var query = DnsResponseBuilder.BuildQuery(host, qType: 1, transactionId: 0x1234);
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = 3000;
        await udp.SendAsync(query, new IPEndPoint(dns, 53)).AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
        var receive = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        if (!DnsMessageReader.TryParseAnswers(receive.Buffer, out var answers))
        {
            return new List<IPAddress>();
        }
        // Keeps only type-1 answers whose text parses as an IP address. An unparsable reply gives
        // an empty list rather than an exception.
        return answers.Where(a => a.Type == 1 && a.Text != null && IPAddress.TryParse(a.Text, out _))
                      .Select(a => IPAddress.Parse(a.Text!)).ToList();
    }

    /// <summary>
    /// Fetches the caller's public IP from api.ipify.org with an 8-second timeout. It returns null
    /// on any error or when the body is not an IP address, so callers only need to handle null.
    /// </summary>
    private static async Task<string?> FetchPublicIpAsync(HttpMessageHandler? handler, CancellationToken cancellationToken)
    {
        try
        {
            // disposeHandler is false so the caller's using statement stays the sole owner of a
            // supplied handler.
            using var client = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            client.Timeout = TimeSpan.FromSeconds(8);
            var text = (await client.GetStringAsync("https://api.ipify.org", cancellationToken).ConfigureAwait(false)).Trim();
            return IPAddress.TryParse(text, out _) ? text : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ProcessResult RunEncoded(string script)
    {
        return ProcessRunner.RunPowerShell(script);
    }

    /// <summary>
    /// Counts non-overlapping matches: after each hit the search resumes past the whole match. For
    /// example, "OpenVPN openvpn" with an ignore-case comparison gives 2.
    /// </summary>
    private static int CountOccurrences(string text, string value, StringComparison comparison)
    {
        var count = 0;
        var index = 0;
        while ((index = text.IndexOf(value, index, comparison)) >= 0)
        {
            count++;
            index += value.Length;
        }
        return count;
    }

    /// <summary>
    /// These helpers only fill the four fields; Pass, Fail and Skip differ only in the CheckResult
    /// they set.
    /// </summary>
    private static DiagnosticCheck Pass(string id, string title, string detail) => new() { Id = id, Title = title, Result = CheckResult.Pass, Detail = detail };
    private static DiagnosticCheck Fail(string id, string title, string detail) => new() { Id = id, Title = title, Result = CheckResult.Fail, Detail = detail };
    private static DiagnosticCheck Skip(string id, string title, string detail) => new() { Id = id, Title = title, Result = CheckResult.Skip, Detail = detail };
}
