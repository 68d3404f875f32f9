/*
 * Saves an edited project back into the envelope it was loaded from without losing the envelope's
 * other data. The project's position is captured as a path of property names and array indexes,
 * and that path is later followed in a clone of the original envelope. The current project is then
 * reshaped to match the key layout the original held, and the object at that position has its
 * contents swapped in place. If the position can't be found or no shape matches, an exception
 * stops the save.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceEnvelopeRoundtripService
    {
        /// <summary>
        /// Alternative keys under which a project shape may hold its stage list; they are checked
        /// in this order, and the first one holding an array wins.
        /// </summary>
        private static readonly string[] StageArrayKeys =
        {
            "classificativas",
            "stages",
            "stageList",
            "stage_list"
        };

        /// <summary>
        /// Throws rather than returning null when no project is found, so a save can't go ahead
        /// without a known location.
        /// </summary>
        internal static RecceEnvelopeProjectLocation CaptureProjectLocation(JsonObject envelope)
        {
            ArgumentNullException.ThrowIfNull(envelope);

            if (ProjectNodeDiscoveryService.TryDiscoverProject(envelope, out var discovery))
            {
                return discovery.Location;
            }

            throw new InvalidDataException(
                "O envelope Recce não contém um projecto reconhecido para preservar durante a gravação.");
        }

        /// <summary>
        /// A null envelope skips location capture, which makes the overload below return a plain
        /// clone of the project.
        /// </summary>
        internal static JsonObject BuildPayloadForSave(JsonObject currentProject, JsonObject originalEnvelope)
        {
            var projectLocation = originalEnvelope is null
                ? null
                : CaptureProjectLocation(originalEnvelope);
            return BuildPayloadForSave(currentProject, originalEnvelope, projectLocation);
        }

        /// <summary>
        /// The location is passed in separately, so a caller can capture it once at load time and
        /// reuse it here.
        /// </summary>
        internal static JsonObject BuildPayloadForSave(
            JsonObject currentProject,
            JsonObject originalEnvelope,
            RecceEnvelopeProjectLocation projectLocation)
        {
            ArgumentNullException.ThrowIfNull(currentProject);

            if (originalEnvelope is null)
            {
                return JsonNodeCloneService.CloneObject(currentProject);
            }

            if (projectLocation is null)
            {
                throw new InvalidDataException("Não existe localização de round-trip para o projecto dentro do envelope Recce.");
            }

            // The edits are made on a clone, so the caller's original envelope stays untouched if
            // any later step throws.
            var replacementEnvelope = JsonNodeCloneService.CloneObject(originalEnvelope);
            if (!TryResolveLocation(replacementEnvelope, projectLocation, out var projectShape))
            {
                throw new InvalidDataException(
                    "O projecto original deixou de estar na localização esperada dentro do envelope Recce. " +
                    "A gravação foi cancelada para não perder dados irmãos.");
            }

            if (!TryCreateReplacementForShape(projectShape, currentProject, out var replacement))
            {
                throw new InvalidDataException(
                    "A estrutura do projecto original já não é compatível com o envelope carregado. " +
                    "A gravação foi cancelada para não perder dados.");
            }

            ReplaceObjectContents(projectShape, replacement);
            return replacementEnvelope;
        }

        /// <summary>
        /// Walks from the envelope root one segment at a time; an empty path resolves to the
        /// envelope itself.
        /// </summary>
        private static bool TryResolveLocation(
            JsonObject envelope,
            RecceEnvelopeProjectLocation location,
            out JsonObject target)
        {
            target = envelope;

            foreach (var segment in location.Segments)
            {
                // An indexed segment must name an array whose element at that index is an object;
                // a missing array, an out-of-range index or a non-object element fails the walk.
                if (segment.ArrayIndex is int index)
                {
                    if (target[segment.PropertyName] is not JsonArray array ||
                        index < 0 ||
                        index >= array.Count ||
                        array[index] is not JsonObject child)
                    {
                        return false;
                    }

                    target = child;
                    continue;
                }

                if (target[segment.PropertyName] is not JsonObject objectChild)
                {
                    return false;
                }

                target = objectChild;
            }

            return true;
        }

        /// <summary>
        /// Chooses the output shape from the keys in the original project, checked in a fixed
        /// order: "classifications", then each stage key, then "notes".
        /// </summary>
        private static bool TryCreateReplacementForShape(
            JsonObject originalShape,
            JsonObject currentProject,
            out JsonObject replacement)
        {
            replacement = new JsonObject();

            if (originalShape["classifications"] is JsonArray)
            {
                replacement = JsonNodeCloneService.CloneObject(currentProject);
                return true;
            }

            // For example, if the original held "stages" and the current project holds
            // "classifications", the clone gets that array under "stages" instead.
            foreach (var key in StageArrayKeys)
            {
                if (originalShape[key] is JsonArray)
                {
                    replacement = JsonNodeCloneService.CloneObject(currentProject);

                    if (replacement["classifications"] is JsonArray currentClassifications)
                    {
                        // The array is removed before it is reassigned, because a node still
                        // attached to its parent can't be added under another key.
                        replacement.Remove("classifications");
                        replacement[key] = currentClassifications;
                    }

                    return true;
                }
            }

            // A shape with only "notes" stands for a single classification, so only the first
            // classification replaces it. No classifications, or a first entry that isn't an
            // object, falls through to false.
            if (originalShape["notes"] is JsonArray)
            {
                if (currentProject["classifications"] is JsonArray classifications && classifications.Count > 0)
                {
                    if (classifications[0] is JsonObject firstClassification)
                    {
                        replacement = JsonNodeCloneService.CloneObject(firstClassification);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The target is cleared and refilled in place, so its parent in the envelope keeps the
        /// same object reference.
        /// </summary>
        private static void ReplaceObjectContents(JsonObject target, JsonObject replacement)
        {
            // The keys are copied to a list first, because removing entries while enumerating the
            // object would invalidate the enumeration.
            var keysToRemove = target
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                target.Remove(key);
            }

            foreach (var property in replacement.ToList())
            {
                // Each value is deep-cloned because it is still attached to the replacement object
                // and can't be given a second parent.
                target[property.Key] = property.Value?.DeepClone();
            }
        }
    }
}
