/*
 * Finds the one project object in a loaded JSON document and reshapes it so that its stages sit
 * under a classifications array. The root is tried first. Only if it does not fit does a
 * depth-first walk collect the nearest fitting descendant on each branch, along with the property
 * names and indices that lead to it. A real classifications array outranks legacy stage arrays or
 * a lone notes array. If the preferred group does not hold exactly one candidate, an
 * InvalidDataException is thrown.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class ProjectNodeDiscoveryService
{
    /// <summary>
    /// On a miss this returns the input object itself, so callers never get null. An ambiguous
    /// document still throws from TryDiscoverProject.
    /// </summary>
    public static bool TryFindProjectNode(JsonObject node, out JsonObject project)
    {
        if (TryDiscoverProject(node, out var discovery))
        {
            project = discovery!.Project;
            return true;
        }

        project = node;
        return false;
    }

    internal static bool TryDiscoverProject(JsonObject node, out RecceProjectNodeDiscovery? discovery)
    {
        ArgumentNullException.ThrowIfNull(node);

        // A root that already fits is taken with an empty path, so its descendants are never
        // searched and cannot cause an ambiguity error.
        if (TryBuildProjectFromObject(node, out var directProject))
        {
            discovery = new RecceProjectNodeDiscovery(
                directProject,
                node,
                new RecceEnvelopeProjectLocation(Array.Empty<RecceEnvelopePathSegment>()));
            return true;
        }

        var candidates = new List<ProjectCandidate>();
        EnumerateCandidates(node, new List<RecceEnvelopePathSegment>(), candidates, includeCurrent: false);
        if (candidates.Count == 0)
        {
            discovery = null;
            return false;
        }

        // Rally classification arrays are the strongest hint. Explicitly ignoring decoy objects
        // with a secondary `stages` array avoids a false ambiguity while still rejecting a second
        // plausible Rally/projecto.
        var canonicalCandidates = candidates
            .Where(candidate => candidate.Kind == ProjectShapeKind.CanonicalClassifications)
            .ToList();
        // Legacy candidates count only when no canonical one exists. For example, one object with
        // classifications and one with stages selects the first. Two objects with stages and none
        // with classifications throws.
        var selectionPool = canonicalCandidates.Count > 0 ? canonicalCandidates : candidates;
        if (selectionPool.Count != 1)
        {
            throw new InvalidDataException(
                "O ficheiro contém mais de um Rally/projecto legacy plausível. A abertura foi cancelada para evitar carregar ou regravar o nó errado.");
        }

        var selected = selectionPool[0];
        discovery = new RecceProjectNodeDiscovery(
            selected.Project,
            selected.OriginalShape,
            new RecceEnvelopeProjectLocation(selected.Path));
        return true;
    }

    public static bool TryBuildProjectFromObject(JsonObject node, out JsonObject project)
        => TryBuildProjectFromObject(node, out project, out _);

    private static bool TryBuildProjectFromObject(
        JsonObject node,
        out JsonObject project,
        out ProjectShapeKind kind)
    {
        project = node;
        kind = ProjectShapeKind.None;

        // The checks run in a fixed priority: classifications, then each key in StageArrayKeys
        // order, then notes. An object holding both classifications and stages is therefore
        // canonical.
        if (node["classifications"] is JsonArray classificationsArray)
        {
            project = JsonNodeCloneService.CloneObject(node);
            project["classifications"] = JsonNodeCloneService.CloneArray(classificationsArray);
            kind = ProjectShapeKind.CanonicalClassifications;
            return true;
        }

        foreach (var key in StageArrayKeys)
        {
            if (node[key] is not JsonArray stageArray)
            {
                continue;
            }

            // The legacy key is removed so the result carries its stages only once, under
            // classifications.
            project = JsonNodeCloneService.CloneObject(node);
            project.Remove(key);
            project["classifications"] = JsonNodeCloneService.CloneArray(stageArray);
            kind = ProjectShapeKind.LegacyStageArray;
            return true;
        }

        // An object with only a notes array is treated as a single stage and becomes the one
        // element of a new classifications array.
        if (node["notes"] is JsonArray)
        {
            project = new JsonObject
            {
                ["classifications"] = new JsonArray(JsonNodeCloneService.CloneObject(node))
            };
            kind = ProjectShapeKind.LegacyNotes;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Yields direct children only: object-valued properties and the object items of array-valued
    /// properties, one level deep.
    /// </summary>
    public static IEnumerable<JsonObject> EnumerateChildObjects(JsonObject node)
    {
        foreach (var pair in node)
        {
            if (pair.Value is JsonObject child)
            {
                yield return child;
                continue;
            }

            if (pair.Value is not JsonArray array)
            {
                continue;
            }

            foreach (var item in array)
            {
                if (item is JsonObject arrayChild)
                {
                    yield return arrayChild;
                }
            }
        }
    }

    /// <summary>
    /// The order of this array decides which key wins when an object has more than one of them.
    /// </summary>
    private static readonly string[] StageArrayKeys =
    [
        "classificativas",
        "stages",
        "stageList",
        "stage_list"
    ];

    private static void EnumerateCandidates(
        JsonObject node,
        List<RecceEnvelopePathSegment> path,
        List<ProjectCandidate> candidates,
        bool includeCurrent)
    {
        // A matching object is recorded and its subtree is skipped. ToArray snapshots the shared
        // path so later pushes and pops leave it unchanged.
        if (includeCurrent && TryBuildProjectFromObject(node, out var candidate, out var kind))
        {
            candidates.Add(new ProjectCandidate(candidate, node, path.ToArray(), kind));
            return;
        }

        foreach (var pair in node)
        {
            if (pair.Value is JsonObject child)
            {
                // An object property adds (key, null) and an array item adds (key, index). For
                // example, data.rallies[1] gives [(data, null), (rallies, 1)], and the index
                // counts non-object items too.
                path.Add(new RecceEnvelopePathSegment(pair.Key, null));
                EnumerateCandidates(child, path, candidates, includeCurrent: true);
                path.RemoveAt(path.Count - 1);
                continue;
            }

            if (pair.Value is not JsonArray array)
            {
                continue;
            }

            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is not JsonObject item)
                {
                    continue;
                }

                path.Add(new RecceEnvelopePathSegment(pair.Key, index));
                EnumerateCandidates(item, path, candidates, includeCurrent: true);
                path.RemoveAt(path.Count - 1);
            }
        }
    }

    private sealed record ProjectCandidate(
        JsonObject Project,
        JsonObject OriginalShape,
        RecceEnvelopePathSegment[] Path,
        ProjectShapeKind Kind);

    private enum ProjectShapeKind
    {
        None,
        CanonicalClassifications,
        LegacyStageArray,
        LegacyNotes
    }
}
