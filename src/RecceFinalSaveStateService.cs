using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Build an export-only payload that follows the formal .recce contract while
/// leaving the live in-memory project intact for continued editing.
/// </summary>
internal static class RecceFinalSaveStateService
{
    /// <summary>
    /// Works on a deep clone, so the live project keeps its deleted notes, draft states and
    /// rollback snapshots for continued editing. Only the returned payload is finalized.
    /// </summary>
    internal static JsonObject CreateFinalSavePayload(JsonObject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var payload = JsonNodeCloneService.CloneObject(project);
        ApplyFinalSaveContract(payload);
        return payload;
    }

    /// <summary>
    /// Mutates the given object in place. Call it only on a copy unless the in-memory project
    /// should lose its editing state.
    /// </summary>
    internal static void ApplyFinalSaveContract(JsonObject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        foreach (var notes in EnumerateContractNotesArrays(project))
        {
            FinalizeNotesArray(notes);
        }
    }

    /// <summary>
    /// Validation runs first, before the array is cleared, so a sequence that fails validation
    /// leaves the payload's notes untouched.
    /// </summary>
    private static void FinalizeNotesArray(JsonArray notes)
    {
        RecceStructuralNotePolicy.ValidateSequence(
            notes.OfType<JsonObject>(),
            rejectDeletedStructuralNotes: false,
            contractLabel: "Guardar final");

        // Deleted notes are dropped and the rest sorted by "order", with a missing order counting
        // as 0. Each note is deep-cloned because a JsonNode can only have one parent, and the
        // originals are about to be detached by Clear.
        var activeNotesInOrder = notes
            .OfType<JsonObject>()
            .Where(note => !RecceAndroidDeleteStateAdapter.ReadPcDeletedState(note))
            .OrderBy(note => JsonNodeValueService.GetInt(note, "order", 0))
            .Select(note => (JsonObject)note.DeepClone())
            .ToList();

        notes.Clear();
        // Orders become 0..n-1 with no gaps. For example, active orders 3, 7 and 12 are written as
        // 0, 1 and 2.
        for (var index = 0; index < activeNotesInOrder.Count; index++)
        {
            var note = activeNotesInOrder[index];

            // Only canonical integer orders are emitted. Every active note is
            // renumbered sequentially.
            note["order"] = index;
            CleanDraftState(note);
            notes.Add(note);
        }
    }

    private static void CleanDraftState(JsonObject note)
    {
        // Collapses whatever kind the note carried into its active equivalent, so no deleted or
        // edited kind reaches the export.
        note["noteKind"] = RecceAndroidDeleteStateAdapter.GetActiveNoteKind(
            RecceAndroidDeleteStateAdapter.ReadNoteKind(note));

        // Do not emit deleted/edit states as ordinary note fields; the saved
        // .recce must stay structurally well formed.
        note.Remove("noteDeleted");
        note.Remove("deleted");
        note.Remove("isDeleted");
        note.Remove("rasurada");
        note.Remove("noteStatus");
        note.Remove("noteState");
        note.Remove("editState");
        note.Remove("visualState");
        note.Remove("state");
        note.Remove("status");

        // Notes without an editor object, or whose editor value is not an object, have nothing
        // else to strip.
        if (note["reccePcEditor"] is not JsonObject editor)
        {
            return;
        }

        // Save-as-copy must not export local rollback snapshots. They are
        // convenient in memory while the editing session is open, but they are
        // not part of the shared .recce exchange contract.
        editor.Remove("originalNoteSnapshot");
        editor.Remove("noteState");
        editor.Remove("state");
        editor.Remove("status");
        editor.Remove("noteDeleted");
        editor.Remove("deleted");
        editor.Remove("isDeleted");
        editor.Remove("rasurada");
        editor.Remove("noteStatus");
        editor.Remove("editState");
        editor.Remove("visualState");

        // Remove local-only deleted-distance carry markers from exported notes.
        // The published .recce should contain already-adjusted visible notes,
        // not the internal bridge that connected an Android map deletion to a PC
        // saved copy.
        editor.Remove("deletedDistanceCarryApplied");
        editor.Remove("deletedDistanceCarryTargetNoteId");
        editor.Remove("deletedDistanceCarryTargetRowKey");
        editor.Remove("receivedDeletedDistanceCarryApplied");
        editor.Remove("receivedDeletedDistanceCarrySourceNoteIds");

        // Manual distance compensation bridges are local-only too. The exported distances are
        // expected to already include the adjustment.
        editor.Remove("manualDistanceCompensationDelta");
        editor.Remove("manualDistanceCompensationTargetNoteId");
        editor.Remove("manualDistanceCompensationTargetRowKey");
        editor.Remove("receivedManualDistanceCompensationSourceNoteId");
        editor.Remove("receivedManualDistanceCompensationSourceRowKey");
        editor.Remove("receivedManualDistanceCompensationApplied");

        // Remove Direct-Map absolute-duplicate carry markers from exported
        // notes while keeping the PC editing session open. The saved copy
        // should contain the accepted note as an ordinary note, not an
        // internal bridge that refers to a temporary direct-map change.
        editor.Remove("mapDragDistanceTargetNoteId");
        editor.Remove("mapDragDistanceTargetRowKey");
        editor.Remove("mapDragDistanceTargetOriginalPartial");
        editor.Remove("mapDragDistanceTargetAdjustedPartial");
        editor.Remove("receivedMapDragDistanceSourceNoteId");
        editor.Remove("receivedMapDragDistanceSourceRowKey");
        editor.Remove("receivedMapDragDistanceOriginalPartial");
        editor.Remove("receivedMapDragDistanceAdjustedPartial");

        // An editor object left empty by the removals is dropped entirely, so exported notes do
        // not carry a bare "reccePcEditor": {}.
        if (!editor.Any())
        {
            note.Remove("reccePcEditor");
        }
    }

    /// <summary>
    /// Covers both top-level classifications and those under event_data. A file may use either
    /// layout, or both.
    /// </summary>
    private static IEnumerable<JsonArray> EnumerateContractNotesArrays(JsonObject project)
    {
        foreach (var notes in EnumerateClassificationNotes(project["classifications"] as JsonArray))
        {
            yield return notes;
        }

        if (project["event_data"] is JsonObject eventData)
        {
            foreach (var notes in EnumerateClassificationNotes(eventData["classifications"] as JsonArray))
            {
                yield return notes;
            }
        }
    }

    /// <summary>
    /// A missing classifications array yields nothing. Entries that are not objects, or that have
    /// no notes array, are skipped rather than failing.
    /// </summary>
    private static IEnumerable<JsonArray> EnumerateClassificationNotes(JsonArray? classifications)
    {
        if (classifications is null)
        {
            yield break;
        }

        foreach (var classification in classifications.OfType<JsonObject>())
        {
            if (classification["notes"] is JsonArray notes)
            {
                yield return notes;
            }
        }
    }
}
