/*
 * Finds the bundled sing-box executable and a probe executable by checking fixed relative paths
 * under the application base directory and the running process's directory, and reports which
 * candidates exist. The finders and BuildDiagnostics iterate the same candidate sequences, so the
 * diagnostics list exactly the paths tried, in the same order.
 */
namespace VelreFen.Core;

public static class SingBoxLocator {
    private const string ExecutableName = "sing-box.exe";
    private const string ProbeExecutableName = "callero-wiresock-probe.exe";

    /// <summary>
    /// For each base directory the SingBox subfolder is tried before the directory itself, and the
    /// first existing file wins; null means none exists.
    /// </summary>
    public static string? FindBundledExecutable() =>
        GetExecutableCandidates().FirstOrDefault(File.Exists);

    public static string? FindBundledProbeExecutable() =>
        GetBaseDirectories().Select(baseDirectory => Path.Combine(baseDirectory, "WireSockProbe", ProbeExecutableName)).FirstOrDefault(File.Exists);

    /// <summary>
    /// Existence is checked when called, so the report shows the current state of the disk rather
    /// than a cached lookup.
    /// </summary>
    public static string BuildDiagnostics() {
        var lines = new List<string> {
            $"AppBaseDirectory={AppContext.BaseDirectory}",
            $"ProcessPath={Environment.ProcessPath ?? "<empty>"}",
            "sing-box executable candidates:"
        };
        foreach (var candidate in GetExecutableCandidates()) {
            lines.Add($" - {(File.Exists(candidate) ? "found" : "missing")}: {candidate}");
        }
        lines.Add("WireSock probe executable candidates:");
        foreach (var baseDirectory in GetBaseDirectories()) {
            var candidate = Path.Combine(baseDirectory, "WireSockProbe", ProbeExecutableName);
            lines.Add($" - {(File.Exists(candidate) ? "found" : "missing")}: {candidate}");
        }
        return string.Join(Environment.NewLine, lines);
    }

    private static IEnumerable<string> GetExecutableCandidates() {
        foreach (var baseDirectory in GetBaseDirectories()) {
            yield return Path.Combine(baseDirectory, "SingBox", ExecutableName);
            yield return Path.Combine(baseDirectory, ExecutableName);
        }
    }

    private static IEnumerable<string> GetBaseDirectories() {
        // AppContext.BaseDirectory comes first, without its trailing separator so that it matches
        // the process directory. An empty ProcessPath yields a null directory, which is filtered
        // out, and duplicates are removed case-insensitively.
        string?[] directories = [Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty)];
        foreach (var path in directories.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            yield return path!;
    }
}
