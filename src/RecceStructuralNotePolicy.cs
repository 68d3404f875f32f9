using System.IO;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Grade labels shown for structural notes.
/// </summary>
internal static class RecceStructuralNoteDisplayService
{
    internal const string StartGradeLabel = "START";
    internal const string FinishGradeLabel = "FINISH";

    internal static string GetGradeLabel(JsonObject note)
    {
        if (RecceStructuralNotePolicy.IsStart(note)) return StartGradeLabel;
        if (RecceStructuralNotePolicy.IsEnd(note)) return FinishGradeLabel;
        return string.Empty;
    }
}

/// <summary>
/// Centralized behavior for structural notes. START and END remain distinguishable through their
/// active ("START"/"END") kind, but they may be edited, suppressed and moved on the map
/// like ordinary notes.
/// </summary>
internal static class RecceStructuralNotePolicy
{
    internal static string GetActiveKind(JsonObject note) =>
        RecceAndroidDeleteStateAdapter.GetActiveNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(note));

    internal static bool IsStart(JsonObject note) =>
        GetActiveKind(note).Equals("START", StringComparison.OrdinalIgnoreCase);

    internal static bool IsEnd(JsonObject note) =>
        GetActiveKind(note).Equals("END", StringComparison.OrdinalIgnoreCase);

    internal static bool IsStructural(JsonObject note) => IsStart(note) || IsEnd(note);

    internal static bool CanEdit(JsonObject note) => true;

    internal static bool CanSuppress(JsonObject note) => true;

    internal static bool CanMoveOnMap(JsonObject note) => true;

    internal static bool CanInsertAfter(JsonObject note) => !IsEnd(note);

    internal static void ValidateSequence(IEnumerable<JsonObject> notes, bool rejectDeletedStructuralNotes, string contractLabel)
    {
        ArgumentNullException.ThrowIfNull(notes);
        List<JsonObject> all = notes.ToList();
        // Only when requested, a suppressed START or END fails the whole sequence before ordering
        // is checked.
        if (rejectDeletedStructuralNotes && all.FirstOrDefault(note => IsStructural(note) && RecceAndroidDeleteStateAdapter.ReadPcDeletedState(note)) != null)
            throw new InvalidDataException($"{contractLabel}: START e END não podem estar suprimidos.");

        // Suppressed notes are ignored, so START and END must be first and last only among the
        // active notes, ordered by "order".
        List<JsonObject> active = all
            .Where(note => !RecceAndroidDeleteStateAdapter.ReadPcDeletedState(note))
            .OrderBy(note => JsonNodeValueService.GetInt(note, "order", 0))
            .ToList();
        List<JsonObject> starts = active.Where(IsStart).ToList();
        List<JsonObject> ends = active.Where(IsEnd).ToList();
        if (starts.Count > 1) throw new InvalidDataException($"{contractLabel}: existe mais do que uma nota START.");
        if (ends.Count > 1) throw new InvalidDataException($"{contractLabel}: existe mais do que uma nota END.");
        if (starts.Count == 1 && active.FirstOrDefault() != starts[0])
            throw new InvalidDataException($"{contractLabel}: START deve ser a primeira nota activa.");
        if (ends.Count == 1 && active.LastOrDefault() != ends[0])
            throw new InvalidDataException($"{contractLabel}: END deve ser a última nota activa.");
    }
}
