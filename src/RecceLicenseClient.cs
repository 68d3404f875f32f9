/*
 * Activates or re-checks an editor licence key for this device against a licensing web service and
 * turns the loosely shaped JSON reply into a RecceLicenseSnapshot. ActivateAsync and CheckAsync
 * build a string payload and pass it to PostAndParseAsync, which posts it as JSON, turns HTTP
 * error codes into exceptions and hands success bodies to ParseApiResponse. Parsing searches the
 * reply through many key spellings and nesting levels, maps plan, state and device status to a
 * small vocabulary, and then reconciles them with the allowed flag, the dates and the device
 * status. When a call throws, BuildOfflineFallback picks between an invalid snapshot, offline
 * grace carried over from the previous snapshot, or a no-grace failure. The static HttpClient is
 * the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RecceNotesPcViewerEditor;

internal sealed class RecceLicenseClient
{
    private const string ActivateEndpoint = "https://licensing.example/api/reccenotes/license_activate.php";
    private const string CheckEndpoint = "https://licensing.example/api/reccenotes/license_check.php";

    /// <summary>
    /// One client shared by every instance and every call. The 12-second timeout bounds each
    /// request, and a timeout or network failure surfaces as an exception from the awaited call,
    /// which callers can pass to BuildOfflineFallback.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// The normalised key is both sent and passed on as the key stored in the returned snapshot, so
    /// later checks start from the normalised form. Unlike CheckAsync, this payload also carries
    /// the device name.
    /// </summary>
    internal async Task<RecceLicenseSnapshot> ActivateAsync(
        string licenseKey,
        RecceLicenseSnapshot current,
        CancellationToken cancellationToken = default)
    {
        var normalized = RecceLicenseKeyFormatter.NormalizeForApi(licenseKey);
        var payload = new Dictionary<string, string>
        {
            ["license_key"] = normalized,
            ["device_id"] = current.DeviceId,
            ["device_name"] = current.DeviceName,
            ["platform"] = "windows",
            ["app_version"] = GetAppVersion(),
            ["role"] = "editor"
        };

        // Network, HTTP and parse exceptions are not caught here; they reach the caller unchanged.
        return await PostAndParseAsync(ActivateEndpoint, payload, current, normalized, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<RecceLicenseSnapshot> CheckAsync(
        RecceLicenseSnapshot current,
        CancellationToken cancellationToken = default)
    {
        // With no stored key there is nothing to validate, so no request is made and a demo
        // snapshot for the same device is returned.
        if (string.IsNullOrWhiteSpace(current.LicenseKey))
        {
            return RecceLicenseSnapshot.CreateDemo(current.DeviceId);
        }

        // The stored key is normalised again before sending, so a key saved in another format is
        // still sent in API form.
        var normalized = RecceLicenseKeyFormatter.NormalizeForApi(current.LicenseKey);
        var payload = new Dictionary<string, string>
        {
            ["license_key"] = normalized,
            ["device_id"] = current.DeviceId,
            ["platform"] = "windows",
            ["app_version"] = GetAppVersion(),
            ["role"] = "editor"
        };

        return await PostAndParseAsync(CheckEndpoint, payload, current, normalized, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides what a failed validation leaves the user with, testing three cases in order:
    /// explicit rejection, then still-valid offline grace, then plain failure. Apart from the grace
    /// case, it builds a new offline snapshot that keeps the previous key, device, plan and dates.
    /// </summary>
    internal RecceLicenseSnapshot BuildOfflineFallback(RecceLicenseSnapshot current, Exception ex)
    {
        var now = DateTimeOffset.UtcNow;

        // An explicit rejection wins even when grace would otherwise apply. The state becomes
        // invalid, a missing plan becomes demo, and the rejection's own message is shown.
        if (IsExplicitLicenseRejection(ex))
        {
            return new RecceLicenseSnapshot
            {
                LicenseKey = current.LicenseKey,
                DeviceId = current.DeviceId,
                DeviceName = current.DeviceName,
                Role = "editor",
                Platform = "windows",
                Plan = string.IsNullOrWhiteSpace(current.Plan) ? "demo" : current.Plan,
                State = "invalid",
                DeviceStatus = string.IsNullOrWhiteSpace(current.DeviceStatus) ? "unknown" : current.DeviceStatus,
                ValidatedAtUtc = current.ValidatedAtUtc,
                ExpiresAtUtc = current.ExpiresAtUtc,
                OfflineGraceUntilUtc = current.OfflineGraceUntilUtc,
                Message = ex.Message,
                LastValidationWasOnline = false
            };
        }

        // Grace is granted only if every test passes: a paid pack, a key present, a grace date not
        // yet passed, an expiry that is absent or not yet passed, and a device not explicitly
        // denied. Example: grace until tomorrow, expiry next month, device active gives an
        // offline-grace clone.
        if (current.IsPaidPack &&
            !string.IsNullOrWhiteSpace(current.LicenseKey) &&
            current.OfflineGraceUntilUtc is { } graceUntil &&
            graceUntil >= now &&
            (current.ExpiresAtUtc is not { } expiresAt || expiresAt >= now) &&
            !RecceLicenseGate.IsDeviceExplicitlyDenied(current.DeviceStatus))
        {
            return current.CloneAsOfflineGrace(now, "Sem ligação ao serviço de licença. Pode continuar a usar até à data indicada.");
        }

        // Any other failure ends here. Without a key the state stays active so keyless use goes
        // on; with a key it becomes invalid and the message says no valid offline tolerance
        // remains.
        return new RecceLicenseSnapshot
        {
            LicenseKey = current.LicenseKey,
            DeviceId = current.DeviceId,
            DeviceName = current.DeviceName,
            Role = "editor",
            Platform = "windows",
            Plan = string.IsNullOrWhiteSpace(current.Plan) ? "demo" : current.Plan,
            State = string.IsNullOrWhiteSpace(current.LicenseKey) ? "active" : "invalid",
            DeviceStatus = current.DeviceStatus,
            ValidatedAtUtc = current.ValidatedAtUtc,
            ExpiresAtUtc = current.ExpiresAtUtc,
            OfflineGraceUntilUtc = current.OfflineGraceUntilUtc,
            Message = "Não foi possível validar a licença e já não existe tolerância offline válida.",
            LastValidationWasOnline = false
        };
    }

    /// <summary>
    /// Follows the InnerException chain recursively, so a deny exception wrapped inside another
    /// exception is still recognised as a rejection.
    /// </summary>
    private static bool IsExplicitLicenseRejection(Exception ex)
    {
        return ex is RecceLicenseExplicitDenyException ||
               (ex.InnerException is { } inner && IsExplicitLicenseRejection(inner));
    }

    /// <summary>
    /// Picks one of two user-facing texts. The rejection text asks the user to check the code and
    /// device authorisation; the other asks them to check the code and the connection. Both state
    /// that loaded data was not changed.
    /// </summary>
    internal static string BuildUserFacingValidationFailure(Exception ex)
    {
        if (IsExplicitLicenseRejection(ex))
        {
            return "O serviço de licença recusou a validação.\n\nConfirme se o código está correcto, activo e autorizado para este dispositivo.\n\nOs dados carregados não foram alterados nem apagados.";
        }

        return "Não foi possível validar a licença online.\n\nConfirme o código de licença e a ligação à internet. Se a licença estiver activa e o problema continuar, contacte o suporte RecceNotes.\n\nOs dados carregados não foram alterados nem apagados.";
    }

    private static async Task<RecceLicenseSnapshot> PostAndParseAsync(
        string endpoint,
        Dictionary<string, string> payload,
        RecceLicenseSnapshot current,
        string licenseKey,
        CancellationToken cancellationToken)
    {
        // The Accept header is added to the shared client only when no application/json entry
        // exists, so repeated calls do not stack duplicate entries.
        if (!Http.DefaultRequestHeaders.Accept.Any(h => string.Equals(h.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)))
        {
            Http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        // PostAsJsonAsync serialises the dictionary as a flat JSON object of string values; the
        // using declaration disposes the response when the method ends.
        using var response = await Http.PostAsJsonAsync(endpoint, payload, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked so that error responses can still supply a
        // message.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Status codes listed in IsExplicitDenyStatusCode become
        // RecceLicenseExplicitDenyException, which BuildOfflineFallback treats as a rejection with
        // no grace. Any other failure code, such as 500 or 503, becomes InvalidDataException and
        // can still fall back to offline grace.
        if (!response.IsSuccessStatusCode)
        {
            var message = ReadErrorMessageOrDefault(json, "O serviço de licença não aceitou o pedido.");
            if (IsExplicitDenyStatusCode(response.StatusCode))
            {
                throw new RecceLicenseExplicitDenyException(message);
            }

            throw new InvalidDataException(message);
        }

        // A 2xx reply is not yet an approval; ParseApiResponse can still throw a deny or return a
        // denied state.
        return ParseApiResponse(json, current, licenseKey);
    }

    /// <summary>
    /// Builds the snapshot in stages: a request-level verdict, the allowed flag, plan, state and
    /// device status with fallbacks, then dates, and finally corrections that reconcile state with
    /// allowed, expiry and device status. Internal and static, so a stored or sample reply can be
    /// parsed without a network call.
    /// </summary>
    internal static RecceLicenseSnapshot ParseApiResponse(string json, RecceLicenseSnapshot current, string licenseKey)
    {
        // Malformed JSON makes JsonNode.Parse throw, and an array or scalar root becomes
        // InvalidDataException. Neither is an explicit deny, so both can still lead to offline
        // grace.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Resposta de licença inválida.");
        var requestOk = ReadRequestSuccess(root);
        // A recognised request-level failure is a hard deny even inside a 200 reply. Example:
        // {"ok":false,"message":"x"} throws a deny carrying x.
        if (requestOk == false)
        {
            throw new RecceLicenseExplicitDenyException(
                ReadFirstStringDeep(root, "message", "error", "reason") ?? "O serviço de licença recusou a validação.");
        }

        // An explicit allowed flag wins; otherwise the request-level verdict is used, and with
        // neither present the reply counts as allowed. Example: {"status":"success"} with no
        // allowed key gives true.
        var allowed = TryReadExplicitAllowed(root, out var explicitAllowed)
            ? explicitAllowed
            : requestOk ?? true;

        // The plan comes from the reply, then is inferred from the key, then taken from the
        // previous snapshot, then defaults to demo. NormalizeKnownPlan below still maps any
        // unknown value to demo.
        var parsedPlan = ReadFirstKnownPlan(root)
                         ?? RecceLicenseKeyFormatter.InferPlanFromKey(licenseKey)
                         ?? current.Plan
                         ?? "demo";

        // A state from the licence objects or licence-prefixed keys is preferred. The generic
        // top-level state is only read when that search finds nothing, and it returns null
        // whenever a request-level verdict was recognised.
        var specificState = ReadFirstSpecificLicenseState(root);
        var genericRootState = specificState is null ? ReadFirstGenericRootState(root, requestOk) : null;
        // With no state found at all, the allowed flag decides. Example: {"success":true} gives
        // requestOk true, allowed true, and state active.
        var parsedState = specificState
                          ?? genericRootState
                          ?? (allowed ? "active" : "invalid");

        // The device status from the reply wins; otherwise the previous snapshot's value is kept,
        // and unknown is used when both are missing.
        var parsedDeviceStatus = ReadFirstKnownDeviceStatus(root)
                                 ?? current.DeviceStatus
                                 ?? "unknown";

        var snapshot = new RecceLicenseSnapshot
        {
            LicenseKey = licenseKey,
            DeviceId = current.DeviceId,
            DeviceName = current.DeviceName,
            Role = "editor",
            Platform = "windows",
            Plan = NormalizeKnownPlan(parsedPlan),
            State = NormalizeKnownState(parsedState),
            DeviceStatus = NormalizeKnownDeviceStatus(parsedDeviceStatus),
            ValidatedAtUtc = ReadDateDeep(root, "server_time", "serverTime", "validated_at", "validatedAt") ?? DateTimeOffset.UtcNow,
            ExpiresAtUtc = ReadDateDeep(root, "expires_at", "expiresAt", "valid_until", "validUntil"),
            OfflineGraceUntilUtc = ReadDateDeep(root, "offline_grace_until", "offlineGraceUntil"),
            Message = ReadFirstStringDeep(root, "message", "reason", "error"),
            LastValidationWasOnline = true
        };

        // A day count is used only when no explicit grace date was sent. Negative counts clamp to
        // zero, so grace ends immediately. Example: offline_grace_days 7 gives now plus seven
        // days.
        if (snapshot.OfflineGraceUntilUtc is null && TryReadIntDeep(root, "offline_grace_days", out var graceDays))
        {
            snapshot.OfflineGraceUntilUtc = DateTimeOffset.UtcNow.AddDays(Math.Max(0, graceDays));
        }

        // An allowed paid pack whose reported state is invalid is promoted to active, unless its
        // expiry is more than five minutes in the past. The hardening step below still runs
        // afterwards.
        if (allowed && snapshot.IsPaidPack && string.Equals(snapshot.State, "invalid", StringComparison.OrdinalIgnoreCase))
        {
            if (snapshot.ExpiresAtUtc is not { } expiresAt || expiresAt >= DateTimeOffset.UtcNow.AddMinutes(-5))
            {
                snapshot.State = "active";
            }
        }

        // A not-allowed reply can never stay active. Other states such as expired, suspended or
        // offline_grace are left as reported.
        if (!allowed && string.Equals(snapshot.State, "active", StringComparison.OrdinalIgnoreCase))
        {
            snapshot.State = "invalid";
        }

        // Runs last, so its downgrades override every state decision made above.
        ApplyLicenseDateAndDeviceHardening(snapshot);

        return snapshot;
    }

    /// <summary>
    /// Applies three rules in order, and a later rule overrides an earlier one. A passed expiry
    /// gives expired; offline_grace without a future grace date gives invalid; a blocked, revoked,
    /// over-limit or pending device gives invalid, even over expired.
    /// </summary>
    private static void ApplyLicenseDateAndDeviceHardening(RecceLicenseSnapshot snapshot)
    {
        var now = DateTimeOffset.UtcNow;

        if (snapshot.ExpiresAtUtc is { } expiresAt && expiresAt < now)
        {
            snapshot.State = "expired";
        }

        if (string.Equals(snapshot.State, "offline_grace", StringComparison.OrdinalIgnoreCase) &&
            (snapshot.OfflineGraceUntilUtc is not { } graceUntil || graceUntil < now))
        {
            snapshot.State = "invalid";
        }

        if (string.Equals(snapshot.DeviceStatus, "blocked", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.DeviceStatus, "revoked", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.DeviceStatus, "limit_exceeded", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.DeviceStatus, "pending", StringComparison.OrdinalIgnoreCase))
        {
            snapshot.State = "invalid";
        }
    }

    /// <summary>
    /// These codes are read as the service deciding about the request or the licence. Codes outside
    /// this list, such as server errors or rate limits, are left to the non-rejection path.
    /// </summary>
    private static bool IsExplicitDenyStatusCode(System.Net.HttpStatusCode statusCode)
    {
        return statusCode is System.Net.HttpStatusCode.BadRequest or
            System.Net.HttpStatusCode.Unauthorized or
            System.Net.HttpStatusCode.Forbidden or
            System.Net.HttpStatusCode.NotFound or
            System.Net.HttpStatusCode.Conflict or
            System.Net.HttpStatusCode.Gone or
            System.Net.HttpStatusCode.Locked;
    }

    /// <summary>
    /// Never throws on a bad body. An empty body, a non-object root, malformed JSON (caught below)
    /// or a missing message key all yield the fallback text.
    /// </summary>
    private static string ReadErrorMessageOrDefault(string json, string fallback)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return fallback;
        }

        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            return root is null
                ? fallback
                : ReadFirstStringDeep(root, "message", "error", "reason") ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static string GetAppVersion()
    {
        return AppVersionService.GetVersionForApi();
    }

    /// <summary>
    /// Reads one top-level key only. A real JSON boolean is accepted first; otherwise the text goes
    /// through bool.TryParse and then the loose word list. Example: "yes" gives true, and "maybe"
    /// returns false.
    /// </summary>
    private static bool TryReadBool(JsonObject root, string key, out bool value)
    {
        value = false;
        if (!root.TryGetPropertyValue(key, out var node) || node is null)
        {
            return false;
        }

        if (node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out value))
        {
            return true;
        }

        var text = node.ToString();
        return bool.TryParse(text, out value) || TryParseLooseBool(text, out value);
    }

    /// <summary>
    /// Matching is case-insensitive after trimming and includes Portuguese words. Unrecognised text
    /// returns false, so callers can tell "no answer" apart from an answer of no. Example: "
    /// Allowed " gives true; "denied" gives a recognised false.
    /// </summary>
    private static bool TryParseLooseBool(string? text, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        switch (text.Trim().ToLowerInvariant())
        {
            case "yes":
            case "sim":
            case "ok":
            case "allowed":
            case "success":
            case "valid":
            case "active":
            case "1":
                value = true;
                return true;
            case "nao":
            case "não":
            case "no":
            case "invalid":
            case "blocked":
            case "revoked":
            case "false":
            case "denied":
            case "0":
                value = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string such as "30"; a fractional value such as 30.5
    /// fails both attempts.
    /// </summary>
    private static bool TryReadInt(JsonObject root, string key, out int value)
    {
        value = 0;
        if (!root.TryGetPropertyValue(key, out var node) || node is null)
        {
            return false;
        }

        if (node is JsonValue jsonValue && jsonValue.TryGetValue<int>(out value))
        {
            return true;
        }

        return int.TryParse(node.ToString(), out value);
    }

    /// <summary>
    /// Top-level only, tested in key order. It returns the first value whose text is not blank,
    /// trimmed; a non-string node yields its JSON text.
    /// </summary>
    private static string? ReadFirstString(JsonObject root, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetPropertyValue(key, out var node) && node is not null)
            {
                var text = node.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks exactly one level down, into the named child object only; a missing child or a
    /// non-object child gives null.
    /// </summary>
    private static string? ReadNestedString(JsonObject root, string objectKey, string valueKey)
    {
        if (root.TryGetPropertyValue(objectKey, out var node) && node is JsonObject obj)
        {
            return ReadFirstString(obj, valueKey);
        }

        return null;
    }

    /// <summary>
    /// Top-level only. Values that fail to parse are skipped and the next key is tried. A value
    /// without an offset is read in the machine's local offset before conversion to UTC.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonObject root, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetPropertyValue(key, out var node) && node is not null &&
                DateTimeOffset.TryParse(node.ToString(), out var value))
            {
                return value.ToUniversalTime();
            }
        }

        return null;
    }

    /// <summary>
    /// The likely licence objects are checked before the root, and the first key whose value reads
    /// as a boolean decides. A value that cannot be read, such as "maybe", is skipped instead of
    /// counted as false.
    /// </summary>
    private static bool TryReadExplicitAllowed(JsonObject root, out bool value)
    {
        value = false;

        // API podem devolver a autorização no objecto license/licence, por exemplo:
        // { "license": { "allowed": true } } ou { "data": { "license": { "allowed": "yes" } } }.
        foreach (var licenseObj in EnumerateLikelyLicenseObjects(root))
        {
            if (TryReadBoolFromDirectKeys(licenseObj, out value,
                    "allowed", "is_allowed", "isAllowed", "can_use", "canUse", "license_allowed", "licenseAllowed"))
            {
                return true;
            }
        }

        return TryReadBoolFromDirectKeys(root, out value,
            "allowed", "is_allowed", "isAllowed", "can_use", "canUse", "license_allowed", "licenseAllowed");
    }

    /// <summary>
    /// Checks only the given object, not its children, trying keys in order. The out value is false
    /// whenever the method returns false.
    /// </summary>
    private static bool TryReadBoolFromDirectKeys(JsonObject obj, out bool value, params string[] keys)
    {
        value = false;
        foreach (var key in keys)
        {
            if (!obj.TryGetPropertyValue(key, out var node) || node is null)
            {
                continue;
            }

            if (node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out value))
            {
                return true;
            }

            var text = node.ToString();
            if (bool.TryParse(text, out value) || TryParseLooseBool(text, out value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works in object-major order: every key is tried on an outer object before any nested object
    /// is visited, so the shallowest match wins.
    /// </summary>
    private static bool TryReadBoolDeep(JsonObject root, out bool value, params string[] keys)
    {
        value = false;
        foreach (var obj in EnumerateObjects(root))
        {
            foreach (var key in keys)
            {
                if (!obj.TryGetPropertyValue(key, out var node) || node is null)
                {
                    continue;
                }

                if (node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out value))
                {
                    return true;
                }

                var text = node.ToString();
                if (bool.TryParse(text, out value) || TryParseLooseBool(text, out value))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first occurrence that parses as an integer in traversal order; unparseable
    /// occurrences are skipped.
    /// </summary>
    private static bool TryReadIntDeep(JsonObject root, string key, out int value)
    {
        value = 0;
        foreach (var obj in EnumerateObjects(root))
        {
            if (!obj.TryGetPropertyValue(key, out var node) || node is null)
            {
                continue;
            }

            if (node is JsonValue jsonValue && jsonValue.TryGetValue<int>(out value))
            {
                return true;
            }

            if (int.TryParse(node.ToString(), out value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Because objects are visited outer-first, key order matters only within a single object.
    /// Example: {"reason":"x","data":{"message":"y"}} returns x, not y.
    /// </summary>
    private static string? ReadFirstStringDeep(JsonObject root, params string[] keys)
    {
        foreach (var obj in EnumerateObjects(root))
        {
            foreach (var key in keys)
            {
                if (obj.TryGetPropertyValue(key, out var node) && node is not null)
                {
                    var text = node.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Same outer-first search as the string reader; values that do not parse as dates are skipped
    /// so a later key or a deeper object can still supply one.
    /// </summary>
    private static DateTimeOffset? ReadDateDeep(JsonObject root, params string[] keys)
    {
        foreach (var obj in EnumerateObjects(root))
        {
            foreach (var key in keys)
            {
                if (obj.TryGetPropertyValue(key, out var node) && node is not null &&
                    DateTimeOffset.TryParse(node.ToString(), out var value))
                {
                    return value.ToUniversalTime();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first pre-order walk: each object is yielded before its descendants, in property
    /// order. Arrays are not yielded, but their object elements are, and each array level counts
    /// toward the depth limit. Nodes deeper than level six are ignored; for example, data.license
    /// sits at depth 2.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateObjects(JsonNode? node, int depth = 0)
    {
        if (node is null || depth > 6)
        {
            yield break;
        }

        if (node is JsonObject obj)
        {
            yield return obj;
            foreach (var kv in obj)
            {
                foreach (var child in EnumerateObjects(kv.Value, depth + 1))
                {
                    yield return child;
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                foreach (var nested in EnumerateObjects(child, depth + 1))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Scans all plan-like keys deeply and skips values that do not map to a known plan. Example:
    /// {"type":"reply","data":{"plan":"Team"}} skips reply and returns team.
    /// </summary>
    private static string? ReadFirstKnownPlan(JsonObject root)
    {
        foreach (var value in EnumerateValuesForKeys(root,
                     "plan", "license_plan", "licensePlan", "license_type", "licenseType", "type", "package", "pack"))
        {
            var normalized = NormalizeKnownPlanOrNull(value);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks only at the root. ok and success are read as booleans first, then status and result
    /// words; anything else gives null. Example: {"status":"active"} gives null, so it is later
    /// read as a licence state rather than a request verdict.
    /// </summary>
    private static bool? ReadRequestSuccess(JsonObject root)
    {
        foreach (var value in EnumerateDirectValuesForKeys(root, "ok", "success"))
        {
            if (TryNormalizeBool(value, out var boolValue))
            {
                return boolValue;
            }
        }

        foreach (var value in EnumerateDirectValuesForKeys(root, "status", "result"))
        {
            var normalized = NormalizeToken(value);
            if (normalized is "success" or "ok" or "accepted")
            {
                return true;
            }

            if (normalized is "error" or "failed" or "failure")
            {
                return false;
            }
        }

        return null;
    }

    /// <summary>
    /// Inside the licence objects, generic keys such as state, status, active and paid are also
    /// trusted. Elsewhere only licence-prefixed keys are searched, at any depth. Example:
    /// {"license":{"paid":true}} gives active.
    /// </summary>
    private static string? ReadFirstSpecificLicenseState(JsonObject root)
    {
        foreach (var licenseObj in EnumerateLikelyLicenseObjects(root))
        {
            foreach (var value in EnumerateDirectValuesForKeys(licenseObj,
                         "license_status", "licenseStatus", "license_state", "licenseState",
                         "state", "status", "active", "is_active", "isActive", "paid"))
            {
                var normalized = NormalizeKnownStateOrBoolOrNull(value);
                if (normalized is not null)
                {
                    return normalized;
                }
            }
        }

        foreach (var value in EnumerateValuesForKeys(root,
                     "license_status", "licenseStatus", "license_state", "licenseState", "license_result", "licenseResult"))
        {
            var normalized = NormalizeKnownStateOrBoolOrNull(value);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        return null;
    }

    private static string? ReadFirstGenericRootState(JsonObject root, bool? requestOk)
    {
        // Evita que errores do pedido, tipo status=error, sejam lidos como estado
        // da licença por uma função deep-read devido ao root estar a enumerar a si próprio.
        if (requestOk is not null)
        {
            return null;
        }

        // Example: {"status":"expired"} has no request-level verdict, so it gives expired.
        foreach (var value in EnumerateDirectValuesForKeys(root, "state", "status", "result"))
        {
            var normalized = NormalizeKnownStateOrNull(value);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        return null;
    }

    /// <summary>
    /// Unrecognised device values are skipped, so a later recognised value, deeper or under another
    /// key, can still win.
    /// </summary>
    private static string? ReadFirstKnownDeviceStatus(JsonObject root)
    {
        foreach (var value in EnumerateValuesForKeys(root, "device_status", "deviceStatus", "device_state", "deviceState"))
        {
            var normalized = NormalizeKnownDeviceStatusOrNull(value);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks at most four fixed places, in this order: license, licence, data.license,
    /// data.licence. Values that are not objects are ignored.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateLikelyLicenseObjects(JsonObject root)
    {
        if (root.TryGetPropertyValue("license", out var licenseNode) && licenseNode is JsonObject licenseObj)
        {
            yield return licenseObj;
        }

        if (root.TryGetPropertyValue("licence", out var licenceNode) && licenceNode is JsonObject licenceObj)
        {
            yield return licenceObj;
        }

        if (root.TryGetPropertyValue("data", out var dataNode) && dataNode is JsonObject dataObj)
        {
            if (dataObj.TryGetPropertyValue("license", out var dataLicenseNode) && dataLicenseNode is JsonObject dataLicenseObj)
            {
                yield return dataLicenseObj;
            }

            if (dataObj.TryGetPropertyValue("licence", out var dataLicenceNode) && dataLicenceNode is JsonObject dataLicenceObj)
            {
                yield return dataLicenceObj;
            }
        }
    }

    /// <summary>
    /// Yields lazily, root-level only, in key order, trimmed and skipping blanks. Callers that stop
    /// at the first match never read the later keys.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectValuesForKeys(JsonObject root, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetPropertyValue(key, out var node) && node is not null)
            {
                var text = node.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    yield return text.Trim();
                }
            }
        }
    }

    /// <summary>
    /// Strict parsing first, so "True" and "false" are handled before the loose word list is
    /// consulted.
    /// </summary>
    private static bool TryNormalizeBool(string? text, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (bool.TryParse(text, out value))
        {
            return true;
        }

        return TryParseLooseBool(text, out value);
    }

    /// <summary>
    /// Example: " Active-License " becomes active_license; null becomes an empty string.
    /// </summary>
    private static string NormalizeToken(string? text)
    {
        return (text ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace(" ", "_")
            .Replace("-", "_");
    }

    /// <summary>
    /// Deep form of the direct enumerator. It yields every match, outer objects first and key order
    /// within each object, which sets the priority its callers see.
    /// </summary>
    private static IEnumerable<string> EnumerateValuesForKeys(JsonObject root, params string[] keys)
    {
        foreach (var obj in EnumerateObjects(root))
        {
            foreach (var key in keys)
            {
                if (obj.TryGetPropertyValue(key, out var node) && node is not null)
                {
                    var text = node.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        yield return text.Trim();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Substring matching in priority order: team, then event, then demo or trial. Example:
    /// "team_event" gives team, "Event Pack" gives event, "free_trial" gives demo; anything else
    /// gives null.
    /// </summary>
    private static string? NormalizeKnownPlanOrNull(string? plan)
    {
        var raw = (plan ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (raw == "team" || raw.Contains("team"))
        {
            return "team";
        }

        if (raw == "event" || raw.Contains("event"))
        {
            return "event";
        }

        if (raw == "demo" || raw.Contains("demo") || raw.Contains("trial"))
        {
            return "demo";
        }

        return null;
    }

    /// <summary>
    /// The boolean reading is tried before the state words. Example: "blocked" parses as a loose
    /// false and becomes invalid, not suspended, and "valid" becomes active.
    /// </summary>
    private static string? NormalizeKnownStateOrBoolOrNull(string? state)
    {
        if (TryNormalizeBool(state, out var boolValue))
        {
            return boolValue ? "active" : "invalid";
        }

        return NormalizeKnownStateOrNull(state);
    }

    private static string? NormalizeKnownStateOrNull(string? state)
    {
        // Tokens are normalised first, so "Offline Grace" matches offline_grace and "Licença
        // Ativa" matches licença_ativa. Unknown words return null so callers move on to the next
        // candidate.
        var normalized = NormalizeToken(state);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (normalized is "active" or "active_license" or "licenca_activa" or "licenca_ativa" or "licence_active" or "license_active" or
            "licença_activa" or "licença_ativa" or "valid" or "enabled" or "approved" or "paid" or "pago" or "paga" or "success" or "ok")
        {
            return "active";
        }

        if (normalized is "offline_grace" or "grace" or "offline" or "offlinegrace")
        {
            return "offline_grace";
        }

        if (normalized == "expired")
        {
            return "expired";
        }

        if (normalized is "suspended" or "disabled" or "blocked" or "revoked" or "suspensa" or "suspenso")
        {
            return "suspended";
        }

        if (normalized is "invalid" or "denied" or "not_found" or "unknown" or "inactive")
        {
            return "invalid";
        }

        return null;
    }

    private static string? NormalizeKnownDeviceStatusOrNull(string? status)
    {
        // Only trimmed and lower-cased, with no space or hyphen replacement, so "limit-exceeded"
        // gives null while limit_reached maps to limit_exceeded.
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "active" => "active",
            "pending" => "pending",
            "blocked" => "blocked",
            "revoked" => "revoked",
            "limit_exceeded" => "limit_exceeded",
            "valid" => "active",
            "enabled" => "active",
            "ok" => "active",
            "allowed" => "active",
            "limit_reached" => "limit_exceeded",
            "device_limit_reached" => "limit_exceeded",
            _ => null
        };
    }

    /// <summary>
    /// Defaults used by ParseApiResponse: demo for plan, invalid for state and unknown for device
    /// status, so those fields always hold one of the known values.
    /// </summary>
    private static string NormalizeKnownPlan(string? plan)
    {
        return NormalizeKnownPlanOrNull(plan) ?? "demo";
    }

    private static string NormalizeKnownState(string? state)
    {
        return NormalizeKnownStateOrNull(state) ?? "invalid";
    }

    private static string NormalizeKnownDeviceStatus(string? status)
    {
        return NormalizeKnownDeviceStatusOrNull(status) ?? "unknown";
    }
}
