/*
 * Gathers the selectable settings profiles and the packet's symbol definitions from a loaded
 * project's JSON. Load walks the original payload and then the project node, skipping the second
 * when both are the same object. Each walk visits every nested object, profile objects stored
 * under known keys, and JSON object text embedded in strings. Each candidate is normalized into a
 * settingsProfile envelope, parsed, and keyed by an explicit id or a content signature. Choices
 * with the same key are merged by keeping the higher quality score, and FindBestProfileChoiceIndex
 * uses the same score to pick a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class ProfileLoadService
{
    /// <summary>
    /// Used only to build the compact text that EnumerateProfileChoices compares to drop repeated
    /// sources; relaxed escaping leaves non-ASCII characters unescaped in that text.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static ProfileLoadResult Load(JsonObject originalPayload, JsonObject projectNode, string sourcePath)
    {
        // Symbols are read from the payload first, so for ids with a drawing the payload's
        // definition is kept ahead of the project node's.
        var packetSymbols = BuildPacketSymbolDefinitions(originalPayload, projectNode);
        var choices = new List<RecceProfileChoice>();

        AddChoices(choices, EnumerateProfileChoices(originalPayload, sourcePath));
        if (!ReferenceEquals(originalPayload, projectNode))
        {
            AddChoices(choices, EnumerateProfileChoices(projectNode, sourcePath));
        }

        return new ProfileLoadResult(choices, packetSymbols);
    }

    /// <summary>
    /// Returns -1 for an empty list; on equal scores the strict comparison keeps the earliest
    /// index.
    /// </summary>
    public static int FindBestProfileChoiceIndex(IReadOnlyList<RecceProfileChoice> choices)
    {
        if (choices.Count == 0)
        {
            return -1;
        }

        var bestIndex = 0;
        var bestScore = int.MinValue;
        for (var i = 0; i < choices.Count; i++)
        {
            var score = GetProfileChoiceQualityScore(choices[i]);
            if (score > bestScore)
            {
                bestScore = score;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    public static int GetProfileChoiceQualityScore(RecceProfileChoice choice)
    {
        var profile = choice.Profile;
        // Example: 5 symbols, 1 drawing symbol, 3 quick buttons and 2 grade rules give 50+80+12+4
        // = 146; a name other than "Fallback interno" adds 1000, containing "principal" adds 100,
        // and a source label with "ReccePack" adds 10, for 1256.
        var score = profile.SymbolCount * 10 +
                    profile.DrawingSymbolCount * 80 +
                    profile.QuickButtonCount * 4 +
                    profile.GradeRules.Count * 2;

        if (!profile.ProfileName.Equals("Fallback interno", StringComparison.OrdinalIgnoreCase))
        {
            score += 1000;
        }

        if (profile.ProfileName.Contains("principal", StringComparison.OrdinalIgnoreCase))
        {
            score += 100;
        }

        if (choice.SourceLabel.Contains("ReccePack", StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// Merges by case-insensitive ProfileKey. A duplicate replaces the existing entry only with a
    /// strictly higher score, and the replacement is appended at the end, so list order can change.
    /// </summary>
    private static void AddChoices(ICollection<RecceProfileChoice> target, IEnumerable<RecceProfileChoice> choices)
    {
        foreach (var choice in choices)
        {
            var existing = target.FirstOrDefault(profileChoice =>
                profileChoice.ProfileKey.Equals(choice.ProfileKey, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                target.Add(choice);
                continue;
            }

            if (GetProfileChoiceQualityScore(choice) > GetProfileChoiceQualityScore(existing))
            {
                target.Remove(existing);
                target.Add(choice);
            }
        }
    }

    private static Dictionary<string, RecceSymbolDefinition> BuildPacketSymbolDefinitions(JsonObject originalPayload, JsonObject projectNode)
    {
        var symbols = new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase);
        AddPacketSymbolsFromTree(symbols, originalPayload);
        if (!ReferenceEquals(originalPayload, projectNode))
        {
            AddPacketSymbolsFromTree(symbols, projectNode);
        }

        return symbols;
    }

    /// <summary>
    /// Visits the root and every nested object, reading symbol arrays from each key they are known
    /// to sit under.
    /// </summary>
    private static void AddPacketSymbolsFromTree(IDictionary<string, RecceSymbolDefinition> target, JsonObject root)
    {
        foreach (var obj in EnumerateObjectsIncludingRoot(root))
        {
            AddPacketSymbols(target, obj["symbolManifest"] as JsonArray);
            AddPacketSymbols(target, obj["symbols"] as JsonArray);
            AddPacketSymbols(target, obj["items"] as JsonArray);

            if (obj["library"] is JsonObject library)
            {
                AddPacketSymbols(target, library["symbols"] as JsonArray);
            }

            if (obj["symbolLibrary"] is JsonObject symbolLibrary)
            {
                AddPacketSymbols(target, symbolLibrary["items"] as JsonArray);
            }

            if (obj["symbolSnapshots"] is JsonArray snapshots)
            {
                AddPacketSymbols(target, snapshots);
            }
        }
    }

    private static void AddPacketSymbols(IDictionary<string, RecceSymbolDefinition> target, JsonArray? arr)
    {
        if (arr is null)
        {
            return;
        }

        foreach (var item in arr.OfType<JsonObject>())
        {
            var symbol = RecceSymbolDefinition.FromJsonSymbol(item);
            if (symbol is null || string.IsNullOrWhiteSpace(symbol.Id))
            {
                continue;
            }

            // A later definition overwrites an earlier one only while the stored one has no
            // drawing, so the first definition with a drawing for an id stays. Ids match
            // case-insensitively through the dictionary's comparer.
            if (!target.TryGetValue(symbol.Id, out var existing) || !existing.HasDrawing)
            {
                target[symbol.Id] = symbol;
            }
        }
    }

    /// <summary>
    /// The index starts at 1 and rises once per distinct source, including sources that fail to
    /// parse, so "Perfil N" names follow source order.
    /// </summary>
    private static IEnumerable<RecceProfileChoice> EnumerateProfileChoices(JsonObject root, string sourceLabel)
    {
        var index = 0;
        var seenSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var obj in EnumerateProfileSourceObjects(root))
        {
            // Identical objects reached by several paths, such as a profileData child that is also
            // visited as a nested object, give the same text and are parsed only once.
            var signature = obj.ToJsonString(CompactJsonOptions);
            if (!seenSources.Add(signature))
            {
                continue;
            }

            if (TryParseProfileChoice(obj, sourceLabel, ++index, out var choice))
            {
                yield return choice;
            }
        }
    }

    /// <summary>
    /// Order of candidates: each object, then profile JSON strings under its known keys, then its
    /// known profile sub-objects, and after the whole walk every embedded JSON object string
    /// anywhere in the tree.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateProfileSourceObjects(JsonObject root)
    {
        foreach (var obj in EnumerateObjectsIncludingRoot(root))
        {
            yield return obj;

            foreach (var candidateName in new[] { "profileJson", "profileJSON", "profileExportJson", "settingsProfileJson", "recceProfileJson", "rawProfileJson", "profileDataJson" })
            {
                if (TryParseJsonObjectString(obj[candidateName], out var parsed))
                {
                    yield return parsed;
                }
            }

            foreach (var candidateName in new[] { "profileData", "settingsProfile", "recceProfile", "exportedProfile", "fullProfile", "profileExport" })
            {
                if (obj[candidateName] is JsonObject candidate)
                {
                    yield return candidate;
                }
            }
        }

        foreach (var embedded in EnumerateJsonObjectStrings(root))
        {
            yield return embedded;
        }
    }

    /// <summary>
    /// Recursively yields parsed JSON object text from every property value and array element, at
    /// any depth.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateJsonObjectStrings(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var kvp in obj)
            {
                if (TryParseJsonObjectString(kvp.Value, out var parsed))
                {
                    yield return parsed;
                }

                foreach (var nested in EnumerateJsonObjectStrings(kvp.Value))
                {
                    yield return nested;
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                if (TryParseJsonObjectString(child, out var parsed))
                {
                    yield return parsed;
                }

                foreach (var nested in EnumerateJsonObjectStrings(child))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Returns true only for text of at least 16 characters that starts with "{", mentions
    /// "profile" in any case, and parses to a non-empty object; otherwise parsed is an empty
    /// object. Nodes that are not strings are tested through their ToString text.
    /// </summary>
    private static bool TryParseJsonObjectString(JsonNode? node, out JsonObject parsed)
    {
        parsed = new JsonObject();
        if (node is null)
        {
            return false;
        }

        string raw;
        try
        {
            raw = node.GetValue<string>();
        }
        catch
        {
            raw = node.ToString();
        }

        raw = (raw ?? string.Empty).Trim();
        if (raw.Length < 16 || !raw.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        if (!raw.Contains("profile", StringComparison.OrdinalIgnoreCase) &&
            !raw.Contains("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            parsed = JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
            return parsed.Count > 0;
        }
        catch
        {
            parsed = new JsonObject();
            return false;
        }
    }

    /// <summary>
    /// Depth-first, parent before children. Arrays nested directly inside arrays are not entered,
    /// because EnumerateChildObjects yields only objects.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateObjectsIncludingRoot(JsonObject root)
    {
        yield return root;
        foreach (var child in EnumerateChildObjects(root))
        {
            foreach (var nested in EnumerateObjectsIncludingRoot(child))
            {
                yield return nested;
            }
        }
    }

    private static IEnumerable<JsonObject> EnumerateChildObjects(JsonObject obj)
    {
        foreach (var (_, node) in obj)
        {
            if (node is JsonObject childObj)
            {
                yield return childObj;
            }
            else if (node is JsonArray arr)
            {
                foreach (var child in arr)
                {
                    if (child is JsonObject arrayChildObj)
                    {
                        yield return arrayChildObj;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts three shapes: an object whose format is reccenotes.settingsProfile, an envelope
    /// holding a "profile" object, or a bare profile, which is wrapped in a new envelope. The last
    /// two work on a CloneJsonObject result rather than writing into obj. Any exception counts as
    /// no choice.
    /// </summary>
    private static bool TryParseProfileChoice(JsonObject obj, string sourceLabel, int index, out RecceProfileChoice choice)
    {
        choice = RecceProfileChoice.Empty;

        try
        {
            RecceProfileContext? profile = null;
            JsonObject? normalizedSource = null;

            if (GetString(obj, "format", string.Empty).Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase))
            {
                normalizedSource = obj;
                profile = RecceProfileContext.FromJson(obj, true);
            }
            else if (obj["profile"] is JsonObject nestedProfile && LooksLikeFullProfileEnvelope(obj, nestedProfile))
            {
                var normalization = CloneJsonObject(obj);
                normalization["format"] = "reccenotes.settingsProfile";
                normalizedSource = normalization;
                // The flag passed here comes only from recce_format being "profile", since a
                // matching format value would have taken the first branch.
                profile = RecceProfileContext.FromJson(normalization, IsExplicitProfileExportEnvelope(obj));
            }
            else if (LooksLikeStandaloneProfile(obj))
            {
                var wrapped = new JsonObject
                {
                    ["format"] = "reccenotes.settingsProfile",
                    ["profile"] = CloneJsonObject(obj)
                };
                normalizedSource = wrapped;
                profile = RecceProfileContext.FromJson(wrapped, false);
            }

            // A parsed profile with no symbols, grade rules or quick buttons is not offered as a
            // choice.
            if (profile is null || (profile.SymbolCount == 0 && profile.GradeRules.Count == 0 && profile.QuickButtonCount == 0))
            {
                return false;
            }

            var displayName = profile.ProfileName;
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = $"Perfil {index}";
            }

            var profileKey = BuildProfileChoiceKey(normalizedSource ?? obj, profile, sourceLabel, index);
            choice = new RecceProfileChoice(displayName, sourceLabel, profile, profileKey);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string BuildProfileChoiceKey(JsonObject source, RecceProfileContext profile, string sourceLabel, int index)
    {
        // Looks for id, then profileId, then the same two inside "profile". A present but
        // whitespace "id" is returned by GetString as it stands, so the later keys are not tried
        // and the signature key is used.
        var explicitId = GetString(source, "id", GetString(source, "profileId", GetString(source["profile"] as JsonObject, "id", GetString(source["profile"] as JsonObject, "profileId", string.Empty))));
        if (!string.IsNullOrWhiteSpace(explicitId))
        {
            return $"id:{explicitId}";
        }

        // Symbol codes and button ids are sorted so the signature is independent of their order.
        var symbolCodes = string.Join(",", profile.Symbols.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
        var buttonIds = string.Join(",", profile.QuickButtons.Select(b => b.Id).OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
        // Grade bounds use invariant formatting with up to three decimals, so Min 0.5 and Max 12
        // become "Name:0.5-12".
        var grades = string.Join(",", profile.GradeRules.Select(g => FormattableString.Invariant($"{g.Name}:{g.Min:0.###}-{g.Max:0.###}")));

        return $"sig:{profile.ProfileName}|{profile.LeftLabel}|{profile.RightLabel}|{profile.DistanceIncrementMeters}|{profile.SymbolCount}|{profile.QuickButtonCount}|{symbolCodes}|{buttonIds}|{grades}";
    }

    private static bool IsExplicitProfileExportEnvelope(JsonObject envelope)
    {
        return GetString(envelope, "format", string.Empty).Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase) ||
               GetString(envelope, "recce_format", string.Empty).Equals("profile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for an explicit format marker, a nested profile that looks standalone, or any
    /// envelope-level settings, styles, buttons or library key.
    /// </summary>
    private static bool LooksLikeFullProfileEnvelope(JsonObject envelope, JsonObject profile)
    {
        if (GetString(envelope, "recce_format", string.Empty).Equals("profile", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (GetString(envelope, "format", string.Empty).Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (LooksLikeStandaloneProfile(profile))
        {
            return true;
        }

        return envelope["settings"] is JsonObject ||
               envelope["styles"] is JsonArray ||
               envelope["presetButtons"] is JsonArray ||
               envelope["buttonPages"] is JsonArray ||
               envelope["symbolLibrary"] is JsonObject ||
               envelope["library"] is JsonObject ||
               envelope["symbolManifest"] is JsonArray ||
               envelope["symbolSnapshots"] is JsonArray;
    }

    private static bool LooksLikeStandaloneProfile(JsonObject obj)
    {
        return obj["grades"] is JsonArray ||
               obj["noteStyles"] is JsonArray ||
               obj["library"] is JsonObject ||
               obj["quickButtons"] is JsonArray ||
               obj["quickButtonPages"] is JsonArray ||
               obj["distanceAndSpeed"] is JsonObject ||
               obj["startEnd"] is JsonObject;
    }

    /// <summary>
    /// Missing or null properties give the fallback; a non-string value gives its ToString text, so
    /// a number 7 returns "7".
    /// </summary>
    private static string GetString(JsonObject? obj, string propertyName, string fallback = "")
    {
        if (obj is null ||
            !obj.TryGetPropertyValue(propertyName, out var node) ||
            node is null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<string>() ?? fallback;
        }
        catch
        {
            return node.ToString();
        }
    }

    private static JsonObject CloneJsonObject(JsonObject source)
    {
        return JsonNodeCloneService.CloneObject(source);
    }
}

/// <summary>
/// The profiles found in a loaded project and the symbols its packet carries.
/// </summary>
internal sealed record ProfileLoadResult(
    IReadOnlyList<RecceProfileChoice> Choices,
    IReadOnlyDictionary<string, RecceSymbolDefinition> PacketSymbols);
