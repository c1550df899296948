/*
 * Command-line front end whose first argument picks a command. Status, list, add, remove and test
 * each open a PipeClient for one request/response exchange with the running service and print what
 * comes back. Diagnose, resolve, selftest and restore do their work in this process. Exit code 0
 * means success and 1 failure; diagnose can also return 2 for a gate that did not pass, and
 * selftest passes on the test program's own code. Any exception a command throws, such as the
 * pipe's report that the service is not running, reaches Main and is written to stderr as its
 * message with exit 1.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using AllBypass.Core.Diagnostics;
using AllBypass.Core.Dns;
using AllBypass.Core.Ipc;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;
using AllBypass.Core.Native;
using AllBypass.Core.Recovery;

namespace AllBypass.Cli;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The help check is exact and case-sensitive and runs before lowercasing, so "HELP" falls
        // through to the switch, becomes "help", matches no case and is reported by Unknown with
        // exit 1.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            PrintHelp();
            return 0;
        }

        // Only the command name is lowercased; values such as hosts and rule text are passed on as
        // typed.
        var command = args[0].ToLowerInvariant();
        try
        {
            // Every branch is awaited inside the try, so failures from the async commands land in
            // the catch below.
            return command switch
            {
                "diagnose" => await DiagnoseAsync().ConfigureAwait(false),
                "status" => await StatusAsync().ConfigureAwait(false),
                "list" => await ListAsync().ConfigureAwait(false),
                "add" => await AddAsync(args).ConfigureAwait(false),
                "remove" => await RemoveAsync(args).ConfigureAwait(false),
                "test" => await TestAsync(args).ConfigureAwait(false),
                "restore" => Restore(),
                "resolve" => await ResolveAsync(args).ConfigureAwait(false),
                "selftest" => SelfTest(),
                _ => Unknown(command)
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static void PrintHelp()
    {
        Console.WriteLine("All Bypass CLI");
        Console.WriteLine("Designed by Tortavo — https://tortavo.com");
        Console.WriteLine();
        Console.WriteLine("Commands:");
        Console.WriteLine("  diagnose              Run Phase 0 feasibility checks (admin recommended)");
        Console.WriteLine("  status                Show engine status via the service");
        Console.WriteLine("  list                  List bypass rules");
        Console.WriteLine("  add <value> [--type]  Add a rule (default type: DomainSuffix)");
        Console.WriteLine("  remove <value>        Remove a rule by value or id");
        Console.WriteLine("  test <host>           Test routing for a host");
        Console.WriteLine("  resolve <host> [dns]  Resolve a host over the direct DNS path");
        Console.WriteLine("  restore               Emergency rollback from state.json (admin)");
        Console.WriteLine("  selftest              Run built-in unit checks");
    }

    private static async Task<int> DiagnoseAsync()
    {
        var report = await DiagnosticsRunner.RunAsync().ConfigureAwait(false);
        Console.WriteLine(report.RawText);
        Console.WriteLine();
        Console.WriteLine("Summary:");
        foreach (var check in report.Checks)
        {
            Console.WriteLine($"  [{check.Result}] {check.Title}: {check.Detail}");
        }

        Console.WriteLine();
        Console.WriteLine(report.GatePassed ? "GATE: PASS" : "GATE: FAIL or incomplete (see skipped checks)");
        // Returning 2 keeps a failed or incomplete gate apart from the exit 1 of a thrown
        // exception.
        return report.GatePassed ? 0 : 2;
    }

    private static async Task<int> StatusAsync()
    {
        using var client = new PipeClient();
        // SendPayloadAsync throws when the service answers Ok false, so the error reaches Main; a
        // missing payload serializes as null and still exits 0.
        var status = await client.SendPayloadAsync<AppStatus>("GetStatus").ConfigureAwait(false);
        Console.WriteLine(JsonSerializer.Serialize(status, JsonOptions.Indented));
        return 0;
    }

    private static async Task<int> ListAsync()
    {
        using var client = new PipeClient();
        var config = await client.SendPayloadAsync<AppConfig>("GetConfig").ConfigureAwait(false);
        if (config is null)
        {
            Console.WriteLine("No configuration returned.");
            return 1;
        }

        foreach (var rule in config.Rules)
        {
            // Type is padded to 13 and value to 40 characters, left-aligned; longer text pushes
            // the later columns right.
            Console.WriteLine($"{rule.Type,-13} {rule.Value,-40} enabled={rule.Enabled}  {rule.Note}");
        }

        return 0;
    }

    private static async Task<int> AddAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: AllBypass.Cli add <value> [--type DomainSuffix|DomainExact|Ip|Cidr|IpRange]");
            return 1;
        }

        var type = RuleType.DomainSuffix;
        // The loop stops one short of the end so args[i + 1] always exists. A trailing --type with
        // no value is ignored, and an unparseable name is skipped, leaving DomainSuffix. The name
        // matches case-insensitively, and the last valid --type wins.
        for (var i = 2; i < args.Length - 1; i++)
        {
            if (args[i] == "--type" && Enum.TryParse<RuleType>(args[i + 1], true, out var parsed))
            {
                type = parsed;
            }
        }

        var rule = new BypassRule { Type = type, Value = args[1] };
        // Validation runs before connecting, so a bad value fails even with the service down. On
        // success TryValidate has replaced Value with its normalized form, which is what the
        // service receives and what the success message prints.
        if (!RuleValidator.TryValidate(rule, out var error))
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        using var client = new PipeClient();
        var response = await client.SendAsync("AddRule", rule).ConfigureAwait(false);
        if (!response.Ok)
        {
            Console.Error.WriteLine(response.Error);
            return 1;
        }

        Console.WriteLine("Added " + rule.Value);
        return 0;
    }

    private static async Task<int> RemoveAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: AllBypass.Cli remove <value>");
            return 1;
        }

        using var client = new PipeClient();
        // The argument fills both Value and Id, so the service can match a rule by either.
        var response = await client.SendAsync("RemoveRule", new RemoveRuleRequest { Value = args[1], Id = args[1] }).ConfigureAwait(false);
        if (!response.Ok)
        {
            Console.Error.WriteLine(response.Error);
            return 1;
        }

        Console.WriteLine("Removed " + args[1]);
        return 0;
    }

    private static async Task<int> TestAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: AllBypass.Cli test <host>");
            return 1;
        }

        using var client = new PipeClient();
        var result = await client.SendPayloadAsync<HostTestResult>("TestHost", new TestHostRequest { Host = args[1] }).ConfigureAwait(false);
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions.Indented));
        return 0;
    }

    /// <summary>Direct DNS query over the physical interface — the bypass resolution path.</summary>
    private static async Task<int> ResolveAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: AllBypass.Cli resolve <host> [dns-server-or-doh-url]");
            return 1;
        }

        var host = args[1];
        // The optional third argument is either a DNS server address or an https URL.
        var dns = args.Length > 2 ? args[2] : null;

        // Default to the physical adapter's DNS so the query never touches the active tunnel.
        if (dns is null)
        {
            // A failure to read the routing table throws and is reported by Main; with no selected
            // adapter, or no DNS server on it, the command stops here.
            var selected = TopologySelector.SelectPhysical(IpHelper.GetAdapters(), IpHelper.GetRoutes(), "auto", 0);
            dns = selected?.DnsServers.FirstOrDefault()?.ToString();
            if (dns is null)
            {
                Console.Error.WriteLine("Could not determine the physical DNS server; pass one explicitly.");
                return 1;
            }
        }

        // Query type 1 asks for A records. The transaction id is random in 1 to 65534 because the
        // upper bound is exclusive, and the UDP path accepts only a reply that echoes it.
        var query = DnsResponseBuilder.BuildQuery(host, 1, (ushort)RandomNumberGenerator.GetInt32(1, 65535));
        byte[]? answer;
        if (dns.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var result = await DnsTransport.QueryDohAsync(dns, query, CancellationToken.None).ConfigureAwait(false);
            if (!result.Ok)
            {
                Console.Error.WriteLine($"No answer from {dns}: {result.Error}");
                return 1;
            }
            answer = result.Response;
        }
        else
        {
            answer = await DnsTransport.QueryUdpAsync(IPAddress.Parse(dns), query, TimeSpan.FromSeconds(4), CancellationToken.None).ConfigureAwait(false);
        }

        if (answer is null)
        {
            Console.Error.WriteLine($"No answer from {dns}.");
            return 1;
        }

        // An unreadable reply yields an empty list, so it prints as no A records and exits 1 like
        // an empty answer.
        var addresses = DnsTransport.ExtractAddresses(answer);
        Console.WriteLine($"{host} via {dns} ({answer.Length} bytes): {(addresses.Count == 0 ? "(no A records)" : string.Join(", ", addresses))}");
        return addresses.Count > 0 ? 0 : 1;
    }

    private static int SelfTest()
    {
        // The test program is looked for beside this executable; if it is absent, the command
        // prints how to run the tests and still exits 0.
        var binary = Path.Combine(AppContext.BaseDirectory, "AllBypass.Tests.exe");
        if (!File.Exists(binary))
        {
            Console.WriteLine("Run: dotnet run --project tests/AllBypass.Tests/AllBypass.Tests.csproj");
            return 0;
        }

        // The run is limited to one minute, and its output and exit code are passed through
        // unchanged.
        var result = ProcessRunner.Run(binary, string.Empty, TimeSpan.FromMinutes(1), null);
        Console.Write(result.StdOut);
        Console.Error.Write(result.StdErr);
        return result.ExitCode;
    }

    private static int Restore()
    {
        // Admin rights are checked before anything is rolled back.
        if (!ServiceLookup.IsAdministrator())
        {
            Console.Error.WriteLine("restore requires administrator rights.");
            return 1;
        }

        // Both rollbacks run in order; the proxy result only changes the message, and the exit
        // code is 0 either way.
        Console.WriteLine(RestoreEngine.RestoreFromState(null, true));
        Console.WriteLine(ProxyBypassManager.Restore() ? "Proxy settings restored from the backup." : "No proxy backup to restore.");
        return 0;
    }

    private static int Unknown(string command)
    {
        Console.Error.WriteLine("Unknown command: " + command);
        PrintHelp();
        return 1;
    }
}
