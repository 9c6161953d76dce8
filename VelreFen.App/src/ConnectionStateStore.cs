/*
 * Keeps one JSON file that records the active connection so it can be read back later. SaveActive
 * builds a LastConnectionState from the chosen server, the allowed apps and the current app
 * policy, then writes it through AtomicStateFile. LoadActive returns that state only while
 * IsActive is true, and Clear deletes the file. Each method catches I/O and access errors (and
 * JSON errors for load and save), logs a warning and returns, so callers get null or nothing
 * instead of an exception.
 */
using System.IO;
using System.Text.Json;
using VelreFen.Core;

namespace VelreFen.App;

internal sealed class ConnectionStateStore
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively; save and load
    /// share these options so the names written are the names read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _statePath;

    /// <summary>
    /// With no directory given, the file lives under the local application data folder in
    /// "Callero".
    /// </summary>
    public ConnectionStateStore(string? directory = null)
    {
        var root = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero");
        // Every instance given the same directory reads and writes this one file, so a later save
        // overwrites the earlier one.
        _statePath = Path.Combine(root, "last-connection.json");
    }

    public LastConnectionState? LoadActive()
    {
        try
        {
            if (!File.Exists(_statePath))
                return null;

            var state = JsonSerializer.Deserialize<LastConnectionState>(File.ReadAllText(_statePath), JsonOptions);
            // A file that deserializes to null, or one with IsActive false, is treated the same as
            // having no file.
            return state?.IsActive == true ? state : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt file is only ignored, not removed; the next successful
            // SaveActive replaces it.
            DiagnosticsLog.Warn("Last connection state could not be loaded and will be ignored: " + ex.Message);
            return null;
        }
    }

    public void SaveActive(
        ServerLocation server,
        IEnumerable<TunnelApp> selectedApps,
        bool networkLockEnabled,
        string? configPath,
        long appPolicyRevision = 0)
    {
        try
        {
            // SessionId is a fresh GUID on every save, so saving twice for the same server still
            // produces two distinct session ids.
            var state = new LastConnectionState(
                SchemaVersion: 1,
                IsActive: true,
                SessionId: Guid.NewGuid().ToString("N"),
                ConnectedAt: DateTimeOffset.Now,
                Server: LastConnectionServer.FromServer(server),
                Apps: selectedApps
                    .Where(static app => app.IsAllowed && !string.IsNullOrWhiteSpace(app.Path))
                    .GroupBy(static app => app.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(static group => LastConnectionApp.FromApp(group.First()))
                    .OrderBy(static app => app.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(),
                NetworkLockEnabled: networkLockEnabled,
                ConfigPath: configPath,
                AppPolicyRevision: appPolicyRevision,
                AppPolicyJson: JsonSerializer.Serialize(AppPolicyRuntime.Current, AppDetectionPolicy.JsonOptions));
            // The policy snapshot above is serialized with its own options into a string, so it is
            // stored as an escaped JSON string inside this outer document.
            AtomicStateFile.Write(_statePath, JsonSerializer.Serialize(state, JsonOptions));
            DiagnosticsLog.Info($"Saved active connection state. sessionId={state.SessionId}; apps={state.Apps.Count}; server={state.Server.Name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Warn("Active connection state could not be saved: " + ex.Message);
        }
    }

    public void Clear(string reason)
    {
        try
        {
            if (!File.Exists(_statePath))
                return;

            File.Delete(_statePath);
            DiagnosticsLog.Info("Cleared active connection state. reason=" + reason);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLog.Warn("Active connection state could not be cleared: " + ex.Message);
        }
    }
}

/// <summary>
/// AppPolicyRevision and AppPolicyJson have defaults, so a stored file that lacks them deserializes
/// with 0 and null.
/// </summary>
internal sealed record LastConnectionState(
    int SchemaVersion,
    bool IsActive,
    string SessionId,
    DateTimeOffset ConnectedAt,
    LastConnectionServer Server,
    IReadOnlyList<LastConnectionApp> Apps,
    bool NetworkLockEnabled,
    string? ConfigPath,
    long AppPolicyRevision = 0,
    string? AppPolicyJson = null);

/// <summary>
/// Protocol and PingOffsetMs default to "wireguard" and 0 when a stored file lacks them.
/// </summary>
internal sealed record LastConnectionServer(
    int Id,
    string Name,
    string CountryName,
    string CountryFlag,
    string FromCountryFlag,
    string Region,
    string Endpoint,
    int PingMs,
    int LoadPercent,
    string PublicId,
    string Protocol = "wireguard",
    int PingOffsetMs = 0)
{
    /// <summary>
    /// The stored ping is the measured route ping, not a raw probe value; ToServer puts it back
    /// into both PingMs and MeasuredPingMs.
    /// </summary>
    public static LastConnectionServer FromServer(ServerLocation server)
    {
        return new LastConnectionServer(
            server.Id,
            server.Name,
            server.CountryName,
            server.CountryFlag,
            server.FromCountryFlag,
            server.Region,
            server.Endpoint,
            server.MeasuredRoutePingMs,
            server.LoadPercent,
            server.PublicId,
            server.Protocol,
            server.PingOffsetMs);
    }

    /// <summary>
    /// Restored servers are marked as tested with the saved ping as the measured ping; loss,
    /// jitter and test time stay unmeasured because no probe has run in this session.
    /// </summary>
    public ServerLocation ToServer()
    {
        return new ServerLocation(
            Id,
            Name,
            CountryName,
            CountryFlag,
            Region,
            Endpoint,
            PingMs,
            LoadPercent,
            "از نشست قبلی بازیابی شد",
            true,
            PublicId,
            FromCountryFlag,
            TestState: "tested",
            MeasuredPingMs: PingMs,
            Protocol: Protocol,
            PingOffsetMs: PingOffsetMs);
    }
}
