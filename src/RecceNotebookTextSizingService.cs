namespace RecceNotesPcViewerEditor;

/// <summary>
/// Calculadora isolada do tamanho dos textos do modelo. Não tem dependência de WPF visual real,
/// o que permite validar a regra sem abrir uma janela.
/// </summary>
internal static class RecceNotebookTextSizingService
{
    internal static double ResolveElementFontSize(
        double contentHeight,
        double cellHeight,
        double scale,
        bool compact,
        bool isDistance)
    {
        // Zero, negative, NaN or infinite heights fall back to the 8 minimum instead of
        // propagating a bad size.
        if (!double.IsFinite(contentHeight) || contentHeight <= 0d ||
            !double.IsFinite(cellHeight) || cellHeight <= 0d)
        {
            return 8d;
        }

        // O tamanho padrão representa 14% da altura útil, multiplicado pela escala;
        // a distância usa 95% desse valor e o resultado fica limitado a 72% da célula.
        var requestedSize = contentHeight * .140d * Math.Clamp(scale, .35d, 4.50d);
        if (isDistance)
        {
            requestedSize *= .95d;
        }
        // The cell cap is never below 8, so Clamp always gets min <= max even for very short
        // cells.
        var maximumForCell = Math.Max(8d, cellHeight * .720d);
        // Example: content 100, scale 1, distance gives 100 * 0.14 * 0.95 = 13.3; a 15-high cell
        // caps it at 10.8.
        return Math.Clamp(requestedSize, 8d, maximumForCell);
    }

    internal static double FitUntrimmedFontSize(
        double requestedSize,
        double measuredWidth,
        double measuredHeight,
        double availableWidth,
        double availableHeight,
        double minimumSize = 5.5d)
    {
        // Any unusable measurement returns the minimum size instead of dividing by zero or NaN.
        if (!double.IsFinite(requestedSize) || requestedSize <= 0d ||
            !double.IsFinite(measuredWidth) || measuredWidth <= 0d ||
            !double.IsFinite(measuredHeight) || measuredHeight <= 0d ||
            !double.IsFinite(availableWidth) || availableWidth <= 0d ||
            !double.IsFinite(availableHeight) || availableHeight <= 0d)
        {
            return Math.Max(1d, minimumSize);
        }

        // Mantém intacto o tamanho proporcional do template sempre que ele cabe.
        // Quando o texto ultrapassaria o slot, reduz o tamanho na mesma proporção,
        // sem ficar abaixo do mínimo.
        var fittingRatio = Math.Min(1d, Math.Min(availableWidth / measuredWidth, availableHeight / measuredHeight));
        // Example: requested 20, measured 200 wide in 150 available gives ratio 0.75 and 15; the
        // floor is at least 1 even when the minimum is lower.
        return Math.Max(Math.Max(1d, minimumSize), requestedSize * fittingRatio);
    }
}
