/*
 * Handles the symbol side of a note card. Annotation text is shown blank when the owner resolves
 * that annotation to a single symbol that has a drawing. A symbol chosen for an annotation slot is
 * recorded in the note JSON's "symbolIds" and "symbolSnapshots" arrays. Snapshots are tied to
 * slots by their "annotationIndex", while ids form one list for the whole note that is kept in
 * step with the snapshots.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal partial interface INoteRowOwner
{
    RecceSymbolDefinition? ResolveSingleSymbolForAnnotation(JsonObject noteJson, int annotationIndex, string annotationText);

    JsonObject? FindPacketSymbolSnapshot(string symbolId);
}

internal sealed partial class NoteRow
{
    /// <summary>Annotation text, blank when the annotation is drawn as a single symbol.</summary>
    public string Suffix1TextOnly => ReadTextOnly(1);

    public string Suffix2TextOnly => ReadTextOnly(2);

    public string Suffix3TextOnly => ReadTextOnly(3);

    /// <summary>
    /// Records the chosen symbol for an annotation: its id in "symbolIds" and a snapshot (the
    /// packet's, else the definition's) tagged with the slot in "symbolSnapshots", replacing the
    /// symbol the slot held. False when the slot already holds it.
    /// </summary>
    internal bool ApplySelectedAnnotationSymbol(int annotationIndex, RecceSymbolDefinition symbol)
    {
        // Missing arrays start empty and are stored back into the note at the end, so a first
        // selection creates them.
        var ids = Json["symbolIds"] as JsonArray ?? new JsonArray();
        var snapshots = Json["symbolSnapshots"] as JsonArray ?? new JsonArray();
        var slotSnapshots = snapshots.OfType<JsonObject>()
            .Where(snapshot => JsonNodeValueService.GetInt(snapshot, "annotationIndex", 0) == annotationIndex)
            .ToList();
        if (slotSnapshots.Any(snapshot => JsonNodeValueService.GetString(snapshot, "id", "").Equals(symbol.Id, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        foreach (var previous in slotSnapshots)
        {
            snapshots.Remove(previous);
            var previousId = JsonNodeValueService.GetString(previous, "id", "");
            // An id leaves "symbolIds" only when no remaining snapshot in any slot uses it. If
            // slots 1 and 2 both hold "X", replacing slot 1 keeps "X" for slot 2.
            if (!snapshots.OfType<JsonObject>().Any(other => JsonNodeValueService.GetString(other, "id", "").Equals(previousId, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var idNode in ids.Where(node => string.Equals(node?.ToString(), previousId, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    ids.Remove(idNode);
                }
            }
        }

        if (!ids.Any(node => string.Equals(node?.ToString(), symbol.Id, StringComparison.OrdinalIgnoreCase)))
        {
            ids.Add(symbol.Id);
        }

        var added = _owner.FindPacketSymbolSnapshot(symbol.Id) ?? symbol.ToJsonSymbol();
        added["annotationIndex"] = annotationIndex;
        snapshots.Add(added);
        Json["symbolIds"] = ids;
        Json["symbolSnapshots"] = snapshots;
        // Clears the cached direction/grade display so it is formatted again.
        RefreshProfileDisplay();
        return true;
    }

    private string ReadTextOnly(int annotationIndex)
    {
        var text = RecceAnnotationSlotMapper.ReadAnnotationValue(Json, annotationIndex);
        // Text is blanked only when a symbol resolves and has a drawing. A null resolution keeps
        // the text.
        return _owner.ResolveSingleSymbolForAnnotation(Json, annotationIndex, text)?.HasDrawing == true ? string.Empty : text;
    }
}
