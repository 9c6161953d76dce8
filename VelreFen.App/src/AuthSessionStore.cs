using System.IO;
using System.Text.Json;
using VelreFen.Core;

namespace VelreFen.App;

/// <summary>
/// A signed-in session with the last known subscription result, kept so the next start can sign
/// in again and show that result before the backend is asked.
/// </summary>
internal sealed record AuthSession(
    string AccessToken,
    string Identifier,
    string Channel,
    DateTimeOffset SignedInAt,
    bool HasActivePackage,
    string SubscriptionLabel,
    DateTimeOffset? SubscriptionExpiresAt = null,
    DateTimeOffset? SubscriptionCheckedAt = null);

internal sealed class AuthSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _sessionPath;

    /// <summary>
    /// With no directory given, the file lives under the local application data folder in
    /// "Callero".
    /// </summary>
    public AuthSessionStore(string? directory = null)
    {
        var root = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero");
        _sessionPath = Path.Combine(root, "auth-session.json");
    }

    public AuthSession? Load()
    {
        try
        {
            if (!File.Exists(_sessionPath))
                return null;

            var session = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(_sessionPath), JsonOptions);
            // A session without a token cannot call the backend, so it counts as signed out.
            return string.IsNullOrWhiteSpace(session?.AccessToken) ? null : session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticsLog.Warn("Stored auth session could not be loaded and will be ignored: " + ex.Message);
            return null;
        }
    }

    public void Save(AuthSession session)
    {
        try
        {
            AtomicStateFile.Write(_sessionPath, JsonSerializer.Serialize(session, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The user stays signed in for this run; only the next start asks again.
            DiagnosticsLog.Warn("Auth session could not be saved: " + ex.Message);
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(_sessionPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLog.Warn("Stored auth session could not be cleared: " + ex.Message);
        }
    }
}
