/*
 * Round-trips the app's connection, game-selection, sign-in and settings stores through a
 * temporary folder. Most tests save through one store and read back through a new instance on the
 * same folder, so the assertions check what was written there. Other tests write files by hand to
 * check how loading treats partial, inactive or broken content.
 */
using VelreFen.App;
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

// The App's JSON stores, compiled in from VelreFen.App/src; each test gets its own folder.
public sealed class AppStoreTests : IDisposable
{
    /// <summary>
    /// Each test gets its own uniquely named folder, because xUnit builds a new class instance per
    /// test; Dispose deletes the folder and everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("callero-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static TunnelApp Game(string id, string path, bool allowed = true, string? key = null) =>
        new() { Id = id, Name = id, Path = path, Kind = AppKind.Game, PolicyKey = key, IsAllowed = allowed };

    [Fact]
    public void ActiveConnectionIsRestoredWithRouteAppsAndPolicy()
    {
        var store = new ConnectionStateStore(_dir);
        var server = new ServerLocation(7, "Frankfurt", "Germany", "DE", "eu", "127.0.0.1:51820", 90, 40, "ok", true, "pub-7",
            MeasuredPingMs: 42, Protocol: TunnelProtocol.AmneziaWireGuard, PingOffsetMs: 5);
        // Only "cs2" is kept. "dup" has the same path in another letter case, "off" is not
        // allowed, and "blank" has a whitespace path.
        store.SaveActive(server,
            [Game("cs2", @"C:\Games\cs2.exe"), Game("dup", @"c:\games\CS2.EXE"), Game("off", @"C:\Off.exe", allowed: false), Game("blank", " ")],
            networkLockEnabled: true, configPath: "profile.conf", appPolicyRevision: 12);

        var saved = new ConnectionStateStore(_dir).LoadActive();

        Assert.NotNull(saved);
        var route = saved.Server.ToServer();
        // The restored route keeps its public id, protocol and ping offset. It takes
        // MeasuredPingMs 42 as its measured route ping and reports the "tested" state.
        Assert.Equal(("pub-7", TunnelProtocol.AmneziaWireGuard, 5, 42, "tested"),
            (route.PublicId, route.Protocol, route.PingOffsetMs, route.MeasuredRoutePingMs, route.TestState));
        Assert.Equal(["cs2"], saved.Apps.Select(app => app.Id));
        Assert.True(saved.NetworkLockEnabled);
        // Start-up recovery must take the policy the tunnel was built with, not the cached one.
        var policy = AppPolicySessionRules.ForStartup(AppPolicySnapshot.Bundled(), recoveringSession: true, saved.AppPolicyRevision, saved.AppPolicyJson);
        // Revision 12 is the appPolicyRevision given to SaveActive, and the content hash is the
        // marker "active-session" rather than a digest. The application keys match those of the
        // running policy.
        Assert.Equal((12L, "active-session"), (policy.Revision, policy.ContentHash));
        Assert.Equal(AppPolicyRuntime.Current.Applications.Select(app => app.Key), policy.Policy.Applications.Select(app => app.Key));

        store.Clear("test");
        Assert.Null(store.LoadActive());
    }

    [Theory]
    [InlineData("null")]
    [InlineData("""{"isActive":false,"sessionId":"old"}""")]
    [InlineData("{broken")]
    public void InactiveOrBrokenConnectionFileIsIgnored(string content)
    {
        // A literal null, a record with isActive false and unparseable JSON each load as no active
        // connection, without throwing.
        File.WriteAllText(Path.Combine(_dir, "last-connection.json"), content);
        Assert.Null(new ConnectionStateStore(_dir).LoadActive());
    }

    [Fact]
    public void GameSelectionIsSavedOncePerPathAndUnseenProfilesArePreservedOnRequest()
    {
        var store = new GameSelectionStore(_dir);
        // The second path is quoted, padded and differs only in case from the first, so it is
        // dropped as the same path. The disallowed "off" is not stored either.
        store.Save([Game("cs2", @"C:\Games\cs2.exe", key: "counter-strike-2"), Game("dup", @" ""c:\games\CS2.EXE"" "), Game("off", @"C:\Off.exe", allowed: false)]);
        Assert.Equal([("cs2", "counter-strike-2")], new GameSelectionStore(_dir).Load().Select(game => (game.Name, game.PolicyKey)));

        // With preserveUnavailableProfiles, "cs2" from the earlier save is kept beside the new
        // entry. A plain Save after this replaces the whole list.
        store.Save([Game("fortnite", @"C:\Fortnite\f.exe", key: "fortnite")], preserveUnavailableProfiles: true);
        Assert.Equal(["cs2", "fortnite"], store.Load().Select(game => game.Name));

        store.Save([Game("fortnite", @"C:\Fortnite\f.exe", key: "fortnite")]);
        Assert.Equal(["fortnite"], store.Load().Select(game => game.Name));
    }

    [Theory]
    [InlineData("Counter-Strike 2", "counter-strike-2")]
    [InlineData("Other Game", null)]
    public void SelectionSavedWithoutPolicyKeyGetsItFromTheBundledPolicy(string name, string? expectedKey)
    {
        // The hand-written entry has no policyKey. Both cases share one path, so the name decides
        // the outcome: "Counter-Strike 2" gets "counter-strike-2" from the bundled policy, and an
        // unknown name gets null.
        File.WriteAllText(Path.Combine(_dir, "selected-games.json"), $$"""[{"name":"{{name}}","path":"/games/CS2.exe","kind":0}]""");
        Assert.Equal(expectedKey, Assert.Single(new GameSelectionStore(_dir).Load()).PolicyKey);
    }

    [Fact]
    public void SessionIsSavedLoadedAndCleared()
    {
        var store = new AuthSessionStore(_dir);
        var session = new AuthSession("token-1", "09120000000", "phone", DateTimeOffset.Now, false, "unchecked") with
        {
            HasActivePackage = true,
            SubscriptionLabel = "Gold",
            SubscriptionExpiresAt = DateTimeOffset.Now.AddDays(30),
            SubscriptionCheckedAt = DateTimeOffset.Now
        };

        store.Save(session);
        Assert.Equal(session, new AuthSessionStore(_dir).Load());

        store.Clear();
        Assert.Null(store.Load());
        // A file with an identifier and channel but no token loads as no session.
        File.WriteAllText(Path.Combine(_dir, "auth-session.json"), """{"identifier":"09120000000","channel":"phone"}""");
        Assert.Null(store.Load());
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndMissingKeysKeepTheirDefaults()
    {
        var store = new AppSettingsStore(_dir);
        Assert.Equal(AppSettings.Default, store.Load());
        var changed = AppSettings.Default with
        {
            AutoTestRoutesOnStartup = false,
            PreferBestPingOnStartup = false,
            LastConnectedServerPublicId = "pub-7",
            LastConnectedCatalogId = "cat-2"
        };

        store.Save(changed);
        Assert.Equal(changed, new AppSettingsStore(_dir).Load());

        // A file holding a single key loads as the defaults with only that key changed.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), """{"routeRunningGameProcesses":false}""");
        Assert.Equal(AppSettings.Default with { RouteRunningGameProcesses = false }, store.Load());
    }
}
