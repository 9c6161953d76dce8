/*
 * Finds the games and launchers named by the active detection policy and the executables that
 * belong with them. For each enabled entry, candidate install folders come from registry hints and
 * uninstall entries. They are ranked by source priority, and the first folder holding the primary
 * executable becomes a TunnelApp. Related executables come from a breadth-first walk of that
 * folder, capped by the policy's numeric limits. A static name index, keyed by the policy object,
 * serves lookups by executable name and is dropped by InvalidatePolicyCache. Picks made by hand
 * pass RefusalReason before they are wrapped.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Enumeration;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelreFen.Core;

/// <summary>
/// Finds the policy's games and launchers on this machine and the executables that travel with
/// them. The public members read AppPolicyRuntime.Current; the internal ones take the policy.
/// </summary>
public static class InstalledAppScanner
{
    // Markers other classes compare against (WindowsDestinationPolicy, the App's utility restore).
    private const string RelatedSource = "Related executable";
    private const string AntiCheatSource = "Anti-cheat";
    private const string UtilitySource = "Utility";
    private const string ManualSource = "افزوده‌شده دستی";
    private const string KnownLauncherSource = "لانچر شناخته‌شده";
    private const string RoutingTestSource = "تست مسیر";
    /// <summary>
    /// Read under both registry views of the local machine and under the current user by
    /// ReadUninstallEntries.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Ends in a backslash so an executable name can be appended directly, e.g. AppPathsKey + name
    /// + ".exe".
    /// </summary>
    private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

    // The keys are the policy's sourcePriorities; the values are what the game list shows.
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["registry"] = "رجیستری",
        ["uninstall"] = "برنامه‌های نصب‌شده",
    };

    // Junctions are skipped so a link back up the tree can't loop the walk.
    private static readonly EnumerationOptions FolderOptions = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// FindByExecutable rebuilds this on its next use when it is null or was built for a different
    /// policy object; it is read and written through Volatile.
    /// </summary>
    private static PolicyIndex? index;

    /// <summary>Set by the App's hidden QA unlock for the rest of the session.</summary>
    public static bool RoutingTestTargetsEnabled { get; set; }

    /// <summary>
    /// True only when the policy lists at least one test target name; with an empty list the unlock
    /// has nothing to add.
    /// </summary>
    public static bool RoutingTestTargetsCanBeEnabled =>
        AppPolicyRuntime.Current.StringLists["routingTestTargetNames"].Length > 0;

    /// <summary>
    /// The volatile write pairs with the Volatile.Read in FindByExecutable, so other threads see
    /// the cleared index.
    /// </summary>
    public static void InvalidatePolicyCache() => Volatile.Write(ref index, null);

    public static IReadOnlyList<TunnelApp> DiscoverApps()
    {
        // Read once, so the whole scan runs on one policy even if Activate replaces it meanwhile.
        var policy = AppPolicyRuntime.Current;
        var apps = new List<TunnelApp>();
        // Off Windows nothing is found, since install folders come only from the registry.
        if (OperatingSystem.IsWindows())
        {
            // Read once and shared by every entry; the limit applies per registry view, so up to
            // three times uninstallEntryLimit entries can come back.
            var uninstall = ReadUninstallEntries(policy.Numbers["uninstallEntryLimit"]);
            // Disabled entries are skipped before profileLimit counts: with a limit of 2 and
            // entries [off, A, B, C], A and B are scanned.
            foreach (var entry in policy.Applications.Where(entry => entry.Enabled).Take(policy.Numbers["profileLimit"]))
            {
                if (DiscoverApp(policy, entry, WindowsInstallRoots(entry, uninstall)) is { } app)
                {
                    apps.Add(app);
                }
            }

            // Test targets are added after the policy apps, so on a shared path the policy app
            // survives the DistinctBy below.
            if (RoutingTestTargetsEnabled)
            {
                apps.AddRange(FindRoutingTestTargets(policy));
            }
        }

        // Two entries can point at the same file; the first keeps it.
        return apps.DistinctBy(app => app.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The part of DiscoverApps after the install folders are known: the highest-priority folder
    /// holding the entry's primary executable wins.
    /// </summary>
    internal static TunnelApp? DiscoverApp(AppDetectionPolicy policy, AppPolicyEntry entry, IEnumerable<(string Source, string Root)> roots)
    {
        // Missing folders drop out, and normalising lets "C:\Games\X\" and "C:\Games\X" collapse.
        // A source absent from sourcePriorities ranks as 0, and the stable sort keeps yield order
        // among equal priorities. Dedup after sorting keeps the best source of a repeated folder,
        // and installRootLimit counts distinct folders only.
        var candidates = roots
            .Where(candidate => Directory.Exists(candidate.Root))
            .Select(candidate => (candidate.Source, Root: Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Root))))
            .OrderByDescending(candidate => policy.SourcePriorities.GetValueOrDefault(candidate.Source))
            .DistinctBy(candidate => candidate.Root, StringComparer.OrdinalIgnoreCase)
            .Take(policy.Numbers["installRootLimit"]);
        foreach (var (source, root) in candidates)
        {
            if (FindPrimaryExecutable(policy, entry, root) is { } path)
            {
                // Utilities always carry the utility label; any other app gets the display label
                // of its source key, or the raw key when no label exists.
                var label = entry.Kind == AppKind.Utility ? UtilitySource : SourceLabels.GetValueOrDefault(source, source);
                return CreatePolicyApp(entry, path, label, root);
            }
        }

        // Also reached when roots is empty or every folder is missing.
        return null;
    }

    /// <summary>
    /// The file need not exist here, unlike a manual pick; the display name is checked only when
    /// one is given.
    /// </summary>
    public static bool IsSupportedGameExecutable(string? path, string? name) =>
        RefusalReason(AppPolicyRuntime.Current, path, name, mustExist: false) is null;

    /// <summary>
    /// Only the file name is compared, case-insensitively, so a file with a listed name matches
    /// wherever it sits.
    /// </summary>
    public static bool IsRoutingTestTargetExecutable(string? path) =>
        !string.IsNullOrWhiteSpace(path) && AppPolicyRuntime.Current.StringLists["routingTestTargetNames"]
            .Contains(Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file the user picked, kept as a manual file app without a policy key, so a saved pick
    /// outlives discovery; one the policy knows still gets its destinations and companions through
    /// its executable's name.
    /// </summary>
    public static bool TryCreateManualGame(string path, [NotNullWhen(true)] out TunnelApp? game, [NotNullWhen(false)] out string? reason)
    {
        var policy = AppPolicyRuntime.Current;
        game = null;
        // Only this path requires the file to exist.
        reason = RefusalReason(policy, path, null, mustExist: true);
        if (reason is not null)
        {
            return false;
        }

        // The id is "manual:" plus the full path, so picking the same file twice yields the same
        // id.
        game = CreateFileApp("manual:", Path.GetFullPath(path), AppKind.Game, ManualSource);
        return true;
    }

    public static bool TryCreateKnownLauncher(string path, [NotNullWhen(true)] out TunnelApp? app)
    {
        // Matched by file name alone through the index; an enabled entry of another kind gives
        // false.
        var entry = FindByExecutable(AppPolicyRuntime.Current, path);
        // A null root lets InstallDirectory come from InstallRootOf or else the file's own folder.
        app = entry?.Kind == AppKind.Launcher ? CreatePolicyApp(entry, Path.GetFullPath(path), KnownLauncherSource, null) : null;
        return app is not null;
    }

    /// <summary>
    /// Companions, other policy-named executables and anti-cheat executables in the install
    /// folders of the selected games and launchers that are not selected themselves.
    /// </summary>
    public static IReadOnlyList<TunnelApp> ExpandRelatedGameExecutables(IEnumerable<TunnelApp> apps) =>
        ExpandRelatedGameExecutables(AppPolicyRuntime.Current, apps);

    internal static IReadOnlyList<TunnelApp> ExpandRelatedGameExecutables(AppDetectionPolicy policy, IEnumerable<TunnelApp> apps)
    {
        // Seeding with the selected paths keeps anything already selected out, and seen.Add drops
        // a file found under two apps.
        var selected = apps.ToList();
        var seen = selected.Select(app => app.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Related and anti-cheat entries are not expanded again, which keeps the expansion one
        // level deep. The lazy chain lets earlier apps fill the relatedApps cap first.
        return selected
            .Where(app => app.Kind is (AppKind.Game or AppKind.Launcher) && app.DiscoverySource is not (RelatedSource or AntiCheatSource))
            .SelectMany(app => RelatedExecutables(policy, app))
            .Where(related => seen.Add(related.Path))
            .Take(policy.Numbers["relatedApps"])
            .ToList();
    }

    /// <summary>
    /// The policy key is tried first; apps without one, such as manual picks, fall back to their
    /// executable name.
    /// </summary>
    public static AppPolicyEntry? ResolveDestinationProfile(TunnelApp app) => ResolveProfile(AppPolicyRuntime.Current, app);

    /// <summary>Ids of the enabled anti-cheats that any of the paths belongs to.</summary>
    public static IReadOnlySet<string> ResolveDestinationAntiCheats(IEnumerable<string> paths)
    {
        // The set merges ids found on several paths, so each anti-cheat appears once.
        var policy = AppPolicyRuntime.Current;
        return paths.SelectMany(path => AntiCheatsOf(policy, path)).Select(antiCheat => antiCheat.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only primary games qualify: companions, anti-cheat entries, refused executables and test
    /// targets are left out.
    /// </summary>
    public static bool IsGameRouteReportTarget(TunnelApp app) =>
        app.Kind == AppKind.Game &&
        app.DiscoverySource is not (RelatedSource or AntiCheatSource) &&
        IsSupportedGameExecutable(app.Path, app.Name) &&
        !IsRoutingTestTargetExecutable(app.Path);

    /// <summary>
    /// For a game this also returns anti-cheat executables found beside it, not only companions.
    /// </summary>
    public static IReadOnlyList<string> GetRouteReportCompanionPaths(TunnelApp game) =>
        RelatedExecutables(AppPolicyRuntime.Current, game).Select(related => related.Path).ToList();

    /// <summary>
    /// Checks run in order and the first failure's message is returned; null means the file is
    /// accepted.
    /// </summary>
    private static string? RefusalReason(AppDetectionPolicy policy, string? path, string? name, bool mustExist)
    {
        // A null or blank path stops here, before any file-system access.
        if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return "فقط فایل اجرایی با پسوند .exe پذیرفته می‌شود.";
        }
        if (mustExist && !File.Exists(path))
        {
            return "فایل پیدا نشد.";
        }

        // A given display name is held to the same term list as the file name.
        var fileName = Path.GetFileNameWithoutExtension(path);
        if (!IsRoutable(policy, fileName) || (name is not null && !IsRoutable(policy, name)))
        {
            return "این فایل نصب‌کننده، حذف‌کننده یا گزارشگر خطاست و مسیریابی نمی‌شود.";
        }

        // The separator is appended so a path under "C:\WindowsApps" is not taken for one under
        // "C:\Windows"; the length guard skips the check when the folder is unknown.
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Refused when any enabled anti-cheat claims the file, its name is on
        // antiCheatProcessNames, or it lies under the Windows folder.
        if (AntiCheatsOf(policy, path).Any() ||
            policy.StringLists["antiCheatProcessNames"].Contains(fileName, StringComparer.OrdinalIgnoreCase) ||
            (windowsDirectory.Length > 0 && path.StartsWith(windowsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            return "این فایل اجرایی بازی نیست.";
        }

        return null;
    }

    /// <summary>
    /// A substring test, case-insensitive: a term "unins" would also refuse a file named
    /// "GameUninstaller".
    /// </summary>
    private static bool IsRoutable(AppDetectionPolicy policy, string name) =>
        !policy.StringLists["nonRoutableProcessTerms"].Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The key match is ordinal; a disabled entry with the matching key is skipped and the name
    /// lookup decides.
    /// </summary>
    private static AppPolicyEntry? ResolveProfile(AppDetectionPolicy policy, TunnelApp app) =>
        policy.Applications.FirstOrDefault(entry => entry.Enabled && string.Equals(entry.Key, app.PolicyKey, StringComparison.Ordinal))
        ?? FindByExecutable(policy, app.Path);

    /// <summary>
    /// The executable-name index is cached per policy; Activate drops it and a different policy
    /// object rebuilds it.
    /// </summary>
    private static AppPolicyEntry? FindByExecutable(AppDetectionPolicy policy, string path)
    {
        var cached = Volatile.Read(ref index);
        // A different policy object counts as a change even when its contents are equal.
        if (cached is null || !ReferenceEquals(cached.Policy, policy))
        {
            var names = new Dictionary<string, AppPolicyEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in policy.Applications.Where(entry => entry.Enabled))
            {
                foreach (var name in entry.ExecutableNames)
                {
                    // TryAdd keeps the first enabled entry for a name that several entries share.
                    names.TryAdd(name, entry);
                }
            }
            Volatile.Write(ref index, cached = new PolicyIndex(policy, names));
        }

        // Only the name without extension is looked up, so the folder and extension play no part.
        return cached.ByExecutableName.GetValueOrDefault(Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// InstallDirectory prefers the folder a literal primary path implies, then the root the file
    /// was found in, then the file's own folder.
    /// </summary>
    private static TunnelApp CreatePolicyApp(AppPolicyEntry entry, string path, string source, string? root) => new()
    {
        Id = entry.Key,
        Name = entry.DisplayName,
        Path = path,
        Kind = entry.Kind,
        DiscoverySource = source,
        InstallDirectory = InstallRootOf(entry, path) ?? root ?? Path.GetDirectoryName(path),
        PolicyKey = entry.Key,
        PolicyIconData = entry.IconData,
    };

    /// <summary>
    /// No PolicyKey is set, so ResolveProfile can only match these by executable name.
    /// </summary>
    private static TunnelApp CreateFileApp(string idPrefix, string path, AppKind kind, string source) => new()
    {
        Id = idPrefix + path,
        Name = Path.GetFileNameWithoutExtension(path),
        Path = path,
        Kind = kind,
        DiscoverySource = source,
        InstallDirectory = Path.GetDirectoryName(path),
    };

    /// <summary>
    /// The deepest folder that a literal primary path leads from to the file, so a game found from
    /// its launcher's folder (CS2 under Steam) gets its own folder rather than the launcher's.
    /// </summary>
    private static string? InstallRootOf(AppPolicyEntry entry, string path) =>
        entry.RelativePrimaryPaths.Concat(entry.PrimaryPatterns)
            .Where(relative => relative.IndexOfAny(['*', '?']) < 0 && EndsWithPattern(path, relative))
            .Select(relative => path[..Math.Max(0, path.Length - relative.Length - 1)])
            .Where(root => root.Length > 0)
            .MaxBy(root => root.Length);

    private static string? FindPrimaryExecutable(AppDetectionPolicy policy, AppPolicyEntry entry, string root)
    {
        // Literal paths are tried in list order and the first existing one wins; backslashes are
        // turned into slashes before combining.
        foreach (var relative in entry.RelativePrimaryPaths)
        {
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', '/')));
            if (File.Exists(path))
            {
                return path;
            }
        }

        // With no patterns there is nothing to walk for.
        if (entry.PrimaryPatterns.Count == 0)
        {
            return null;
        }

        // A pattern's own folders are walked on top of relatedDepth.
        var depth = policy.Numbers["relatedDepth"] + entry.PrimaryPatterns.Max(pattern => pattern.Count(c => c is '/' or '\\'));
        // With relatedDepth 2 and a pattern "bin/x64/game.exe" the walk goes 4 levels.
        // gameScanLimit caps the files examined, and the first match in breadth-first order, the
        // shallowest, is returned.
        return Executables(root, depth, policy.Numbers["relatedDirectories"])
            .Take(policy.Numbers["gameScanLimit"])
            .FirstOrDefault(file => entry.PrimaryPatterns.Any(pattern => EndsWithPattern(file, pattern)));
    }

    private static IEnumerable<TunnelApp> RelatedExecutables(AppDetectionPolicy policy, TunnelApp app)
    {
        var root = app.InstallDirectory ?? Path.GetDirectoryName(app.Path);
        // An app without a usable folder has no related executables.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return [];
        }

        var numbers = policy.Numbers;
        var entry = ResolveProfile(policy, app);
        // Listed once and reused by the anti-cheat check, the companion patterns and the name
        // match; relatedFiles caps the list.
        var files = Executables(root, numbers["relatedDepth"], numbers["relatedDirectories"]).Take(numbers["relatedFiles"]).ToList();
        // Anti-cheats are looked for only beside games: a launcher's folder holds other games.
        var antiCheats = app.Kind == AppKind.Game ? files.Where(file => AntiCheatsOf(policy, file).Any()) : [];
        // Companions are literal relative paths that exist, then up to patternMatchLimit files per
        // pattern, then files that share one of the entry's executable names.
        var companions = (entry?.RelativeCompanionPaths ?? [])
            .Select(relative => Path.GetFullPath(Path.Combine(root, relative.Replace('\\', '/'))))
            .Where(File.Exists)
            .Concat((entry?.CompanionPatterns ?? []).SelectMany(pattern =>
                files.Where(file => EndsWithPattern(file, pattern)).Take(numbers["patternMatchLimit"])))
            .Concat(files.Where(file => entry?.ExecutableNames.Contains(Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase) == true));
        // Anti-cheats come first, so a file that is both keeps the anti-cheat source after
        // DistinctBy. The app itself and non-routable names are dropped before companionLimit
        // counts.
        return antiCheats.Select(path => (Path: path, Source: AntiCheatSource))
            .Concat(companions.Select(path => (Path: path, Source: RelatedSource)))
            .Where(found => !string.Equals(found.Path, app.Path, StringComparison.OrdinalIgnoreCase) &&
                IsRoutable(policy, Path.GetFileNameWithoutExtension(found.Path)))
            .DistinctBy(found => found.Path, StringComparer.OrdinalIgnoreCase)
            .Take(numbers["companionLimit"])
            .Select(found => new TunnelApp
            {
                Id = "related:" + found.Path,
                Name = Path.GetFileNameWithoutExtension(found.Path),
                Path = found.Path,
                Kind = app.Kind,
                DiscoverySource = found.Source,
                InstallDirectory = root,
                PolicyKey = found.Source == RelatedSource ? entry?.Key : null,
                IsAllowed = true,
            })
            .ToList();
    }

    private static IEnumerable<AppPolicyAntiCheat> AntiCheatsOf(AppDetectionPolicy policy, string path)
    {
        // Both path and fragment are put in backslash form, so a fragment written with '/' still
        // matches a Windows path.
        var backslashed = path.Replace('/', '\\');
        return policy.AntiCheats.Where(antiCheat => antiCheat.Enabled &&
            (antiCheat.ExecutablePatterns.Any(pattern => EndsWithPattern(path, pattern)) ||
             antiCheat.GuardedPathFragments.Any(fragment => backslashed.Contains(fragment.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// A policy pattern matches the end of a path at a folder boundary; '*' may span folders.
    /// Backslashes are turned into slashes first, as the matcher reads '\' as an escape.
    /// </summary>
    private static bool EndsWithPattern(string path, string pattern) =>
        FileSystemName.MatchesSimpleExpression("*/" + pattern.Replace('\\', '/'), "/" + path.Replace('\\', '/'), ignoreCase: true);

    /// <summary>Executables breadth first, so the shallow ones come before any limit cuts.</summary>
    private static IEnumerable<string> Executables(string root, int depth, int maxDirectories)
    {
        // The root is level 0; with depth 0 only the root's own files are listed.
        var folders = new Queue<(string Path, int Depth)>([(root, 0)]);
        // Every dequeued folder counts toward maxDirectories, including one that fails to read.
        for (var visited = 0; folders.Count > 0 && visited < maxDirectories; visited++)
        {
            var (folder, level) = folders.Dequeue();
            string[] files, children;
            try
            {
                files = Directory.GetFiles(folder, "*.exe", FolderOptions);
                // Subfolders are listed only above the depth limit, so folders at the last level
                // add no children.
                children = level < depth ? Directory.GetDirectories(folder, "*", FolderOptions) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped but the walk goes on.
                continue;
            }

            foreach (var file in files)
            {
                // Lazily yielded, so a caller's Take or FirstOrDefault stops the walk early.
                yield return file;
            }
            foreach (var child in children)
            {
                folders.Enqueue((child, level + 1));
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<(string Source, string Root)> WindowsInstallRoots(
        AppPolicyEntry entry, IReadOnlyList<(string Name, string Location)> uninstall)
    {
        // Registry hints are yielded before uninstall matches; DiscoverApp re-sorts them by
        // priority afterwards.
        foreach (var hint in entry.RegistryHints)
        {
            // Any root other than the current user reads the local machine hive.
            var hive = hint.Root == AppPolicyRegistryRoot.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            if (ReadRegistryString(hive, RegistryView.Default, hint.SubKey, hint.ValueName) is { } value)
            {
                yield return ("registry", value);
            }
        }
        foreach (var (name, location) in uninstall)
        {
            // A whole-name match, case-insensitive; a folder reached by both a hint and an
            // uninstall entry is merged in DiscoverApp.
            if (entry.UninstallDisplayNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                yield return ("uninstall", location);
            }
        }
    }

    /// <summary>
    /// Display names and install folders of the uninstall entries, both registry views of the
    /// machine and the user's own. Entries without InstallLocation fall back to DisplayIcon's folder.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<(string Name, string Location)> ReadUninstallEntries(int limit)
    {
        var entries = new List<(string Name, string Location)>();
        // Both views of the machine key plus the user's key. A view that fails is logged and the
        // others are still read.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallKey);
                // The limit applies to the subkeys of each view separately.
                foreach (var subKeyName in uninstall?.GetSubKeyNames().Take(limit) ?? [])
                {
                    using var app = uninstall!.OpenSubKey(subKeyName);
                    var location = app?.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(location) && app?.GetValue("DisplayIcon") is string icon)
                    {
                        // A DisplayIcon of "\"C:\Apps\X\x.exe\",0" splits at the comma and loses
                        // its quotes, giving "C:\Apps\X\x.exe" and the folder "C:\Apps\X".
                        location = Path.GetDirectoryName(icon.Split(',')[0].Trim().Trim('"'));
                    }
                    // An entry is kept only with both a display name and a folder.
                    if (app?.GetValue("DisplayName") is string displayName && !string.IsNullOrWhiteSpace(location))
                    {
                        entries.Add((displayName.Trim(), location.Trim().Trim('"')));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                DiagnosticsLog.Warn($"Uninstall entries could not be read from {hive}/{view}: {ex.Message}");
            }
        }

        return entries;
    }

    /// <summary>QA targets come from the App Paths registration of their executable names.</summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<TunnelApp> FindRoutingTestTargets(AppDetectionPolicy policy) =>
        policy.StringLists["routingTestTargetNames"]
            .Select(name => ReadRegistryString(RegistryHive.CurrentUser, RegistryView.Default, AppPathsKey + name + ".exe", null)
                ?? ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Default, AppPathsKey + name + ".exe", null))
            .OfType<string>()
            .Where(File.Exists)
            .Select(path => CreateFileApp("routing-test:", path, AppKind.Browser, RoutingTestSource))
            .ToList();

    [SupportedOSPlatform("windows")]
    private static string? ReadRegistryString(RegistryHive hive, RegistryView view, string subKey, string? valueName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey);
            // A null valueName reads the key's default value. An empty string counts as missing,
            // and environment variables such as %ProgramFiles% are expanded.
            return key?.GetValue(valueName) is string { Length: > 0 } value
                ? Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Unreadable keys count as missing, with nothing logged.
            return null;
        }
    }

    /// <summary>
    /// The map and the policy it came from travel as one object, so a single volatile read gets
    /// both together.
    /// </summary>
    private sealed record PolicyIndex(AppDetectionPolicy Policy, Dictionary<string, AppPolicyEntry> ByExecutableName);
}
