/*
 * Shows the Windows open or save file dialog modal to the given owner and returns the chosen path,
 * or null on cancel. Opening also offers legacy extensions and all files. Saving proposes a
 * default name and adjusts the chosen path before returning it.
 */
using System.Windows;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

public static class RecceFileDialogService
{
    public static string? PickRecceOpenPath(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var dialog = new OpenFileDialog
        {
            Title = "Abrir ficheiro Recce",
            Filter = "Ficheiro Recce (*.recce)|*.recce|Ficheiro Recce legacy (*.reccepack)|*.reccepack|Projecto JSON legacy (*.json)|*.json|Todos os ficheiros (*.*)|*.*",
            DefaultExt = RecceFileContract.PrimaryExtension
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        return dialog.ShowDialog(owner) == true
            ? dialog.FileName
            : null;
    }

    public static string? PickRecceSavePath(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var dialog = new SaveFileDialog
        {
            Title = "Guardar Como",
            Filter = "Ficheiro Recce (*.recce)|*.recce|Todos os ficheiros (*.*)|*.*",
            DefaultExt = RecceFileContract.PrimaryExtension,
            AddExtension = true,
            FileName = RecceFileContract.BuildDefaultExportFileName()
        };

        return dialog.ShowDialog(owner) == true
            ? RecceFileContract.EnsurePrimaryExportExtension(dialog.FileName)
            : null;
    }
}
