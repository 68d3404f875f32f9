/*
 * Chooses how an imported project's editor state is normalized from its package manifest, and
 * passes normalization work to other services. The manifest's schema and payload contract are
 * checked first, then the source app name, and anything unrecognized keeps editor draft state.
 * NormalizeStateForImport maps each mode to one of two normalizers.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class ProjectLoadService
{
    public static JsonObject NormalizeReccePackPayloadForCurrentEditor(
        JsonObject payload,
        RecceProjectImportStateMode stateMode = RecceProjectImportStateMode.PreserveEditorDraftState)
    {
        return RecceProjectPayloadValidationService.NormalizePayloadForEditor(payload, stateMode);
    }

    /// <summary>
    /// A null manifest makes every check fail, so it reaches the empty-app case and keeps draft
    /// state.
    /// </summary>
    internal static RecceProjectImportStateMode ResolveStateModeFromManifest(ReccePackManifest? manifest)
    {
        if (string.Equals(manifest?.SchemaVersion, "recce-notes-android-baseline-2", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(manifest?.PayloadContract?.Kind, "android-definitive-baseline", StringComparison.OrdinalIgnoreCase) &&
            manifest?.PayloadContract?.Version == ReccePackageContractService.AndroidContractVersion)
        {
            return RecceProjectImportStateMode.CleanAndroidBase;
        }

        if (string.Equals(manifest?.SchemaVersion, "recce-notes-editor-document-1", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(manifest?.PayloadContract?.Kind, "recce-editor-document", StringComparison.OrdinalIgnoreCase))
        {
            return RecceProjectImportStateMode.PreserveEditorDraftState;
        }

        var app = (manifest?.Source?.App ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(app))
        {
            return RecceProjectImportStateMode.PreserveEditorDraftState;
        }

        // Editor names are tested before Android names, so "RecceNotes Editor" keeps draft state
        // while "RecceNotes Android" becomes CleanAndroidBase.
        if (app.Contains("editor", StringComparison.OrdinalIgnoreCase) ||
            app.Contains("pcviewer", StringComparison.OrdinalIgnoreCase))
        {
            return RecceProjectImportStateMode.PreserveEditorDraftState;
        }

        if (app.Contains("android", StringComparison.OrdinalIgnoreCase) ||
            app.Contains("reccenotes", StringComparison.OrdinalIgnoreCase))
        {
            return RecceProjectImportStateMode.CleanAndroidBase;
        }

        return RecceProjectImportStateMode.PreserveEditorDraftState;
    }

    /// <summary>
    /// Every mode other than CleanAndroidBase, including PreserveEditorDraftState, uses the
    /// deleted-notes normalizer.
    /// </summary>
    private static JsonObject NormalizeStateForImport(JsonObject project, RecceProjectImportStateMode stateMode)
    {
        return stateMode switch
        {
            RecceProjectImportStateMode.CleanAndroidBase => RecceAndroidDeleteStateAdapter.NormalizeAndroidCleanBaseForEditor(project),
            _ => RecceAndroidDeleteStateAdapter.NormalizeAndroidDeletedNotesForEditor(project)
        };
    }

    private static bool TryFindRecceProjectNode(JsonObject node, out JsonObject project)
    {
        return ProjectNodeDiscoveryService.TryFindProjectNode(node, out project);
    }

    private static bool TryBuildProjectFromObject(JsonObject node, out JsonObject project)
    {
        return ProjectNodeDiscoveryService.TryBuildProjectFromObject(node, out project);
    }
}
