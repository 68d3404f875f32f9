using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// What the editor loads: the project node it edits and, for a package, the original envelope and
/// the project's place in it, so a save can write the project back where it was.
/// </summary>
internal sealed record RecceProjectLoadPreparation(
    JsonObject OriginalPayload,
    JsonObject ProjectNode,
    bool IsReccePackage,
    JsonObject? ReccePackOriginalPayload,
    RecceEnvelopeProjectLocation? ReccePackProjectLocation);

internal static class RecceProjectLoadPreparationService
{
    /// <summary>
    /// allowDirectSave is true for a legacy JSON file, which Guardar writes back in place; false
    /// for a package, whose payload is normalised for the editor under the import state mode.
    /// </summary>
    internal static RecceProjectLoadPreparation Prepare(JsonObject node, bool allowDirectSave, RecceProjectImportStateMode importStateMode)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (allowDirectSave)
        {
            return new RecceProjectLoadPreparation(node, LegacyJsonLoadService.Prepare(node).ProjectNode, false, null, null);
        }

        return new RecceProjectLoadPreparation(
            node,
            ProjectLoadService.NormalizeReccePackPayloadForCurrentEditor(node, importStateMode),
            true,
            JsonNodeCloneService.CloneObject(node),
            RecceEnvelopeRoundtripService.CaptureProjectLocation(node));
    }
}
