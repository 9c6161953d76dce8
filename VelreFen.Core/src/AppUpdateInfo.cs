using System.Globalization;
using System.Net.Http.Json;

namespace VelreFen.Core;

public sealed record AppUpdateInfo(
    int? Id,
    string Platform,
    string Version,
    int? BuildNumber,
    string? MinSupportedVersion,
    string? Title,
    string? Message,
    string? ReleaseNotes,
    string? DownloadUrl,
    string? ChangelogUrl,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt)
{
    /// <summary>
    /// کلید ثابت هر نسخه برای تشخیص تغییر: وقتی API نسخه یا شماره build را عوض
    /// می‌کند، حتی با همان لینک دانلود، اعلان تازه قابل نمایش است.
    /// </summary>
    public string NoticeKey => $"{Platform}:{Version}:{BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "none"}";
    /// <summary>
    /// A null, relative or malformed link gives false, so the download action can be hidden.
    /// </summary>
    public bool HasDownloadUrl => Uri.TryCreate(DownloadUrl, UriKind.Absolute, out _);

    /// <summary>
    /// This uses the same absolute-URI rule as HasDownloadUrl. For example, "notes.html" alone
    /// gives false.
    /// </summary>
    public bool HasChangelogUrl => Uri.TryCreate(ChangelogUrl, UriKind.Absolute, out _);
}
