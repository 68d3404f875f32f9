/*
 * Checks and normalizes a JSON project payload before the editor opens it.
 * NormalizePayloadForEditor finds the project object, validates it, passes it to one of two
 * delete-state adapters chosen by the import mode, and validates the adapter's result again.
 * ValidateReccePackPayloadForEditor only finds and validates. Validation caps the sizes of events,
 * the symbol manifest, classifications, notes and per-note arrays, throwing InvalidDataException
 * at the first breach, and then hands off to the notebook visual metadata validator. A separate
 * static flag holds a process-wide recovery mode that any thread can read and that, once entered,
 * stays on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceProjectPayloadValidationService
    {
        /// <summary>
        /// Each limit applies only when its member is present as an array. A missing or non-array
        /// member is never counted, so classifications is the only member the project must have.
        /// </summary>
        private const int MaxEvents = 5000;
        private const int MaxClassifications = 5000;
        private const int MaxNotesPerClassification = 10000;
        private const int MaxTotalNotes = 100000;
        private const int MaxSymbols = 100000;
        private const int MaxSegmentsPerNote = 256;
        private const int MaxSymbolReferencesPerNote = 256;

        internal static JsonObject NormalizePayloadForEditor(JsonObject payload, RecceProjectImportStateMode stateMode)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            var project = ResolveProjectNode(payload);
            ValidateProjectForEditor(project);
            // CleanAndroidBase selects the clean-base adapter. Every other mode value falls
            // through to the deleted-notes adapter.
            var normalized = stateMode == RecceProjectImportStateMode.CleanAndroidBase
                ? RecceAndroidDeleteStateAdapter.NormalizeAndroidCleanBaseForEditor(project)
                : RecceAndroidDeleteStateAdapter.NormalizeAndroidDeletedNotesForEditor(project);
            // The adapter's output is checked again, so the limits hold on the object actually
            // returned and not just on the input.
            ValidateProjectForEditor(normalized);
            return normalized;
        }

        internal static void ValidateReccePackPayloadForEditor(JsonObject payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            ValidateProjectForEditor(ResolveProjectNode(payload));
        }

        private static JsonObject ResolveProjectNode(JsonObject payload)
        {
            // A payload that already carries a classifications array is treated as the project
            // itself. Otherwise the discovery service searches inside it, and if both fail,
            // loading stops with an exception.
            if (payload["classifications"] is JsonArray) return payload;

            if (ProjectNodeDiscoveryService.TryFindProjectNode(payload, out var project))
            {
                return project;
            }

            throw new InvalidDataException("O ficheiro Recce não contém uma estrutura de Rally/Classificativas compatível com o RecceEditor.");
        }

        internal static void ValidateProjectForEditor(JsonObject project)
        {
            // Events and symbol manifest sizes are checked before classifications, so an oversized
            // file fails fast even when its classifications are also invalid.
            if (project["events"] is JsonArray eventsArray && eventsArray.Count > MaxEvents)
            {
                throw new InvalidDataException(
                    $"O ficheiro Recce contém mais de {MaxEvents} Rallys/eventos e excede o limite de segurança do Editor.");
            }

            if (project["symbolManifest"] is JsonArray manifestArray && manifestArray.Count > MaxSymbols)
            {
                throw new InvalidDataException(
                    $"O ficheiro Recce contém mais de {MaxSymbols} símbolos e excede o limite de segurança do Editor.");
            }

            // Classifications must be an array that is non-empty and within its limit. Each
            // failure has its own message.
            if (project["classifications"] is not JsonArray classifications)
            {
                throw new InvalidDataException("O ficheiro Recce não contém a lista de classificativas esperada pelo RecceEditor.");
            }

            if (classifications.Count == 0)
            {
                throw new InvalidDataException("O ficheiro Recce não tem classificativas para abrir no RecceEditor.");
            }

            if (classifications.Count > MaxClassifications)
            {
                throw new InvalidDataException(
                    $"O ficheiro Recce contém mais de {MaxClassifications} classificativas e excede o limite de segurança do Editor.");
            }

            // validClassifications counts the JSON objects in the array and
            // readableClassifications counts those with recognizable content. Non-object entries
            // are skipped here, but they still counted toward MaxClassifications above.
            var validClassifications = 0;
            var readableClassifications = 0;
            var totalNotes = 0;

            foreach (var node in classifications)
            {
                if (node is not JsonObject classification) continue;
                validClassifications++;
                if (LooksLikeClassification(classification)) readableClassifications++;

                if (classification["notes"] is JsonArray notes)
                {
                    if (notes.Count > MaxNotesPerClassification)
                    {
                        throw new InvalidDataException(
                            $"Uma classificativa contém mais de {MaxNotesPerClassification} notas e excede o limite de segurança do Editor.");
                    }

                    // checked turns an int overflow into an OverflowException instead of wrapping.
                    // The total is tested after each classification, so loading stops at the first
                    // one that passes 100000. Example: ten classifications of 10000 notes reach
                    // exactly 100000 and pass, and an eleventh brings the total to 110000 and
                    // throws.
                    totalNotes = checked(totalNotes + notes.Count);
                    if (totalNotes > MaxTotalNotes)
                    {
                        throw new InvalidDataException(
                            $"O ficheiro Recce contém mais de {MaxTotalNotes} notas e excede o limite de segurança do Editor.");
                    }

                    // Only object notes are inspected. Segments, symbolIds and symbolSnapshots are
                    // each capped at 256, and snapshots share the symbol-reference limit.
                    foreach (var note in notes.OfType<JsonObject>())
                    {
                        if (note["segments"] is JsonArray segments && segments.Count > MaxSegmentsPerNote)
                        {
                            throw new InvalidDataException(
                                $"Uma nota contém mais de {MaxSegmentsPerNote} segmentos e excede o limite de segurança do Editor.");
                        }

                        if (note["symbolIds"] is JsonArray symbolIds && symbolIds.Count > MaxSymbolReferencesPerNote)
                        {
                            throw new InvalidDataException(
                                $"Uma nota contém mais de {MaxSymbolReferencesPerNote} referências de símbolos e excede o limite de segurança do Editor.");
                        }

                        if (note["symbolSnapshots"] is JsonArray snapshots && snapshots.Count > MaxSymbolReferencesPerNote)
                        {
                            throw new InvalidDataException(
                                $"Uma nota contém mais de {MaxSymbolReferencesPerNote} snapshots de símbolos e excede o limite de segurança do Editor.");
                        }
                    }
                }
            }

            // An array holding no objects fails here. An array with objects but none readable
            // fails on the next check.
            if (validClassifications == 0)
            {
                throw new InvalidDataException("O ficheiro Recce não tem classificativas válidas para abrir no RecceEditor.");
            }

            if (readableClassifications == 0)
            {
                throw new InvalidDataException(
                    "O ficheiro Recce contém classificativas, mas nenhuma tem estrutura suficiente para revisão no RecceEditor.");
            }

            // This runs only after every count check has passed, so the metadata validator sees
            // arrays already within limits.
            RecceNotebookVisualMetadataService.ValidateProject(project);
        }

        /// <summary>
        /// An object qualifies if it has a notes array, a ficha object, or any listed key for which
        /// GetString returns non-blank text, with empty text as the fallback. Example: an object
        /// whose only member is a blank name does not qualify.
        /// </summary>
        private static bool LooksLikeClassification(JsonObject classification)
        {
            if (classification["notes"] is JsonArray) return true;
            if (classification["ficha"] is JsonObject) return true;

            foreach (var key in new[] { "name", "stageName", "stageNumber", "stageDate", "createdAt", "distance", "stageDistance" })
            {
                if (!string.IsNullOrWhiteSpace(JsonNodeValueService.GetString(classification, key, "")))
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal static class RecceRuntimeSafetyState
    {
        /// <summary>
        /// 0 means normal and 1 means recovery. It is an int so that Volatile and Interlocked can
        /// operate on it.
        /// </summary>
        private static int _recoveryMode;

        internal static bool IsRecoveryMode => System.Threading.Volatile.Read(in _recoveryMode) == 1;

        internal static void EnterRecoveryMode()
        {
            // The atomic exchange makes the change visible to other threads, and repeated calls
            // leave the value at 1.
            System.Threading.Interlocked.Exchange(ref _recoveryMode, 1);
        }
    }
}
