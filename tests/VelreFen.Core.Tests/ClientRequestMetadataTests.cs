using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class ClientRequestMetadataTests
{
    [Fact]
    public void HeadersDescribeTheClientAndItsScreen()
    {
        var headers = ClientRequestMetadata.Create("WPF", "1920x1080", "1920x1040", 144, 150, 2).ToHeaders();

        var version = ClientRequestMetadata.CurrentAppVersion;
        Assert.StartsWith($"Callero/{version} (", headers["user-agent"]);
        Assert.EndsWith(" WPF", headers["User-Agent"]);
        Assert.Equal((version, "10", "windows", "1"), (headers["X-Callero-App-Version"], headers["X-Callero-Build-Number"],
            headers["X-Callero-Client"], headers["X-Callero-Request-Meta-Version"]));
        Assert.Equal(["1920x1080", "1920x1040", "144", "150", "2"], new[] { "Primary", "WorkArea", "Dpi", "Scale", "Count" }
            .Select(name => headers["X-Callero-Screen-" + name]));
        Assert.All(headers.Values, value => Assert.False(string.IsNullOrWhiteSpace(value)));
    }

    [Fact]
    public void BlankValuesAreLeftOutAndValuesCannotSplitHeaders()
    {
        var metadata = ClientRequestMetadata.Create() with
        {
            AppName = "Velre Fen/(beta)",
            AppVersion = "",
            Runtime = ".NET 10.0.1",
            Locale = "",
            Timezone = "Asia/Tehran\r\nX-Injected: 1",
            ScreenWorkArea = "  ",
        };

        var headers = metadata.ToHeaders();

        Assert.StartsWith("Velre-Fen--beta-/unknown (", headers["User-Agent"]);
        Assert.Contains(") .NET/10.0.1 WPF", headers["User-Agent"]);
        Assert.Equal("Asia/Tehran  X-Injected: 1", headers["X-Callero-Timezone"]);
        Assert.False(headers.ContainsKey("X-Callero-Locale"));
        Assert.False(headers.ContainsKey("X-Callero-App-Version"));
        Assert.DoesNotContain(headers.Keys, name => name.StartsWith("X-Callero-Screen-"));
    }
}
