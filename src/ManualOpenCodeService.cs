/*
 * Reduces free text to at most six digits and shows them as the XXX-XXX code.
 */
namespace RecceNotesPcViewerEditor;

internal static class ManualOpenCodeService
{
    public static string NormalizeDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Only the first six digits are kept, in order; for example "12-34 5678" yields "123456".
        var digits = new char[6];
        var length = 0;
        foreach (var character in value)
        {
            if (!char.IsDigit(character))
            {
                continue;
            }

            digits[length++] = character;
            if (length == digits.Length)
            {
                break;
            }
        }

        return length == 0 ? string.Empty : new string(digits, 0, length);
    }

    public static string FormatForDisplay(string? value)
    {
        var digits = NormalizeDigits(value);
        // Fewer than four digits show without a hyphen, so "12345" becomes "123-45" and "12" stays
        // "12".
        return string.IsNullOrWhiteSpace(digits)
            ? string.Empty
            : digits.Length > 3
                ? digits[..3] + "-" + digits[3..]
                : digits;
    }
}
