using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class ProjectFileStateTextService
{
    internal static string BuildInitialText(RecceLicenseSnapshot licenseSnapshot)
    {
        return UiStateTextService.BuildInitialFileStateText() + " · " + RecceLicenseGate.BuildShortStatus(licenseSnapshot);
    }

    /// <summary>
    /// Only the current path, the note count, the last note's total distance and the licence status
    /// are used; the other arguments do not affect the text.
    /// </summary>
    internal static string BuildLoadedText(
        JsonObject? classificationJson,
        IEnumerable<NoteRow> notes,
        EditorSessionState session,
        bool editNotesEnabled,
        RecceLicenseSnapshot licenseSnapshot)
    {
        var noteList = notes as IList<NoteRow> ?? notes.ToList();
        // The last row's running total is the project distance; an empty list gives 0.
        var totalDistance = noteList.LastOrDefault()?.TotalDistance ?? 0m;

        return UiStateTextService.BuildFileStateText(
            string.IsNullOrWhiteSpace(session.CurrentPath) ? "—" : Path.GetFileName(session.CurrentPath),
            noteList.Count,
            totalDistance) + " · " + RecceLicenseGate.BuildShortStatus(licenseSnapshot);
    }
}
