namespace AllBypass.Core.Models;

/// <summary>The readiness report produced by the DNS/adapter gate, surfaced by the GUI and by diagnostics.exe.</summary>
public sealed class DiagnosticsReport
{
    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool IsAdministrator { get; set; }
    public List<DiagnosticCheck> Checks { get; set; } = new();

    /// <summary>Auto-fixable items the GUI may offer. Never auto-applied.</summary>
    public List<string> Actions { get; set; } = new();

    /// <summary>True only when every gating check passes, so the engine may be turned on.</summary>
    public bool GatePassed =>
        GetResult("adapters") == CheckResult.Pass
        && GetResult("direct-egress") == CheckResult.Pass
        && GetResult("wfp") is not CheckResult.Fail;

    /// <summary>Result lookup by check id, or <see cref="CheckResult.Skip"/> when the check is absent.</summary>
    public CheckResult GetResult(string id) =>
        Checks.FirstOrDefault(c => c.Id == id)?.Result ?? CheckResult.Skip;

    /// <summary>Human-readable multi-line report used by diagnostics.exe and the log.</summary>
    public string RawText { get; set; } = string.Empty;
}

public sealed class DiagnosticCheck
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public CheckResult Result { get; set; }
    public string Detail { get; set; } = string.Empty;
}
