using System.Globalization;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Governs automatic note activation without coupling that logic to WPF grid widgets.
/// Once a note has been activated it is not activated again until <see cref="Reset"/> is called.
/// </summary>
internal sealed class RecceActiveNoteController
{
    private string? _lastActiveNoteKey;

    internal void Reset()
    {
        _lastActiveNoteKey = null;
    }

    /// <summary>
    /// Returns true at most once per note while it stays active. Repeated calls for the same RowKey
    /// return false until Reset or a different note is passed.
    /// </summary>
    internal bool TryActivate(
        NoteRow? activeNote,
        bool videoLoaded,
        bool hasVideoSync,
        bool isVideoPlaying,
        bool allowWhenPaused,
        out NoteRow? noteToSelect)
    {
        noteToSelect = null;

        if (!videoLoaded || !hasVideoSync)
        {
            return false;
        }

        if (!isVideoPlaying && !allowWhenPaused)
        {
            return false;
        }

        // A null note leaves the remembered key untouched, so if the same note becomes active
        // again after a gap it is not re-selected.
        if (activeNote is null)
        {
            return false;
        }

        var activeNoteKey = activeNote.RowKey.ToString(CultureInfo.InvariantCulture);
        if (string.Equals(_lastActiveNoteKey, activeNoteKey, StringComparison.Ordinal))
        {
            return false;
        }

        _lastActiveNoteKey = activeNoteKey;
        noteToSelect = activeNote;
        return true;
    }
}
