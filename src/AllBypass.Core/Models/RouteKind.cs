namespace AllBypass.Core.Models;

/// <summary>How an <see cref="OwnedRoute"/> came to be: from a static rule or learned from DNS.</summary>
public enum RouteKind
{
    Static,
    Dynamic,
}
