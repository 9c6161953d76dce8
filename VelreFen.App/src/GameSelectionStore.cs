/*
 * Persists the selected games as an indented JSON list with web (camel-case) naming, in a file
 * under local application data or a given directory. Load reads the list and fills in a missing
 * PolicyKey by matching each entry against the bundled detection policy. Save writes the allowed
 * apps it is given and can also keep saved entries whose policy key is absent from them. The
 * written list is deduplicated by path and sorted by name. IO, access and JSON errors are logged
 * and give an empty list or a skipped save.
 */
using System.IO;
using System.Text.Json;
using VelreFen.Core;

namespace VelreFen.App;

/// <summary>
/// Entries stored without a PolicyKey deserialize with null, which Load then tries to infer.
/// </summary>
internal sealed record SavedGameSelection(
    string Name,
    string Path,
    AppKind Kind,
    string? DiscoverySource,
    string? InstallDirectory,
    string? PolicyKey = null);

internal sealed class GameSelectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _selectionPath;

    public GameSelectionStore(string? directory = null)
    {
        var storageDirectory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Callero");
        _selectionPath = Path.Combine(
            storageDirectory,
            "selected-games.json");
    }

    public IReadOnlyList<SavedGameSelection> Load()
    {
        try
        {
            if (!File.Exists(_selectionPath)) return [];
            var saved = JsonSerializer.Deserialize<List<SavedGameSelection>>(File.ReadAllText(_selectionPath), JsonOptions) ?? [];
            var baseline = AppDetectionPolicy.Parse(AppDetectionPolicy.BundledJson);
            return saved.Select(saved =>
            {
                // An entry that already has a key is returned unchanged, so inference only fills
                // gaps.
                if (saved.PolicyKey is not null) return saved;
                // Example: a saved entry named "Foo" with path C:\G\foo.exe takes the key of the
                // first policy application whose DisplayName is "Foo" and whose ExecutableNames
                // contain "foo", both ignoring case. If nothing matches, the key stays null.
                var inferred = baseline.Applications.FirstOrDefault(app =>
                    string.Equals(app.DisplayName, saved.Name, StringComparison.OrdinalIgnoreCase)
                    && app.ExecutableNames.Contains(Path.GetFileNameWithoutExtension(saved.Path), StringComparer.OrdinalIgnoreCase));
                return saved with { PolicyKey = inferred?.Key };
            }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Warn($"Selected games could not be loaded and will be ignored: {ex.Message}");
            return [];
        }
    }

    public void Save(IEnumerable<TunnelApp> selectedApps, bool preserveUnavailableProfiles = false)
    {
        try
        {
            var visibleApps = selectedApps.ToList();
            // Ordinal set of the current apps' keys. A saved entry with one of these keys is not
            // preserved, so the current app takes its place.
            var visibleKeys = visibleApps.Where(app => app.PolicyKey is not null).Select(app => app.PolicyKey!).ToHashSet(StringComparer.Ordinal);
            // Preserving re-reads the file through Load, so preserved entries get inferred keys
            // too. Entries that still have no key are never preserved.
            var preserved = preserveUnavailableProfiles
                ? Load().Where(saved => saved.PolicyKey is not null && !visibleKeys.Contains(saved.PolicyKey)).ToList()
                : [];
            // Apps that are not allowed or have a blank path are dropped. Duplicates by normalized
            // path keep the first. Current apps come before preserved ones in the Concat, so on a
            // path clash the second GroupBy keeps the current app.
            var all = visibleApps
                .Where(app => app.IsAllowed && !string.IsNullOrWhiteSpace(app.Path))
                .GroupBy(app => NormalizePath(app.Path), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var app = group.First();
                    return new SavedGameSelection(
                        app.Name,
                        app.Path,
                        app.Kind,
                        app.DiscoverySource,
                        app.InstallDirectory,
                    app.PolicyKey);
                })
                .Concat(preserved)
                .GroupBy(item => NormalizePath(item.Path), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            AtomicStateFile.Write(_selectionPath, JsonSerializer.Serialize(all, JsonOptions));
            DiagnosticsLog.Info($"Selected games saved. Count={all.Count}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Warn($"Selected games could not be saved: {ex.Message}");
        }
    }

    /// <summary>
    /// Trims whitespace and then surrounding quotes, so " C:\a.exe" and "C:\a.exe" group together.
    /// The saved Path keeps its original text.
    /// </summary>
    private static string NormalizePath(string path) => path.Trim().Trim('"');
}
