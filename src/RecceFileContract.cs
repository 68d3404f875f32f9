namespace RecceNotesPcViewerEditor;

/// <summary>
/// Recce project files use the *.recce primary extension; *.reccepack is the legacy package
/// extension, opened but not written.
/// </summary>
internal static class RecceFileContract
{
    internal const string PrimaryExtension = ".recce";

    internal const string LegacyExtension = ".reccepack";

    /// <summary>Characters that no Windows file name may hold, besides control characters.</summary>
    private const string InvalidFileNameCharacters = "\\/:*?\"<>|";

    /// <summary>Example: "Recce_20260314_0930.recce", from the local time.</summary>
    internal static string BuildDefaultExportFileName()
        => $"Recce_{DateTime.Now:yyyyMMdd_HHmm}{PrimaryExtension}";

    internal static string EnsurePrimaryExportExtension(string path)
        => path.EndsWith(PrimaryExtension, StringComparison.OrdinalIgnoreCase) ? path : path + PrimaryExtension;

    /// <summary>
    /// A name sent by the tablet is only shown: any folder part is dropped, and characters a file
    /// name cannot hold are removed. Blank stays blank, so callers can fall back to another label;
    /// normalising twice gives the same name.
    /// </summary>
    internal static string NormalizeReceivedFileName(string? fileName)
    {
        var name = (fileName ?? string.Empty).Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        return new string(name.Where(c => !char.IsControl(c) && !InvalidFileNameCharacters.Contains(c)).ToArray())
            .Trim();
    }
}
