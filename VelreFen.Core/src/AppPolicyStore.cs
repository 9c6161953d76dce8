/*
 * Caches the downloaded policy envelope in a per-channel file with one backup, and refreshes it
 * under a lock. It also queues newer snapshots until they are applied. Load tries the main file,
 * then the backup, then the bundled policy. RefreshAsync validates a changed response before
 * backing up the old file and overwriting the main one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelreFen.Core;

public sealed class AppPolicyStore {
  public const string Channel = "destination-routing";
  private readonly string cachePath;
  /// <summary>
  /// Allows one refresh at a time per instance, so backup and write steps cannot interleave.
  /// </summary>
  private readonly SemaphoreSlim refreshLock = new(1, 1);

  public AppPolicyStore(string? directory = null) =>
    cachePath = Path.Combine(
      directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero", "Policies"),
      $"app-detection-policy-{Channel}.json"
    );

  public AppPolicySnapshot Load() {
    foreach (var path in new[] { cachePath, cachePath + ".previous" }) {
      try {
        if (!File.Exists(path)) {
          continue;
        }
        // The size is checked before reading. The throw is caught below, and the loop moves on to
        // the backup.
        if (new FileInfo(path).Length > 1049600L) {
          throw new InvalidDataException("Oversized policy cache.");
        }
        return AppPolicySnapshot.Parse(File.ReadAllText(path));
      } catch (Exception ex) when (IsRecoverable(ex)) {
        DiagnosticsLog.Warn("App policy cache was rejected: " + ex.GetType().Name);
      }
    }
    return AppPolicySnapshot.Bundled();
  }

  public async Task<AppPolicySnapshot> RefreshAsync(CalleroApiClient client, CancellationToken cancellationToken = default) {
    await refreshLock.WaitAsync(cancellationToken);
    try {
      var current = Load();
      var response = await client.FetchPolicyAsync(current.RawEnvelope, current.ETag, cancellationToken);
      // A null or unchanged response leaves the disk untouched.
      if (response is null || response == current.RawEnvelope) {
        return current;
      }
      // Parse runs before any file is touched, so an invalid response throws and leaves both files
      // as they were.
      var fresh = AppPolicySnapshot.Parse(response);
      Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
      if (File.Exists(cachePath)) {
        // The old envelope is copied first, so Load can fall back to it if the new write leaves
        // the main file unreadable.
        AtomicStateFile.Write(cachePath + ".previous", File.ReadAllText(cachePath));
      }
      await using (var stream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
        var bytes = Encoding.UTF8.GetBytes(fresh.RawEnvelope);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
      }
      return fresh;
    } finally {
      refreshLock.Release();
    }
  }

  /// <summary>
  /// These exceptions mark a bad cache file; any other exception propagates out of Load.
  /// </summary>
  private static bool IsRecoverable(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException
    or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException;
}

public sealed class AppPolicyUpdateQueue {
  private readonly object syncRoot = new();
  private AppPolicySnapshot? pending;

  public AppPolicySnapshot? Pending {
    get { lock (syncRoot) { return pending; } }
  }

  public void Offer(AppPolicySnapshot snapshot, long activeRevision) {
    lock (syncRoot) {
      if (snapshot.Revision <= activeRevision) {
        return;
      }
      // With active revision 5 and pending revision 7, offering 6 is dropped and offering 9
      // replaces the pending snapshot.
      if (snapshot.Revision > (pending?.Revision ?? -1)) {
        pending = snapshot;
      }
    }
  }

  public void Acknowledge(long appliedRevision) {
    lock (syncRoot) {
      // With nothing pending, the lifted comparison is false and nothing changes.
      if (pending?.Revision <= appliedRevision) {
        pending = null;
      }
    }
  }
}

public static class AtomicStateFile {
  public static void Write(string path, string content) {
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        stream.Write(Encoding.UTF8.GetBytes(content));
        // Flushing to disk before the move means the target is only ever replaced by complete
        // content.
        stream.Flush(true);
      }
      File.Move(tempPath, path, overwrite: true);
    } finally {
      // This is reached only if the write or move failed.
      if (File.Exists(tempPath)) {
        File.Delete(tempPath);
      }
    }
  }
}
