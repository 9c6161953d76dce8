// Stand-in for the Callero backend, which can't be had here: a local server that answers every call
// CalleroApiClient makes from StubData and its own in-memory state. Sign-in codes are written to the
// console in place of an SMS; a package is active only after a test calls SetSubscriptionActive.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using VelreFen.Core;

namespace VelreFen.Stubs.Backend;

public sealed class StubBackend : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    private static readonly TimeSpan OtpLifetime = TimeSpan.FromMinutes(2);
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, (string Code, DateTimeOffset ExpiresAt)> _otps = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _packages = new();
    private readonly ConcurrentDictionary<string, string> _serverKeys = new();
    private readonly ConcurrentDictionary<string, (string Config, string ConfigId)> _configs = new();
    private readonly ConcurrentQueue<JsonElement> _telemetry = new();
    private readonly ConcurrentQueue<JsonElement> _routeReports = new();
    private readonly string _policyJson = AppDetectionPolicy.BundledJson.Trim();
    private long _policyRevision = 1;
    private int _configCount;

    private StubBackend(WebApplication app) => _app = app;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>
    /// Starts the server on the "urls" setting (for example `--urls http://127.0.0.1:0` for a free
    /// port), or on DefaultUrl without one.
    /// </summary>
    public static async Task<StubBackend> StartAsync(params string[] args)
    {
        // Not watching config files keeps many short-lived servers in one test run cheap.
        var builder = WebApplication.CreateSlimBuilder(["--hostBuilder:reloadConfigOnChange=false", .. args]);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var stub = new StubBackend(app);
        stub.MapRoutes();
        await app.StartAsync();
        stub.BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/");
        return stub;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    // Test-only: the code last issued to this phone number, as an SMS would have carried it.
    public string? IssuedOtp(string identifier) => _otps.TryGetValue(identifier, out var otp) ? otp.Code : null;

    // Test-only: the one way a package becomes active.
    public void SetSubscriptionActive(string identifier, DateTimeOffset expiresAt) => _packages[identifier] = expiresAt;

    public IReadOnlyList<JsonElement> Telemetry => [.. _telemetry];

    public IReadOnlyList<JsonElement> RouteReports => [.. _routeReports];

    // Test-only: serves the same policy under the next revision.
    public void PublishPolicyRevision() => Interlocked.Increment(ref _policyRevision);

    private void MapRoutes()
    {
        var api = _app.MapGroup("/api/v1");
        api.MapPost("/auth/otp/request", (OtpRequest body) => RequestOtp(body.Identifier?.Trim()));
        api.MapPost("/auth/otp/verify", (OtpVerify body) => VerifyOtp(body.Identifier?.Trim(), body.Code?.Trim()));
        api.MapGet("/subscription", (HttpRequest request) => Caller(request) is { } identifier ? Data(Subscription(identifier)) : Unauthorized());
        api.MapGet("/catalogs", () => Data(StubData.Catalogs.Select(catalog => new
        {
            catalog.PublicId,
            catalog.Name,
            catalog.Label,
            catalog.Description,
            catalog.Icon,
            LogoUrl = "",
            catalog.SortOrder,
            LocationsCount = StubData.Routes.Count(route => route.CatalogId == catalog.PublicId),
        })));
        api.MapGet("/locations", () => Data(StubData.Routes.Select(Location)));
        api.MapGet("/catalogs/{catalogId}/locations", (string catalogId) => StubData.Catalogs.Any(catalog => catalog.PublicId == catalogId)
            ? Data(StubData.Routes.Where(route => route.CatalogId == catalogId).Select(Location))
            : Fail(404, "دسته‌بندی پیدا نشد."));
        api.MapGet("/locations/{publicId}/config", (HttpRequest request, string publicId, string? protocol, string? variant) =>
            RouteConfig(Caller(request), publicId, protocol, variant));
        api.MapGet("/windows/destination-policy", (HttpRequest request) => Caller(request) is null ? Unauthorized() : Data(StubData.DestinationPolicy));
        api.MapPost("/telemetry", (HttpRequest request, JsonElement body) =>
            Intake(request, body, _telemetry, body.ValueKind == JsonValueKind.Object && body.TryGetProperty("event_type", out var type)
                && !string.IsNullOrWhiteSpace(type.GetString())));
        // Takes a report as WindowsGameRouteReporter queues it (camelCase, with its reportId).
        api.MapPost("/windows/game-route-reports", (HttpRequest request, JsonElement body) =>
            Intake(request, body, _routeReports, body.ValueKind == JsonValueKind.Object && body.TryGetProperty("reportId", out var id)
                && id.TryGetGuid(out _) && body.TryGetProperty("observations", out var observations)
                && observations.ValueKind == JsonValueKind.Array));
        api.MapGet("/app-updates/check", (string? platform,
            [FromQuery(Name = "current_version")] string? currentVersion,
            [FromQuery(Name = "current_build_number")] int? currentBuildNumber) => CheckUpdate(platform, currentVersion, currentBuildNumber));
        api.MapGet("/app-policy", (HttpRequest request, HttpResponse response, string? platform) => Policy(request, response, platform));
    }

    private IResult RequestOtp(string? identifier)
    {
        // A phone number: an optional "+" and 10 to 15 digits.
        var digits = identifier?.TrimStart('+') ?? "";
        if (digits.Length is < 10 or > 15 || !digits.All(char.IsAsciiDigit))
        {
            return Fail(422, "شماره موبایل معتبر نیست.");
        }

        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _otps[identifier!] = (code, DateTimeOffset.UtcNow + OtpLifetime);
        // Stands for the SMS: the person running the stand-in types this code into the App.
        Console.WriteLine($"sign-in code for {identifier}: {code}");
        return Data(new { Identifier = identifier, ExpiresIn = (int)OtpLifetime.TotalSeconds });
    }

    private IResult VerifyOtp(string? identifier, string? code)
    {
        // A code works once; a wrong one leaves the issued code in place until it expires.
        if (identifier is null || code is null || !_otps.TryGetValue(identifier, out var otp)
            || otp.ExpiresAt < DateTimeOffset.UtcNow || otp.Code != code || !_otps.TryRemove(identifier, out _))
        {
            return Fail(400, "کد ورود نادرست یا منقضی شده است.");
        }

        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = identifier;
        return Data(new { AccessToken = token, Identifier = identifier, ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) });
    }

    private object Subscription(string identifier)
    {
        var active = HasPackage(identifier);
        var expiresAt = _packages.GetValueOrDefault(identifier);
        return new
        {
            HasActivePackage = active,
            PlanName = active ? "بسته ماهانه Callero" : "بسته فعال Callero وجود ندارد",
            Status = active ? "active" : "inactive",
            ExpiresAt = active ? expiresAt : (DateTimeOffset?)null,
            CheckedAt = DateTimeOffset.UtcNow,
            ErrorMessage = (string?)null,
        };
    }

    private static object Location(StubRoute route) => new
    {
        route.Id,
        route.PublicId,
        route.Name,
        route.CountryName,
        route.CountryFlag,
        route.Region,
        Endpoint = route.EndpointFor(0),
        route.PingMs,
        route.LoadPercent,
        HealthLabel = route.IsEnabled ? "فعال" : "به‌زودی",
        route.IsEnabled,
        route.Transports[0].Protocol,
        Transports = route.Transports.Select(transport => new { transport.Protocol, transport.Variant, transport.Outbound }),
    };

    /// <summary>
    /// Without a protocol the route's first transport is served. Each caller keeps one config per
    /// route and transport, so asking again gives the same keys.
    /// </summary>
    private IResult RouteConfig(string? identifier, string publicId, string? protocol, string? variant)
    {
        if (identifier is null)
        {
            return Unauthorized();
        }

        var route = StubData.Routes.FirstOrDefault(candidate => candidate.PublicId == publicId && candidate.IsEnabled);
        if (route is null)
        {
            return Fail(404, "مسیر پیدا نشد.");
        }

        if (!HasPackage(identifier))
        {
            return Fail(403, "بسته فعال Callero وجود ندارد.", "subscription_required");
        }

        var index = protocol is null ? 0 : Array.FindIndex(route.Transports, transport =>
            TunnelProtocol.Normalize(transport.Protocol) == TunnelProtocol.Normalize(protocol)
            && (variant is null || transport.Variant == variant));
        if (index < 0)
        {
            return Fail(404, "این روش اتصال برای مسیر ارائه نمی‌شود.");
        }

        var transport = route.Transports[index];
        var serverKey = _serverKeys.GetOrAdd(route.PublicId + "|" + index, _ => StubData.NewKey());
        var issued = _configs.GetOrAdd($"{identifier}|{route.PublicId}|{index}", _ =>
        {
            var number = Interlocked.Increment(ref _configCount);
            return (StubData.BuildConfig(route, index, serverKey, 2 + number % 250), $"{route.PublicId}-{TunnelProtocol.Normalize(transport.Protocol)}-{number}");
        });
        return Data(new { issued.Config, transport.Protocol, issued.ConfigId, transport.Variant, transport.Outbound });
    }

    private IResult Intake(HttpRequest request, JsonElement body, ConcurrentQueue<JsonElement> store, bool valid)
    {
        if (Caller(request) is null)
        {
            return Unauthorized();
        }

        if (!valid)
        {
            return Fail(422, "بدنه درخواست معتبر نیست.");
        }

        store.Enqueue(body.Clone());
        return Results.Json(new { Data = new { Accepted = true } }, statusCode: 202);
    }

    /// <summary>
    /// Below the minimum supported version the update is forced; below the latest version (or the
    /// same version with a lower build) it is offered; otherwise there is none.
    /// </summary>
    private static IResult CheckUpdate(string? platform, string? currentVersion, int? currentBuildNumber)
    {
        var release = StubData.Releases.FirstOrDefault(candidate => candidate.Platform == platform);
        if (release is null || !Version.TryParse(currentVersion?.Split('-', '+')[0], out var current))
        {
            return Fail(422, "پلتفرم یا نسخه معتبر نیست.");
        }

        var latest = Version.Parse(release.Version);
        var forced = current < Version.Parse(release.MinSupportedVersion);
        var available = forced || current < latest || (current == latest && (currentBuildNumber ?? 0) < release.BuildNumber);
        return Data(new
        {
            UpdateAvailable = available,
            ForceUpdate = forced,
            UpdateNotice = available,
            CurrentVersion = currentVersion,
            CurrentBuildNumber = currentBuildNumber,
            Platform = platform,
            Update = available
                ? new
                {
                    release.Id,
                    release.Platform,
                    release.Version,
                    release.BuildNumber,
                    release.MinSupportedVersion,
                    release.Title,
                    release.Message,
                    release.ReleaseNotes,
                    DownloadUrl = $"https://downloads.callero.invalid/windows/Callero-{release.Version}.exe",
                    ChangelogUrl = "https://callero.invalid/changelog",
                    StartsAt = (DateTimeOffset?)null,
                    EndsAt = (DateTimeOffset?)null,
                }
                : null,
        });
    }

    /// <summary>
    /// The envelope's content_hash is the SHA-256 of the policy text exactly as sent, and the ETag
    /// is "revision-hash", the form AppPolicySnapshot.ETag sends back.
    /// </summary>
    private IResult Policy(HttpRequest request, HttpResponse response, string? platform)
    {
        if (platform != "windows")
        {
            return Fail(404, "سیاست این پلتفرم پیدا نشد.");
        }

        var revision = Interlocked.Read(ref _policyRevision);
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_policyJson)));
        var etag = $"\"{revision}-{hash}\"";
        response.Headers.ETag = etag;
        if (request.Headers.IfNoneMatch.ToString() == etag)
        {
            return Results.StatusCode(304);
        }

        return Results.Text($"{{\"data\":{{\"revision\":{revision},\"content_hash\":\"{hash}\",\"policy\":{_policyJson}}}}}", "application/json");
    }

    private bool HasPackage(string identifier) => _packages.TryGetValue(identifier, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;

    private string? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _sessions.TryGetValue(header[7..], out var identifier) ? identifier : null;
    }

    private static IResult Data(object? value) => Results.Json(new { Data = value });

    private static IResult Fail(int status, string message, string? code = null) => Results.Json(new { Message = message, Code = code }, statusCode: status);

    private static IResult Unauthorized() => Fail(401, "نشست معتبر نیست. دوباره وارد شوید.");

    private sealed record OtpRequest(string? Identifier);

    private sealed record OtpVerify(string? Identifier, string? Code, string? DeviceName, string? DeviceId);
}
