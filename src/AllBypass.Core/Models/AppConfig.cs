namespace AllBypass.Core.Models;

/// <summary>The service's configuration, as reported over IPC.</summary>
public sealed class AppConfig
{
    public List<BypassRule> Rules { get; set; } = new();
}
