namespace VelreFen.Core;

/// <summary>Persisted destination policy for Windows, plus launch-time app/game selection.</summary>
public sealed record WindowsDestinationPolicy(
    IReadOnlyList<DestinationEntry> Destinations,
    IReadOnlyList<GameDestinationEntry> Games)
{
    /// <summary>
    /// A global entry counts only if it has at least one IP, CIDR or domain.
    /// </summary>
    public bool HasGlobalRoutes =>
        Destinations.Any(entry => entry.Kind == "global" && entry.Ips.Count + entry.Cidrs.Count + entry.Domains.Count > 0);

    /// <summary>
    /// Build the direct set for the selected apps. Launcher and anti-cheat entries are resolved from
    /// installed executables; the exact game is matched by the game id carried by each selected app,
    /// with the display name kept as a fallback.
    /// </summary>
    public DestinationRoutes ForApps(IReadOnlyCollection<TunnelApp> apps)
    {
        // Duplicate paths are removed first because ToDictionary throws on a repeated key; a
        // profile may be null for unrecognised apps.
        var profiles = apps
            .DistinctBy(app => app.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(app => app.Path, InstalledAppScanner.ResolveDestinationProfile, StringComparer.OrdinalIgnoreCase);
        var launcherKeys = profiles.Values
            .Where(profile => profile?.Kind == AppKind.Launcher)
            .Select(profile => profile!.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var antiCheatKeys = InstalledAppScanner.ResolveDestinationAntiCheats(profiles.Keys);
        var gameIds = profiles.Values
            .Where(profile => profile?.Kind == AppKind.Game && profile.GameId.HasValue)
            .Select(profile => profile!.GameId!.Value)
            .ToHashSet();
        // Name matching applies only when no game id is known. It skips anti-cheat and related
        // executables so their names never pull in a game entry.
        var gameNames = apps
            .Where(app => app.Kind == AppKind.Game
                && profiles[app.Path] is null or { Kind: AppKind.Game, GameId: null }
                && app.DiscoverySource is not ("Anti-cheat" or "Related executable"))
            .Select(app => app.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Global entries always apply; other kinds apply only when a selected app resolved their
        // key. Unknown kinds are dropped.
        var applications = Destinations
            .Where(entry => entry.Kind switch
            {
                "global" => true,
                "launcher" => launcherKeys.Contains(entry.Key),
                "antiCheat" => antiCheatKeys.Contains(entry.Key),
                _ => false
            })
            .SelectMany(entry => entry.Ips.Concat(entry.Cidrs).Concat(entry.Domains));
        var games = Games.Where(game => gameIds.Contains(game.Id) || gameNames.Contains(game.Name))
            .SelectMany(game => game.Ips.Concat(game.Cidrs).Concat(game.Domains));
        return DestinationRoutes.Parse(applications.Concat(games));
    }
}
