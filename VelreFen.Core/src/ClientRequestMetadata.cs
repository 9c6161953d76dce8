/*
 * Collects facts about the running app, operating system, process and optional screen details into
 * an immutable record, and turns them into HTTP request headers. Create is the usual entry point:
 * it fills most fields from runtime queries made at call time, while the caller supplies the UI
 * name and any screen values. ToHeaders builds a case-insensitive header map from the fields, adds
 * screen headers only when they carry content, then drops blank values and strips line breaks from
 * the rest. UserAgent builds a product-token string from the sanitized name and version plus OS
 * and runtime details.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VelreFen.Core;

/// <summary>
/// Describes the client and its environment for outgoing HTTP requests.
/// </summary>
public sealed record ClientRequestMetadata(
    string AppName,
    string AppVersion,
    int BuildNumber,
    string BuildChannel,
    string Client,
    string OperatingSystem,
    string OperatingSystemVersion,
    string OperatingSystemDescription,
    string OperatingSystemArchitecture,
    string ProcessArchitecture,
    string Runtime,
    string Ui,
    string Locale,
    string Timezone,
    string InstallMode,
    bool IsElevated,
    string WireSockRuntime,
    string? PrimaryScreen,
    string? ScreenWorkArea,
    int? ScreenDpi,
    int? ScreenScale,
    int? ScreenCount)
{
    /// <summary>
    /// A fixed constant that Create copies into BuildNumber, independent of the assembly version
    /// that ResolveAppVersion reads.
    /// </summary>
    public const int CurrentBuildNumber = 10;

    /// <summary>
    /// Recomputed from assembly attributes on every access; nothing is cached.
    /// </summary>
    public static string CurrentAppVersion => ResolveAppVersion();

    /// <summary>
    /// Only the name and version are token-sanitized, so "1.2 rc" becomes "1.2-rc"; the runtime
    /// ".NET 8.0.1" becomes ".NET/8.0.1". The OS fields inside the parentheses are passed through
    /// as they are, and ToHeaders later replaces only CR and LF.
    /// </summary>
    public string UserAgent =>
        $"{SanitizeProductToken(AppName)}/{SanitizeProductToken(AppVersion)} " +
        $"({OperatingSystem}; {OperatingSystemVersion}; {ProcessArchitecture.ToLowerInvariant()}) " +
        $"{Runtime.Replace(" ", "/", StringComparison.Ordinal)} {Ui}";

    public IReadOnlyDictionary<string, string> ToHeaders()
    {
        // The two Is64Bit headers read Environment when ToHeaders is called rather than taking
        // record fields, so a record built elsewhere cannot override them.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["User-Agent"] = UserAgent,
            ["X-Callero-Request-Meta-Version"] = "1",
            ["X-Callero-Client"] = Client,
            ["X-Callero-App-Version"] = AppVersion,
            ["X-Callero-Build-Number"] = BuildNumber.ToString(CultureInfo.InvariantCulture),
            ["X-Callero-Build-Channel"] = BuildChannel,
            ["X-Callero-OS"] = OperatingSystem,
            ["X-Callero-OS-Version"] = OperatingSystemVersion,
            ["X-Callero-OS-Description"] = OperatingSystemDescription,
            ["X-Callero-OS-Architecture"] = OperatingSystemArchitecture,
            ["X-Callero-Process-Architecture"] = ProcessArchitecture,
            ["X-Callero-Process-Is64Bit"] = Environment.Is64BitProcess ? "true" : "false",
            ["X-Callero-OS-Is64Bit"] = Environment.Is64BitOperatingSystem ? "true" : "false",
            ["X-Callero-Runtime"] = Runtime,
            ["X-Callero-UI"] = Ui,
            ["X-Callero-Locale"] = Locale,
            ["X-Callero-Timezone"] = Timezone,
            ["X-Callero-Install-Mode"] = InstallMode,
            ["X-Callero-Is-Elevated"] = IsElevated ? "true" : "false",
            ["X-Callero-WireSock-Runtime"] = WireSockRuntime
        };

        // Screen headers are optional, so they are added only when non-blank. The nullable ints
        // are formatted with the invariant culture so that, for example, a DPI of 144 is always
        // sent as "144".
        AddIfPresent(headers, "X-Callero-Screen-Primary", PrimaryScreen);
        AddIfPresent(headers, "X-Callero-Screen-WorkArea", ScreenWorkArea);
        AddIfPresent(headers, "X-Callero-Screen-Dpi", ScreenDpi?.ToString(CultureInfo.InvariantCulture));
        AddIfPresent(headers, "X-Callero-Screen-Scale", ScreenScale?.ToString(CultureInfo.InvariantCulture));
        AddIfPresent(headers, "X-Callero-Screen-Count", ScreenCount?.ToString(CultureInfo.InvariantCulture));

        // This final pass also removes any required field that is empty or whitespace, so no
        // header is sent with a blank value. It replaces CR and LF in each surviving value with
        // spaces, which stops a value from breaking into an extra header line.
        return headers
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .ToDictionary(
                pair => pair.Key,
                pair => SanitizeHeaderValue(pair.Value),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On Windows, OperatingSystem is the fixed word "Windows"; on other systems it is the full OS
    /// description. Install mode and elevation are worked out again on every call.
    /// </summary>
    public static ClientRequestMetadata Create(
        string ui = "WPF",
        string? primaryScreen = null,
        string? screenWorkArea = null,
        int? screenDpi = null,
        int? screenScale = null,
        int? screenCount = null)
    {
        return new ClientRequestMetadata(
            AppName: "Callero",
            AppVersion: ResolveAppVersion(),
            BuildNumber: CurrentBuildNumber,
            BuildChannel: "release",
            Client: "windows",
            OperatingSystem: System.OperatingSystem.IsWindows() ? "Windows" : RuntimeInformation.OSDescription,
            OperatingSystemVersion: Environment.OSVersion.Version.ToString(),
            OperatingSystemDescription: RuntimeInformation.OSDescription,
            OperatingSystemArchitecture: RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
            Runtime: $".NET {Environment.Version}",
            Ui: ui,
            Locale: CultureInfo.CurrentUICulture.Name,
            Timezone: TimeZoneInfo.Local.Id,
            InstallMode: ResolveInstallMode(),
            IsElevated: IsCurrentProcessElevated(),
            WireSockRuntime: "bundled-sdk",
            PrimaryScreen: primaryScreen,
            ScreenWorkArea: screenWorkArea,
            ScreenDpi: screenDpi,
            ScreenScale: screenScale,
            ScreenCount: screenCount);
    }

    /// <summary>
    /// Uses an indexer assignment, so an existing entry with the same name is overwritten instead
    /// of causing an error.
    /// </summary>
    private static void AddIfPresent(IDictionary<string, string> headers, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            headers[name] = value;
        }
    }

    private static string ResolveAppVersion()
    {
        // Prefers the entry (host) assembly and falls back to this library's assembly when
        // GetEntryAssembly returns null.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ClientRequestMetadata).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        var rawVersion = string.IsNullOrWhiteSpace(informationalVersion)
            ? assembly.GetName().Version?.ToString()
            : informationalVersion;
        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return "0.9.0";
        }

        // Cuts off build metadata after '+', so "1.4.2+abc123" becomes "1.4.2". The check uses "<=
        // 0" so that a string starting with '+' is kept whole rather than becoming empty.
        var suffixStart = rawVersion.IndexOf('+', StringComparison.Ordinal);
        return suffixStart <= 0 ? rawVersion : rawVersion[..suffixStart];
    }

    private static string ResolveInstallMode()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !System.OperatingSystem.IsWindows())
        {
            return "unknown";
        }

        // A path under either Program Files folder counts as per-machine. A path under
        // LocalApplicationData counts as per-user, and any other location counts as portable.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (StartsWithDirectory(processPath, programFiles) || StartsWithDirectory(processPath, programFilesX86))
        {
            return "per-machine";
        }

        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return StartsWithDirectory(processPath, localApplicationData) ? "per-user" : "portable";
    }

    private static bool StartsWithDirectory(string path, string directory)
    {
        // GetFolderPath can return an empty string when a folder is unavailable, and this check
        // keeps such a folder from matching anything.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Adding a separator stops false prefix matches, so "C:\Program Files2\app.exe" does not
        // match "C:\Program Files". Trailing separators are trimmed first to avoid a doubled
        // separator. The comparison ignores case.
        return fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCurrentProcessElevated()
    {
        if (!System.OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Reports whether the current token is in the built-in Administrators role.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or PlatformNotSupportedException or SystemException)
        {
            // Any of the listed exceptions is reported as not elevated, so building the headers
            // never fails on this check.
            return false;
        }
    }

    private static string SanitizeHeaderValue(string value)
    {
        return value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }

    private static string SanitizeProductToken(string value)
    {
        // Every character other than a letter, digit, '-', '.' or '_' becomes '-', so "My App 2"
        // becomes "My-App-2".
        var chars = value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_'
            ? character
            : '-');
        var sanitized = new string(chars.ToArray());
        // Because spaces are replaced, the result can only be blank when the input is empty, and
        // that case yields "unknown".
        return string.IsNullOrWhiteSpace(sanitized) ? "unknown" : sanitized;
    }
}
