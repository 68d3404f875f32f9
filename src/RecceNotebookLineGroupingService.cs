using System;
using System.Collections.Generic;

namespace RecceNotesPcViewerEditor
{
    /// <summary>
    /// Groups Notebook notes into lines: each line starts with the next note and is
    /// extended by following compiled notes, up to the maximum notes per line.
    /// </summary>
    internal static class RecceNotebookLineGroupingService
    {
        internal static IReadOnlyList<IReadOnlyList<int>> Group(
            int noteCount,
            IReadOnlySet<int> compiledIndexes,
            int maximumNotesPerLine)
        {
            List<IReadOnlyList<int>> lines = [];
            // Out-of-range limits are coerced, so 0 gives single-note lines and 5 gives at most
            // three.
            maximumNotesPerLine = Math.Clamp(maximumNotesPerLine, 1, 3);
            int noteIndex = 0;
            while (noteIndex < noteCount)
            {
                // The first note of a line is taken whether or not it was compiled, so every note
                // lands in exactly one line.
                List<int> consecutiveNotes = [noteIndex++];
                // Growth stops at the first uncompiled note, which then starts the next line.
                while (noteIndex < noteCount
                    && consecutiveNotes.Count < maximumNotesPerLine
                    && compiledIndexes.Contains(noteIndex))
                {
                    consecutiveNotes.Add(noteIndex++);
                }

                lines.Add(consecutiveNotes);
            }

            return lines;
        }
    }
}
