using System.Globalization;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class RecceNoteIdentityService
{
    /// <summary>
    /// Cria um identificador único em todo o projeto, um acima do maior ID numérico
    /// encontrado em qualquer seção.
    /// Usa o horário em milissegundos como fallback quando não há IDs válidos
    /// ou o maior já está no limite de Int64.
    /// </summary>
    internal static long CreateNextGlobalNoteId(JsonObject? project)
    {
        // IDs that are missing, non-numeric or negative count as 0, so only positive numeric IDs
        // raise the maximum.
        var maximum = project?["classifications"] is not JsonArray classifications ? 0L :
            classifications.OfType<JsonObject>()
                .SelectMany(classification => classification["notes"] as JsonArray is { } notes ?
                    notes.OfType<JsonObject>() :
                    [])
                .Select(note => long.TryParse(JsonNodeValueService.GetString(note, "id", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0L)
                .DefaultIfEmpty(0L)
                .Max();

        // Example: largest ID 41 gives 42; with no positive ID, or at Int64.MaxValue, the current
        // Unix milliseconds are used instead, and that value is not checked against existing IDs.
        return maximum > 0L && maximum < long.MaxValue ?
            maximum + 1L :
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Clona o id de uma classificação para criar outra seção vazia. Retorna nulo
    /// quando a classificação não tem id.
    /// </summary>
    internal static JsonNode? CloneClassificationId(JsonObject classification)
    {
        // The clone is detached, so it can be attached to another section without an
        // already-has-parent error.
        return classification["id"]?.DeepClone();
    }
}
