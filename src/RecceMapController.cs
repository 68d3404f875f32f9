using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The messages between the main window and the map page (Assets/RecceMap.html), keyed by the
/// note's RowKey. Nothing is sent before the page says "ready"; the window then sends the whole
/// state again.
/// </summary>
internal sealed class RecceMapController
{
    internal bool IsReady { get; private set; }

    /// <summary>
    /// All notes with a GPS position, in note order, deleted ones included so the map can show
    /// them apart. The page refits its view only when fitView is set.
    /// </summary>
    internal string BuildNotesMessage(IEnumerable<NoteRow> notes, bool fitView, bool editable, string routeMode, int? selectedRowKey)
    {
        var items = new JsonArray();
        foreach (NoteRow note in notes.Where(note => note.HasGps).OrderBy(note => note.Order))
        {
            items.Add(new JsonObject
            {
                ["rowKey"] = note.RowKey,
                ["label"] = note.DisplayIndex.ToString(CultureInfo.InvariantCulture),
                ["latitude"] = note.LatitudeValue,
                ["longitude"] = note.LongitudeValue,
                ["stageElapsedMs"] = note.StageElapsedMs,
                ["kind"] = note.IsStart ? "start" : note.IsEnd ? "end" : "note",
                ["deleted"] = note.IsDeleted,
                ["movable"] = note.CanMoveOnMap
            });
        }

        return new JsonObject
        {
            ["type"] = "notes",
            ["fitView"] = fitView,
            ["editable"] = editable,
            ["routeMode"] = routeMode,
            ["selectedRowKey"] = selectedRowKey,
            ["notes"] = items
        }.ToJsonString();
    }

    internal string BuildSelectMessage(int rowKey, bool center) =>
        new JsonObject { ["type"] = "select", ["rowKey"] = rowKey, ["center"] = center }.ToJsonString();

    internal string BuildVideoPositionMessage(bool visible, double latitude, double longitude) =>
        new JsonObject { ["type"] = "videoPosition", ["visible"] = visible, ["latitude"] = latitude, ["longitude"] = longitude }.ToJsonString();

    /// <summary>
    /// Reads a message of the page: "ready", "select" (a pin picked) or "move" (a pin dropped at
    /// latitude/longitude). The row is found by RowKey among the notes; a select or move of a row
    /// that is not there, a move without a position, or anything unreadable gives null.
    /// </summary>
    internal RecceMapReply? ReadReply(string json, IEnumerable<NoteRow> notes)
    {
        JsonObject? message;
        try
        {
            message = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        string type = JsonNodeValueService.GetString(message, "type", "");
        if (type == "ready")
        {
            IsReady = true;
            return new RecceMapReply(type, null, 0, 0);
        }

        int rowKey = JsonNodeValueService.GetInt(message, "rowKey", -1);
        NoteRow? row = notes.FirstOrDefault(note => note.RowKey == rowKey);
        if (row == null || type is not ("select" or "move"))
            return null;

        if (type == "select")
            return new RecceMapReply(type, row, 0, 0);

        double? latitude = JsonNodeValueService.GetDouble(message, "latitude");
        double? longitude = JsonNodeValueService.GetDouble(message, "longitude");
        return latitude.HasValue && longitude.HasValue
            ? new RecceMapReply(type, row, latitude.Value, longitude.Value)
            : null;
    }
}

internal sealed record RecceMapReply(string Type, NoteRow? Row, double Latitude, double Longitude);
