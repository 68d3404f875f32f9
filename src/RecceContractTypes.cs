using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Recce profile files use the *.profile primary extension with legacy *.json
/// support.
/// </summary>
internal static class RecceProfileFileContract
{
    /// <summary>Primary RecceNotes profile extension.</summary>
    internal const string PrimaryExtension = ".profile";

    /// <summary>Legacy RecceNotes profile extension.</summary>
    internal const string LegacyExtension = ".json";

    /// <summary>
    /// Dialog filter in pipe-separated label|pattern pairs; the primary profile type is listed
    /// first so it is the default selection, then legacy, then all files.
    /// </summary>
    internal const string OpenFileDialogFilter =
        "Perfil RecceNotes (*.profile)|*.profile|Perfil RecceNotes legacy (*.json)|*.json|Todos os ficheiros (*.*)|*.*";
}

/// <summary>
/// Which package contract a loaded project follows, the older editor layout or a versioned
/// contract.
/// </summary>
public enum ReccePackageContractKind
{
    LegacyEditor,
    AndroidBaselineV2,
    EditorDocumentV1
}

/// <summary>
/// How project state is taken on import: keep the editor draft or start from a clean base.
/// </summary>
public enum RecceProjectImportStateMode
{
    PreserveEditorDraftState,
    CleanAndroidBase
}
