// Stand-in data for the Callero backend: a few made-up catalogs, routes on 127.0.0.1, one release
// and one destination policy. Nothing here comes from the real service.
using System.Security.Cryptography;
using System.Text;
using VelreFen.Core;

namespace VelreFen.Stubs.Backend;

public sealed record StubCatalog(string PublicId, string Name, string Label, string Description, string Icon, int SortOrder);

/// <summary>
/// Transport i of a route listens on Host:(Port + i), so every transport has its own endpoint.
/// </summary>
public sealed record StubRoute(
    int Id,
    string PublicId,
    string CatalogId,
    string Name,
    string CountryName,
    string CountryFlag,
    string Region,
    string Host,
    int Port,
    int PingMs,
    int LoadPercent,
    bool IsEnabled,
    RouteTransport[] Transports)
{
    public string EndpointFor(int transportIndex) => $"{Host}:{Port + transportIndex}";
}

public sealed record StubRelease(
    int Id,
    string Platform,
    string Version,
    int BuildNumber,
    string MinSupportedVersion,
    string Title,
    string Message,
    string ReleaseNotes);

public static class StubData
{
    public static readonly StubCatalog[] Catalogs =
    [
        new("cat-de", "آلمان", "", "مسیرهای فرانکفورت و برلین", "🇩🇪", 1),
        new("cat-nl", "هلند", "", "مسیر آمستردام", "🇳🇱", 2),
        new("cat-tr", "ترکیه", "", "مسیر استانبول", "🇹🇷", 3),
    ];

    public static readonly StubRoute[] Routes =
    [
        new(1, "de-fra-1", "cat-de", "Frankfurt 1", "آلمان", "🇩🇪", "eu-central", "127.0.0.1", 51820, 78, 35, true,
            [new(TunnelProtocol.WireGuard, null, null)]),
        new(2, "de-ber-1", "cat-de", "Berlin 1", "آلمان", "🇩🇪", "eu-central", "127.0.0.1", 51830, 92, 60, true,
            [new(TunnelProtocol.WireGuard, null, null), new(TunnelProtocol.AmneziaWireGuard, "awg", null)]),
        new(3, "nl-ams-1", "cat-nl", "Amsterdam 1", "هلند", "🇳🇱", "eu-west", "127.0.0.1", 51840, 105, 20, true,
            [new(TunnelProtocol.AmneziaWireGuard, "awg", null)]),
        new(4, "tr-ist-1", "cat-tr", "Istanbul 1", "ترکیه", "🇹🇷", "eu-east", "127.0.0.1", 51850, 0, 0, false,
            [new(TunnelProtocol.WireGuard, null, null)]),
    ];

    public static readonly StubRelease[] Releases =
    [
        new(3, "windows", "1.2.0", 40, "1.0.0", "Callero 1.2", "نسخه تازه Callero آماده است.", "پایداری بهتر اتصال و تست مسیرها."),
    ];

    /// <summary>Keys match the bundled app policy (launcher "steam", anti-cheat "easy-anti-cheat", game ids 1 and 2).</summary>
    public static readonly WindowsDestinationPolicyData DestinationPolicy = new(
        [
            new("global", "callero-health", [], ["198.51.100.0/24"], []),
            new("launcher", "steam", [], [], ["*.steamserver.net", "steamcommunity.com"]),
            new("antiCheat", "easy-anti-cheat", [], [], ["*.easyanticheat.net"]),
        ],
        [
            new(1, "Counter-Strike 2", ["203.0.113.7"], ["203.0.113.128/25"], ["*.cs2.valve.net"]),
            new(2, "Fortnite", [], ["192.0.2.0/24"], ["*.fortnite.com"]),
        ]);

    // A WireGuard key is 32 random bytes in base64.
    public static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A WireGuard config for one client of the route's transport; AmneziaWG adds its junk-packet
    /// and header settings to [Interface].
    /// </summary>
    public static string BuildConfig(StubRoute route, int transportIndex, string serverPublicKey, int clientNumber)
    {
        var text = new StringBuilder()
            .AppendLine("[Interface]")
            .AppendLine($"Address = 10.{100 + route.Id}.{transportIndex}.{clientNumber}/32")
            .AppendLine($"PrivateKey = {NewKey()}")
            .AppendLine("DNS = 1.1.1.1");
        if (TunnelProtocol.Normalize(route.Transports[transportIndex].Protocol) == TunnelProtocol.AmneziaWireGuard)
        {
            text.AppendLine("Jc = 4").AppendLine("Jmin = 40").AppendLine("Jmax = 70")
                .AppendLine($"S1 = {RandomNumberGenerator.GetInt32(15, 150)}")
                .AppendLine($"S2 = {RandomNumberGenerator.GetInt32(15, 150)}");
            for (var header = 1; header <= 4; header++)
            {
                text.AppendLine($"H{header} = {RandomNumberGenerator.GetInt32(5, int.MaxValue)}");
            }
        }

        return text.AppendLine()
            .AppendLine("[Peer]")
            .AppendLine($"PublicKey = {serverPublicKey}")
            .AppendLine($"PresharedKey = {NewKey()}")
            .AppendLine($"Endpoint = {route.EndpointFor(transportIndex)}")
            .AppendLine("AllowedIPs = 0.0.0.0/0, ::/0")
            .AppendLine("PersistentKeepalive = 25")
            .ToString();
    }
}

public sealed record WindowsDestinationPolicyData(
    IReadOnlyList<DestinationEntry> Destinations,
    IReadOnlyList<GameDestinationEntry> Games);
