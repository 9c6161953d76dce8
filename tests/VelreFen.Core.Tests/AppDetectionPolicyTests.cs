/*
 * Checks parsing and acceptance of the app-detection policy: the bundled JSON, served envelopes
 * that wrap a policy with a revision and a SHA-256 content hash, and the choice of policy at
 * start-up. Served policies are made by editing a parsed copy of the bundled JSON and writing it
 * back as indented text, so each test changes one field of a policy that BundledPolicyParses shows
 * to be valid. Both AppDetectionPolicy.Parse and AppPolicySnapshot.Parse are expected to refuse
 * bad input with InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class AppDetectionPolicyTests
{
    /// <summary>
    /// Builds the envelope as plain text rather than through a serializer, so the policy sits
    /// inside it byte for byte. When no hash is given, the hash is the lowercase hex SHA-256 of
    /// that same text; a given hash replaces it, which lets tests supply a wrong digest.
    /// </summary>
    private static string Envelope(long revision, string policy, string? hash = null) =>
        $"{{\"data\":{{\"revision\":{revision},\"content_hash\":\"{hash ?? Sha256(policy)}\",\"policy\":{policy}}}}}";

    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string Served(Action<JsonObject> change)
    {
        var policy = JsonNode.Parse(AppDetectionPolicy.BundledJson)!.AsObject();
        change(policy);
        return policy.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    [Fact]
    public void BundledPolicyParses()
    {
        var policy = AppDetectionPolicy.Parse(AppDetectionPolicy.BundledJson);

        Assert.Equal((1, "windows"), (policy.SchemaVersion, policy.Platform));
        Assert.Contains(policy.Applications, app => app.Kind == AppKind.Game && app.Enabled);
        Assert.Contains(policy.Applications, app => app.Kind == AppKind.Launcher);
        Assert.NotEmpty(policy.AntiCheats);
        Assert.Equal(AppDetectionPolicy.NumberRanges.Keys.Order(), policy.Numbers.Keys.Order());
        foreach (var list in new[] { "antiCheatProcessNames", "ancestorWalkStopNames", "nonRoutableProcessTerms" })
            Assert.NotEmpty(policy.StringLists[list]);
    }

    [Fact]
    public void ServedPolicyWithItsDigestParses()
    {
        // The digest covers the policy text exactly as served, line breaks and indents included.
        var policy = Served(p => p["numbers"]!["relatedDepth"] = 8);
        var envelope = Envelope(7, policy);

        var snapshot = AppPolicySnapshot.Parse(envelope);

        // The envelope is kept as the exact string received. A relatedDepth of 8 is accepted here,
        // while 9 is refused in BadPolicyIsRefused.
        Assert.Equal((7L, envelope, 8), (snapshot.Revision, snapshot.RawEnvelope, snapshot.Policy.Numbers["relatedDepth"]));
        Assert.Equal($"\"7-{Sha256(policy)}\"", snapshot.ETag);
    }

    [Theory]
    [InlineData(7, "0000")]
    [InlineData(7, "upper")]
    [InlineData(0, null)]
    public void ServedPolicyWithWrongDigestOrRevisionIsRefused(long revision, string? hash)
    {
        // Trimming gives a fixed text to hash. The cases are a wrong digest "0000", the right
        // digest in uppercase, and revision 0 with the right digest; each one must be refused.
        var policy = AppDetectionPolicy.BundledJson.Trim();
        hash = hash == "upper" ? Sha256(policy).ToUpperInvariant() : hash;
        Assert.Throws<InvalidDataException>(() => AppPolicySnapshot.Parse(Envelope(revision, policy, hash)));
    }

    [Theory]
    [InlineData("unknown root key")]
    [InlineData("unknown number key")]
    [InlineData("number out of range")]
    [InlineData("schema 2")]
    [InlineData("duplicate app key")]
    [InlineData("name with .exe")]
    [InlineData("pattern without .exe")]
    [InlineData("bad icon")]
    [InlineData("unknown app field")]
    public void BadPolicyIsRefused(string fault)
    {
        var policy = Served(p =>
        {
            var apps = p["applications"]!.AsArray();
            var app = apps[0]!.AsObject();
            switch (fault)
            {
                case "unknown root key": p["extra"] = 1; break;
                case "unknown number key": p["numbers"]!["extraLimit"] = 1; break;
                case "number out of range": p["numbers"]!["relatedDepth"] = 9; break;
                case "schema 2": p["schemaVersion"] = 2; break;
                // A deep copy of the first application adds a second entry with the same key.
                case "duplicate app key": apps.Add(app.DeepClone()); break;
                case "name with .exe": app["executableNames"] = new JsonArray("steam.exe"); break;
                case "pattern without .exe": app["primaryPatterns"] = new JsonArray("steam"); break;
                case "bad icon": app["iconData"] = "data:image/png;base64,=abc"; break;
                case "unknown app field": app["note"] = "x"; break;
            }
        });

        Assert.Throws<InvalidDataException>(() => AppDetectionPolicy.Parse(policy));
        // A served envelope with a correct digest is still refused for its content.
        Assert.Throws<InvalidDataException>(() => AppPolicySnapshot.Parse(Envelope(3, policy)));
    }

    [Fact]
    public void StartupPolicyFollowsTheSessionRules()
    {
        var cached = AppPolicySnapshot.Parse(Envelope(5, AppDetectionPolicy.BundledJson.Trim()));
        var saved = Served(p => p["numbers"]!["relatedApps"] = 7);

        // Outside a recovering session, the cached snapshot comes back as the same instance and
        // the saved policy is ignored.
        Assert.Same(cached, AppPolicySessionRules.ForStartup(cached, recoveringSession: false, 4, saved));

        var recovered = AppPolicySessionRules.ForStartup(cached, recoveringSession: true, 4, saved);
        Assert.Equal((4L, 7), (recovered.Revision, recovered.Policy.Numbers["relatedApps"]));

        // An empty object, non-JSON text, a platform of the wrong type, a negative revision and a
        // missing policy each fall back to the bundled policy (revision 0, hash "bundled"), not to
        // the cached snapshot.
        foreach (var (revision, json) in new[] { (4L, "{}"), (4L, "not json"), (4L, Served(p => p["platform"] = 5)), (-1L, saved), (4L, null) })
        {
            var fallback = AppPolicySessionRules.ForStartup(cached, recoveringSession: true, revision, json);
            Assert.Equal((0L, "bundled"), (fallback.Revision, fallback.ContentHash));
        }
    }
}
