/*
 * Builds the status texts for the open file: a placeholder before any file is open, otherwise the
 * name, the note count and the total distance in metres.
 */
using System.Globalization;

namespace RecceNotesPcViewerEditor;

internal static class UiStateTextService
{
    internal static string BuildInitialFileStateText() => "Nenhum ficheiro aberto";

    internal static string BuildFileStateText(string fileName, int noteCount, decimal totalDistance)
    {
        var notes = noteCount == 1 ? "1 nota" : noteCount.ToString(CultureInfo.InvariantCulture) + " notas";
        // The invariant "0.##" format gives 1234.5 as "1234.5 m" and 12 as "12 m"; a single note
        // reads "1 nota".
        return $"{fileName} · {notes} · {totalDistance.ToString("0.##", CultureInfo.InvariantCulture)} m";
    }
}
