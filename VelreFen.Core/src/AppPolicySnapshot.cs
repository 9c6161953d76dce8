/*
 * Builds a revision-stamped policy snapshot from a response envelope after checking its size, JSON
 * depth and a SHA-256 digest of the policy text, and picks the snapshot a starting session uses.
 * Revision 0 marks the bundled fallback. A recovering session prefers its saved policy over the
 * cache.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelreFen.Core;

public sealed record AppPolicySnapshot(long Revision, string ContentHash, string RawEnvelope, AppDetectionPolicy Policy) {
  /// <summary>
  /// Revision 7 with hash abc gives "7-abc", quotes included; revisions of zero or below give null.
  /// </summary>
  public string? ETag => Revision <= 0 ? null : $"\"{Revision}-{ContentHash}\"";

  public static AppPolicySnapshot Parse(string json) {
    if (Encoding.UTF8.GetByteCount(json) > 1049600) {
      throw new InvalidDataException("Policy response is too large.");
    }
    using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 20 });
    var data = document.RootElement.GetProperty("data");
    var revision = data.GetProperty("revision").GetInt64();
    var policy = data.GetProperty("policy").GetRawText();
    // The digest covers the policy element's raw text as sent, so any whitespace change alters it;
    // the ordinal comparison makes case significant.
    var actualHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(policy)));
    var declaredHash = data.GetProperty("content_hash").GetString();
    if (revision <= 0 || declaredHash is null || !string.Equals(declaredHash, actualHash, StringComparison.Ordinal)) {
      throw new InvalidDataException("Invalid policy revision or content digest.");
    }
    return new AppPolicySnapshot(revision, declaredHash, json, AppDetectionPolicy.Parse(policy));
  }

  public static AppPolicySnapshot Bundled() =>
    new(0, "bundled", "", AppDetectionPolicy.Parse(AppDetectionPolicy.BundledJson));
}

public static class AppPolicySessionRules {
  public static AppPolicySnapshot ForStartup(
    AppPolicySnapshot cached,
    bool recoveringSession,
    long savedRevision,
    string? savedPolicyJson
  ) {
    if (!recoveringSession) {
      return cached;
    }
    // Unlike Parse, revision 0 is accepted here and the saved JSON has no digest check.
    if (savedPolicyJson is not null && savedRevision >= 0) {
      try {
        return new AppPolicySnapshot(savedRevision, "active-session", "", AppDetectionPolicy.Parse(savedPolicyJson));
      } catch (Exception ex) when (ex is InvalidDataException
        or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) {
        DiagnosticsLog.Warn("Saved session policy was invalid; retaining the legacy baseline for recovery: " + ex.GetType().Name);
      }
    }
    return AppPolicySnapshot.Bundled();
  }
}
