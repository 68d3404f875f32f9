/*
 * Classifies a parsed .reccepack manifest and its JSON payload into one of three contracts, then
 * validates it strictly against that contract, throwing InvalidDataException at the first
 * mismatch. ValidateAndDescribe is the single entry point. It scans several manifest and payload
 * fields for Android-baseline or editor-document markers and rejects packs that carry both. It
 * then dispatches to the Android v2 validator or the editor v1 validator, or falls back to legacy
 * editor validation when no marker is present. Each strict validator checks the header values, the
 * contract objects, the event_data counts and the note rules, then returns a descriptor with the
 * contract kind, the import state mode and any classification warnings. The readers GetString,
 * GetInt and GetBool turn missing or malformed fields into an empty string, int.MinValue or false,
 * so only the RequireEqual helpers and explicit ContainsKey checks make a field mandatory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Classificação de pacotes .reccepack.
///
/// O contrato Android baseline v2 é o único que pode ser tratado como definitivo e limpo.
/// O contrato RecceEditor document v1 é um formato separado para documentos em rascunho/final,
/// nunca uma base Android.
/// </summary>
internal static class ReccePackageContractService
{
    /// <summary>
    /// Android baseline identifiers. Both validators compare against them case-insensitively, and
    /// the editor contract also requires them in origin and derivedFrom, which must name the
    /// Android v2 baseline.
    /// </summary>
    internal const string AndroidSchema = "recce-notes-android-baseline-2";
    internal const string AndroidContractKind = "android-definitive-baseline";
    internal const int AndroidContractVersion = 2;
    internal const string AndroidPackKind = "android_definitive_baseline";

    /// <summary>
    /// Editor document v1 identifiers. The pack kind uses underscores while the schema and contract
    /// kind use hyphens, so marker detection also tests the broader substring 'editor' on
    /// reccePackKind.
    /// </summary>
    internal const string EditorSchema = "recce-notes-editor-document-1";
    internal const string EditorContractKind = "recce-editor-document";
    internal const int EditorContractVersion = 1;
    internal const string EditorPackKind = "recce_editor_document";

    /// <summary>
    /// Scope value that both strict contracts require in the manifest.
    /// </summary>
    internal const string CompleteAuthorizedScope = "complete-authorized";

    /// <summary>
    /// Returns a descriptor or throws InvalidDataException. Detection is broad (equality plus
    /// substring tests over six fields) while the dispatched validators are exact. For example,
    /// schemaVersion 'recce-notes-android-baseline-3' contains 'android-baseline', so it is routed
    /// to ValidateAndroidBaselineV2 and rejected there with a precise manifest.schemaVersion
    /// message rather than falling into the legacy path.
    /// </summary>
    internal static ReccePackageContractDescriptor ValidateAndDescribe(ReccePackManifest manifest, JsonObject payload)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(payload);

        // Runs the manifest's own checks before contract detection, so whatever they reject is
        // reported before any contract-specific message.
        manifest.Validate();

        // Each marker source is normalised to a trimmed string, and missing values become empty,
        // so the Equals and Contains tests below never see null.
        var manifestSchema = (manifest.SchemaVersion ?? string.Empty).Trim();
        var manifestPayloadKind = (manifest.PayloadContract?.Kind ?? string.Empty).Trim();
        var payloadSchema = GetString(payload, "schemaVersion");
        var payloadPackKind = GetString(payload, "reccePackKind");
        // Missing or non-object contract blocks become empty objects, so the kind lookups yield
        // empty strings instead of throwing.
        var payloadContract = payload["contract"] as JsonObject ?? new JsonObject();
        var contractKind = GetString(payloadContract, "kind");
        var eventContract = payload["event_data"] is JsonObject eventData
            ? (eventData["contract"] as JsonObject ?? new JsonObject())
            : new JsonObject();
        var eventContractKind = GetString(eventContract, "kind");

        // A single hit in any of the manifest schema, manifest payload kind, payload schema, pack
        // kind, contract kind or event_data contract kind marks the pack as Android.
        var androidMarker = manifestSchema.Equals(AndroidSchema, StringComparison.OrdinalIgnoreCase)
            || manifestPayloadKind.Equals(AndroidContractKind, StringComparison.OrdinalIgnoreCase)
            || manifestSchema.Contains("android-baseline", StringComparison.OrdinalIgnoreCase)
            || manifestPayloadKind.Contains("android", StringComparison.OrdinalIgnoreCase)
            || payloadSchema.Equals(AndroidSchema, StringComparison.OrdinalIgnoreCase)
            || payloadSchema.Contains("android-baseline", StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Equals(AndroidPackKind, StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Contains("android", StringComparison.OrdinalIgnoreCase)
            || contractKind.Contains("android", StringComparison.OrdinalIgnoreCase)
            || eventContractKind.Contains("android", StringComparison.OrdinalIgnoreCase);

        // Mirrors the Android detection. reccePackKind matches on 'editor' alone because
        // EditorPackKind is spelled with underscores and does not contain 'editor-document'.
        var editorMarker = manifestSchema.Equals(EditorSchema, StringComparison.OrdinalIgnoreCase)
            || manifestPayloadKind.Equals(EditorContractKind, StringComparison.OrdinalIgnoreCase)
            || manifestSchema.Contains("editor-document", StringComparison.OrdinalIgnoreCase)
            || manifestPayloadKind.Contains("editor-document", StringComparison.OrdinalIgnoreCase)
            || payloadSchema.Equals(EditorSchema, StringComparison.OrdinalIgnoreCase)
            || payloadSchema.Contains("editor-document", StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Equals(EditorPackKind, StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Contains("editor", StringComparison.OrdinalIgnoreCase)
            || contractKind.Contains("editor-document", StringComparison.OrdinalIgnoreCase)
            || eventContractKind.Contains("editor-document", StringComparison.OrdinalIgnoreCase);

        // This is checked before dispatch, so a pack with both kinds of marker is never validated
        // under only one of them.
        if (androidMarker && editorMarker)
        {
            throw new InvalidDataException("Contrato Recce incoerente: mistura marcadores Android baseline e RecceEditor document.");
        }

        if (androidMarker)
        {
            return ValidateAndroidBaselineV2(manifest, payload);
        }

        if (editorMarker)
        {
            return ValidateEditorDocumentV1(manifest, payload);
        }

        // Legacy path: only an empty manifest schema or 'recce-notes-1' is accepted here; any
        // other schema that matched no marker is unknown.
        if (!string.IsNullOrWhiteSpace(manifestSchema) && !manifestSchema.Equals("recce-notes-1", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Contrato Recce desconhecido: schemaVersion '{manifestSchema}'.");
        }

        // A legacy manifest must not declare a payload contract kind at all; any non-empty kind
        // that reaches here set no marker above.
        if (!string.IsNullOrWhiteSpace(manifestPayloadKind))
        {
            throw new InvalidDataException($"Contrato Recce desconhecido: payloadContract.kind '{manifestPayloadKind}'.");
        }

        // Catches payload-side kinds that hint at a contract without matching a marker, such as
        // contract.kind 'foo-baseline', so they are rejected instead of being loaded as legacy.
        if (contractKind.Contains("baseline", StringComparison.OrdinalIgnoreCase)
            || contractKind.Contains("document", StringComparison.OrdinalIgnoreCase)
            || eventContractKind.Contains("baseline", StringComparison.OrdinalIgnoreCase)
            || eventContractKind.Contains("document", StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Contains("baseline", StringComparison.OrdinalIgnoreCase)
            || payloadPackKind.Contains("document", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Contrato Recce desconhecido ou incompleto no payload.");
        }

        // Legacy packs get only the shared editor payload validation, with none of the strict
        // contract checks.
        RecceProjectPayloadValidationService.ValidateReccePackPayloadForEditor(payload);

        // The state mode comes from the manifest, and this path reports no classification
        // warnings.
        return new ReccePackageContractDescriptor(
            ReccePackageContractKind.LegacyEditor,
            ProjectLoadService.ResolveStateModeFromManifest(manifest),
            Array.Empty<string>());
    }

    /// <summary>
    /// Strict Android baseline v2 check, in this order: manifest header and encryption, payload
    /// header, the two contract blocks, event_data shape and counts, then the project,
    /// classification, note and symbol rules. Every failure names the dotted path of the offending
    /// field.
    /// </summary>
    private static ReccePackageContractDescriptor ValidateAndroidBaselineV2(ReccePackManifest manifest, JsonObject payload)
    {
        RequireEqual("reccepack", manifest.Format, "manifest.format");
        RequireEqual(1, manifest.Version, "manifest.version");
        RequireEqual(AndroidSchema, manifest.SchemaVersion, "manifest.schemaVersion");
        // A missing PayloadContract gives a null kind, which RequireEqual treats as empty, and a
        // version of 0, so both checks fail with a contract message instead of a null dereference.
        RequireEqual(AndroidContractKind, manifest.PayloadContract?.Kind, "manifest.payloadContract.kind");
        RequireEqual(AndroidContractVersion, manifest.PayloadContract?.Version ?? 0, "manifest.payloadContract.version");
        RequireEqual(CompleteAuthorizedScope, manifest.Scope, "manifest.scope");
        RequireEqual("gzip", manifest.ResolveCompression(), "manifest.compression");
        // The iteration count must equal the value held by the package save service.
        RequireEqual(RecceProjectPackageSaveService.Iterations, manifest.Encryption.Iterations, "manifest.encryption.iterations");
        ValidateAndroidEncryptionSizes(manifest.Encryption);

        // The payload header repeats the manifest identity. Note that payload.version is 1 while
        // event_data.version below must be the contract version 2.
        RequireEqual("reccepack", GetString(payload, "recce_format"), "payload.recce_format");
        RequireEqual(1, GetInt(payload, "version"), "payload.version");
        RequireEqual(AndroidSchema, GetString(payload, "schemaVersion"), "payload.schemaVersion");
        RequireEqual(AndroidPackKind, GetString(payload, "reccePackKind"), "payload.reccePackKind");

        // The top-level contract must also declare each exclusion flag explicitly as false.
        ValidateAndroidContractObject(
            RequireObject(payload, "contract", "payload.contract"),
            "payload.contract",
            requireCleanFlags: true);

        var eventData = RequireObject(payload, "event_data", "payload.event_data");
        RequireEqual(AndroidContractVersion, GetInt(eventData, "version"), "payload.event_data.version");
        // The event_data copy of the contract needs the same kind, version and true flags, but not
        // the exclusion flags.
        ValidateAndroidContractObject(
            RequireObject(eventData, "contract", "payload.event_data.contract"),
            "payload.event_data.contract",
            requireCleanFlags: false);
        // Both arrays are mandatory here, before the deeper checks that read them.
        var events = RequireArray(eventData, "events", "payload.event_data.events");
        var classifications = RequireArray(eventData, "classifications", "payload.event_data.classifications");
        // A missing or non-integer count reads as int.MinValue. For example, 3 events with no
        // eventCount fails because int.MinValue is not 3.
        RequireEqual(events.Count, GetInt(eventData, "eventCount"), "payload.event_data.eventCount");
        RequireEqual(classifications.Count, GetInt(eventData, "classificationCount"), "payload.event_data.classificationCount");

        // Shared project validation runs before the Android-specific rules, so its errors take
        // precedence.
        RecceProjectPayloadValidationService.ValidateProjectForEditor(eventData);
        // The index is built without rejecting unknown references, and its Warnings list is what
        // the returned descriptor carries.
        var classificationIndex = RecceEventClassificationIndex.Create(eventData, rejectUnknownReferences: false);
        ValidateAndroidProjectDetails(payload, eventData);
        ValidateSymbolReferences(eventData);

        // A pack that passes is imported as a clean Android base.
        return new ReccePackageContractDescriptor(
            ReccePackageContractKind.AndroidBaselineV2,
            RecceProjectImportStateMode.CleanAndroidBase,
            classificationIndex.Warnings);
    }

    /// <summary>
    /// Strict RecceEditor document v1 check. Unlike the Android path, it expects manifest format
    /// 'recce' and has no iteration or encryption size checks. It requires the contract flags to be
    /// false, and it demands a derivedFrom link and an origin block that describe the Android v2
    /// baseline.
    /// </summary>
    private static ReccePackageContractDescriptor ValidateEditorDocumentV1(ReccePackManifest manifest, JsonObject payload)
    {
        RequireEqual("recce", manifest.Format, "manifest.format");
        RequireEqual(1, manifest.Version, "manifest.version");
        RequireEqual(EditorSchema, manifest.SchemaVersion, "manifest.schemaVersion");
        RequireEqual(EditorContractKind, manifest.PayloadContract?.Kind, "manifest.payloadContract.kind");
        RequireEqual(EditorContractVersion, manifest.PayloadContract?.Version ?? 0, "manifest.payloadContract.version");
        RequireEqual(CompleteAuthorizedScope, manifest.Scope, "manifest.scope");
        RequireEqual("gzip", manifest.ResolveCompression(), "manifest.compression");

        RequireEqual("recce", GetString(payload, "recce_format"), "payload.recce_format");
        RequireEqual(1, GetInt(payload, "version"), "payload.version");
        RequireEqual(EditorSchema, GetString(payload, "schemaVersion"), "payload.schemaVersion");
        RequireEqual(EditorPackKind, GetString(payload, "reccePackKind"), "payload.reccePackKind");

        var contract = RequireObject(payload, "contract", "payload.contract");
        RequireEqual(EditorContractKind, GetString(contract, "kind"), "payload.contract.kind");
        RequireEqual(EditorContractVersion, GetInt(contract, "version"), "payload.contract.version");
        // documentState is read once and later required to match the event_data contract
        // case-insensitively, so 'Draft' and 'draft' agree.
        var documentState = GetString(contract, "documentState");
        ValidateDocumentState(documentState);
        // These flags must be present and false: an editor document is never marked definitive or
        // clean.
        RequireBooleanField(contract, "definitiveOnAndroid", expected: false, path: "payload.contract.definitiveOnAndroid");
        RequireBooleanField(contract, "editorBaselineClean", expected: false, path: "payload.contract.editorBaselineClean");
        ValidateDerivedFrom(contract, "payload.contract.derivedFrom");

        var origin = RequireObject(payload, "origin", "payload.origin");
        // Only one level of origin is allowed; a nested origin key is rejected outright.
        if (origin.ContainsKey("origin"))
        {
            throw new InvalidDataException("Contrato RecceEditor inválido: payload.origin não pode conter outra origem.");
        }
        RequireEqual(AndroidSchema, GetString(origin, "schemaVersion"), "payload.origin.schemaVersion");
        RequireEqual(AndroidPackKind, GetString(origin, "reccePackKind"), "payload.origin.reccePackKind");
        // The origin contract must still describe a definitive, clean Android v2 baseline (both
        // flags true), but its exclusion flags are not checked.
        ValidateAndroidContractObject(
            RequireObject(origin, "contract", "payload.origin.contract"),
            "payload.origin.contract",
            requireCleanFlags: false);

        var eventData = RequireObject(payload, "event_data", "payload.event_data");
        // event_data keeps the Android version 2 even though its contract is the editor one.
        RequireEqual(AndroidContractVersion, GetInt(eventData, "version"), "payload.event_data.version");
        var eventContract = RequireObject(eventData, "contract", "payload.event_data.contract");
        RequireEqual(EditorContractKind, GetString(eventContract, "kind"), "payload.event_data.contract.kind");
        RequireEqual(EditorContractVersion, GetInt(eventContract, "version"), "payload.event_data.contract.version");
        RequireEqual(documentState, GetString(eventContract, "documentState"), "payload.event_data.contract.documentState");
        RequireBooleanField(eventContract, "definitiveOnAndroid", expected: false, path: "payload.event_data.contract.definitiveOnAndroid");
        RequireBooleanField(eventContract, "editorBaselineClean", expected: false, path: "payload.event_data.contract.editorBaselineClean");
        ValidateDerivedFrom(eventContract, "payload.event_data.contract.derivedFrom");

        // Shared project validation comes first, then the editor-specific counts and note checks,
        // then the classification index and symbol checks.
        RecceProjectPayloadValidationService.ValidateProjectForEditor(eventData);
        ValidateEditorProjectDetails(eventData);
        var classificationIndex = RecceEventClassificationIndex.Create(eventData, rejectUnknownReferences: false);
        ValidateSymbolReferences(eventData);

        // The two scans differ in scope. The first searches all of event_data recursively for a
        // reccePcEditor key; the second looks only at notes directly under
        // classifications[].notes. So a key found only on a classification makes editorStates true
        // while editorStatesExported must be false.
        var hasEditorMetadata = ContainsEditorMetadata(eventData);
        var hasNoteEditorMetadata = ContainsNoteEditorMetadata(eventData);
        var contents = RequireObject(payload, "contents", "payload.contents");
        // contents.editorStates must be present and equal to what the recursive scan found, in
        // both directions.
        RequireBooleanField(contents, "editorStates", hasEditorMetadata, "payload.contents.editorStates");
        // A missing schema or schema.notes is a hard error, because editorStatesExported has to be
        // checked against the note scan.
        var schema = eventData["schema"] as JsonObject;
        var notesSchema = (schema?["notes"] as JsonObject)
            ?? throw new InvalidDataException("Contrato RecceEditor inválido: falta payload.event_data.schema.notes.");
        RequireBooleanField(notesSchema, "editorStatesExported", expected: hasNoteEditorMetadata, path: "payload.event_data.schema.notes.editorStatesExported");

        // Accepted editor documents are imported with their draft state preserved.
        return new ReccePackageContractDescriptor(
            ReccePackageContractKind.EditorDocumentV1,
            RecceProjectImportStateMode.PreserveEditorDraftState,
            classificationIndex.Warnings);
    }

    /// <summary>
    /// Shared Android contract check for payload.contract, event_data.contract and origin.contract.
    /// The path argument prefixes every error message.
    /// </summary>
    private static void ValidateAndroidContractObject(JsonObject contract, string path, bool requireCleanFlags)
    {
        RequireEqual(AndroidContractKind, GetString(contract, "kind"), $"{path}.kind");
        RequireEqual(AndroidContractVersion, GetInt(contract, "version"), $"{path}.version");
        // GetBool reads a missing flag as false, so these equality checks also reject absent
        // flags.
        RequireEqual(true, GetBool(contract, "definitiveOnAndroid"), $"{path}.definitiveOnAndroid");
        RequireEqual(true, GetBool(contract, "editorBaselineClean"), $"{path}.editorBaselineClean");

        // Only the top-level baseline contract is asked for the exclusion flags.
        if (!requireCleanFlags)
        {
            return;
        }

        foreach (var forbidden in new[] { "androidOperationalStatesIncluded", "androidEditorialStatesIncluded", "suppressedNotesIncluded", "profileIncluded", "notebookConfigurationIncluded" })
        {
            // Presence is checked first because GetBool would read a missing key as false and let
            // it pass.
            if (!contract.ContainsKey(forbidden))
            {
                throw new InvalidDataException($"Contrato Recce inválido: falta {path}.{forbidden}.");
            }
            RequireEqual(false, GetBool(contract, forbidden), $"{path}.{forbidden}");
        }
    }

    /// <summary>
    /// Android-only content rules: no profile or layout sections and no legacy deleted-note
    /// collections. Events and classifications need an integer order, note counts and hasEnd must
    /// be consistent, note ids and orders must be unique, and notes may carry no editor or deletion
    /// state.
    /// </summary>
    private static void ValidateAndroidProjectDetails(JsonObject payload, JsonObject eventData)
    {
        foreach (var forbidden in new[] { "settingsProfile", "profileExport", "activeProfile", "presentationLayout", "notebookConfig" })
        {
            if (payload.ContainsKey(forbidden))
            {
                throw new InvalidDataException($"Contrato Android baseline v2 incoerente: contém {forbidden}.");
            }
        }

        // The search runs recursively through all of event_data, not only the classifications.
        if (ContainsLegacyDeletedNotesCollection(eventData))
        {
            throw new InvalidDataException("Contrato Android baseline v2 incoerente: contém uma colecção legacy de notas suprimidas.");
        }

        // The caller has already required this array. Each element must be an object with an
        // integer order; int.MinValue is the sentinel for a missing or unparsable order.
        if (eventData["events"] is JsonArray events)
        {
            EnsureAllObjects(events, "payload.event_data.events");
            foreach (var evt in events.OfType<JsonObject>())
            {
                if (GetInt(evt, "order") == int.MinValue)
                {
                    throw new InvalidDataException("Contrato Android baseline v2: evento sem order inteiro.");
                }
            }
        }

        if (eventData["classifications"] is not JsonArray classifications)
        {
            return;
        }

        EnsureAllObjects(classifications, "payload.event_data.classifications");
        // Note ids are collected across all classifications and compared case-insensitively, so
        // 'N1' in one classification and 'n1' in another count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var classification in classifications.OfType<JsonObject>())
        {
            if (GetInt(classification, "order") == int.MinValue)
            {
                throw new InvalidDataException("Contrato Android baseline v2: classificativa sem order inteiro.");
            }

            if (classification["notes"] is not JsonArray notes)
            {
                throw new InvalidDataException("Contrato Android baseline v2: classificativa sem notes.");
            }

            EnsureAllObjects(notes, "classification.notes");
            // Every note counts here, because deleted notes are forbidden below; the editor path
            // counts only non-deleted notes.
            RequireEqual(notes.Count, GetInt(classification, "noteCount"), "classification.noteCount");
            if (!classification.ContainsKey("hasEnd"))
            {
                throw new InvalidDataException("Contrato Android baseline v2: classificativa sem hasEnd.");
            }
            // hasEnd must be present and must equal whether any note's active kind, as resolved by
            // the delete-state adapter, is END.
            RequireEqual(
                notes.OfType<JsonObject>().Any(note => RecceAndroidDeleteStateAdapter.GetActiveNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(note)).Equals("END", StringComparison.OrdinalIgnoreCase)),
                GetBool(classification, "hasEnd"),
                "classification.hasEnd");

            // Order values need only be unique within one classification, unlike ids.
            var orderValues = new HashSet<int>();
            foreach (var note in notes.OfType<JsonObject>())
            {
                var id = GetString(note, "id");
                if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
                {
                    throw new InvalidDataException($"Contrato Android baseline v2: id de nota vazio ou duplicado '{id}'.");
                }

                var order = GetInt(note, "order");
                if (order == int.MinValue || !orderValues.Add(order))
                {
                    throw new InvalidDataException("Contrato Android baseline v2: ordem de nota vazia ou duplicada.");
                }

                // Any of these keys on a note, whatever its value, is treated as editor or
                // deletion state and rejected.
                foreach (var forbidden in new[] { "reccePcEditor", "noteDeleted", "deleted", "isDeleted", "rasurada", "noteState", "noteStatus", "editState", "visualState", "state", "status" })
                {
                    if (note.ContainsKey(forbidden))
                    {
                        throw new InvalidDataException($"Contrato Android baseline v2 contém estado proibido '{forbidden}' numa nota.");
                    }
                }

                // A deletion encoded in the legacy noteKind is rejected as well as the explicit
                // keys above.
                if (RecceAndroidDeleteStateAdapter.IsAndroidDeletedNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(note)))
                {
                    throw new InvalidDataException("Contrato Android baseline v2 contém uma nota marcada como suprimida através do noteKind legacy.");
                }
            }

            // START and END, when present, must open and close the notes.
            RecceStructuralNotePolicy.ValidateSequence(notes.OfType<JsonObject>(), rejectDeletedStructuralNotes: false, "Contrato Android baseline v2");
        }
    }

    /// <summary>
    /// Depth-first search that returns true at the first key naming a legacy deleted-notes
    /// collection whose value is an array. A matching key with a non-array value is not a hit,
    /// though its contents are still searched.
    /// </summary>
    private static bool ContainsLegacyDeletedNotesCollection(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj)
            {
                if (pair.Value is JsonArray && RecceAndroidDeleteStateAdapter.LegacyDeletedNotesArrayKeys.Contains(pair.Key))
                {
                    return true;
                }

                if (ContainsLegacyDeletedNotesCollection(pair.Value))
                {
                    return true;
                }
            }

            return false;
        }

        // Scalars and nulls fall through to false.
        if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                if (ContainsLegacyDeletedNotesCollection(child))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Requires derivedFrom to name the Android baseline v2 schema, kind and version. The same path
    /// string is used for the missing-object error and as the prefix for field errors.
    /// </summary>
    private static void ValidateDerivedFrom(JsonObject contract, string path)
    {
        var derived = RequireObject(contract, "derivedFrom", path);
        RequireEqual(AndroidSchema, GetString(derived, "schemaVersion"), $"{path}.schemaVersion");
        RequireEqual(AndroidContractKind, GetString(derived, "kind"), $"{path}.kind");
        RequireEqual(AndroidContractVersion, GetInt(derived, "version"), $"{path}.version");
    }

    /// <summary>
    /// Editor counterpart of the Android details. The counts are verified here because the editor
    /// path does not check them earlier.
    /// </summary>
    private static void ValidateEditorProjectDetails(JsonObject eventData)
    {
        var events = RequireArray(eventData, "events", "payload.event_data.events");
        var classifications = RequireArray(eventData, "classifications", "payload.event_data.classifications");
        EnsureAllObjects(events, "payload.event_data.events");
        EnsureAllObjects(classifications, "payload.event_data.classifications");
        RequireEqual(events.Count, GetInt(eventData, "eventCount"), "payload.event_data.eventCount");
        RequireEqual(classifications.Count, GetInt(eventData, "classificationCount"), "payload.event_data.classificationCount");

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var classification in classifications.OfType<JsonObject>())
        {
            var notes = RequireArray(classification, "notes", "classification.notes");
            EnsureAllObjects(notes, "classification.notes");

            // Notes marked deleted by the PC editor stay in the array but are left out of
            // noteCount and hasEnd. For example, 5 notes with 1 deleted require noteCount 4, and a
            // deleted END with no other END requires hasEnd false.
            var effectiveNotes = notes.OfType<JsonObject>().Where(note => !RecceAndroidDeleteStateAdapter.ReadPcDeletedState(note)).ToList();
            RequireEqual(effectiveNotes.Count, GetInt(classification, "noteCount"), "classification.noteCount");
            if (!classification.ContainsKey("hasEnd"))
            {
                throw new InvalidDataException("Contrato RecceEditor inválido: classificativa sem hasEnd.");
            }
            RequireEqual(
                effectiveNotes.Any(note => RecceAndroidDeleteStateAdapter.GetActiveNoteKind(RecceAndroidDeleteStateAdapter.ReadNoteKind(note)).Equals("END", StringComparison.OrdinalIgnoreCase)),
                GetBool(classification, "hasEnd"),
                "classification.hasEnd");
            // Id uniqueness covers deleted notes too and spans all classifications; note order is
            // not checked on this path.
            foreach (var note in notes.OfType<JsonObject>())
            {
                var id = GetString(note, "id");
                if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
                {
                    throw new InvalidDataException($"Contrato RecceEditor inválido: id de nota vazio ou duplicado '{id}'.");
                }
            }

            // START and END placement is checked over all notes, deleted ones included, and
            // deleted structural notes are not rejected.
            RecceStructuralNotePolicy.ValidateSequence(notes.OfType<JsonObject>(), rejectDeletedStructuralNotes: false, "Contrato RecceEditor");
        }
    }

    /// <summary>
    /// Throws at the first non-object element and reports its index formatted invariantly, for
    /// example 'payload.event_data.events[2]'.
    /// </summary>
    private static void EnsureAllObjects(JsonArray array, string path)
    {
        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is not JsonObject)
            {
                throw new InvalidDataException($"Contrato Recce inválido: {path}[{i.ToString(CultureInfo.InvariantCulture)}] não é um objecto.");
            }
        }
    }

    /// <summary>
    /// Only notes directly under classifications[].notes are inspected; a classification without a
    /// notes array contributes nothing.
    /// </summary>
    private static bool ContainsNoteEditorMetadata(JsonObject eventData)
    {
        if (eventData["classifications"] is not JsonArray classifications)
        {
            return false;
        }

        return classifications
            .OfType<JsonObject>()
            .SelectMany(classification => (classification["notes"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            .Any(note => note.ContainsKey("reccePcEditor"));
    }

    /// <summary>
    /// Recursive search for a reccePcEditor key at any depth; Any stops at the first match.
    /// </summary>
    private static bool ContainsEditorMetadata(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            if (obj.ContainsKey("reccePcEditor"))
            {
                return true;
            }

            return obj.Any(pair => ContainsEditorMetadata(pair.Value));
        }

        if (node is JsonArray arr)
        {
            return arr.Any(ContainsEditorMetadata);
        }

        return false;
    }

    /// <summary>
    /// Makes a boolean field mandatory. Presence is checked explicitly because GetBool returns
    /// false for a missing key.
    /// </summary>
    private static void RequireBooleanField(JsonObject obj, string key, bool expected, string path)
    {
        if (!obj.ContainsKey(key))
        {
            throw new InvalidDataException($"Contrato Recce inválido: falta {path}.");
        }
        RequireEqual(expected, GetBool(obj, key), path);
    }

    /// <summary>
    /// The salt must decode to 16 bytes and the nonce to 12. The tag may be absent, but when
    /// present it must match the open service's tag length.
    /// </summary>
    private static void ValidateAndroidEncryptionSizes(ReccePackEncryption encryption)
    {
        RequireBase64Length(encryption.Salt, 16, "manifest.encryption.salt");
        RequireBase64Length(encryption.Nonce, 12, "manifest.encryption.nonce");
        if (!string.IsNullOrWhiteSpace(encryption.Tag))
        {
            RequireBase64Length(encryption.Tag!, RecceProjectPackageOpenService.TagBytes, "manifest.encryption.tag");
        }
    }

    /// <summary>
    /// Decodes the Base64 text and compares the byte count. The length-mismatch exception thrown
    /// inside the try passes through, while a FormatException is rewrapped as InvalidDataException,
    /// so callers see one exception type.
    /// </summary>
    private static void RequireBase64Length(string value, int expectedBytes, string path)
    {
        try
        {
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length != expectedBytes)
            {
                throw new InvalidDataException($"Contrato Recce inválido: {path} não tem {expectedBytes} bytes.");
            }
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException($"Contrato Recce inválido: {path} não é Base64 válido.", ex);
        }
    }

    /// <summary>
    /// Every non-blank entry in any note's symbolIds must be an id listed in symbolManifest,
    /// compared case-insensitively. With no symbolManifest the set is empty, so any reference
    /// fails.
    /// </summary>
    private static void ValidateSymbolReferences(JsonObject eventData)
    {
        var symbolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (eventData["symbolManifest"] is JsonArray manifest)
        {
            // Manifest entries that are not objects or have no id are skipped rather than
            // rejected.
            foreach (var item in manifest.OfType<JsonObject>())
            {
                var id = GetString(item, "id");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    symbolIds.Add(id);
                }
            }
        }

        if (eventData["classifications"] is not JsonArray classifications)
        {
            return;
        }

        foreach (var classification in classifications.OfType<JsonObject>())
        {
            if (classification["notes"] is not JsonArray notes)
            {
                continue;
            }

            foreach (var note in notes.OfType<JsonObject>())
            {
                // Notes without a symbolIds array have nothing to check.
                if (note["symbolIds"] is not JsonArray noteSymbols)
                {
                    continue;
                }

                foreach (var symbolNode in noteSymbols)
                {
                    // Non-string ids are compared by their JSON text; for example, the number 7
                    // becomes '7'.
                    var symbolId = ScalarText(symbolNode);
                    if (string.IsNullOrWhiteSpace(symbolId))
                    {
                        continue;
                    }

                    if (!symbolIds.Contains(symbolId))
                    {
                        throw new InvalidDataException($"Contrato Recce inválido: símbolo '{symbolId}' não existe no symbolManifest.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts only draft or final, case-insensitively; an empty state fails.
    /// </summary>
    private static void ValidateDocumentState(string value)
    {
        if (!value.Equals("draft", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("final", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Contrato RecceEditor inválido: documentState deve ser draft ou final.");
        }
    }

    /// <summary>
    /// Returns the child only if it is a JSON object; a missing key or a value of another type
    /// throws with the given path.
    /// </summary>
    private static JsonObject RequireObject(JsonObject parent, string key, string path)
        => parent[key] as JsonObject ?? throw new InvalidDataException($"Contrato Recce inválido: falta {path}.");

    private static JsonArray RequireArray(JsonObject parent, string key, string path)
        => parent[key] as JsonArray ?? throw new InvalidDataException($"Contrato Recce inválido: falta {path}.");

    /// <summary>
    /// Never returns null; see ScalarText for how non-string values are rendered.
    /// </summary>
    private static string GetString(JsonObject obj, string key)
        => ScalarText(obj[key]);

    /// <summary>
    /// Converts a node to trimmed text. Null becomes empty and a string value is trimmed; anything
    /// else becomes its JSON text with surrounding quotes stripped, so 42 gives '42' and true gives
    /// 'true'.
    /// </summary>
    private static string ScalarText(JsonNode? node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return (text ?? string.Empty).Trim();
        }

        return node.ToJsonString().Trim().Trim('"');
    }

    /// <summary>
    /// Lenient integer read. A native int is returned directly; otherwise the text form is parsed
    /// with invariant culture, so the string "12" gives 12. Missing or unparsable values, such as
    /// 3.5, return int.MinValue, which callers treat as absent.
    /// </summary>
    private static int GetInt(JsonObject obj, string key)
    {
        var node = obj[key];
        if (node is JsonValue value && value.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }
        return int.TryParse(ScalarText(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : int.MinValue;
    }

    /// <summary>
    /// Lenient boolean read: a native bool, or text that bool.TryParse accepts, such as 'True'.
    /// Anything else, including a missing key, is false.
    /// </summary>
    private static bool GetBool(JsonObject obj, string key)
    {
        var node = obj[key];
        if (node is JsonValue value && value.TryGetValue<bool>(out var boolValue))
        {
            return boolValue;
        }
        return bool.TryParse(ScalarText(node), out var parsed) && parsed;
    }

    /// <summary>
    /// The actual value is made null-safe and trimmed, then compared case-insensitively. The
    /// expected value is used as given, and the message names only the expected value.
    /// </summary>
    private static void RequireEqual(string expected, string actual, string path)
    {
        if (!string.Equals(expected, (actual ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Contrato Recce inválido: {path} deve ser '{expected}'.");
        }
    }

    /// <summary>
    /// Exact comparison. Because GetInt returns int.MinValue for a missing value, a missing integer
    /// never equals the counts or versions expected here.
    /// </summary>
    private static void RequireEqual(int expected, int actual, string path)
    {
        if (expected != actual)
        {
            throw new InvalidDataException($"Contrato Recce inválido: {path} deve ser {expected.ToString(CultureInfo.InvariantCulture)}.");
        }
    }

    /// <summary>
    /// The message lowercases the expected value to match JSON spelling, for example 'false'.
    /// </summary>
    private static void RequireEqual(bool expected, bool actual, string path)
    {
        if (expected != actual)
        {
            throw new InvalidDataException($"Contrato Recce inválido: {path} deve ser {expected.ToString().ToLowerInvariant()}.");
        }
    }
}
