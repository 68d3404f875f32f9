namespace RecceNotesPcViewerEditor;

/// <summary>
/// A line of the symbol review dialog: one source symbol and what it is mapped to now.
/// </summary>
internal sealed record RecceNotebookSymbolReviewRow(string SourceSymbolId, string Text, string SuggestedLocalSymbolId);

/// <summary>
/// The notebook page's rules that need no window: the sample notes of the template preview, the
/// audit's groups and the lines of the symbol review.
/// </summary>
internal static class RecceNotebookEditorPageService
{
    /// <summary>
    /// The stage's START, first note and FINISH; null when the stage lacks one of them.
    /// </summary>
    internal static (RecceNotebookNote Start, RecceNotebookNote Note, RecceNotebookNote Finish)? PreviewNotes(IEnumerable<RecceNotebookNote> notes)
    {
        var list = notes.ToList();
        var start = list.FirstOrDefault(note => note.IsStart);
        var note = list.FirstOrDefault(note => !note.IsStart && !note.IsFinish);
        var finish = list.FirstOrDefault(note => note.IsFinish);
        return start == null || note == null || finish == null ? null : (start, note, finish);
    }

    private static string StateText(RecceNotebookSymbolAuditState state) => state switch
    {
        RecceNotebookSymbolAuditState.ExactMatch => "Correspondência exacta",
        RecceNotebookSymbolAuditState.IdentityConflict => "Conflito de identidade",
        RecceNotebookSymbolAuditState.EmbeddedOriginal => "Desenho original",
        RecceNotebookSymbolAuditState.CandidateUnique => "Candidato único",
        RecceNotebookSymbolAuditState.Ambiguous => "Ambíguo",
        RecceNotebookSymbolAuditState.Missing => "Em falta",
        _ => "Associação confirmada"
    };

    internal static IReadOnlyList<(string Label, int Count)> AuditGroups(RecceNotebookSymbolAudit audit) =>
        Enum.GetValues<RecceNotebookSymbolAuditState>()
            .Select(state => (StateText(state), audit.Items.Count(item => item.State == state)))
            .ToList();

    /// <summary>
    /// Every audited symbol of the stage, then each stored or working mapping of a symbol the stage
    /// does not use, so it can still be removed or undone. The suggestion is the working mapping,
    /// else the audit's unique candidate.
    /// </summary>
    internal static IReadOnlyList<RecceNotebookSymbolReviewRow> ReviewRows(RecceNotebookSymbolAudit audit, RecceNotebookSymbolMappingState stored, RecceNotebookSymbolReviewSession session)
    {
        var rows = new List<RecceNotebookSymbolReviewRow>();
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        RecceNotebookSymbolReviewRow Row(string sourceId, string label, string suggestion)
        {
            session.ConfirmedMappings.TryGetValue(sourceId, out var confirmed);
            session.LegacyMappings.TryGetValue(sourceId, out var legacy);
            var text = label
                + (confirmed == null ? string.Empty : " → " + confirmed)
                + (legacy == null ? string.Empty : " · antiga → " + legacy);
            return new RecceNotebookSymbolReviewRow(sourceId, text, confirmed ?? suggestion);
        }
        foreach (var item in audit.Items.Where(item => listed.Add(item.SourceSymbolId)))
            rows.Add(Row(item.SourceSymbolId, $"{item.DisplayLabel} ({item.SourceSymbolId}) · {StateText(item.State)}", item.LocalSymbolId));
        var mapped = stored.ConfirmedMappings.Keys.Concat(stored.LegacyMappings.Select(item => item.SourceSymbolId))
            .Concat(session.ConfirmedMappings.Keys).Concat(session.LegacyMappings.Keys);
        foreach (var sourceId in mapped.Where(listed.Add).ToList())
            rows.Add(Row(sourceId, $"{sourceId} · fora desta classificativa", string.Empty));
        return rows;
    }
}
