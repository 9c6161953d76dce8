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

/// <summary>
/// The order in which a route's transports are tried on connect, and which failures move on to
/// the next one.
/// </summary>
public static class RouteTransportAttemptPlan
{
    // Words a backend refusal uses when the account has no usable package.
    private static readonly string[] SubscriptionTerms = ["subscription", "package", "plan", "اشتراک", "بسته"];

    /// <summary>
    /// Null first (the route's own protocol and config), then each listed transport once; one
    /// equal to the route's own protocol with no variant or outbound repeats the first and is
    /// left out.
    /// </summary>
    public static IReadOnlyList<RouteTransport?> Build(ServerLocation server)
    {
        var own = new RouteTransport(TunnelProtocol.Normalize(server.Protocol), null, null).CacheKey;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { own };
        var attempts = new List<RouteTransport?> { null };
        attempts.AddRange(server.AvailableTransports.Where(transport => seen.Add(transport.CacheKey)));
        return attempts;
    }

    /// <summary>
    /// Two transports that the backend answers with the same config are one attempt. The config
    /// id names it when the backend gives one, else the protocol and the config text do.
    /// </summary>
    public static string ConfigKey(LocationConfigResult config) =>
        !string.IsNullOrWhiteSpace(config.ConfigId)
            ? "id:" + config.ConfigId
            : TunnelProtocol.Normalize(config.Protocol) + "|" + config.Outbound + "|" + config.RawConfig.Trim();

    /// <summary>
    /// A route that could not be reached, handshake, carry traffic or start its engine is worth
    /// the next transport. Cancellation, sign-in and subscription refusals hold for every
    /// transport and end the attempt.
    /// </summary>
    public static bool ShouldTryNext(Exception exception) => exception switch
    {
        CalleroApiException api => api.StatusCode != System.Net.HttpStatusCode.Unauthorized && !IsSubscriptionFailure(api),
        // HttpClient reports its own timeout as a cancellation carrying a TimeoutException.
        OperationCanceledException cancelled => cancelled.InnerException is TimeoutException,
        TimeoutException or HttpRequestException or IOException or InvalidOperationException
            or System.Runtime.InteropServices.ExternalException or BadImageFormatException
            or System.Text.Json.JsonException => true,
        _ => false
    };

    /// <summary>
    /// 402 always; 403 and 422 when the refusal speaks of a subscription or package.
    /// </summary>
    public static bool IsSubscriptionFailure(CalleroApiException exception) => exception.StatusCode switch
    {
        System.Net.HttpStatusCode.PaymentRequired => true,
        System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.UnprocessableEntity =>
            SubscriptionTerms.Any(term => exception.Message.Contains(term, StringComparison.OrdinalIgnoreCase)
                                          || exception.ResponseBody.Contains(term, StringComparison.OrdinalIgnoreCase)),
        _ => false
    };
}
