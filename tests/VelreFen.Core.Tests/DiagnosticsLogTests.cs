/*
 * Checks that key material is masked before text is logged, while shorter tokens, empty key lines,
 * addresses and blank text stay as written.
 */
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class DiagnosticsLogTests
{
    private const string Key = "yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=";

    [Theory]
    [InlineData("PrivateKey = " + Key, "PrivateKey = ******")]
    [InlineData("  presharedkey=secret-value", "presharedkey = ******")]
    [InlineData("peer key " + Key + " accepted", "peer key ****** accepted")]
    [InlineData("Address = 10.8.0.7/32\nEndpoint = 127.0.0.1:51820", "Address = 10.8.0.7/32\nEndpoint = 127.0.0.1:51820")]
    [InlineData("[Interface]\n\nPrivateKey =\nDNS = 1.1.1.1", "[Interface]\n\nPrivateKey =\nDNS = 1.1.1.1")]
    [InlineData("short token abcdefghij0123456789", "short token abcdefghij0123456789")]
    [InlineData("  ", "  ")]
    public void KeysAreRedacted(string text, string expected) =>
        Assert.Equal(expected, DiagnosticsLog.RedactSensitive(text));

    [Fact]
    public void LoggedConfigKeepsNoKeys()
    {
        // Info appends to the real log under LocalApplicationData, as every Parse call already does.
        var marker = Guid.NewGuid().ToString("N");
        DiagnosticsLog.Info($"{marker} profile preview:\n[Interface]\r\nPrivateKey = {marker}-private\r\n[Peer]\nPublicKey = {Key}");

        // Takes the marker line and the four lines after it. Each input line, whether it ended in
        // CRLF or LF, must become its own log line with an INFO prefix.
        var lines = DiagnosticsLog.ReadAllText().Split('\n').SkipWhile(line => !line.Contains(marker)).Take(5).ToArray();
        Assert.Equal(5, lines.Length);
        Assert.All(lines, line => Assert.Matches(@"^\S+ \[INFO\] ", line));
        Assert.Contains("PrivateKey = ******", lines[2]);
        Assert.EndsWith("PublicKey = ******", lines[4].TrimEnd());
        Assert.DoesNotContain(lines, line => line.Contains(marker + "-private") || line.Contains(Key));
    }
}
