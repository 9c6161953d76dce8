/*
 * Covers WireGuardProfile.Parse on config text in the form the backend sends, and
 * StaticWireGuardConfig building and writing the effective config with its "#@ws:AllowedApps"
 * split-routing line. Precedence is checked as raw config over profile over template, along with
 * the refusal of configs missing required keys and of disabled servers.
 */
using System.Text;
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class WireGuardConfigTests
{
    /// <summary>
    /// One key value serves both the private and the public key.
    /// </summary>
    private const string Key = "yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=";

    // As the backend sends it: CRLF, comments, odd casing, an inline comment and an unknown section.
    private const string BackendConfig =
        "# issued by backend\r\n[interface]\r\naddress = 10.8.0.7/32\r\nPrivateKey = " + Key + "\r\nDNS = 9.9.9.9\r\n" +
        "[Extra]\r\nAddress = 1.1.1.1/32\r\n[Peer]\r\nPublicKey = " + Key + "\r\nEndpoint = 127.0.0.1:51820 # main\r\n" +
        "AllowedIPs = 0.0.0.0/0\r\nPersistentKeepalive = x\r\n";

    private static TunnelApp App(string path, bool allowed = true) =>
        new() { Id = path, Name = Path.GetFileName(path), Path = path, Kind = AppKind.Game, IsAllowed = allowed };

    private static ServerLocation Server(bool enabled = true, string publicId = "de-1") =>
        new(1, "DE", "Germany", "DE", "eu", "", 0, 0, "", enabled, publicId);

    [Fact]
    public void BackendConfigIsParsedAndWrittenWithTheChosenApps()
    {
        var profile = WireGuardProfile.Parse(BackendConfig);
        // Section names match case-insensitively, the Address under [Extra] is ignored, the inline
        // comment is cut from Endpoint, ListenPort is taken from the endpoint's port, and the
        // unreadable keepalive falls back to 25.
        Assert.Equal(("10.8.0.7/32", "9.9.9.9", "127.0.0.1:51820", "51820", 25u),
            (profile.InterfaceAddress, profile.Dns, profile.PeerEndpoint, profile.ListenPort, profile.PersistentKeepalive));

        var dir = Directory.CreateTempSubdirectory("velrefen-wg-").FullName;
        try
        {
            // The disallowed app, the duplicate that differs only by case and the blank path are
            // all expected to drop out of the rule.
            var apps = new[] { App(@"C:\Games\cs2.exe"), App(@"C:\Steam\steam.exe", allowed: false), App(@"c:\games\CS2.EXE"), App(" ") };
            var path = StaticWireGuardConfig.WriteEffectiveConfig(apps, Server(), new LocationConfigResult("", profile), dir);

            var bytes = File.ReadAllBytes(path);
            // The file must begin with '[', with no byte order mark or leading text.
            Assert.Equal((byte)'[', bytes[0]);
            var text = Encoding.UTF8.GetString(bytes);
            var rule = Assert.Single(text.Split('\n'), line => line.StartsWith("#@ws:AllowedApps"));
            // The client's own process path is appended after the chosen apps.
            Assert.Equal(@"#@ws:AllowedApps = C:\Games\cs2.exe, " + Environment.ProcessPath, rule.TrimEnd());
            // The tunnel controller reads the written file back with the same parser.
            Assert.Equal(profile, WireGuardProfile.Parse(text));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("[Interface]\nPrivateKey = k\n[Peer]\nPublicKey = p\nEndpoint = e")]
    public void ConfigWithoutARequiredKeyIsRefused(string config) =>
        Assert.Throws<InvalidOperationException>(() => WireGuardProfile.Parse(config));

    [Fact]
    public void RawConfigWinsOverProfileAndGetsOneRuleAfterOneBlankLine()
    {
        // The raw config ends with extra blank lines, which must collapse to exactly one before
        // the rule's comment line.
        var raw = "[Interface]\nAddress = 10.1.0.2/32\nJc = 4\n[Peer]\nEndpoint = 127.0.0.1:1\n\n\n";
        var text = StaticWireGuardConfig.BuildEffectiveConfig([App("a.exe")], Server(), "self.exe",
            WireGuardProfile.DefaultFree(), raw);

        Assert.Equal(raw.TrimEnd() + "\n\n# WireSock app split-routing rule added by Callero\n#@ws:AllowedApps = a.exe, self.exe\n",
            text.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ProfileWinsOverTemplateAndNoAppsMeansNoRule()
    {
        // Setting keepalive to 0 and the preshared key to empty must remove both lines from the
        // output.
        var profile = WireGuardProfile.DefaultFree("127.0.0.1:9") with { PersistentKeepalive = 0, PresharedKey = "" };
        // The only app is disallowed, so no AllowedApps rule is written at all.
        var text = StaticWireGuardConfig.BuildEffectiveConfig([App("a.exe", allowed: false)], Server(), null, profile);

        Assert.Contains("Endpoint = 127.0.0.1:9", text);
        Assert.DoesNotContain("AllowedApps", text);
        Assert.DoesNotContain("PersistentKeepalive", text);
        Assert.DoesNotContain("PresharedKey", text);
    }

    [Fact]
    public void ServerWithoutRouteConfigIsRefused() =>
        Assert.Throws<InvalidOperationException>(() =>
            StaticWireGuardConfig.BuildEffectiveConfig([], Server(false, "de-1"), rawConfig: "[Interface]"));
}
