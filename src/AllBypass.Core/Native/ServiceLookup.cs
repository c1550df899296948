namespace AllBypass.Core.Native;

/// <summary>Facts about the running process's Windows account.</summary>
public static class ServiceLookup
{
    /// <summary>True when the process runs elevated (root on Linux).</summary>
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;
}
