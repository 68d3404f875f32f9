namespace RecceNotesPcViewerEditor;

/// <summary>
/// The video state line under the player: the open file, with the engine's marker.
/// </summary>
internal static class RecceVideoStateTextService
{
    internal static string BuildVideoFileStateText(string? fileName, RecceVideoEngineKind engine)
    {
        return string.IsNullOrWhiteSpace(fileName)
            ? "Sem vídeo"
            : "Vídeo: " + fileName + RecceVideoEngineStateService.FileStateSuffix(engine);
    }
}
