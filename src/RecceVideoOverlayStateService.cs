namespace RecceNotesPcViewerEditor;

/// <summary>
/// Remembers what the video note overlay shows, so the 40 ms playback tick redraws it only when
/// the note or its text changes, or when a refresh is forced.
/// </summary>
internal sealed class RecceVideoOverlayStateService
{
    private string _shownKey = Key(null, string.Empty);

    private static string Key(int? rowKey, string text) =>
        rowKey?.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + text;

    /// <summary>
    /// A hidden overlay is the key of no note, so hiding again is skipped until a note shows.
    /// </summary>
    internal bool ShouldRedraw(int? rowKey, string text, bool forceRefresh)
    {
        var key = Key(rowKey, text);
        if (!forceRefresh && string.Equals(key, _shownKey, StringComparison.Ordinal))
        {
            return false;
        }

        _shownKey = key;
        return true;
    }

    internal void Reset() => _shownKey = Key(null, string.Empty);
}
