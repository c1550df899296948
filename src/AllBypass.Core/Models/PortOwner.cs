namespace AllBypass.Core.Models;

/// <summary>One owner of a listening port, including the binding scope.</summary>
public sealed class PortOwner
{
    public int Port { get; set; }
    public string Address { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
}
