/*
 * Edits the notes of the current classification, held as a JSON "notes" array, and the rows built
 * from it: it sorts and renumbers that array, adds ordinary, START and END notes, suppresses notes
 * and resets them to their original state. Each add handler follows the same path: make sure the
 * array exists, sort it by "order", insert the new object, renumber "order" to match positions,
 * mark the session dirty, reload the classification so `_notes` is rebuilt, then find the new row
 * by id and select it. Suppress and reset go through `_noteStateCommitService`, with callbacks
 * that refresh the list, the cards, the map and the video overlay. Distance from suppressed notes
 * is carried to the next active note by rebuilding the whole carry chain each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RecceNotesPcViewerEditor;

public partial class MainWindow
{
    /// <summary>
    /// Stable sort by the "order" value: entries that are not objects get int.MaxValue and go last,
    /// and equal orders keep their physical position. Example: orders [2, 0, (string node), 0]
    /// become [second, fourth, first, string node]. Objects are read with 0 passed as the fallback.
    /// </summary>
    private static void ReorderNoteArrayByLogicalOrder(JsonArray noteArray)
    {
        // Zero or one entry is already in order.
        if (noteArray.Count <= 1)
        {
            return;
        }

        // ToList materialises the sorted nodes before the array is cleared, so the sort does not
        // read an array that is being changed.
        var orderedNodes = noteArray
            .Select((node, physicalIndex) => new
            {
                Node = node,
                PhysicalIndex = physicalIndex,
                LogicalOrder = node is JsonObject obj ? GetInt(obj, "order", 0) : int.MaxValue
            })
            .OrderBy(item => item.LogicalOrder)
            .ThenBy(item => item.PhysicalIndex)
            .Select(item => item.Node)
            .ToList();

        // A JsonNode can belong to only one parent, so the nodes must be detached by Clear before
        // they can be added back in the new order.
        noteArray.Clear();

        foreach (var node in orderedNodes)
        {
            noteArray.Add(node);
        }
    }

    /// <summary>
    /// Writes each object's index as its "order", so after an insert or append the orders run
    /// 0..n-1 with no gaps or duplicates. Non-object entries keep their slot but get no order.
    /// </summary>
    private static void NormalizeNoteOrders(JsonArray noteArray)
    {
        for (var i = 0; i < noteArray.Count; i++)
        {
            if (noteArray[i] is JsonObject obj)
            {
                obj["order"] = i;
            }
        }
    }

    /// <summary>
    /// Thin forwarders to JsonNodeValueService, so the rest of the partial class can use short
    /// names.
    /// </summary>
    private static JsonObject GetOrCreateObject(JsonObject parent, string propertyName)
    {
        return JsonNodeValueService.GetOrCreateObject(parent, propertyName);
    }


    internal static string GetString(JsonObject obj, string propertyName, string fallback = "")
    {
        return JsonNodeValueService.GetString(obj, propertyName, fallback);
    }

    internal static int GetInt(JsonObject obj, string propertyName, int fallback = 0)
    {
        return JsonNodeValueService.GetInt(obj, propertyName, fallback);
    }

    internal static double? GetDouble(JsonObject obj, string propertyName)
    {
        return JsonNodeValueService.GetDouble(obj, propertyName);
    }

    internal static decimal? GetDecimal(JsonObject obj, string propertyName)
    {
        return JsonNodeValueService.GetDecimal(obj, propertyName);
    }

    internal static JsonNode CreateNumberNode(decimal value)
    {
        return JsonNodeValueService.CreateNumberNode(value);
    }

    /// <summary>
    /// Resets a note to its original state, or restores it if it was suppressed. New notes have
    /// nothing to reset unless they are suppressed.
    /// </summary>
    private void ResetNoteEditorState(NoteRow row)
    {
        if (!_editNotesEnabled)
        {
            MessageBox.Show("Active primeiro a edição de notas.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (row.EditState == NoteEditState.New && !row.IsDeleted)
        {
            MessageBox.Show("Notas novas não têm nota original para repor.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A row whose only difference is distance carried from a suppressed earlier note has no
        // change of its own, so nothing is done.
        if (!row.IsDeleted && HasDeletedDistanceCarryFromPreviousDeletedNote(row) && !row.HasIndependentEditableChangesAgainstOriginal)
        {
            return;
        }

        // The same applies to a row whose distance changed only because the previous note was
        // dragged on the map, while its own GPS is unchanged.
        if (!row.IsDeleted && HasMapDragDistanceFromPreviousMapMovedNote(row) && !row.HasGpsChangedAgainstOriginal)
        {
            return;
        }

        // The same applies to a row whose distance holds only the automatic compensation from a
        // manual edit of the previous note.
        if (!row.IsDeleted && HasManualDistanceCompensationFromPreviousEditedNote(row) && row.HasOnlyAutomaticPartialDistanceCompensationAgainstOriginal)
        {
            return;
        }

        // A suppressed row is restored, not reset. Its carried distance is given back through
        // RestoreDeletedDistanceCarryFromNextActive.
        if (row.IsDeleted)
        {
            _noteStateCommitService.RestoreDeleted(
                row,
                _session.MarkNotesDirty,
                RefreshNoteViewsAfterEdit,
                () => SyncCardSelection(row, scrollIntoView: false),
                () =>
                {
                    SendNotesToMap(fitView: false);
                    SelectNoteOnMap(row.RowKey);
                },
                () => UpdateVideoNoteOverlay(row, forceRefresh: true),
                UpdateDeleteNoteButtonState,
                RestoreDeletedDistanceCarryFromNextActive);
            UpdateVideoSyncState(row);
            return;
        }

        // These values are read before the reset and before the metadata is cleared, so they
        // survive RestoreOriginal.
        var mapRestore = ReadMapDragDistanceRestoreTarget(row);
        var receivedDeletedCarryToPreserve = ReadReceivedDeletedDistanceCarryAmount(row);
        var receivedDeletedCarrySourcesToPreserve = ReadReceivedDeletedDistanceCarrySourceIds(row);
        // A row counts as map-dragged when its GPS differs from the original or a drag restore
        // target is recorded. In that case its distance change is undone by the map-drag restore,
        // not by manual compensation.
        var wasMapDragEdited = row.HasGpsChangedAgainstOriginal || mapRestore.HasValue;
        // Example: raw partial 150 and original 120 give 30, which is later handed back to the
        // target note.
        var manualCompensation = wasMapDragEdited
            ? 0m
            : row.RawPartialDistance - row.OriginalPartialDistance;
        // The target is the recorded compensation receiver or, failing that, the next active note.
        // It is null when there is nothing to hand back.
        var compensationTarget = manualCompensation == 0m
            ? null
            : FindManualDistanceCompensationTarget(row) ?? FindNextActiveNoteAfter(row);
        ClearManualDistanceCompensationMetadata(row);

        _noteStateCommitService.RestoreOriginal(
            row,
            _session.MarkNotesDirty,
            RefreshNoteViewsAfterEdit,
            () => SyncCardSelection(row, scrollIntoView: false),
            () =>
            {
                SendNotesToMap(fitView: false);
                SelectNoteOnMap(row.RowKey);
            },
            () => UpdateVideoNoteOverlay(row, forceRefresh: true),
            UpdateDeleteNoteButtonState,
            () => UpdateVideoSyncState(row),
            restoredRow =>
            {
                // After the reset, a note that was receiving carry from suppressed earlier notes
                // gets that carry back on top of its original distance. Example: original 200 plus
                // carry 80 gives 280. With no carry, the original distance stands.
                if (receivedDeletedCarryToPreserve <= 0m)
                {
                    return;
                }

                RestoreReceivedDeletedDistanceCarryMetadata(restoredRow, receivedDeletedCarryToPreserve, receivedDeletedCarrySourcesToPreserve);

                restoredRow.SetPartialDistanceInternal(
                    restoredRow.OriginalPartialDistance + receivedDeletedCarryToPreserve);
            });

        // Map-drag path: undo the drag's distance adjustment, drop the pending pin-drag undo,
        // rebuild the drag state and refresh the list, map and file state. The manual compensation
        // step is skipped.
        if (wasMapDragEdited)
        {
            RestoreMapDragDistanceAdjustment(mapRestore);
            _lastMapPinDragUndo = null;
            RebuildMapDragDistanceState();
            RefreshNoteViewsAfterEdit();
            SendNotesToMap(fitView: false);
            SelectNoteOnMap(row.RowKey);
            UpdateFileState();
            return;
        }

        // Only reached for rows that were not map-dragged. manualCompensation may be 0 here, with
        // a null target.
        RestoreManualDistanceCompensationOnNextNote(row, compensationTarget, manualCompensation);
    }

    /// <summary>
    /// Inserts an empty MANUAL note after the selected note. With no selection it goes before a
    /// trailing END, or at the end of the list.
    /// </summary>
    private void AddNote_Click(object sender, RoutedEventArgs e)
    {
        if (!_editNotesEnabled || _currentClassification == null)
        {
            MessageBox.Show("Desbloqueie primeiro a edição de notas.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var noteArray = _currentClassification.Json["notes"] as JsonArray;
        if (noteArray == null)
        {
            noteArray = new JsonArray();
            _currentClassification.Json["notes"] = noteArray;
        }

        // Sorting first makes physical array positions follow the logical order, because
        // insertIndex comes from `_notes` positions and is then used on the array.
        ReorderNoteArrayByLogicalOrder(noteArray);

        var selected = GetSelectedNoteRow();
        // END must stay last, so a note cannot be inserted after it.
        if (selected?.IsEnd == true)
        {
            MessageBox.Show("END encerra a classificativa. Adicione a nova nota antes de END.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var selectedIndex = selected == null ? -1 : _notes.IndexOf(selected);
        // Example: 5 rows, the last one END, nothing selected → index 4, just before END. With row
        // 2 selected → index 3.
        var insertIndex = selectedIndex >= 0
            ? selectedIndex + 1
            : Math.Max(0, _notes.Count - ((_notes.LastOrDefault()?.IsEnd == true) ? 1 : 0));

        // Keeps the index valid for the JSON array, which may hold fewer entries than `_notes`.
        insertIndex = Math.Clamp(insertIndex, 0, noteArray.Count);

        var previousNote = insertIndex > 0 && insertIndex - 1 < _notes.Count
            ? _notes[insertIndex - 1]
            : null;

        var nextNote = insertIndex >= 0 && insertIndex < _notes.Count
            ? _notes[insertIndex]
            : null;

        // When inserting between two notes, the new note later takes half of the next note's raw
        // partial distance. Example: next note has 300 → 150. At either edge the value stays 0 and
        // no distance change is applied.
        var splitPoint = previousNote != null && nextNote != null
            ? Math.Max(0m, nextNote.RawPartialDistance) / 2m
            : 0m;

        var newId = CreateNewNoteId();
        var previousStageElapsedMs = previousNote?.StageElapsedMs ?? 0L;
        var nextStageElapsedMs = nextNote?.StageElapsedMs ?? previousStageElapsedMs;
        // Midpoint of the neighbours' stage times. Example: 10000 and 16000 → 13000. If the next
        // note is not later, or the note is at an edge, the previous note's time is used, or 0.
        var newStageElapsedMs = previousNote != null && nextNote != null && nextStageElapsedMs > previousStageElapsedMs
            ? previousStageElapsedMs + ((nextStageElapsedMs - previousStageElapsedMs) / 2L)
            : previousNote?.StageElapsedMs ?? 0L;

        // The new object starts with partial distance 0, the previous note's total, the previous
        // GPS/next GPS-derived position, a standalone composition, and "noteState" set to "new".
        var newNote = new JsonObject
        {
            ["id"] = newId,
            ["sessionId"] = RecceNoteIdentityService.CloneClassificationId(_currentClassification.Json),
            ["order"] = insertIndex,
            ["time"] = previousNote == null ? "00:00" : previousNote.StageElapsedText,
            ["partialDistance"] = 0,
            ["totalDistance"] = previousNote?.TotalDistance ?? 0m,
            ["direction"] = "",
            ["grade"] = "",
            ["manualSuffix"] = "",
            ["symbolIds"] = new JsonArray(),
            ["symbolSnapshots"] = new JsonArray(),
            ["segments"] = new JsonArray(),
            ["composition"] = new JsonObject
            {
                ["primarySourceNoteId"] = null,
                ["consumedSourceNoteIds"] = new JsonArray(),
                ["consumedByNoteId"] = null,
                ["role"] = "standalone"
            },
            ["noteKind"] = "MANUAL",
            ["capturedAngle"] = 0,
            ["showDistance"] = true,
            ["showDirection"] = true,
            ["gps"] = CreateGpsForInsertedNote(previousNote, nextNote),
            ["text"] = "",
            ["compatText"] = "",
            ["legacyAngle"] = 0,
            ["stageElapsedMs"] = newStageElapsedMs,
            ["reccePcEditor"] = new JsonObject
            {
                ["noteState"] = "new"
            }
        };

        noteArray.Insert(insertIndex, newNote);
        // Renumbers so the inserted note and the ones after it get consecutive orders.
        NormalizeNoteOrders(noteArray);

        _session.MarkNotesDirty();
        // Reloading rebuilds `_notes` from the JSON. The new row can then only be found by
        // comparing ids as invariant-culture strings.
        LoadSelectedClassification();

        var insertedRow = _notes.FirstOrDefault(n => n.NoteId == newId.ToString(CultureInfo.InvariantCulture));
        if (insertedRow != null)
        {
            // The split distance is applied through the normal distance-change path, with totals
            // recalculated, once the row exists.
            if (splitPoint > 0m)
            {
                TryApplyDistanceChange(insertedRow, splitPoint, recalculateTotals: true);
            }

            RecceDiagnosticsService.LogNoteOperation("create", insertedRow, "insertIndex=" + insertIndex.ToString(CultureInfo.InvariantCulture));
            NotesCardList.Items.Refresh();
            SelectNoteFromCards(insertedRow, seekVideo: true, zoomMap: true);
        }
    }


    /// <summary>
    /// Adds START at position 0. Only one START may exist, a suppressed one included, and the
    /// message tells the user which case applies.
    /// </summary>
    private void AddStartNote_Click(object sender, RoutedEventArgs e)
    {
        if (!_editNotesEnabled || _currentClassification == null)
        {
            MessageBox.Show("Active primeiro a edição de notas.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var noteArray = _currentClassification.Json["notes"] as JsonArray;
        if (noteArray == null)
        {
            noteArray = new JsonArray();
            _currentClassification.Json["notes"] = noteArray;
        }

        ReorderNoteArrayByLogicalOrder(noteArray);
        var existingStart = noteArray
            .OfType<JsonObject>()
            .ToList()
            .FirstOrDefault(RecceStructuralNotePolicy.IsStart);
        if (existingStart != null)
        {
            MessageBox.Show(
                RecceAndroidDeleteStateAdapter.ReadPcDeletedState(existingStart)
                    ? "Já existe um START suprimido neste rascunho. Use Repor nota para o recuperar."
                    : "Esta classificativa já tem START.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            UpdateStructuralNoteActionButtonsState();
            return;
        }

        // The first non-suppressed note by order supplies the GPS for the new START.
        var firstActiveNote = _notes
            .Where(note => !note.IsDeleted)
            .OrderBy(note => note.Order)
            .FirstOrDefault();

        var newId = CreateNewNoteId();
        var newNote = RecceStartNoteCreationService.Create(
            newId,
            RecceNoteIdentityService.CloneClassificationId(_currentClassification.Json),
            order: 0,
            time: "00:00",
            stageElapsedMs: RecceStructuralNoteTimelineService.ResolveStartStageElapsedMs(),
            gps: CreateGpsForInsertedNote(null, firstActiveNote),
            startLabel: StartLabel);

        noteArray.Insert(0, newNote);
        NormalizeNoteOrders(noteArray);

        _session.MarkNotesDirty();
        LoadSelectedClassification();

        var insertedRow = _notes.FirstOrDefault(note => note.NoteId == newId.ToString(CultureInfo.InvariantCulture));
        if (insertedRow != null)
        {
            RecceDiagnosticsService.LogNoteOperation("create-start", insertedRow, "START adicionado no início da classificativa");
            NotesCardList.Items.Refresh();
            SelectNoteFromCards(insertedRow, seekVideo: true, zoomMap: true);
        }
    }

    /// <summary>
    /// Appends END. Only one END may exist, a suppressed one included.
    /// </summary>
    private void AddEndNote_Click(object sender, RoutedEventArgs e)
    {
        if (!_editNotesEnabled || _currentClassification == null)
        {
            MessageBox.Show("Active primeiro a edição de notas.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var noteArray = _currentClassification.Json["notes"] as JsonArray;
        if (noteArray == null)
        {
            noteArray = new JsonArray();
            _currentClassification.Json["notes"] = noteArray;
        }

        ReorderNoteArrayByLogicalOrder(noteArray);
        var existingEnd = noteArray
            .OfType<JsonObject>()
            .ToList()
            .FirstOrDefault(RecceStructuralNotePolicy.IsEnd);
        if (existingEnd != null)
        {
            MessageBox.Show(
                RecceAndroidDeleteStateAdapter.ReadPcDeletedState(existingEnd)
                    ? "Já existe um END suprimido neste rascunho. Use Repor nota para o recuperar."
                    : "Esta classificativa já tem END.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            UpdateStructuralNoteActionButtonsState();
            return;
        }

        var lastActiveNote = _notes
            .Where(note => !note.IsDeleted)
            .OrderBy(note => note.Order)
            .LastOrDefault();
        // The total distance comes from the last active note's JSON "totalDistance", falling back
        // to its RawTotalDistance, or 0 when there are no active notes.
        var totalDistance = lastActiveNote == null
            ? 0m
            : GetDecimal(lastActiveNote.Json, "totalDistance") ?? lastActiveNote.RawTotalDistance;
        // The video end is offered as a candidate stage time only when a video is loaded, its
        // duration is positive and its start offset is known.
        var videoEndStageElapsedMs = _isVideoLoaded && _videoDurationMs > 0L && _videoStartOffsetMs.HasValue
            ? VideoMsToStageMs(_videoDurationMs)
            : (long?)null;
        var resolvedEndStageElapsedMs = RecceStructuralNoteTimelineService.ResolveEndStageElapsedMs(
            _notes.Where(note => !note.IsDeleted).Select(note => note.StageElapsedMs),
            videoEndStageElapsedMs);

        var newId = CreateNewNoteId();
        // The array count is the index the note gets once appended. NormalizeNoteOrders rewrites
        // it anyway.
        var newNote = RecceEndNoteCreationService.Create(
            newId,
            RecceNoteIdentityService.CloneClassificationId(_currentClassification.Json),
            order: noteArray.Count,
            time: FormatMs(resolvedEndStageElapsedMs),
            stageElapsedMs: resolvedEndStageElapsedMs,
            totalDistance: totalDistance,
            gps: CreateGpsForInsertedNote(lastActiveNote, null),
            endLabel: EndLabel);

        noteArray.Add(newNote);
        NormalizeNoteOrders(noteArray);

        _session.MarkNotesDirty();
        LoadSelectedClassification();

        var insertedRow = _notes.FirstOrDefault(note => note.NoteId == newId.ToString(CultureInfo.InvariantCulture));
        if (insertedRow != null)
        {
            RecceDiagnosticsService.LogNoteOperation("create-end", insertedRow, "END adicionado no final da classificativa");
            NotesCardList.Items.Refresh();
            SelectNoteFromCards(insertedRow, seekVideo: true, zoomMap: true);
        }
    }

    private void UpdateStructuralNoteActionButtonsState()
    {
        // The action rows may not exist yet when this runs, for example during window
        // construction.
        if (AddStartNoteActionRow == null || AddEndNoteActionRow == null)
        {
            return;
        }

        var hasStart = _notes.Any(note => note.IsStart);
        var hasEnd = _notes.Any(note => note.IsEnd);
        var isEditing = IsNotesEditing && _currentClassification != null;
        // Each add-structural action is shown only while notes are being edited and no row of that
        // kind is present.
        AddStartNoteActionRow.Visibility = isEditing && !hasStart ? Visibility.Visible : Visibility.Collapsed;
        AddEndNoteActionRow.Visibility = isEditing && !hasEnd ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Soft-deletes the selected note: it is marked suppressed and can be restored until saved.
    /// START and END need an extra confirmation.
    /// </summary>
    private void DeleteNote_Click(object sender, RoutedEventArgs e)
    {
        if (!_editNotesEnabled || _currentClassification == null)
        {
            MessageBox.Show("Active primeiro a edição de notas.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var row = GetSelectedNoteRow();
        if (row == null)
        {
            MessageBox.Show("Seleccione primeiro a nota a suprimir.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (row.IsDeleted)
        {
            MessageBox.Show("Esta nota já está suprimida. Use Repor nota para a recuperar.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (row.IsStructuralNote)
        {
            var structuralLabel = row.IsStart ? "START" : "END";
            var structuralConfirm = MessageBox.Show(
                $"Vai suprimir {structuralLabel}.\n\nEnquanto estiver em rascunho pode usar Repor nota. Depois de Guardar, {structuralLabel} será removido e poderá voltar a adicioná-lo na lista.\n\nContinuar?",
                "Suprimir " + structuralLabel,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (structuralConfirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // After marking, the callback rebuilds the whole carry chain, so the suppressed note's
        // distance moves to the next active note.
        _noteStateCommitService.MarkDeleted(
            row,
            _session.MarkNotesDirty,
            RefreshNoteViewsAfterEdit,
            () => SyncCardSelection(row, scrollIntoView: false),
            () =>
            {
                SendNotesToMap(fitView: false);
                SelectNoteOnMap(row.RowKey);
            },
            () => UpdateVideoNoteOverlay(row, forceRefresh: true),
            UpdateDeleteNoteButtonState,
            _ => RebuildDeletedDistanceCarryChain());
    }

    /// <summary>
    /// Both overloads ignore their arguments and rebuild the full chain, since the carry is derived
    /// from every suppressed note at once.
    /// </summary>
    private void ApplyDeletedDistanceCarryToNextActive(NoteRow deletedRow)
    {
        RebuildDeletedDistanceCarryChain();
    }

    private void ApplyDeletedDistanceCarryToNextActive(NoteRow deletedRow, decimal carryOverride)
    {
        // Compatibilidade: a distância apagada agora é um efeito transitivo sobre as notas ativas
        // seguintes, não uma distância própria da nota apagada.
        RebuildDeletedDistanceCarryChain();
    }

    /// <summary>
    /// First pass: remove the carry each note received last time, floored at 0, and clear all carry
    /// metadata, so repeated rebuilds do not add the same carry twice.
    /// </summary>
    private void RebuildDeletedDistanceCarryChain()
    {
        foreach (var note in _notes.OrderBy(n => n.Order))
        {
            var previousReceivedCarry = ReadReceivedDeletedDistanceCarryAmount(note);
            if (previousReceivedCarry > 0m)
            {
                note.SetPartialDistanceInternal(Math.Max(0m, note.RawPartialDistance - previousReceivedCarry));
            }

            ClearDeletedDistanceCarryMetadata(note);
            ClearReceivedDeletedDistanceCarryMetadata(note);
        }

        // Second pass, in order: suppressed notes with positive distance build up until an active
        // note is reached. That note receives their sum, and each suppressed note is linked to it.
        // Example: active A, suppressed B(40), suppressed C(60), active D(100) → D becomes 200,
        // and B and C record D. Carries still pending after the last active note are not applied.
        var pendingDeletedCarries = new List<NoteRow>();

        foreach (var note in _notes.OrderBy(n => n.Order))
        {
            if (note.IsDeleted)
            {
                if (note.RawPartialDistance > 0m)
                {
                    pendingDeletedCarries.Add(note);
                }

                continue;
            }

            if (pendingDeletedCarries.Count == 0)
            {
                continue;
            }

            var totalCarry = pendingDeletedCarries.Sum(n => Math.Max(0m, n.RawPartialDistance));
            if (totalCarry > 0m)
            {
                // The original snapshot must exist before the receiver's distance is changed, so a
                // later reset can still find the true original.
                EnsurePersistentOriginalNoteSnapshotForAutomaticDeletedCarryReceiver(note);
                note.SetPartialDistanceInternal(note.RawPartialDistance + totalCarry);
            }

            foreach (var deletedNote in pendingDeletedCarries)
            {
                var deletedCarry = Math.Max(0m, deletedNote.RawPartialDistance);
                if (deletedCarry <= 0m)
                {
                    continue;
                }

                WriteDeletedDistanceCarryMetadata(deletedNote, note, deletedCarry);
                AddReceivedDeletedDistanceCarryMetadata(note, deletedNote, deletedCarry);
            }

            var deletedRows = string.Join(",", pendingDeletedCarries.Select(n => n.DisplayIndex.ToString(CultureInfo.InvariantCulture)));
            RecceDiagnosticsService.LogNoteOperation("deleted-distance-carry-rebuild", note, "fromRows=" + deletedRows + " carry=" + totalCarry.ToString(CultureInfo.InvariantCulture));
            pendingDeletedCarries.Clear();
        }

        // After the distances change, the structural timeline is synced, every row is written back
        // to its JSON, and the totals and views are recomputed.
        SynchronizeStructuralVideoTimeline();
        foreach (var note in _notes)
        {
            note.WriteToJson();
        }

        RecalculateTotals(updateViews: true);
    }
}
