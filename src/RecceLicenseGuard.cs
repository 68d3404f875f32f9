/*
 * Handles license keys and license-based permissions. Keys are reduced to upper-case letters and
 * digits, then regrouped as a known prefix plus hyphenated blocks of four, and the prefix also
 * yields a plan name. A RecceLicenseSnapshot carries plan, state, device status and dates.
 * RecceLicenseGate reads it to decide which actions are allowed and to build the Portuguese status
 * and warning texts. Receiving, viewing and editing are always allowed, while saving needs a team
 * or event plan that also passes the device, expiry and state checks.
 */
using System.Text;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Alphanumeric, hyphen-delimited and case-insensitive.
/// Users may type either RN3F784A... or RN-3F784A...
/// </summary>
internal static class RecceLicenseKeyFormatter
{
    /// <summary>
    /// Keys sent to the API use the same hyphenated form as the display text.
    /// </summary>
    internal static string NormalizeForApi(string? value) => FormatForDisplay(value);

    internal static string FormatForDisplay(string? value)
    {
        var normalized = NormalizeAlphaNumeric(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Longer prefixes are checked before plain RN, which would also match them; for example
        // rnteam-abcd ef becomes RNTEAMABCDEF and then RN-TEAM-ABCD-EF.
        if (normalized.StartsWith("RNTEAM", StringComparison.OrdinalIgnoreCase))
        {
            return JoinWithGroups("RN-TEAM", normalized[6..]);
        }

        if (normalized.StartsWith("RNEVENT", StringComparison.OrdinalIgnoreCase))
        {
            return JoinWithGroups("RN-EVENT", normalized[7..]);
        }

        if (normalized.StartsWith("RNDEMO", StringComparison.OrdinalIgnoreCase))
        {
            return JoinWithGroups("RN-DEMO", normalized[6..]);
        }

        if (normalized.StartsWith("RN", StringComparison.OrdinalIgnoreCase))
        {
            return JoinWithGroups("RN", normalized[2..]);
        }

        // Keys without an RN prefix are only split into groups of four.
        return JoinWithGroups(string.Empty, normalized);
    }

    internal static string NormalizeAlphaNumeric(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Hyphens, spaces and other punctuation are dropped; char.IsLetterOrDigit also keeps
            // non-ASCII letters and digits.
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns null for keys with no recognised prefix, including a bare RN key, so no plan is
    /// inferred for them.
    /// </summary>
    internal static string? InferPlanFromKey(string? licenseKey)
    {
        var normalized = NormalizeAlphaNumeric(licenseKey);
        if (normalized.StartsWith("RNTEAM", StringComparison.OrdinalIgnoreCase))
        {
            return "team";
        }

        if (normalized.StartsWith("RNEVENT", StringComparison.OrdinalIgnoreCase))
        {
            return "event";
        }

        if (normalized.StartsWith("RNDEMO", StringComparison.OrdinalIgnoreCase))
        {
            return "demo";
        }

        return null;
    }

    private static string JoinWithGroups(string prefix, string rest)
    {
        var builder = new List<string>();
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            // The prefix is split on hyphens, so RN-TEAM contributes the two groups RN and TEAM
            // ahead of the key blocks.
            builder.AddRange(prefix.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        // The last block may be shorter than four: a rest of ABCDEF yields ABCD and EF, and an
        // empty rest adds no blocks, leaving just the prefix.
        for (var index = 0; index < rest.Length; index += 4)
        {
            var length = Math.Min(4, rest.Length - index);
            if (length > 0)
            {
                builder.Add(rest.Substring(index, length));
            }
        }

        return string.Join("-", builder);
    }
}

/// <summary>
/// Mutable record of one license validation result; the defaults describe an active demo editor on
/// this Windows machine with no key or dates.
/// </summary>
internal sealed class RecceLicenseSnapshot
{
    public string? LicenseKey { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = Environment.MachineName;
    public string Role { get; set; } = "editor";
    public string Platform { get; set; } = "windows";
    public string Plan { get; set; } = "demo";
    public string State { get; set; } = "active";
    public string DeviceStatus { get; set; } = "active";
    public DateTimeOffset? ValidatedAtUtc { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public DateTimeOffset? OfflineGraceUntilUtc { get; set; }
    public string? Message { get; set; }
    public bool LastValidationWasOnline { get; set; }
    public string? LocalSignature { get; set; }

    /// <summary>
    /// Builds the local demo snapshot for a device id, with a message saying Recce files cannot be
    /// saved, marked as not validated online.
    /// </summary>
    internal static RecceLicenseSnapshot CreateDemo(string deviceId)
    {
        return new RecceLicenseSnapshot
        {
            DeviceId = deviceId,
            DeviceName = Environment.MachineName,
            Role = "editor",
            Platform = "windows",
            Plan = "demo",
            State = "active",
            DeviceStatus = "active",
            Message = "Modo Demo local. Pode receber, consultar e editar em memória, mas não guardar ficheiros Recce.",
            LastValidationWasOnline = false
        };
    }

    /// <summary>
    /// Copies the snapshot into a new one whose state is offline_grace and whose message is the
    /// given reason; the grace deadline is copied as is, so AllowsPaidOperation only permits saving
    /// if it was already set and has not passed.
    /// </summary>
    internal RecceLicenseSnapshot CloneAsOfflineGrace(DateTimeOffset nowUtc, string reason)
    {
        return new RecceLicenseSnapshot
        {
            LicenseKey = LicenseKey,
            DeviceId = DeviceId,
            DeviceName = DeviceName,
            Role = Role,
            Platform = Platform,
            Plan = Plan,
            State = "offline_grace",
            DeviceStatus = DeviceStatus,
            ValidatedAtUtc = ValidatedAtUtc,
            ExpiresAtUtc = ExpiresAtUtc,
            OfflineGraceUntilUtc = OfflineGraceUntilUtc,
            Message = reason,
            LastValidationWasOnline = false
        };
    }

    internal bool IsDemo => string.Equals(Plan, "demo", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only team and event plans, compared case-insensitively, count as paid and can unlock saving.
    /// </summary>
    internal bool IsPaidPack => string.Equals(Plan, "team", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Plan, "event", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Raised when the license service returns an explicit deny response.
/// </summary>
internal sealed class RecceLicenseExplicitDenyException : Exception
{
    /// <summary>
    /// A null, empty or blank message is replaced by a default refusal text.
    /// </summary>
    internal RecceLicenseExplicitDenyException(string message)
        : base(string.IsNullOrWhiteSpace(message) ? "O serviço de licença recusou a validação." : message)
    {
    }
}

internal enum RecceLicensedAction
{
    ReceiveRecce,
    ViewProject,
    EditProject,
    SaveProject
}

internal static class RecceLicenseGate
{
    /// <summary>
    /// These demo limits feed only the over-limit check and warning below; Allows does not use
    /// them.
    /// </summary>
    internal const int DemoMaxRallies = 1;
    internal const int DemoMaxClassificationsPerRally = 2;

    /// <summary>
    /// Only SaveProject depends on the snapshot; unknown enum values are refused.
    /// </summary>
    internal static bool Allows(RecceLicenseSnapshot snapshot, RecceLicensedAction action)
    {
        return action switch
        {
            RecceLicensedAction.ReceiveRecce => true,
            RecceLicensedAction.ViewProject => true,
            RecceLicensedAction.EditProject => true,
            RecceLicensedAction.SaveProject => AllowsPaidOperation(snapshot),
            _ => false
        };
    }

    internal static string BuildBlockedMessage(RecceLicenseSnapshot snapshot, RecceLicensedAction action)
    {
        // Any action other than saving gets generic wording, since only saving can be blocked by
        // Allows.
        var actionText = action == RecceLicensedAction.SaveProject ? "guardar ficheiros .recce" : "usar esta função";

        if (snapshot.IsDemo)
        {
            return $"O modo Demo não permite {actionText}.\n\n" +
                   "No Demo pode receber .recce por RecceConnect, abrir/consultar dados e editar em memória.\n" +
                   "Para guardar, active uma licença Team ou Event válida.\n\n" +
                   "Os dados carregados não foram alterados nem apagados.";
        }

        return $"A licença actual não permite {actionText}.\n\n" +
               $"Plano: {HumanizePlan(snapshot.Plan)}\n" +
               $"Estado: {HumanizeState(snapshot.State)}\n\n" +
               "Os dados carregados não foram alterados nem apagados.";
    }

    internal static string BuildShortStatus(RecceLicenseSnapshot snapshot)
    {
        var planText = HumanizePlan(snapshot.Plan);
        if (snapshot.IsDemo)
        {
            return "Licença: Demo · consultar/editar · guardar bloqueado";
        }

        // Non-demo plans that pass the paid checks read as active or offline tolerance; otherwise
        // the plan is shown with its humanised state field.
        if (AllowsPaidOperation(snapshot))
        {
            if (string.Equals(snapshot.State, "offline_grace", StringComparison.OrdinalIgnoreCase))
            {
                return $"Licença: {planText} · tolerância offline";
            }

            return $"Licença: {planText} activa";
        }

        return $"Licença: {planText} · {HumanizeState(snapshot.State)}";
    }

    internal static string BuildDetailedStatus(RecceLicenseSnapshot snapshot)
    {
        var lines = new List<string>();
        if (snapshot.IsDemo)
        {
            lines.Add("Modo Demo");
            lines.Add("Pode receber, abrir, consultar e editar ficheiros .recce em memória.");
            lines.Add("Guardar ficheiros Recce está bloqueado em Demo.");
        }
        else
        {
            lines.Add($"Plano: {HumanizePlan(snapshot.Plan)}");
            lines.Add($"Estado: {HumanizeState(snapshot.State)}");
            if (!string.IsNullOrWhiteSpace(snapshot.LicenseKey))
            {
                lines.Add($"Licença: {MaskLicenseKey(snapshot.LicenseKey)}");
            }

            if (snapshot.ExpiresAtUtc is not null)
            {
                // Dates are stored as UTC offsets and shown in local time.
                lines.Add($"Válida até: {snapshot.ExpiresAtUtc.Value.LocalDateTime:yyyy-MM-dd HH:mm}");
            }

            if (snapshot.OfflineGraceUntilUtc is not null)
            {
                lines.Add($"Pode usar sem internet até: {snapshot.OfflineGraceUntilUtc.Value.LocalDateTime:yyyy-MM-dd HH:mm}");
            }

            if (snapshot.ValidatedAtUtc is not null)
            {
                lines.Add($"Última validação: {snapshot.ValidatedAtUtc.Value.LocalDateTime:yyyy-MM-dd HH:mm}");
            }
        }

        lines.Add(string.Empty);
        lines.Add("Permissões:");
        lines.Add("✓ Receber da RecceNotes");
        lines.Add("✓ Consultar e editar");
        // The save line uses the same Allows check that gates saving.
        lines.Add(Allows(snapshot, RecceLicensedAction.SaveProject) ? "✓ Guardar .recce" : "✕ Guardar .recce");
        lines.Add(string.Empty);
        lines.Add("Os seus dados permanecem preservados. A licença controla permissões, não apaga trabalho existente.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Example: rallyCount 1 with a per-rally count of 3 is over the limit, rallyCount 2 is over
    /// regardless of counts, and one rally with an empty dictionary is not.
    /// </summary>
    internal static bool IsDemoProjectOverLimit(int rallyCount, IReadOnlyDictionary<string, int> classificationsByRally)
    {
        if (rallyCount > DemoMaxRallies)
        {
            return true;
        }

        return classificationsByRally.Values.Any(count => count > DemoMaxClassificationsPerRally);
    }

    internal static string BuildDemoLimitWarning(int rallyCount, IReadOnlyDictionary<string, int> classificationsByRally)
    {
        // Max throws on an empty sequence, so an empty dictionary reports 0.
        var maxClassifications = classificationsByRally.Count == 0 ? 0 : classificationsByRally.Values.Max();
        return "O ficheiro carregado excede os limites do modo Demo.\n\n" +
               $"Limite Demo: {DemoMaxRallies} rally e {DemoMaxClassificationsPerRally} classificativas por rally.\n" +
               $"Ficheiro actual: {rallyCount} rally(s), máximo de {maxClassifications} classificativa(s) num rally.\n\n" +
               "O RecceEditor não removeu nem ocultou dados. Pode consultar e editar, mas guardar continua bloqueado em Demo.";
    }

    /// <summary>
    /// Checks run in order: paid plan, device not denied, expiry not passed, then state. Active
    /// passes at once; offline_grace passes only while OfflineGraceUntilUtc is set and not earlier
    /// than now; any other state is refused.
    /// </summary>
    private static bool AllowsPaidOperation(RecceLicenseSnapshot snapshot)
    {
        if (!snapshot.IsPaidPack)
        {
            return false;
        }

        if (IsDeviceExplicitlyDenied(snapshot.DeviceStatus))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        // A null expiry means there is no expiry limit.
        if (snapshot.ExpiresAtUtc is not null && snapshot.ExpiresAtUtc.Value < now)
        {
            return false;
        }

        if (string.Equals(snapshot.State, "active", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(snapshot.State, "offline_grace", StringComparison.OrdinalIgnoreCase))
        {
            return snapshot.OfflineGraceUntilUtc is not null && snapshot.OfflineGraceUntilUtc.Value >= now;
        }

        return false;
    }

    /// <summary>
    /// Null or unknown statuses are not denied; pending is treated the same as blocked.
    /// </summary>
    internal static bool IsDeviceExplicitlyDenied(string? deviceStatus)
    {
        return string.Equals(deviceStatus, "blocked", StringComparison.OrdinalIgnoreCase)
               || string.Equals(deviceStatus, "revoked", StringComparison.OrdinalIgnoreCase)
               || string.Equals(deviceStatus, "limit_exceeded", StringComparison.OrdinalIgnoreCase)
               || string.Equals(deviceStatus, "pending", StringComparison.OrdinalIgnoreCase);
    }

    private static string HumanizePlan(string? plan)
    {
        // Known plans get fixed capitalisation; anything else is shown trimmed, or as a dash when
        // blank.
        return (plan ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "team" => "Team",
            "event" => "Event",
            "demo" => "Demo",
            _ => Normalize(plan)
        };
    }

    private static string HumanizeState(string? state)
    {
        // Unknown states are shown as given, trimmed, or as a dash when blank.
        return (state ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "active" => "Licença activa",
            "offline_grace" => "Tolerância offline",
            "expired" => "Licença expirada",
            "suspended" => "Licença suspensa",
            "invalid" => "Licença inválida",
            _ => Normalize(state)
        };
    }

    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    /// <summary>
    /// Shows the first and last four characters around an ellipsis, so RN-TEAM-ABCD-EF becomes
    /// RN-T…D-EF; keys of eight characters or fewer are returned whole.
    /// </summary>
    private static string MaskLicenseKey(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return "—";
        }

        var normalized = licenseKey.Trim();
        if (normalized.Length <= 8)
        {
            return normalized;
        }

        return $"{normalized[..4]}…{normalized[^4..]}";
    }

    /// <summary>
    /// Trims the id and cuts it to its first twelve characters plus an ellipsis; blank ids show a
    /// dash.
    /// </summary>
    internal static string ShortDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return "—";
        }

        var normalized = deviceId.Trim();
        return normalized.Length <= 12 ? normalized : normalized[..12] + "…";
    }
}
