/*
 * Turns the project's JSON root into text with the given options and hands it to the atomic file
 * writer. A null root throws before anything is written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class SaveProjectService
{
    /// <summary>Writes a legacy JSON project in place, atomically.</summary>
    internal static void SaveJsonProject(string path, JsonObject root, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(root);
        AtomicFileReplacementService.WriteAllTextAtomically(path, root.ToJsonString(options));
    }
}
