/*
 * Holds one classification object together with the rally it was bound to: its key, name, order,
 * index in the events array and an orphan flag. All values are fixed at construction.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>The rally (event) a stage belongs to, as bound by RecceEventClassificationIndex.</summary>
internal sealed class RecceClassificationEventBinding
{
    internal RecceClassificationEventBinding(
        JsonObject classification,
        JsonObject? eventObject,
        string rallyKey,
        string rallyName,
        int rallyOrder,
        int eventArrayIndex,
        bool isOrphan)
    {
        Classification = classification;
        Event = eventObject;
        RallyKey = rallyKey;
        RallyName = rallyName;
        RallyOrder = rallyOrder;
        EventArrayIndex = eventArrayIndex;
        IsOrphan = isOrphan;
    }

    internal JsonObject Classification { get; }

    /// <summary>
    /// May be null; it is stored as given.
    /// </summary>
    internal JsonObject? Event { get; }

    internal string RallyKey { get; }

    internal string RallyName { get; }

    internal int RallyOrder { get; }

    internal int EventArrayIndex { get; }

    internal bool IsOrphan { get; }
}
