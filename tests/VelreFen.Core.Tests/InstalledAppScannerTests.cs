/*
 * Builds fake install trees of empty files in a temporary folder and runs the scanner with the
 * bundled detection policy. The tests cover finding an application from candidate root folders
 * tagged with their source, and accepting or refusing an executable picked by hand. They also
 * cover adding a chosen game's related executables and picking destination-policy entries for the
 * resulting app list. Limits such as relatedDepth, installRootLimit and companionLimit are changed
 * by copying the policy with one number replaced.
 */
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class InstalledAppScannerTests : IDisposable
{
    /// <summary>
    /// Parsed once for the whole class. WithNumber copies the number table instead of editing it,
    /// so one test's limits never reach another.
    /// </summary>
    private static readonly AppDetectionPolicy Policy = AppDetectionPolicy.Parse(AppDetectionPolicy.BundledJson);
    private readonly string _root = Directory.CreateTempSubdirectory("velrefen-scan-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates an empty file and its parent folders and returns the full path. The scanner tests
    /// need only that the file exists.
    /// </summary>
    private string Touch(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return path;
    }

    private string Dir(string relative) => Path.Combine(_root, relative);

    private static AppPolicyEntry Entry(string key) => Policy.Applications.Single(entry => entry.Key == key);

    private static AppDetectionPolicy WithNumber(string key, int value) =>
        Policy with { Numbers = new Dictionary<string, int>(Policy.Numbers) { [key] = value } };

    /// <summary>
    /// Finds the "fortnite" entry with the "Fortnite" folder given as an uninstall root; each test
    /// creates the files it needs first.
    /// </summary>
    private TunnelApp Fortnite() => InstalledAppScanner.DiscoverApp(Policy, Entry("fortnite"), [("uninstall", Dir("Fortnite"))])!;

    [Fact]
    public void DiscoversGameAndLauncherFromTheirInstallFolders()
    {
        var steam = Touch("Steam/steam.exe");
        var cs2 = Touch("Steam/steamapps/common/Counter-Strike Global Offensive/game/bin/win64/cs2.exe");
        var epic = Touch("Epic/a/b/c/Win64/EpicGamesLauncher.exe");
        Touch("Deep/a/b/c/d/e/Win64/EpicGamesLauncher.exe");

        var launcher = InstalledAppScanner.DiscoverApp(Policy, Entry("steam"), [("registry", Dir("Steam"))])!;
        Assert.Equal((steam, AppKind.Launcher, "steam", "steam", Dir("Steam")),
            (launcher.Path, launcher.Kind, launcher.Id, launcher.PolicyKey, launcher.InstallDirectory));

        // Found through the Steam-relative path, the game still gets its own folder.
        var game = InstalledAppScanner.DiscoverApp(Policy, Entry("counter-strike-2"), [("missing", Dir("Nowhere")), ("registry", Dir("Steam"))])!;
        Assert.Equal((cs2, AppKind.Game, "Counter-Strike 2", Dir("Steam/steamapps/common/Counter-Strike Global Offensive")),
            (game.Path, game.Kind, game.Name, game.InstallDirectory));

        // "*/win64/epicgameslauncher.exe" reaches relatedDepth folders past its own, no further.
        Assert.Equal(epic, InstalledAppScanner.DiscoverApp(Policy, Entry("epic-games-launcher"), [("registry", Dir("Epic"))])?.Path);
        // In "Epic" the Win64 folder is four levels below the root, and in "Deep" it is six. Only
        // the first is expected to be within reach.
        Assert.Null(InstalledAppScanner.DiscoverApp(Policy, Entry("epic-games-launcher"), [("registry", Dir("Deep"))]));
    }

    [Fact]
    public void HigherPrioritySourceWinsWithinTheRootLimit()
    {
        Touch("A/FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe");
        var fromRegistry = Touch("B/FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe");
        (string, string)[] roots = [("uninstall", Dir("A")), ("registry", Dir("B")), ("registry", Dir("Missing"))];

        // Both roots hold the game, yet the registry copy wins over the uninstall one listed
        // before it. DiscoverySource carries the source's display label.
        var found = InstalledAppScanner.DiscoverApp(Policy, Entry("fortnite"), roots)!;
        Assert.Equal((fromRegistry, "رجیستری"), (found.Path, found.DiscoverySource));

        File.Delete(fromRegistry);
        // With the registry copy gone and installRootLimit 1, the copy under the uninstall root A
        // is not found, because the one root allowed ranks higher.
        Assert.Null(InstalledAppScanner.DiscoverApp(WithNumber("installRootLimit", 1), Entry("fortnite"), roots));
    }

    [Fact]
    public void ManualGameIsAccepted()
    {
        var path = Touch("Games/MyGame/mygame.exe");

        Assert.True(InstalledAppScanner.TryCreateManualGame(path, out var game, out _));
        // A manual pick takes its file name without extension as Name and its folder as
        // InstallDirectory, and it gets no PolicyKey.
        Assert.Equal((path, AppKind.Game, "mygame", Dir("Games/MyGame"), (string?)null),
            (game.Path, game.Kind, game.Name, game.InstallDirectory, game.PolicyKey));

        // A policy-known executable picked by hand stays a manual pick, so a rescan keeps it, and
        // still finds its profile by name.
        var known = Touch("Games/Other/cs2.exe");
        Assert.True(InstalledAppScanner.TryCreateManualGame(known, out var pick, out _));
        // Its Id is "manual:" followed by the path.
        Assert.Equal(("manual:" + known, (string?)null, "counter-strike-2"),
            (pick.Id, pick.PolicyKey, InstalledAppScanner.ResolveDestinationProfile(pick)?.Key));
    }

    [Theory]
    [InlineData("Games/readme.txt", true, "فقط فایل اجرایی با پسوند .exe پذیرفته می‌شود.")]
    [InlineData("Games/gone.exe", false, "فایل پیدا نشد.")]
    [InlineData("Games/UnityCrashHandler64.exe", true, "این فایل نصب‌کننده، حذف‌کننده یا گزارشگر خطاست و مسیریابی نمی‌شود.")]
    [InlineData("Games/EasyAntiCheat/EasyAntiCheat_EOS.exe", true, "این فایل اجرایی بازی نیست.")]
    public void ManualGameIsRefusedWithReason(string relative, bool create, string expected)
    {
        // When create is false, the path names a file that was never written, which gives the
        // not-found reason. The others exist but are a non-.exe file, an excluded helper or an
        // anti-cheat executable.
        var path = create ? Touch(relative) : Dir(relative);

        Assert.False(InstalledAppScanner.TryCreateManualGame(path, out var game, out var reason));
        Assert.Null(game);
        Assert.Equal(expected, reason);
    }

    [Fact]
    public void RelatedExecutablesAreExpandedWithinLimits()
    {
        Touch("Fortnite/FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe");
        var launcher = Touch("Fortnite/FortniteGame/Binaries/Win64/FortniteLauncher.exe");
        var eos = Touch("Fortnite/FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping_EAC_EOS.exe");
        var protect = Touch("Fortnite/start_protected_game.exe");
        Touch("Fortnite/FortniteGame/Binaries/Win64/EasyAntiCheat/EasyAntiCheat_EOS.exe"); // deeper than relatedDepth
        Touch("Fortnite/tools/editor.exe");
        // The shipping executable is the game. Its sibling executables and
        // start_protected_game.exe at the install root are related, while the anti-cheat
        // executable one folder deeper and tools/editor.exe are not.
        var game = Fortnite();

        var related = InstalledAppScanner.ExpandRelatedGameExecutables(Policy, [game]);
        // start_protected_game.exe is labelled "Anti-cheat", and the siblings are labelled
        // "Related executable".
        Assert.Equal(
            new[] { (protect, "Anti-cheat"), (launcher, "Related executable"), (eos, "Related executable") }.Order(),
            related.Select(app => (app.Path, app.DiscoverySource!)).Order());

        // An executable already selected is not added again; companionLimit caps each game.
        var alreadySelected = new TunnelApp { Id = "x", Name = "x", Path = launcher, Kind = AppKind.Game };
        Assert.DoesNotContain(InstalledAppScanner.ExpandRelatedGameExecutables(Policy, [game, alreadySelected]), app => app.Path == launcher);
        // With companionLimit 1, only one of the three additions is left.
        Assert.Single(InstalledAppScanner.ExpandRelatedGameExecutables(WithNumber("companionLimit", 1), [game]));
    }

    [Fact]
    public void DestinationPolicyPicksEntriesByScannedProfiles()
    {
        Touch("Steam/steam.exe");
        Touch("Fortnite/FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe");
        Touch("Fortnite/start_protected_game.exe");
        InstalledAppScanner.TryCreateManualGame(Touch("Games/MyGame/mygame.exe"), out var manual, out _);
        var steam = InstalledAppScanner.DiscoverApp(Policy, Entry("steam"), [("registry", Dir("Steam"))])!;
        var fortnite = Fortnite();
        List<TunnelApp> apps = [steam, fortnite, manual!];
        apps.AddRange(InstalledAppScanner.ExpandRelatedGameExecutables(apps));

        DestinationEntry Dest(string kind, string key, string ip) => new(kind, key, [ip], [], []);
        GameDestinationEntry Game(long id, string name, string ip) => new(id, name, [ip], [], []);
        var policy = new WindowsDestinationPolicy(
            [Dest("global", "any", "1.1.1.1"), Dest("launcher", "steam", "2.2.2.2"), Dest("launcher", "epic-games-launcher", "3.3.3.3"),
             Dest("antiCheat", "easy-anti-cheat", "4.4.4.4"), Dest("antiCheat", "battleye", "5.5.5.5")],
            [Game(2, "Fortnite", "6.6.6.6"), Game(1, "Counter-Strike 2", "7.7.7.7"), Game(99, "mygame", "8.8.8.8")]);

        // Expected: the global entry, "steam" for the found launcher, "easy-anti-cheat" but not
        // "battleye", game 2 for the shipping game, and game 99 for the manual pick named
        // "mygame". The entries for the absent Epic launcher and Counter-Strike 2 add nothing.
        Assert.Equal(["1.1.1.1/32", "2.2.2.2/32", "4.4.4.4/32", "6.6.6.6/32", "8.8.8.8/32"], policy.ForApps(apps).IpCidrs.Order());
    }
}
