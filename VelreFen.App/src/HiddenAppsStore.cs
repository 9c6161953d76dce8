/*
 * Loads and saves the hidden library paths as a JSON string array in a file under local
 * application data, compared ignoring case. A missing file, or an IO, access or JSON error, gives
 * an empty set. Save failures are logged and skipped.
 */
using System.IO;
using System.Text.Json;
using VelreFen.Core;
namespace VelreFen.App;

internal sealed class HiddenAppsStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero", "hidden-apps.json");
    public HashSet<string> Load() { try { return File.Exists(_path) ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? [], StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { DiagnosticsLog.Warn($"Hidden library entries could not be loaded: {ex.Message}"); return new HashSet<string>(StringComparer.OrdinalIgnoreCase); } }
    /// <summary>
    /// Creates the folder first in case nothing has been written there yet, then writes the paths
    /// sorted ignoring case.
    /// </summary>
    public void Save(IEnumerable<string> paths) { try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(paths.Order(StringComparer.OrdinalIgnoreCase))); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DiagnosticsLog.Warn($"Hidden library entries could not be saved: {ex.Message}"); } }
}
