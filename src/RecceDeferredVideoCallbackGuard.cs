/*
 * Decides whether a deferred video callback may still act on the player it captured. It allows
 * this only while the window is not closing and the VLC engine is active, and only when the
 * captured and current players are the same instance with matching paths.
 */
namespace RecceNotesPcViewerEditor;

internal static class RecceDeferredVideoCallbackGuard
{
    internal static bool CanUseExpectedPlayer<TPlayer>(
        TPlayer? expectedPlayer,
        TPlayer? currentPlayer,
        bool windowIsClosing,
        bool vlcEngineIsActive,
        string? expectedPath,
        string? currentPath)
        where TPlayer : class
    {
        if (windowIsClosing || !vlcEngineIsActive)
            return false;

        if (expectedPlayer == null || currentPlayer == null || !ReferenceEquals(expectedPlayer, currentPlayer))
            return false;

        // The ordinal comparison is case-sensitive, so "A.mp4" against "a.mp4" returns false,
        // while two null paths compare equal and pass.
        return string.Equals(
            expectedPath,
            currentPath,
            StringComparison.Ordinal);
    }
}
