using System.Globalization;

namespace RecceNotesPcViewerEditor;

internal static partial class RecceDialogTextService
{
    internal static string VideoOpenFailed(string detail)
        => "Não foi possível abrir o vídeo em nenhum dos leitores disponíveis." +
           (string.IsNullOrWhiteSpace(detail) ? string.Empty : $"\nDetalhe: {detail}");

    internal static string VideoTimestampSyncApplied(RecceTimestampSyncPlan plan, string startOffsetText)
        => "Vídeo sincronizado por timestamp.\n\n" +
           $"Vídeo: {plan.VideoTimestamp.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)} ({plan.VideoTimestampSource})\n" +
           $"Classificativa: {plan.StageStartTimestamp.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)} ({plan.ReferenceNoteLabel})\n" +
           $"Início no vídeo: {startOffsetText}\n" +
           $"Notas com tempo: {plan.NoteElapsedItems.Count.ToString(CultureInfo.InvariantCulture)}";
}
