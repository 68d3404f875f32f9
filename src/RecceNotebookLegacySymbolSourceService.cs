/*
 * Returns a symbol only when the trimmed text equals, ignoring case, one of its aliases and no
 * symbol with a different id also matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RecceNotesPcViewerEditor
{
    /// <summary>
    /// Resolves a Notebook annotation text to a single symbol of the selected source
    /// by matching its id, abbreviation, name, fallback text or display label.
    /// </summary>
    internal static class RecceNotebookLegacySymbolSourceService
    {
        internal static RecceSymbolDefinition? ResolveUnique(
            string annotationText,
            IEnumerable<RecceSymbolDefinition> sourceSymbols)
        {
            ArgumentNullException.ThrowIfNull(sourceSymbols);

            // Null text counts as empty, so null or blank input returns null instead of throwing.
            string value = (annotationText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Entries sharing an id, ignoring case, count once, and Take(2) stops scanning once a
            // second distinct id shows ambiguity.
            List<RecceSymbolDefinition> aliasMatches = sourceSymbols
                .Where(symbol => MatchesAlias(symbol, value))
                .DistinctBy(symbol => symbol.Id, StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToList();
            // Both zero and two matches give null, for example text that equals one symbol's name
            // and another's abbreviation.
            return aliasMatches.Count == 1 ? aliasMatches[0] : null;
        }

        private static bool MatchesAlias(RecceSymbolDefinition symbol, string value)
        {
            return symbol.Id.Equals(value, StringComparison.OrdinalIgnoreCase)
                || symbol.Abbreviation.Equals(value, StringComparison.OrdinalIgnoreCase)
                || symbol.Name.Equals(value, StringComparison.OrdinalIgnoreCase)
                || symbol.FallbackText.Equals(value, StringComparison.OrdinalIgnoreCase)
                || symbol.DisplayLabel.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
