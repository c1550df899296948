/*
 * Drives the CLI's help, unknown-command and selftest paths through Cli.RunAsync and checks the
 * exit codes and printed text.
 */
namespace AllBypass.Tests;

public class CliTests
{
    [Fact]
    public async Task Help_ListsCommands_AndUnknownCommandFails()
    {
        // No arguments and --help must both print the command list and exit 0.
        foreach (var args in new[] { Array.Empty<string>(), new[] { "--help" } })
        {
            var (code, output, _) = await Cli.RunAsync(args);
            Assert.Equal(0, code);
            Assert.Contains("selftest", output);
        }

        var unknown = await Cli.RunAsync("x");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown command: x", unknown.Err);
        Assert.Contains("Commands:", unknown.Out);
    }

    [Fact]
    public async Task SelfTest_PrintsRunLine_OrRunsTheTestBinaryBesideIt()
    {
        // While no test binary sits in the base directory, selftest is expected only to print how
        // to run the tests and exit 0.
        var binary = Path.Combine(AppContext.BaseDirectory, "AllBypass.Tests.exe");
        var missing = await Cli.RunAsync("selftest");
        Assert.Equal(0, missing.Code);
        Assert.Contains("Run: dotnet run --project tests/AllBypass.Tests/AllBypass.Tests.csproj", missing.Out);

        // A shell script is put where the test binary goes, so this part needs a Unix host. Its
        // exit code 3 must come back as selftest's own code, and finally deletes it so later runs
        // find it missing again.
        File.WriteAllText(binary, "#!/bin/sh\necho checks ran\nexit 3\n");
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var ran = await Cli.RunAsync("selftest");
            Assert.Equal(3, ran.Code);
            Assert.Contains("checks ran", ran.Out);
        }
        finally
        {
            File.Delete(binary);
        }
    }
}
