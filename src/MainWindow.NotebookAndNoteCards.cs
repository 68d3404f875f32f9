/*
 * Builds a read-only snapshot of the selected classification's non-deleted notes for the shared
 * notebook surface, and handles the note-card list: selection, in-place field editing and
 * compiling a note into the previous notebook line. CreateNotebookSourceSnapshot turns each
 * NoteRow into a RecceNotebookNote, reading symbols, annotations and free text from the row's
 * typed values first and its JSON second. The compile and restore handlers rebuild that snapshot,
 * load notebook settings for its profile and composition scope, change the set of compiled note
 * ids and save it before refreshing the notebook page. Card clicks go through SelectNoteFromCards,
 * which syncs the list selection under the _suppressCardSelection flag before updating map and
 * video. Card edits pause playback, apply the change through _noteEditingController and commit
 * through CommitEditedNoteRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Ponte fina entre as notas já carregadas pelo RecceEditor e a superfície de caderno partilhada.
/// A tab apenas lê o estado actual; o caderno existente centraliza cálculo/persistência.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Throws when no classification is selected, and neither compile handler catches it. Notes are
    /// filtered for deletion and sorted by Order, the same ordering the compile handler uses, so
    /// positions agree. Each name is taken from the first non-blank of several JSON locations. The
    /// profile key falls back to "classic:fallback" when the combo's selected item is not a
    /// RecceProfileChoice.
    /// </summary>
    private RecceNotebookSourceSnapshot CreateNotebookSourceSnapshot()
    {
        if (_currentClassification == null)
            throw new InvalidOperationException("Não existe uma classificativa seleccionada.");
        var notes = _notes.Where(row => !row.IsDeleted).OrderBy(row => row.Order).Select(CreateNotebookNote).ToList();
        var profileKey = (ProfileCombo.SelectedItem as RecceProfileChoice)?.ProfileKey ?? "classic:fallback";
        var rallyName = FirstNonBlank(_currentClassification.RallyName, GetString(_currentClassification.EventJson, "name"), GetString(_root, "eventName"));
        var classificationName = FirstNonBlank(GetString(_currentClassification.Json["ficha"] as JsonObject, "stageName"), _currentClassification.DisplayName, GetString(_currentClassification.Json, "name"));
        var fichaNode = _currentClassification.Json["ficha"] as JsonObject;
        // When the stored project fingerprint is blank and a root exists, it is recomputed from
        // _root; otherwise the stored value, even if blank, is passed to BuildScopeKey.
        var projectFingerprint = RecceNotebookOriginScopeService.BuildScopeKey(string.IsNullOrWhiteSpace(_currentProjectProfileFingerprint) && _root != null ? RecceLocalProfileStoreService.BuildProjectFingerprint(_root) : _currentProjectProfileFingerprint);
        // The marker prefers the classification id, then its order, then its name. Combined with
        // the project fingerprint, it scopes the saved compiled-note settings to this
        // classification.
        var classificationMarker = FirstNonBlank(_currentClassification.Json["id"]?.ToString() ?? string.Empty, _currentClassification.Json["order"]?.ToString() ?? string.Empty, classificationName);
        return new RecceNotebookSourceSnapshot(profileKey, projectFingerprint, RecceNotebookOriginScopeService.BuildScopeLabel(rallyName, projectFingerprint), RecceNotebookOriginScopeService.BuildCompositionScopeKey(projectFingerprint, classificationMarker), _profile.ProfileName, _profile.PresentationLayout, rallyName, classificationName, FirstNonBlank(ReadNestedString(_root, "source", "role"), GetString(_root, "role")), _profile.StartLabelText, _profile.EndLabelText, ResolveNotebookSourceVersion(), _profile.DistanceIncrementMeters, notes, _profile.Symbols)
        { ClassificationNumber = GetString(fichaNode, "stageNumber"), ClassificationDate = GetString(fichaNode, "stageDate"), ClassificationTime = GetString(fichaNode, "schedule"), ClassificationLocation = FirstNonBlank(GetString(fichaNode, "stageLocation"), GetString(fichaNode, "location")) };
    }

    /// <summary>
    /// START takes precedence when a row is flagged both start and end. The id falls back to
    /// "note-{RowKey}", the same rule as NotebookNoteId, so compiled-id sets match the notes built
    /// here. Annotation text is resolved separately for slots 1, 2 and 3.
    /// </summary>
    private RecceNotebookNote CreateNotebookNote(NoteRow row)
    {
        var symbols = new List<RecceNotebookSymbolReference>();
        AddNotebookSourceSymbols(symbols, row.Json);
        var kind = row.IsStart ? "START" : row.IsEnd ? "FINISH" : "NOTE";
        var hasDistance = RecceNotebookLocalVisibilityPolicy.HasDistance(row.Json, row.IsStructuralNote);
        return new RecceNotebookNote(FirstNonBlank(row.NoteId, $"note-{row.RowKey}"), row.Order, kind, row.RawPartialDistance, hasDistance, ResolveNotebookDirectionGrade(row), ResolveNotebookAnnotationText(row, 1), ResolveNotebookAnnotationText(row, 2), ResolveNotebookAnnotationText(row, 3), ResolveNotebookAdditionalText(row.Json), symbols, row.NotebookPreviousLine);
    }

    /// <summary>
    /// Snapshots are keyed case-insensitively by "id" or, failing that, "symbolId". A later
    /// snapshot with the same key replaces an earlier one, and snapshots without a key are ignored.
    /// </summary>
    private void AddNotebookSourceSymbols(ICollection<RecceNotebookSymbolReference> target, JsonObject note)
    {
        var snapshots = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        if (note["symbolSnapshots"] is JsonArray snapshotArray)
        {
            foreach (var snapshot in snapshotArray.OfType<JsonObject>())
            {
                var key = FirstNonBlank(GetString(snapshot, "id"), GetString(snapshot, "symbolId"));
                if (!string.IsNullOrWhiteSpace(key)) snapshots[key] = snapshot;
            }
        }

        // The emitted ids are the union of the trimmed "symbolIds" entries and the snapshot keys,
        // deduplicated case-insensitively, so a snapshot with no matching entry in symbolIds is
        // still emitted.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (note["symbolIds"] is JsonArray idArray)
        {
            foreach (var id in idArray)
            {
                var text = id?.ToString().Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text)) ids.Add(text);
            }
        }
        foreach (var id in snapshots.Keys) ids.Add(id);

        // The snapshot's own definition is preferred over the packet definition. When neither
        // exists, the id itself becomes the label and fallback text, the path is empty and
        // HasDrawing is false. Colour comes only from a snapshot ("color", then "strokeColor").
        foreach (var id in ids)
        {
            snapshots.TryGetValue(id, out var snapshot);
            var source = snapshot == null ? null : RecceSymbolDefinition.FromJsonSymbol(snapshot);
            if (source == null && _packetSymbolDefinitions.TryGetValue(id, out var packetSource)) source = packetSource;
            var annotationIndex = ReadNotebookAnnotationIndex(note, snapshot, source);
            target.Add(new RecceNotebookSymbolReference(id, source?.DisplayLabel ?? id, source?.FallbackText ?? id, source?.PathData ?? string.Empty, snapshot == null ? string.Empty : FirstNonBlank(GetString(snapshot, "color"), GetString(snapshot, "strokeColor")), annotationIndex, source?.HasDrawing ?? false));
        }

        // Compatibilidade com packs antigos: a aa/ab/ac continua a apontar para um
        // símbolo global quando a nota ainda não tem lista explícita de símbolos.
        foreach (var annotationIndex in new[] { 1, 2, 3 })
        {
            // A slot value produces a symbol only when ResolveUnique returns a packet definition
            // for it. Symbols already added by id, whether explicit or from an earlier slot, are
            // skipped, so the same symbol is not added twice.
            var value = RecceAnnotationSlotMapper.ReadAnnotationValue(note, annotationIndex).Trim();
            if (string.IsNullOrWhiteSpace(value)) continue;
            var source = RecceNotebookLegacySymbolSourceService.ResolveUnique(value, _packetSymbolDefinitions.Values);
            if (source == null) continue;
            if (target.Any(existing => existing.SourceId.Equals(source.Id, StringComparison.OrdinalIgnoreCase))) continue;
            target.Add(new RecceNotebookSymbolReference(source.Id, source.DisplayLabel, source.FallbackText, source.PathData, string.Empty, annotationIndex, source.HasDrawing));
        }
    }

    /// <summary>
    /// An explicit integer 1 to 3 under the first listed key that holds one wins. Otherwise the
    /// note's three slot values are compared with the definition's aliases. Only a single matching
    /// slot is used; no match, several matches or no definition all give slot 1. Example: aliases
    /// {"K","Kink"} with slot 2 holding "kink" gives 2, but if slots 1 and 3 both hold "K" the
    /// result is 1.
    /// </summary>
    private static int ReadNotebookAnnotationIndex(JsonObject note, JsonObject? symbol, RecceSymbolDefinition? source)
    {
        if (symbol != null)
        {
            foreach (var key in new[] { "annotationIndex", "annotation", "annotationSlot", "annotationNumber" })
                if (symbol[key] is JsonValue value && value.TryGetValue(out int index) && index is 1 or 2 or 3) return index;
        }

        if (source == null) return 1;
        var aliases = new[] { source.Id, source.Abbreviation, source.Name, source.FallbackText, source.DisplayLabel }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var matches = Enumerable.Range(1, 3).Where(index => aliases.Contains(RecceAnnotationSlotMapper.ReadAnnotationValue(note, index).Trim())).ToList();
        return matches.Count == 1 ? matches[0] : 1;
    }

    private static string ResolveNotebookDirectionGrade(NoteRow row)
        => RecceNotebookSourceFieldService.ResolveDirectionGrade(row.Json, row.DirectionGrade);

    /// <summary>
    /// Resolution order: the row's typed suffix text (trimmed); then the JSON keys annotationN,
    /// suffixN and the slot's letter key; then the first segment whose role is that letter key, or
    /// "annotation"/"suffix" with a matching slot index. Any index other than 1 or 2 maps to "ac".
    /// </summary>
    private static string ResolveNotebookAnnotationText(NoteRow row, int annotationIndex)
    {
        var typed = annotationIndex switch { 1 => row.Suffix1TextOnly, 2 => row.Suffix2TextOnly, 3 => row.Suffix3TextOnly, _ => string.Empty };
        if (!string.IsNullOrWhiteSpace(typed)) return typed.Trim();

        var primaryRole = annotationIndex switch { 1 => "aa", 2 => "ab", _ => "ac" };
        var suffixRole = $"suffix{annotationIndex}";
        var direct = FirstNonBlank(GetString(row.Json, $"annotation{annotationIndex}"), GetString(row.Json, suffixRole), GetString(row.Json, primaryRole));
        if (!string.IsNullOrWhiteSpace(direct)) return direct;
        if (row.Json["segments"] is not JsonArray segments) return string.Empty;
        foreach (var segment in segments.OfType<JsonObject>())
        {
            var role = GetString(segment, "role");
            var matchesPrimary = role.Equals(primaryRole, StringComparison.OrdinalIgnoreCase);
            var matchesSemanticSlot = (role.Equals("annotation", StringComparison.OrdinalIgnoreCase) || role.Equals("suffix", StringComparison.OrdinalIgnoreCase))
                && RecceAnnotationSlotMapper.GetSegmentAnnotationIndex(segment) == annotationIndex;
            // The first matching segment ends the search even if its value and text are both
            // blank, in which case the result is empty and later segments are not examined.
            if (matchesPrimary || matchesSemanticSlot) return FirstNonBlank(GetString(segment, "value"), GetString(segment, "text"));
        }
        return string.Empty;
    }

    /// <summary>
    /// Text comes from six top-level keys in the listed order, then from segments whose role is
    /// comment, observation or additionalText. Case-insensitive duplicates keep their first
    /// occurrence. Example: comment "Lama", observation "lama" and a segment "Pedras" give "Lama ·
    /// Pedras"; no text at all gives an empty string.
    /// </summary>
    private static string ResolveNotebookAdditionalText(JsonObject note)
    {
        var parts = new List<string>();
        foreach (var key in new[] { "additionalText", "comment", "comments", "observation", "observations", "freeText" })
        {
            var value = GetString(note, key);
            if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
        }
        if (note["segments"] is JsonArray segments)
        {
            foreach (var segment in segments.OfType<JsonObject>())
            {
                var role = GetString(segment, "role");
                if (!role.Equals("comment", StringComparison.OrdinalIgnoreCase) && !role.Equals("observation", StringComparison.OrdinalIgnoreCase) && !role.Equals("additionalText", StringComparison.OrdinalIgnoreCase)) continue;
                var value = FirstNonBlank(GetString(segment, "value"), GetString(segment, "text"));
                if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
            }
        }
        return string.Join(" · ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first non-blank of the root's source.appVersion, source.version, the original
    /// pack payload's source.appVersion and the root's appVersion, or an empty string when none is
    /// set.
    /// </summary>
    private string ResolveNotebookSourceVersion()
    {
        return FirstNonBlank(
            ReadNestedString(_root, "source", "appVersion"),
            ReadNestedString(_root, "source", "version"),
            ReadNestedString(_reccePackOriginalPayload, "source", "appVersion"),
            GetString(_root, "appVersion"));
    }

    /// <summary>
    /// Returns an empty string when root is null or the named property is not a JSON object.
    /// </summary>
    private static string ReadNestedString(JsonObject? root, string objectName, string propertyName)
    {
        if (root?[objectName] is not JsonObject nested) return string.Empty;
        return GetString(nested, propertyName);
    }

    /// <summary>
    /// The note's position is taken in the non-deleted list sorted by Order. Position 0 is refused,
    /// and so is -1, for example a deleted row, with the same message. A note whose previous or
    /// next neighbour is already compiled is refused, so two adjacent notes are never compiled.
    /// Example: with A, B, C, D, compiling C fails if B or D is compiled. Only after the fit check
    /// passes is the enlarged set saved.
    /// </summary>
    private void CompileNoteInPreviousLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not NoteRow note) return;
        var ordered = _notes.Where(row => !row.IsDeleted).OrderBy(row => row.Order).ToList();
        var index = ordered.IndexOf(note);
        if (index <= 0)
        {
            MessageBox.Show(this, "A primeira nota não pode ser compilada porque não existe uma nota anterior.", "Caderno", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var source = CreateNotebookSourceSnapshot();
        var settings = _notebookSettings.Load(source.ProfileKey, source.CompositionScopeKey, source.PresentationLayout, source.ProfileDistanceIncrementMeters);
        var compiled = RecceNotebookCompositionService.ResolveCompiledNoteIds(source, settings).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var previousId = NotebookNoteId(ordered[index - 1]);
        var nextId = index + 1 < ordered.Count ? NotebookNoteId(ordered[index + 1]) : string.Empty;
        if (compiled.Contains(previousId) || (!string.IsNullOrWhiteSpace(nextId) && compiled.Contains(nextId)))
        {
            MessageBox.Show(this, "Não é possível criar compilações consecutivas. Reponha primeiro a nota adjacente na linha própria.", "Caderno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var noteId = NotebookNoteId(note);
        compiled.Add(noteId);
        var symbolMappings = _notebookSettings.LoadSymbolMappingState(source.ProfileKey, source.SourceScopeKey).ConfirmedMappings;
        // These overrides (local-profile distances, rounding clamped to at least 1 m when the
        // increment is zero or negative) apply only to the candidate composition used for the fit
        // check. SaveLocalCompilation stores the loaded settings with only the compiled ids
        // changed.
        var candidateSheets = RecceNotebookCompositionService.Compose(source, settings with { CompiledNoteIds = compiled, DistanceSource = RecceNotebookDistanceSource.LocalProfile, DistanceRoundingMeters = Math.Max(1, source.ProfileDistanceIncrementMeters) }, symbolMappings);
        if (!RecceNotebookPageVisual.CandidateRowFitsGlobalScale(candidateSheets, noteId))
        {
            MessageBox.Show(this, "Esta nota não pode ser compilada porque não cabe na escala global definida pelo pior cenário de todas as folhas.", "Caderno", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SaveLocalCompilation(source, settings, compiled);
    }

    /// <summary>
    /// Remove returns false when the note was not compiled, and in that case nothing is saved or
    /// refreshed.
    /// </summary>
    private void RestoreNoteOwnLine_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not NoteRow note) return;
        var source = CreateNotebookSourceSnapshot();
        var settings = _notebookSettings.Load(source.ProfileKey, source.CompositionScopeKey, source.PresentationLayout, source.ProfileDistanceIncrementMeters);
        var compiled = RecceNotebookCompositionService.ResolveCompiledNoteIds(source, settings).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!compiled.Remove(NotebookNoteId(note))) return;
        SaveLocalCompilation(source, settings, compiled);
    }

    /// <summary>
    /// Stores a fresh case-insensitive copy of the ids over the loaded settings, then refreshes the
    /// notebook page when one exists.
    /// </summary>
    private void SaveLocalCompilation(RecceNotebookSourceSnapshot source, RecceNotebookSettings settings, IReadOnlySet<string> compiled)
    {
        _notebookSettings.Save(source.ProfileKey, source.CompositionScopeKey, settings with { CompiledNoteIds = new HashSet<string>(compiled, StringComparer.OrdinalIgnoreCase) });
        _notebookPage?.RefreshFromSource();
    }

    /// <summary>
    /// Must match the id fallback in CreateNotebookNote, or compiled-id lookups stop matching the
    /// composed notes.
    /// </summary>
    private static string NotebookNoteId(NoteRow row) => FirstNonBlank(row.NoteId, $"note-{row.RowKey}");

    /// <summary>
    /// Keeps the grid's height at one fifth of its width, for example a width of 600 gives 120. The
    /// 0.5 tolerance avoids setting the height again for sub-pixel differences, and a zero width is
    /// ignored.
    /// </summary>
    private void NoteFieldsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement grid || e.NewSize.Width <= 0) return;
        var targetHeight = e.NewSize.Width / 5;
        if (Math.Abs(grid.Height - targetHeight) <= 0.5) return;
        grid.Height = targetHeight;
    }

    /// <summary>
    /// When raised from a card, that card is selected first so AddNote_Click works from it. A row
    /// whose CanAddNoteAfter is false is refused with the END message. A sender without a NoteRow
    /// context goes straight to AddNote_Click.
    /// </summary>
    private void AddNoteAfterCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: NoteRow row })
        {
            SyncCardSelection(row);
            if (!row.CanAddNoteAfter)
            {
                MessageBox.Show("END encerra a classificativa. Adicione a nova nota antes de END.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        AddNote_Click(sender, e);
    }

    /// <summary>
    /// Selects the card's row first, when there is one, so that DeleteNote_Click applies to the
    /// right-clicked card rather than the previous selection.
    /// </summary>
    private void DeleteNoteFromCardContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: NoteRow row })
            SyncCardSelection(row);
        DeleteNote_Click(sender, e);
    }

    /// <summary>
    /// Acts only when the sender carries a NoteRow; otherwise nothing happens.
    /// </summary>
    private void ResetNoteStateFromCardContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: NoteRow row })
        {
            SyncCardSelection(row);
            ResetNoteEditorState(row);
        }
    }

    /// <summary>
    /// Marks Delete as handled and does nothing else, so the key causes no further effect here;
    /// notes are removed through the delete handlers instead.
    /// </summary>
    private void NotesCardList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Delete) return;

        e.Handled = true;
    }

    /// <summary>
    /// The delete button state is refreshed for every change, including programmatic ones. Changes
    /// made inside SyncCardSelection stop at the flag check, so the map and video selection does
    /// not run twice.
    /// </summary>
    private void NotesCardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDeleteNoteButtonState();

        if (_suppressCardSelection)
        {
            return;
        }

        if (NotesCardList.SelectedItem is not NoteRow row)
        {
            return;
        }

        SetSelectedNote(row);
        SelectNoteFromCards(row, seekVideo: true, zoomMap: true);
    }

    private NoteRow? GetSelectedNoteRow() => _selectedNoteController.GetActive(_notes, NotesCardList.SelectedItem as NoteRow);

    private void SetSelectedNote(NoteRow row) => _selectedNoteController.SetActive(row, _notes);

    /// <summary>
    /// The suppression flag is cleared in finally, so an exception from ScrollIntoView cannot leave
    /// user selections ignored.
    /// </summary>
    private void SyncCardSelection(NoteRow row, bool scrollIntoView = true)
    {
        SetSelectedNote(row);

        _suppressCardSelection = true;
        try
        {
            NotesCardList.SelectedItem = row;
            if (scrollIntoView)
            {
                NotesCardList.ScrollIntoView(row);
            }
        }
        finally
        {
            _suppressCardSelection = false;
        }

        UpdateDeleteNoteButtonState();
    }

    /// <summary>
    /// Syncs list selection, then the map (zoom optional), then optionally seeks the video, and
    /// always updates the video overlay and sync state for the row.
    /// </summary>
    private void SelectNoteFromCards(NoteRow row, bool seekVideo, bool zoomMap)
    {
        SyncCardSelection(row);
        SelectNoteOnMap(row.RowKey, zoomMap);

        if (seekVideo)
        {
            SeekVideoForNote(row, true, "note-selection");
        }

        UpdateVideoNoteOverlay(row);
        UpdateVideoSyncState(row);
    }

    /// <summary>
    /// Every click selects the note and seeks, including both clicks of a double click. The second
    /// click also opens an editor when editing is enabled, with the field named by the cell's Tag.
    /// Marking the event handled stops further mouse processing.
    /// </summary>
    private void NoteCardCell_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not NoteRow row)
        {
            return;
        }

        SelectNoteFromCards(row, seekVideo: true, zoomMap: true);

        if (_editNotesEnabled && e.ClickCount >= 2)
        {
            EditNoteCardCell(row, fe.Tag?.ToString() ?? string.Empty);
        }

        e.Handled = true;
    }

    /// <summary>
    /// The position is captured before pausing. Playing state, timeline and button change only
    /// after Pause succeeds, then the UI is redrawn at the paused time without further seeking.
    /// Does nothing when the video is not playing.
    /// </summary>
    private void PauseVideoForCardEditing()
    {
        if (!_isVideoPlaying)
        {
            return;
        }

        long pausedAtMs = GetCurrentVideoMs();

        try
        {
            RecceVideoPlaybackControlService.Pause(GetActiveVideoEngine(), _vlcMediaPlayer, VideoPlayer, _videoWebViewCommandService, _videoTimeline);
        }
        catch (Exception ex)
        {
            // The video is still playing, so the state is left as playing.
            RecceDiagnosticsService.LogException("Video / pause", ex);
            return;
        }

        _videoCurrentMs = pausedAtMs;
        _isVideoPlaying = false;
        _videoTimeline.Stop();

        if (VideoPlayPauseButton is not null)
        {
            VideoPlayPauseButton.Content = "\uE768";
        }

        UpdateUiFromVideoTime(_videoCurrentMs, true, false);
    }

    /// <summary>
    /// Guards run in order: editing enabled, row editable, row not deleted. The video is then
    /// paused before the field key is trimmed and lowercased. An unknown or empty key edits
    /// nothing, but the pause has already happened.
    /// </summary>
    private void EditNoteCardCell(NoteRow row, string field)
    {
        if (!_editNotesEnabled)
        {
            MessageBox.Show(
                "Active primeiro a edição de notas.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!row.CanEditNote)
        {
            MessageBox.Show(
                "Esta nota não pode ser editada neste contexto.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (row.IsDeleted)
        {
            MessageBox.Show(
                "Esta nota está suprimida. Use Repor nota para a recuperar antes de editar.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }


        PauseVideoForCardEditing();

        switch ((field ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "distance":
                EditNoteCardDistance(row);
                break;
            case "direction":
                EditNoteCardDirectionGrade(row);
                break;
            case "annotation1":
                EditNoteCardAnnotation(row, 1);
                break;
            case "annotation2":
                EditNoteCardAnnotation(row, 2);
                break;
            case "annotation3":
                EditNoteCardAnnotation(row, 3);
                break;
        }
    }

    /// <summary>
    /// Notes with a map position are refused, so distance stays tied to GPS. The current value is
    /// shown with up to four decimals, for example 12.5 as "12.5". Commas become dots, so "12,5"
    /// parses as 12.5. Signs and thousands separators are not accepted by the number style.
    /// </summary>
    private void EditNoteCardDistance(NoteRow row)
    {
        if (row.HasGps)
        {
            MessageBox.Show(
                "Esta nota tem posição no mapa.\n\nPara alterar a distância, mova a nota no mapa. Assim o GPS, a distância e o vídeo ficam coerentes.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var current = row.RawPartialDistance.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        var text = PromptCardText("Distância", "Distância da nota", current, numericOnly: true);
        if (text is null)
        {
            return;
        }

        if (!decimal.TryParse(text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal value) || value < 0m)
        {
            MessageBox.Show("Introduza uma distância válida.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Commits on every result other than NoChange, marking distance and map display as
        // affected.
        if (_noteEditingController.ApplyDistance(row, value) != RecceNoteEditResult.NoChange)
            CommitEditedNoteRow(row, affectsDistance: true, affectsMapDisplay: true);
    }

    /// <summary>
    /// Input is trimmed, uppercased and passed through NormalizeDuplicatedDirectionGradeSuffix
    /// before validation against DirectionGradeChoices. Invalid shows a warning, NoChange does
    /// nothing, and any other result commits with map display affected.
    /// </summary>
    private void EditNoteCardDirectionGrade(NoteRow row)
    {
        var text = PromptDirectionGrade(row.DirectionGrade);
        if (text is null) return;

        text = text.Trim().ToUpperInvariant();
        text = NormalizeDuplicatedDirectionGradeSuffix(text);
        var result = _noteEditingController.ApplyDirectionGrade(row, text, DirectionGradeChoices);
        if (result == RecceNoteEditResult.Invalid)
        {
            MessageBox.Show("Direcção/Grau não existe no perfil activo.", "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (result != RecceNoteEditResult.NoChange) CommitEditedNoteRow(row, affectsDistance: false, affectsMapDisplay: true);
    }

    /// <summary>
    /// Cancelling the prompt stops here. Invalid text also stops before any symbol is applied.
    /// Otherwise the commit runs when the text changed or the chosen symbol was actually assigned,
    /// without touching distance or map display.
    /// </summary>
    private void EditNoteCardAnnotation(NoteRow row, int annotationIndex)
    {
        var current = annotationIndex switch
        {
            1 => row.Annotation1EditText,
            2 => row.Annotation2EditText,
            3 => row.Annotation3EditText,
            _ => string.Empty
        };

        var promptResult = PromptAnnotationText(annotationIndex, current);
        if (promptResult is null) return;

        var textResult = _noteEditingController.ApplyAnnotation(row, annotationIndex, promptResult.Text);
        if (textResult == RecceNoteEditResult.Invalid) return;

        var selectedSymbol = promptResult.SelectedSymbol;
        bool symbolAssigned = selectedSymbol != null && row.ApplySelectedAnnotationSymbol(annotationIndex, selectedSymbol);
        if (textResult == RecceNoteEditResult.NoChange && !symbolAssigned) return;
        CommitEditedNoteRow(row, affectsDistance: false, affectsMapDisplay: false);
    }

    /// <summary>
    /// Hands the commit service the two flags together with callbacks for marking the session
    /// dirty, recalculating totals, file state, view refresh, card reselection, the map, the video
    /// overlay and sync state. The map callback redraws notes without refitting and reselects the
    /// row without centering.
    /// </summary>
    private void CommitEditedNoteRow(NoteRow row, bool affectsDistance, bool affectsMapDisplay) =>
        _noteEditCommitService.Commit(row, new RecceNoteEditCommitOptions(affectsDistance, affectsMapDisplay),
            _session.MarkNotesDirty, () => RecalculateTotals(true), UpdateFileState, RefreshNoteViewsAfterEdit, () => SyncCardSelection(row),
            () => { SendNotesToMap(fitView: false); SelectNoteOnMap(row.RowKey, centerMap: false); },
            () => UpdateVideoNoteOverlay(row), () => UpdateVideoSyncState(row));

    /// <summary>
    /// Items.Refresh redraws the cards so edited values appear. The notebook page is refreshed only
    /// when it exists.
    /// </summary>
    private void RefreshNoteViewsAfterEdit()
    {
        NotesCardList.Items.Refresh();
        UpdateStructuralNoteActionButtonsState();
        _notebookPage?.RefreshFromSource();
    }

    /// <summary>
    /// Places the dialog below and to the right of the mouse, offset by VideoOverlayNoteFontSize on
    /// both axes. Fallback sizes are used when Width or Height is unset or NaN. If the dialog would
    /// run past the work area it is pulled back with a 16-unit margin. Example: right edge 1920,
    /// width 420, offset left 1820 gives max(left edge, 1484). Any exception falls back to
    /// centering on the owner.
    /// </summary>
    private void PositionCardEditorDialogNearMouse(Window dialog, double fallbackWidth = 420, double fallbackHeight = 260)
    {
        if (dialog is null)
        {
            return;
        }

        try
        {
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

            var mousePos = System.Windows.Input.Mouse.GetPosition(this);
            var screenPoint = PointToScreen(mousePos);

            double width = dialog.Width > 0 && !double.IsNaN(dialog.Width)
                ? dialog.Width
                : fallbackWidth;

            double height = dialog.Height > 0 && !double.IsNaN(dialog.Height)
                ? dialog.Height
                : fallbackHeight;

            double left = screenPoint.X + VideoOverlayNoteFontSize;
            double top = screenPoint.Y + VideoOverlayNoteFontSize;

            var workArea = SystemParameters.WorkArea;

            if (left + width > workArea.Right)
            {
                left = Math.Max(workArea.Left, workArea.Right - width - 16);
            }

            if (top + height > workArea.Bottom)
            {
                top = Math.Max(workArea.Top, workArea.Bottom - height - 16);
            }

            dialog.Left = left;
            dialog.Top = top;
        }
        catch
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
