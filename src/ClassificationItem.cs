using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// A stage (classification) in the stage selector, with the rally it belongs to. Without an event
/// index (legacy projects) the rally comes from the stage's own fields.
/// </summary>
internal sealed class ClassificationItem
{
    internal ClassificationItem(
        int index,
        JsonObject json,
        string displayName,
        string rallyName,
        string rallyKey,
        int rallyOrder,
        int rallyArrayIndex,
        JsonObject? eventJson,
        bool isOrphan)
    {
        Index = index;
        Json = json;
        DisplayName = displayName;
        RallyName = rallyName;
        RallyKey = rallyKey;
        RallyOrder = rallyOrder;
        RallyArrayIndex = rallyArrayIndex;
        EventJson = eventJson;
        IsOrphan = isOrphan;
    }

    internal ClassificationItem(int index, JsonObject json, string displayName, string rallyName)
        : this(index, json, displayName, rallyName, RallyStageSelectionService.BuildRallyIdentityKey(json), 0, index, null, false)
    {
    }

    /// <summary>Position in the project's "classifications" array.</summary>
    internal int Index { get; }

    internal JsonObject Json { get; }

    public string DisplayName { get; set; }

    internal string RallyName { get; set; }

    internal string RallyKey { get; }

    internal int RallyOrder { get; }

    internal int RallyArrayIndex { get; }

    internal JsonObject? EventJson { get; }

    internal bool IsOrphan { get; }

    public override string ToString() => DisplayName;
}

internal enum RecceEventStructureAbandonTarget
{
    OpenOtherProject,
    CloseApplication
}
