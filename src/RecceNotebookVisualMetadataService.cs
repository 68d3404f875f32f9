/*
 * Stores, reads and checks a per-note boolean at visual.notebookPreviousLine in the project JSON,
 * which marks a note to be compiled on the previous line. ValidateProject rejects stored values
 * that break the ordering rules within a section. DeclareInEditorDocument sets a schema flag in an
 * editor payload only when some note carries the property.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Guarda no próprio documento a preferência de compilar a nota na linha anterior
/// e valida a sua consistência.
/// </summary>
internal static class RecceNotebookVisualMetadataService
{
    internal const string VisualObjectName = "visual";
    internal const string PreviousLinePropertyName = "notebookPreviousLine";

    internal static bool ReadNotebookPreviousLine(JsonObject note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // Anything other than a JSON boolean true, including a missing visual object or a
        // non-boolean value, reads as false.
        return note[VisualObjectName] is JsonObject visual &&
               visual[PreviousLinePropertyName] is JsonValue value &&
               value.TryGetValue<bool>(out var enabled) &&
               enabled;
    }

    internal static void SetNotebookPreviousLine(JsonObject note, bool value)
    {
        ArgumentNullException.ThrowIfNull(note);
        // A visual entry that is missing or not an object is replaced by a new empty object before
        // the flag is set.
        if (note[VisualObjectName] is not JsonObject visual)
        {
            visual = [];
            note[VisualObjectName] = visual;
        }

        visual[PreviousLinePropertyName] = value;
    }

    internal static bool ContainsMetadata(JsonObject project)
    {
        // Presence of the key counts whatever its value, so a note holding null still makes this
        // true.
        return EnumerateClassificationNotes(project).Any(note =>
            note[VisualObjectName] is JsonObject visual &&
            visual.ContainsKey(PreviousLinePropertyName));
    }

    /// <summary>
    /// Aplica regras de consistência contra gravação corrompida:
    /// booleano obrigatório, nunca na primeira nota e somente uma continuação contígua.
    /// Notas sem o metadado são ignoradas.
    /// </summary>
    internal static void ValidateProject(JsonObject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project["classifications"] is not JsonArray sections)
        {
            return;
        }

        foreach (var section in sections.OfType<JsonObject>())
        {
            if (section["notes"] is not JsonArray storedNotes)
            {
                continue;
            }

            // Notes are checked in ascending "order", with a missing order counting as 0. OrderBy
            // is stable, so ties keep their stored order, and non-object entries are skipped and
            // take no position.
            var orderedNotes = storedNotes.OfType<JsonObject>()
                .OrderBy(note => JsonNodeValueService.GetInt(note, "order", 0))
                .ToList();
            var previousContinuous = false;
            for (var index = 0; index < orderedNotes.Count; index++)
            {
                var note = orderedNotes[index];
                // A note without the property, or with null, breaks any run, so the note after it
                // may be continuous again.
                if (note[VisualObjectName] is not JsonObject visual || !visual.TryGetPropertyValue(PreviousLinePropertyName, out var rawValue) || rawValue is null)
                {
                    previousContinuous = false;
                    continue;
                }

                if (rawValue is not JsonValue value || !value.TryGetValue<bool>(out var continuousPreference))
                {
                    throw new InvalidDataException("Metadado visual inválido na nota " + Describe(note, index) + ": " + PreviousLinePropertyName + " deve ser booleano.");
                }

                if (continuousPreference && index == 0)
                {
                    throw new InvalidDataException("Metadado visual inválido na nota " + Describe(note, index) + ": a primeira nota não pode ser compilada na linha anterior.");
                }

                if (continuousPreference && previousContinuous)
                {
                    throw new InvalidDataException("Metadado visual inválido na nota " + Describe(note, index) + ": duas notas consecutivas não podem ser compiladas na linha anterior.");
                }

                // With values false, true, true in order, the second note passes and the third
                // throws because the note before it is continuous.
                previousContinuous = continuousPreference;
            }
        }
    }

    /// <summary>
    /// Declara schema.notes.visualMetadataExported apenas quando o projeto possui metadado,
    /// preservando a compatibilidade de projetos antigos.
    /// </summary>
    internal static void DeclareInEditorDocument(JsonObject payload)
    {
        // Only the event_data object is inspected, and the schema is left untouched when no note
        // there carries the property.
        if (payload["event_data"] is not JsonObject project || !ContainsMetadata(project))
        {
            return;
        }

        // A missing or non-object schema or schema.notes is replaced by an empty object so the
        // flag can be set.
        var schema = project["schema"] as JsonObject ?? [];
        project["schema"] = schema;
        var notes = schema["notes"] as JsonObject ?? [];
        schema["notes"] = notes;
        notes["visualMetadataExported"] = true;
    }

    private static IEnumerable<JsonObject> EnumerateClassificationNotes(JsonObject project)
    {
        // Accepts either an editor payload that wraps the project in event_data or the project
        // itself.
        var payload = project["event_data"] as JsonObject ?? project;
        if (payload["classifications"] is not JsonArray sections)
        {
            yield break;
        }

        foreach (var section in sections.OfType<JsonObject>())
        {
            if (section["notes"] is not JsonArray notes)
            {
                continue;
            }

            foreach (var note in notes.OfType<JsonObject>())
            {
                yield return note;
            }
        }
    }

    private static string Describe(JsonObject note, int index)
    {
        var id = JsonNodeValueService.GetString(note, "id", string.Empty);
        // A note without an id is named by its 1-based position in the ordered list, so index 0
        // gives position 1.
        return string.IsNullOrWhiteSpace(id)
            ? "na posição " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "'" + id + "'";
    }
}
