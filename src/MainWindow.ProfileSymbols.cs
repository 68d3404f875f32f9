/*
 * Collects symbol definitions from a loaded packet, picks the active profile for the current
 * project, and turns profile and symbol data into display text for notes and profile panels.
 * LoadProfileChoicesFromPayload fills the shared state: `_availableProfiles` from the local store,
 * `_packetSymbolDefinitions` from the load result, and `_profile` from the remembered or fallback
 * choice. ApplyProfileChoice and the combo handler then refresh every profile-dependent view. The
 * display helpers read `_profile` and the packet definitions on each call, so they reflect the
 * most recent selection. The enumeration helpers at the end search a JSON tree for profile
 * objects, including profiles stored as JSON text inside string values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Scans every object from EnumerateObjectsIncludingRoot and passes each known symbol-array
        /// location to AddPacketSymbols. Arrays are visited in a fixed order: symbolManifest,
        /// symbols, items, library.symbols, symbolLibrary.items, symbolSnapshots. Because
        /// AddPacketSymbols keeps the first definition that has a drawing, this order decides which
        /// copy wins when the same Id appears in several places.
        /// </summary>
        private void AddPacketSymbolsFromTree(JsonObject root)
        {
            foreach (JsonObject node in EnumerateObjectsIncludingRoot(root))
            {
                AddPacketSymbols(node["symbolManifest"] as JsonArray);

                AddPacketSymbols(node["symbols"] as JsonArray);
                AddPacketSymbols(node["items"] as JsonArray);

                if (node["library"] is JsonObject library)
                    AddPacketSymbols(library["symbols"] as JsonArray);

                if (node["symbolLibrary"] is JsonObject symbolLibrary)
                    AddPacketSymbols(symbolLibrary["items"] as JsonArray);

                if (node["symbolSnapshots"] is JsonArray snapshots)
                    AddPacketSymbols(snapshots);
            }
        }

        private void AddPacketSymbols(JsonArray arr)
        {
            // Missing keys and non-array values arrive here as null from the `as` casts, so they
            // are simply skipped.
            if (arr == null) return;

            // OfType drops nulls and non-object entries, so a stray string or number in the array
            // is ignored.
            foreach (JsonObject symbolNode in arr.OfType<JsonObject>())
            {
                var def = RecceSymbolDefinition.FromJsonSymbol(symbolNode);
                if (def == null || string.IsNullOrWhiteSpace(def.Id)) continue;

                // A new definition is stored only when its Id is unseen or the stored one has no
                // drawing. For example, if "A" first arrives without a drawing and later with one,
                // the later copy replaces it; after that, further copies of "A" are ignored.
                if (!_packetSymbolDefinitions.TryGetValue(def.Id, out var existing) || !existing.HasDrawing)
                    _packetSymbolDefinitions[def.Id] = def;
            }
        }

        private void LoadProfileChoicesFromPayload(JsonObject originalPayload, JsonObject projectNode, string sourcePath)
        {
            // The fingerprint is computed first because ResolveSelectedProfileKey below, and
            // Select in the combo handler, look up the remembered choice by it.
            _currentProjectProfileFingerprint = RecceLocalProfileStoreService.BuildProjectFingerprint(projectNode);
            ProfileLoadResult loadResult = ProfileLoadService.Load(originalPayload, projectNode, sourcePath);
            // Profiles detected inside the source file are kept only as hints. They are counted
            // and logged but never applied; the selectable list comes from the local store alone.
            _sourceProfileHints = loadResult.Choices;

            _availableProfiles.Clear();
            foreach (var choice in _localProfileStore.LoadChoices())
                _availableProfiles.Add(choice);

            // Packet definitions are replaced wholesale on each load, so symbols from a previously
            // opened file do not leak into this one.
            _packetSymbolDefinitions.Clear();
            foreach (var kv in loadResult.PacketSymbols)
                _packetSymbolDefinitions[kv.Key] = kv.Value;

            // With no local profiles, the fallback profile is used and the combo is left empty but
            // visible, so the user still sees where a profile would be chosen.
            if (_availableProfiles.Count == 0)
            {
                _profile = RecceProfileContext.Fallback;
                _currentProfilePath = null;
                ProfileCombo.SelectedIndex = -1;
                ProfileCombo.Visibility = Visibility.Visible;
                if (_sourceProfileHints.Count > 0)
                    RecceDiagnosticsService.LogInfo("Profile source hint", $"detectados={_sourceProfileHints.Count}; não aplicado");
                return;
            }

            ProfileCombo.Visibility = Visibility.Visible;
            ProfileCombo.Items.Refresh();

            int selectedIndex = -1;
            string preferredProfileKey = _localProfileStore.ResolveSelectedProfileKey(_currentProjectProfileFingerprint);
            if (!string.IsNullOrWhiteSpace(preferredProfileKey))
            {
                // The stored key is compared case-insensitively against each choice; the first
                // match wins, and no match leaves the index at -1.
                for (int i = 0; i < _availableProfiles.Count; i++)
                {
                    if (_availableProfiles[i].ProfileKey.Equals(preferredProfileKey, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // Setting SelectedIndex can raise ProfileCombo_SelectionChanged. Unless `_loadingUi`
            // is set, that handler would also apply and persist the choice before the explicit
            // call below.
            ProfileCombo.SelectedIndex = selectedIndex;
            if (selectedIndex >= 0)
                ApplyProfileChoice(_availableProfiles[selectedIndex]);
            else
                _profile = RecceProfileContext.Fallback;

            if (_sourceProfileHints.Count > 0)
                RecceDiagnosticsService.LogInfo("Profile source hint", $"detectados={_sourceProfileHints.Count}; não aplicado");
        }

        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made while `_loadingUi` is set are ignored, so programmatic selection during
            // loading does not overwrite the stored preference.
            if (_loadingUi) return;
            if (ProfileCombo.SelectedItem is RecceProfileChoice choice)
            {
                ApplyProfileChoice(choice);
                // The selection is remembered per project fingerprint, so
                // LoadProfileChoicesFromPayload can restore it the next time a file with the same
                // fingerprint is opened.
                _localProfileStore.Select(choice.ProfileKey, _currentProjectProfileFingerprint);
                UpdateFileState();
            }
        }

        /// <summary>
        /// Makes the choice's profile current and then refreshes every view that reads `_profile`.
        /// The profile must be assigned before the refresh calls, because each of them builds its
        /// output from the current profile.
        /// </summary>
        private void ApplyProfileChoice(RecceProfileChoice choice)
        {
            _profile = choice.Profile;
            _currentProfilePath = null;
            RefreshProfileDependentDisplay();
            RefreshProfileSymbolPreviews();
            UpdateFileState();
            _notebookPage?.RefreshFromSource();
        }

        private void ToggleProfileDetails_Click(object sender, RoutedEventArgs e)
        {
            _profileDetailsExpanded = !_profileDetailsExpanded;
            ApplyProfileDetailsVisibility();
        }

        /// <summary>
        /// The null checks cover the named elements not existing yet, for example when this runs
        /// before the window content is built.
        /// </summary>
        private void ApplyProfileDetailsVisibility()
        {
            if (ProfileDetailsHost != null)
                ProfileDetailsHost.Visibility = _profileDetailsExpanded ? Visibility.Visible : Visibility.Collapsed;

            if (ProfileDetailsButton != null)
                ProfileDetailsButton.Content = _profileDetailsExpanded ? "Ocultar" : "Ver";
        }

        /// <summary>
        /// The hint text is fixed; only its visibility depends on whether the loaded file carried
        /// source profile hints.
        /// </summary>
        private void UpdateProfileStateTexts()
        {
            if (SourceProfileHintText != null)
            {
                SourceProfileHintText.Text = "Perfil de origem detectado; não aplicado.";
                SourceProfileHintText.Visibility = _sourceProfileHints.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (ProfileSummaryText != null)
                ProfileSummaryText.Text = BuildProfileSummaryText();

            if (ProfileStateText != null)
                ProfileStateText.Text = BuildProfileStateText();

            ApplyProfileDetailsVisibility();
        }

        private void RefreshProfileSymbolPreviews()
        {
            // Without the host panel there is nothing to show, so the preview collection is left
            // as it is.
            if (ProfileSymbolPreviewHost == null) return;

            // ItemsSource is detached before the collection is cleared and refilled, then
            // reattached and refreshed once, so the list is rebound to the final contents only.
            if (ProfileSymbolPreviewList != null)
                ProfileSymbolPreviewList.ItemsSource = null;

            _profileSymbolPreviews.Clear();

            // Symbols with drawings sort first, then by label using a culture-aware,
            // case-insensitive comparison. At most 24 are shown, so with 30 symbols the last 6 in
            // this order are dropped.
            var symbols = BuildActiveProfileSymbolLibrary()
                .Values
                .Where(s => !string.IsNullOrWhiteSpace(s.Id))
                .OrderByDescending(s => s.HasDrawing)
                .ThenBy(s => s.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
                .Take(24);

            foreach (var symbol in symbols)
                _profileSymbolPreviews.Add(symbol);

            if (ProfileSymbolPreviewList != null)
            {
                ProfileSymbolPreviewList.ItemsSource = _profileSymbolPreviews;
                ProfileSymbolPreviewList.Items.Refresh();
            }

            // The whole preview panel collapses when no symbol has a non-blank Id.
            ProfileSymbolPreviewHost.Visibility = _profileSymbolPreviews.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new case-insensitive Id map on every call. Profile symbols go in first, and a
        /// later profile symbol with the same Id overwrites an earlier one.
        /// </summary>
        private Dictionary<string, RecceSymbolDefinition> BuildActiveProfileSymbolLibrary()
        {
            var library = new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase);

            foreach (var symbol in _profile.Symbols.Values)
            {
                if (!string.IsNullOrWhiteSpace(symbol.Id))
                    library[symbol.Id] = symbol;
            }

            // Diagnóstico sem perfil seleccionado manualmente: usa os snapshots canónicos do pacote.
            if (_currentPackageContract.UsesCanonicalEventModel &&
                !(ProfileCombo.SelectedItem is RecceProfileChoice))
            {
                // Packet symbols only fill gaps: an Id already supplied by the profile is never
                // overridden, even when the packet copy has a drawing.
                foreach (var packetSymbol in _packetSymbolDefinitions.Values)
                {
                    if (string.IsNullOrWhiteSpace(packetSymbol.Id))
                        continue;

                    if (!library.ContainsKey(packetSymbol.Id))
                        library[packetSymbol.Id] = packetSymbol;
                }
            }

            return library;
        }

        /// <summary>
        /// Returns the key of the first active entry, in dictionary enumeration order, that
        /// SymbolsMatch says is the same symbol. It returns null when nothing matches or
        /// packetSymbol is null.
        /// </summary>
        private static string FindMatchingActiveSymbolKey(
            IReadOnlyDictionary<string, RecceSymbolDefinition> activeSymbols,
            RecceSymbolDefinition packetSymbol)
        {
            if (packetSymbol == null)
                return null;

            foreach (var kv in activeSymbols)
            {
                if (SymbolsMatch(kv.Value, packetSymbol))
                    return kv.Key;
            }

            return null;
        }

        /// <summary>
        /// Two symbols match when any one of six field pairs agrees, including Id against
        /// Abbreviation in both directions. For example, an active symbol with Abbreviation "KR"
        /// matches a packet symbol whose Id is " kr ".
        /// </summary>
        private static bool SymbolsMatch(RecceSymbolDefinition left, RecceSymbolDefinition right)
        {
            return SameSymbolToken(left.Id, right.Id)
                || SameSymbolToken(left.Abbreviation, right.Abbreviation)
                || SameSymbolToken(left.Abbreviation, right.Id)
                || SameSymbolToken(left.Id, right.Abbreviation)
                || SameSymbolToken(left.Name, right.Name)
                || SameSymbolToken(left.FallbackText, right.FallbackText);
        }

        private static bool SameSymbolToken(string left, string right)
        {
            left = (left ?? string.Empty).Trim();
            right = (right ?? string.Empty).Trim();
            // Blank values never match, so two symbols that both lack a name or fallback text are
            // not treated as the same through that empty field.
            return left.Length > 0 && right.Length > 0 && left.Equals(right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the key is trimmed; each symbol field is compared as stored, case-insensitively.
        /// The first symbol in enumeration order whose Id, abbreviation, name, fallback text or
        /// display label equals the key is returned.
        /// </summary>
        private static RecceSymbolDefinition ResolveSymbolByKeyOrAlias(IEnumerable<RecceSymbolDefinition> symbols, string key)
        {
            key = (key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
                return null;

            return symbols.FirstOrDefault(s =>
                s.Id.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                s.Abbreviation.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                s.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                s.FallbackText.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                s.DisplayLabel.Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the active symbol has a drawing but the current profile's own definition for
        /// that Id, found by key or alias, is missing or has none. In other words, the drawing came
        /// from somewhere other than the profile itself.
        /// </summary>
        private bool IsProfileDrawingEnriched(RecceSymbolDefinition activeSymbol)
        {
            if (!activeSymbol.HasDrawing)
                return false;

            RecceSymbolDefinition officialSymbol = ResolveSymbolByKeyOrAlias(_profile.Symbols.Values, activeSymbol.Id);
            return officialSymbol == null || !officialSymbol.HasDrawing;
        }

        private string BuildProfileSummaryText()
        {
            // The summary depends on whether the combo has a real selection, not on `_profile`, so
            // the fallback profile is reported as not selected.
            if (!(ProfileCombo.SelectedItem is RecceProfileChoice))
                return "Perfil local: não seleccionado · Distâncias: predefinição local provisória de 10 m";

            string profileName = string.IsNullOrWhiteSpace(_profile.ProfileName) ? "perfil padrão" : _profile.ProfileName;
            Dictionary<string, RecceSymbolDefinition> activeSymbols = BuildActiveProfileSymbolLibrary();
            int drawingCount = activeSymbols.Values.Count(s => s.HasDrawing);
            int buttonCount = _profile.QuickButtons.Count;
            int gradeCount = _profile.GradeRules.Count;

            return $"Perfil: {profileName} · Símbolos: {activeSymbols.Count} · Desenhos: {drawingCount} · Botões: {buttonCount} · Graus: {gradeCount}";
        }

        /// <summary>
        /// Starts from the profile's own text and appends symbol counts. When a classification is
        /// loaded, it also reports which symbol Ids used in its notes can or cannot be found in the
        /// active library.
        /// </summary>
        private string BuildProfileStateText()
        {
            string text = _profile.ToDisplayText();
            Dictionary<string, RecceSymbolDefinition> activeSymbols = BuildActiveProfileSymbolLibrary();
            int drawingCount = activeSymbols.Values.Count(s => s.HasDrawing);
            text += $"\nSímbolos disponíveis: {activeSymbols.Count} · Desenhos: {drawingCount}";

            if (_availableProfiles.Count > 1)
                text += $"\nPerfis disponíveis: {_availableProfiles.Count}";

            if (_currentClassification == null)
                return text;

            // Ids are de-duplicated case-insensitively, because the same symbol can appear in
            // several notes and in both symbolIds and symbolSnapshots.
            var usedSymbolIds = EnumerateSymbolIdsInClassification(_currentClassification.Json)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (usedSymbolIds.Count == 0)
                return text + "\nSímbolos usados nesta classificativa: 0";

            // An Id counts as found through a direct key lookup or through any alias accepted by
            // ResolveSymbolByKeyOrAlias. Missing is the exact complement, so found plus missing
            // always equals the number of used Ids.
            int found = usedSymbolIds.Count(id => activeSymbols.ContainsKey(id) || ResolveSymbolByKeyOrAlias(activeSymbols.Values, id) != null);
            var missing = usedSymbolIds.Where(id => !activeSymbols.ContainsKey(id) && ResolveSymbolByKeyOrAlias(activeSymbols.Values, id) == null).ToList();
            string symbolLine = $"\nSímbolos usados: {usedSymbolIds.Count} · encontrados: {found} · em falta: {missing.Count}";

            if (missing.Count > 0)
            {
                // At most eight missing Ids are listed. With eleven missing, eight are shown
                // followed by an ellipsis.
                symbolLine += "\nEm falta: " + string.Join(", ", missing.Take(8));
                if (missing.Count > 8)
                    symbolLine += "…";
            }

            return text + symbolLine;
        }

        /// <summary>
        /// Lazily yields every symbol Id referenced by the classification's notes, note by note and
        /// in array order. It yields nothing if "notes" is absent or not an array, and skips
        /// entries that are not objects. Duplicates are left for the caller to remove.
        /// </summary>
        private static IEnumerable<string> EnumerateSymbolIdsInClassification(JsonObject classification)
        {
            var notes = classification["notes"] as JsonArray;
            if (notes == null)
                yield break;

            foreach (var note in notes.OfType<JsonObject>())
            {
                foreach (var id in EnumerateSymbolIdsInNote(note))
                    yield return id;
            }
        }

        /// <summary>
        /// Yields the Ids in symbolIds first, then the "id" of each snapshot object, each trimmed.
        /// Null and blank entries are skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateSymbolIdsInNote(JsonObject note)
        {
            var symbolIds = note["symbolIds"] as JsonArray;
            if (symbolIds != null)
            {
                foreach (var node in symbolIds)
                {
                    string id = (node?.ToString() ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(id))
                        yield return id;
                }
            }

            var snapshots = note["symbolSnapshots"] as JsonArray;
            if (snapshots != null)
            {
                foreach (var snapshot in snapshots.OfType<JsonObject>())
                {
                    string id = GetString(snapshot, "id", "").Trim();
                    if (!string.IsNullOrWhiteSpace(id))
                        yield return id;
                }
            }
        }

        /// <summary>
        /// Joins profile fields with "|" into one comparable key. The numbers use the invariant
        /// culture so the key does not depend on the machine's locale; for example, an increment of
        /// 10.5 always appears as "10.5", never "10,5". Grade names are comma-joined inside the
        /// last segment.
        /// </summary>
        internal static string BuildProfileKey(RecceProfileContext profile)
        {
            return string.Join("|",
                profile.ProfileName,
                profile.LeftLabel,
                profile.RightLabel,
                profile.StraightIndicatorText,
                profile.DistanceIncrementMeters.ToString(CultureInfo.InvariantCulture),
                profile.StartLabelText,
                profile.EndLabelText,
                profile.SymbolCount.ToString(CultureInfo.InvariantCulture),
                profile.QuickButtonCount.ToString(CultureInfo.InvariantCulture),
                string.Join(",", profile.GradeNames));
        }

        private void RefreshNoteProfileDisplay()
        {
            foreach (var note in _notes)
                note.RefreshProfileDisplay();

            // The card list is refreshed after every note has updated, so each card is redrawn
            // with the new profile labels.
            NotesCardList.Items.Refresh();
        }

        /// <summary>
        /// Builds the displayed turn text such as "L4". The stored value is upper-cased, repaired
        /// for duplicated G suffixes and split into direction and grade. Blanks are then filled
        /// from the note's direction and grade fields, and the direction is finally mapped to the
        /// profile's label. For example, "l4" becomes "L4", splits into ("L", "4") and displays as
        /// the profile's LeftLabel followed by "4".
        /// </summary>
        internal string FormatDirectionGradeForDisplay(JsonObject noteJson, string directionGrade)
        {
            var (direction, grade) = SplitDirectionAndGrade(NormalizeDuplicatedDirectionGradeSuffix((directionGrade ?? string.Empty).Trim()));

            bool hasGrade = !string.IsNullOrWhiteSpace(grade);
            bool hasDirection = noteJson.ContainsKey("direction");
            bool hasGradeField = noteJson.ContainsKey("grade");
            // Notes that carry a direction or grade key use the new format; only notes with
            // neither key fall back to angle-based guessing below.
            bool hasNewFields = hasDirection || hasGradeField;
            string noteDirection = GetString(noteJson, "direction", "");
            if (string.IsNullOrWhiteSpace(direction) && !string.IsNullOrWhiteSpace(noteDirection))
                direction = noteDirection;

            string noteGrade = GetString(noteJson, "grade", "");
            if (string.IsNullOrWhiteSpace(grade) && !string.IsNullOrWhiteSpace(noteGrade))
            {
                grade = noteGrade;
                hasGrade = !string.IsNullOrWhiteSpace(grade);
            }

            double? capturedAngle = GetDouble(noteJson, "capturedAngle") ?? GetDouble(noteJson, "legacyAngle");
            // For old notes, a non-zero angle supplies the direction: a captured angle of -35
            // gives "L" and 12 gives "R". Values within 0.0001 of zero leave the direction blank.
            if (!hasNewFields && capturedAngle.HasValue && string.IsNullOrWhiteSpace(direction) && Math.Abs(capturedAngle.Value) > 0.0001)
                direction = capturedAngle.Value < 0 ? "L" : "R";

            // Compatibilidade com classificativas antigas: o campo guardado era um grau bruto.
            // O perfil do Notepad traduz esse valor para o texto correcto sem reescrever a
            // classificativa.
            if (!hasNewFields && !hasGrade)
                grade = _profile.ResolveGradeFromAngle(capturedAngle, grade);

            // The direction is mapped only at display time, so the stored note keeps its original
            // token.
            string displayedDirection = MapDirectionToProfileLabel(direction);
            return (displayedDirection + grade).Trim();
        }

        internal IReadOnlyList<RecceSymbolDefinition> ResolveSymbolDefinitionsForDisplay(JsonObject noteJson)
        {
            return CreateSymbolResolver().ResolveForDisplay(noteJson);
        }

        internal IReadOnlyList<RecceSymbolDefinition> ResolveSymbolDefinitionsForAnnotation(JsonObject noteJson, int annotationIndex, string annotationText)
        {
            return CreateSymbolResolver().ResolveForAnnotation(noteJson, annotationIndex, annotationText);
        }

        /// <summary>
        /// Fetching two results is enough to tell one match from several. Zero or two or more
        /// resolved symbols both return null, so an ambiguous annotation has no single symbol.
        /// </summary>
        internal RecceSymbolDefinition ResolveSingleSymbolForAnnotation(JsonObject noteJson, int annotationIndex, string annotationText)
        {
            var symbols = ResolveSymbolDefinitionsForAnnotation(noteJson, annotationIndex, annotationText)
                .Take(2)
                .ToList();

            return symbols.Count == 1 ? symbols[0] : null;
        }

        internal JsonObject FindPacketSymbolSnapshot(string symbolId)
        {
            symbolId = (symbolId ?? string.Empty).Trim();
            // Only the root-level symbolManifest is searched. A blank Id, a missing root or a
            // missing manifest returns null.
            if (string.IsNullOrWhiteSpace(symbolId) || _root?["symbolManifest"] is not JsonArray manifest)
                return null;

            foreach (var item in manifest.OfType<JsonObject>())
            {
                if (!GetString(item, "id", "").Equals(symbolId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The first manifest entry whose id matches case-insensitively is passed through
                // JsonNodeCloneService.CloneObject, and "usedInNoteIds" is removed from the
                // returned object.
                var snapshot = JsonNodeCloneService.CloneObject(item);
                snapshot.Remove("usedInNoteIds");
                return snapshot;
            }

            return null;
        }

        /// <summary>
        /// A new resolver is built on each call from the current profile symbols and packet
        /// definitions, so a profile change takes effect on the next resolution without extra
        /// bookkeeping.
        /// </summary>
        private RecceSymbolResolver CreateSymbolResolver()
        {
            return new RecceSymbolResolver(_profile.Symbols, _packetSymbolDefinitions);
        }

        /// <summary>
        /// Lists only symbols without a drawing, since drawn symbols are shown as pictures
        /// elsewhere. Labels are de-duplicated case-insensitively and space-joined, and the result
        /// is empty when none remain.
        /// </summary>
        internal string FormatTextOnlySymbolsForDisplay(JsonObject noteJson)
        {
            var labels = ResolveSymbolDefinitionsForDisplay(noteJson)
                .Where(symbol => !symbol.HasDrawing)
                .Select(symbol => symbol.DisplayLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return labels.Count == 0 ? string.Empty : string.Join(" ", labels);
        }

        internal string FormatSymbolsForDisplay(JsonObject noteJson)
        {
            var labels = ResolveSymbolDefinitionsForDisplay(noteJson)
                .Select(symbol => symbol.DisplayLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return labels.Count == 0 ? string.Empty : string.Join(" ", labels);
        }

        /// <summary>
        /// Maps straight, left and right tokens to the profile's labels, and returns any other
        /// token unchanged. The left check runs before the right one, so a token that matches both,
        /// such as a profile whose LeftLabel is "D", is shown as left. A straight token is kept
        /// as-is when the profile has no straight indicator text.
        /// </summary>
        private string MapDirectionToProfileLabel(string direction)
        {
            direction = (direction ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(direction))
                return string.Empty;

            if (direction == "↑" || direction.Equals("AF", StringComparison.OrdinalIgnoreCase) || direction.Equals("STRAIGHT", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(_profile.StraightIndicatorText) ? direction : _profile.StraightIndicatorText;

            if (direction.Equals("L", StringComparison.OrdinalIgnoreCase) || direction.Equals("E", StringComparison.OrdinalIgnoreCase) || direction.Equals("LEFT", StringComparison.OrdinalIgnoreCase) || direction.Equals(_profile.LeftLabel, StringComparison.OrdinalIgnoreCase))
                return _profile.LeftLabel;

            if (direction.Equals("R", StringComparison.OrdinalIgnoreCase) || direction.Equals("D", StringComparison.OrdinalIgnoreCase) || direction.Equals("RIGHT", StringComparison.OrdinalIgnoreCase) || direction.Equals(_profile.RightLabel, StringComparison.OrdinalIgnoreCase))
                return _profile.RightLabel;

            return direction;
        }

        /// <summary>
        /// Collapses a direction letter followed only by G's to one G. For example, "RGG" becomes
        /// "RG" and "dggg" becomes "DG". Values shorter than three characters, such as "DG", are
        /// returned unchanged.
        /// </summary>
        private static string NormalizeDuplicatedDirectionGradeSuffix(string value)
        {
            value = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Protege classificativas antigas/corrompidas onde houve duplicação do G.
            if (value.Length >= 3 && value[0] is 'D' or 'E' or 'L' or 'R' &&
                value.Substring(1).All(ch => ch == 'G'))
            {
                return value[0] + "G";
            }

            return value;
        }

        /// <summary>
        /// Splits at the first digit when one follows a prefix: "L12" gives ("L", "12"). A value
        /// starting with a digit, such as "10", is not split and is returned as the direction.
        /// </summary>
        private static (string Direction, string Grade) SplitDirectionAndGrade(string value)
        {
            value = NormalizeDuplicatedDirectionGradeSuffix((value ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(value))
                return (string.Empty, string.Empty);

            if (value == "↑")
                return ("↑", string.Empty);

            int firstDigit = value.IndexOfAny("0123456789".ToCharArray());
            if (firstDigit > 0)
                return (value.Substring(0, firstDigit), value.Substring(firstDigit));

            // Compatibilidade com variantes antigas sem número: D / DG / E / G
            if (value.Length > 1)
            {
                string first = value.Substring(0, 1);
                if (first.Equals("D", StringComparison.OrdinalIgnoreCase) ||
                    first.Equals("E", StringComparison.OrdinalIgnoreCase) ||
                    first.Equals("L", StringComparison.OrdinalIgnoreCase) ||
                    first.Equals("R", StringComparison.OrdinalIgnoreCase))
                {
                    return (first, value.Substring(1));
                }
            }

            return (value, string.Empty);
        }

        /// <summary>
        /// Both scoring helpers forward to ProfileLoadService, so choice ranking lives in one
        /// place.
        /// </summary>
        private static int FindBestProfileChoiceIndex(IReadOnlyList<RecceProfileChoice> choices)
        {
            return ProfileLoadService.FindBestProfileChoiceIndex(choices);
        }

        private static int GetProfileChoiceQualityScore(RecceProfileChoice choice)
        {
            return ProfileLoadService.GetProfileChoiceQualityScore(choice);
        }

        /// <summary>
        /// Parses each distinct candidate profile object into a choice. Candidates are
        /// de-duplicated by their compact JSON text, because EnumerateProfileSourceObjects can
        /// yield the same object more than once. The 1-based index advances for every distinct
        /// candidate, including ones that fail to parse.
        /// </summary>
        private static IEnumerable<RecceProfileChoice> EnumerateProfileChoices(JsonObject root, string sourceLabel)
        {
            int index = 0;
            var seenSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var source in EnumerateProfileSourceObjects(root))
            {
                string key = source.ToJsonString(CompactJsonOptions);
                if (!seenSources.Add(key))
                    continue;

                if (TryParseProfileChoice(source, sourceLabel, ++index, out RecceProfileChoice choice))
                    yield return choice;
            }
        }

        /// <summary>
        /// For each object in the tree, yields the object itself, then profiles stored as JSON text
        /// under the listed string keys, then nested profile objects under the listed object keys.
        /// Afterwards, every JSON-object string anywhere under the root is yielded too, so embedded
        /// profiles can be reached twice.
        /// </summary>
        private static IEnumerable<JsonObject> EnumerateProfileSourceObjects(JsonObject root)
        {
            foreach (JsonObject obj in EnumerateObjectsIncludingRoot(root))
            {
                yield return obj;

                string[] parsableKeys = { "profileJson", "profileJSON", "profileExportJson", "settingsProfileJson", "recceProfileJson", "rawProfileJson", "profileDataJson" };
                foreach (string key in parsableKeys)
                {
                    if (TryParseJsonObjectString(obj[key], out JsonObject parsed))
                        yield return parsed;
                }

                string[] objectKeys = { "profileData", "settingsProfile", "recceProfile", "exportedProfile", "fullProfile", "profileExport" };
                foreach (string key in objectKeys)
                {
                    if (obj[key] is JsonObject nested)
                        yield return nested;
                }
            }

            foreach (JsonObject parsed in EnumerateJsonObjectStrings(root))
                yield return parsed;
        }

        /// <summary>
        /// Walks the tree depth-first and yields each string value that parses as a JSON object.
        /// Parsed objects are yielded but not searched further, so a JSON string nested inside
        /// another JSON string is not found. A null node yields nothing.
        /// </summary>
        private static IEnumerable<JsonObject> EnumerateJsonObjectStrings(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                foreach (var kvp in obj)
                {
                    if (TryParseJsonObjectString(kvp.Value, out JsonObject parsed))
                        yield return parsed;

                    foreach (var nested in EnumerateJsonObjectStrings(kvp.Value))
                        yield return nested;
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (TryParseJsonObjectString(item, out JsonObject parsed))
                        yield return parsed;

                    foreach (var nested in EnumerateJsonObjectStrings(item))
                        yield return nested;
                }
            }
        }
    }
}
