/*
 * Applies one field edit to a NoteRow, normalizing the input and returning Unchanged, Changed or
 * Invalid. None of these methods writes JSON, logs or refreshes views, so committing a Changed
 * result is left to the caller. A row that cannot be edited always yields Unchanged.
 */
namespace RecceNotesPcViewerEditor;

internal sealed class RecceNoteEditingController
{
    internal RecceNoteEditResult ApplyDistance(NoteRow row, decimal meters)
    {
        if (!row.CanEditNote)
        {
            return RecceNoteEditResult.Unchanged;
        }

        // Negative input is clamped to zero, so -3 becomes 0 and returns Unchanged when the raw
        // distance is already 0.
        meters = Math.Max(0m, meters);
        var oldValue = row.RawPartialDistance;
        if (oldValue == meters)
        {
            return RecceNoteEditResult.Unchanged;
        }

        row.PartialDistance = meters;
        // The raw value is read again after the setter, so an assignment that leaves it as it was
        // still reports Unchanged.
        return row.RawPartialDistance == oldValue ? RecceNoteEditResult.Unchanged : RecceNoteEditResult.Changed;
    }

    internal RecceNoteEditResult ApplyDirectionGrade(
        NoteRow row,
        string? value,
        IEnumerable<string> allowedValues)
    {
        if (!row.CanEditNote)
        {
            return RecceNoteEditResult.Unchanged;
        }

        // Input such as " l3 " becomes "L3" before the checks below.
        var cleaned = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            // A blank entry clears the grade, but it only counts as a change when the stored raw
            // grade was not already blank.
            if (string.IsNullOrWhiteSpace(row.RawDirectionGradeForSave))
            {
                return RecceNoteEditResult.Unchanged;
            }

            row.DirectionGrade = string.Empty;
            return RecceNoteEditResult.Changed;
        }

        if (!allowedValues.Any(choice => choice.Equals(cleaned, StringComparison.OrdinalIgnoreCase)))
        {
            return RecceNoteEditResult.Invalid;
        }

        if (string.Equals(row.DirectionGrade?.Trim(), cleaned, StringComparison.OrdinalIgnoreCase))
        {
            return RecceNoteEditResult.Unchanged;
        }

        row.DirectionGrade = cleaned;
        return RecceNoteEditResult.Changed;
    }

    internal RecceNoteEditResult ApplyAnnotation(NoteRow row, int annotationIndex, string? value)
    {
        if (!row.CanEditNote)
        {
            return RecceNoteEditResult.Unchanged;
        }

        var cleaned = (value ?? string.Empty).Trim();
        // Indexes outside 1 to 3 read as empty, so a blank value there returns Unchanged, while
        // any other value reaches the switch below and returns Invalid.
        var currentValue = annotationIndex switch
        {
            1 => row.Annotation1EditText,
            2 => row.Annotation2EditText,
            3 => row.Annotation3EditText,
            _ => string.Empty
        };
        if (string.Equals((currentValue ?? string.Empty).Trim(), cleaned, StringComparison.Ordinal))
        {
            return RecceNoteEditResult.Unchanged;
        }

        switch (annotationIndex)
        {
            case 1:
                row.Annotation1EditText = cleaned;
                break;
            case 2:
                row.Annotation2EditText = cleaned;
                break;
            case 3:
                row.Annotation3EditText = cleaned;
                break;
            default:
                return RecceNoteEditResult.Invalid;
        }

        return RecceNoteEditResult.Changed;
    }
}
