using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>One step from an envelope's root to its project: a property, and an index when the property is an array.</summary>
internal sealed record RecceEnvelopePathSegment(string PropertyName, int? ArrayIndex);

/// <summary>Where the project sits inside the envelope it was loaded from; empty when the root is the project.</summary>
internal sealed class RecceEnvelopeProjectLocation
{
    public RecceEnvelopeProjectLocation(IReadOnlyList<RecceEnvelopePathSegment> segments)
    {
        // Copied, because the discovery reuses its path list while it searches.
        Segments = segments.ToArray();
    }

    public IReadOnlyList<RecceEnvelopePathSegment> Segments { get; }
}

internal sealed record RecceProjectNodeDiscovery(
    JsonObject Project,
    JsonObject OriginalShape,
    RecceEnvelopeProjectLocation Location);
