/*
 * Opens and saves projects for the main window, and finds settings profiles inside loaded JSON.
 * Opening runs OpenReccePack_Click, then LoadProjectNode, then LoadPreparedProjectNode: an
 * encrypted package is read, checked and decrypted, and the project node it yields replaces _root
 * and refreshes the UI. Saving flushes UI edits into _root through WriteCurrentUiToJson. It then
 * writes either a legacy JSON file or an encrypted package, and a package save makes its returned
 * payload, manifest and contract the baseline for the next save. The main shared state is _root,
 * _session and _currentPackageContract, plus the package baseline fields set on load and refreshed
 * after each package save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Succeeds only when the node holds JSON text that parses to a non-empty object. The text
        /// must be at least 16 characters, start with "{" and mention "profile" in any case. For
        /// example "{}" fails the length check without being parsed. The out value is never null:
        /// every failure leaves an empty object.
        /// </summary>
        private static bool TryParseJsonObjectString(JsonNode node, out JsonObject parsed)
        {
            parsed = new JsonObject();
            if (node == null) return false;

            string txt;
            // GetValue<string> throws for nodes that are not string values, such as an object
            // node, so the fallback uses the node's ToString text and runs it through the same
            // checks.
            try { txt = node.GetValue<string>(); }
            catch { txt = node.ToString(); }

            txt = (txt ?? string.Empty).Trim();
            if (txt.Length < 16 || !txt.StartsWith("{", StringComparison.Ordinal)) return false;
            if (!txt.Contains("profile", StringComparison.OrdinalIgnoreCase) && !txt.Contains("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase)) return false;

            try
            {
                // Text that parses to an array or a scalar becomes an empty object and so fails
                // the Count check. Parse errors fall to the catch below.
                parsed = JsonNode.Parse(txt) as JsonObject ?? new JsonObject();
                return parsed.Count > 0;
            }
            catch
            {
                parsed = new JsonObject();
                return false;
            }
        }

        /// <summary>
        /// Depth-first pre-order walk that yields the root and then each child's whole subtree in
        /// turn. Children come from ProjectNodeDiscoveryService, and the nested iterators go as
        /// deep as the JSON does.
        /// </summary>
        private static IEnumerable<JsonObject> EnumerateObjectsIncludingRoot(JsonObject root)
        {
            yield return root;
            foreach (var child in EnumerateChildObjects(root))
            foreach (var item in EnumerateObjectsIncludingRoot(child))
                yield return item;
        }

        /// <summary>
        /// Accepts three shapes. The first is an object with the settingsProfile format. The second
        /// is an object whose nested "profile" passes LooksLikeFullProfileEnvelope, which is cloned
        /// and stamped with that format. The third is a bare profile, which is wrapped in a new
        /// envelope. Any exception, or a profile with nothing usable, returns false with choice
        /// left as Empty.
        /// </summary>
        private static bool TryParseProfileChoice(JsonObject obj, string sourceLabel, int index, out RecceProfileChoice choice)
        {
            choice = RecceProfileChoice.Empty;
            try
            {
                RecceProfileContext context = null;
                JsonObject profileEnvelope = null;

                var format = GetString(obj, "format", "");
                if (format.Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase))
                {
                    profileEnvelope = obj;
                    context = RecceProfileContext.FromJson(obj, true);
                }
                else
                {
                    var nested = obj["profile"] as JsonObject;
                    if (nested != null && LooksLikeFullProfileEnvelope(obj, nested))
                    {
                        // The stamp is applied to a clone, so the caller's object is not given a
                        // "format" key.
                        var envelope = CloneJsonObject(obj);
                        envelope["format"] = "reccenotes.settingsProfile";
                        profileEnvelope = envelope;
                        // The explicit flag passed to FromJson comes from the original object's
                        // markers, not from the stamped clone.
                        context = RecceProfileContext.FromJson(envelope, IsExplicitProfileExportEnvelope(obj));
                    }
                    else if (LooksLikeStandaloneProfile(obj))
                    {
                        // A bare profile is placed under "profile" so FromJson always receives the
                        // same envelope shape. It is passed as not explicit.
                        var envelope = new JsonObject { ["format"] = "reccenotes.settingsProfile", ["profile"] = CloneJsonObject(obj) };
                        profileEnvelope = envelope;
                        context = RecceProfileContext.FromJson(envelope, false);
                    }
                }

                // A profile that parsed but has no symbols, no grade rules and no quick buttons is
                // rejected.
                if (context == null || (context.SymbolCount == 0 && context.GradeRules.Count == 0 && context.QuickButtonCount == 0))
                    return false;

                var name = context.ProfileName;
                // Unnamed profiles are labelled by position, for example index 3 gives "Perfil 3".
                if (string.IsNullOrWhiteSpace(name)) name = $"Perfil {index}";
                var key = BuildProfileChoiceKey(profileEnvelope ?? obj, context, sourceLabel, index);
                choice = new RecceProfileChoice(name, sourceLabel, context, key);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a key that identifies a profile choice. An explicit id wins, looked up in order
        /// as id and profileId on the source, then on its nested "profile", giving
        /// "id:&lt;value&gt;". Otherwise the key is a "sig:" signature of the profile's contents
        /// joined with "|". Both forms are built only from the JSON and profile values, not from
        /// sourceLabel or index.
        /// </summary>
        private static string BuildProfileChoiceKey(JsonObject source, RecceProfileContext profile, string sourceLabel, int index)
        {
            var sourceObj = source?["profile"] as JsonObject;
            var id = GetString(source, "id", GetString(source, "profileId", GetString(sourceObj, "id", GetString(sourceObj, "profileId", ""))));
            if (!string.IsNullOrWhiteSpace(id)) return "id:" + id;

            // Symbol keys and quick-button ids are sorted case-insensitively, so their stored
            // order does not change the signature.
            var buttonsSignature = string.Join(",", profile.Symbols.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            var quickSignature = string.Join(",", profile.QuickButtons.Select(b => b.Id).OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            // Grades keep their stored order, so reordering them changes the key. Bounds print
            // with up to three decimals: a grade "A" from 0.5 to 12 gives "A:0.5-12".
            var gradesSignature = string.Join(",", profile.GradeRules.Select(g => $"{g.Name}:{g.Min:0.###}-{g.Max:0.###}"));
            return $"sig:{profile.ProfileName}|{profile.LeftLabel}|{profile.RightLabel}|{profile.DistanceIncrementMeters}|{profile.SymbolCount}|{profile.QuickButtonCount}|{profile.PresentationLayout.ToJson().ToJsonString()}|{buttonsSignature}|{quickSignature}|{gradesSignature}";
        }

        /// <summary>
        /// Either marker is enough: the settingsProfile format or recce_format set to "profile".
        /// </summary>
        private static bool IsExplicitProfileExportEnvelope(JsonObject envelope)
        {
            return GetString(envelope, "format", "").Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase) ||
                   GetString(envelope, "recce_format", "").Equals("profile", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A nested profile counts as a full envelope if the outer object has a format marker, or
        /// if the inner object itself looks like a standalone profile. It also counts if the outer
        /// object has any of the listed sibling sections. A section only counts when it has the
        /// expected JSON kind, so "styles" holding an object does not match.
        /// </summary>
        private static bool LooksLikeFullProfileEnvelope(JsonObject envelope, JsonObject profile)
        {
            if (GetString(envelope, "recce_format", "").Equals("profile", StringComparison.OrdinalIgnoreCase)) return true;
            if (GetString(envelope, "format", "").Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase)) return true;
            if (LooksLikeStandaloneProfile(profile)) return true;
            return envelope["settings"] is JsonObject || envelope["styles"] is JsonArray || envelope["presetButtons"] is JsonArray ||
                   envelope["buttonPages"] is JsonArray || envelope["symbolLibrary"] is JsonObject || envelope["library"] is JsonObject ||
                   envelope["symbolManifest"] is JsonArray || envelope["symbolSnapshots"] is JsonArray;
        }

        /// <summary>
        /// One matching key of the right kind is enough. For example {"grades": []} qualifies even
        /// though it is empty, and TryParseProfileChoice's content check then rejects it.
        /// </summary>
        private static bool LooksLikeStandaloneProfile(JsonObject obj)
        {
            return obj["grades"] is JsonArray || obj["noteStyles"] is JsonArray || obj["library"] is JsonObject ||
                   obj["quickButtons"] is JsonArray || obj["quickButtonPages"] is JsonArray || obj["distanceAndSpeed"] is JsonObject ||
                   obj["startEnd"] is JsonObject;
        }

        private void OpenReccePack_Click(object sender, RoutedEventArgs e)
        {
            var path = RecceFileDialogService.PickRecceOpenPath(this);

            if (string.IsNullOrWhiteSpace(path)) return;
            // Event-structure files are handled first; a .json file is a legacy project and
            // everything else is treated as a Recce package.
            if (OpenEventStructureFile(path)) return;

            // The current-path check runs before the extension test, so reopening the open file is
            // refused whether it is a package or legacy JSON.
            if (IsCurrentProjectPath(path))
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.ProjectAlreadyOpen(), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The .json branch leaves through OpenLegacyJsonProject before any manifest is read.
            if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)) { OpenLegacyJsonProject(path); return; }

            ReccePackManifest manifest;
            // If the manifest cannot be read, the error is logged and shown, and nothing in the
            // current session has changed yet.
            try { manifest = RecceProjectPackageOpenService.ReadManifest(path); }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogException("ReccePack / read manifest", ex);
                System.Windows.MessageBox.Show(RecceDialogTextService.ReccePackManifestReadFailed(ex), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A package that uses a QR token and does not need a manual code cannot be opened
            // here, so the user is only informed.
            if (manifest.UsesQrToken() && !manifest.RequiresManualOpenCode())
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.ReccePackQrTokenInfo(), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // These confirmations come after the manifest checks, so the user is not asked to save
            // or discard work for a file that cannot be opened. The event structure is checked
            // before unsaved project changes, and a refusal from either stops the open.
            if (!EnsureCanAbandonEventStructure(RecceEventStructureAbandonTarget.OpenOtherProject)) return;
            if (!EnsureCanReplaceCurrentProject("abrir outro ficheiro Recce")) return;

            // A blank or cancelled code stops here. The user may already have saved or chosen to
            // discard, but the project has not been replaced.
            var code = PromptManualOpenCode();
            if (string.IsNullOrWhiteSpace(code)) return;

            try
            {
                // Decryption and loading share one try block, so a failure in either is logged and
                // reported the same way.
                RecceProjectPackageOpenResult opened = RecceProjectPackageOpenService.OpenEncryptedRecceProject(path, code);
                // The open code is stored in the session through the load, and later direct
                // overwrites reuse it. Direct save is disabled and import warnings are shown.
                LoadProjectNode(opened.Payload, path, false, code, opened.Contract.ImportStateMode, opened.Manifest, opened.Contract, true);
                // The event-structure page is closed only after the package has loaded.
                if (_eventStructurePage != null) CloseEventStructurePageCore();
                RecceDiagnosticsService.LogInfo("Recce / open", $"format={opened.Manifest.Format} · version={opened.Manifest.Version}");
                System.Windows.MessageBox.Show(RecceDialogTextService.ReccePackOpened(opened.Manifest.Format, opened.Manifest.Version), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogException("ReccePack / open", ex);
                System.Windows.MessageBox.Show(RecceDialogTextService.ReccePackOpenFailed(ex), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Central entry for replacing the project. It closes the notebook page, settles the
        /// contract and prepares the node. It then records the package baseline used by later saves
        /// and hands off to LoadPreparedProjectNode.
        /// </summary>
        private void LoadProjectNode(
            JsonObject node,
            string sourcePath,
            bool allowDirectSave = true,
            string manualOpenCode = null,
            RecceProjectImportStateMode importStateMode = RecceProjectImportStateMode.PreserveEditorDraftState,
            ReccePackManifest packageManifest = null,
            ReccePackageContractDescriptor packageContract = null,
            bool showImportWarnings = true)
        {
            if (_notebookPage != null) CloseNotebookPage();

            // Without a package contract, a legacy-editor contract with no warnings is used, so
            // ShowCurrentContractWarnings shows nothing for such loads.
            var contract = packageContract ?? new ReccePackageContractDescriptor(
                ReccePackageContractKind.LegacyEditor,
                importStateMode,
                Array.Empty<string>());

            // Preparation reads the import mode from the contract, which equals importStateMode
            // only when the default contract was built above.
            RecceProjectLoadPreparation preparation = RecceProjectLoadPreparationService.Prepare(
                node,
                allowDirectSave,
                contract.ImportStateMode);

            // A canonical-event contract must yield a classification index; otherwise the load
            // throws before any of the current project's state is replaced.
            _eventClassificationIndex = contract.UsesCanonicalEventModel
                ? RecceEventClassificationIndex.TryCreate(preparation.ProjectNode) ??
                  throw new InvalidDataException("O contrato v2 não contém o índice events/classificationIds esperado.")
                : null;
            // These fields are the round-trip baseline: package saves rebuild the envelope from
            // _reccePackOriginalPayload at _reccePackProjectLocation.
            _reccePackOriginalPayload = preparation.ReccePackOriginalPayload;
            _reccePackProjectLocation = preparation.ReccePackProjectLocation;
            _reccePackOriginalManifest = packageManifest;
            _currentPackageContract = contract;
            // Loads coming through here always reset video state.
            LoadPreparedProjectNode(preparation.OriginalPayload, preparation.ProjectNode, sourcePath, preparation.IsReccePackage, true, manualOpenCode, showImportWarnings);
        }

        /// <summary>
        /// Steps run in dependency order. _root is set first because the later steps read the new
        /// project. Profile choices are taken from the original payload, and the session is updated
        /// before classifications load. UpdateFileState runs after all refreshes so its text
        /// matches the loaded data.
        /// </summary>
        private void LoadPreparedProjectNode(
            JsonObject originalPayload,
            JsonObject projectNode,
            string sourcePath,
            bool isReccePack,
            bool resetVideoState,
            string manualOpenCode = null,
            bool showImportWarnings = true)
        {
            _root = projectNode;
            // Drops the pin-drag undo entry because it belongs to the previous project.
            _lastMapPinDragUndo = null;
            LoadProfileChoicesFromPayload(originalPayload, projectNode, sourcePath);
            _session.SetLoadedProject(sourcePath, isReccePack, manualOpenCode);
            if (resetVideoState) ClearVideoForNewProject();
            LoadClassifications();
            RefreshProfileEditorChoices();
            RefreshProfileSymbolPreviews();
            WarnIfDemoProjectExceedsLimits();
            UpdateFileState();
            if (showImportWarnings) ShowCurrentContractWarnings();
        }

        /// <summary>
        /// Lists each contract warning as a bullet line, for example two warnings give "• a\n• b",
        /// followed by a note that data was kept unchanged.
        /// </summary>
        private void ShowCurrentContractWarnings()
        {
            if (_currentPackageContract.Warnings.Count == 0) return;
            System.Windows.MessageBox.Show(
                string.Join("\n", _currentPackageContract.Warnings.Select(warning => "• " + warning)) +
                "\n\nOs dados foram preservados. O RecceEditor não criou associações automaticamente.",
                "RecceEditor · Aviso de importação",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private string PromptManualOpenCode()
        {
            return ManualOpenCodeDialogService.Prompt(this);
        }

        /// <summary>
        /// The save target is chosen inside TrySaveCurrentProject, and its result is not needed
        /// here.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            TrySaveCurrentProject();
        }

        /// <summary>
        /// Each apply button is visible only while a project is loaded and its info edit is
        /// pending. The null checks cover calls made before the named elements exist.
        /// </summary>
        private void UpdateApplyInfoButtonState()
        {
            if (ApplyRallyChangesButton != null)
                ApplyRallyChangesButton.Visibility = _root != null && _rallyInfoPending ? Visibility.Visible : Visibility.Collapsed;
            if (ApplyStageChangesButton != null)
                ApplyStageChangesButton.Visibility = _root != null && _stageInfoPending ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Decides where a plain Save goes. If the source is a package, it overwrites that package
        /// directly. If there is no path, it runs Save As. Otherwise it rewrites the legacy JSON
        /// file. It returns true only after a successful write, which closing and project
        /// replacement depend on.
        /// </summary>
        private bool TrySaveCurrentProject()
        {
            if (_root == null)
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.NoProjectLoaded(), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!EnsureLicenseAllows(RecceLicensedAction.SaveProject)) return false;

            // In recovery mode, saving is blocked only when there is an existing file to
            // overwrite. A project with no path still falls through to Save As.
            if (RecceRuntimeSafetyState.IsRecoveryMode &&
                (_session.CurrentSourceIsReccePack || !string.IsNullOrWhiteSpace(_session.CurrentPath)))
            {
                ShowRecoveryModeSaveNotice();
                return false;
            }

            if (_session.CurrentSourceIsReccePack)
            {
                // A package source whose path lacks the primary extension has no physical path, so
                // it gets an info message instead of a save.
                var physicalPackagePath = GetCurrentReccePackPhysicalPath();
                if (!string.IsNullOrWhiteSpace(physicalPackagePath))
                {
                    return TrySaveCurrentProjectToReccePackPath(physicalPackagePath, false, true);
                }

                System.Windows.MessageBox.Show(RecceDialogTextService.NoCurrentFileForDirectSave(), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (string.IsNullOrWhiteSpace(_session.CurrentPath))
            {
                return TrySaveCurrentProjectAsReccePack();
            }

            try
            {
                // UI edits are flushed into _root before writing. Dirty flags are cleared only
                // after the write succeeds.
                WriteCurrentUiToJson();
                SaveProjectService.SaveJsonProject(_session.CurrentPath, _root, PrettyJsonOptions);
                RecceDiagnosticsService.LogInfo("Project / save legacy JSON", "gravação concluída");
                _session.ClearDirty();
                UpdateFileState();
                return true;
            }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogException("Project / save legacy JSON", ex);
                System.Windows.MessageBox.Show(RecceDialogTextService.SaveFailed(ex), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Draft saves keep suppressed notes and note states in the package.
        /// </summary>
        private void SaveDraftReccePack_Click(object sender, RoutedEventArgs e)
        {
            TrySaveCurrentProjectToCurrentReccePack(false);
        }

        /// <summary>
        /// Final saves close the review cycle. TrySaveCurrentProjectToReccePackPath asks for
        /// confirmation and reloads the written file.
        /// </summary>
        private void SaveFinalReccePack_Click(object sender, RoutedEventArgs e)
        {
            TrySaveCurrentProjectToCurrentReccePack(true);
        }

        /// <summary>
        /// Save As always writes a draft.
        /// </summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            TrySaveCurrentProjectAsReccePack(false);
        }

        /// <summary>
        /// Unlike TrySaveCurrentProject, this blocks every save in recovery mode. It also never
        /// falls back to Save As: a project that has no package path gets an info message.
        /// </summary>
        private bool TrySaveCurrentProjectToCurrentReccePack(bool finalizeChanges)
        {
            if (_root == null)
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.NoProjectLoaded(), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!EnsureLicenseAllows(RecceLicensedAction.SaveProject)) return false;

            if (RecceRuntimeSafetyState.IsRecoveryMode)
            {
                ShowRecoveryModeSaveNotice();
                return false;
            }

            var exportPath = GetCurrentReccePackPhysicalPath();
            if (string.IsNullOrWhiteSpace(exportPath))
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.NoCurrentFileForDirectSave(), "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return TrySaveCurrentProjectToReccePackPath(exportPath, finalizeChanges, true);
        }

        /// <summary>
        /// Saving to the current file is refused here, so an overwrite always goes through the
        /// direct-save confirmation. Save As passes isDirectOverwrite false, so no existing open
        /// code is reused.
        /// </summary>
        private bool TrySaveCurrentProjectAsReccePack(bool finalizeChanges = false)
        {
            if (_root == null)
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.NoProjectLoaded(), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!EnsureLicenseAllows(RecceLicensedAction.SaveProject)) return false;

            var path = RecceFileDialogService.PickRecceSavePath(this);

            if (string.IsNullOrWhiteSpace(path)) return false;
            if (IsCurrentProjectPath(path))
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.CurrentFileCannotBeSaveTarget() + "\n\nUse Guardar ou Guardar Rascunho para gravar por cima. Use Guardar Como para criar outro ficheiro.", "Ficheiro Recce", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return TrySaveCurrentProjectToReccePackPath(path, finalizeChanges, false);
        }

        /// <summary>
        /// Writes the project as an encrypted package to exportPath. Preconditions are checked
        /// again because several callers reach it. A direct overwrite always asks for confirmation,
        /// while Save As asks only when finalizing. On success, the result becomes the new baseline
        /// and session target.
        /// </summary>
        private bool TrySaveCurrentProjectToReccePackPath(string exportPath, bool finalizeChanges, bool isDirectOverwrite)
        {
            if (_root == null)
            {
                System.Windows.MessageBox.Show(RecceDialogTextService.NoProjectLoaded(), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!EnsureLicenseAllows(RecceLicensedAction.SaveProject)) return false;

            if (RecceRuntimeSafetyState.IsRecoveryMode && isDirectOverwrite)
            {
                ShowRecoveryModeSaveNotice();
                return false;
            }

            if (isDirectOverwrite)
            {
                var overwriteChoice = System.Windows.MessageBox.Show(
                    RecceDialogTextService.CurrentFileSaveWarning(finalizeChanges),
                    "Ficheiro Recce",
                    MessageBoxButton.OKCancel,
                    finalizeChanges ? MessageBoxImage.Warning : MessageBoxImage.Information);

                if (overwriteChoice != MessageBoxResult.OK) return false;
            }
            else if (finalizeChanges)
            {
                var confirmFinalSave = System.Windows.MessageBox.Show(
                    "Ao guardar, o RecceEditor vai fechar este ciclo de revisão.\n\nAs notas suprimidas deixam de aparecer no ficheiro guardado e os estados de modificação serão limpos.\n\nSe ainda pretende continuar a rever as notas, use Guardar Rascunho.\n\nGuardar agora?",
                    "Ficheiro Recce",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (confirmFinalSave != MessageBoxResult.OK) return false;
            }

            // WriteCurrentUiToJson clears NotesDirty, so the flags are captured before the write
            // to be restored if a later step fails.
            var restoreProjectDirty = _session.ProjectDirty;
            var restoreNotesDirty = _session.NotesDirty;
            // saveStep tracks the current phase so a failure log names the step that threw.
            var saveStep = "write-current-ui";

            try
            {
                WriteCurrentUiToJson();

                saveStep = finalizeChanges ? "finalize-start-end-state" : "prepare-draft-state";
                // A final save builds a separate payload through RecceFinalSaveStateService, which
                // per the confirmation text drops suppressed notes and clears note states. A draft
                // uses _root as it is.
                var stateRoot = finalizeChanges
                    ? RecceFinalSaveStateService.CreateFinalSavePayload(_root)
                    : _root;

                saveStep = "prepare-document-payload";
                // Final and canonical-model saves pass the state through
                // JsonNodeCloneService.CloneObject. Legacy draft saves go through the Android
                // delete-state adapter instead.
                var draftRoot = finalizeChanges || _currentPackageContract.UsesCanonicalEventModel
                    ? JsonNodeCloneService.CloneObject(stateRoot)
                    : RecceAndroidDeleteStateAdapter.PrepareAndroidDeleteStateForExport(stateRoot);
                // For a package source, the edited project is placed back into the original
                // envelope at the captured location. Otherwise the draft alone becomes the
                // payload.
                var payloadToSave = _session.CurrentSourceIsReccePack
                    ? RecceEnvelopeRoundtripService.BuildPayloadForSave(draftRoot, _reccePackOriginalPayload, _reccePackProjectLocation)
                    : JsonNodeCloneService.CloneObject(draftRoot);

                saveStep = "encrypt-and-validate-package";
                // A direct overwrite reuses the session's open code. Save As passes null, and the
                // code actually used is read back from result.ManualCode.
                var result = RecceProjectPackageSaveService.SaveEncryptedRecceProject(
                    exportPath,
                    payloadToSave,
                    "RecceEditor",
                    isDirectOverwrite ? _session.CurrentManualOpenCode : null,
                    false,
                    _currentPackageContract,
                    finalizeChanges);
                // After a successful write, the baseline is the written payload, so the next save
                // round-trips against it rather than against the file first opened.
                _reccePackOriginalPayload = CloneJsonObject(result.Payload);
                _reccePackProjectLocation = RecceEnvelopeRoundtripService.CaptureProjectLocation(result.Payload);
                _reccePackOriginalManifest = result.Manifest;
                _currentPackageContract = result.Contract;
                // The session now points at the written file, so after Save As a plain Save
                // overwrites the new file.
                _session.SetLoadedProject(result.ExportPath, true, result.ManualCode);

                RecceDiagnosticsService.LogInfo(finalizeChanges ? "Recce / save" : "Recce / save draft", "gravação concluída");

                // A final save reloads what was written, so the editor shows the cleaned state
                // without showing import warnings again. The reload is inside the try block, so a
                // reload failure is reported as a save failure at the "reload-final-package" step
                // even though the file was written.
                if (finalizeChanges)
                {
                    saveStep = "reload-final-package";
                    LoadProjectNode(
                        CloneJsonObject(result.Payload),
                        result.ExportPath,
                        false,
                        result.ManualCode,
                        result.Contract.ImportStateMode,
                        result.Manifest,
                        result.Contract,
                        false);
                }
                else
                {
                    saveStep = "refresh-draft-state";
                    UpdateFileState();
                }

                saveStep = "show-success";
                var message = finalizeChanges
                    ? "Ficheiro Recce guardado e validado com sucesso.\n\nAs notas suprimidas foram removidas e os estados das notas foram limpos.\n\n"
                    : "Rascunho Recce guardado e validado com sucesso.\n\nAs notas suprimidas e os estados foram mantidos para continuar a revisão.\n\n";

                // The open code is shown after every successful save, because it is needed to open
                // the package manually.
                System.Windows.MessageBox.Show(
                    message +
                    "Código de abertura: " + FormatManualOpenCodeForDisplay(result.ManualCode) +
                    "\n\nGuarde este código junto do ficheiro. Sem este código não será possível abrir o pacote manualmente.",
                    "Ficheiro Recce",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return true;
            }
            catch (Exception ex)
            {
                // Restoring with OR keeps a flag set if it was set before the save or was set
                // again during it, so a failed save never leaves the project marked clean.
                _session.ProjectDirty = restoreProjectDirty || _session.ProjectDirty;
                _session.NotesDirty = restoreNotesDirty || _session.NotesDirty;
                UpdateFileState();
                RecceDiagnosticsService.LogException("Recce / save / " + saveStep, ex);
                System.Windows.MessageBox.Show(RecceDialogTextService.SaveFailed(ex), "RecceEditor", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void ShowRecoveryModeSaveNotice()
        {
            System.Windows.MessageBox.Show(
                "Esta sessão entrou em modo de recuperação depois de um erro inesperado.\n\nO ficheiro actual não será substituído. Use Guardar Como para criar uma cópia e reinicie o RecceEditor.",
                "RecceEditor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns the full path only when the source is a package, its path resolves, and its
        /// extension is the primary Recce extension. An unresolvable path returns null instead of
        /// throwing.
        /// </summary>
        private string GetCurrentReccePackPhysicalPath()
        {
            if (!_session.CurrentSourceIsReccePack || string.IsNullOrWhiteSpace(_session.CurrentPath)) return null;
            try
            {
                var full = Path.GetFullPath(_session.CurrentPath);
                return string.Equals(Path.GetExtension(full), RecceFileContract.PrimaryExtension, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        private bool TrySaveCurrentProjectAs()
        {
            return TrySaveCurrentProjectAsReccePack(false);
        }

        /// <summary>
        /// _isWindowClosing is reset first and set to true only on paths that let the close go
        /// ahead. The event structure is checked first. Then Cancel keeps the window open, Yes
        /// saves and stays open if the save fails, and No closes without saving.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _isWindowClosing = false;

            if (!EnsureCanAbandonEventStructure(RecceEventStructureAbandonTarget.CloseApplication))
            {
                e.Cancel = true;
                return;
            }

            if (!HasUnsavedChanges())
            {
                _isWindowClosing = true;
                return;
            }

            var result = System.Windows.MessageBox.Show(
                RecceDialogTextService.UnsavedChangesPrompt(),
                "RecceEditor",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.Yes && !TrySaveCurrentProject())
            {
                e.Cancel = true;
                return;
            }

            _isWindowClosing = true;
        }

        /// <summary>
        /// Returns true when the project can be replaced. That is when nothing is unsaved, when the
        /// user discards, or when the save succeeds. Saving may open Save As for a project with no
        /// path, and cancelling it keeps the current project.
        /// </summary>
        private bool EnsureCanReplaceCurrentProject(string actionDescription)
        {
            if (!HasUnsavedChanges()) return true;

            var decision = ShowUnsavedProjectReplacementDialog(actionDescription);
            if (decision == UnsavedProjectReplacementDecision.Cancel) return false;
            if (decision == UnsavedProjectReplacementDecision.Discard) return true;

            return TrySaveCurrentProject();
        }

        /// <summary>
        /// Info edits that are pending but not yet applied count as unsaved changes.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            return _session.ProjectDirty || _session.NotesDirty || HasPendingInfoEdits;
        }

        /// <summary>
        /// Compares full paths case-insensitively, so relative and absolute forms of one file
        /// match. If GetFullPath throws, the trimmed raw strings are compared instead.
        /// </summary>
        private bool IsCurrentProjectPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(_session.CurrentPath)) return false;

            try
            {
                var candidate = System.IO.Path.GetFullPath(path);
                var current = System.IO.Path.GetFullPath(_session.CurrentPath);
                return string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(path.Trim(), _session.CurrentPath.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool TryFindRecceProjectNode(JsonObject node, out JsonObject project)
        {
            return ProjectNodeDiscoveryService.TryFindProjectNode(node, out project);
        }

        private static bool TryBuildProjectFromObject(JsonObject node, out JsonObject project)
        {
            return ProjectNodeDiscoveryService.TryBuildProjectFromObject(node, out project);
        }

        private static IEnumerable<JsonObject> EnumerateChildObjects(JsonObject node)
        {
            return ProjectNodeDiscoveryService.EnumerateChildObjects(node);
        }

        private static JsonObject CloneJsonObject(JsonObject source)
        {
            return JsonNodeCloneService.CloneObject(source);
        }

        private static JsonArray CloneJsonArray(JsonArray source)
        {
            return JsonNodeCloneService.CloneArray(source);
        }

        private static string NormalizeManualOpenCodeDigits(string value)
        {
            return ManualOpenCodeService.NormalizeDigits(value);
        }

        private static string FormatManualOpenCodeForDisplay(string digits)
        {
            return ManualOpenCodeService.FormatForDisplay(digits);
        }

        /// <summary>
        /// Flushes editor state into _root before any save. Pending info edits and the active
        /// selection are applied first. Rally and stage info are written only for the legacy model.
        /// Every note is normalized. Note rows are serialized and totals recomputed only when notes
        /// are dirty, and that flag is then cleared. Video sync metadata is written last.
        /// </summary>
        private void WriteCurrentUiToJson()
        {
            ApplyPendingInfoEdits(false);
            StoreActiveEditorSelectionInProject();
            if (!_currentPackageContract.UsesCanonicalEventModel)
            {
                WriteRallyInfoToJson();
                WriteStageInfoToJson();
            }

            foreach (var noteRow in _notes)
                RecceStructuralNoteStorageService.NormalizeForSave(noteRow.Json);

            if (_session.NotesDirty)
            {
                foreach (var noteRow in _notes)
                    noteRow.WriteToJson();

                // Totals are recomputed after all rows are written, so the classification reflects
                // the serialized notes.
                RecalculateTotals(writeToClassification: true);
                _session.ClearNotesDirty();
            }

            WriteVideoSyncMetadataToCurrentClassification(null, false);
        }

        /// <summary>
        /// Refreshes the apply buttons, file-state text, video-state text and profile previews.
        /// Without a loaded project or current classification, the initial text is shown and the
        /// video state gets no file name.
        /// </summary>
        private void UpdateFileState()
        {
            UpdateApplyInfoButtonState();

            if (_root == null || _currentClassification == null)
            {
                FileStateText.Text = ProjectFileStateTextService.BuildInitialText(_licenseSnapshot);
                UpdateVideoFileState(null);
                UpdateProfileStateTexts();
                RefreshProfileSymbolPreviews();
                return;
            }

            FileStateText.Text = ProjectFileStateTextService.BuildLoadedText(_currentClassification.Json, _notes, _session, _editNotesEnabled, _licenseSnapshot);
            // Only the file name of the current video is shown, or none when no video is set.
            UpdateVideoFileState(string.IsNullOrWhiteSpace(_currentVideoPath) ? null : System.IO.Path.GetFileName(_currentVideoPath));
            UpdateProfileStateTexts();
            RefreshProfileSymbolPreviews();
        }

        private void UpdateVideoFileState(string fileName)
        {
            // The text element may not exist yet, so the update is skipped until it does.
            if (VideoStateText == null) return;
            VideoStateText.Text = RecceVideoStateTextService.BuildVideoFileStateText(fileName, CurrentVideoEngine);
        }
    }
}
