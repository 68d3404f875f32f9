/*
 * Builds a new end-of-stage note as a JSON object from the caller's id, order, time, distance, GPS
 * and label. All other fields get fixed defaults: empty text, symbol and segment fields, a
 * standalone composition record and a "new" editor state.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceEndNoteCreationService
    {
        /// <summary>
        /// The session id and GPS nodes are deep-cloned because a JsonNode can belong to only one
        /// parent, and if either is null the property is stored as null; a blank time falls back to
        /// "00:00".
        /// </summary>
        internal static JsonObject Create(
            long noteId,
            JsonNode sessionId,
            int order,
            string time,
            long stageElapsedMs,
            decimal totalDistance,
            JsonObject gps,
            string endLabel)
        {
            // A null, empty or whitespace-only label becomes "END"; any other label is trimmed, so
            // " Stop " is stored as "Stop".
            var label = string.IsNullOrWhiteSpace(endLabel) ? "END" : endLabel.Trim();
            // "END" in any casing is written as "FINISH" into both text fields, so " end " trims
            // to "end", matches, and yields "FINISH", while "Stop" passes through unchanged.
            var compatText = label.Equals("END", StringComparison.OrdinalIgnoreCase) ? "FINISH" : label;
            return new JsonObject
            {
                ["id"] = noteId,
                ["sessionId"] = sessionId?.DeepClone(),
                ["order"] = order,
                ["time"] = string.IsNullOrWhiteSpace(time) ? "00:00" : time,
                ["partialDistance"] = JsonNodeValueService.CreateNumberNode(0),
                ["totalDistance"] = JsonNodeValueService.CreateNumberNode(totalDistance),
                ["direction"] = "",
                ["grade"] = "",
                ["text"] = compatText,
                ["compatText"] = compatText,
                ["manualSuffix"] = "",
                ["symbolIds"] = new JsonArray(),
                ["symbolSnapshots"] = new JsonArray(),
                ["segments"] = new JsonArray(),
                ["composition"] = new JsonObject
                {
                    ["primarySourceNoteId"] = null,
                    ["consumedSourceNoteIds"] = new JsonArray(),
                    ["consumedByNoteId"] = null,
                    ["role"] = "standalone"
                },
                ["noteKind"] = "END",
                ["capturedAngle"] = 0,
                ["showDistance"] = false,
                ["showDirection"] = false,
                ["gps"] = gps?.DeepClone(),
                ["legacyAngle"] = 0,
                ["stageElapsedMs"] = stageElapsedMs,
                ["reccePcEditor"] = new JsonObject
                {
                    ["noteState"] = "new"
                }
            };
        }
    }
}
