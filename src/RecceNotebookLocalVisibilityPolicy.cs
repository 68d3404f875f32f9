using System;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

// Defines the semantic boundary between durable notebook content and transient
// renderer presentation state. This class intentionally has no side effects.
internal static class RecceNotebookLocalVisibilityPolicy
{
    // Structural notes never own distance regardless of persisted payload. Other
    // notes own distance only through the presence of partialDistance.
    internal static bool HasDistance(JsonObject note, bool isStructural)
    {
        ArgumentNullException.ThrowIfNull(note);
        // Only key presence is tested, so a partialDistance stored as JSON null or zero still
        // gives the note a distance; structural status overrides the payload.
        return !isStructural && note.ContainsKey("partialDistance");
    }

    // Imported files may contain historical presentation preferences from older
    // editors. These flags are treated as presentation-neutral.
    internal static bool HistoricalFlagIsPresentationNeutral(
        JsonObject note,
        string flagName)
    {
        ArgumentNullException.ThrowIfNull(note);
        // Matching ignores case, and the two prefix checks accept any continuation, so both
        // "showAnnotation" and "ShowAnnotationColor" count as neutral, while "showDirection" must
        // match exactly.
        return flagName.Equals("showDirection", StringComparison.OrdinalIgnoreCase)
            || flagName.Equals("showDistance", StringComparison.OrdinalIgnoreCase)
            || flagName.StartsWith("showAnnotation", StringComparison.OrdinalIgnoreCase)
            || flagName.StartsWith("showSuffix", StringComparison.OrdinalIgnoreCase);
    }
}
