/*
 * Converts between one combined direction-plus-grade string and its separate direction and grade
 * parts, all trimmed and upper-cased. Combine concatenates the two parts. SplitForSave reverses
 * this, first keeping the existing parts when they still match. Failing that, it splits by a known
 * direction prefix, an arrow prefix, the first digit, or a single-letter direction of D, E, L or
 * R.
 */
using System;

namespace RecceNotesPcViewerEditor;

internal static class DirectionGradeSerializationService
{
    internal static string Combine(string? direction, string? grade)
    {
        direction = Normalize(direction);
        grade = Normalize(grade);
        if (string.IsNullOrWhiteSpace(direction)) return grade;
        if (string.IsNullOrWhiteSpace(grade)) return direction;
        // Avoids doubling a grade already present: direction "L3" with grade "3" gives "L3", not
        // "L33".
        if (direction.EndsWith(grade, StringComparison.OrdinalIgnoreCase)) return direction;
        return Normalize(direction + grade);
    }

    internal static (string Direction, string Grade) SplitForSave(string? value, string? existingDirection = null, string? existingGrade = null)
    {
        var composed = Normalize(value);
        if (string.IsNullOrWhiteSpace(composed)) return (string.Empty, string.Empty);

        var normalizedDirection = Normalize(existingDirection);
        var normalizedGrade = Normalize(existingGrade);
        var existingComposed = Combine(normalizedDirection, normalizedGrade);
        // Unchanged input keeps the stored split exactly, even where the rules below would split
        // it differently.
        if (!string.IsNullOrWhiteSpace(existingComposed) && composed.Equals(existingComposed, StringComparison.OrdinalIgnoreCase))
        {
            return (normalizedDirection, normalizedGrade);
        }

        if (!string.IsNullOrWhiteSpace(normalizedDirection) && composed.StartsWith(normalizedDirection, StringComparison.OrdinalIgnoreCase))
        {
            // The known direction is kept and the rest becomes the grade: existing direction "HR"
            // with input "HR4" gives ("HR", "4").
            return (normalizedDirection, composed[normalizedDirection.Length..].Trim());
        }

        if (composed.StartsWith("↑", StringComparison.OrdinalIgnoreCase))
        {
            return ("↑", composed.Length > 1 ? composed[1..].Trim() : string.Empty);
        }

        // The first digit marks where the grade begins: "R5" splits into ("R", "5"), while a
        // leading digit such as "5" makes the whole value grade.
        var numberIndex = composed.IndexOfAny("0123456789".ToCharArray());
        if (numberIndex == 0)
        {
            return (string.Empty, composed);
        }
        if (numberIndex > 0)
        {
            return (composed[..numberIndex], composed[numberIndex..]);
        }

        // From here on the value contains no digits.
        if (composed.Length == 1 && !IsSingleCharacterDirection(composed))
        {
            return (string.Empty, composed);
        }

        // "LX" gives ("L", "X"), but "XL" goes on to the later checks.
        if (composed.Length > 1)
        {
            var prefix = composed[..1];
            if (IsSingleCharacterDirection(prefix))
            {
                return (prefix, composed[1..]);
            }
        }

        if (composed.Length == 1 && IsSingleCharacterDirection(composed))
        {
            return (composed, string.Empty);
        }

        // With existing grade "K" and no existing direction, input "HK" gives ("H", "K").
        if (!string.IsNullOrWhiteSpace(normalizedGrade) && composed.EndsWith(normalizedGrade, StringComparison.OrdinalIgnoreCase) && composed.Length > normalizedGrade.Length)
        {
            return (composed[..^normalizedGrade.Length].Trim(), normalizedGrade);
        }

        return (composed, string.Empty);
    }

    private static bool IsSingleCharacterDirection(string value)
    {
        return value.Equals("D", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("E", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("L", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("R", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }
}
