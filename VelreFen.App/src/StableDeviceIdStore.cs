using VelreFen.Core;
using System;
using System.IO;
using System.Linq;

namespace VelreFen.App;

internal sealed class StableDeviceIdStore
{
    private readonly string _deviceIdPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Callero",
        "device-id.txt");

    public string LoadOrCreate()
    {
        try
        {
            if (File.Exists(_deviceIdPath))
            {
                // Trim drops stray whitespace or a trailing newline; unreadable or invalid content
                // is replaced by a new id.
                var existing = File.ReadAllText(_deviceIdPath).Trim();
                if (IsValidDeviceId(existing))
                    return existing;
            }

            // The N format gives 32 hex digits, so the id is 36 characters and passes the
            // 80-character check.
            var created = $"pid_{Guid.NewGuid():N}";
            Directory.CreateDirectory(Path.GetDirectoryName(_deviceIdPath)!);
            File.WriteAllText(_deviceIdPath, created);
            DiagnosticsLog.Info("Created stable Callero device id for rollout checks.");
            return created;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            // Only file errors fall back; the returned id keeps the pid_ prefix but changes on
            // every call.
            DiagnosticsLog.Warn("Stable device id could not be persisted: " + error.Message);
            return $"pid_volatile_{Guid.NewGuid():N}";
        }
    }

    private static bool IsValidDeviceId(string value)
    {
        // The prefix match ignores case, and char.IsLetterOrDigit also accepts non-ASCII letters.
        return value.StartsWith("pid_", StringComparison.OrdinalIgnoreCase)
            && value.Length <= 80
            && value.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_');
    }
}
