/*
 * Deep-copies JSON nodes by serializing to text and parsing it back, so the copy shares no node
 * with its source. Null stays null, and a parse of an unexpected kind yields an empty object or
 * array.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class JsonNodeCloneService
{
    public static JsonObject CloneObject(JsonObject source)
    {
        return JsonNode.Parse(source.ToJsonString()) as JsonObject ?? new JsonObject();
    }

    public static JsonArray CloneArray(JsonArray source)
    {
        return JsonNode.Parse(source.ToJsonString()) as JsonArray ?? new JsonArray();
    }

    public static JsonNode? CloneNode(JsonNode? source)
    {
        return source is null ? null : JsonNode.Parse(source.ToJsonString());
    }
}
