namespace AllBypass.Core.Models;

/// <summary>How the service learns the addresses of domain rules.</summary>
public enum DnsInterceptMode
{
    ResolverOnly,
    Intercept,
}
