using System.IO;
using System.Text.Json;
using VelreFen.Core;

namespace VelreFen.App;

/// <summary>
/// User settings. Init properties with defaults, so a key missing from an older file keeps its
/// default rather than reading as false.
/// </summary>
internal sealed record AppSettings
{
    public static AppSettings Default { get; } = new();

    public bool AutoTestRoutesOnStartup { get; init; } = true;
    public bool RouteRunningGameProcesses { get; init; } = true;
    public bool RouteLauncherWithRunningGame { get; init; } = true;
    // False starts on the last connected route instead of the best-ping one.
    public bool PreferBestPingOnStartup { get; init; } = true;
    public string? LastConnectedServerPublicId { get; init; }
    public string? LastConnectedCatalogId { get; init; }
}

internal sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    /// <summary>
    /// With no directory given, the file lives under the local application data folder in
    /// "Callero".
    /// </summary>
    public AppSettingsStore(string? directory = null)
    {
        var root = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero");
        _settingsPath = Path.Combine(root, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            return File.Exists(_settingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? AppSettings.Default
                : AppSettings.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Warn("Settings could not be loaded; defaults are used: " + ex.Message);
            return AppSettings.Default;
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            AtomicStateFile.Write(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The setting still applies for this run.
            DiagnosticsLog.Warn("Settings could not be saved: " + ex.Message);
        }
    }
}
