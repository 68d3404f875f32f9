#nullable enable
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// State and rules of the rally/stage selectors, the info edit locks and the note distances.
/// </summary>
public partial class MainWindow : INoteRowOwner
{
    private JsonObject? _root;
    private ClassificationItem? _currentClassification;
    // The stage on which the pending rally/stage info edits were typed.
    private ClassificationItem? _pendingInfoOwner;
    private RecceEventClassificationIndex? _eventClassificationIndex;
    private bool _loadingUi;
    private bool _loadingRallyStageSelectors;
    private bool _rallyInfoPending;
    private bool _stageInfoPending;
    // Edit locks: false means locked.
    private bool _editNotesEnabled;
    private bool _editRallyEnabled;
    private bool _editStageEnabled;
    private bool _suppressCardSelection;
    // The event-structure page has no view in this version; the field stays null.
    private FrameworkElement? _eventStructurePage;

    internal bool IsNotesEditing => _editNotesEnabled;

    private string StartLabel => _profile.StartLabelText;

    private string EndLabel => _profile.EndLabelText;

    /// <summary>
    /// Running totals of the active notes in order (a suppressed note keeps the total before it).
    /// updateViews refreshes the cards and the file state, syncToMap resends the notes to the map,
    /// writeToClassification writes the stages' summaries (noteCount, hasEnd), and showErrors reports
    /// a failure to the user instead of throwing.
    /// </summary>
    private void RecalculateTotals(bool updateViews = false, bool syncToMap = false, bool writeToClassification = false, bool showErrors = false)
    {
        try
        {
            var total = 0m;
            foreach (var row in _notes.OrderBy(n => n.Order))
            {
                if (!row.IsDeleted)
                    total += Math.Max(0m, row.RawPartialDistance);

                row.TotalDistance = total;
                row.Json["totalDistance"] = CreateNumberNode(total);
            }

            // Every stage is summarised from its JSON notes, so a stage edited before the current
            // one was chosen is not saved with a stale count.
            if (writeToClassification && _root?["classifications"] is JsonArray stages)
            {
                foreach (var stage in stages.OfType<JsonObject>())
                {
                    var active = (stage["notes"] as JsonArray)?.OfType<JsonObject>()
                        .Where(note => !RecceAndroidDeleteStateAdapter.ReadPcDeletedState(note)).ToList() ?? new();
                    stage["noteCount"] = active.Count;
                    stage["hasEnd"] = active.Any(RecceStructuralNotePolicy.IsEnd);
                }
            }
        }
        catch (Exception ex) when (showErrors)
        {
            RecceDiagnosticsService.LogException("Notes / totals", ex);
            MessageBox.Show("Não foi possível recalcular as distâncias totais.\n\n" + ex.Message, "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (updateViews)
        {
            NotesCardList.Items.Refresh();
            UpdateFileState();
        }

        if (syncToMap)
            SendNotesToMap();
    }

    private void ApplyEditLocks()
    {
        var hasStage = _currentClassification != null;
        var rallyReadOnly = !(_editRallyEnabled && hasStage && _currentClassification?.IsOrphan != true);
        var stageReadOnly = !(_editStageEnabled && hasStage);
        foreach (var box in new[] { RallyNameBox, RallyLocationBox, RallyObservationsBox })
            box.IsReadOnly = rallyReadOnly;

        foreach (var box in new[] { StageNameBox, StageNumberBox, StageDateBox, StageTimeBox, StageLocationBox, StageObservationsBox })
            box.IsReadOnly = stageReadOnly;

        UpdateStructuralNoteActionButtonsState();
        NotesCardList.Items.Refresh();
    }

    /// <summary>
    /// Sets a note's partial distance and gives the difference to (or takes it from) the note it
    /// already compensates, else the next active note, capped by that note's distance. The
    /// compensation is recorded against the note's original distance.
    /// </summary>
    internal bool TryApplyDistanceChange(NoteRow row, decimal requestedPartialDistance, bool recalculateTotals)
    {
        var next = FindManualDistanceCompensationTarget(row) ?? FindNextActiveNoteAfter(row);
        var change = DistanceChangeService.CalculatePartialDistanceChange(row.RawPartialDistance, requestedPartialDistance, next?.RawPartialDistance);
        if (change.TargetPartialDistance == row.RawPartialDistance)
            return false;

        row.SetPartialDistanceInternal(change.TargetPartialDistance);
        if (next != null && change.NextPartialDistance is { } nextPartial)
        {
            next.SetPartialDistanceInternal(nextPartial);
            next.MarkModified();
            WriteManualDistanceCompensationMetadata(row, next, row.RawPartialDistance - row.OriginalPartialDistance);
            next.WriteToJson();
        }

        row.WriteToJson();
        _session.MarkNotesDirty();
        if (recalculateTotals)
            RecalculateTotals();

        return true;
    }

    /// <summary>
    /// A note stored without a partial distance shows the GPS distance from the previous active
    /// note. Only the display is filled: the note is not marked modified nor written.
    /// </summary>
    private void PopulateMissingDisplayDistancesFromGpsIfNeeded()
    {
        var changed = false;
        NoteRow? previous = null;
        foreach (var row in _notes.Where(n => !n.IsDeleted).OrderBy(n => n.Order))
        {
            if (previous != null && GetDecimal(row.Json, "partialDistance") == null &&
                TryCalculateGpsDistanceMeters(previous, row, out var distance))
            {
                row.SetPartialDistanceInternal(distance);
                changed = true;
            }

            previous = row;
        }

        if (changed)
            RecalculateTotals();
    }

    /// <summary>Event-structure files have no page in this version: nothing is opened here.</summary>
    private bool OpenEventStructureFile(string path) => false;

    private bool EnsureCanAbandonEventStructure(RecceEventStructureAbandonTarget target) => _eventStructurePage == null;

    private void CloseEventStructurePageCore()
    {
        EventStructurePageHost.Content = null;
        EventStructurePageHost.Visibility = Visibility.Collapsed;
        _eventStructurePage = null;
        MainLayoutGrid.Visibility = Visibility.Visible;
    }

    bool INoteRowOwner.TryApplyDistanceChange(NoteRow row, decimal requestedPartialDistance, bool recalculateTotals) =>
        TryApplyDistanceChange(row, requestedPartialDistance, recalculateTotals);

    decimal INoteRowOwner.ResolveMapDistanceBaseline(NoteRow row) => ResolveMapDistanceBaseline(row);

    string INoteRowOwner.FormatDirectionGradeForDisplay(JsonObject noteJson, string directionGrade) =>
        FormatDirectionGradeForDisplay(noteJson, directionGrade);

    RecceSymbolDefinition? INoteRowOwner.ResolveSingleSymbolForAnnotation(JsonObject noteJson, int annotationIndex, string annotationText) =>
        ResolveSingleSymbolForAnnotation(noteJson, annotationIndex, annotationText);

    JsonObject? INoteRowOwner.FindPacketSymbolSnapshot(string symbolId) => FindPacketSymbolSnapshot(symbolId);
}
