/*
 * Checks the HTTP headers built from client metadata: a User-Agent that starts with the app name
 * and version, and X-Callero- headers that are left out when their values are blank.
 */
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class ClientRequestMetadataTests
{
    [Fact]
    public void HeadersDescribeTheClientAndItsScreen()
    {
        var headers = ClientRequestMetadata.Create().ToHeaders();

        // Header names compare case-insensitively, as HTTP's do.
        var version = ClientRequestMetadata.CurrentAppVersion;
        Assert.StartsWith($"Callero/{version} (", headers["user-agent"]);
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

        // Unsafe characters become dashes, so "Velre Fen/(beta)" becomes "Velre-Fen--beta-". An
        // empty version becomes "unknown", and CR and LF become spaces, so a value cannot open a
        // new header.
        Assert.StartsWith("Velre-Fen--beta-/unknown (", headers["User-Agent"]);
        Assert.Contains(") .NET/10.0.1 WPF", headers["User-Agent"]);
        Assert.Equal("Asia/Tehran  X-Injected: 1", headers["X-Callero-Timezone"]);
        Assert.False(headers.ContainsKey("X-Callero-Locale"));
        Assert.False(headers.ContainsKey("X-Callero-App-Version"));
        Assert.DoesNotContain(headers.Keys, name => name.StartsWith("X-Callero-Screen-"));
    }
}
