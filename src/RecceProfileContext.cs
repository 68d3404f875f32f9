/*
 * Holds one settings profile in a fixed, normalized form: direction labels, distance step, grade
 * rules, symbols, quick buttons and a presentation layout. FromJson checks a
 * reccenotes.settingsProfile document and looks for each piece in several places, then passes the
 * raw values to the constructor, which trims text and fills in defaults. ResolveGradeFromAngle and
 * ResolveSymbolLabel look values up in that state, and ToDisplayText summarizes it.
 * ToSettingsProfileJson writes the state back under the same keys FromJson reads.
 * BuildDrawingPathData and its helpers turn several drawing encodings into one path string made of
 * M and L commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Immutable after construction: every property is get-only, and the collections are copied in the
/// constructor.
/// </summary>
public sealed class RecceProfileContext
{
    /// <summary>
    /// Blank or whitespace-only text falls back to a default, and other text is trimmed. The
    /// distance step is at least 1, so 0 or -5 becomes 1. Grade rules and quick buttons are copied
    /// with ToList, so later changes to the caller's lists do not show here.
    /// </summary>
    public RecceProfileContext(string profileName, string leftLabel, string rightLabel, int distanceIncrementMeters, string straightIndicatorText, string startLabelText, string endLabelText, IReadOnlyList<RecceGradeRule> gradeRules, IReadOnlyDictionary<string, RecceSymbolDefinition> symbols, IReadOnlyList<RecceQuickButton> quickButtons, RecceNotebookPresentationLayout? presentationLayout = null)
    {
        ProfileName = string.IsNullOrWhiteSpace(profileName) ? "Perfil RecceNotes" : profileName.Trim();
        LeftLabel = string.IsNullOrWhiteSpace(leftLabel) ? "L" : leftLabel.Trim();
        RightLabel = string.IsNullOrWhiteSpace(rightLabel) ? "R" : rightLabel.Trim();
        DistanceIncrementMeters = Math.Max(1, distanceIncrementMeters);
        StraightIndicatorText = string.IsNullOrWhiteSpace(straightIndicatorText) ? "↑" : straightIndicatorText.Trim();
        StartLabelText = string.IsNullOrWhiteSpace(startLabelText) ? "START" : startLabelText.Trim();
        EndLabelText = string.IsNullOrWhiteSpace(endLabelText) ? "END" : endLabelText.Trim();
        GradeRules = gradeRules.Count > 0 ? gradeRules.ToList() : Array.Empty<RecceGradeRule>();
        // Symbols are re-keyed with a case-insensitive comparer, so lookups such as
        // ResolveSymbolLabel match "Kink" and "kink" alike, whatever comparer the caller's
        // dictionary used.
        Symbols = symbols.Count > 0
            ? new Dictionary<string, RecceSymbolDefinition>(symbols, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase);
        QuickButtons = quickButtons.Count > 0 ? quickButtons.ToList() : Array.Empty<RecceQuickButton>();
        PresentationLayout = presentationLayout ?? RecceNotebookPresentationLayout.Classic;
    }

    public string ProfileName { get; }
    public string LeftLabel { get; }
    public string RightLabel { get; }
    public int DistanceIncrementMeters { get; }
    public string StraightIndicatorText { get; }
    public string StartLabelText { get; }
    public string EndLabelText { get; }
    public IReadOnlyList<RecceGradeRule> GradeRules { get; }
    public IReadOnlyDictionary<string, RecceSymbolDefinition> Symbols { get; }
    public IReadOnlyList<RecceQuickButton> QuickButtons { get; }
    public RecceNotebookPresentationLayout PresentationLayout { get; }
    /// <summary>
    /// These four members are computed on every access and are not cached.
    /// </summary>
    public int SymbolCount => Symbols.Count;
    public int DrawingSymbolCount => Symbols.Values.Count(s => s.HasDrawing);
    public int QuickButtonCount => QuickButtons.Count;
    /// <summary>
    /// Rules with blank names are left out here, although ToDisplayText still includes them.
    /// </summary>
    public IReadOnlyList<string> GradeNames => GradeRules.Select(g => g.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

    /// <summary>
    /// The sign of the angle is ignored, so -12 and 12 resolve the same way. Rules are tested in
    /// list order with inclusive bounds, and the first match wins. With A[0,10] and B[10,20], an
    /// angle of -10 gives abs 10 and resolves to A. A matched rule name is returned as stored; only
    /// the fallback is trimmed, and a null fallback yields an empty string.
    /// </summary>
    public string ResolveGradeFromAngle(double? capturedAngle, string? fallbackGrade)
    {
        if (!capturedAngle.HasValue || GradeRules.Count == 0)
            return (fallbackGrade ?? string.Empty).Trim();

        var abs = Math.Abs(capturedAngle.Value);
        // An angle within 0.0001 of zero counts as no captured angle and takes the fallback.
        if (abs <= 0.0001)
            return (fallbackGrade ?? string.Empty).Trim();

        foreach (var rule in GradeRules)
        {
            if (abs >= rule.Min && abs <= rule.Max)
                return rule.Name;
        }

        return (fallbackGrade ?? string.Empty).Trim();
    }

    /// <summary>
    /// Returns the symbol's display label when the trimmed id is known. An unknown id is returned
    /// trimmed, so the caller gets the id itself rather than an empty string.
    /// </summary>
    public string ResolveSymbolLabel(string? symbolId)
    {
        if (string.IsNullOrWhiteSpace(symbolId))
            return string.Empty;

        return Symbols.TryGetValue(symbolId.Trim(), out var symbol) ? symbol.DisplayLabel : symbolId.Trim();
    }

    /// <summary>
    /// Throws InvalidDataException when the format marker differs (compared case-insensitively) or
    /// the profile block is missing. When includeRootLevelSymbolLibraries is false, symbols are
    /// read only from inside the profile block.
    /// </summary>
    public static RecceProfileContext FromJson(JsonObject root, bool includeRootLevelSymbolLibraries = true)
    {
        if (!JsonNodeValueService.GetString(root, "format", "").Equals("reccenotes.settingsProfile", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O ficheiro não tem formato reccenotes.settingsProfile.");

        var profile = root["profile"] as JsonObject
            ?? throw new InvalidDataException("O JSON não contém o bloco 'profile'.");

        // The first object in profile.noteStyles is used, else the first in the root styles array.
        // An empty object is the last resort, so the label reads below fall back to "L" and "R".
        var style = FirstObject(profile["noteStyles"] as JsonArray) ?? FirstObject(root["styles"] as JsonArray) ?? new JsonObject();
        var settings = root["settings"] as JsonObject;
        var distance = profile["distanceAndSpeed"] as JsonObject;
        var startEnd = profile["startEnd"] as JsonObject;
        var capture = profile["capturePreferences"] as JsonObject;
        var library = profile["library"] as JsonObject;
        var rootLibrary = includeRootLevelSymbolLibraries ? root["library"] as JsonObject : null;
        var symbolLibrary = includeRootLevelSymbolLibraries ? root["symbolLibrary"] as JsonObject : null;

        var grades = new List<RecceGradeRule>();
        // Grades come from profile.grades and fall back to the style's points array. Entries that
        // are not objects, or have blank names, are skipped.
        var gradesNode = profile["grades"] as JsonArray ?? style["points"] as JsonArray;
        if (gradesNode is not null)
        {
            foreach (var node in gradesNode.OfType<JsonObject>())
            {
                var name = JsonNodeValueService.GetString(node, "name", "");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var min = JsonNodeValueService.GetDouble(node, "min") ?? 0;
                // A missing min reads as 0, and a missing max copies min, giving a single-value
                // rule. For example, min 5 with no max becomes [5,5].
                var max = JsonNodeValueService.GetDouble(node, "max") ?? min;
                grades.Add(new RecceGradeRule(name, min, max));
            }
        }

        // Call order decides conflicts: AddSymbolDefinition keeps the first definition for an id
        // unless a later one adds a drawing. Profile-level sources therefore win over the
        // root-level libraries read afterwards.
        var symbols = new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase);
        AddSymbols(symbols, library?["symbols"]);
        AddSymbols(symbols, library?["items"]);
        AddSymbols(symbols, library?["baseSymbols"]);
        AddSymbols(symbols, library?["customSymbols"]);
        AddSymbols(symbols, profile["symbols"]);
        if (includeRootLevelSymbolLibraries)
        {
            AddSymbols(symbols, rootLibrary?["symbols"]);
            AddSymbols(symbols, rootLibrary?["items"]);
            AddSymbols(symbols, symbolLibrary?["items"]);
            AddSymbols(symbols, symbolLibrary?["symbols"]);
        }

        var buttons = new List<RecceQuickButton>();
        // Profile buttons are read before the root presetButtons, and ids already taken are
        // skipped. The paged layout is read only when both sources gave no buttons.
        AddQuickButtons(buttons, profile["quickButtons"] as JsonArray);
        AddQuickButtons(buttons, root["presetButtons"] as JsonArray);
        if (buttons.Count == 0)
        {
            if (profile["quickButtonPages"] is JsonArray pages)
                foreach (var page in pages.OfType<JsonObject>())
                    AddQuickButtons(buttons, page["buttons"] as JsonArray);
        }

        // The distance step is read from distanceAndSpeed, else from settings, else from an empty
        // object, which yields 1. The straight indicator is read from capturePreferences or
        // settings; its default is settings.straightDisplayToken, then "↑". The layout block is
        // taken from the profile first and the root second.
        return new RecceProfileContext(
            JsonNodeValueService.GetString(profile, "profileName", "Perfil RecceNotes"),
            JsonNodeValueService.GetString(style, "leftLabel", "L"),
            JsonNodeValueService.GetString(style, "rightLabel", "R"),
            JsonNodeValueService.GetInt(distance ?? settings ?? new JsonObject(), "distanceIncrementMeters", 1),
            JsonNodeValueService.GetString(capture ?? settings, "straightIndicatorText", JsonNodeValueService.GetString(settings, "straightDisplayToken", "↑")),
            JsonNodeValueService.GetString(startEnd ?? settings, "startLabelText", "START"),
            JsonNodeValueService.GetString(startEnd ?? settings, "endLabelText", "END"),
            grades,
            symbols,
            buttons,
            RecceNotebookPresentationLayout.Parse(profile["presentationLayout"] as JsonObject ?? root["presentationLayout"] as JsonObject));
    }

    /// <summary>
    /// Buttons are listed in slot order, and only the first ten are named. A dash stands in for an
    /// empty list.
    /// </summary>
    public string ToDisplayText()
    {
        var gradeNames = GradeRules.Count > 0 ? string.Join(", ", GradeRules.Select(g => g.Name)) : "—";
        var buttonNames = QuickButtons.Count > 0 ? string.Join(", ", QuickButtons.OrderBy(b => b.Slot).Take(10).Select(b => b.Label)) : "—";
        return $"Perfil: {ProfileName}\nDirecção: {LeftLabel}/{RightLabel} · Recta: {StraightIndicatorText}\nIntervalo de distância: {DistanceIncrementMeters} m\nGraus: {gradeNames}\nSímbolos: {SymbolCount} · Desenhos: {DrawingSymbolCount} · Botões rápidos: {QuickButtonCount}\nBotões rápidos: {buttonNames}";
    }

    /// <summary>
    /// Output is written both inside the profile block and again at the root (styles,
    /// symbolLibrary.items, presetButtons), matching every place FromJson looks. The straight
    /// indicator goes under both keys FromJson reads. Symbols are sorted by display label and
    /// buttons by slot, so repeated exports of the same profile list items in the same order.
    /// </summary>
    public JsonObject ToSettingsProfileJson()
    {
        var style = new JsonObject { ["leftLabel"] = LeftLabel, ["rightLabel"] = RightLabel };
        var styles = new JsonArray { style };
        var distanceAndSpeed = new JsonObject
        {
            ["distanceIncrementMeters"] = DistanceIncrementMeters
        };
        var capturePreferences = new JsonObject
        {
            ["straightIndicatorText"] = StraightIndicatorText,
            ["straightDisplayToken"] = StraightIndicatorText
        };
        var startEnd = new JsonObject
        {
            ["startLabelText"] = StartLabelText,
            ["endLabelText"] = EndLabelText
        };
        var gradeRules = new JsonArray();
        foreach (var grade in GradeRules)
            gradeRules.Add(new JsonObject { ["name"] = grade.Name, ["min"] = grade.Min, ["max"] = grade.Max });

        var symbolArray = new JsonArray();
        foreach (var symbol in Symbols.Values.OrderBy(s => s.DisplayLabel, StringComparer.OrdinalIgnoreCase))
            symbolArray.Add(symbol.ToJsonSymbol());

        var buttonsArray = new JsonArray();
        foreach (var button in QuickButtons.OrderBy(b => b.Slot))
            buttonsArray.Add(button.ToJsonButton());

        var profile = new JsonObject
        {
            ["profileName"] = ProfileName,
            ["noteStyles"] = styles.DeepClone(),
            ["distanceAndSpeed"] = distanceAndSpeed,
            ["capturePreferences"] = capturePreferences,
            ["startEnd"] = startEnd,
            ["grades"] = gradeRules,
            ["library"] = new JsonObject { ["symbols"] = symbolArray },
            ["quickButtons"] = buttonsArray
        };
        profile["presentationLayout"] = PresentationLayout.ToJson();

        return new JsonObject
        {
            ["format"] = "reccenotes.settingsProfile",
            ["version"] = 1,
            ["source"] = "RecceEditor",
            ["exportedAtLocal"] = DateTimeOffset.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["profile"] = profile,
            ["styles"] = styles,
            ["symbolLibrary"] = new JsonObject { ["items"] = new JsonArray(Symbols.Values.OrderBy(s => s.DisplayLabel, StringComparer.OrdinalIgnoreCase).Select(s => s.ToJsonSymbol()).ToArray()) },
            ["presetButtons"] = new JsonArray(QuickButtons.OrderBy(b => b.Slot).Select(b => b.ToJsonButton()).ToArray())
        };
    }

    /// <summary>
    /// Skips entries that are not objects. Returns null when the array is null or holds no object.
    /// </summary>
    private static JsonObject? FirstObject(JsonArray? arr) => arr?.OfType<JsonObject>().FirstOrDefault();

    /// <summary>
    /// Walks a JSON subtree recursively. Arrays descend into each child. An object is first tried
    /// as a symbol, then its known container keys are searched, then any child object that itself
    /// parses as a symbol. One object can be reached by more than one route, and
    /// AddSymbolDefinition keeps duplicates down to one entry per id. Plain values are ignored.
    /// </summary>
    private static void AddSymbols(IDictionary<string, RecceSymbolDefinition> symbols, JsonNode? node)
    {
        if (node is null)
            return;

        if (node is JsonArray arr)
        {
            foreach (var child in arr)
                AddSymbols(symbols, child);
            return;
        }

        if (node is not JsonObject obj)
            return;

        var direct = RecceSymbolDefinition.FromJsonSymbol(obj);
        if (direct is not null && !string.IsNullOrWhiteSpace(direct.Id))
            AddSymbolDefinition(symbols, direct);

        foreach (var key in new[] { "items", "symbols", "baseSymbols", "customSymbols", "librarySymbols", "localSymbols", "presets", "library", "symbolLibrary" })
            AddSymbols(symbols, obj[key]);

        foreach (var prop in obj)
        {
            if (prop.Value is JsonObject childObj && RecceSymbolDefinition.FromJsonSymbol(childObj) is not null)
                AddSymbols(symbols, childObj);
        }
    }


    private static void HarvestSymbolsFromTree(IDictionary<string, RecceSymbolDefinition> symbols, JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var direct = RecceSymbolDefinition.FromJsonSymbol(obj);
            if (direct is not null)
                AddSymbolDefinition(symbols, direct);

            foreach (var prop in obj)
            {
                if (prop.Key.Contains("symbol", StringComparison.OrdinalIgnoreCase) ||
                   prop.Key.Contains("library", StringComparison.OrdinalIgnoreCase) ||
                   prop.Key.Contains("snapshot", StringComparison.OrdinalIgnoreCase) ||
                   prop.Key.Contains("drawing", StringComparison.OrdinalIgnoreCase))
                {
                    HarvestSymbolsFromTree(symbols, prop.Value);
                }
                else if (prop.Value is JsonArray arr && arr.OfType<JsonObject>().Any(item => RecceSymbolDefinition.FromJsonSymbol(item) is not null))
                {
                    HarvestSymbolsFromTree(symbols, prop.Value);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
                HarvestSymbolsFromTree(symbols, child);
        }
    }

    /// <summary>
    /// Symbols without an id are dropped. The first definition for an id is kept, except that a
    /// later one with a drawing replaces an earlier one without. If "kink" first arrives without a
    /// drawing and later with one, it is replaced; a later copy without a drawing changes nothing.
    /// Ids match case-insensitively when the dictionary was built that way, as in FromJson.
    /// </summary>
    private static void AddSymbolDefinition(IDictionary<string, RecceSymbolDefinition> symbols, RecceSymbolDefinition symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol.Id))
            return;

        if (!symbols.TryGetValue(symbol.Id, out var existing) || (!existing.HasDrawing && symbol.HasDrawing))
            symbols[symbol.Id] = symbol;
    }


    /// <summary>
    /// Returns an empty string when no path can be built.
    /// </summary>
    public static string BuildDrawingPathData(JsonNode? drawingNode)
    {
        if (drawingNode is null)
            return string.Empty;

        // Text that already starts with "M " is taken as ready-made path data. Text that looks
        // like JSON is parsed and handled as a node, and a parse failure gives an empty string.
        // Any other text is rejected.
        if (drawingNode is JsonValue && drawingNode.ToString() is { } stringValue)
        {
            var trimmed = stringValue.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return string.Empty;
            if (trimmed.StartsWith("M ", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("m ", StringComparison.OrdinalIgnoreCase))
                return trimmed;
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                try { return BuildDrawingPathData(JsonNode.Parse(trimmed)); } catch { return string.Empty; }
            }
            return string.Empty;
        }

        // A bare array is read twice: as a list of drawing elements and as a list of points. Both
        // results are joined with spaces.
        if (drawingNode is JsonArray arr)
        {
            var segments = new List<string>();
            AppendElementPaths(segments, arr);
            AppendPointPath(segments, arr);
            return string.Join(" ", segments.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        if (drawingNode is not JsonObject obj)
            return string.Empty;

        // On an object, the first non-blank explicit path among these keys wins. Next comes the
        // first nested container that yields a path. Only after that are element lists and point
        // lists gathered and joined.
        foreach (var key in new[] { "pathData", "svgPath", "path", "d" })
        {
            var direct = JsonNodeValueService.GetString(obj, key, "");
            if (!string.IsNullOrWhiteSpace(direct))
                return direct.Trim();
        }

        foreach (var key in new[] { "drawing", "data", "vector", "sketch", "shape" })
        {
            var nested = BuildDrawingPathData(obj[key]);
            if (!string.IsNullOrWhiteSpace(nested))
                return nested;
        }

        var segmentsList = new List<string>();
        AppendElementPaths(segmentsList, obj["elements"] as JsonArray);
        AppendElementPaths(segmentsList, obj["strokes"] as JsonArray);
        AppendElementPaths(segmentsList, obj["lines"] as JsonArray);
        AppendElementPaths(segmentsList, obj["segments"] as JsonArray);
        AppendElementPaths(segmentsList, obj["paths"] as JsonArray);
        AppendPointPath(segmentsList, obj["points"] as JsonArray);
        AppendPointPath(segmentsList, obj["strokePoints"] as JsonArray);
        return string.Join(" ", segmentsList.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Plain values are taken as path text, and nested arrays as point lists. An object with an
    /// explicit path contributes only that path. Otherwise it contributes the first nested
    /// container that yields a path, and also its points and strokePoints, because the break only
    /// leaves the key loop. An object with both a drawing and points therefore adds two segments.
    /// </summary>
    private static void AppendElementPaths(ICollection<string> paths, JsonArray? elements)
    {
        if (elements is null)
            return;

        foreach (var element in elements)
        {
            if (element is JsonValue)
            {
                var value = element.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    paths.Add(value);
                continue;
            }
            if (element is JsonArray arr)
            {
                AppendPointPath(paths, arr);
                continue;
            }
            if (element is not JsonObject obj)
                continue;

            // Nested defaults give the key priority pathData, then svgPath, then path, then d.
            var direct = JsonNodeValueService.GetString(obj, "pathData", JsonNodeValueService.GetString(obj, "svgPath", JsonNodeValueService.GetString(obj, "path", JsonNodeValueService.GetString(obj, "d", ""))));
            if (!string.IsNullOrWhiteSpace(direct))
            {
                paths.Add(direct.Trim());
                continue;
            }

            foreach (var key in new[] { "drawing", "data", "vector", "sketch", "shape" })
            {
                var nested = BuildDrawingPathData(obj[key]);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    paths.Add(nested);
                    break;
                }
            }

            AppendPointPath(paths, obj["points"] as JsonArray);
            AppendPointPath(paths, obj["strokePoints"] as JsonArray);
        }
    }

    /// <summary>
    /// Each array produces one path string: M for the first point, then L for each following point.
    /// Points missing either coordinate are skipped, and an array with no usable points adds
    /// nothing.
    /// </summary>
    private static void AppendPointPath(ICollection<string> paths, JsonArray? points)
    {
        if (points is null)
            return;

        var coords = new List<(double X, double Y)>();
        foreach (var point in points)
        {
            if (point is JsonObject o)
            {
                // Several alias keys are tried in turn for each coordinate. The first one that is
                // present is used.
                double? x = JsonNodeValueService.GetDouble(o, "x") ?? JsonNodeValueService.GetDouble(o, "px") ?? JsonNodeValueService.GetDouble(o, "nx") ?? JsonNodeValueService.GetDouble(o, "xNorm") ?? JsonNodeValueService.GetDouble(o, "xNormalized") ?? JsonNodeValueService.GetDouble(o, "xPercent");
                double? y = JsonNodeValueService.GetDouble(o, "y") ?? JsonNodeValueService.GetDouble(o, "py") ?? JsonNodeValueService.GetDouble(o, "ny") ?? JsonNodeValueService.GetDouble(o, "yNorm") ?? JsonNodeValueService.GetDouble(o, "yNormalized") ?? JsonNodeValueService.GetDouble(o, "yPercent");
                if (x.HasValue && y.HasValue)
                {
                    var xx = x.Value; var yy = y.Value;
                    // When both coordinates of an object point lie within [-1,1], both are scaled
                    // by 1000. For example, (0.25, 0.5) becomes "M 250 500", while (0.5, 3) is
                    // left as is because 3 is out of range. Points given as arrays are never
                    // scaled.
                    if (Math.Abs(xx) <= 1.0 && Math.Abs(yy) <= 1.0) { xx *= 1000.0; yy *= 1000.0; }
                    coords.Add((xx, yy));
                }
            }
            else if (point is JsonArray arr && arr.Count >= 2)
            {
                var x = TryReadDouble(arr[0]);
                var y = TryReadDouble(arr[1]);
                if (x.HasValue && y.HasValue)
                    coords.Add((x.Value, y.Value));
            }
        }
        if (coords.Count == 0)
            return;

        // Invariant culture with "0.###" writes a dot as the decimal separator and at most three
        // decimals. For example, 12.34567 becomes 12.346 and 40.0 becomes 40.
        var segments = new List<string> { $"M {coords[0].X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {coords[0].Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}" };
        for (int i = 1; i < coords.Count; i++)
            segments.Add($"L {coords[i].X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {coords[i].Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
        paths.Add(string.Join(" ", segments));
    }

    /// <summary>
    /// Reads numeric nodes directly. When that throws, for example on the string "3.5", it parses
    /// the text with invariant culture. Anything else gives null.
    /// </summary>
    private static double? TryReadDouble(JsonNode? node)
    {
        if (node is null)
            return null;
        try { return node.GetValue<double>(); }
        catch
        {
            return double.TryParse(node.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// The seen-id set starts from buttons already collected, so duplicates across calls are
    /// skipped as well as within one array. The match ignores case. Entries that are not objects,
    /// or have blank ids, are ignored.
    /// </summary>
    private static void AddQuickButtons(ICollection<RecceQuickButton> buttons, JsonArray? arr)
    {
        if (arr is null)
            return;
        var existingIds = new HashSet<string>(buttons.Select(b => b.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var node in arr.OfType<JsonObject>())
        {
            var id = JsonNodeValueService.GetString(node, "id", "");
            if (string.IsNullOrWhiteSpace(id) || existingIds.Contains(id))
                continue;
            // The label is taken from labelOverride, then label, then token, then the id itself.
            var label = JsonNodeValueService.GetString(node, "labelOverride", JsonNodeValueService.GetString(node, "label", JsonNodeValueService.GetString(node, "token", id)));
            var token = JsonNodeValueService.GetString(node, "token", "");
            var symbolId = JsonNodeValueService.GetString(node, "symbolId", "");
            // A missing slot defaults to one past the current count; a third button without a slot
            // gets 3. Slots are not checked for uniqueness, and callers order buttons by slot.
            var slot = JsonNodeValueService.GetInt(node, "slot", buttons.Count + 1);
            buttons.Add(new RecceQuickButton(id, slot, label, token, symbolId));
            existingIds.Add(id);
        }
    }

    /// <summary>
    /// Built once and shared. Its grade list is empty, so ResolveGradeFromAngle always returns the
    /// fallback grade, and ResolveSymbolLabel returns ids unchanged.
    /// </summary>
    public static RecceProfileContext Fallback { get; } = new(
        "Fallback interno", "L", "R", 1, "↑", "START", "END",
        Array.Empty<RecceGradeRule>(),
        new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase),
        Array.Empty<RecceQuickButton>());
}
