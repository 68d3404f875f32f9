using System.Windows.Media;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The elements of a notebook note. The names are the JSON keys of a presentation layout.
/// </summary>
public enum RecceNotebookElement
{
    Start,
    StartSymbol,
    Finish,
    FinishSymbol,
    Distance,
    Grade,
    Suffix1,
    Suffix2,
    Suffix3,
    AdditionalText
}

public enum RecceNotebookLane
{
    Top,
    Middle,
    Bottom
}

public enum RecceNotebookHorizontalAlign
{
    Start,
    Center,
    End
}

/// <summary>
/// Flow places an element in its column; Anchored places it at AnchorX/AnchorY of the note slot.
/// </summary>
public enum RecceNotebookPlacementMode
{
    Flow,
    Anchored
}

public enum RecceNotebookOrientation
{
    Portrait,
    Landscape
}

public enum RecceNotebookPaperSize
{
    A4,
    A5
}

/// <summary>
/// LocalProfile rounds each distance to the rounding step; Recorded prints it as the tablet stored it.
/// </summary>
public enum RecceNotebookDistanceSource
{
    LocalProfile,
    Recorded
}

public sealed record RecceNotebookTemplateItem(
    int Column,
    RecceNotebookLane Lane,
    double Scale,
    Color Color,
    bool Bold,
    RecceNotebookHorizontalAlign Align,
    bool DistanceOnPreviousLine,
    RecceNotebookPlacementMode PlacementMode,
    int Order,
    double VerticalOffset,
    double SpacingBefore,
    double SpacingAfter,
    double AnchorX,
    double AnchorY,
    double ScalePercent);

/// <summary>
/// A symbol of a note. PathData is a stroked path in a 0..1000 box; FallbackText is shown when
/// there is no drawing.
/// </summary>
public sealed record RecceNotebookSymbolReference(
    string SourceId,
    string DisplayLabel,
    string FallbackText,
    string PathData,
    string Color,
    int AnnotationIndex,
    bool HasDrawing);

/// <summary>
/// One note as the notebook prints it. Kind is START, FINISH or NOTE.
/// </summary>
public sealed record RecceNotebookNote(
    string Id,
    int Order,
    string Kind,
    decimal PartialDistance,
    bool ShowDistance,
    string DirectionGrade,
    string Suffix1,
    string Suffix2,
    string Suffix3,
    string AdditionalText,
    IReadOnlyList<RecceNotebookSymbolReference> Symbols,
    bool NotebookPreviousLine)
{
    public bool IsStart => Kind.Equals("START", StringComparison.OrdinalIgnoreCase);
    public bool IsFinish => Kind.Equals("FINISH", StringComparison.OrdinalIgnoreCase);
}

public sealed record RecceNotebookDistanceCell(string NoteId, decimal Distance);

/// <summary>
/// One printed line: up to three notes side by side, each with its distance cell.
/// </summary>
public sealed record RecceNotebookVisualRow(
    int LineIndex,
    int FirstNoteIndex,
    RecceNotebookNote First,
    RecceNotebookNote? Second,
    RecceNotebookDistanceCell? FirstDistance,
    RecceNotebookDistanceCell? SecondDistance = null,
    RecceNotebookNote? Third = null,
    RecceNotebookDistanceCell? ThirdDistance = null)
{
    public IEnumerable<(RecceNotebookNote Note, RecceNotebookDistanceCell? Distance)> Slots()
    {
        yield return (First, FirstDistance);
        if (Second != null) yield return (Second, SecondDistance);
        if (Third != null) yield return (Third, ThirdDistance);
    }
}

/// <summary>
/// The read-only input of the notebook: the selected stage's active notes and the active profile.
/// </summary>
public sealed record RecceNotebookSourceSnapshot(
    string ProfileKey,
    string SourceScopeKey,
    string SourceScopeLabel,
    string CompositionScopeKey,
    string ProfileName,
    RecceNotebookPresentationLayout PresentationLayout,
    string RallyName,
    string ClassificationName,
    string SourceRole,
    string StartLabelText,
    string EndLabelText,
    string SourceVersion,
    int ProfileDistanceIncrementMeters,
    IReadOnlyList<RecceNotebookNote> Notes,
    IReadOnlyDictionary<string, RecceSymbolDefinition> ProfileSymbols)
{
    public string ClassificationNumber { get; init; } = string.Empty;
    public string ClassificationDate { get; init; } = string.Empty;
    public string ClassificationTime { get; init; } = string.Empty;
    public string ClassificationLocation { get; init; } = string.Empty;
}

/// <summary>
/// The local notebook settings of one profile and stage. TemplateItems holds only the elements
/// changed locally; TemplateFor falls back to the presentation layout. CompiledNoteIds is null
/// while nothing is stored locally: the notes' own notebookPreviousLine flags then stand for it.
/// </summary>
public sealed record RecceNotebookSettings(RecceNotebookPresentationLayout PresentationLayout)
{
    public RecceNotebookPaperSize PaperSize { get; init; } = RecceNotebookPaperSize.A4;
    public RecceNotebookOrientation Orientation { get; init; } = RecceNotebookOrientation.Portrait;
    public int MaximumNotesPerLine { get; init; } = 2;
    public int RowsPerPage { get; init; } = 6;
    public RecceNotebookWritingPreset WritingPreset { get; init; } = RecceNotebookWritingPreset.Classic;
    public RecceNotebookDistanceSource DistanceSource { get; init; } = RecceNotebookDistanceSource.LocalProfile;
    public int DistanceRoundingMeters { get; init; } = 1;
    public bool ShowStart { get; init; } = true;
    public bool ShowStartSymbol { get; init; } = true;
    public bool ShowFinish { get; init; } = true;
    public bool ShowFinishSymbol { get; init; } = true;
    public bool ShowGrade { get; init; } = true;
    public bool ShowDistance { get; init; } = true;
    public bool ShowSuffix1 { get; init; } = true;
    public bool ShowSuffix2 { get; init; } = true;
    public bool ShowSuffix3 { get; init; } = true;
    public IReadOnlySet<string>? CompiledNoteIds { get; init; }
    public IReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem> TemplateItems { get; init; } = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>();

    public RecceNotebookTemplateItem TemplateFor(RecceNotebookElement element) =>
        TemplateItems.TryGetValue(element, out var item) ? item : PresentationLayout.Items[element];
}

public sealed record RecceNotebookSymbolAuditItem(
    string SourceSymbolId,
    string DisplayLabel,
    RecceNotebookSymbolAuditState State,
    string LocalSymbolId,
    IReadOnlyList<string> CandidateSymbolIds);

public sealed record RecceNotebookLegacySymbolMapping(string SourceSymbolId, string LocalSymbolId);

/// <summary>
/// Symbol mappings stored locally for one profile and source: ConfirmedMappings maps a source
/// symbol id to a local profile symbol id.
/// </summary>
public sealed record RecceNotebookSymbolMappingState(
    IReadOnlyDictionary<string, string> ConfirmedMappings,
    IReadOnlyList<RecceNotebookLegacySymbolMapping> LegacyMappings);

public sealed record RecceNotebookSymbolMappingChangeSet(
    IReadOnlyDictionary<string, string> Mappings,
    IReadOnlySet<string> DeletedConfirmed,
    IReadOnlySet<string> DeletedLegacy)
{
    public bool HasChanges => Mappings.Count > 0 || DeletedConfirmed.Count > 0 || DeletedLegacy.Count > 0;
}

/// <summary>
/// A composed notebook: the source, the settings it was composed with, the symbol audit and the
/// sheets (RowsPerPage rows each). There is always at least one sheet.
/// </summary>
public sealed class RecceNotebookDocument
{
    public RecceNotebookDocument(RecceNotebookSourceSnapshot source, RecceNotebookSettings settings, RecceNotebookSymbolAudit audit, IReadOnlyList<IReadOnlyList<RecceNotebookVisualRow>> sheets)
    {
        Source = source;
        Settings = settings;
        Audit = audit;
        Sheets = sheets.Count == 0 ? [[]] : sheets;
    }

    public RecceNotebookSourceSnapshot Source { get; }
    public RecceNotebookSettings Settings { get; }
    public RecceNotebookSymbolAudit Audit { get; }
    public IReadOnlyList<IReadOnlyList<RecceNotebookVisualRow>> Sheets { get; }
    public int TotalPages => Sheets.Count;
}
