/*
 * Turns a parsed legacy JSON document into the project object the editor works on. It first tries
 * to build a project from the root object itself, then searches within it for a project node, and
 * throws InvalidDataException when both attempts fail. Both attempts delegate to
 * ProjectNodeDiscoveryService.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Holds the project node that Prepare found or built.
/// </summary>
internal sealed class LegacyJsonLoadResult
{
    public LegacyJsonLoadResult(JsonObject projectNode)
    {
        ProjectNode = projectNode;
    }

    public JsonObject ProjectNode { get; }
}

internal static class LegacyJsonLoadService
{
    public static LegacyJsonLoadResult Prepare(JsonObject source)
    {
        if (TryBuildProjectFromObject(source, out var project))
        {
            return new LegacyJsonLoadResult(project);
        }

        if (TryFindProjectNode(source, out project))
        {
            return new LegacyJsonLoadResult(project);
        }

        throw new InvalidDataException("O JSON legado não contém uma lista de classificativas compatível.");
    }

    private static bool TryFindProjectNode(JsonObject node, out JsonObject project)
    {
        return ProjectNodeDiscoveryService.TryFindProjectNode(node, out project);
    }

    private static bool TryBuildProjectFromObject(JsonObject node, out JsonObject project)
    {
        return ProjectNodeDiscoveryService.TryBuildProjectFromObject(node, out project);
    }
}
