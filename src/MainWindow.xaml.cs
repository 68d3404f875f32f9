/*
 * The main window's shared state and its general-purpose handlers. Fields hold the collections
 * bound to the combos and the card list, the controllers and services, layout sizes and timers,
 * which the constructor wires together. The diagnostics code builds text summaries and saves a
 * support report. Rally and stage text edits stay pending until applied: applying writes them to
 * JSON, records the applied values and marks the project dirty, and navigation first asks whether
 * to apply, discard or cancel. Rally fields go to the event JSON when one exists, otherwise to
 * each sibling classification's "ficha" and to the root or an active-rally edit node.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using ZXing;
using ZXing.Common;

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// _classifications is the full list. _visibleClassifications is what ClassificationCombo
        /// shows, and _notes feeds NotesCardList and the map-drag logic.
        /// </summary>
        private readonly ObservableCollection<ClassificationItem> _classifications = new();
        private readonly ObservableCollection<RallyChoice> _rallyChoices = new();
        private readonly ObservableCollection<ClassificationItem> _visibleClassifications = new();
        private readonly ObservableCollection<NoteRow> _notes = new();
        private readonly ObservableCollection<RecceSymbolDefinition> _profileSymbolPreviews = new();
        private readonly ObservableCollection<RecceProfileChoice> _availableProfiles = new();
        private readonly RecceLocalProfileStoreService _localProfileStore = new(null);
        private IReadOnlyList<RecceProfileChoice> _sourceProfileHints = Array.Empty<RecceProfileChoice>();
        private string _currentProjectProfileFingerprint = string.Empty;

        public ObservableCollection<string> DirectionGradeChoices { get; } = new();
        public ObservableCollection<RecceSymbolDefinition> AnnotationSymbolChoices { get; } = new();

        /// <summary>
        /// Symbol lookups by key ignore case.
        /// </summary>
        private readonly Dictionary<string, RecceSymbolDefinition> _packetSymbolDefinitions =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly RecceMapController _mapController = new();
        private readonly RecceVideoController _videoController = new();
        private readonly RecceVideoTimelineNavigationService _videoTimelineNavigationService = new();
        private readonly RecceVideoMapPositionService _videoMapPositionService = new();
        private readonly RecceVideoMapNoteSyncService _videoMapNoteSyncService = new();
        private readonly RecceVideoTimestampSyncService _videoTimestampSyncService = new();
        private readonly RecceVideoTimestampSyncApplyService _videoTimestampSyncApplyService = new();
        private readonly RecceVideoTimestampSyncCommitService _videoTimestampSyncCommitService = new();
        private readonly RecceVideoOverlayStateService _videoOverlayStateService = new();
        private readonly RecceVideoTimelineState _videoTimeline = new();
        private readonly RecceActiveNoteController _activeNoteController = new();
        private readonly VideoSyncMetadataService _videoSyncMetadataService = new();
        /// <summary>
        /// Until a package is loaded, the contract defaults to the legacy editor kind that
        /// preserves editor draft state, with an empty list.
        /// </summary>
        private ReccePackageContractDescriptor _currentPackageContract =
            new ReccePackageContractDescriptor(
                ReccePackageContractKind.LegacyEditor,
                RecceProjectImportStateMode.PreserveEditorDraftState,
                Array.Empty<string>());
        /// <summary>
        /// Session dirty tracking, split into notes (MarkNotesDirty) and project data
        /// (MarkProjectDirty).
        /// </summary>
        private readonly EditorSessionState _session = new();
        /// <summary>
        /// The license is read once when the window is constructed and logged at startup.
        /// </summary>
        private RecceLicenseSnapshot _licenseSnapshot = RecceLicenseStore.Load();
        /// <summary>
        /// The rally and stage box texts as they were last applied or captured. They are refreshed
        /// by CaptureAppliedRallyFields and CaptureAppliedStageFields.
        /// </summary>
        private string _appliedRallyName = string.Empty;
        private string _appliedRallyLocation = string.Empty;
        private string _appliedRallyObservations = string.Empty;
        private string _appliedStageName = string.Empty;
        private string _appliedStageNumber = string.Empty;
        private string _appliedStageDate = string.Empty;
        private string _appliedStageTime = string.Empty;
        private string _appliedStageLocation = string.Empty;
        private string _appliedStageObservations = string.Empty;
        private readonly RecceLayoutModeState _layoutMode = new();
        /// <summary>
        /// Panel sizes used when a panel is visible. Pixel values for the side panel, gaps and
        /// toggles; star weights for map and video, so those share the remaining space in ratio.
        /// </summary>
        private readonly GridLength _leftPanelVisibleWidth = new(320);
        private readonly GridLength _leftPanelToggleWidth = new(4);
        private readonly GridLength _videoPanelVisibleWidth = new(0.95, GridUnitType.Star);
        private readonly GridLength _mapPanelVisibleHeight = new(0.70, GridUnitType.Star);
        private readonly GridLength _videoPanelVisibleHeight = new(1.30, GridUnitType.Star);
        private readonly GridLength _mediaPanelGapHeight = new(4);
        private readonly GridLength _videoPanelToggleWidth = new(18);
        /// <summary>
        /// A 40 ms tick, about 25 per second, drives VideoTimer_Tick. It starts in the constructor
        /// and keeps running.
        /// </summary>
        private readonly DispatcherTimer _videoTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// Each Start arms one hide after 2 seconds. The tick handler stops the timer, so it never
        /// repeats on its own.
        /// </summary>
        private readonly DispatcherTimer _videoNoteOverlayHideTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Slider drags only record a pending position. The seek happens 80 ms after the last
        /// restart.
        /// </summary>
        private readonly DispatcherTimer _videoSliderSeekDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        /// <summary>
        /// Index 3 points to 1.0 in this array, matching the initial rate below. Change both
        /// together.
        /// </summary>
        private readonly double[] _videoPlaybackRates = new[] { 0.25d, 0.5d, 0.75d, 1.0d };
        private int _videoPlaybackRateIndex = 3;
        private double _videoPlaybackRate = 1.0d;
        private readonly RecceSelectedNoteController _selectedNoteController = new();
        private readonly RecceNoteEditingController _noteEditingController = new();
        private readonly RecceNoteEditCommitService _noteEditCommitService = new();
        private readonly RecceNoteStateCommitService _noteStateCommitService = new();
        private readonly RecceLayoutStateController _layoutStateController = new();
        private readonly RecceVideoFullscreenLayoutController _videoFullscreenLayoutController = new();

        private RecceProfileContext _profile = RecceProfileContext.Fallback;

        private string _routeMode = "smooth";

        private readonly GridLength _mapPanelVisibleWidth = new(1.05, GridUnitType.Star);

        /// <summary>
        /// "—" is the placeholder active card and is also applied in the constructor.
        /// </summary>
        private string _activeCard = "—";
        private string _videoNoteMode = "recce";

        private readonly RecceNotebookLocalSettingsService _notebookSettings = new(null);

        /// <summary>
        /// InitializeComponent must run first because the named controls are used below.
        /// DataContext is the window itself, so the public choice collections resolve in bindings.
        /// Item sources are attached to the private collections, and window, video-view and panel
        /// events all re-place the note overlay.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _videoWebViewCommandService = new RecceVideoWebViewCommandService(PostVideoCommand);
            _videoStageElapsedService = new RecceVideoStageElapsedService(_videoTimestampSyncService);
            DataContext = this;
            InitializeVlcVideoEngine();
            UpdateVideoSpeedButton();
            UpdateVideoModeButtons();
            SetActiveCard("—");
            UpdateVisibilityToggleButtons();

            RallyCombo.ItemsSource = _rallyChoices;
            ClassificationCombo.ItemsSource = _visibleClassifications;
            NotesCardList.ItemsSource = _notes;
            ProfileSymbolPreviewList.ItemsSource = _profileSymbolPreviews;
            ProfileCombo.ItemsSource = _availableProfiles;

            RecceDiagnosticsService.LogInfo("Licensing / startup", RecceLicenseGate.BuildShortStatus(_licenseSnapshot));

            SourceInitialized += MainWindow_SourceInitialized;
            Loaded += MainWindow_Loaded;
            LocationChanged += (_, _) => RefreshVideoNoteOverlayPlacement(true);
            SizeChanged += (_, _) => RefreshVideoNoteOverlayPlacement(false);
            StateChanged += (_, _) =>
            {
                UpdateWindowChromeState();
                RefreshVideoNoteOverlayPlacement(true);
            };
            Activated += (_, _) => RefreshVideoNoteOverlayPlacement(true);
            Deactivated += (_, _) => RefreshVideoNoteOverlayPlacement(false);

            // The video view and panel border are null-checked before resize handlers are attached
            // to them.
            if (VlcVideoView != null)
            {
                VlcVideoView.SizeChanged += (_, _) => RefreshVideoNoteOverlayPlacement(false);
            }

            if (VideoPanelBorder != null)
            {
                VideoPanelBorder.SizeChanged += (_, _) => RefreshVideoNoteOverlayPlacement(false);
            }

            _videoTimer.Tick += VideoTimer_Tick;
            _videoTimer.Start();

            _videoNoteOverlayHideTimer.Tick += (_, _) =>
            {
                _videoNoteOverlayHideTimer.Stop();
                HideVideoNoteOverlayUi();
            };

            // The debounce is one-shot. The pending value is cleared before seeking, so a later
            // slider move records a fresh target, and a pending seek is dropped when no video is
            // loaded.
            _videoSliderSeekDebounceTimer.Tick += (_, _) =>
            {
                _videoSliderSeekDebounceTimer.Stop();
                if (_pendingSliderSeekMs.HasValue && _isVideoLoaded)
                {
                    var positionMs = _pendingSliderSeekMs.Value;
                    _pendingSliderSeekMs = null;
                    SetVideoPositionOnly(positionMs);
                }
            };

            // Edit locks, video sync state and window chrome are set last, after all handlers and
            // sources are in place.
            ApplyEditLocks();
            UpdateVideoSyncState(null);
            UpdateWindowChromeState();
        }

        /// <summary>
        /// Opens the button's context menu on a normal click and anchors it to that button through
        /// PlacementTarget.
        /// </summary>
        private void OpenContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void ShowDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                RecceDiagnosticsService.BuildDiagnosticsText(CreateDiagnosticsSnapshot()),
                "Suporte",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// The combos are read with ?., so a missing control gives a null selection instead of an
        /// exception.
        /// </summary>
        private RecceDiagnosticsSnapshot CreateDiagnosticsSnapshot()
        {
            return RecceDiagnosticsService.CreateSnapshot(
                _session,
                ProfileCombo?.SelectedItem as RecceProfileChoice,
                _profile,
                RallyCombo?.SelectedItem as RallyChoice,
                ClassificationCombo?.SelectedItem as ClassificationItem,
                _notes.Count,
                HasUnsavedChanges(),
                FormatDiagnosticsNoteStateSummary(),
                FormatDiagnosticsSelectedNoteSummary(),
                FormatDiagnosticsVideoSummary(),
                FormatDiagnosticsLayoutSummary());
        }

        /// <summary>
        /// Modified and original counts leave out deleted rows. New rows are counted whether
        /// deleted or not, so the categories can overlap. An empty list returns "—".
        /// </summary>
        private string FormatDiagnosticsNoteStateSummary()
        {
            if (_notes.Count == 0)
                return "—";

            var activeCount = _notes.Count(n => !n.IsDeleted);
            var deletedCount = _notes.Count(n => n.IsDeleted);
            var newCount = _notes.Count(n => n.EditState == NoteEditState.New);
            var modifiedCount = _notes.Count(n => n.EditState == NoteEditState.Modified && !n.IsDeleted);
            var originalCount = _notes.Count(n => n.EditState == NoteEditState.Original && !n.IsDeleted);

            return $"activas={activeCount.ToString(CultureInfo.InvariantCulture)}; " +
                   $"original={originalCount.ToString(CultureInfo.InvariantCulture)}; " +
                   $"novo={newCount.ToString(CultureInfo.InvariantCulture)}; " +
                   $"modificado={modifiedCount.ToString(CultureInfo.InvariantCulture)}; " +
                   $"suprimidas={deletedCount.ToString(CultureInfo.InvariantCulture)}";
        }

        private string FormatDiagnosticsSelectedNoteSummary()
        {
            var row = GetSelectedNoteRow();
            if (row == null)
                return "—";

            return $"Nota {row.DisplayIndex.ToString(CultureInfo.InvariantCulture)} · estado={row.EditStateLabel} · {(row.IsDeleted ? "suprimida" : "activa")}";
        }

        /// <summary>
        /// A zero position is shown as "00:00.0", zero duration as "—", and an unknown start offset
        /// as "início por definir".
        /// </summary>
        private string FormatDiagnosticsVideoSummary()
        {
            var fileText = string.IsNullOrWhiteSpace(_currentVideoPath) ? "sem ficheiro" : Path.GetFileName(_currentVideoPath);
            var durationText = _videoDurationMs > 0 ? FormatMs(_videoDurationMs) : "—";
            var positionText = _videoCurrentMs > 0 ? FormatMs(_videoCurrentMs) : "00:00.0";
            var startText = _videoStartOffsetMs.HasValue ? "início=" + FormatSignedMs(_videoStartOffsetMs.Value) : "início por definir";
            var adjustmentText = _manualVideoAdjustmentMs != 0 ? "ajuste=" + FormatSignedMs(_manualVideoAdjustmentMs) : "sem ajuste";

            return $"ficheiro={fileText}; carregado={(_isVideoLoaded ? "sim" : "não")}; reprodução={(_isVideoPlaying ? "a reproduzir" : "em pausa")}; posição={positionText}/{durationText}; {startText}; {adjustmentText}";
        }

        private string FormatDiagnosticsLayoutSummary()
        {
            return $"painel={(_layoutMode.LeftPanelHidden ? "oculto" : "visível")}; mapa={(_layoutMode.MapPanelHidden ? "oculto" : "visível")}; vídeo={(_layoutMode.VideoPanelHidden ? "oculto" : "visível")}; janela cheia={(_layoutMode.VideoFullscreenMode ? "sim" : "não")}";
        }

        /// <summary>
        /// The report is built from a fresh snapshot and shown for confirmation first. Declining
        /// that preview or the file dialog ends silently. The default file name uses the local
        /// clock, the text is written as UTF-8, and any exception is logged and reported as a
        /// warning.
        /// </summary>
        private void SaveDiagnosticsReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var report = RecceDiagnosticsService.BuildDiagnosticsReport(CreateDiagnosticsSnapshot(), null);
                if (!ConfirmDiagnosticsReportPreview(report))
                    return;

                var dialog = new SaveFileDialog
                {
                    Title = "Guardar relatório para suporte",
                    Filter = "Relatório para suporte (*.txt)|*.txt|Todos os ficheiros (*.*)|*.*",
                    FileName = $"RecceEditor_Diagnostico_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                };

                if (dialog.ShowDialog(this) != true)
                    return;

                File.WriteAllText(dialog.FileName, report, Encoding.UTF8);
                RecceDiagnosticsService.LogInfo("Diagnostics / save report", "relatório gravado");
                MessageBox.Show(
                    "Relatório para suporte guardado com sucesso.",
                    "Suporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogException("Diagnostics / save report", ex);
                MessageBox.Show(
                    "Não foi possível guardar o relatório para suporte.",
                    "Suporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // ---- Info pendente (apply/discard)
        private bool HasPendingInfoEdits => _rallyInfoPending || _stageInfoPending;

        /// <summary>
        /// The button does nothing unless rally edits are pending. Applying it also refreshes the
        /// selector names.
        /// </summary>
        private void ApplyRallyChanges_Click(object sender, RoutedEventArgs e)
        {
            if (!_rallyInfoPending) return;
            ApplyRallyInfoChanges(refreshSelectors: true);
        }

        private void ApplyStageChanges_Click(object sender, RoutedEventArgs e)
        {
            if (!_stageInfoPending) return;
            ApplyStageInfoChanges(refreshSelectors: true);
        }

        /// <summary>
        /// Each part is applied without its own selector refresh. Names are refreshed once at the
        /// end, and only if something was applied.
        /// </summary>
        private void ApplyPendingInfoEdits(bool refreshSelectors)
        {
            var appliedAny = false;

            if (_rallyInfoPending)
            {
                ApplyRallyInfoChanges(refreshSelectors: false);
                appliedAny = true;
            }

            if (_stageInfoPending)
            {
                ApplyStageInfoChanges(refreshSelectors: false);
                appliedAny = true;
            }

            if (refreshSelectors && appliedAny)
            {
                RefreshClassificationDisplayNames();
            }
        }

        /// <summary>
        /// Steps run in order: JSON written, pending flag cleared, applied texts captured, project
        /// dirtied. The owner is cleared only once both rally and stage are clean, then selectors
        /// and file state refresh.
        /// </summary>
        private void ApplyRallyInfoChanges(bool refreshSelectors)
        {
            WriteRallyInfoToJson();

            _rallyInfoPending = false;
            CaptureAppliedRallyFields();
            _session.MarkProjectDirty();
            ClearPendingInfoOwnerWhenClean();

            if (refreshSelectors)
            {
                RefreshClassificationDisplayNames();
            }

            UpdateFileState();
        }

        private void ApplyStageInfoChanges(bool refreshSelectors)
        {
            WriteStageInfoToJson();

            _stageInfoPending = false;
            CaptureAppliedStageFields();
            _session.MarkProjectDirty();
            ClearPendingInfoOwnerWhenClean();

            if (refreshSelectors)
            {
                RefreshClassificationDisplayNames();
            }

            UpdateFileState();
        }

        // Retorna false se o utilizador escolheu Cancelar e a navegação deve ser abortada.
        // Se escolher Aplicar, aplica sem atualizar os combos.
        // Se escolher Descartar, descarta as pendências.
        private bool ResolvePendingInfoEditsBeforeNavigation()
        {
            if (!HasPendingInfoEdits) return true;

            var answer = MessageBox.Show(
                "Existem alterações por aplicar nos dados do Rally ou da Classificativa.\n\n" +
                "Pretende aplicá-las antes de continuar?",
                "RecceEditor · Alterações por aplicar",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (answer == MessageBoxResult.Cancel)
                return false;

            if (answer == MessageBoxResult.Yes)
                ApplyPendingInfoEdits(refreshSelectors: false);
            else
                DiscardPendingInfoEdits();

            return true;
        }

        /// <summary>
        /// Clears the pending flags and owner without touching JSON. The boxes keep whatever text
        /// they hold.
        /// </summary>
        private void DiscardPendingInfoEdits()
        {
            _rallyInfoPending = false;
            _stageInfoPending = false;
            _pendingInfoOwner = null;
            UpdateFileState();
        }

        /// <summary>
        /// The selection is set with _loadingRallyStageSelectors raised so selection handlers can
        /// tell a programmatic change apart. The finally block lowers it even on failure. No
        /// matching key selects nothing.
        /// </summary>
        private void RestoreCurrentRallySelection()
        {
            if (_currentClassification == null)
                return;

            _loadingRallyStageSelectors = true;
            try
            {
                RallyCombo.SelectedItem = _rallyChoices.FirstOrDefault(item =>
                    string.Equals(item.RallyKey, _currentClassification.RallyKey, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _loadingRallyStageSelectors = false;
            }
        }

        private void RestoreCurrentClassificationSelection()
        {
            if (_currentClassification == null)
                return;

            _loadingRallyStageSelectors = true;
            try
            {
                ClassificationCombo.SelectedItem = _currentClassification;
            }
            finally
            {
                _loadingRallyStageSelectors = false;
            }
        }

        // Captura os campos de texto Rally + Classificativa sem escrever em JSON.
        private void CaptureAppliedInfoFields()
        {
            CaptureAppliedRallyFields();
            CaptureAppliedStageFields();
            _rallyInfoPending = false;
            _stageInfoPending = false;
            _pendingInfoOwner = null;
        }

        private void CaptureAppliedRallyFields()
        {
            _appliedRallyName = RallyNameBox.Text;
            _appliedRallyLocation = RallyLocationBox.Text;
            _appliedRallyObservations = RallyObservationsBox.Text;
        }

        private void CaptureAppliedStageFields()
        {
            _appliedStageName = StageNameBox.Text;
            _appliedStageNumber = StageNumberBox.Text;
            _appliedStageDate = StageDateBox.Text;
            _appliedStageTime = StageTimeBox.Text;
            _appliedStageLocation = StageLocationBox.Text;
            _appliedStageObservations = StageObservationsBox.Text;
        }

        private void ClearPendingInfoOwnerWhenClean()
        {
            if (!HasPendingInfoEdits)
                _pendingInfoOwner = null;
        }

        /// <summary>
        /// Writes the rally boxes, trimmed, into JSON. With no loaded root it does nothing, and
        /// with no "classifications" array it writes the root-level event fields.
        /// </summary>
        private void WriteRallyInfoToJson()
        {
            if (_root is null)
                return;

            var eventName = RallyNameBox.Text.Trim();
            var eventLocation = RallyLocationBox.Text.Trim();
            var eventObservations = RallyObservationsBox.Text.Trim();

            if (_root["classifications"] is JsonArray classifications)
            {
                // Escopo: o rally da classificativa atual.
                var targetRallyKey = _currentClassification is null
                    ? string.Empty
                    : _currentClassification.RallyKey;

                // Siblings are the classifications sharing the current rally key, compared
                // case-insensitively, or the current item itself. With no current classification
                // the first condition makes every classification a sibling.
                var rallySiblings = _classifications
                    .Where(item => _currentClassification is null
                        || string.Equals(item.RallyKey, targetRallyKey, StringComparison.OrdinalIgnoreCase)
                        || ReferenceEquals(item, _currentClassification))
                    .Select(item => item.Json)
                    .ToList();

                if (rallySiblings.Count == 0 && _currentClassification is not null)
                    rallySiblings.Add(_currentClassification.Json);

                var currentEventJson = _currentClassification?.EventJson;

                // When an event JSON exists it owns the name, location and observations. Siblings
                // only get "eventName" in their "ficha".
                if (currentEventJson is not null)
                {
                    // O dono editável do evento é o JSON do evento.
                    currentEventJson["name"] = eventName;
                    currentEventJson["location"] = eventLocation;
                    currentEventJson["observations"] = eventObservations;

                    foreach (var sibling in rallySiblings)
                    {
                        var compatibilityFicha = GetOrCreateObject(sibling, "ficha");
                        compatibilityFicha["eventName"] = eventName;
                    }

                    return;
                }

                // An orphan classification with no event JSON returns without touching any
                // classification or the root.
                if (_currentClassification?.IsOrphan == true)
                {
                    // Sem evento real. Não tocar noutros rallies nem escrever no eventName global.
                    return;
                }

                foreach (var sibling in rallySiblings)
                {
                    WriteRallyFields(sibling, eventName, eventLocation, eventObservations);
                }

                // Counts distinct rally keys across all classifications, not only this rally's
                // siblings.
                var sameRallyCount = _classifications
                    .Select(item => item.RallyKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                // With at most one rally, the root-level event fields can safely hold the values.
                // With several, the edit is recorded under reccePcEditor.activeRallyEdit with its
                // rally key and a local round-trip timestamp, and the root fields are left alone.
                if (sameRallyCount <= 1)
                {
                    _root["eventName"] = eventName;
                    _root["eventLocation"] = eventLocation;
                    _root["eventObservations"] = eventObservations;
                }
                else
                {
                    var editNode = GetOrCreateObject(GetOrCreateObject(_root, "reccePcEditor"), "activeRallyEdit");
                    editNode["rallyKey"] = targetRallyKey;
                    editNode["eventName"] = eventName;
                    editNode["eventLocation"] = eventLocation;
                    editNode["eventObservations"] = eventObservations;
                    editNode["updatedAtLocal"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                _root["eventName"] = eventName;
                _root["eventLocation"] = eventLocation;
                _root["eventObservations"] = eventObservations;
            }
        }

        private static void WriteRallyFields(
            JsonObject classification,
            string eventName,
            string eventLocation,
            string eventObservations)
        {
            var ficha = GetOrCreateObject(classification, "ficha");
            ficha["eventName"] = eventName;
            ficha["eventLocation"] = eventLocation;
            ficha["eventObservations"] = eventObservations;
        }

        /// <summary>
        /// Writes the trimmed stage boxes into the current classification. The name goes to both
        /// "name" and ficha "stageName", and the time is stored as "schedule".
        /// </summary>
        private void WriteStageInfoToJson()
        {
            if (_currentClassification is null)
                return;

            var classificationName = StageNameBox.Text.Trim();
            var classificationNumber = StageNumberBox.Text.Trim();
            var classificationDate = StageDateBox.Text.Trim();
            var classificationTime = StageTimeBox.Text.Trim();
            var classificationLocation = StageLocationBox.Text.Trim();
            var classificationObservations = StageObservationsBox.Text.Trim();

            var classificationJson = _currentClassification.Json;
            var ficha = GetOrCreateObject(classificationJson, "ficha");

            classificationJson["name"] = classificationName;
            ficha["stageName"] = classificationName;
            ficha["stageNumber"] = classificationNumber;
            ficha["stageDate"] = classificationDate;
            ficha["schedule"] = classificationTime;

            // Location and observation key names depend on _eventClassificationIndex:
            // "stageLocation"/"stageObservations" when it is null, plain "location"/"observations"
            // when it is set.
            if (_eventClassificationIndex is null)
            {
                ficha["stageLocation"] = classificationLocation;
                ficha["stageObservations"] = classificationObservations;
            }
            else
            {
                ficha["location"] = classificationLocation;
                ficha["observations"] = classificationObservations;
            }
        }

        /// <summary>
        /// Recomputes each item's display name and rally name. The event JSON name takes priority,
        /// orphans keep their current rally name, and the rest are built from the classification.
        /// Rally choices are then rebuilt around the current selection and both combos are
        /// refreshed so the new names show.
        /// </summary>
        private void RefreshClassificationDisplayNames()
        {
            foreach (var item in _classifications)
            {
                item.DisplayName = BuildClassificationDisplayName(item.Json, item.Index);
                item.RallyName = item.EventJson is not null
                    ? GetString(item.EventJson, "name", "")
                    : item.IsOrphan
                        ? item.RallyName
                        : BuildClassificationRallyName(item.Json);
            }

            RebuildRallyChoices(_currentClassification?.RallyKey, _currentClassification);
            RallyCombo.Items.Refresh();
            ClassificationCombo.Items.Refresh();
        }

        /// <summary>
        /// These static helpers simply delegate to RallyStageSelectionService and pass the result
        /// straight through.
        /// </summary>
        private static void EnsureStableRallyKeys(JsonArray classifications)
        {
            RallyStageSelectionService.EnsureStableRallyKeys(classifications);
        }

        private static int CountDistinctRallies(JsonArray classifications)
        {
            return RallyStageSelectionService.CountDistinctRallies(classifications);
        }

        private static string BuildRallyIdentityKey(JsonObject classification)
        {
            return RallyStageSelectionService.BuildRallyIdentityKey(classification);
        }

        private static string BuildRallyFallbackIdentity(JsonObject classification)
        {
            return RallyStageSelectionService.BuildRallyFallbackIdentity(classification);
        }

        private static string BuildClassificationDisplayName(JsonObject obj, int index)
        {
            return RallyStageSelectionService.BuildClassificationDisplayName(obj, index);
        }

        private static string BuildClassificationIdentityKey(JsonObject classification, int indexHint)
        {
            return RallyStageSelectionService.BuildClassificationIdentityKey(classification, indexHint);
        }

        private static string BuildClassificationRallyName(JsonObject obj)
        {
            return RallyStageSelectionService.BuildClassificationRallyName(obj);
        }

        private async void DownloadFromRecceNotesPro_Click(object sender, RoutedEventArgs e)
        {
            const string serverBaseUrl = "http://server.example/api/v1";
            const string apiToken = "YOUR_API_TOKEN";

            try
            {
                var client = new RecceNotesDownloadClient(serverBaseUrl, apiToken);

                MessageBox.Show(
                    this,
                    "A integração automática com a API do Recce Notes Pro ainda não está ativa.\n\n" +
                    "Quando os endpoints reais estiverem disponíveis, este botão poderá descarregar diretamente os 16 ficheiros (incl. vídeo, mp3 e áudio HQ quando disponíveis) e abrir o packet.json.",
                    "RecceEditor · Download EDI-0121",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (NotImplementedException ex)
            {
                // A NotImplementedException is shown as a warning, while any other exception gets
                // the error icon.
                MessageBox.Show(this, ex.Message, "RecceEditor · Download EDI-0121",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "RecceEditor · Download EDI-0121",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }
    }
}
