/*
 * Receives a project from RecceNotes over a socket session and loads it into the main window. It
 * also re-lays out the video and map area and builds the white text and symbol rows drawn over the
 * video. The receive handler starts a session, shows a modeless waiting dialog and awaits one
 * package. It then imports the package and passes the result to LoadProjectNode, handling
 * cancellation, socket errors and other errors differently. The nested types hold pin-drag undo
 * values, a pending note-selection hold, a prompt result, and sequential-layout structs that match
 * Win32 point, rectangle, min/max and monitor structures.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;

#nullable enable

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Asks before replacing the current project, then lets the user pick a receiver address,
        /// and returns quietly if no session is created for it; the session is disposed
        /// asynchronously however the method exits.
        /// </summary>
        private async void ConnectReceiverButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanReplaceCurrentProject("receber outro ficheiro da RecceNotes"))
            {
                return;
            }

            var address = RecceConnectUiService.SelectReceiverAddress(this);
            await using var session = RecceConnectReceiverSessionService.CreateSession(address);
            if (session is null) return;
            Window? waitingDialog = null;
            try
            {
                // Start runs before the waiting dialog is built because the dialog is created from
                // the live session; the dialog is shown with Show, not ShowDialog, so the main
                // window stays usable while the package is awaited.
                session.Start();
                waitingDialog = RecceConnectUiService.CreateWaitingDialog(this, session);
                waitingDialog.Show();
                var package = await session.WaitForPackageAsync();
                waitingDialog.Close();

                var imported = RecceConnectImportService.OpenReceivedProject(package, session.BaseAddress);
                // Asked a second time after the package arrives because the wait was modeless and
                // the current project may have changed meanwhile; declining here drops the
                // received package.
                if (!EnsureCanReplaceCurrentProject("carregar o ficheiro recebido da RecceNotes"))
                {
                    return;
                }

                // A received project has no file to save over directly, and import warnings are
                // shown.
                LoadProjectNode(
                    imported.Payload,
                    imported.SourceLabel,
                    allowDirectSave: false,
                    importStateMode: imported.Contract.ImportStateMode,
                    packageManifest: imported.Manifest,
                    packageContract: imported.Contract,
                    showImportWarnings: true);
                RecceDiagnosticsService.LogInfo("RecceConnect / receive", "pacote validado e carregado");
                WpfMessageBox.Show(
                    RecceDialogTextService.RecceConnectImportSucceeded(),
                    "Receber da RecceNotes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the receive with no message and no log entry.
                waitingDialog?.Close();
            }
            catch (SocketException socketError)
            {
                // A socket error is reported as a failure to start the receiver, kept apart from
                // import errors.
                waitingDialog?.Close();
                RecceDiagnosticsService.LogException("RecceConnect / receiver", socketError);
                WpfMessageBox.Show(
                    RecceDialogTextService.RecceConnectReceiverStartFailed(socketError),
                    "Receber da RecceNotes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception error)
            {
                // Any other failure, including one thrown by the import or by LoadProjectNode, is
                // logged and shown as an import error.
                waitingDialog?.Close();
                RecceDiagnosticsService.LogException("RecceConnect / import", error);
                WpfMessageBox.Show(
                    RecceDialogTextService.RecceConnectImportFailed(error),
                    "Receber da RecceNotes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early return after the second replacement
                // check, so the waiting dialog is closed on that path too.
                waitingDialog?.Close();
            }
        }

        /// <summary>
        /// Forces the outer grids and then the video borders to measure and arrange at once, so the
        /// aspect-ratio layout and overlay placement that follow work from current sizes. The
        /// overlay is rebuilt for the selected note only while the layout mode does not hide the
        /// video panel and the panel is visible. Any exception in these steps is swallowed, so a
        /// layout change raises no error from here.
        /// </summary>
        private void RefreshAfterLayoutChange()
        {
            try
            {
                MainLayoutGrid?.UpdateLayout();
                MapVideoGrid?.UpdateLayout();
                VideoPanelBorder?.UpdateLayout();
                VideoSurfaceBorder?.UpdateLayout();
                ApplyVideoSurfaceAspectLayout();
                RefreshVideoNoteOverlayPlacement(true);

                if (!_layoutMode.VideoPanelHidden && VideoPanelBorder?.Visibility == Visibility.Visible)
                {
                    UpdateVideoNoteOverlay(GetSelectedNoteRow(), true, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds value to values in first-seen order after trimming and upper-casing it with the
        /// invariant culture, with seen deciding repeats; null counts as empty. For example, " abc
        /// " and then "ABC" add "ABC" once. Blank results are skipped unless allowEmpty is true, in
        /// which case the empty string is added at most once. seen and values must start in step,
        /// since only seen is checked.
        /// </summary>
        private static void AddUniqueNormalizedValue(string value, HashSet<string> seen, List<string> values, bool allowEmpty = false)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized) && !allowEmpty)
            {
                return;
            }

            if (seen.Add(normalized))
            {
                values.Add(normalized);
            }
        }

        /// <summary>
        /// Symbols take priority: when at least one is given, each is added in order and textOnly
        /// is ignored; the text is used only for an empty list.
        /// </summary>
        private void AddOverlayAnnotation(string textOnly, IReadOnlyList<RecceSymbolDefinition> symbols, StackPanel panel, double overlayScale)
        {
            if (symbols.Count > 0)
            {
                foreach (var symbol in symbols)
                {
                    AddOverlaySymbol(symbol, panel, overlayScale);
                }

                return;
            }

            AddOverlayNoteText(textOnly, panel, overlayScale);
        }

        private void AddOverlayNoteText(string value, StackPanel panel, double overlayScale)
        {
            // Null or blank text adds nothing, leaving the panel unchanged.
            var trimmed = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return;
            }

            var block = new TextBlock
            {
                Text = trimmed,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily(NoteHandwritingFontFamily),
                FontWeight = FontWeights.Normal,
                FontSize = VideoOverlayNoteFontSize * overlayScale,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Only items after the first get a left gap, scaled with the overlay: at scale 1.5 the
            // gap is 10.5, while the first item sits flush.
            block.Margin = panel.Children.Count == 0
                ? new Thickness(0)
                : new Thickness(7 * overlayScale, 0, 0, 0);
            panel.Children.Add(block);
        }

        private void AddOverlaySymbol(RecceSymbolDefinition symbol, StackPanel panel, double overlayScale)
        {
            // The preview is 30 units at scale 1 and grows linearly with overlayScale; it uses the
            // same gap rule as overlay text, so consecutive items in one panel are spaced alike
            // whether they are text or symbols.
            var preview = CreateSymbolInlinePreview(symbol, 30 * overlayScale, System.Windows.Media.Brushes.White);
            preview.Margin = panel.Children.Count == 0
                ? new Thickness(0)
                : new Thickness(7 * overlayScale, 0, 0, 0);
            panel.Children.Add(preview);
        }

        /// <summary>
        /// Immutable set of row, GPS, partial-distance, timeline and video-offset values: every
        /// property is read-only and set once by the constructor. The next row and its distance may
        /// be null, and the timeline dictionary is kept as the reference passed in.
        /// </summary>
        private sealed class MapPinDragUndoSnapshot
        {
            internal MapPinDragUndoSnapshot(
                NoteRow row,
                JsonNode? gpsSnapshot,
                decimal rowPartialDistance,
                NoteRow? nextRow,
                decimal? nextPartialDistance,
                long stageElapsedMs,
                string timelineSource,
                string timelineUpdatedAt,
                IReadOnlyDictionary<NoteRow, long> timelineSnapshot,
                long? videoStartOffsetMs,
                string? stageStartTimestampIso)
            {
                Row = row;
                GpsSnapshot = gpsSnapshot;
                RowPartialDistance = rowPartialDistance;
                NextRow = nextRow;
                NextPartialDistance = nextPartialDistance;
                StageElapsedMs = stageElapsedMs;
                TimelineSource = timelineSource;
                TimelineUpdatedAt = timelineUpdatedAt;
                TimelineSnapshot = timelineSnapshot;
                VideoStartOffsetMs = videoStartOffsetMs;
                StageStartTimestampIso = stageStartTimestampIso;
            }

            internal NoteRow Row { get; }
            internal JsonNode? GpsSnapshot { get; }
            internal decimal RowPartialDistance { get; }
            internal NoteRow? NextRow { get; }
            internal decimal? NextPartialDistance { get; }
            internal long StageElapsedMs { get; }
            internal string TimelineSource { get; }
            internal string TimelineUpdatedAt { get; }
            internal IReadOnlyDictionary<NoteRow, long> TimelineSnapshot { get; }
            internal long? VideoStartOffsetMs { get; }
            internal string? StageStartTimestampIso { get; }
        }

        /// <summary>
        /// Tracks a note the user chose and decides, from the current stage time, whether that
        /// selection should still be held; it expires 30 seconds after construction and then never
        /// holds.
        /// </summary>
        private sealed class PendingUserNoteSelectionIntent
        {
            private const long SeekLandingToleranceBeforeMs = 750;
            private const long SeekLandingToleranceAfterMs = 250;

            public PendingUserNoteSelectionIntent(NoteRow note, string source, long anchorStageMs, long prerollStartStageMs)
            {
                Note = note;
                Source = source;
                AnchorStageMs = anchorStageMs;
                PrerollStartStageMs = prerollStartStageMs;
                SafetyExpiresUtc = DateTime.UtcNow.AddSeconds(30);
            }

            public NoteRow Note { get; }
            public string Source { get; }
            public long AnchorStageMs { get; }
            public long PrerollStartStageMs { get; }
            public DateTime SafetyExpiresUtc { get; }
            public bool SeekLandingObserved { get; private set; }
            public bool IsExpired => DateTime.UtcNow >= SafetyExpiresUtc;

            /// <summary>
            /// Works in two phases. Until a stage time falls in the window from PrerollStartStageMs
            /// minus 750 ms, clamped at 0, to AnchorStageMs plus 250 ms, it always holds, and the
            /// call that sees the landing also returns true. After that it holds only while the
            /// time is before the anchor. With preroll 5000 and anchor 8000 the window is 4250 to
            /// 8250: 3000 holds without landing, 6000 lands and holds, then 7900 holds and 8000
            /// releases.
            /// </summary>
            public bool ShouldHoldSelection(long stageMs)
            {
                if (IsExpired)
                {
                    return false;
                }

                if (!SeekLandingObserved)
                {
                    var landingWindowStart = Math.Max(0, PrerollStartStageMs - SeekLandingToleranceBeforeMs);
                    var landingWindowEnd = AnchorStageMs + SeekLandingToleranceAfterMs;
                    if (stageMs >= landingWindowStart && stageMs <= landingWindowEnd)
                    {
                        SeekLandingObserved = true;
                    }

                    return true;
                }

                return stageMs < AnchorStageMs;
            }
        }

        private sealed record AnnotationEditPromptResult(string Text, RecceSymbolDefinition SelectedSymbol);

        /// <summary>
        /// Sequential layout keeps the fields in declared order, matching the Win32 POINT layout of
        /// two 32-bit integers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Matches the Win32 RECT layout: four 32-bit edges in left, top, right, bottom order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Matches Win32 MINMAXINFO: five points in this exact order, so reordering fields would
        /// misplace every size read or written through it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        /// <summary>
        /// Matches Win32 MONITORINFO, whose first field holds the structure's byte size; Monitor is
        /// the whole monitor rectangle and WorkArea the part left for windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct NativeMonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect WorkArea;
            public uint Flags;
        }

        /// <summary>
        /// Explicit values 0 to 2 fix each choice's number regardless of member order.
        /// </summary>
        private enum UnsavedProjectReplacementDecision
        {
            Save = 0,
            Discard = 1,
            Cancel = 2
        }
    }
}
