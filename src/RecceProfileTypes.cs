/*
 * Holds the immutable records for a recce profile and for the profile and rally pickers. Symbol
 * definitions are read from loosely keyed JSON objects through JsonNodeValueService, with their
 * path data built by RecceProfileContext. They are written back under several alias keys, and
 * quick buttons serialize the same way. A profile choice builds its list text from the counts on
 * the RecceProfileContext it wraps, and both choice types return DisplayName from ToString.
 */
namespace RecceNotesPcViewerEditor;

public sealed class RecceGradeRule
{
    public RecceGradeRule(string name, double min, double max)
    {
        Name = name.Trim();
        // Reversed bounds are swapped so Min never exceeds Max: (5, 2) becomes Min 2, Max 5.
        Min = Math.Min(min, max);
        Max = Math.Max(min, max);
    }

    public string Name { get; }
    public double Min { get; }
    public double Max { get; }
}

public sealed class RecceSymbolDefinition
{
    public RecceSymbolDefinition(string id, string abbreviation, string name, string fallbackText, string pathData)
    {
        Id = id;
        Abbreviation = abbreviation;
        Name = name;
        FallbackText = fallbackText;
        // Null path data becomes empty, which HasDrawing treats as having no drawing.
        PathData = pathData ?? string.Empty;
    }

    public static RecceSymbolDefinition? FromJsonSymbol(System.Text.Json.Nodes.JsonObject item)
    {
        // The inner lookups serve as defaults for the outer ones, so id wins over symbolId, then
        // key, then uuid. An object with no usable id yields null.
        string id = JsonNodeValueService.GetString(item, "id", JsonNodeValueService.GetString(item, "symbolId", JsonNodeValueService.GetString(item, "key", JsonNodeValueService.GetString(item, "uuid", ""))));
        if (string.IsNullOrWhiteSpace(id)) return null;
        // The abbreviation falls back through abbr, label, token, name and fallbackText, and ends
        // at the id.
        string abbreviation = JsonNodeValueService.GetString(item, "abbreviation", JsonNodeValueService.GetString(item, "abbr", JsonNodeValueService.GetString(item, "label", JsonNodeValueService.GetString(item, "token", JsonNodeValueService.GetString(item, "name", JsonNodeValueService.GetString(item, "fallbackText", id))))));
        string name = JsonNodeValueService.GetString(item, "name", JsonNodeValueService.GetString(item, "label", abbreviation));
        string fallback = JsonNodeValueService.GetString(item, "fallbackText", JsonNodeValueService.GetString(item, "fallback", abbreviation));
        string pathData = RecceProfileContext.BuildDrawingPathData(item);
        return new RecceSymbolDefinition(id, abbreviation, name, fallback, pathData);
    }

    public string Id { get; }
    public string Abbreviation { get; }
    public string Name { get; }
    public string FallbackText { get; }
    public string PathData { get; }
    public bool HasDrawing => !string.IsNullOrWhiteSpace(PathData);
    /// <summary>
    /// Picks the first non-blank of Abbreviation, Name and FallbackText, else Id.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Abbreviation) ? (string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(FallbackText) ? Id : FallbackText) : Name) : Abbreviation;

    public System.Text.Json.Nodes.JsonObject ToJsonSymbol()
    {
        // The id is written under both id and symbolId. The label is the derived DisplayLabel, not
        // a stored value, so FromJsonSymbol reads the same id back.
        var node = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = Id,
            ["symbolId"] = Id,
            ["abbreviation"] = Abbreviation,
            ["label"] = DisplayLabel,
            ["name"] = Name,
            ["fallbackText"] = FallbackText
        };
        // Path data is written both nested under drawing and at top level. Blank path data writes
        // neither key.
        if (!string.IsNullOrWhiteSpace(PathData))
        {
            node["drawing"] = new System.Text.Json.Nodes.JsonObject { ["pathData"] = PathData };
            node["pathData"] = PathData;
        }
        return node;
    }
}

public sealed class RecceQuickButton
{
    public RecceQuickButton(string id, int slot, string label, string token, string symbolId)
    {
        Id = id;
        Slot = slot;
        // A blank label falls back to the button id.
        Label = string.IsNullOrWhiteSpace(label) ? id : label;
        Token = token;
        SymbolId = symbolId;
    }

    public string Id { get; }
    public int Slot { get; }
    public string Label { get; }
    public string Token { get; }
    public string SymbolId { get; }

    public System.Text.Json.Nodes.JsonObject ToJsonButton() => new()
    {
        ["id"] = Id,
        ["slot"] = Slot,
        ["label"] = Label,
        ["token"] = Token,
        ["symbolId"] = SymbolId
    };
}

public sealed class RecceProfileChoice
{
    public RecceProfileChoice(string displayName, string sourceLabel, RecceProfileContext profile, string profileKey)
    {
        // A blank display name takes the profile's own name. The cleaned name also serves as
        // ProfileKey when no key is given.
        string cleanName = string.IsNullOrWhiteSpace(displayName) ? profile.ProfileName : displayName.Trim();
        BaseName = cleanName;
        SourceLabel = sourceLabel;
        Profile = profile;
        ProfileKey = string.IsNullOrWhiteSpace(profileKey) ? cleanName : profileKey.Trim();
        DisplayName = BuildDisplayName(cleanName, profile);
    }

    public string BaseName { get; }
    public string DisplayName { get; }
    public string SourceLabel { get; }
    public string ProfileKey { get; }
    public RecceProfileContext Profile { get; }
    public override string ToString() => DisplayName;

    private static string BuildDisplayName(string baseName, RecceProfileContext profile)
    {
        // Each count picks a singular or plural word. For example, 1 symbol, 3 buttons and 0 rules
        // give "Name · 1 símbolo · 3 botões · 0 graus".
        string symbols = profile.SymbolCount == 1 ? "1 símbolo" : $"{profile.SymbolCount} símbolos";
        string buttons = profile.QuickButtonCount == 1 ? "1 botão" : $"{profile.QuickButtonCount} botões";
        string grades = profile.GradeRules.Count == 1 ? "1 grau" : $"{profile.GradeRules.Count} graus";
        return $"{baseName} · {symbols} · {buttons} · {grades}";
    }

    /// <summary>
    /// A shared placeholder that wraps the fallback profile under the key fallback. Its names come
    /// from that profile's ProfileName.
    /// </summary>
    public static RecceProfileChoice Empty { get; } = new("", "", RecceProfileContext.Fallback, "fallback");
}

public sealed class RallyChoice
{
    public RallyChoice(string displayName, string rallyKey, int order = 0, System.Text.Json.Nodes.JsonObject? eventJson = null, bool isOrphan = false)
    {
        // A blank name gets a default label, and a blank key reuses the trimmed display name, so
        // RallyKey is never blank.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Rally sem nome" : displayName.Trim();
        RallyKey = string.IsNullOrWhiteSpace(rallyKey) ? DisplayName : rallyKey.Trim();
        Order = order;
        EventJson = eventJson;
        IsOrphan = isOrphan;
    }

    public string DisplayName { get; }
    public string RallyKey { get; }
    public int Order { get; }
    public System.Text.Json.Nodes.JsonObject? EventJson { get; }
    public bool IsOrphan { get; }
    public override string ToString() => DisplayName;
}
