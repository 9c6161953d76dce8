using System.Net;
using System.Text.Json;

namespace VelreFen.Core;

public sealed partial class WindowsGameRouteReporter {
	/// <summary>
	/// Sends the signed-in account's oldest queued report and deletes it once the backend accepts
	/// it. A report the backend will never take is dropped: an unreadable file, or 400 (malformed),
	/// 413 (too large) or 422 (failed validation). Everything else keeps it for a later round:
	/// 401/403 (session or access), 408/429/5xx, network errors and the 12-second limit of ct.
	/// The queue order comes from the file names, so now is not needed here.
	/// </summary>
	internal async Task UploadOldestAsync(Settings settings, DateTimeOffset now, CancellationToken ct) {
		if (settings is not { Account: { } account, Token: { } token }) return;
		try {
			var directory = AccountOutbox(account);
			// SaveReport names files by queue time padded to 19 digits, so the ordinal first is the oldest.
			var path = Directory.Exists(directory)
				? Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal).FirstOrDefault()
				: null;
			if (path is null) return;
			try {
				var report = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllBytesAsync(path, ct));
				await api.UploadGameRouteReportAsync(report, token, ct);
			} catch (Exception error) when (error is JsonException or CalleroApiException {
				StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge or
					HttpStatusCode.UnprocessableEntity
			}) {
				DiagnosticsLog.Warn("Game route report dropped: " + error.Message);
			}
			File.Delete(path);
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
		} catch (Exception error) {
			DiagnosticsLog.Warn("Game route report upload failed: " + error.GetType().Name);
		}
	}
}
