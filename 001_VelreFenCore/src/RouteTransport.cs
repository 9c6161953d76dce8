namespace VelreFen.Core;

/// <summary>
/// One way to reach a route: its protocol, and the backend's variant and outbound for it. Null
/// parts mean the route's defaults.
/// </summary>
public sealed record RouteTransport(string Protocol, string? Variant, string? Outbound)
{
    public string DisplayName => TunnelProtocol.DisplayName(Protocol) + (string.IsNullOrWhiteSpace(Variant) ? "" : " " + Variant);

    // Keeps each transport's config in its own cache slot.
    public string CacheKey => TunnelProtocol.Normalize(Protocol) + "|" + Variant + "|" + Outbound;
}
