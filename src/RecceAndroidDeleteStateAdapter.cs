using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Translates between the tablet's delete markers (legacy flags, a deleted note kind, a
/// deleteStatus value or a deleted-notes array) and the editor's own state in
/// "reccePcEditor".noteDeleted, which wins once present.
/// </summary>
internal static class RecceAndroidDeleteStateAdapter
{
    internal static readonly IReadOnlySet<string> LegacyDeletedNotesArrayKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "deletedNotes", "deleted_notes", "removedNotes", "removed_notes", "suppressedNotes", "suppressed_notes"
    };

    private static readonly string[] LegacyDeletedFlags = { "noteDeleted", "deleted", "isDeleted", "rasurada" };
    private static readonly HashSet<string> DeletedKindMarkers = new(StringComparer.OrdinalIgnoreCase) { "DELETED", "RASURADA", "SUPPRESSED" };
    private static readonly HashSet<string> KindStateMarkers = new(StringComparer.OrdinalIgnoreCase) { "DELETED", "RASURADA", "SUPPRESSED", "EDITED", "MODIFIED" };
    private static readonly char[] KindSeparators = { '_', '-', ':', ' ' };

    internal static string ReadNoteKind(JsonObject note)
    {
        foreach (var key in new[] { "noteKind", "kind", "noteType", "type" })
        {
            var value = JsonNodeValueService.GetString(note, key, "").Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Drops the deleted/edited marker from a kind, so "DELETED_START" and "START_DELETED" give
    /// "START" and a bare marker gives "MANUAL"; a kind without a marker is returned as it is.
    /// </summary>
    internal static string GetActiveNoteKind(string kind)
    {
        var trimmed = (kind ?? string.Empty).Trim();
        var parts = trimmed.Split(KindSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (!parts.Any(KindStateMarkers.Contains))
        {
            return trimmed;
        }

        var active = parts.Where(part => !KindStateMarkers.Contains(part)).ToList();
        return active.Count == 0 ? "MANUAL" : string.Join("_", active).ToUpperInvariant();
    }

    internal static bool IsAndroidDeletedNoteKind(string kind) =>
        (kind ?? string.Empty).Split(KindSeparators, StringSplitOptions.RemoveEmptyEntries).Any(DeletedKindMarkers.Contains);

    internal static bool ReadPcDeletedState(JsonObject note)
    {
        if (note["reccePcEditor"] is JsonObject editor && editor["noteDeleted"] is JsonValue editorFlag &&
            editorFlag.TryGetValue<bool>(out var editorDeleted))
        {
            return editorDeleted;
        }

        return ReadAndroidDeletedState(note);
    }

    /// <summary>
    /// Returns a new node in which every note the tablet marked deleted carries the editor's
    /// deleted state and its active kind.
    /// </summary>
    internal static JsonObject NormalizeAndroidDeletedNotesForEditor(JsonObject project)
    {
        var normalized = JsonNodeCloneService.CloneObject(project);
        foreach (var note in EnumerateNotes(normalized))
        {
            if (ReadPcDeletedState(note))
            {
                JsonNodeValueService.GetOrCreateObject(note, "reccePcEditor")["noteDeleted"] = true;
                note["noteKind"] = GetActiveNoteKind(ReadNoteKind(note));
            }
        }

        return normalized;
    }

    /// <summary>
    /// A clean tablet base holds no editor state: stale editor objects are dropped before the
    /// tablet's own delete markers are read.
    /// </summary>
    internal static JsonObject NormalizeAndroidCleanBaseForEditor(JsonObject project)
    {
        var clean = JsonNodeCloneService.CloneObject(project);
        foreach (var note in EnumerateNotes(clean))
        {
            note.Remove("reccePcEditor");
        }

        return NormalizeAndroidDeletedNotesForEditor(clean);
    }

    /// <summary>
    /// Returns a copy in which the editor's delete state is also written in the tablet's form
    /// ("deleted" flag and deleted kind), so a legacy draft keeps suppressed notes for the tablet.
    /// </summary>
    internal static JsonObject PrepareAndroidDeleteStateForExport(JsonObject project)
    {
        var export = JsonNodeCloneService.CloneObject(project);
        foreach (var note in EnumerateNotes(export))
        {
            var deleted = ReadPcDeletedState(note);
            var activeKind = GetActiveNoteKind(ReadNoteKind(note));
            foreach (var key in LegacyDeletedFlags)
            {
                note.Remove(key);
            }

            if (deleted)
            {
                note["deleted"] = true;
            }

            if (!string.IsNullOrWhiteSpace(activeKind))
            {
                note["noteKind"] = deleted ? "DELETED_" + activeKind : activeKind;
            }
        }

        return export;
    }

    private static bool ReadAndroidDeletedState(JsonObject note)
    {
        foreach (var key in LegacyDeletedFlags)
        {
            if (note[key] is JsonValue flag && flag.TryGetValue<bool>(out var value) && value)
            {
                return true;
            }
        }

        return JsonNodeValueService.GetString(note, "deleteStatus", "").Trim().Equals("deleted", StringComparison.OrdinalIgnoreCase) ||
               IsAndroidDeletedNoteKind(ReadNoteKind(note));
    }

    private static IEnumerable<JsonObject> EnumerateNotes(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj.ToList())
            {
                if (pair.Key.Equals("notes", StringComparison.OrdinalIgnoreCase) && pair.Value is JsonArray notes)
                {
                    foreach (var note in notes.OfType<JsonObject>())
                    {
                        yield return note;
                    }
                }
                else
                {
                    foreach (var nested in EnumerateNotes(pair.Value))
                    {
                        yield return nested;
                    }
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array.ToList())
            {
                foreach (var nested in EnumerateNotes(item))
                {
                    yield return nested;
                }
            }
        }
    }
}
