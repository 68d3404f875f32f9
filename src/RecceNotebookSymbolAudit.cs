/*
 * Wraps a list of symbol audit items and exposes views of it grouped by audit state. Each view
 * property filters Items again on every access and returns a new list, so callers should cache the
 * result when they use it repeatedly. Empty is one shared instance with no items.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace RecceNotesPcViewerEditor;

public sealed class RecceNotebookSymbolAudit
{
    /// <summary>
    /// The list is stored as passed, not copied.
    /// </summary>
    public RecceNotebookSymbolAudit(IReadOnlyList<RecceNotebookSymbolAuditItem> items) => Items = items;
    public IReadOnlyList<RecceNotebookSymbolAuditItem> Items { get; }
    public IReadOnlyList<RecceNotebookSymbolAuditItem> ExactMatches => Filter(RecceNotebookSymbolAuditState.ExactMatch);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> IdentityConflicts => Filter(RecceNotebookSymbolAuditState.IdentityConflict);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> EmbeddedOriginals => Filter(RecceNotebookSymbolAuditState.EmbeddedOriginal);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> CandidateUnique => Filter(RecceNotebookSymbolAuditState.CandidateUnique);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> Ambiguous => Filter(RecceNotebookSymbolAuditState.Ambiguous);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> Missing => Filter(RecceNotebookSymbolAuditState.Missing);
    public IReadOnlyList<RecceNotebookSymbolAuditItem> ConfirmedMappings => Filter(RecceNotebookSymbolAuditState.ConfirmedMapping);
    /// <summary>
    /// Counts as found only exact matches, embedded originals and confirmed mappings. Conflicts,
    /// unique candidates, ambiguous and missing items are left out.
    /// </summary>
    public IReadOnlyList<RecceNotebookSymbolAuditItem> Found => Items.Where(item => item.State is RecceNotebookSymbolAuditState.ExactMatch or RecceNotebookSymbolAuditState.EmbeddedOriginal or RecceNotebookSymbolAuditState.ConfirmedMapping).ToList();
    private IReadOnlyList<RecceNotebookSymbolAuditItem> Filter(RecceNotebookSymbolAuditState state) => Items.Where(item => item.State == state).ToList();
    public static RecceNotebookSymbolAudit Empty { get; } = new([]);
}
