/*
 * Covers WindowsGameRouteReporter: Capture counts route observations for each kind, caps how many
 * it keeps and keeps the report inside a byte budget, then ToReport derives the game key and the
 * end time; IsPublicDestination filters addresses; SaveReport queues reports as files under the
 * static Outbox, and UploadOldestAsync sends them to StubBackend through CalleroApiClient. Each
 * test instance points Outbox at its own fresh temporary folder and deletes it in Dispose.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelreFen.Core;
using VelreFen.Stubs.Backend;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class WindowsGameRouteReporterTests : IDisposable
{
    private const string Phone = "09121234567";
    private static readonly DateTimeOffset Started = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty outbox.
    /// </summary>
    private readonly string _outbox = Directory.CreateTempSubdirectory("route-reports-").FullName;

    // Only this class uses the reporter's queue, so pointing it here does not disturb other tests.
    public WindowsGameRouteReporterTests() => WindowsGameRouteReporter.Outbox = _outbox;

    public void Dispose() => Directory.Delete(_outbox, true);

    /// <summary>
    /// The padded Name and upper-case path let the report's trimmed name and lower-cased executable
    /// be checked.
    /// </summary>
    private static TunnelApp Game(string? policyKey) => new()
    {
        Id = "g", Name = " Test Game ", Path = "C:/Games/Test/Game.EXE", Kind = AppKind.Game, PolicyKey = policyKey,
    };

    [Fact]
    public void Capture_CountsSends_CapsEachKindAt64_AndStaysInItsBudget()
    {
        var capture = new WindowsGameRouteReporter.Capture(Game("Test.Game"), Started);
        var route = new GameRouteObservation("game.exe", "udp", "8.8.8.8");
        // Passing 0 as the count keeps the entry but adds no sends, so it reports a count of 0.
        capture.Add(new("game.exe", "tcp", "1.1.1.1"), 0);
        capture.Add(route);
        capture.Add(route);
        // 65 distinct DNS names: only the first 64 are kept, so "h64" is dropped.
        for (var i = 0; i < 65; i++)
        {
            capture.Add(new("game.exe", "dns", $"h{i}.example.com"));
        }

        // A name that is already kept still has its count raised after the cap, giving 2.
        capture.Add(new("game.exe", "dns", "h0.example.com"));
        var report = capture.ToReport(Started.AddMinutes(-1));
        Assert.Equal("test.game", report.GameKey);
        Assert.Equal("Test Game", report.GameName);
        Assert.Equal("game.exe", report.GameExecutable);
        // ToReport is given a time before the start, yet the report still ends at Started.
        Assert.Equal(Started, report.EndedAt);
        var counts = report.Observations.ToDictionary(o => o.Value, o => o.Count);
        // 66 = one tcp entry + one udp entry + 64 DNS entries.
        Assert.Equal(66, counts.Count);
        Assert.False(counts.ContainsKey("h64.example.com"));
        Assert.Equal([0, 2, 2], [counts["1.1.1.1"], counts["8.8.8.8"], counts["h0.example.com"]]);

        // Wide entries hit the 90 KiB budget before the 64-entry cap.
        var wide = new WindowsGameRouteReporter.Capture(Game("not a key"), Started);
        for (var i = 0; i < 64; i++)
        {
            // Each value is about 2000 characters, so 64 of them would exceed 92160 bytes (90 KiB)
            // and the list is cut short before the count cap.
            wide.Add(new("game.exe", "udp", i + new string('x', 2000)));
        }

        report = wide.ToReport(Started);
        Assert.InRange(report.Observations.Length, 40, 63);
        Assert.True(JsonSerializer.SerializeToUtf8Bytes(report.Observations, JsonSerializerOptions.Web).Length <= 92160);
        // A policy key that is not valid falls back to "exe-" plus the lowercase SHA-256 hex of
        // the lowercase executable, a newline, and the trimmed lowercase name.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("game.exe\ntest game")));
        Assert.Equal("exe-" + hash, report.GameKey);
    }

    [Theory]
    [InlineData("172.32.0.1", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("192.0.2.1", false)]
    [InlineData("198.51.100.7", false)]
    [InlineData("203.0.113.9", false)]
    [InlineData("2001:4860:4860::8888", true)]
    [InlineData("2001:db8::1", false)]
    [InlineData("2002:808:808::1", false)]
    [InlineData("::1", false)]
    public void IsPublicDestination_RejectsPrivateAndDocumentationRanges(string address, bool expected)
        => Assert.Equal(expected, WindowsGameRouteReporter.IsPublicDestination(IPAddress.Parse(address)));

    [Fact]
    public async Task Upload_SendsTheOldestReport_KeepsItWhenRefused_DropsWhatCanNeverBeTaken()
    {
        await using var stub = await StubBackend.StartAsync("--urls", "http://127.0.0.1:0");
        var client = new CalleroApiClient(stub.BaseAddress);
        await client.RequestOtpAsync(Phone);
        // An OTP login against the backend yields a real access token for the successful upload.
        var token = (await client.VerifyOtpAsync(Phone, stub.IssuedOtp(Phone)!, "test", "device-1", new DeviceFingerprintPayload())).AccessToken;
        var reporter = new WindowsGameRouteReporter(client);
        // Two reports are queued with different end times; the test takes the ordinally first file
        // name as the oldest.
        foreach (var minutes in new[] { 20, 10 })
        {
            var capture = new WindowsGameRouteReporter.Capture(Game("test.game"), Started);
            capture.Add(new("game.exe", "udp", "8.8.8.8"));
            WindowsGameRouteReporter.SaveReport(Phone, capture, Started.AddMinutes(minutes));
        }

        var folder = Directory.GetDirectories(_outbox).Single();
        var oldest = Directory.GetFiles(folder).Order(StringComparer.Ordinal).First();
        Task UploadAsync(string token) => reporter.UploadOldestAsync(new(Phone, token, [], true), DateTimeOffset.UtcNow, CancellationToken.None);

        // The refused upload sends nothing and deletes no file, so both reports stay queued.
        await UploadAsync("bad-token");
        Assert.Empty(stub.RouteReports);
        Assert.Equal(2, Directory.GetFiles(folder).Length);

        await UploadAsync(token);
        var sent = Assert.Single(stub.RouteReports);
        // Each file name has a 20-character prefix followed by the report id in "N" format, which
        // must match the id that was sent.
        Assert.Equal(Path.GetFileNameWithoutExtension(oldest)[20..], sent.GetProperty("reportId").GetGuid().ToString("N"));
        Assert.False(File.Exists(oldest));

        // The stand-in answers 422 to a report without its fields; that one is dropped, not retried.
        var remaining = Directory.GetFiles(folder).Single();
        // Overwriting the remaining report with an empty object makes the backend reject it; the
        // file is then deleted and not sent again.
        File.WriteAllText(remaining, "{}");
        await UploadAsync(token);
        Assert.Single(stub.RouteReports);
        Assert.Empty(Directory.GetFiles(folder));
    }
}
