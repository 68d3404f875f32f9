using System;

namespace RecceNotesPcViewerEditor;

internal static partial class RecceDialogTextService
{
    internal static string ProjectAlreadyOpen()
        => "Este ficheiro já está aberto no RecceEditor.";

    internal static string ReccePackManifestReadFailed(Exception error)
        => "Não foi possível ler o ficheiro Recce.\n\n" +
           "Confirme se é um ficheiro .recce ou .reccepack válido.\n\n" +
           $"Detalhe: {error.Message}";

    internal static string ReccePackQrTokenInfo()
        => "Este ficheiro Recce está protegido pelo código QR de uma sessão RecceConnect e não tem código de abertura manual.\n\n" +
           "Use Receber da RecceNotes para o transferir a partir do tablet.";

    internal static string ReccePackOpened(string format, int version)
        => "Ficheiro Recce aberto e validado com sucesso.\n\n" +
           $"Formato: {format} · versão {version}";

    internal static string ReccePackOpenFailed(Exception error)
        => "Não foi possível abrir o ficheiro Recce.\n\n" +
           "Confirme o código de abertura. Se o código estiver correcto, o ficheiro pode estar danificado ou não ser compatível com o RecceEditor.\n\n" +
           "O projecto actual não foi alterado.\n\n" +
           $"Detalhe: {error.Message}";

    internal static string LegacyJsonOpenFailed(Exception error)
        => "Não foi possível abrir o projecto JSON.\n\n" +
           "O projecto actual não foi alterado.\n\n" +
           $"Detalhe: {error.Message}";

    internal static string NoProjectLoaded()
        => "Não existe nenhum projecto carregado.";

    internal static string NoCurrentFileForDirectSave()
        => "Este projecto não tem um ficheiro .recce associado onde gravar por cima.\n\n" +
           "Use Guardar Como para criar um ficheiro Recce.";

    internal static string CurrentFileCannotBeSaveTarget()
        => "O ficheiro escolhido é o ficheiro que está aberto.";

    internal static string CurrentFileSaveWarning(bool finalizeChanges)
        => finalizeChanges
            ? "Vai guardar por cima do ficheiro Recce actual e fechar este ciclo de revisão.\n\n" +
              "As notas suprimidas deixam de aparecer no ficheiro guardado e os estados de modificação serão limpos.\n\n" +
              "Guardar agora?"
            : "Vai guardar um rascunho por cima do ficheiro Recce actual.\n\n" +
              "As notas suprimidas e os estados de modificação são mantidos para continuar a revisão.\n\n" +
              "Guardar agora?";

    internal static string SaveFailed(Exception error)
        => "Não foi possível guardar o projecto. O ficheiro existente não foi substituído.\n\n" +
           $"Detalhe: {error.Message}";

    internal static string UnsavedChangesPrompt()
        => "Existem alterações por guardar.\n\n" +
           "Sim: guardar e sair.\nNão: sair sem guardar.\nCancelar: continuar no RecceEditor.";

    internal static string UnsavedProjectReplacementPrompt(string actionDescription)
        => $"Existem alterações por guardar no projecto actual.\n\nAntes de {actionDescription}:\n\n" +
           "Sim: guardar as alterações.\nNão: descartar as alterações.\nCancelar: voltar ao projecto actual.";
}
