/*
 * Tests the CLI against AllBypass.Service over the named pipe. ServiceFixture starts the service
 * with dotnet and blocks until a GetConfig request gets an answer. xUnit shares one fixture across
 * all tests in IpcTests, so rules added by one test stay for the next, and each test uses values
 * of its own. IpcServiceDownTests runs without the service, and RuleValidatorTests calls the
 * validator directly.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using AllBypass.Core.Ipc;
using AllBypass.Core.Matching;
using AllBypass.Core.Models;

namespace AllBypass.Tests;

/// <summary>Runs the stand-in service until the tests that use it end.</summary>
public sealed class ServiceFixture : IDisposable
{
    private readonly Process _service = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "AllBypass.Service.dll")]);

    public ServiceFixture()
    {
        // Up to eleven tries with no pause between them. An IOException on tries 0 to 9 is
        // swallowed; the one on try 10 escapes and fails the fixture.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new PipeClient();
                client.SendAsync("GetConfig").GetAwaiter().GetResult();
                return;
            }
            catch (IOException) when (attempt < 10)
            {
            }
        }
    }

    public void Dispose()
    {
        // Waiting after the kill makes sure the process is gone before anything else needs the
        // pipe.
        _service.Kill();
        _service.WaitForExit();
    }
}

public class IpcTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// This is the first interface with any gateway. The status and test checks assume the
    /// service's own choices land on this same interface.
    /// </summary>
    private static readonly NetworkInterface Uplink = NetworkInterface.GetAllNetworkInterfaces()
        .First(n => n.GetIPProperties().GatewayAddresses.Count > 0);

    [Fact]
    public async Task Add_IsStored_AndDuplicateIsRefusedByService()
    {
        // The service must store the name without its final dot and in lower case. A second add
        // that differs only in case is then refused as a duplicate of the same default
        // DomainSuffix type.
        Assert.Equal((0, "Added add.example\n"), Short(await Cli.RunAsync("add", "Add.Example.")));
        var duplicate = await Cli.RunAsync("add", "add.example");
        Assert.Equal((1, "A DomainSuffix rule for add.example already exists.\n"), (duplicate.Code, duplicate.Err));
    }

    [Fact]
    public async Task List_ShowsStoredRules()
    {
        await Cli.RunAsync("add", "198.51.100.0-198.51.100.20", "--type", "IpRange");
        var (code, output, _) = await Cli.RunAsync("list");
        Assert.Equal(0, code);
        // The list prints the type padded to a fixed-width column ahead of the value.
        Assert.Contains("IpRange       198.51.100.0-198.51.100.20", output);
    }

    [Fact]
    public async Task Remove_ByValueAndById_AndMissingIsServiceError()
    {
        await Cli.RunAsync("add", "by-value.example");
        await Cli.RunAsync("add", "by-id.example");
        using (var client = new PipeClient())
        {
            // The id is read straight from the service's config, so removal is tried by id as well
            // as by value.
            var id = (await client.SendPayloadAsync<AppConfig>("GetConfig"))!.Rules.Single(r => r.Value == "by-id.example").Id;
            Assert.Equal((0, $"Removed {id}\n"), Short(await Cli.RunAsync("remove", id)));
        }

        Assert.Equal((0, "Removed by-value.example\n"), Short(await Cli.RunAsync("remove", "by-value.example")));
        var missing = await Cli.RunAsync("remove", "by-value.example");
        // Removing the same value again finds nothing, so the service's error comes back on stderr
        // with exit code 1.
        Assert.Equal((1, "No rule has the id or value 'by-value.example'.\n"), (missing.Code, missing.Err));
    }

    [Fact]
    public async Task Test_MatchesRule_AndNamesTheKernelRoute()
    {
        await Cli.RunAsync("add", "203.0.113.0/24", "--type", "Cidr");
        var (code, output, _) = await Cli.RunAsync("test", "203.0.113.9");
        Assert.Equal(0, code);
        var result = JsonDocument.Parse(output).RootElement;
        Assert.True(result.GetProperty("Matched").GetBoolean());
        Assert.Equal("203.0.113.0/24", result.GetProperty("MatchedRule").GetString());
        Assert.Equal(Uplink.GetIPProperties().GatewayAddresses[0].Address.ToString(), result.GetProperty("BestNextHop").GetString());
        Assert.Equal(Uplink.Name, result.GetProperty("BestInterfaceName").GetString());
    }

    [Fact]
    public async Task Status_PrintsPhysicalUplink_AndModeByName()
    {
        var (code, output, _) = await Cli.RunAsync("status");
        Assert.Equal(0, code);
        var status = JsonDocument.Parse(output).RootElement;
        Assert.Equal(Uplink.GetIPProperties().GetIPv4Properties().Index, status.GetProperty("PhysicalIfIndex").GetInt32());
        // The enum is expected as its name, not its number.
        Assert.Equal("ResolverOnly", status.GetProperty("InterceptMode").GetString());
    }

    private static (int, string) Short((int Code, string Out, string Err) run) => (run.Code, run.Out);
}

public class IpcServiceDownTests
{
    [Fact]
    public async Task PipeCommands_SayServiceIsNotRunning_EvenOverStaleSocket()
    {
        new ServiceFixture().Dispose(); // a killed service leaves its socket file behind
        var watch = Stopwatch.StartNew();
        foreach (var command in new[] { "status", "list" })
        {
            var (code, _, error) = await Cli.RunAsync(command);
            Assert.Equal(1, code);
            Assert.StartsWith("The All Bypass service is not running", error);
        }
        // Both failures together must come within six seconds, so neither command may hang on the
        // leftover socket.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 6);

        var invalid = await Cli.RunAsync("add", "not a host");
        // The expected text is the validator's, not the service-down message, so the value is
        // checked before the pipe is needed.
        Assert.Equal((1, "'not a host' is not a valid domain name.\n"), (invalid.Code, invalid.Err));
    }
}

public class RuleValidatorTests
{
    [Fact]
    public void Validator_NormalizesEachType_AndRefusesDefaultRouteLoopbackBadNamesHugeRanges()
    {
        // Each case gives the typed text and the value it must normalize to, and DisplayValue must
        // keep the typed text, trimmed. The non-ASCII name becomes punycode, a mapped address
        // loses ::ffff:, and a mapped /120 becomes /24 (120 minus 96).
        foreach (var (type, typed, value) in new[]
        {
            (RuleType.DomainSuffix, " Example.COM. ", "example.com"),
            (RuleType.DomainExact, "Bücher.example", "xn--bcher-kva.example"),
            (RuleType.Ip, "::ffff:198.51.100.7", "198.51.100.7"),
            (RuleType.Cidr, "2001:DB8::/32", "2001:db8::/32"),
            (RuleType.Cidr, "::ffff:198.51.100.0/120", "198.51.100.0/24"),
            (RuleType.IpRange, "198.51.100.10 - 198.51.100.20", "198.51.100.10-198.51.100.20"),
        })
        {
            var rule = new BypassRule { Type = type, Value = typed };
            Assert.True(RuleValidator.TryValidate(rule, out var error), error);
            Assert.Equal((value, typed.Trim()), (rule.Value, rule.DisplayValue));
        }

        foreach (var (type, typed, reason) in new[]
        {
            (RuleType.Cidr, "0.0.0.0/0", "every destination"),
            (RuleType.Ip, "127.0.0.1", "loopback"),
            (RuleType.DomainSuffix, "not a host", "not a valid domain"),
            (RuleType.IpRange, "10.0.0.0-10.1.0.0", "65537 addresses"),
        })
        {
            Assert.False(RuleValidator.TryValidate(new BypassRule { Type = type, Value = typed }, out var error));
            Assert.Contains(reason, error);
        }
    }
}
