/*
 * Builds a lookup from each classification object in a project's JSON to the event ("Rally") that
 * lists its id, along with any warnings raised while building it. Create checks that every
 * classification id is unique, then walks the events in array order and binds each referenced
 * classification to its event. A classification left unreferenced is then bound to a shared orphan
 * placeholder. Callers use TryCreate when the arrays may be absent and GetBinding to resolve a
 * classification object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal sealed class RecceEventClassificationIndex
{
    /// <summary>
    /// Keyed by object identity, so a lookup must pass the same JsonObject instance that was stored
    /// in the project's classifications array.
    /// </summary>
    private readonly Dictionary<JsonObject, RecceClassificationEventBinding> _bindings;

    private RecceEventClassificationIndex(
        Dictionary<JsonObject, RecceClassificationEventBinding> bindings,
        IReadOnlyList<string> warnings)
    {
        _bindings = bindings;
        Warnings = warnings;
    }

    internal IReadOnlyList<string> Warnings { get; }

    internal int OrphanCount => _bindings.Values.Count(binding => binding.IsOrphan);

    /// <summary>
    /// Throws rather than returning null, so an equal-looking copy of a classification, which is
    /// not the stored instance, is treated as corrupt data.
    /// </summary>
    internal RecceClassificationEventBinding GetBinding(JsonObject classification)
    {
        if (!_bindings.TryGetValue(classification, out var binding))
        {
            throw new InvalidDataException("Classificativa sem índice de Rally v2.");
        }

        return binding;
    }

    /// <summary>
    /// Returns null only when either array is missing. Otherwise it builds in lenient mode, where
    /// unknown references become warnings but malformed data still throws.
    /// </summary>
    internal static RecceEventClassificationIndex? TryCreate(JsonObject project)
    {
        if (project["events"] is not JsonArray || project["classifications"] is not JsonArray)
        {
            return null;
        }

        return Create(project, rejectUnknownReferences: false);
    }

    internal static RecceEventClassificationIndex Create(
        JsonObject project,
        bool rejectUnknownReferences)
    {
        if (project["events"] is not JsonArray events)
        {
            throw new InvalidDataException("event_data v2 não contém events.");
        }

        if (project["classifications"] is not JsonArray classifications)
        {
            throw new InvalidDataException("event_data v2 não contém classifications.");
        }

        var warnings = new List<string>();
        // Ids compare ignoring case, so "SS1" and "ss1" count as duplicates and throw. Array
        // entries that are not objects are skipped here and in the orphan pass.
        var classificationById = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var classification in classifications.OfType<JsonObject>())
        {
            var id = NormalizeScalar(classification["id"]);
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidDataException("Classificativa v2 sem id.");
            }

            if (!classificationById.TryAdd(id, classification))
            {
                throw new InvalidDataException($"Classificativas v2 com id duplicado: {id}.");
            }
        }

        // Reference equality keeps two classifications with identical content as separate keys.
        var bindings = new Dictionary<JsonObject, RecceClassificationEventBinding>(
            ReferenceEqualityComparer.Instance);
        for (var eventIndex = 0; eventIndex < events.Count; eventIndex++)
        {
            if (events[eventIndex] is not JsonObject eventObject)
            {
                throw new InvalidDataException("event_data.events contém um elemento inválido.");
            }

            // A missing or unreadable order falls back to the event's position in the array.
            var order = ReadInt(eventObject["order"], eventIndex);
            var name = ReadString(eventObject["name"]);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = $"Rally {eventIndex + 1}";
            }

            // The key combines position and order with invariant formatting. For example, index 2
            // with order 5 gives "event-v2:2:5".
            var storageKey = $"event-v2:{eventIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{order.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            if (eventObject["classificationIds"] is not JsonArray classificationIds)
            {
                throw new InvalidDataException(
                    $"O Rally '{name}' não contém classificationIds.");
            }

            foreach (var rawClassificationId in classificationIds)
            {
                var classificationId = NormalizeScalar(rawClassificationId);
                if (string.IsNullOrWhiteSpace(classificationId))
                {
                    throw new InvalidDataException(
                        $"O Rally '{name}' contém uma referência de classificativa vazia.");
                }

                // In lenient mode the missing id is recorded once per reference and skipped, so no
                // binding is created for it.
                if (!classificationById.TryGetValue(classificationId, out var classification))
                {
                    var message = $"O Rally '{name}' referencia a classificativa inexistente {classificationId}.";
                    if (rejectUnknownReferences)
                    {
                        throw new InvalidDataException(message);
                    }

                    warnings.Add(message);
                    continue;
                }

                // A classification may belong to only one event. Listing the same id twice in one
                // event also throws here.
                if (bindings.ContainsKey(classification))
                {
                    throw new InvalidDataException(
                        $"A classificativa {classificationId} está associada a mais de um Rally.");
                }

                bindings[classification] = new RecceClassificationEventBinding(
                    classification,
                    eventObject,
                    storageKey,
                    name,
                    order,
                    eventIndex,
                    isOrphan: false);
            }
        }

        // Counts orphans so each one gets a distinct descending index.
        var orphanIndex = 0;
        foreach (var classification in classifications.OfType<JsonObject>())
        {
            if (bindings.ContainsKey(classification))
            {
                continue;
            }

            var id = NormalizeScalar(classification["id"]);
            var eventName = ReadString((classification["ficha"] as JsonObject)?["eventName"]);
            var banner = string.IsNullOrWhiteSpace(eventName)
                ? "Classificativas sem Rally"
                : $"Classificativas sem Rally · {eventName}";
            // Orphans all share one storage key and the order int.MaxValue. Their event index
            // counts down, so the first orphan gets int.MaxValue and the second gets int.MaxValue
            // - 1.
            bindings[classification] = new RecceClassificationEventBinding(
                classification,
                null,
                "event-v2:orphan",
                banner,
                int.MaxValue,
                int.MaxValue - orphanIndex,
                isOrphan: true);
            warnings.Add($"A classificativa {id} não está associada a nenhum Rally e foi preservada sem associação.");
            orphanIndex++;
        }

        return new RecceEventClassificationIndex(bindings, warnings);
    }

    /// <summary>
    /// Strings are trimmed as they are. Any other node is serialized to JSON text and then stripped
    /// of surrounding quotes, so the number 7 becomes "7".
    /// </summary>
    private static string NormalizeScalar(JsonNode? node)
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
    /// Unlike NormalizeScalar, this yields an empty string for numbers, booleans, objects and
    /// arrays.
    /// </summary>
    private static string ReadString(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text)
            ? (text ?? string.Empty).Trim()
            : string.Empty;
    }

    /// <summary>
    /// Accepts a JSON integer, or a string such as " 12 " parsed with the invariant culture. A
    /// value such as 1.5 or "abc" fails both attempts and returns the fallback.
    /// </summary>
    private static int ReadInt(JsonNode? node, int fallback)
    {
        if (node is JsonValue value && value.TryGetValue<int>(out var number))
        {
            return number;
        }

        return int.TryParse(
            NormalizeScalar(node),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out number)
            ? number
            : fallback;
    }
}
