/*
 * Validates a JSON app-detection policy and then turns it into this record. The policy bundled in
 * the assembly acts as a template: its property names are the exact key sets required for the
 * root, for the three dictionaries and for each application entry. Parse then checks the schema
 * and platform, the ranges from NumberRanges, the priorities, and every application and anti-cheat
 * entry, in that order. The first failed check throws InvalidDataException through Require. Only
 * input that passes every check is deserialized, using JsonOptions.
 */
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelreFen.Core;

public sealed record AppDetectionPolicy(
    int SchemaVersion,
    string Platform,
    IReadOnlyList<AppPolicyEntry> Applications,
    IReadOnlyList<AppPolicyAntiCheat> AntiCheats,
    IReadOnlyDictionary<string, string[]> StringLists,
    IReadOnlyDictionary<string, int> Numbers,
    IReadOnlyDictionary<string, int> SourcePriorities)
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes: 1024 * 1024 = 1,048,576.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;
    public static readonly JsonSerializerOptions JsonOptions = CreateOptions();
    /// <summary>
    /// Reads the embedded resource once, on the first access to BundledJson. A missing resource
    /// throws InvalidOperationException at that point, not when the type loads.
    /// </summary>
    private static readonly Lazy<string> Embedded = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "VelreFen.Core.Policies.windows-app-policy.v1.json")
            ?? throw new InvalidOperationException("The bundled app policy is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    public static string BundledJson => Embedded.Value;

    /// <summary>
    /// Inclusive bounds, keyed by the property names under "numbers". For example, relatedDepth 9
    /// fails because its maximum is 8, and gameScanLimit 0 fails because its minimum is 1.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (int Min, int Max)> NumberRanges =
        new Dictionary<string, (int, int)>
    {
        ["gameScanLimit"] = (1, 1000), ["profileLimit"] = (1, 1000), ["relatedDepth"] = (0, 8),
        ["relatedFiles"] = (1, 512), ["relatedDirectories"] = (1, 1024), ["relatedApps"] = (1, 128),
        ["companionLimit"] = (1, 64), ["uninstallEntryLimit"] = (1, 8192), ["installRootLimit"] = (1, 64),
        ["patternMatchLimit"] = (1, 64), ["ancestorDepth"] = (1, 12), ["runningRelatedApps"] = (1, 256),
        ["scoreExactName"] = (-1000, 1000), ["scoreExactDirectory"] = (-1000, 1000),
        ["scorePartialName"] = (-1000, 1000), ["scoreWin64Directory"] = (-1000, 1000),
        ["scoreWin64Name"] = (-1000, 1000), ["scoreLauncherName"] = (-1000, 1000),
        ["scoreSelectedExecutable"] = (-1000, 1000), ["scoreSameDirectory"] = (-1000, 1000),
        ["scoreRuntimeDirectory"] = (-1000, 1000), ["scoreJavaName"] = (-1000, 1000),
    };

    /// <summary>
    /// Web defaults give camelCase names, and turning off case-insensitivity makes them match
    /// exactly. Disallow makes deserialization throw on unknown members, like RequireObjectKeys
    /// does. The enum converter accepts only camelCase strings, not integers.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
    };

    public static AppDetectionPolicy Parse(string json)
    {
        // Size is checked before any parsing, so oversized text is never tokenized.
        Require(Encoding.UTF8.GetByteCount(json) <= MaxBytes, "Policy is too large.");
        using var raw = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        // The bundled policy is parsed again on every call and used only for its property names.
        using var bundled = JsonDocument.Parse(BundledJson);
        var root = raw.RootElement;
        RequireObjectKeys(root, bundled.RootElement.EnumerateObject().Select(p => p.Name));
        // GetProperty cannot miss here, because the key check above already required every root
        // name.
        Require(root.GetProperty("schemaVersion") is { ValueKind: JsonValueKind.Number } version &&
                version.GetInt32() == 1, "Unsupported policy schema.");
        Require(root.GetProperty("platform").GetString() == "windows", "Unsupported policy platform.");
        // Each dictionary must have exactly the bundled key set, so no entry is missing or extra.
        foreach (var name in new[] { "stringLists", "numbers", "sourcePriorities" })
            RequireObjectKeys(root.GetProperty(name), bundled.RootElement.GetProperty(name).EnumerateObject().Select(p => p.Name));
        var stringLists = root.GetProperty("stringLists");
        foreach (var list in stringLists.EnumerateObject()) ValidateStrings(list.Value, 256);
        var numbers = root.GetProperty("numbers");
        foreach (var number in numbers.EnumerateObject())
        {
            // Keys already match the bundled set, so each name is looked up directly. TryGetInt32
            // rejects fractions and out-of-range values, so 1.5 and 3000000000 both fail.
            var range = NumberRanges[number.Name];
            Require(number.Value.ValueKind == JsonValueKind.Number && number.Value.TryGetInt32(out var value) && value >= range.Min && value <= range.Max,
                "Invalid numeric limit.");
        }
        var priorities = root.GetProperty("sourcePriorities");
        foreach (var priority in priorities.EnumerateObject())
            Require(priority.Value.ValueKind == JsonValueKind.Number && priority.Value.TryGetInt32(out var value) && value is >= 0 and <= 1000, "Invalid discovery priority.");
        var apps = root.GetProperty("applications");
        Require(apps.ValueKind == JsonValueKind.Array && apps.GetArrayLength() <= 500, "Invalid applications.");
        // Holds the app keys seen so far, to reject duplicates. It is cleared later and reused for
        // anti-cheat ids.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in apps.EnumerateArray())
        {
            // The first bundled application is the template for the field names of every
            // application entry.
            RequireObjectKeys(app, bundled.RootElement.GetProperty("applications")[0].EnumerateObject().Select(p => p.Name));
            var key = RequiredString(app.GetProperty("key"), 80);
            // Allows lowercase alphanumeric segments joined by single hyphens: "my-app-2" passes,
            // while "App", "-app" and "app--x" fail. Because of short-circuit evaluation, keys.Add
            // runs only after the pattern matches.
            Require(Regex.IsMatch(key, "^[a-z0-9]+(?:-[a-z0-9]+)*$") && keys.Add(key), "Invalid or duplicate app key.");
            RequiredString(app.GetProperty("displayName"), 120);
            var kind = app.GetProperty("kind").GetString();
            Require(kind is "game" or "launcher" or "utility", "Unsupported app kind.");
            Require(app.GetProperty("enabled").ValueKind is JsonValueKind.True or JsonValueKind.False, "Invalid app status.");
            // Each list may hold up to 64 items, and each item must be a non-blank string of at
            // most 1024 runes.
            foreach (var name in new[] { "executableNames", "primaryPatterns", "companionPatterns", "relativePrimaryPaths", "relativeCompanionPaths", "packagePrefixes", "pathFragments", "uninstallDisplayNames" })
                ValidateStrings(app.GetProperty(name), 64);
            // These path-style lists must end in .exe, while executableNames must not.
            foreach (var name in new[] { "primaryPatterns", "companionPatterns", "relativePrimaryPaths", "relativeCompanionPaths" })
            {
                var values = app.GetProperty(name);
                foreach (var item in values.EnumerateArray())
                    Require(item.GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Executable paths must end in .exe.");
            }
            var names = app.GetProperty("executableNames");
            Require(names.GetArrayLength() > 0, "Executable names are required.");
            // "game" passes, but "game.exe" and "bin/game" fail. Names are also limited to 200
            // runes and may not contain path or wildcard characters.
            foreach (var item in names.EnumerateArray())
                Require(item.GetString()!.EnumerateRunes().Count() <= 200 &&
                    item.GetString()!.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0 &&
                    !item.GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Executable names must omit .exe.");
            // At least one of the two primary lists must be non-empty.
            Require(app.GetProperty("primaryPatterns").GetArrayLength() +
                    app.GetProperty("relativePrimaryPaths").GetArrayLength() > 0, "A primary path is required.");
            var hints = app.GetProperty("registryHints");
            Require(hints.ValueKind == JsonValueKind.Array && hints.GetArrayLength() <= 32, "Invalid registry hints.");
            foreach (var hint in hints.EnumerateArray())
            {
                RequireObjectKeys(hint, ["root", "subKey", "valueName"]);
                Require(hint.GetProperty("root").GetString() is "currentUser" or "localMachine", "Invalid registry root.");
                RequiredString(hint.GetProperty("subKey"), 512);
                RequiredString(hint.GetProperty("valueName"), 120);
            }
            var gameId = app.GetProperty("gameId");
            // gameId is either null or a positive 64-bit integer, so 0 and negative values fail.
            Require(gameId.ValueKind == JsonValueKind.Null ||
                (gameId.ValueKind == JsonValueKind.Number && gameId.TryGetInt64(out var id) && id > 0),
                "Invalid linked game.");
            var icon = app.GetProperty("iconData");
            if (icon.ValueKind != JsonValueKind.Null)
            {
                // Allows 131072 runes of base64 plus room for the data-URL prefix, such as
                // "data:image/webp;base64,".
                var iconData = RequiredString(icon, 131072 + 32);
                Require(Regex.IsMatch(iconData, "^data:image/(png|jpeg|webp);base64,[A-Za-z0-9+/=]+$"), "Invalid icon.");
                // Decodes everything after the first comma. Malformed padding or length makes
                // Convert throw FormatException, which is rewrapped so callers see only
                // InvalidDataException.
                try { Require(Convert.FromBase64String(iconData[(iconData.IndexOf(',') + 1)..]).Length > 0, "Empty icon."); }
                catch (FormatException error) { throw new InvalidDataException("Invalid icon encoding.", error); }
            }
        }
        var antiCheats = root.GetProperty("antiCheats");
        Require(antiCheats.ValueKind == JsonValueKind.Array && antiCheats.GetArrayLength() <= 100, "Invalid anti-cheats.");
        // Clearing the set means anti-cheat ids are only checked against each other, not against
        // app keys.
        keys.Clear();
        foreach (var antiCheat in antiCheats.EnumerateArray())
        {
            RequireObjectKeys(antiCheat, ["id", "displayName", "guardedPathFragments", "executablePatterns", "enabled"]);
            var key = RequiredString(antiCheat.GetProperty("id"), 80);
            Require(Regex.IsMatch(key, "^[a-z0-9]+(?:-[a-z0-9]+)*$") && keys.Add(key), "Invalid anti-cheat key.");
            RequiredString(antiCheat.GetProperty("displayName"), 120);
            Require(antiCheat.GetProperty("enabled").ValueKind is JsonValueKind.True or JsonValueKind.False, "Invalid anti-cheat status.");
            foreach (var name in new[] { "guardedPathFragments", "executablePatterns" })
            {
                ValidateStrings(antiCheat.GetProperty(name), 64);
                // Both lists must be non-empty.
                Require(antiCheat.GetProperty(name).GetArrayLength() > 0, "Anti-cheat rules are required.");
            }
            foreach (var item in antiCheat.GetProperty("executablePatterns").EnumerateArray())
                Require(item.GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Anti-cheat paths must end in .exe.");
        }
        // The original text is deserialized, not the JsonDocument. JsonOptions rejects members
        // that the checks above did not cover.
        return JsonSerializer.Deserialize<AppDetectionPolicy>(json, JsonOptions) ?? throw new InvalidDataException("Empty policy.");
    }

    /// <summary>
    /// Compares property names ordinally and exactly. The distinct count is needed because
    /// JsonDocument keeps repeated properties, which ToHashSet would otherwise merge without an
    /// error.
    /// </summary>
    private static void RequireObjectKeys(JsonElement element, IEnumerable<string> expected)
    {
        Require(element.ValueKind == JsonValueKind.Object, "Expected an object.");
        var actual = element.EnumerateObject().Select(p => p.Name).ToArray();
        Require(actual.Distinct(StringComparer.Ordinal).Count() == actual.Length &&
            actual.ToHashSet(StringComparer.Ordinal).SetEquals(expected), "Missing, duplicate or unsupported policy fields.");
    }

    private static void ValidateStrings(JsonElement element, int max)
    {
        // The array length is checked against the caller's limit, and each item is checked against
        // the fixed 1024-rune string limit.
        Require(element.ValueKind == JsonValueKind.Array && element.GetArrayLength() <= max, "Invalid string list.");
        foreach (var item in element.EnumerateArray()) RequiredString(item, 1024);
    }

    private static string RequiredString(JsonElement element, int max)
    {
        Require(element.ValueKind == JsonValueKind.String, "Expected a string.");
        var value = element.GetString()!;
        // Counts Unicode scalar values rather than UTF-16 chars, so an emoji counts as 1, not 2.
        // Any control character fails, including tab and newline.
        Require(!string.IsNullOrWhiteSpace(value) && value.EnumerateRunes().Count() <= max &&
            !value.Any(char.IsControl), "Invalid policy string.");
        return value;
    }

    private static void Require(bool condition, string message)
    {
        // Every validation failure ends up here as InvalidDataException.
        if (!condition) throw new InvalidDataException(message);
    }
}
