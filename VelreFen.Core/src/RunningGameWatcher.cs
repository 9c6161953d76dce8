/*
 * Polls the Windows process table on a timer and reports the executables tied to the process trees
 * of the watched games, so they can be offered as related tunnel apps. Start stores the watched
 * paths and starts a timer whose callback, Poll, copies the settings under _syncRoot, captures a
 * ProcessTreeSnapshot, and resolves descendants, optional launcher ancestors and anti-cheat
 * processes outside the lock. It then merges the result into _reportedPaths under the lock again.
 * A generation counter, raised by both Start and Stop, lets a poll discard results computed for an
 * earlier session. RelatedProcessesChanged is raised only when a new path appears or the running
 * state flips.
 */
using System.Collections;

namespace VelreFen.Core;

public sealed class RunningGameWatcher : IDisposable
{
    /// <summary>
    /// Guards every mutable field below, because timer callbacks run on thread-pool threads while
    /// Start and Stop run on the caller's thread.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly TimeSpan _pollInterval;
    private HashSet<string> _watchedGamePaths = new(StringComparer.OrdinalIgnoreCase);
    private bool _includeLauncher;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Holds the paths reported since the watched game was last seen starting. It only grows while
    /// a game runs and is emptied when none is running, so each event carries the cumulative set
    /// and not just the current poll's set.
    /// </summary>
    private HashSet<string> _reportedPaths = new(StringComparer.OrdinalIgnoreCase);
    private bool _lastAnyGameRunning;
    private bool _disposed;
    /// <summary>
    /// Incremented by Start and Stop. Poll captures it before the slow snapshot and drops its
    /// result if it changed, and events carry it so subscribers can compare against Generation.
    /// </summary>
    private int _generation;

    /// <summary>
    /// These policy values are reread from AppPolicyRuntime.Current on every access, so a policy
    /// change takes effect on the next poll.
    /// </summary>
    private static string[] AntiCheatProcessNames =>
        AppPolicyRuntime.Current.StringLists["antiCheatProcessNames"];
    private static string[] AncestorWalkStopNames =>
        AppPolicyRuntime.Current.StringLists["ancestorWalkStopNames"];
    private static string[] NonRoutableProcessTerms =>
        AppPolicyRuntime.Current.StringLists["nonRoutableProcessTerms"];
    private static int MaxAncestorDepth =>
        AppPolicyRuntime.Current.Numbers["ancestorDepth"];
    private static int MaxRelatedApps =>
        AppPolicyRuntime.Current.Numbers["runningRelatedApps"];
    public int Generation => Volatile.Read(ref _generation);

    public RunningGameWatcher(TimeSpan? pollInterval = null)
    {
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    public event EventHandler<RelatedProcessesChangedEventArgs>? RelatedProcessesChanged;

    public void Start(IEnumerable<TunnelApp> selectedGames, bool includeLauncher)
    {
        // Start after Dispose throws. Calling Start again before Stop restarts the watcher with
        // the new game set.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!OperatingSystem.IsWindows())
        {
            DiagnosticsLog.Info("Running game watcher is not started because the platform is not Windows.");
            return;
        }

        // Games with blank paths are dropped. Duplicates that differ only in case collapse into
        // one entry.
        var watchedGamePaths = selectedGames
            .Where(game => !string.IsNullOrWhiteSpace(game.Path))
            .Select(game => game.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        lock (_syncRoot)
        {
            _generation++;
            _watchedGamePaths = watchedGamePaths;
            _includeLauncher = includeLauncher;
            // Resetting the reported set and the running flag makes the first poll of the new
            // session report anything it finds.
            _reportedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _lastAnyGameRunning = false;
            _timer?.Dispose();
            // A due time of zero runs the first poll immediately. Any previous timer is disposed
            // first so only this session's timer keeps firing.
            _timer = new System.Threading.Timer(_ => Poll(), null, TimeSpan.Zero, _pollInterval);
        }

        DiagnosticsLog.Info(
            $"Running game watcher started. watchedGames={watchedGamePaths.Count}; includeLauncher={includeLauncher}; " +
            $"pollInterval={_pollInterval.TotalSeconds:0.#}s");
    }

    public void Stop()
    {
        lock (_syncRoot)
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
            // The sets are cleared in place. A poll already past its first lock still has its own
            // copy and is rejected later by the generation check.
            _watchedGamePaths.Clear();
            _reportedPaths.Clear();
            _lastAnyGameRunning = false;
        }

        DiagnosticsLog.Info("Running game watcher stopped.");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag before Stop makes later Start calls throw even though Stop leaves the
        // instance reusable.
        _disposed = true;
        Stop();
    }

    private void Poll()
    {
        try
        {
            HashSet<string> watchedGamePaths;
            bool includeLauncher;
            int expectedGeneration;
            lock (_syncRoot)
            {
                // A callback that fires after Stop, or a watcher with no games, does nothing.
                if (_timer == null || _watchedGamePaths.Count == 0)
                {
                    return;
                }

                watchedGamePaths = new HashSet<string>(_watchedGamePaths, StringComparer.OrdinalIgnoreCase);
                includeLauncher = _includeLauncher;
                expectedGeneration = _generation;
            }

            var snapshot = ProcessTreeSnapshot.Capture();
            // An empty capture returns without touching state, so a failed snapshot is not
            // mistaken for every game having exited.
            if (snapshot.Count == 0)
            {
                return;
            }

            var relatedPaths = ResolveRelatedPaths(snapshot, watchedGamePaths, includeLauncher, out var anyGameRunning);
            RelatedProcessesChangedEventArgs? args = null;
            lock (_syncRoot)
            {
                if (_timer == null || _generation != expectedGeneration)
                {
                    return;
                }

                // This is computed before the merge below. Example: reported {a,b} and this poll
                // {a,c} gives true, and the event then lists {a,b,c}.
                var hasNewRelatedFile = relatedPaths.Any(path => !_reportedPaths.Contains(path));
                var anyGameChanged = anyGameRunning != _lastAnyGameRunning;
                // When no game is running the list is cleared, so the next launch reports its
                // paths again as new.
                if (!anyGameRunning)
                {
                    _reportedPaths.Clear();
                }
                else
                {
                    foreach (var path in relatedPaths)
                    {
                        _reportedPaths.Add(path);
                    }
                }
                _lastAnyGameRunning = anyGameRunning;

                if (hasNewRelatedFile || anyGameChanged)
                {
                    args = new RelatedProcessesChangedEventArgs
                    {
                        RelatedApps = anyGameRunning ? BuildRelatedApps(_reportedPaths) : new List<TunnelApp>(),
                        AnyWatchedGameRunning = anyGameRunning,
                        Generation = expectedGeneration
                    };
                }
            }

            if (args != null)
            {
                DiagnosticsLog.Info(
                    $"Running game related executables changed. running={args.AnyWatchedGameRunning}; " +
                    $"relatedCount={args.RelatedApps.Count}");
                // The event is raised after the lock is released, so handler code does not run
                // while other threads wait on _syncRoot.
                RelatedProcessesChanged?.Invoke(this, args);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by an event handler, is logged and swallowed so
            // the timer keeps polling.
            DiagnosticsLog.Warn("Running game watcher poll failed: " + ex.Message);
        }
    }

    private static List<string> ResolveRelatedPaths(
        IReadOnlyDictionary<int, RunningProcess> processes,
        HashSet<string> watchedGamePaths,
        bool includeLauncher,
        out bool anyGameRunning)
    {
        // The null-forgiving operator holds because AddRoutableProcess only stores processes with
        // a path. The cap applies to the alphabetically first paths of this poll, not to the
        // accumulated set.
        return ResolveRelatedProcesses(processes, watchedGamePaths, includeLauncher, out anyGameRunning, includeUnscopedAntiCheats: true)
            .Select(process => process.ExecutablePath!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(MaxRelatedApps)
            .ToList();
    }

    internal static IReadOnlyCollection<RunningProcess> ResolveRelatedProcesses(
        IReadOnlyDictionary<int, RunningProcess> processes,
        HashSet<string> watchedGamePaths,
        bool includeLauncher,
        out bool anyGameRunning,
        bool includeUnscopedAntiCheats = false)
    {
        // The game processes themselves are not added to the result. Only their descendants, their
        // ancestors and anti-cheat processes are added.
        var gameProcesses = processes.Values
            .Where(process => process.ExecutablePath != null && watchedGamePaths.Contains(process.ExecutablePath))
            .ToList();
        anyGameRunning = gameProcesses.Count > 0;

        var related = new Dictionary<int, RunningProcess>();
        if (!anyGameRunning)
        {
            return Array.Empty<RunningProcess>();
        }

        // Builds a parent-id-to-children index once, so each descendant walk only looks up direct
        // children.
        var childrenByParent = processes.Values
            .GroupBy(process => process.ParentProcessId)
            .ToDictionary(group => group.Key, group => group.ToList());

        foreach (var game in gameProcesses)
        {
            CollectDescendants(game, childrenByParent, related);
            if (includeLauncher)
            {
                CollectAncestors(game, processes, related);
            }
        }

        if (includeUnscopedAntiCheats)
        {
            foreach (var process in processes.Values)
            {
                // Anti-cheat processes are matched by name anywhere in the snapshot, even outside
                // the game's tree.
                if (AntiCheatProcessNames.Contains(process.ExecutableName, StringComparer.OrdinalIgnoreCase))
                {
                    AddRoutableProcess(process, related);
                }
            }
        }

        return related.Values;
    }

    private static void CollectDescendants(
        RunningProcess root,
        IReadOnlyDictionary<int, List<RunningProcess>> childrenByParent,
        Dictionary<int, RunningProcess> related)
    {
        // The root is marked seen up front so a child that reports the root as its parent cannot
        // requeue it.
        var seenIds = new HashSet<int> { root.ProcessId };
        var queue = new Queue<RunningProcess>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            if (!childrenByParent.TryGetValue(parent.ProcessId, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                // A child is marked seen before the plausibility check, so a rejected pair is not
                // retried and its subtree is not walked from it.
                if (!seenIds.Add(child.ProcessId))
                {
                    continue;
                }

                if (!ProcessTreeSnapshot.IsPlausibleParent(parent, child))
                {
                    continue;
                }

                // A non-routable child is still enqueued, so its own children can be collected.
                AddRoutableProcess(child, related);
                queue.Enqueue(child);
            }
        }
    }

    private static void CollectAncestors(
        RunningProcess game,
        IReadOnlyDictionary<int, RunningProcess> processes,
        Dictionary<int, RunningProcess> related)
    {
        // Walk up from the game in case it was spawned by a launcher. Stop at any
        // process listed as a walk stop.
        var child = game;
        // The walk is bounded by the policy depth. It ends early when a parent is missing from the
        // snapshot, fails the plausibility check, or is a stop process, which is itself not added.
        for (var depth = 0; depth < MaxAncestorDepth; depth++)
        {
            if (!processes.TryGetValue(child.ParentProcessId, out var parent))
            {
                return;
            }
            if (!ProcessTreeSnapshot.IsPlausibleParent(parent, child))
            {
                return;
            }

            if (AncestorWalkStopNames.Contains(parent.ExecutableName, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            // A parent rejected as non-routable is skipped, but the walk still continues above it.
            AddRoutableProcess(parent, related);
            child = parent;
        }
    }

    private static void AddRoutableProcess(RunningProcess process, Dictionary<int, RunningProcess> related)
    {
        // Related tunnel targets can be launchers/services/anti-cheat processes, but must not be
        // generic runtime hosts.
        if (process.ExecutablePath == null || !IsRoutableRuntimeExecutable(process.ExecutablePath))
        {
            return;
        }

        // TryAdd keeps the first entry per process id, so reaching a process through several games
        // or paths adds it once.
        related.TryAdd(process.ProcessId, process);
    }

    private static bool IsRoutableRuntimeExecutable(string path)
    {
        // The name is lowercased and matched with ordinal Contains, so a term only matches if it
        // is lowercase itself.
        var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(name) || NonRoutableProcessTerms.Any(name.Contains))
        {
            return false;
        }

        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Executables under the Windows folder are excluded unless their name is on the anti-cheat
        // list.
        if (!string.IsNullOrWhiteSpace(windowsDir) &&
            path.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase) &&
            !AntiCheatProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static List<TunnelApp> BuildRelatedApps(IEnumerable<string> paths)
    {
        // Every entry is typed as a launcher and marked allowed. The id comes from the lowercased
        // path's hash, formatted as eight hex digits.
        return paths.Select(path => new TunnelApp
        {
            Id = $"running-related-{path.ToLowerInvariant().GetHashCode():x8}",
            Name = Path.GetFileNameWithoutExtension(path),
            Path = path,
            Kind = AppKind.Launcher,
            DiscoverySource = "Running game process tree",
            InstallDirectory = Path.GetDirectoryName(path),
            IsAllowed = true
        }).ToList();
    }
}
