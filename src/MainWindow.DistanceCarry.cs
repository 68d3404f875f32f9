/*
 * Keeps note distances consistent when notes are deleted or edited. A deleted note's distance is
 * moved ("carried") onto the next active note, and an edited note's extra distance is compensated
 * on the note after it. Both sides of each adjustment are recorded under a "reccePcEditor" object
 * in each row's JSON, so the adjustment can later be found, undone or rebuilt. Import
 * normalization, add, restore and compensation paths change raw partial distances in _notes and
 * then rewrite row JSON and totals. The file also rebuilds the profile-dependent direction/grade
 * and symbol choices, and the packet symbol definitions.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace RecceNotesPcViewerEditor;

public partial class MainWindow
{
    /// <summary>
    /// Reconciles carry after import. Consecutive deleted rows add their positive raw distances
    /// into a pending amount, which goes to the first active row after them. Example: deleted rows
    /// of 30 and 20 give 50 pending. If the receiver already records 40 received, it gains the
    /// difference, 10. If it records none and is unmodified (raw 100 equals original), it becomes
    /// 150. Returns true only when some row's serialized JSON actually differs.
    /// </summary>
    private bool NormalizeDeletedDistanceCarryFromImportedState()
    {
        // The serialized JSON is snapshotted first so the result reflects real output changes and
        // not just the changed flag, which the metadata rewrite sets even when values end up
        // identical.
        var before = _notes
            .Select(row => row.Json.ToJsonString())
            .ToArray();
        var changed = false;
        var pendingDistance = 0m;
        var pendingRows = new List<NoteRow>();

        // Walks rows in Order, not list position, so "next active row" follows note order.
        foreach (var row in _notes.OrderBy(n => n.Order))
        {
            if (row.IsDeleted)
            {
                // Negative distances count as zero. Zero-distance deleted rows neither add pending
                // distance nor appear in the receiver's source list.
                var deletedDistance = Math.Max(0m, row.RawPartialDistance);
                if (deletedDistance > 0m)
                {
                    pendingDistance += deletedDistance;
                    pendingRows.Add(row);
                }

                continue;
            }

            // An active row with nothing pending before it is left untouched.
            if (pendingDistance <= 0m)
                continue;

            var importedCarry = ReadReceivedDeletedDistanceCarryAmount(row);
            if (importedCarry > 0m)
            {
                // Only the difference between what is pending now and what the imported receiver
                // already holds is applied. This avoids counting an already-applied carry twice.
                var importedDelta = pendingDistance - importedCarry;
                if (importedDelta != 0m)
                {
                    // Clamped so a smaller pending amount can never push the receiver below zero.
                    row.SetPartialDistanceInternal(Math.Max(0m, row.RawPartialDistance + importedDelta));
                    changed = true;
                }

                // The receiver's received metadata is replaced with entries built from the current
                // pending rows, so it matches the amount just reconciled.
                RewriteDeletedDistanceCarryMetadata(pendingRows, row);
                changed = true;
            }
            else if (row.RawPartialDistance == row.OriginalPartialDistance)
            {
                // This branch runs only for a receiver whose raw distance still equals its
                // original. The baseline snapshot is taken before the distance changes, so the
                // saved original excludes the carry.
                EnsurePersistentOriginalNoteSnapshotForAutomaticDeletedCarryReceiver(row);
                row.SetPartialDistanceInternal(row.RawPartialDistance + pendingDistance);
                RewriteDeletedDistanceCarryMetadata(pendingRows, row);

                var sourceText = string.Join(",", pendingRows.Select(n => n.DisplayIndex.ToString(CultureInfo.InvariantCulture)));
                RecceDiagnosticsService.LogNoteOperation(
                    "deleted-distance-carry-import",
                    row,
                    $"fromRows={sourceText} carry={pendingDistance.ToString(CultureInfo.InvariantCulture)}");
                changed = true;
            }

            // Reset after every active row that had distance pending, even when neither branch
            // applied it. A receiver edited away from its original and carrying no record drops
            // the pending carry instead of passing it further down.
            pendingDistance = 0m;
            pendingRows.Clear();
        }

        if (!changed)
            return false;

        // Every row writes its values back to JSON before totals are recalculated and the
        // after-snapshot is taken.
        foreach (var row in _notes)
            row.WriteToJson();

        RecalculateTotals(syncToMap: true);

        var after = _notes
            .Select(row => row.Json.ToJsonString())
            .ToArray();
        // An ordinal comparison of the before and after JSON strings decides the result.
        return !before.SequenceEqual(after, StringComparer.Ordinal);
    }

    /// <summary>
    /// Moves a deleted row's distance onto its receiver once. Example: carry 10 and next raw 50
    /// give 60, and the receiver's received total rises by 10. If the deleted row already records
    /// an applied carry, the call only logs and returns, so repeated calls never add twice.
    /// </summary>
    private void AddDeletedDistanceCarry(NoteRow deletedRow, NoteRow next, decimal carry, bool markNextModified)
    {
        // A zero or negative carry changes neither distances nor metadata.
        if (carry <= 0m)
            return;

        var existingCarry = ReadDeletedDistanceCarryAmount(deletedRow);
        if (existingCarry > 0m)
        {
            RecceDiagnosticsService.LogNoteOperation(
                "deleted-distance-carry-skip-existing",
                next,
                $"fromRow={deletedRow.DisplayIndex.ToString(CultureInfo.InvariantCulture)} carry={existingCarry.ToString(CultureInfo.InvariantCulture)}");
            return;
        }

        // No clamp is needed here because carry is known to be positive.
        next.SetPartialDistanceInternal(next.RawPartialDistance + carry);

        // The caller chooses whether the receiver counts as user-modified. The distance and
        // metadata are written either way.
        if (markNextModified)
            next.MarkModified();

        // Both sides are written: the outgoing record on the deleted row and the accumulating
        // received record on the receiver.
        WriteDeletedDistanceCarryMetadata(deletedRow, next, carry);
        AddReceivedDeletedDistanceCarryMetadata(next, deletedRow, carry);

        RecceDiagnosticsService.LogNoteOperation(
            "deleted-distance-carry-add",
            next,
            $"fromRow={deletedRow.DisplayIndex.ToString(CultureInfo.InvariantCulture)} carry={carry.ToString(CultureInfo.InvariantCulture)}");
    }

    private void RestoreDeletedDistanceCarryFromNextActive(NoteRow restoredRow)
    {
        // Rebuild destructive-delete carry from remaining deleted rows rather than only removing the
        // restored row's immediate receipt.
        RebuildDeletedDistanceCarryChain();
        // Runs after the chain rebuild, so it reads the restored row's received carry as it stands
        // once the remaining deleted rows have been reapplied.
        ReapplyReceivedDeletedDistanceCarryToRestoredActiveRow(restoredRow);

        RecceDiagnosticsService.LogNoteOperation(
            "deleted-distance-carry-restore-chain",
            restoredRow,
            "rebuild=true");
    }

    /// <summary>
    /// Outgoing amount recorded on a deleted row. An absent value (null from GetDecimal) or a
    /// negative value reads as zero.
    /// </summary>
    private decimal ReadDeletedDistanceCarryAmount(NoteRow row)
    {
        var extension = row.Json["reccePcEditor"] as JsonObject;
        return Math.Max(0m, GetDecimal(extension, "deletedDistanceCarryApplied") ?? 0m);
    }

    /// <summary>
    /// Received total recorded on a receiver, with the same zero floor for absent or negative
    /// values.
    /// </summary>
    private decimal ReadReceivedDeletedDistanceCarryAmount(NoteRow row)
    {
        var extension = row.Json["reccePcEditor"] as JsonObject;
        return Math.Max(0m, GetDecimal(extension, "receivedDeletedDistanceCarryApplied") ?? 0m);
    }

    /// <summary>
    /// Returns the receiver's recorded source ids. Null entries and blank ids are dropped, and ids
    /// that differ only in case collapse to the first one seen. A missing or non-array value gives
    /// an empty list.
    /// </summary>
    private List<string> ReadReceivedDeletedDistanceCarrySourceIds(NoteRow row)
    {
        var extension = row.Json["reccePcEditor"] as JsonObject;
        var source = extension?["receivedDeletedDistanceCarrySourceNoteIds"] as JsonArray;
        if (source == null)
            return new List<string>();

        return source
            .Select(v => v?.GetValue<string>() ?? string.Empty)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Overwrites the received total with carry rather than adding to it. The source list is
    /// replaced only when at least one id is non-blank; otherwise any existing list stays as it
    /// was.
    /// </summary>
    private void RestoreReceivedDeletedDistanceCarryMetadata(
        NoteRow targetRow,
        decimal carry,
        IReadOnlyCollection<string> sourceNoteIds)
    {
        if (carry <= 0m)
            return;

        var extension = GetOrCreateObject(targetRow.Json, "reccePcEditor");
        extension["receivedDeletedDistanceCarryApplied"] = carry;

        var source = new JsonArray();
        foreach (var id in sourceNoteIds)
        {
            if (!string.IsNullOrWhiteSpace(id))
                source.Add(id);
        }

        if (source.Count > 0)
            extension["receivedDeletedDistanceCarrySourceNoteIds"] = source;
    }

    /// <summary>
    /// Reapplies an already-received automatic destructive-delete carry after a restore changes
    /// the raw source row for that restored note. This is separate from restoring the deleted
    /// source note's own distance because, for example C can receive +10 m from B and +20 m from A;
    /// when A is restored, C must lose only A's 20 m and keep B's 10 m.
    /// </summary>
    private void ReapplyReceivedDeletedDistanceCarryToRestoredActiveRow(NoteRow row)
    {
        // Deleted rows keep their own distance; only active receivers are reapplied.
        if (row.IsDeleted)
            return;

        var receivedCarry = ReadReceivedDeletedDistanceCarryAmount(row);
        if (receivedCarry <= 0m)
            return;

        // The received carry is measured from the original distance, not from the current raw
        // value. Example: original 100 with 30 received gives 130, whatever the raw value was.
        var target = row.OriginalPartialDistance + receivedCarry;
        if (row.RawPartialDistance == target)
            return;

        // Set directly, without a clamp or MarkModified, and only when the value differs.
        row.SetPartialDistanceInternal(target);
        RecceDiagnosticsService.LogNoteOperation(
            "deleted-distance-carry-reapply-received",
            row,
            $"carry={receivedCarry.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Rebuilds a receiver's received record from scratch, so its total equals the sum of the
    /// sources' current positive distances (sources of 30 and 20 give 50). Each counted source is
    /// repointed at this receiver. Sources with zero distance keep whatever outgoing record they
    /// had.
    /// </summary>
    private void RewriteDeletedDistanceCarryMetadata(IReadOnlyCollection<NoteRow> sourceRows, NoteRow targetRow)
    {
        ClearReceivedDeletedDistanceCarryMetadata(targetRow);
        foreach (var sourceRow in sourceRows)
        {
            var distance = Math.Max(0m, sourceRow.RawPartialDistance);
            if (distance <= 0m)
                continue;

            WriteDeletedDistanceCarryMetadata(sourceRow, targetRow, distance);
            AddReceivedDeletedDistanceCarryMetadata(targetRow, sourceRow, distance);
        }
    }

    private void EnsurePersistentOriginalNoteSnapshotForAutomaticDeletedCarryReceiver(NoteRow row)
    {
        // Runtime restore can already rebuild the carry, but persisted exports need an explicit
        // per-row baseline. Without this, saving a mid-chain receiver could later preserve its
        // modified values as the baseline instead of its original imported JSON value.
        if (row.EditState == NoteEditState.New)
            return;

        // Reached only for rows that are not New. An existing snapshot is never replaced, so the
        // first baseline taken is kept.
        var extension = GetOrCreateObject(row.Json, "reccePcEditor");
        if (extension["originalNoteSnapshot"] is JsonObject)
            return;

        // Taken from the row's current JSON before the carry changes its distance.
        var snapshot = JsonNodeCloneService.CloneObject(row.Json);
        // Carry and manual-compensation keys are stripped so the baseline holds none of the
        // automatic adjustments.
        if (snapshot["reccePcEditor"] is JsonObject snapshotExtension)
        {
            snapshotExtension.Remove("deletedDistanceCarryApplied");
            snapshotExtension.Remove("deletedDistanceCarryTargetNoteId");
            snapshotExtension.Remove("deletedDistanceCarryTargetRowKey");
            snapshotExtension.Remove("receivedDeletedDistanceCarryApplied");
            snapshotExtension.Remove("receivedDeletedDistanceCarrySourceNoteIds");
            snapshotExtension.Remove("receivedManualDistanceCompensationSourceNoteId");
            snapshotExtension.Remove("receivedManualDistanceCompensationSourceRowKey");
            snapshotExtension.Remove("receivedManualDistanceCompensationApplied");
        }

        extension["originalNoteSnapshot"] = snapshot;
    }

    /// <summary>
    /// True when any other deleted row's recorded carry target resolves to this exact row instance.
    /// </summary>
    private bool HasDeletedDistanceCarryFromPreviousDeletedNote(NoteRow targetRow)
    {
        return _notes.Any(source =>
            source.IsDeleted &&
            !ReferenceEquals(source, targetRow) &&
            FindDeletedDistanceCarryTarget(source) is { } carryTarget &&
            ReferenceEquals(carryTarget, targetRow));
    }

    /// <summary>
    /// Resolves the receiver by note id first (ignoring case), then by row key. Row key is the
    /// fallback when the id is blank or matches no row. A missing extension, or no id match and a
    /// negative or absent key, returns null.
    /// </summary>
    private NoteRow? FindDeletedDistanceCarryTarget(NoteRow row)
    {
        var extension = row.Json["reccePcEditor"] as JsonObject;
        if (extension == null)
            return null;

        var targetNoteId = GetString(extension, "deletedDistanceCarryTargetNoteId", "");
        if (!string.IsNullOrWhiteSpace(targetNoteId))
        {
            var byNoteId = _notes.FirstOrDefault(n =>
                string.Equals(n.NoteId, targetNoteId, StringComparison.OrdinalIgnoreCase));
            if (byNoteId != null)
                return byNoteId;
        }

        var targetRowKey = GetInt(extension, "deletedDistanceCarryTargetRowKey", -1);
        if (targetRowKey < 0)
            return null;

        return _notes.FirstOrDefault(n => n.RowKey == targetRowKey);
    }

    /// <summary>
    /// Overwrites the deleted row's outgoing record, so each deleted row points at one receiver
    /// with one amount.
    /// </summary>
    private void WriteDeletedDistanceCarryMetadata(NoteRow deletedRow, NoteRow targetRow, decimal carry)
    {
        var extension = GetOrCreateObject(deletedRow.Json, "reccePcEditor");
        extension["deletedDistanceCarryApplied"] = carry;
        extension["deletedDistanceCarryTargetNoteId"] = targetRow.NoteId;
        extension["deletedDistanceCarryTargetRowKey"] = targetRow.RowKey;
    }

    /// <summary>
    /// Adds to the receiver's received total; an existing 10 plus a new 20 gives 30. The source id
    /// list gains the source only when it is not already present, ignoring case.
    /// </summary>
    private void AddReceivedDeletedDistanceCarryMetadata(NoteRow targetRow, NoteRow sourceRow, decimal carry)
    {
        if (carry <= 0m)
            return;

        var extension = GetOrCreateObject(targetRow.Json, "reccePcEditor");
        var existing = Math.Max(0m, GetDecimal(extension, "receivedDeletedDistanceCarryApplied") ?? 0m);
        extension["receivedDeletedDistanceCarryApplied"] = existing + carry;

        // A missing or non-array value is replaced with a new array before appending.
        if (extension["receivedDeletedDistanceCarrySourceNoteIds"] is not JsonArray sourceIds)
        {
            sourceIds = new JsonArray();
            extension["receivedDeletedDistanceCarrySourceNoteIds"] = sourceIds;
        }

        if (!sourceIds.Any(v => string.Equals(v?.GetValue<string>(), sourceRow.NoteId, StringComparison.OrdinalIgnoreCase)))
            sourceIds.Add(sourceRow.NoteId);
    }

    /// <summary>
    /// Takes back one source's share, floored at zero. Example: 30 minus 20 leaves 10. 30 minus 40
    /// removes the key entirely, as does reaching exactly zero.
    /// </summary>
    private void RemoveReceivedDeletedDistanceCarryMetadata(NoteRow targetRow, NoteRow sourceRow, decimal carry)
    {
        if (targetRow.Json["reccePcEditor"] is not JsonObject extension)
            return;

        var existing = Math.Max(0m, GetDecimal(extension, "receivedDeletedDistanceCarryApplied") ?? 0m);
        var next = Math.Max(0m, existing - Math.Max(0m, carry));
        if (next > 0m)
            extension["receivedDeletedDistanceCarryApplied"] = next;
        else
            extension.Remove("receivedDeletedDistanceCarryApplied");

        if (extension["receivedDeletedDistanceCarrySourceNoteIds"] is JsonArray sourceIds)
        {
            // Iterates backwards so RemoveAt does not shift entries still to be checked. Every
            // case-insensitive match of the source id is removed.
            for (var i = sourceIds.Count - 1; i >= 0; i--)
            {
                if (string.Equals(sourceIds[i]?.GetValue<string>(), sourceRow.NoteId, StringComparison.OrdinalIgnoreCase))
                    sourceIds.RemoveAt(i);
            }

            // An emptied source list is removed rather than left as an empty array.
            if (sourceIds.Count == 0)
                extension.Remove("receivedDeletedDistanceCarrySourceNoteIds");
        }
    }

    /// <summary>
    /// Clears only the receiving side. Source rows keep their outgoing records.
    /// </summary>
    private void ClearReceivedDeletedDistanceCarryMetadata(NoteRow row)
    {
        if (row.Json["reccePcEditor"] is not JsonObject extension)
            return;

        extension.Remove("receivedDeletedDistanceCarryApplied");
        extension.Remove("receivedDeletedDistanceCarrySourceNoteIds");
    }

    /// <summary>
    /// Clears only the outgoing side of a deleted row. The receiver's totals are not adjusted.
    /// </summary>
    private void ClearDeletedDistanceCarryMetadata(NoteRow row)
    {
        if (row.Json["reccePcEditor"] is not JsonObject extension)
            return;

        extension.Remove("deletedDistanceCarryApplied");
        extension.Remove("deletedDistanceCarryTargetNoteId");
        extension.Remove("deletedDistanceCarryTargetRowKey");
    }

    private void WriteManualDistanceCompensationMetadata(NoteRow editedRow, NoteRow targetRow, decimal deltaAgainstOriginal)
    {
        // +delta means this edited note was longer than its original and removes that extra distance
        // from the immediately following note. -delta gives back the same automatic distance.
        var editedExtension = GetOrCreateObject(editedRow.Json, "reccePcEditor");
        // The edited row stores the signed delta, and the target stores its negation. A +5 edit
        // records -5 received on the next note. A target holds one source, so a later write
        // replaces an earlier one.
        editedExtension["manualDistanceCompensationDelta"] = deltaAgainstOriginal;
        editedExtension["manualDistanceCompensationTargetNoteId"] = targetRow.NoteId;
        editedExtension["manualDistanceCompensationTargetRowKey"] = targetRow.RowKey;

        var targetExtension = GetOrCreateObject(targetRow.Json, "reccePcEditor");
        targetExtension["receivedManualDistanceCompensationSourceNoteId"] = editedRow.NoteId;
        targetExtension["receivedManualDistanceCompensationSourceRowKey"] = editedRow.RowKey;
        targetExtension["receivedManualDistanceCompensationApplied"] = -deltaAgainstOriginal;
    }

    /// <summary>
    /// True only when the recorded source row still exists, matched by note id or row key, and that
    /// row's own compensation target resolves back to this row.
    /// </summary>
    private bool HasManualDistanceCompensationFromPreviousEditedNote(NoteRow targetRow)
    {
        if (targetRow.Json["reccePcEditor"] is not JsonObject extension)
            return false;

        var sourceNoteId = GetString(extension, "receivedManualDistanceCompensationSourceNoteId", "");
        var sourceRowKey = GetInt(extension, "receivedManualDistanceCompensationSourceRowKey", -1);
        if (string.IsNullOrWhiteSpace(sourceNoteId) && sourceRowKey < 0)
            return false;

        return _notes.Any(source =>
            (string.Equals(source.NoteId, sourceNoteId, StringComparison.OrdinalIgnoreCase) || source.RowKey == sourceRowKey) &&
            FindManualDistanceCompensationTarget(source) is { } target &&
            ReferenceEquals(target, targetRow));
    }

    /// <summary>
    /// Same lookup order as the carry target: note id first, then row key, else null.
    /// </summary>
    private NoteRow? FindManualDistanceCompensationTarget(NoteRow row)
    {
        if (row.Json["reccePcEditor"] is not JsonObject extension)
            return null;

        var targetNoteId = GetString(extension, "manualDistanceCompensationTargetNoteId", "");
        if (!string.IsNullOrWhiteSpace(targetNoteId))
        {
            var noteIdMatch = _notes.FirstOrDefault(n => string.Equals(n.NoteId, targetNoteId, StringComparison.OrdinalIgnoreCase));
            if (noteIdMatch != null)
                return noteIdMatch;
        }

        var targetRowKey = GetInt(extension, "manualDistanceCompensationTargetRowKey", -1);
        if (targetRowKey < 0)
            return null;

        return _notes.FirstOrDefault(n => n.RowKey == targetRowKey);
    }

    private void ClearManualDistanceCompensationMetadata(NoteRow row)
    {
        // The target side is cleared first because finding the target needs the edited row's
        // metadata, which is removed just below.
        if (FindManualDistanceCompensationTarget(row) is { } target)
            ClearReceivedManualDistanceCompensationMetadata(target, row);

        if (row.Json["reccePcEditor"] is not JsonObject extension)
            return;

        extension.Remove("manualDistanceCompensationDelta");
        extension.Remove("manualDistanceCompensationTargetNoteId");
        extension.Remove("manualDistanceCompensationTargetRowKey");
    }

    /// <summary>
    /// Clears the target's received record only when it names this source by note id or row key. A
    /// compensation received from a different row is left intact.
    /// </summary>
    private void ClearReceivedManualDistanceCompensationMetadata(NoteRow targetRow, NoteRow sourceRow)
    {
        if (targetRow.Json["reccePcEditor"] is not JsonObject extension)
            return;

        var sourceNoteId = GetString(extension, "receivedManualDistanceCompensationSourceNoteId", "");
        var sourceRowKey = GetInt(extension, "receivedManualDistanceCompensationSourceRowKey", -1);
        if (!string.Equals(sourceNoteId, sourceRow.NoteId, StringComparison.OrdinalIgnoreCase) &&
            sourceRowKey != sourceRow.RowKey)
            return;

        extension.Remove("receivedManualDistanceCompensationSourceNoteId");
        extension.Remove("receivedManualDistanceCompensationSourceRowKey");
        extension.Remove("receivedManualDistanceCompensationApplied");
    }

    private NoteRow? FindNextNoteAfter(NoteRow row)
    {
        // Next row in list order, deleted or not. Null for the last row or a row not in the list.
        var index = _notes.IndexOf(row);
        if (index < 0 || index + 1 >= _notes.Count)
            return null;

        return _notes[index + 1];
    }

    /// <summary>
    /// Skips deleted rows. Null when no active row follows or the row is not in the list.
    /// </summary>
    private NoteRow? FindNextActiveNoteAfter(NoteRow row)
    {
        var index = _notes.IndexOf(row);
        if (index < 0)
            return null;

        for (var i = index + 1; i < _notes.Count; i++)
        {
            if (!_notes[i].IsDeleted)
                return _notes[i];
        }

        return null;
    }

    /// <summary>
    /// Restores only what the edited row had previously taken from the next note. Other historical
    /// edits keep their own +/- compensation, so this never uses a blanket clear/reapply pass.
    /// </summary>
    private void RestoreManualDistanceCompensationOnNextNote(NoteRow restoredRow, NoteRow? next, decimal previousDistanceDelta)
    {
        // A zero delta or a missing next note means nothing was taken, so nothing is given back.
        if (previousDistanceDelta == 0m || next == null)
            return;

        // Gives the delta back to the next note, clamped at zero. Example: previous delta 5 and
        // next raw 45 give 50.
        next.SetPartialDistanceInternal(Math.Max(0m, next.RawPartialDistance + previousDistanceDelta));
        ClearReceivedManualDistanceCompensationMetadata(next, restoredRow);
        next.MarkModified();

        // The session is marked dirty and all rows write their JSON before totals and the map are
        // refreshed from it.
        _session.MarkNotesDirty();
        foreach (var n in _notes)
            n.WriteToJson();

        RecalculateTotals(syncToMap: true);
        SendNotesToMap(fitView: false);
        RecceDiagnosticsService.LogNoteOperation(
            "manual-distance-compensation-restore",
            next,
            $"fromRow={restoredRow.DisplayIndex.ToString(CultureInfo.InvariantCulture)} delta={previousDistanceDelta.ToString(CultureInfo.InvariantCulture)}");
    }

    private void RefreshNotesAfterNonDestructiveDeleteStateChange(NoteRow row)
    {
        // Delete/restore in this version is non-destructive: it toggles RecceNotes
        // deleteStatus and paints/unpaints a cross, but does not change the row count.
        // The list is refreshed in place rather than cleared.
        NotesCardList.Items.Refresh();
        // After the in-place refresh the row is reselected and scrolled to, then the map and video
        // overlay are redrawn for it.
        SyncCardSelection(row, scrollIntoView: true);
        SendNotesToMap();
        SelectNoteOnMap(row.RowKey);
        UpdateVideoNoteOverlay(row, forceRefresh: true);
    }

    private void UpdateDeleteNoteButtonState()
    {
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed; (" ", " A ") gives "A". All blank or no
    /// values gives an empty string.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }

    private void RefreshProfileEditorChoices()
    {
        // Both collections are cleared and refilled in place rather than replaced.
        DirectionGradeChoices.Clear();
        foreach (var choice in BuildDirectionGradeChoicesForActiveProfile())
            DirectionGradeChoices.Add(choice);

        AnnotationSymbolChoices.Clear();
        // Symbols with blank ids are excluded. Symbols that have a drawing come first, then the
        // rest by display label, ignoring case.
        foreach (var symbol in BuildActiveProfileSymbolLibrary().Values
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .OrderByDescending(s => s.HasDrawing)
            .ThenBy(s => s.DisplayLabel, StringComparer.CurrentCultureIgnoreCase))
        {
            AnnotationSymbolChoices.Add(symbol);
        }
    }

    /// <summary>
    /// Produces the direction/grade tokens offered in the editor. The empty token always comes
    /// first. Each token is trimmed and uppercased, and duplicates are dropped case-insensitively
    /// while first-seen order is kept.
    /// </summary>
    private IEnumerable<string> BuildDirectionGradeChoicesForActiveProfile()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var yieldValues = new List<string>();
        void Yield(string value)
        {
            // A null value is treated as empty.
            var token = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (seen.Add(token))
                yieldValues.Add(token);
        }

        // Unknown/auto-detect: candidates come from the packet JSON direction/grade data.
        if (_currentPackageContract.UsesCanonicalEventModel &&
            !(ProfileCombo.SelectedItem is RecceProfileChoice))
        {
            Yield(string.Empty);
            var directions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var grades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unknownGradesWithoutDirection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_root?["classifications"] is JsonArray classifications)
            {
                foreach (var note in classifications.OfType<JsonObject>().SelectMany(c =>
                    (c["notes"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()))
                {
                    var direction = GetString(note, "direction", "").Trim().ToUpperInvariant();
                    var grade = GetString(note, "grade", "").Trim().ToUpperInvariant();
                    // Each note's own combination is offered first. Example: direction "l" and
                    // grade "3" give "L3". When both are blank the result is the empty token,
                    // which was already added.
                    Yield(direction + grade);
                    if (!string.IsNullOrWhiteSpace(direction)) directions.Add(direction);
                    if (!string.IsNullOrWhiteSpace(grade)) grades.Add(grade);
                    if (string.IsNullOrWhiteSpace(direction) && !string.IsNullOrWhiteSpace(grade)) unknownGradesWithoutDirection.Add(grade);
                }
            }

            // Then bare directions, every direction paired with every grade, and finally grades
            // seen only without a direction.
            foreach (var direction in directions) Yield(direction);
            foreach (var direction in directions)
                foreach (var grade in grades) Yield(direction + grade);
            foreach (var grade in unknownGradesWithoutDirection) Yield(grade);
            return yieldValues;
        }

        Yield(string.Empty);
        // Profile path: the left and right labels, normalized, with blanks and duplicates removed.
        var directionChoices = new[] { _profile.LeftLabel, _profile.RightLabel }
            .Select(v => (v ?? string.Empty).Trim().ToUpperInvariant())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var gradeChoices = _profile.GradeNames
            .Select(v => (v ?? string.Empty).Trim().ToUpperInvariant())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When both lists are non-empty only combinations are offered. Example: L, R with grades
        // 1, 2 give L1, L2, R1, R2. Otherwise the bare directions and grades are offered.
        if (directionChoices.Count > 0 && gradeChoices.Count > 0)
        {
            foreach (var direction in directionChoices)
                foreach (var grade in gradeChoices)
                    Yield(direction + grade);
        }
        else
        {
            foreach (var direction in directionChoices)
                Yield(direction);
            foreach (var grade in gradeChoices)
                Yield(grade);
        }

        // The straight indicator is added last, if set. Yield uppercases it like the other tokens.
        var straight = (_profile.StraightIndicatorText ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(straight))
            Yield(straight);

        return yieldValues;
    }

    private void RefreshProfileDependentDisplay()
    {
        // Choices are rebuilt before each row refreshes its display, and then the list and map are
        // redrawn.
        RefreshProfileEditorChoices();
        foreach (var row in _notes)
            row.RefreshProfileDisplay();
        NotesCardList.Items.Refresh();
        SendNotesToMap();
    }

    private void RebuildPacketSymbolDefinitions(JsonObject originalPayload, JsonObject projectNode)
    {
        // Cleared first so symbols from an earlier packet do not linger.
        _packetSymbolDefinitions.Clear();
        AddPacketSymbolsFromTree(originalPayload);
        // The project node is scanned only when it is a different object from the original
        // payload, so the same tree is never added twice.
        if (!ReferenceEquals(originalPayload, projectNode))
            AddPacketSymbolsFromTree(projectNode);
    }
}
