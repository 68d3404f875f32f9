/*
 * Keeps an editable review of symbol mappings, with fixed initial copies of the confirmed and
 * legacy mappings beside working copies that take the edits. BuildChangeSet compares the two sets
 * of copies to produce the changes. Keys compare case-insensitively and are trimmed on input, so
 * "a" and " A " address the same source symbol.
 */
namespace RecceNotesPcViewerEditor;

internal sealed class RecceNotebookSymbolReviewSession
{
    private readonly Dictionary<string, string> _initialConfirmed;
    private readonly Dictionary<string, string> _workingConfirmed;
    private readonly Dictionary<string, string> _initialLegacy;
    private readonly Dictionary<string, string> _workingLegacy;

    internal RecceNotebookSymbolReviewSession(RecceNotebookSymbolMappingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Copying with a case-insensitive comparer throws if the given confirmed mappings hold two
        // keys differing only by case.
        _initialConfirmed = new Dictionary<string, string>(state.ConfirmedMappings, StringComparer.OrdinalIgnoreCase);
        _workingConfirmed = new Dictionary<string, string>(_initialConfirmed, StringComparer.OrdinalIgnoreCase);
        // Duplicate legacy entries for one source symbol collapse to the last one listed.
        _initialLegacy = state.LegacyMappings.GroupBy(item => item.SourceSymbolId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().LocalSymbolId, StringComparer.OrdinalIgnoreCase);
        _workingLegacy = new Dictionary<string, string>(_initialLegacy, StringComparer.OrdinalIgnoreCase);
    }

    internal IReadOnlyDictionary<string, string> ConfirmedMappings => _workingConfirmed;
    internal IReadOnlyDictionary<string, string> LegacyMappings => _workingLegacy;
    internal bool HasPendingChanges => BuildChangeSet().HasChanges;

    internal void Select(string sourceSymbolId, string localSymbolId)
    {
        if (string.IsNullOrWhiteSpace(sourceSymbolId) || string.IsNullOrWhiteSpace(localSymbolId))
        {
            return;
        }

        var source = sourceSymbolId.Trim();
        _workingConfirmed[source] = localSymbolId.Trim();
        // Choosing a confirmed mapping drops any legacy mapping for that source, which
        // BuildChangeSet then reports as a legacy deletion.
        _workingLegacy.Remove(source);
    }

    internal void RemoveConfirmed(string sourceSymbolId)
    {
        if (!string.IsNullOrWhiteSpace(sourceSymbolId))
        {
            _workingConfirmed.Remove(sourceSymbolId.Trim());
        }
    }

    internal void RemoveLegacy(string sourceSymbolId)
    {
        if (!string.IsNullOrWhiteSpace(sourceSymbolId))
        {
            _workingLegacy.Remove(sourceSymbolId.Trim());
        }
    }

    internal void Undo(string sourceSymbolId)
    {
        if (string.IsNullOrWhiteSpace(sourceSymbolId))
        {
            return;
        }
        var source = sourceSymbolId.Trim();
        // Returns one source to its initial state in both maps, re-adding or removing entries as
        // needed.
        if (_initialConfirmed.TryGetValue(source, out var confirmed)) { _workingConfirmed[source] = confirmed; }
        else { _workingConfirmed.Remove(source); }
        if (_initialLegacy.TryGetValue(source, out var legacy)) { _workingLegacy[source] = legacy; }
        else { _workingLegacy.Remove(source); }
    }

    internal void ResetAll()
    {
        // Unlike Undo, this empties both working maps instead of restoring them, so the next
        // change set reports every initial key as deleted.
        _workingConfirmed.Clear();
        _workingLegacy.Clear();
    }

    internal RecceNotebookSymbolMappingChangeSet BuildChangeSet()
    {
        // Only new or changed confirmed mappings are kept. With initial {A: x}, selecting ("a",
        // "X") keeps the stored key A and compares x to X without case, so nothing is reported.
        var mappings = _workingConfirmed
            .Where(pair => !_initialConfirmed.TryGetValue(pair.Key, out var old) || !old.Equals(pair.Value, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var deletedConfirmed = _initialConfirmed.Keys.Where(key => !_workingConfirmed.ContainsKey(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var deletedLegacy = _initialLegacy.Keys.Where(key => !_workingLegacy.ContainsKey(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new RecceNotebookSymbolMappingChangeSet(mappings, deletedConfirmed, deletedLegacy);
    }
}
