/*
 * Turns player actions into small anonymous command objects, each with a command name and its
 * arguments. Each is handed to the delegate supplied at construction, which does the actual
 * posting to the web view.
 */
namespace RecceNotesPcViewerEditor;

internal sealed class RecceVideoWebViewCommandService
{
    private readonly Action<object> _postCommand;

    public RecceVideoWebViewCommandService(Action<object> postCommand)
    {
        _postCommand = postCommand;
    }

    public void LoadVideo(string url, string fileName, int rotationDegrees, bool muted)
        => _postCommand(new { command = "loadVideo", url, fileName, rotationDegrees, muted });

    /// <summary>
    /// A null text is sent as an empty string.
    /// </summary>
    public void SetOverlay(string text, bool visible)
        => _postCommand(new { command = "overlay", text = text ?? string.Empty, visible });

    public void Pause()
        => _postCommand(new { command = "pause" });

    public void Play()
        => _postCommand(new { command = "play" });

    /// <summary>
    /// The target position is sent under the key timeMs.
    /// </summary>
    public void Seek(long targetMs)
        => _postCommand(new { command = "seek", timeMs = targetMs });

    public void Refresh()
        => _postCommand(new { command = "refresh" });

    public void SetRate(double rate)
        => _postCommand(new { command = "rate", rate });

    public void SetRotation(int rotationDegrees)
        => _postCommand(new { command = "rotation", rotationDegrees });

    public void SetMute(bool muted)
        => _postCommand(new { command = "mute", muted });
}
