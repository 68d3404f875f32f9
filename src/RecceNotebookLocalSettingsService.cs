/*
 * Keeps per-machine notebook settings and symbol mappings as JSON files under a root folder, in
 * one file per key pair, named by a hash of that pair. Load lays stored values over defaults built
 * from the presentation layout, clamping numbers to their ranges and falling back on unknown or
 * mistyped entries, while Save rewrites the whole settings object. Symbol mapping changes are
 * merged by reading the current file, applying deletions and then additions, and writing it back.
 * A missing or unparsable file reads as nothing stored, so callers always get a usable result.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

public enum RecceNotebookWritingPreset
{
    Classic
}

public enum RecceNotebookSymbolAuditState
{
    ExactMatch,
    IdentityConflict,
    EmbeddedOriginal,
    CandidateUnique,
    Ambiguous,
    Missing,
    ConfirmedMapping
}

/// <summary>
/// Local notebook settings and symbol mappings, one file per key pair in a notebook folder beside
/// the licence store. Packages carry no notebook configuration, so nothing here leaves this machine.
/// </summary>
internal sealed class RecceNotebookLocalSettingsService
{
    /// <summary>
    /// Shared by every write, so the settings and mapping files all use the same indented layout.
    /// </summary>
    private static readonly JsonSerializerOptions FileJsonOptions = new() { WriteIndented = true };
    private readonly string _rootDirectory;

    internal RecceNotebookLocalSettingsService(string? rootDirectory)
    {
        // A null or blank root falls back to a "notebook" subfolder of the licence store
        // directory.
        _rootDirectory = string.IsNullOrWhiteSpace(rootDirectory) ? Path.Combine(RecceLicenseStore.StoreDirectory, "notebook") : rootDirectory;
    }

    /// <summary>
    /// The stored settings of this profile and stage over the defaults: the layout's template,
    /// local-profile distances rounded to the profile's increment (at least 1 m).
    /// </summary>
    internal RecceNotebookSettings Load(string profileKey, string compositionScopeKey, RecceNotebookPresentationLayout presentationLayout, int distanceIncrementMeters)
    {
        // Zero or negative increments become 1, so an increment of 0 gives 1 m rounding and an
        // increment of 10 keeps 10 m.
        var settings = new RecceNotebookSettings(presentationLayout) { DistanceRoundingMeters = Math.Max(1, distanceIncrementMeters) };
        // With no readable stored object, the defaults are returned untouched.
        if (ReadObject(FilePath("settings", profileKey, compositionScopeKey)) is not JsonObject stored) return settings;
        // Only a real JSON boolean counts. A string such as "true" or a number falls back to the
        // default.
        bool Show(string key, bool fallback) => stored[key] is JsonValue value && value.TryGetValue<bool>(out var show) ? show : fallback;
        // Only the elements written locally are kept; the others follow the layout.
        var template = stored["templateItems"] as JsonObject;
        // The stored template is wrapped under "template" so the layout parser can read it, and
        // cloned because a node can belong to only one parent. Parsed items are then kept only if
        // their key's string form appears in the stored object. A missing or empty template yields
        // an empty dictionary.
        var items = template is { Count: > 0 }
            ? RecceNotebookPresentationLayout.Parse(new JsonObject { ["template"] = template.DeepClone() }).Items.Where(pair => template.ContainsKey(pair.Key.ToString())).ToDictionary()
            : [];
        // Stored numbers are forced into range: a maximumNotesPerLine of 5 becomes 3, a
        // rowsPerPage of 2 becomes 4, and a distanceRoundingMeters of 0 becomes 1. A
        // compiledNoteIds entry that is absent or not an array leaves the set null.
        return settings with
        {
            PaperSize = ReadEnum(stored, "paperSize", settings.PaperSize),
            Orientation = ReadEnum(stored, "orientation", settings.Orientation),
            MaximumNotesPerLine = Math.Clamp(JsonNodeValueService.GetInt(stored, "maximumNotesPerLine", settings.MaximumNotesPerLine), 1, 3),
            RowsPerPage = Math.Clamp(JsonNodeValueService.GetInt(stored, "rowsPerPage", settings.RowsPerPage), 4, 8),
            WritingPreset = ReadEnum(stored, "writingPreset", settings.WritingPreset),
            DistanceSource = ReadEnum(stored, "distanceSource", settings.DistanceSource),
            DistanceRoundingMeters = Math.Max(1, JsonNodeValueService.GetInt(stored, "distanceRoundingMeters", settings.DistanceRoundingMeters)),
            ShowStart = Show("showStart", true),
            ShowStartSymbol = Show("showStartSymbol", true),
            ShowFinish = Show("showFinish", true),
            ShowFinishSymbol = Show("showFinishSymbol", true),
            ShowGrade = Show("showGrade", true),
            ShowDistance = Show("showDistance", true),
            ShowSuffix1 = Show("showSuffix1", true),
            ShowSuffix2 = Show("showSuffix2", true),
            ShowSuffix3 = Show("showSuffix3", true),
            CompiledNoteIds = stored["compiledNoteIds"] is JsonArray ids ? ReadIds(ids) : null,
            TemplateItems = items
        };
    }

    /// <summary>
    /// Every field is written on each save, so the file is replaced as a whole rather than patched.
    /// The keys are stored inside the file because the file name is only a hash of them. The
    /// template goes through the layout's own ToJson, so it has the same shape that Load parses,
    /// and the node is cloned to detach it from that temporary layout.
    /// </summary>
    internal void Save(string profileKey, string compositionScopeKey, RecceNotebookSettings settings)
    {
        var stored = new JsonObject
        {
            ["profileKey"] = profileKey,
            ["compositionScopeKey"] = compositionScopeKey,
            ["paperSize"] = settings.PaperSize.ToString(),
            ["orientation"] = settings.Orientation.ToString(),
            ["maximumNotesPerLine"] = settings.MaximumNotesPerLine,
            ["rowsPerPage"] = settings.RowsPerPage,
            ["writingPreset"] = settings.WritingPreset.ToString(),
            ["distanceSource"] = settings.DistanceSource.ToString(),
            ["distanceRoundingMeters"] = settings.DistanceRoundingMeters,
            ["showStart"] = settings.ShowStart,
            ["showStartSymbol"] = settings.ShowStartSymbol,
            ["showFinish"] = settings.ShowFinish,
            ["showFinishSymbol"] = settings.ShowFinishSymbol,
            ["showGrade"] = settings.ShowGrade,
            ["showDistance"] = settings.ShowDistance,
            ["showSuffix1"] = settings.ShowSuffix1,
            ["showSuffix2"] = settings.ShowSuffix2,
            ["showSuffix3"] = settings.ShowSuffix3,
            ["templateItems"] = new RecceNotebookPresentationLayout(settings.TemplateItems, 1, false, string.Empty).ToJson()["template"]!.DeepClone()
        };
        // Null means nothing was compiled locally yet, so the notes' own flags still count.
        if (settings.CompiledNoteIds != null) stored["compiledNoteIds"] = new JsonArray(settings.CompiledNoteIds.Order(StringComparer.OrdinalIgnoreCase).Select(id => (JsonNode?)id).ToArray());
        // This is the same hashed path Load uses, so a later Load with these keys reads this file
        // back.
        Write(FilePath("settings", profileKey, compositionScopeKey), stored);
    }

    /// <summary>
    /// A missing file gives empty confirmed and legacy lists, because ReadMappings treats a null
    /// object as empty.
    /// </summary>
    internal RecceNotebookSymbolMappingState LoadSymbolMappingState(string profileKey, string sourceScopeKey)
    {
        var stored = ReadObject(FilePath("symbols", profileKey, sourceScopeKey));
        var legacy = ReadMappings(stored?["legacyMappings"] as JsonObject);
        return new RecceNotebookSymbolMappingState(ReadMappings(stored?["confirmedMappings"] as JsonObject), legacy.Select(pair => new RecceNotebookLegacySymbolMapping(pair.Key, pair.Value)).ToList());
    }

    internal void SaveSymbolMappingChanges(string profileKey, string sourceScopeKey, RecceNotebookSymbolMappingChangeSet changeSet)
    {
        // An empty change set causes no file read or write.
        if (!changeSet.HasChanges) return;
        // This is a read-modify-write of the stored file, so edits saved under the same keys in
        // between are kept unless this change set touches them.
        var state = LoadSymbolMappingState(profileKey, sourceScopeKey);
        var confirmed = new Dictionary<string, string>(state.ConfirmedMappings, StringComparer.OrdinalIgnoreCase);
        var legacy = state.LegacyMappings.ToDictionary(item => item.SourceSymbolId, item => item.LocalSymbolId, StringComparer.OrdinalIgnoreCase);
        // Deletions run before additions, so a source that is both deleted and remapped ends up
        // mapped to its new value. Legacy entries can only be removed here, since new mappings
        // always go into the confirmed set.
        foreach (var source in changeSet.DeletedConfirmed) confirmed.Remove(source);
        foreach (var source in changeSet.DeletedLegacy) legacy.Remove(source);
        foreach (var pair in changeSet.Mappings) confirmed[pair.Key] = pair.Value;
        Write(FilePath("symbols", profileKey, sourceScopeKey), new JsonObject
        {
            ["profileKey"] = profileKey,
            ["sourceScopeKey"] = sourceScopeKey,
            ["confirmedMappings"] = WriteMappings(confirmed),
            ["legacyMappings"] = WriteMappings(legacy)
        });
    }

    /// <summary>
    /// Keys may hold any character, so the file name is a hash of the key pair.
    /// </summary>
    private string FilePath(string folder, string firstKey, string secondKey)
    {
        // SHA-256 gives 64 hex characters. Only the first 32 are kept for the file name, so any
        // key text becomes a safe, fixed-length name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(firstKey + "|" + secondKey))).ToLowerInvariant();
        return Path.Combine(_rootDirectory, folder, hash[..32] + ".json");
    }

    private static JsonObject? ReadObject(string path)
    {
        // A missing file returns null without attempting a read.
        if (!File.Exists(path)) return null;
        try
        {
            // Valid JSON that is not an object, such as an array, also gives null.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // An unreadable file counts as nothing stored, so the notebook still opens with defaults.
            return null;
        }
    }

    private static void Write(string path, JsonObject content) =>
        AtomicFileReplacementService.WriteAllTextAtomically(path, content.ToJsonString(FileJsonOptions));

    /// <summary>
    /// Names match without regard to case. IsDefined rejects numeric text such as "7", which
    /// TryParse accepts even when no member has that value.
    /// </summary>
    private static T ReadEnum<T>(JsonObject stored, string key, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(JsonNodeValueService.GetString(stored, key), true, out var value) && Enum.IsDefined(value) ? value : fallback;

    /// <summary>
    /// Non-string entries and blank ids are dropped and ids are trimmed, so "N1" and " n1 "
    /// collapse into one entry.
    /// </summary>
    private static HashSet<string> ReadIds(JsonArray ids) =>
        ids.Select(id => id is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : string.Empty)
            .Where(id => id.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> ReadMappings(JsonObject? stored)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in stored ?? [])
        {
            var local = pair.Value is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : string.Empty;
            // Keys and values are trimmed and entries with an empty side are skipped. Keys "x" and
            // " X" land on the same entry, and the later one wins.
            if (!string.IsNullOrWhiteSpace(pair.Key) && local.Length > 0) mappings[pair.Key.Trim()] = local;
        }
        return mappings;
    }

    /// <summary>
    /// Entries are sorted by key without regard to case, so unchanged mappings give identical file
    /// contents across saves.
    /// </summary>
    private static JsonObject WriteMappings(IReadOnlyDictionary<string, string> mappings) =>
        new(mappings.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));
}
