/*
 * Loads the classifications (stages) from the project JSON root into the rally and stage
 * selectors, restores the selection stored in the project, and fills the rally and stage info
 * boxes and note rows for the chosen stage. LoadClassifications builds and orders
 * ClassificationItems and hands them to RebuildRallyChoices, which groups them by rally key and
 * calls RefreshVisibleClassifications; that switches _currentClassification and calls
 * LoadSelectedClassification. The flags _loadingUi and _loadingRallyStageSelectors keep combo
 * changes made by code from being handled as user navigation. Before rows are built, notes held in
 * deleted or baseline arrays are merged into the visible "notes" array as deleted clones,
 * deduplicated by identity keys. Text-changed handlers compare the info boxes against the last
 * applied values to track pending edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the rally key, classification identity key and index under
        /// reccePcEditor.activeSelection so that GetStoredActiveSelection can restore them on the
        /// next LoadClassifications, and stamps saveInfo with the format and source kind. With no
        /// current classification it stores empty keys and index -1, which the reader turns into no
        /// index. Any old profileKey entry is dropped.
        /// </summary>
        private void StoreActiveEditorSelectionInProject()
        {
            if (_root == null)
            {
                return;
            }

            JsonObject editor = GetOrCreateObject(_root, "reccePcEditor");
            JsonObject selection = GetOrCreateObject(editor, "activeSelection");
            selection.Remove("profileKey");
            selection["rallyKey"] = _currentClassification?.RallyKey ?? string.Empty;
            // The key is built by the same BuildClassificationIdentityKey call that
            // LoadClassifications uses to match on restore, so both sides must stay in step.
            selection["classificationKey"] = _currentClassification == null ? string.Empty : BuildClassificationIdentityKey(_currentClassification.Json, _currentClassification.Index);
            selection["classificationIndex"] = _currentClassification?.Index ?? -1;
            selection["updatedAtLocal"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);

            JsonObject saveInfo = GetOrCreateObject(editor, "saveInfo");
            saveInfo["format"] = "recceeditor-json";
            // sourceKind records whether the session came from a ReccePack, but profileEmbedded is
            // always false here and the note text says the output is editor JSON rather than a
            // full pack.
            saveInfo["sourceKind"] = _session.CurrentSourceIsReccePack ? "ReccePack" : "JSON";
            saveInfo["profileEmbedded"] = false;
            saveInfo["note"] = "Este ficheiro é JSON editado pelo RecceEditor, não ReccePack completo.";
            saveInfo["updatedAtLocal"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads back what StoreActiveEditorSelectionInProject wrote. A missing editor or selection
        /// object gives three nulls. A missing classificationIndex defaults to 0, while a stored -1
        /// becomes null. Missing keys come back as empty strings, which callers treat as absent
        /// through IsNullOrWhiteSpace.
        /// </summary>
        private (string RallyKey, string ClassificationKey, int? ClassificationIndex) GetStoredActiveSelection()
        {
            var editor = _root?["reccePcEditor"] as JsonObject;
            if (editor == null)
            {
                return (null, null, null);
            }

            var selection = editor["activeSelection"] as JsonObject;
            if (selection == null)
            {
                return (null, null, null);
            }

            int selectedIndex = GetInt(selection, "classificationIndex", 0);
            string selectedRally = GetString(selection, "rallyKey", "");
            string selectedClassification = GetString(selection, "classificationKey", "");

            return (selectedRally,
                    selectedClassification,
                    selectedIndex >= 0 ? selectedIndex : null);
        }

        /// <summary>
        /// Rebuilds all selector state from _root. The pending-edit flags and owner are cleared
        /// first because the items they point to are about to be replaced. Throws
        /// InvalidDataException when there is no classifications array. Entries that are not
        /// objects are skipped, but i still counts them, so Index is always the position in the
        /// JSON array.
        /// </summary>
        private void LoadClassifications()
        {
            _rallyInfoPending = false;
            _stageInfoPending = false;
            _pendingInfoOwner = null;
            _classifications.Clear();
            _visibleClassifications.Clear();
            _rallyChoices.Clear();
            _notes.Clear();
            _currentClassification = null;

            var list = _root?["classifications"] as JsonArray;
            if (list == null)
            {
                throw new InvalidDataException("O JSON não tem a lista 'classifications'. Confirme que exportou dados completos RecceNotes, não apenas a Estrutura do Rally.");
            }

            // Stable rally keys are ensured only when there is no event classification index. With
            // an index, the rally key comes from each classification's binding.
            if (_eventClassificationIndex == null) EnsureStableRallyKeys(list);
            var loaded = new List<ClassificationItem>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is JsonObject classification)
                {
                    // With an event index, each item takes its rally name, key, order, event array
                    // index, event JSON and orphan flag from the binding. Otherwise it gets only a
                    // rally name derived from the classification itself.
                    if (_eventClassificationIndex != null)
                    {
                        RecceClassificationEventBinding binding = _eventClassificationIndex.GetBinding(classification);
                        loaded.Add(new ClassificationItem(i,
                                                          classification,
                                                          BuildClassificationDisplayName(classification, i),
                                                          binding.RallyName,
                                                          binding.RallyKey,
                                                          binding.RallyOrder,
                                                          binding.EventArrayIndex,
                                                          binding.Event,
                                                          binding.IsOrphan));
                    }
                    else
                    {
                        loaded.Add(new ClassificationItem(i,
                                                          classification,
                                                          BuildClassificationDisplayName(classification, i),
                                                          BuildClassificationRallyName(classification)));
                    }
                }
            }

            IEnumerable<ClassificationItem> orderedClassifications = loaded;
            // The sort order is rally order, then rally array index, then the classification's own
            // "order" field (falling back to its array position), then array position. For
            // example, two stages of one rally with order 2 at index 0 and order 1 at index 1 end
            // up with index 1 first. Without an event index, the JSON array order is kept as is.
            if (_eventClassificationIndex != null)
            {
                orderedClassifications = loaded
                    .OrderBy(item => item.RallyOrder)
                    .ThenBy(item => item.RallyArrayIndex)
                    .ThenBy(item => GetInt(item.Json, "order", item.Index))
                    .ThenBy(item => item.Index);
            }

            foreach (ClassificationItem item in orderedClassifications)
            {
                _classifications.Add(item);
            }

            // Restore prefers the identity key, compared without case, and falls back to the
            // stored array index. This lets a reordered array still find the same stage as long as
            // its identity key is unchanged.
            var storedSelection = GetStoredActiveSelection();
            ClassificationItem restored = null;
            if (!string.IsNullOrWhiteSpace(storedSelection.ClassificationKey))
            {
                restored = _classifications.FirstOrDefault(item =>
                    string.Equals(BuildClassificationIdentityKey(item.Json, item.Index),
                                  storedSelection.ClassificationKey,
                                  StringComparison.OrdinalIgnoreCase));
            }
            if (restored == null && storedSelection.ClassificationIndex.HasValue)
            {
                restored = _classifications.FirstOrDefault(item => item.Index == storedSelection.ClassificationIndex.Value);
            }

            // A stored rally key wins over the rally of the restored item. If that rally no longer
            // exists, RebuildRallyChoices falls back to the first rally.
            string restoredRallyKey = string.IsNullOrWhiteSpace(storedSelection.RallyKey)
                ? restored?.RallyKey
                : storedSelection.RallyKey;

            RebuildRallyChoices(restoredRallyKey, restored);
            UpdateFileState();
        }

        /// <summary>
        /// The rally to select is taken from the argument first, then the current classification,
        /// then the combo's selected item. _loadingRallyStageSelectors makes both SelectionChanged
        /// handlers ignore the combo changes made here, and the finally block resets it even when
        /// an exception is thrown.
        /// </summary>
        private void RebuildRallyChoices(string selectRallyKey, ClassificationItem selectClassification)
        {
            string previousRallyKey = selectRallyKey
                ?? _currentClassification?.RallyKey
                ?? (RallyCombo.SelectedItem as RallyChoice)?.RallyKey;

            _loadingRallyStageSelectors = true;
            try
            {
                _rallyChoices.Clear();
                // Groups are keyed by rally key without case and ordered by their smallest rally
                // order, then smallest array index, then the first item's name in the current
                // culture ignoring case. The first item of each group supplies the name, order,
                // event JSON and orphan flag. A group of three gives a label such as "Name · 3
                // classificativas".
                var groups = _classifications
                    .GroupBy(item => item.RallyKey, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(group => group.Min(item => item.RallyOrder))
                    .ThenBy(group => group.Min(item => item.RallyArrayIndex))
                    .ThenBy(group => group.First().RallyName, StringComparer.CurrentCultureIgnoreCase);

                foreach (var group in groups)
                {
                    ClassificationItem first = group.First();
                    string rallyName = first.RallyName;
                    int counter = group.Count();
                    string counterText = counter == 1 ? "1 classificativa" : $"{counter} classificativas";
                    _rallyChoices.Add(new RallyChoice($"{rallyName} · {counterText}",
                                                      group.Key,
                                                      first.RallyOrder,
                                                      first.EventJson,
                                                      first.IsOrphan));
                }

                // With no rallies, both selectors are emptied. Passing a null key makes
                // RefreshVisibleClassifications clear the stage list and its selection.
                if (_rallyChoices.Count == 0)
                {
                    RallyCombo.SelectedIndex = -1;
                    RefreshVisibleClassifications(null, null);
                    return;
                }

                // If previousRallyKey matches no choice, the first rally (index 0) is selected.
                int selectedRallyIndex = 0;
                if (!string.IsNullOrWhiteSpace(previousRallyKey))
                {
                    for (int i = 0; i < _rallyChoices.Count; i++)
                    {
                        if (string.Equals(_rallyChoices[i].RallyKey, previousRallyKey, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedRallyIndex = i;
                            break;
                        }
                    }
                }

                RallyCombo.SelectedIndex = selectedRallyIndex;
                RefreshVisibleClassifications(_rallyChoices[selectedRallyIndex].RallyKey, selectClassification);
            }
            finally
            {
                _loadingRallyStageSelectors = false;
            }
        }

        /// <summary>
        /// Fills _visibleClassifications with this rally's items, keeping the order of
        /// _classifications. selectClassification is located by reference; if it is null or belongs
        /// to another rally, the first item is chosen. The outgoing stage's video sync metadata is
        /// written and the new stage loaded only when the chosen item differs from the current one.
        /// If setting SelectedIndex already raised ClassificationCombo_SelectionChanged and loaded
        /// the item, the reference check here prevents a second load.
        /// </summary>
        private void RefreshVisibleClassifications(string rallyKey, ClassificationItem selectClassification)
        {
            _visibleClassifications.Clear();
            if (string.IsNullOrWhiteSpace(rallyKey))
            {
                ClassificationCombo.SelectedIndex = -1;
                return;
            }

            foreach (ClassificationItem item in _classifications.Where(item => string.Equals(item.RallyKey, rallyKey, StringComparison.OrdinalIgnoreCase)))
            {
                _visibleClassifications.Add(item);
            }

            if (_visibleClassifications.Count == 0)
            {
                ClassificationCombo.SelectedIndex = -1;
                return;
            }

            int selectedClassificationIndex = selectClassification == null ? 0 : _visibleClassifications.IndexOf(selectClassification);
            selectedClassificationIndex = selectedClassificationIndex >= 0 ? selectedClassificationIndex : 0;
            ClassificationCombo.SelectedIndex = selectedClassificationIndex;
            ClassificationItem nextClassification = _visibleClassifications[selectedClassificationIndex];
            if (!ReferenceEquals(_currentClassification, nextClassification))
            {
                WriteVideoSyncMetadataToCurrentClassification();
                _currentClassification = nextClassification;
                LoadSelectedClassification();
            }
        }

        /// <summary>
        /// Ignored while the form is being filled or the selectors rebuilt. If pending info edits
        /// are not resolved, the previous rally is put back and nothing else changes. A rally
        /// change always lands on that rally's first stage, because no classification is passed.
        /// </summary>
        private void RallyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingUi || _loadingRallyStageSelectors)
            {
                return;
            }

            if (!ResolvePendingInfoEditsBeforeNavigation())
            {
                RestoreCurrentRallySelection();
                return;
            }

            if (!(RallyCombo.SelectedItem is RallyChoice rallyChoice))
            {
                _visibleClassifications.Clear();
                ClassificationCombo.SelectedIndex = -1;
                return;
            }

            RefreshVisibleClassifications(rallyChoice.RallyKey, null);
        }

        /// <summary>
        /// Only _loadingRallyStageSelectors suppresses this handler. When pending info edits are
        /// not resolved, the previous stage selection is restored.
        /// </summary>
        private void ClassificationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingRallyStageSelectors)
            {
                return;
            }

            if (!ResolvePendingInfoEditsBeforeNavigation())
            {
                RestoreCurrentClassificationSelection();
                return;
            }

            if (!(ClassificationCombo.SelectedItem is ClassificationItem item)) return;
            // Video sync metadata must be written while _currentClassification still points at the
            // outgoing stage; otherwise it would be stored on the new one.
            WriteVideoSyncMetadataToCurrentClassification();
            _currentClassification = item;
            LoadSelectedClassification();
        }

        /// <summary>
        /// Pending info edits owned by this classification are applied first, without refreshing
        /// the selectors, which would re-enter selection. _loadingUi stays true while the boxes are
        /// filled so the TextChanged handlers do not mark anything pending. The finally block
        /// clears it, reapplies edit locks and refreshes the notebook page even after an error.
        /// </summary>
        private void LoadSelectedClassification()
        {
            if (_currentClassification == null) return;
            if (HasPendingInfoEdits && ReferenceEquals(_pendingInfoOwner, _currentClassification))
            {
                ApplyPendingInfoEdits(refreshSelectors: false);
            }

            _loadingUi = true;
            try
            {
                var classification = _currentClassification.Json;
                var ficha = classification["ficha"] as JsonObject;

                // Rally editing is only switched off here for orphan stages, never switched on.
                if (_currentClassification.IsOrphan)
                {
                    _editRallyEnabled = false;
                }

                // Rally fields come from the bound event JSON when there is one. Otherwise they
                // come from the ficha, with root-level eventLocation and eventObservations as
                // fallbacks.
                var eventJson = _currentClassification.EventJson;
                if (eventJson != null)
                {
                    RallyNameBox.Text = GetString(eventJson, "name", "");
                    RallyLocationBox.Text = GetString(eventJson, "location", "");
                    RallyObservationsBox.Text = GetString(eventJson, "observations", "");
                }
                else
                {
                    RallyNameBox.Text = GetString(ficha, "eventName", "");
                    RallyLocationBox.Text = GetString(ficha, "eventLocation", GetString(_root, "eventLocation", ""));
                    RallyObservationsBox.Text = GetString(ficha, "eventObservations", GetString(_root, "eventObservations", ""));
                }
                // The stage name falls back to the classification's "name", and the date falls
                // back to "createdAt". With an event index, location and observations are read
                // from "location" and "observations"; otherwise from "stageLocation" and
                // "stageObservations".
                StageNameBox.Text = GetString(ficha, "stageName", GetString(classification, "name", ""));
                StageNumberBox.Text = GetString(ficha, "stageNumber", "");
                StageDateBox.Text = GetString(ficha, "stageDate", GetString(classification, "createdAt", ""));
                StageTimeBox.Text = GetString(ficha, "schedule", "");
                StageLocationBox.Text = _eventClassificationIndex == null ? GetString(ficha, "stageLocation", "") : GetString(ficha, "location", "");
                StageObservationsBox.Text = _eventClassificationIndex == null ? GetString(ficha, "stageObservations", "") : GetString(ficha, "observations", "");
                // The values just shown become the baseline that RallyInfo_TextChanged and
                // StageInfo_TextChanged compare against.
                CaptureAppliedInfoFields();

                _selectedNoteController.Reset();
                _activeNoteController.Reset();
                _notes.Clear();

                // Deleted and baseline notes are merged into the JSON before rows are built, so
                // they appear as rows. Rows follow "order", with a missing order counting as 0.
                // OrderBy is stable, so ties keep array order, and displayOrder counts up from 0.
                bool deletedNotesIntegrated = EnsureDeletedNotesAreVisibleInStage(classification);

                var notes = classification["notes"] as JsonArray;
                if (notes != null)
                {
                    int displayOrder = 0;
                    foreach (var note in notes.OfType<JsonObject>().OrderBy(n => GetInt(n, "order", 0)))
                    {
                        _notes.Add(new NoteRow(note, this, displayOrder++));
                    }
                }

                // |= evaluates the normalisation even when the merge already reported a change,
                // and either change marks the notes dirty.
                deletedNotesIntegrated |= NormalizeDeletedDistanceCarryFromImportedState();

                if (deletedNotesIntegrated)
                {
                    _session.MarkNotesDirty();
                }

                // After the rows exist, totals, stage elapsed times, GPS display distances and
                // video sync state are computed before the map is sent the notes and fitted to
                // them.
                RecalculateTotals(false);
                _videoStageElapsedService.ComputeStageElapsedForNotes(_notes);
                PopulateMissingDisplayDistancesFromGpsIfNeeded();
                LoadVideoSyncMetadataForCurrentClassification();
                UpdateFileState();
                SendNotesToMap(fitView: true);
                UpdateVideoSyncState(GetSelectedNoteRow());
                RecceDiagnosticsService.LogInfo("Stage / load", "notes=" + _notes.Count.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                _loadingUi = false;
                ApplyEditLocks();
                _notebookPage?.RefreshFromSource();
            }
        }

        /// <summary>
        /// If "notes" is missing or empty, the first current-notes array found anywhere in the
        /// classification is copied in. Clones from deleted-note arrays and then baseline arrays
        /// are appended when they match no existing identity, and both kinds are forced to deleted
        /// state. Afterwards only the top-level deleted-note keys are removed, so they are not
        /// imported again. Returns true when the JSON changed.
        /// </summary>
        private bool EnsureDeletedNotesAreVisibleInStage(JsonObject classification)
        {
            bool changed = false;

            JsonArray notes = classification["notes"] as JsonArray;
            if (notes == null || notes.Count == 0)
            {
                JsonArray currentNotesSource = FindFirstNamedNoteArray(classification, CurrentNotesArrayKeys);
                if (currentNotesSource != null && currentNotesSource.Count > 0)
                {
                    notes = CloneJsonArray(currentNotesSource);
                    classification["notes"] = notes;
                    changed = true;
                }
            }

            // With no current-notes source either, an empty array is created so the merge below
            // always has a target.
            if (notes == null)
            {
                notes = new JsonArray();
                classification["notes"] = notes;
                changed = true;
            }

            // New keys are added to this set as clones are appended, so a note that appears in
            // several source arrays is added only once.
            HashSet<string> existingIdentities = BuildVisibleNoteIdentitySet(notes);
            int deletedAppended = 0;
            int baselineDifferenceAppended = 0;

            // Members under a key named "notes" are not searched, so the visible array that
            // receives clones during this lazy walk is not walked into.
            foreach (JsonArray sourceArray in EnumerateNamedNoteArrays(classification, DeletedNotesArrayKeys))
            {
                foreach (JsonObject source in sourceArray.OfType<JsonObject>())
                {
                    JsonObject clone = CloneJsonObject(source);
                    if (TryAppendMissingDeletedNote(notes, existingIdentities, clone, forceDeleted: true))
                    {
                        changed = true;
                        deletedAppended++;
                    }
                }
            }

            foreach (JsonArray sourceArray in EnumerateNamedNoteArrays(classification, BaselineNotesArrayKeys))
            {
                foreach (JsonObject source in sourceArray.OfType<JsonObject>())
                {
                    JsonObject clone = CloneJsonObject(source);
                    if (TryAppendMissingDeletedNote(notes, existingIdentities, clone, forceDeleted: true))
                    {
                        changed = true;
                        baselineDifferenceAppended++;
                    }
                }
            }

            foreach (string sourceKey in DeletedNotesArrayKeys)
            {
                if (classification.Remove(sourceKey))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                RecceDiagnosticsService.LogInfo("Stage / deleted-notes-visible",
                    $"Notas suprimidas integradas nos cards · deletedArrays={deletedAppended.ToString(CultureInfo.InvariantCulture)} · baselineDiff={baselineDifferenceAppended.ToString(CultureInfo.InvariantCulture)}.");
            }

            return changed;
        }

        /// <summary>
        /// Returns the first match in depth-first order, or null.
        /// </summary>
        private static JsonArray FindFirstNamedNoteArray(JsonObject classification, IReadOnlyCollection<string> acceptedKeys)
        {
            return EnumerateNamedNoteArrays(classification, acceptedKeys).FirstOrDefault();
        }

        private static IEnumerable<JsonArray> EnumerateNamedNoteArrays(JsonNode node, IReadOnlyCollection<string> acceptedKeys)
        {
            return EnumerateNamedNoteArrays(node, acceptedKeys, null, 0);
        }

        /// <summary>
        /// A lazy depth-first walk that stops below depth 12. An array is yielded when its key is
        /// accepted and it holds at least one note-like object. Every member value except "notes"
        /// is walked into, including arrays already yielded, so nested matches can follow their
        /// parent. ToList snapshots members and items before iterating them.
        /// </summary>
        private static IEnumerable<JsonArray> EnumerateNamedNoteArrays(JsonNode node, IReadOnlyCollection<string> acceptedKeys, string parentKey, int depth)
        {
            if (node == null || depth > 12) yield break;

            if (node is JsonObject obj)
            {
                foreach (KeyValuePair<string, JsonNode> kvp in obj.ToList())
                {
                    if (kvp.Value is JsonArray arr)
                    {
                        if (IsAcceptedNoteArrayKey(kvp.Key, acceptedKeys) && LooksLikeNotesArray(arr))
                        {
                            yield return arr;
                        }
                    }

                    if (!kvp.Key.Equals("notes", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (JsonArray nested in EnumerateNamedNoteArrays(kvp.Value, acceptedKeys, kvp.Key, depth + 1))
                        {
                            yield return nested;
                        }
                    }
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (JsonNode item in arr.ToList())
                {
                    foreach (JsonArray nested in EnumerateNamedNoteArrays(item, acceptedKeys, parentKey, depth + 1))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>
        /// Exact key match, ignoring case.
        /// </summary>
        private static bool IsAcceptedNoteArrayKey(string key, IReadOnlyCollection<string> acceptedKeys)
        {
            return acceptedKeys.Any(k => key.Equals(k, StringComparison.OrdinalIgnoreCase));
        }

        private static bool LooksLikeNotesArray(JsonArray arr)
        {
            return arr.OfType<JsonObject>().Any(LooksLikeNoteForVisibilityImport);
        }

        /// <summary>
        /// Only the presence of a key is checked, not its value, so an object holding just "type"
        /// already counts.
        /// </summary>
        private static bool LooksLikeNoteForVisibilityImport(JsonObject obj)
        {
            return obj.ContainsKey("order")
                || obj.ContainsKey("partialDistance")
                || obj.ContainsKey("totalDistance")
                || obj.ContainsKey("segments")
                || obj.ContainsKey("manualSuffix")
                || obj.ContainsKey("noteKind")
                || obj.ContainsKey("kind")
                || obj.ContainsKey("noteType")
                || obj.ContainsKey("type");
        }

        /// <summary>
        /// Collects every identity key of every object note into one set that ignores case.
        /// </summary>
        private static HashSet<string> BuildVisibleNoteIdentitySet(JsonArray notes)
        {
            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonObject note in notes.OfType<JsonObject>())
            {
                foreach (string key in BuildNoteIdentityKeys(note))
                {
                    identities.Add(key);
                }
            }
            return identities;
        }

        /// <summary>
        /// The clone is skipped when any of its keys is already known. A clone with no keys at all
        /// (no id field and no order) is always appended. With forceDeleted false, it is marked
        /// deleted only when the adapter reads a PC deleted state. Its keys are then registered so
        /// later copies are skipped.
        /// </summary>
        private static bool TryAppendMissingDeletedNote(JsonArray notes, HashSet<string> existingKeys, JsonObject clone, bool forceDeleted)
        {
            List<string> keys = BuildNoteIdentityKeys(clone).ToList();
            if (keys.Count > 0 && keys.Any(existingKeys.Contains))
            {
                return false;
            }

            if (forceDeleted || RecceAndroidDeleteStateAdapter.ReadPcDeletedState(clone))
            {
                MarkImportedCloneAsDeletedForEditor(clone);
            }

            notes.Add(clone);
            foreach (string key in keys)
            {
                existingKeys.Add(key);
            }
            return true;
        }

        /// <summary>
        /// A non-blank normalised kind replaces noteKind. The note is flagged as deleted under
        /// reccePcEditor, and noteState defaults to "original" when blank. An existing
        /// originalNoteSnapshot is kept. Otherwise a snapshot is taken from the clone, stripped of
        /// its reccePcEditor object, with noteKind set to the normalised kind even when that kind
        /// is blank.
        /// </summary>
        private static void MarkImportedCloneAsDeletedForEditor(JsonObject clone)
        {
            string kind = RecceAndroidDeleteStateAdapter.GetActiveNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(clone));
            if (!string.IsNullOrWhiteSpace(kind))
            {
                clone["noteKind"] = kind;
            }

            JsonObject pc = GetOrCreateObject(clone, "reccePcEditor");
            pc["noteDeleted"] = true;
            if (string.IsNullOrWhiteSpace(GetString(pc, "noteState", "")))
            {
                pc["noteState"] = "original";
            }

            if (!(pc["originalNoteSnapshot"] is JsonObject))
            {
                JsonObject snapshot = CloneJsonObject(clone);
                snapshot.Remove("reccePcEditor");
                snapshot["noteKind"] = kind;
                pc["originalNoteSnapshot"] = snapshot;
            }
        }

        /// <summary>
        /// Yields several independent keys per note: one per non-blank id-like field and a
        /// composite "sig:" key. A match on any one counts as the same note; an order number alone
        /// is no identity, since a deleted note may share it with a live one.
        /// </summary>
        private static IEnumerable<string> BuildNoteIdentityKeys(JsonObject note)
        {
            // The key carries the lowercased field name and the trimmed value, so {"id":" A1 "}
            // yields "id:A1".
            foreach (string key in new[] { "id", "uuid", "noteId", "note_id", "noteUuid", "note_uuid", "stableId", "stable_id", "localId", "local_id" })
            {
                string value = GetString(note, key, "");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return key.ToLowerInvariant() + ":" + value.Trim();
                }
            }

            // int.MinValue marks a missing order; without an order no "sig:" key is produced.
            int order = GetInt(note, "order", int.MinValue);

            // A missing distance becomes decimal.MinValue in the signature, so a note without a
            // partial distance only matches another note also missing it.
            decimal partial = GetDecimal(note, "partialDistance") ?? decimal.MinValue;
            decimal total = GetDecimal(note, "totalDistance") ?? decimal.MinValue;
            string kindKey = RecceAndroidDeleteStateAdapter.GetActiveNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(note));
            string direction = GetString(note, "direction", "");
            string grade = GetString(note, "grade", "");
            string suffix = GetString(note, "manualSuffix", "");
            string segmentsSignature = BuildSegmentIdentitySignature(note["segments"] as JsonArray);

            // For order 3, partial 120.5 and total 980, the key starts "sig:3|120.5|980|",
            // followed by kind, direction, grade, suffix and the segment signature.
            if (order != int.MinValue)
            {
                yield return "sig:" + string.Join("|", new[]
                {
                    order.ToString(CultureInfo.InvariantCulture),
                    partial.ToString(CultureInfo.InvariantCulture),
                    total.ToString(CultureInfo.InvariantCulture),
                    kindKey,
                    direction,
                    grade,
                    suffix,
                    segmentsSignature
                });
            }
        }

        /// <summary>
        /// Each object segment becomes type:value:text:symbolId:symbol, and the segments are joined
        /// with ";". Items that are not objects are skipped. For example, {type:"curve",value:"4"}
        /// and {type:"text",text:"caution"} give "curve:4:::;text::caution::".
        /// </summary>
        private static string BuildSegmentIdentitySignature(JsonArray segments)
        {
            if (segments == null || segments.Count == 0)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            foreach (JsonObject segment in segments.OfType<JsonObject>())
            {
                parts.Add(string.Join(":", new[]
                {
                    GetString(segment, "type", ""),
                    GetString(segment, "value", ""),
                    GetString(segment, "text", ""),
                    GetString(segment, "symbolId", ""),
                    GetString(segment, "symbol", "")
                }));
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// For an orphan stage it only shows the message, leaving rally editing off. Otherwise it
        /// toggles the rally edit lock.
        /// </summary>
        private void RallyEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentClassification?.IsOrphan == true)
            {
                MessageBox.Show("Esta classificativa não está associada a nenhum Rally no ficheiro de origem.\n\nA associação foi preservada sem alterações e os dados do Rally não podem ser editados nesta versão.",
                                "RecceEditor · Classificativa sem Rally",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                return;
            }

            _editRallyEnabled = !_editRallyEnabled;
            ApplyEditLocks();
        }

        private void StageEditButton_Click(object sender, RoutedEventArgs e)
        {
            _editStageEnabled = !_editStageEnabled;
            ApplyEditLocks();
        }

        /// <summary>
        /// After toggling the notes lock, the notes are re-sent to the map without refitting, and
        /// the map is re-centred on the selected note so it reflects the new edit state.
        /// </summary>
        private void NotesEditButton_Click(object sender, RoutedEventArgs e)
        {
            _editNotesEnabled = !_editNotesEnabled;
            ApplyEditLocks();
            SendNotesToMap(false);
            NoteRow selected = GetSelectedNoteRow();
            if (selected != null)
            {
                SelectNoteOnMap(selected.RowKey, centerMap: true);
            }
        }

        /// <summary>
        /// Ignored while loading or when the rally boxes are read-only. The first edit makes the
        /// current classification the owner of the pending edits. The rally counts as pending when
        /// any box differs ordinally from its applied value, so retyping the original text clears
        /// it again.
        /// </summary>
        private void RallyInfo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loadingUi || RallyNameBox.IsReadOnly) return;
            if (_pendingInfoOwner == null)
            {
                _pendingInfoOwner = _currentClassification;
            }
            _rallyInfoPending = !string.Equals(RallyNameBox.Text, _appliedRallyName, StringComparison.Ordinal)
                             || !string.Equals(RallyLocationBox.Text, _appliedRallyLocation, StringComparison.Ordinal)
                             || !string.Equals(RallyObservationsBox.Text, _appliedRallyObservations, StringComparison.Ordinal);
            ClearPendingInfoOwnerWhenClean();
            UpdateFileState();
        }

        /// <summary>
        /// Works like RallyInfo_TextChanged but compares the six stage boxes, and it also needs a
        /// current classification.
        /// </summary>
        private void StageInfo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loadingUi || StageNameBox.IsReadOnly || _currentClassification == null) return;
            if (_pendingInfoOwner == null)
            {
                _pendingInfoOwner = _currentClassification;
            }
            _stageInfoPending = !string.Equals(StageNameBox.Text, _appliedStageName, StringComparison.Ordinal)
                             || !string.Equals(StageNumberBox.Text, _appliedStageNumber, StringComparison.Ordinal)
                             || !string.Equals(StageDateBox.Text, _appliedStageDate, StringComparison.Ordinal)
                             || !string.Equals(StageTimeBox.Text, _appliedStageTime, StringComparison.Ordinal)
                             || !string.Equals(StageLocationBox.Text, _appliedStageLocation, StringComparison.Ordinal)
                             || !string.Equals(StageObservationsBox.Text, _appliedStageObservations, StringComparison.Ordinal);
            ClearPendingInfoOwnerWhenClean();
            UpdateFileState();
        }

    }
}
