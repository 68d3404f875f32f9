using System;
using System.Net.Sockets;

namespace RecceNotesPcViewerEditor;

internal static partial class RecceDialogTextService
{
    internal static string RecceConnectImportSucceeded()
        => "Ficheiro recebido da RecceNotes, validado e carregado para revisão.";

    internal static string RecceConnectReceiverStartFailed(SocketException error)
        => "Não foi possível iniciar a recepção da RecceNotes.\n\n" +
           "Confirme se a porta 8765 está livre e permitida na firewall do Windows.\n\n" +
           $"Detalhe: {error.Message}";

    internal static string RecceConnectImportFailed(Exception error)
        => "Não foi possível receber ou abrir o ficheiro da RecceNotes.\n\n" +
           $"Detalhe: {error.Message}";
}
