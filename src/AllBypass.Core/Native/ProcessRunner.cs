using System.Diagnostics;
using System.Text;

namespace AllBypass.Core.Native;

/// <summary>What a finished program returned.</summary>
public sealed class ProcessResult
{
    public int ExitCode { get; init; }
    public string StdOut { get; init; } = "";
    public string StdErr { get; init; } = "";
}

/// <summary>Runs a program to its end or to a timeout, capturing both output streams.</summary>
public static class ProcessRunner
{
    /// <summary>
    /// Runs <paramref name="fileName"/>; at the timeout its process tree is killed. Never throws: a program
    /// that cannot start gives exit code -1 with the reason in <see cref="ProcessResult.StdErr"/>.
    /// </summary>
    public static ProcessResult Run(string fileName, string arguments, TimeSpan timeout, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? ""
        };
        try
        {
            using var process = Process.Start(info)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            var exited = process.WaitForExit(timeout);
            if (!exited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            return new ProcessResult
            {
                ExitCode = exited ? process.ExitCode : -1,
                StdOut = stdout.Result,
                StdErr = stderr.Result + (exited ? "" : $"Timed out after {timeout.TotalSeconds:0} s.")
            };
        }
        catch (Exception ex)
        {
            return new ProcessResult { ExitCode = -1, StdErr = ex.Message };
        }
    }

    /// <summary>Runs a PowerShell script, passed base64-encoded so that no quoting can break it.</summary>
    public static ProcessResult RunPowerShell(string script) =>
        Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), TimeSpan.FromSeconds(20));
}
