/*
 * Runs the CLI's Main in this process with Console.Out and Console.Error swapped for string
 * writers, and puts the real writers back even when Main throws. Parallel tests are turned off for
 * the assembly because the console is process-wide, so two runs at once would mix their captured
 * output.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllBypass.Tests;

/// <summary>Runs the CLI's own entry point with its console captured.</summary>
internal static class Cli
{
    public static async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (outWriter, errWriter) = (new StringWriter(), new StringWriter());
        Console.SetOut(outWriter);
        Console.SetError(errWriter);
        try
        {
            var code = await AllBypass.Cli.Program.Main(args);
            return (code, outWriter.ToString(), errWriter.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }
}
