/*
 * Derives the rally and stage identity strings and display labels from fields on a stage object or
 * its nested ficha. Rally identity falls back from an explicit editor key, to rallyId or eventId,
 * to event name, location and date. EnsureStableRallyKeys stores a hash of that last form as the
 * explicit key. All reads go through GetString.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class RallyStageSelectionService
{
    private const string RallyKeyField = "recceEditorRallyKey";

    public static void EnsureStableRallyKeys(JsonArray classifications)
    {
        // The dictionary is case-insensitive, so fallback identities that differ only in letter
        // case share the key made for whichever appears first in the array.
        var generatedByIdentity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var obj in classifications.OfType<JsonObject>())
        {
            var fichaObj = obj["ficha"] as JsonObject;
            var explicitKey = GetString(obj, RallyKeyField, GetString(fichaObj, RallyKeyField));
            var legacyId = GetString(obj, "rallyId", GetString(fichaObj, "rallyId", GetString(fichaObj, "eventId", "")));

            // Objects that already resolve through a key or an id are left as they are.
            if (!string.IsNullOrWhiteSpace(explicitKey) || !string.IsNullOrWhiteSpace(legacyId))
            {
                continue;
            }

            var fallbackIdentity = BuildRallyFallbackIdentity(obj);
            if (!generatedByIdentity.TryGetValue(fallbackIdentity, out var generatedKey))
            {
                generatedKey = CreateLocalRallyKey(fallbackIdentity);
                generatedByIdentity[fallbackIdentity] = generatedKey;
            }

            // Keep the key on both levels when a ficha exists. This prevents a fallback selection from
            // collapsing into a different identity if only the ficha remains inside an envelope.
            obj[RallyKeyField] = generatedKey;

            if (fichaObj != null)
            {
                fichaObj[RallyKeyField] = generatedKey;
            }
        }
    }

    private static string CreateLocalRallyKey(string fallbackIdentity)
    {
        // The key is deterministic, so the same identity text gives the same key in every run.
        // Only the first 16 hex digits of the SHA-256 (8 bytes) are kept, lowercased and prefixed
        // with local:.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallbackIdentity)))[..16].ToLowerInvariant();
        return $"local:{hash}";
    }

    public static int CountDistinctRallies(JsonArray classifications)
    {
        // Blank identities are not counted. For example, an object with no key, id, event name,
        // location or date has a fallback of ||, which trims to an empty string.
        return classifications
            .OfType<JsonObject>()
            .Select(BuildRallyIdentityKey)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    public static string BuildRallyIdentityKey(JsonObject classification)
    {
        var fichaObj = classification["ficha"] as JsonObject;

        // Explicit Recce Editor identity always wins. Names/dates are mutable metadata and must not
        // split one rally when an organizer corrects a typo or keeps several stage dates under one event.
        var explicitRallyKey = GetString(classification, RallyKeyField, GetString(fichaObj, RallyKeyField, ""));
        if (!string.IsNullOrWhiteSpace(explicitRallyKey))
        {
            return explicitRallyKey.Trim();
        }

        // The stage object's rallyId wins over the ficha's, and the ficha's eventId is read only
        // when neither has one. The id: prefix keeps these keys apart from explicit keys, which
        // are returned without a prefix.
        var rallyId = GetString(classification, "rallyId", GetString(fichaObj, "rallyId", GetString(fichaObj, "eventId", "")));
        if (!string.IsNullOrWhiteSpace(rallyId))
        {
            return "id:" + rallyId.Trim();
        }

        return BuildRallyFallbackIdentity(classification);
    }

    public static string BuildRallyFallbackIdentity(JsonObject classification)
    {
        var fichaObj = classification["ficha"] as JsonObject;
        // Unlike the key lookups, these read the ficha before the stage object. Trimming the
        // separators drops missing outer parts: a location X alone gives |X|, which becomes X.
        var eventName = GetString(fichaObj, "eventName", GetString(classification, "eventName", "")).Trim();
        var eventLocation = GetString(fichaObj, "eventLocation", GetString(classification, "eventLocation", "")).Trim();
        var eventDateRaw = GetString(fichaObj, "eventDate", GetString(classification, "eventDate", "")).Trim();

        // Fallback identity is only for old files or isolated wrappers that have no explicit Rally key.
        return $"{eventName}|{eventLocation}|{eventDateRaw}".Trim('|');
    }

    public static string BuildClassificationDisplayName(JsonObject obj, int index)
    {
        var fichaObj = obj["ficha"] as JsonObject;
        // The stage number is read only from ficha. With number 3, no names and index 0, the label
        // is 3 — Classificativa 1.
        var stageNo = GetString(fichaObj, "stageNumber", "");
        var stageName = GetString(fichaObj, "stageName", GetString(obj, "name", $"Classificativa {index + 1}"));
        return string.IsNullOrWhiteSpace(stageNo) ? stageName : $"{stageNo} — {stageName}";
    }

    public static string BuildClassificationIdentityKey(JsonObject classification, int indexHint)
    {
        var fichaObj = classification["ficha"] as JsonObject;
        // The id sources are tried in order: classificationId, stageId and id on the object, then
        // classificationId and stageId on ficha.
        var classificationId = GetString(classification, "classificationId",
            GetString(classification, "stageId",
                GetString(classification, "id",
                    GetString(fichaObj, "classificationId",
                        GetString(fichaObj, "stageId", "")))));

        if (!string.IsNullOrWhiteSpace(classificationId))
        {
            return "id:" + classificationId.Trim();
        }

        var rallyKey = BuildRallyIdentityKey(classification);
        var stageNumber = GetString(fichaObj, "stageNumber", "").Trim();
        var stageName = GetString(fichaObj, "stageName", GetString(classification, "name", "")).Trim();
        var stageDate = GetString(fichaObj, "stageDate", GetString(classification, "createdAt", "")).Trim();
        // A negative indexHint leaves the last part empty, so the key ends with a separator.
        var indexPart = indexHint >= 0 ? indexHint.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

        return string.Join("|", [rallyKey, stageNumber, stageName, stageDate, indexPart]);
    }

    public static string BuildClassificationRallyName(JsonObject obj)
    {
        var fichaObj = obj["ficha"] as JsonObject;
        // The ficha's eventName is checked first, and a fixed placeholder is used when both are
        // blank.
        var eventName = GetString(fichaObj, "eventName", GetString(obj, "eventName", ""));
        if (!string.IsNullOrWhiteSpace(eventName))
        {
            return eventName.Trim();
        }

        return "Rally sem nome";
    }

    private static string GetString(JsonObject? obj, string propertyName, string fallback = "")
    {
        if (obj is null)
        {
            return fallback;
        }

        var node = obj[propertyName];
        if (node is null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<string>() ?? fallback;
        }
        catch
        {
            // Numbers and objects make GetValue throw, so they come back as raw JSON text rather
            // than the fallback. For example, rallyId 42 gives 42 and then id:42.
            return node.ToJsonString();
        }
    }
}
