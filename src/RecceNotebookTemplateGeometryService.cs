namespace RecceNotesPcViewerEditor;

/// <summary>
/// Funções puras de geometria usadas para ajustar o template ao viewport real.
/// Ela não lê controles diretamente; assim facilita testes e evita efeitos colaterais.
/// </summary>
internal static class RecceNotebookTemplateGeometryService
{
    /// <summary>
    /// Altura útil do template escalada pelo percentual configurado, limitado entre 10% e 100%.
    /// </summary>
    internal static double ScaleHeight(double availableHeight, double scalePercent)
    {
        // Height is floored at 1 before scaling, so zero or negative space still yields a positive
        // size, e.g. 500 at 0.05 gives 500 * 0.10 = 50.
        return Math.Max(1, availableHeight) * Math.Clamp(scalePercent, .10, 1.00);
    }

    /// <summary>
    /// Largura de cada slot de nota sobre o mesmo eixo X, com no máximo três notas por linha.
    /// </summary>
    internal static double SlotWidth(double availableWidth, int maximumNotesPerLine, double gap)
    {
        // The note count is forced to 1 to 3; gaps only sit between notes, e.g. width 920, gap 10,
        // three notes gives (920 - 20) / 3 = 300.
        var noteCount = Math.Clamp(maximumNotesPerLine, 1, 3);
        return Math.Max(1, (availableWidth - Math.Max(0, gap) * (noteCount - 1)) / noteCount);
    }

    /// <summary>
    /// Largura padrão dos cards metric/bearing. Eles ocupam metade do slot, descontado o espaçamento.
    /// </summary>
    internal static double CoreElementWidth(double noteSlotWidth, double gap)
    {
        // Two cards share a slot with one gap between them, e.g. slot 300, gap 10 gives 145.
        return Math.Max(1, (Math.Max(1, noteSlotWidth) - Math.Max(0, gap)) / 2);
    }

    /// <summary>
    /// Limita a largura desejada ao espaço disponível.
    /// </summary>
    internal static double ContentFittedWidth(double desiredWidth, double availableWidth)
    {
        return Math.Clamp(Math.Max(1, desiredWidth), 1, Math.Max(1, availableWidth));
    }

    internal static double FlowElementExtent(double availableHeight)
    {
        return Math.Max(1, availableHeight);
    }

    /// <summary>
    /// Controla a altura dos cards metric/bearing.
    /// O card nunca deve exceder a sua própria largura.
    /// </summary>
    internal static double CoreElementExtent(double availableHeight, double noteSlotWidth, double gap)
    {
        // The card height takes the smaller of the available height and the card width, so with
        // slot 300 and gap 10 a 400-high area still gives 145.
        return Math.Max(1, Math.Min(Math.Max(1, availableHeight), CoreElementWidth(noteSlotWidth, gap)));
    }
}
