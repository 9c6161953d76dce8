/*
 * Covers the tunnel layer: how RouteTransportAttemptPlan orders transports and sorts failures into
 * retry or stop, how SingBoxConfig builds JSON for routing by app and by destination, what config
 * WireSockDestinationTunnel writes, the internet probe's path through the loopback proxy, and how
 * RouteTunnelController refuses an empty request. Tests share the fixed Route server and the App
 * and Request helpers. The probe test pairs a one-shot TCP listener (ServeOnceAsync) with
 * WireSockProbeProxy. The destination test writes into a temporary folder that its finally block
 * always deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class TunnelTests
{
    private static readonly ServerLocation Route = new(1, "Frankfurt", "DE", "DE", "eu", "", 0, 0, "ok", true, PublicId: "fra");

    /// <summary>
    /// Every app built here is allowed; Id and Path are the given path, Name is its file name, and
    /// Kind stays default.
    /// </summary>
    private static TunnelApp App(string path) => new() { Id = path, Name = Path.GetFileName(path), Path = path, Kind = default, IsAllowed = true };

    /// <summary>
    /// configPath is empty unless a test needs files written; the engine config then goes into that
    /// path's folder.
    /// </summary>
    private static TunnelRequest Request(string protocol, IReadOnlyCollection<TunnelApp> apps, string configPath = "", DestinationRoutes? destinations = null) =>
        new(new GameProfile("g", "Game", "", "", "", "", "", "", null), Route, apps, false, configPath, Protocol: protocol, Destinations: destinations);

    [Fact]
    public void AttemptPlanTriesOwnProtocolFirstThenEachDistinctTransport()
    {
        var awg = new RouteTransport("AmneziaWG", "v2", null);
        var singBox = new RouteTransport("singbox", null, "{\"type\":\"vless\"}");
        // The plain "wireguard" entry and "amnezia-wg" with the same version must both drop out of
        // the plan; the second counts as a duplicate of awg despite its different spelling and
        // casing.
        var server = Route with { Transports = [new("wireguard", null, null), awg, singBox, new("amnezia-wg", "v2", null)] };

        // null stands for the server's own protocol and always comes first; each distinct
        // transport then follows in list order.
        Assert.Equal([null, awg, singBox], RouteTransportAttemptPlan.Build(server));
        Assert.Equal([null], RouteTransportAttemptPlan.Build(Route));

        var profile = WireGuardProfile.DefaultFree();
        // ConfigKey must let an attempt spot a config it has already tried.
        var first = new LocationConfigResult("[Interface]", profile, ConfigId: "c1");
        // When a ConfigId is present, it alone decides the key: changing Protocol and RawConfig
        // leaves the key the same.
        Assert.Equal(RouteTransportAttemptPlan.ConfigKey(first), RouteTransportAttemptPlan.ConfigKey(first with { Protocol = "amnezia_wireguard", RawConfig = "x" }));
        // With no ConfigId, RawConfig feeds the key, so two different raw configs must give
        // different keys.
        Assert.NotEqual(RouteTransportAttemptPlan.ConfigKey(first with { ConfigId = null }), RouteTransportAttemptPlan.ConfigKey(first with { ConfigId = null, RawConfig = "other" }));
    }

    /// <summary>
    /// 402, and 403 whose detail says there is no active subscription, count as subscription
    /// failures; any other 403 and a 404 move on to the next transport; 401 is neither, so a bad
    /// login stops the attempts.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.PaymentRequired, "", true, false)]
    [InlineData(HttpStatusCode.Forbidden, "{\"detail\":\"No active subscription\"}", true, false)]
    [InlineData(HttpStatusCode.Forbidden, "{\"detail\":\"device limit reached\"}", false, true)]
    [InlineData(HttpStatusCode.Unauthorized, "", false, false)]
    [InlineData(HttpStatusCode.NotFound, "", false, true)]
    public void ApiFailuresAreSortedIntoSubscriptionAndRetryable(HttpStatusCode status, string body, bool subscription, bool tryNext)
    {
        var failure = new CalleroApiException("refused", status, body);
        Assert.Equal(subscription, RouteTransportAttemptPlan.IsSubscriptionFailure(failure));
        Assert.Equal(tryNext, RouteTransportAttemptPlan.ShouldTryNext(failure));
    }

    /// <summary>
    /// A timeout counts as a transport failure even when it is wrapped in TaskCanceledException, so
    /// it is retried; a plain cancellation and an argument error are not retried.
    /// </summary>
    public static TheoryData<Exception, bool> TunnelFailures => new()
    {
        { new TimeoutException("no handshake"), true },
        { new TaskCanceledException("client timeout", new TimeoutException()), true },
        { new OperationCanceledException(), false },
        { new ArgumentNullException("path"), false },
    };

    [Theory]
    [MemberData(nameof(TunnelFailures))]
    public void TunnelFailuresTryTheNextTransportButCancellationDoesNot(Exception failure, bool tryNext)
        => Assert.Equal(tryNext, RouteTransportAttemptPlan.ShouldTryNext(failure));

    [Fact]
    public void SingBoxConfigForAppsOnlyRoutesTheirProcessesAndNotThisClient()
    {
        var outbound = new LocationConfigResult("", WireGuardProfile.DefaultFree(), "singbox", Outbound: "{\"type\":\"vless\",\"tag\":\"x\"}");
        var root = JsonNode.Parse(SingBoxConfig.BuildEffectiveConfig([App(@"C:\Games\game.exe"), App(Environment.ProcessPath!)], outbound, 4567))!;

        var tun = root["inbounds"]![0]!;
        // In app mode strict_route is on and no route_address is set, so only the process rule
        // chooses what enters the tunnel.
        Assert.True(tun["strict_route"]!.GetValue<bool>());
        Assert.Null(tun["route_address"]);
        Assert.Equal(4567, SingBoxEngineProbePort(root));
        Assert.Equal(SingBoxConfig.TunnelledDnsTag, root["dns"]!["final"]!.GetValue<string>());
        var processRule = root["route"]!["rules"]!.AsArray().Single(rule => rule!["process_path"] is not null)!;
        Assert.Equal([@"C:\Games\game.exe"], processRule["process_path"]!.AsArray().Select(node => node!.GetValue<string>()));
        // The outbound's own tag "x" is replaced, so rules can always point at OutboundTag.
        Assert.Equal(SingBoxConfig.OutboundTag, root["outbounds"]![0]!["tag"]!.GetValue<string>());
    }

    [Fact]
    public void SingBoxConfigForDestinationsOnlyRoutesTheirAddressesAndFakeIpDomains()
    {
        // One CIDR, one exact domain and one wildcard domain, which the assertions below split
        // into address routes and fake-IP DNS rules.
        var destinations = DestinationRoutes.Parse(["203.0.113.0/24", "api.game.example", "*.cdn.example"]);
        var outbound = new LocationConfigResult("", WireGuardProfile.DefaultFree(), "singbox", Outbound: "{\"type\":\"vless\"}");
        var root = JsonNode.Parse(SingBoxConfig.BuildEffectiveConfig([], outbound, 4567, destinations))!;

        var tun = root["inbounds"]![0]!;
        // In destination mode strict_route is off, and route_address holds the given CIDR plus the
        // fake-IP range that domain answers fall into.
        Assert.False(tun["strict_route"]!.GetValue<bool>());
        var routed = tun["route_address"]!.AsArray().Select(node => node!.GetValue<string>()).ToArray();
        Assert.Contains("203.0.113.0/24", routed);
        Assert.Contains("198.18.0.0/15", routed);
        var rules = root["route"]!["rules"]!.AsArray();
        Assert.Contains(rules, rule => rule!["ip_cidr"]?[0]?.GetValue<string>() == "203.0.113.0/24" && rule["outbound"]?.GetValue<string>() == SingBoxConfig.OutboundTag);
        // The wildcard has to turn into exactly two route rules with the leading-dot suffix.
        Assert.Equal(2, rules.Count(rule => rule!["domain_suffix"]?[0]?.GetValue<string>() == ".cdn.example"));
        Assert.DoesNotContain(rules, rule => rule!["process_path"] is not null);
        // The first DNS rule matches the exact domain, so its lookups receive fake IPs inside the
        // routed range.
        var fakeIp = root["dns"]!["rules"]![0]!;
        Assert.Equal("api.game.example", fakeIp["domain"]![0]!.GetValue<string>());
        Assert.Equal(SingBoxConfig.BootstrapDnsTag, root["dns"]!["final"]!.GetValue<string>());
        // With no apps and no destinations there is nothing to route, so building the config
        // throws.
        Assert.Throws<InvalidOperationException>(() => SingBoxConfig.BuildEffectiveConfig([], outbound, 4567, DestinationRoutes.Parse([])));
    }

    [Fact]
    public async Task DestinationEngineConfigIsBoundToTheUplinkAndKeepsThePeerOut()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var profile = WireGuardProfile.DefaultFree("198.51.100.4:51821");
            // The endpoint's IP becomes a single /32 route, which keeps the encrypted tunnel
            // traffic out of the tunnel itself.
            var peerRoutes = await WireSockDestinationTunnel.ResolvePeerRoutesAsync(profile, default);
            Assert.Equal(["198.51.100.4/32"], peerRoutes);

            var request = Request("wireguard", [], Path.Combine(folder, "static-client.conf"), DestinationRoutes.Parse(["203.0.113.0/24"]));
            await using var tunnel = new WireSockDestinationTunnel();
            // The config is written before sing-box is looked for, and sing-box is not bundled here.
            await Assert.ThrowsAsync<FileNotFoundException>(() =>
                tunnel.StartAsync(request, new WindowsUplink("Ethernet", ["192.0.2.53"]), peerRoutes, profile, default));

            // StartAsync writes the engine config, named FileName, into the folder of configPath
            // before it fails.
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, WireSockDestinationTunnel.FileName)))!;
            var endpoint = root["endpoints"]![0]!;
            Assert.Equal("wireguard", endpoint["type"]!.GetValue<string>());
            Assert.Equal(SingBoxConfig.OutboundTag, endpoint["tag"]!.GetValue<string>());
            Assert.Equal("198.51.100.4", endpoint["peers"]![0]!["address"]!.GetValue<string>());
            Assert.Equal(51821, endpoint["peers"]![0]!["port"]!.GetValue<int>());
            // The only plain outbound binds to the uplink adapter by name, so traffic leaving
            // through it bypasses the tunnel adapter.
            Assert.Equal("Ethernet", root["outbounds"]!.AsArray().Single()!["bind_interface"]!.GetValue<string>());
            Assert.Equal("network-dns", root["dns"]!["final"]!.GetValue<string>());
            // Order matters: the peer's /32 comes first, then each uplink DNS server as a /32, so
            // neither is captured by the tunnel.
            Assert.Equal(["198.51.100.4/32", "192.0.2.53/32"],
                root["inbounds"]![0]!["route_exclude_address"]!.AsArray().Select(node => node!.GetValue<string>()));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\n\r\n", true, false, "HTTP 204")]
    [InlineData("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 4\r\n\r\ndown", false, false, "HTTP 503 Service Unavailable: down")]
    [InlineData(null, false, true, "no reply")]
    public async Task InternetProbeGoesThroughTheLoopbackProxy(string? answer, bool success, bool timedOut, string preview)
    {
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var target = new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/generate_204");
        // Serving starts before the probe so the listener is already accepting when the proxy
        // connects.
        var served = ServeOnceAsync(server, answer);
        using var proxy = await WireSockProbeProxy.StartAsync(default);

        // A short timeout only where no answer is meant to come; a busy test run still gets its answer.
        var result = await TunnelInternetProbe.RunAsync(default, proxy.ProxyUri, target, TimeSpan.FromSeconds(answer is null ? 5 : 20));

        Assert.Equal((success, timedOut), (result.Success, result.TimedOut));
        // The preview reads "HTTP <code>", then the reason and ": body" when present; a 204 with
        // no body yields just "HTTP 204".
        Assert.StartsWith(preview, result.OutputPreview);
        // The request line the listener received proves the probe reached the target through the
        // proxy, keeping the path intact.
        Assert.StartsWith("GET /generate_204 ", await served);
    }

    [Theory]
    [InlineData("wireguard")]
    [InlineData("singbox")]
    public async Task ConnectRefusesARequestWithNoAppsAndNoDestinations(string protocol)
    {
        // Both protocols give the same refusal when the app list and the destinations are both
        // empty.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new RouteTunnelController().ConnectAsync(Request(protocol, [], destinations: DestinationRoutes.Parse([]))));
        Assert.Equal("Select at least one app before connecting.", error.Message);
    }

    /// <summary>
    /// Single throws unless exactly one inbound carries ProbeTag, so a missing or duplicate probe
    /// inbound fails the test.
    /// </summary>
    private static int SingBoxEngineProbePort(JsonNode root) =>
        root["inbounds"]!.AsArray().Single(node => node!["tag"]!.GetValue<string>() == SingBoxConfig.ProbeTag)!["listen_port"]!.GetValue<int>();

    // Reads one request head and answers it, or holds the connection open with no answer.
    private static async Task<string> ServeOnceAsync(TcpListener server, string? answer)
    {
        using var client = await server.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var head = new StringBuilder();
        var buffer = new byte[1024];
        int read;
        // The loop stops at the blank line that ends the request head, or when the peer closes the
        // stream (read returns 0).
        while (!head.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0)
        {
            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }

        if (answer is null)
        {
            // Holds the connection open without answering, so the probe sees no reply instead of a
            // reset.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        else
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
        }

        return head.ToString();
    }
}
