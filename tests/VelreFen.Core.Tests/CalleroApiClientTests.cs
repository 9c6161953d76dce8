/*
 * Runs the API client against an in-process stub backend that listens on a system-chosen loopback
 * port; the stub is started before each test and disposed after it. Tests change the stub's state
 * directly: they read the one-time code it issued, grant a subscription, publish a policy revision
 * and read back the telemetry it received. They then check what the client parses and which
 * failures reach the caller as CalleroApiException, with status code, message and raw body. The
 * expected catalogs, routes, release and destination rules are the stub's fixed data.
 */
using System.Net;
using VelreFen.Core;
using VelreFen.Stubs.Backend;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class CalleroApiClientTests : IAsyncLifetime
{
    private const string Phone = "09121234567";
    private StubBackend _stub = null!;
    private CalleroApiClient _client = null!;

    public async Task InitializeAsync()
    {
        _stub = await StubBackend.StartAsync("--urls", "http://127.0.0.1:0");
        _client = new CalleroApiClient(_stub.BaseAddress);
        _client.SetClientMetadata(ClientRequestMetadata.Create());
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>
    /// Requests a code, reads the issued code back from the stub and verifies it, then returns the
    /// access token. The account has no active package until a test sets one.
    /// </summary>
    private async Task<string> SignInAsync()
    {
        await _client.RequestOtpAsync(Phone);
        var result = await _client.VerifyOtpAsync(Phone, _stub.IssuedOtp(Phone)!, "Callero on test", "device-1", new DeviceFingerprintPayload("guid", "board"));
        return result.AccessToken;
    }

    [Fact]
    public async Task SignIn_AcceptsOnlyTheIssuedCode_Once()
    {
        await _client.RequestOtpAsync(Phone);
        var code = _stub.IssuedOtp(Phone)!;

        // Picks a code that is sure to differ from the issued one.
        var wrong = code == "000000" ? "111111" : "000000";
        var refused = await Assert.ThrowsAsync<CalleroApiException>(() =>
            _client.VerifyOtpAsync(Phone, wrong, "Callero on test", "device-1", new DeviceFingerprintPayload()));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("کد ورود نادرست یا منقضی شده است.", refused.Message);

        // The issued code still succeeds after a wrong attempt, so a failed guess does not use it
        // up.
        var result = await _client.VerifyOtpAsync(Phone, code, "Callero on test", "device-1", new DeviceFingerprintPayload());
        Assert.Equal(Phone, result.Identifier);
        Assert.False(string.IsNullOrEmpty(result.AccessToken));
        Assert.True(result.ExpiresAt > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Subscription_HasNoPackageUntilSet_AndGatesRouteConfigs()
    {
        var token = await SignInAsync();
        var status = await _client.GetSubscriptionAsync(token);
        Assert.False(status.HasActivePackage);
        Assert.Equal("inactive", status.Status);
        var refused = await Assert.ThrowsAsync<CalleroApiException>(() => _client.GetServerConfigAsync("de-fra-1", token));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // A 403 on a route config counts as a subscription failure for the transport attempt plan.
        Assert.True(RouteTransportAttemptPlan.IsSubscriptionFailure(refused));

        _stub.SetSubscriptionActive(Phone, DateTimeOffset.UtcNow.AddDays(30));
        status = await _client.GetSubscriptionAsync(token);
        Assert.True(status.HasActivePackage);
        Assert.NotNull(status.ExpiresAt);
    }

    [Fact]
    public async Task Catalogs_ListTheirRoutes_WithTransports()
    {
        var catalogs = await _client.GetCatalogsAsync();
        Assert.Equal(["cat-de", "cat-nl", "cat-tr"], catalogs.Select(catalog => catalog.PublicId));

        // The Berlin route lists a standard and an AmneziaWireGuard transport, in the order of its
        // two transports in the stub data.
        var berlin = (await _client.GetServersByCatalogAsync("cat-de")).Single(route => route.PublicId == "de-ber-1");
        Assert.Equal([TunnelProtocol.WireGuard, TunnelProtocol.AmneziaWireGuard], berlin.AvailableTransports.Select(transport => transport.Protocol));
        // The disabled Istanbul route is still listed, but it has no route config.
        Assert.False((await _client.GetServersAsync()).Single(route => route.PublicId == "tr-ist-1").HasRouteConfig);
    }

    [Fact]
    public async Task RouteConfig_IsParsedPerTransport()
    {
        var token = await SignInAsync();
        _stub.SetSubscriptionActive(Phone, DateTimeOffset.UtcNow.AddDays(1));
        var berlin = (await _client.GetServersAsync()).Single(route => route.PublicId == "de-ber-1");

        // A null transport gives the standard config, whose peer endpoint matches the route's
        // listed endpoint. The second transport gives the "awg" config, with junk-packet lines and
        // its own config id.
        var standard = await _client.GetServerConfigAsync(berlin.PublicId, token, null);
        Assert.Equal(TunnelProtocol.WireGuard, standard.Protocol);
        Assert.Equal(berlin.Endpoint, standard.Profile.PeerEndpoint);

        var amnezia = await _client.GetServerConfigAsync(berlin.PublicId, token, berlin.AvailableTransports[1]);
        Assert.Equal(TunnelProtocol.AmneziaWireGuard, amnezia.Protocol);
        Assert.Equal("awg", amnezia.Variant);
        Assert.Contains("Jc = ", amnezia.RawConfig);
        Assert.NotEqual(standard.ConfigId, amnezia.ConfigId);
    }

    [Fact]
    public async Task DestinationPolicy_BecomesRoutesForTheChosenApps()
    {
        var policy = await _client.GetWindowsDestinationPolicyAsync(await SignInAsync());
        Assert.True(policy.HasGlobalRoutes);
        Assert.Equal(["198.51.100.0/24"], policy.ForApps([]).IpCidrs);

        var routes = policy.ForApps(
        [
            new TunnelApp { Id = "steam", Name = "Steam", Path = "/games/Steam/steam.exe", Kind = AppKind.Launcher, PolicyKey = "steam" },
            new TunnelApp { Id = "cs2", Name = "Counter-Strike 2", Path = "/games/cs2/game/bin/win64/cs2.exe", Kind = AppKind.Game, PolicyKey = "counter-strike-2" },
        ]);
        // The game's single address becomes a /32. Wildcard domains become suffixes with a leading
        // dot, and the anti-cheat entry adds nothing for these two apps. Ordinal sorting is used
        // because the order of the results is not fixed.
        Assert.Equal(["198.51.100.0/24", "203.0.113.128/25", "203.0.113.7/32"], routes.IpCidrs.Order(StringComparer.Ordinal));
        Assert.Equal(["steamcommunity.com"], routes.Domains);
        Assert.Equal([".cs2.valve.net", ".steamserver.net"], routes.DomainSuffixes.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Telemetry_IsAccepted()
    {
        // As the App's SendTelemetryBestEffortAsync sends a connect: the route's public id, which
        // is no number and goes out as a null server_id, and the protocol payload.
        var token = await SignInAsync();
        await _client.SendTelemetryAsync(new CalleroTelemetryEvent("connection_started", "de-ber-1", null, null, "0.9.4", "windows", "device-1",
            Payload: new Dictionary<string, object?> { ["protocol"] = TunnelProtocol.WireGuard, ["config_id"] = "c1" }), token);
        var received = Assert.Single(_stub.Telemetry);
        Assert.Equal("connection_started", received.GetProperty("event_type").GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, received.GetProperty("server_id").ValueKind);
        Assert.Equal(TunnelProtocol.WireGuard, received.GetProperty("payload").GetProperty("protocol").GetString());
    }

    [Fact]
    public async Task UpdateCheck_ComparesVersionAndBuild()
    {
        // Version 0.9.5, build 5 is below the stub release's minimum supported 1.0.0. The test
        // therefore expects a forced update, IsAllowed false, and the stub's 1.2.0 on offer.
        var result = await _client.CheckAppUpdateAsync("windows", "0.9.5", 5, "install-1");
        Assert.True(result.UpdateAvailable);
        Assert.True(result.ForceUpdate);
        Assert.False(result.IsAllowed);
        Assert.Equal("1.2.0", result.Update?.Version);
        Assert.True(result.Update?.HasDownloadUrl);
    }

    [Fact]
    public async Task PolicyStore_StoresNewRevisions_AndKeepsOneOn304()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = new AppPolicyStore(directory);
            // The first refresh stores revision 1. Sending its envelope and ETag back yields null,
            // which is the unchanged (304) case, and a second refresh keeps revision 1.
            var first = await store.RefreshAsync(_client);
            Assert.Equal(1, first.Revision);
            Assert.Equal(first.RawEnvelope, store.Load().RawEnvelope);
            Assert.Null(await _client.FetchPolicyAsync(first.RawEnvelope, first.ETag));
            Assert.Equal(1, (await store.RefreshAsync(_client)).Revision);

            // After the stub publishes a new revision, a refresh stores revision 2 and Load reads
            // it from disk.
            _stub.PublishPolicyRevision();
            var second = await store.RefreshAsync(_client);
            Assert.Equal(2, second.Revision);
            Assert.Equal(2, store.Load().Revision);
        }
        finally
        {
            // Deleted here because DisposeAsync only shuts down the stub.
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task ProtectedCalls_WithoutAValidToken_Give401()
    {
        // An unknown token gives 401 with the expected Persian message, and the raw body kept on
        // the exception contains a "message" field.
        var error = await Assert.ThrowsAsync<CalleroApiException>(() => _client.GetSubscriptionAsync("not-a-token"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Equal("نشست معتبر نیست. دوباره وارد شوید.", error.Message);
        Assert.Contains("message", error.ResponseBody);
    }
}
