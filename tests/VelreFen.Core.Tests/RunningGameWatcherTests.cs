using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class RunningGameWatcherTests
{
    private const string Game = "/games/shooter/shooter.exe";

    // pid -> (parent, path, created): explorer (a stop name) starts a launcher, which starts the
    // game; the game starts a helper, a crash handler (not routable) with a child of its own, and
    // pid 9, whose creation before the game marks a reused parent id.
    private static readonly Dictionary<int, RunningProcess> Tree = new (int Id, int Parent, string Path, long Created)[]
    {
        (1, 0, "/system/shell.exe", 10),
        (2, 1, "/windows/explorer.exe", 50),
        (3, 2, "/launchers/store/store.exe", 100),
        (4, 3, Game, 200),
        (5, 4, "/games/shooter/helper.exe", 300),
        (6, 4, "/games/shooter/UnityCrashHandler64.exe", 300),
        (7, 6, "/games/shooter/reporter.exe", 400),
        (8, 1, "/services/EasyAntiCheat.exe", 20),
        (9, 4, "/other/stale.exe", 150),
        (10, 1, "/apps/unrelated.exe", 20),
    }.ToDictionary(p => p.Id, p => new RunningProcess(p.Id, p.Parent, p.Path, Path.GetFileNameWithoutExtension(p.Path), p.Created));

    private static string[] Resolve(IReadOnlyDictionary<int, RunningProcess> tree, bool includeLauncher, bool antiCheats, out bool running) =>
        RunningGameWatcher.ResolveRelatedProcesses(tree, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Game },
            includeLauncher, out running, antiCheats).Select(p => Path.GetFileName(p.ExecutablePath!)).Order().ToArray();

    [Theory]
    [InlineData(false, false, new[] { "helper.exe", "reporter.exe" })]
    [InlineData(true, false, new[] { "helper.exe", "reporter.exe", "store.exe" })]
    [InlineData(true, true, new[] { "EasyAntiCheat.exe", "helper.exe", "reporter.exe", "store.exe" })]
    public void ResolvesRelatedProcessesOfARunningGame(bool includeLauncher, bool antiCheats, string[] expected)
    {
        Assert.Equal(expected, Resolve(Tree, includeLauncher, antiCheats, out var running));
        Assert.True(running);
    }

    [Fact]
    public void NothingIsRelatedWhileNoWatchedGameRuns()
    {
        var withoutGame = Tree.Where(p => p.Key != 4).ToDictionary();

        Assert.Empty(Resolve(withoutGame, includeLauncher: true, antiCheats: true, out var running));
        Assert.False(running);
    }
}
