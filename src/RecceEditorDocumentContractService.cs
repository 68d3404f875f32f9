/*
 * Turns a package payload into the payload saved as an editor document. PreparePayloadForSave
 * works on the result of JsonNodeCloneService.CloneObject. It returns that result as it is when
 * the source contract does not use the canonical event model. Otherwise it keeps an existing
 * origin block, or builds one from the payload's earlier identity fields. It then overwrites the
 * identity, source and contract fields at the top level and in event_data with editor values.
 * Finally it sets capability flags by scanning the tree for reccePcEditor keys.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceEditorDocumentContractService
    {
        internal static JsonObject PreparePayloadForSave(JsonObject payload, ReccePackageContractDescriptor sourceContract, bool finalizeChanges)
        {
            ArgumentNullException.ThrowIfNull(payload);
            ArgumentNullException.ThrowIfNull(sourceContract);

            var output = JsonNodeCloneService.CloneObject(payload);
            if (!sourceContract.UsesCanonicalEventModel)
            {
                return output;
            }

            // The same "final" or "draft" string goes into both contract blocks and the schema
            // baseline.
            var documentState = finalizeChanges ? "final" : "draft";
            // The round-trip "o" format with invariant culture gives an ISO 8601 UTC stamp, and
            // the top level and event_data share it so both carry the same time.
            var exportedAt = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var origin = output["origin"] as JsonObject;
            // The origin is built only when it is absent, so saving an editor document again keeps
            // the first origin. This must run before the assignments below overwrite schemaVersion
            // and the other fields that BuildOrigin reads.
            if (origin is null)
            {
                origin = BuildOrigin(output);
                output["origin"] = origin;
            }

            output["recce_format"] = "recce";
            output["version"] = 1;
            output["schemaVersion"] = "recce-notes-editor-document-1";
            output["reccePackKind"] = "recce_editor_document";
            output["exportedAt"] = exportedAt;
            output["source"] = BuildEditorSource();
            output["contract"] = BuildEditorContract(documentState);

            if (output["event_data"] is JsonObject eventData)
            {
                // A fresh contract object is built here because a JsonNode can have only one
                // parent, so the instance assigned to output cannot be reused.
                eventData["contract"] = BuildEditorContract(documentState);
                eventData["source"] = BuildEditorSource();
                eventData["exportedAt"] = exportedAt;
                // The baseline flags are set only when both schema and schema.baseline already
                // exist; a missing baseline is not created.
                if (eventData["schema"] is JsonObject schema &&
                    schema["baseline"] is JsonObject baseline)
                {
                    baseline["definitiveOnAndroid"] = false;
                    baseline["editorDocument"] = true;
                    baseline["editorDocumentState"] = documentState;
                }

                // Unlike baseline, a missing notes object is created here, as long as schema
                // exists.
                if (eventData["schema"] is JsonObject schemaCapabilities)
                {
                    var notesCapabilities = schemaCapabilities["notes"] as JsonObject;
                    if (notesCapabilities is null)
                    {
                        notesCapabilities = new JsonObject();
                        schemaCapabilities["notes"] = notesCapabilities;
                    }

                    notesCapabilities["editorStatesExported"] = ContainsNoteEditorMetadata(eventData);
                }
            }

            var contents = output["contents"] as JsonObject;
            if (contents is null)
            {
                contents = new JsonObject();
                output["contents"] = contents;
            }

            // androidStates is always false. editorStates comes from a recursive scan of all of
            // event_data, which can be true when the notes-only check above is false.
            contents["androidStates"] = false;
            contents["editorStates"] = ContainsEditorMetadata(output["event_data"]);
            // This runs last, so it sees the finished output.
            RecceNotebookVisualMetadataService.DeclareInEditorDocument(output);

            return output;
        }

        private static JsonObject BuildOrigin(JsonObject payload)
        {
            var origin = new JsonObject
            {
                ["schemaVersion"] = CloneNode(payload["schemaVersion"]),
                ["reccePackKind"] = CloneNode(payload["reccePackKind"]),
                ["contract"] = CloneNode(payload["contract"]),
                ["source"] = CloneNode(payload["source"]),
                ["exportedAt"] = CloneNode(payload["exportedAt"])
            };

            // The keys are copied to a list before removal because removing entries while
            // enumerating the object would break the enumeration. Absent or JSON-null fields are
            // dropped, so a payload with only schemaVersion yields a one-key origin.
            foreach (var key in origin.Where(pair => pair.Value is null).Select(pair => pair.Key).ToList())
            {
                origin.Remove(key);
            }

            return origin;
        }

        private static JsonObject BuildEditorContract(string documentState)
        {
            return new JsonObject
            {
                ["kind"] = "recce-editor-document",
                ["version"] = ReccePackageContractService.EditorContractVersion,
                ["documentState"] = documentState,
                ["definitiveOnAndroid"] = false,
                ["editorBaselineClean"] = false,
                ["derivedFrom"] = new JsonObject
                {
                    ["schemaVersion"] = "recce-notes-android-baseline-2",
                    ["kind"] = "android-definitive-baseline",
                    ["version"] = ReccePackageContractService.AndroidContractVersion
                }
            };
        }

        private static JsonObject BuildEditorSource()
        {
            return new JsonObject
            {
                ["app"] = "RecceEditor",
                ["appVersion"] = AppVersionService.GetVersionForApi(),
                ["platform"] = "windows"
            };
        }

        private static JsonNode? CloneNode(JsonNode? node)
        {
            // A deep clone is needed because the source nodes already have a parent inside the
            // payload.
            return node?.DeepClone();
        }

        /// <summary>
        /// Only event_data.classifications[*].notes[*] is checked. Entries that are not objects and
        /// classifications without a notes array are skipped, and a missing classifications array
        /// gives false.
        /// </summary>
        private static bool ContainsNoteEditorMetadata(JsonObject eventData)
        {
            if (eventData["classifications"] is not JsonArray classifications)
            {
                return false;
            }

            return classifications
                .OfType<JsonObject>()
                .SelectMany(classification =>
                    (classification["notes"] as JsonArray)?.OfType<JsonObject>() ?? [])
                .Any(note => note.ContainsKey("reccePcEditor"));
        }

        /// <summary>
        /// The depth-first search returns true at the first object holding a reccePcEditor key at
        /// any depth, and false for null and scalar values.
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

            if (node is JsonArray array)
            {
                return array.Any(ContainsEditorMetadata);
            }

            return false;
        }
    }
}
