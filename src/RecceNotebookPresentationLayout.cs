/*
 * Builds, holds and serializes the per-element placement, style and column settings for notebook
 * entries. Parse turns a JSON layout into a layout, using the built-in Classic entries whenever
 * the JSON has no element objects. It also uses them for any element it lacks, and for each field
 * that is missing or unreadable inside an element. Parse clamps numeric fields to fixed ranges.
 * ToJson writes the same keys back in a shape Parse reads. The private readers share one rule:
 * keys match case-insensitively, and a value of the wrong type yields the caller's fallback
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Immutable once built: the items, gap scale, profile flag and label are fixed by the constructor.
/// </summary>
public sealed class RecceNotebookPresentationLayout
{
    public RecceNotebookPresentationLayout(
        IReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem> items,
        double columnGapScale,
        bool isProfileLayout,
        string sourceLabel)
    {
        // Copying into a new Dictionary before wrapping means later changes to the caller's
        // dictionary do not show through Items.
        Items = new ReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem>(new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>(items));
        // Out-of-range gap scales are pulled into range rather than rejected, e.g. 3.0 becomes 2.5
        // and 0.1 becomes 0.25.
        ColumnGapScale = Math.Clamp(columnGapScale, 0.25, 2.5);
        IsProfileLayout = isProfileLayout;
        SourceLabel = sourceLabel;
    }

    public IReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem> Items { get; }
    public double ColumnGapScale { get; }
    public bool IsProfileLayout { get; }
    public string SourceLabel { get; }
    /// <summary>
    /// Requires a Distance entry in Items; the indexer throws KeyNotFoundException otherwise. Parse
    /// fills an entry for every enum value, so layouts it returns have one.
    /// </summary>
    public bool DistanceOnPreviousLine => Items[RecceNotebookElement.Distance].DistanceOnPreviousLine;

    /// <summary>
    /// Serves both as the Classic layout and as the per-element, per-field fallback source inside
    /// Parse. Distance sits in column 4 with its previous-line flag set.
    /// </summary>
    private static readonly IReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem> ClassicItems = new ReadOnlyDictionary<RecceNotebookElement, RecceNotebookTemplateItem>(new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>
    {
        [RecceNotebookElement.Start] = new RecceNotebookTemplateItem(0, RecceNotebookLane.Middle, 3.0875, Color.FromRgb(0xC6, 0x28, 0x28), true, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 0, 0, 4, 4, 0, 0.5, 0.75),
        [RecceNotebookElement.StartSymbol] = new RecceNotebookTemplateItem(1, RecceNotebookLane.Middle, 2.25, Color.FromRgb(0x22, 0x22, 0x22), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 1, 0, 4, 4, 0, 0.5, 0.55),
        [RecceNotebookElement.Finish] = new RecceNotebookTemplateItem(0, RecceNotebookLane.Middle, 3.0875, Color.FromRgb(0xC6, 0x28, 0x28), true, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 0, 0, 4, 4, 0, 0.5, 0.75),
        [RecceNotebookElement.FinishSymbol] = new RecceNotebookTemplateItem(1, RecceNotebookLane.Middle, 2.25, Color.FromRgb(0x22, 0x22, 0x22), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 1, 0, 4, 4, 0, 0.5, 0.55),
        [RecceNotebookElement.Distance] = new RecceNotebookTemplateItem(4, RecceNotebookLane.Middle, 3.0875, Color.FromRgb(0x19, 0x76, 0xD2), true, RecceNotebookHorizontalAlign.Start, true, RecceNotebookPlacementMode.Flow, 0, 0, 4, 4, 0, 0.5, 0.75),
        [RecceNotebookElement.Grade] = new RecceNotebookTemplateItem(0, RecceNotebookLane.Middle, 3.0875, Color.FromRgb(0xC6, 0x28, 0x28), true, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 1, 0, 4, 4, 0, 0.5, 0.75),
        [RecceNotebookElement.Suffix1] = new RecceNotebookTemplateItem(1, RecceNotebookLane.Middle, 1.925, Color.FromRgb(0xF5, 0x7C, 0x00), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 2, 0, 4, 4, 0, 0.5, 0.5),
        [RecceNotebookElement.Suffix2] = new RecceNotebookTemplateItem(2, RecceNotebookLane.Middle, 1.925, Color.FromRgb(0xF5, 0x7C, 0x00), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 3, 0, 4, 4, 0, 0.5, 0.5),
        [RecceNotebookElement.Suffix3] = new RecceNotebookTemplateItem(3, RecceNotebookLane.Middle, 1.925, Color.FromRgb(0xF5, 0x7C, 0x00), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 4, 0, 4, 4, 0, 0.5, 0.5),
        [RecceNotebookElement.AdditionalText] = new RecceNotebookTemplateItem(4, RecceNotebookLane.Bottom, 1.0, Color.FromRgb(0x55, 0x55, 0x55), false, RecceNotebookHorizontalAlign.Start, false, RecceNotebookPlacementMode.Flow, 5, 0, 4, 4, 0, 0.5, 0.3),
    });

    /// <summary>
    /// Not a profile layout, so IsProfileLayout is false here and true for layouts Parse builds
    /// from element objects.
    /// </summary>
    public static RecceNotebookPresentationLayout Classic { get; } = new(ClassicItems, 1.0, false, "Predefinição Clássico RecceNotes");

    /// <summary>
    /// A null input, or one with no recognizable element objects, returns the shared Classic
    /// instance rather than a new layout.
    /// </summary>
    internal static RecceNotebookPresentationLayout Parse(JsonObject? presentationLayout)
    {
        if (presentationLayout == null)
        {
            return Classic;
        }

        // Accept both a directly embedded layout object and one wrapped in a
        // "template" object.
        var template = FindObject(presentationLayout, "template") ?? presentationLayout;
        // A layout such as {"columnGapScale":1.5} with no element objects returns Classic, so its
        // gap scale is ignored.
        bool hasElementObjects = Enum.GetValues<RecceNotebookElement>()
            .Any(element => FindElementObject(template, element) != null);
        if (!hasElementObjects)
        {
            return Classic;
        }

        var items = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>();
        foreach (var element in Enum.GetValues<RecceNotebookElement>())
        {
            // Elements absent from the JSON keep their Classic item unchanged, including its
            // flags.
            var classic = ClassicItems[element];
            var source = FindElementObject(template, element);
            if (source == null)
            {
                items[element] = classic;
                continue;
            }

            int column = ReadInt(source, "column", classic.Column);
            // Distance is pinned to column 4 whatever the JSON says; other columns are clamped,
            // e.g. 7 becomes 4 and -2 becomes 0.
            int fixedColumn = element == RecceNotebookElement.Distance ? 4 : Math.Clamp(column, 0, 4);
            var lane = ParseEnum(ReadString(source, "lane"), classic.Lane);
            double scale = Math.Clamp(ReadDouble(source, "scale", classic.Scale), 0.35, 12.0);
            var color = ReadColor(source, "color", classic.Color);
            bool bold = ReadBool(source, "bold", classic.Bold);
            var align = ParseEnum(ReadString(source, "align"), classic.Align);
            // Only Distance can carry this flag. Its default comes from the raw column before
            // pinning: a Distance object with column 2 and no flag gets false, and one with column
            // 4 gets true.
            bool distOnPrev = element == RecceNotebookElement.Distance && ReadBool(source, "distanceOnPreviousLine", column >= 4);
            var placementMode = ParseEnum(ReadString(source, "placementMode"), classic.PlacementMode);
            // Order is taken as read, with no clamping.
            int order = ReadInt(source, "order", classic.Order);
            double verticalOffset = Math.Clamp(ReadDouble(source, "verticalOffset", classic.VerticalOffset), -1.0, 1.0);
            double spacingBefore = Math.Clamp(ReadDouble(source, "spacingBefore", classic.SpacingBefore), 0.0, 80.0);
            double spacingAfter = Math.Clamp(ReadDouble(source, "spacingAfter", classic.SpacingAfter), 0.0, 80.0);
            double anchorX = Math.Clamp(ReadDouble(source, "anchorX", classic.AnchorX), 0.0, 1.0);
            double anchorY = Math.Clamp(ReadDouble(source, "anchorY", classic.AnchorY), 0.0, 1.0);
            // A fallback of 0.5 applies if the Classic value is not positive; the result is kept
            // within 0.1 to 1.0.
            double scalePercent = Math.Clamp(
                ReadDouble(source, "scalePercent", classic.ScalePercent > 0 ? classic.ScalePercent : 0.5),
                0.1,
                1.0);
            items[element] = new RecceNotebookTemplateItem(
                fixedColumn,
                lane,
                scale,
                color,
                bold,
                align,
                distOnPrev,
                placementMode,
                order,
                verticalOffset,
                spacingBefore,
                spacingAfter,
                anchorX,
                anchorY,
                scalePercent);
        }

        // The gap scale is read from the outer object, not from the template wrapper; the
        // constructor clamps it.
        return new RecceNotebookPresentationLayout(
            items,
            ReadDouble(presentationLayout, "columnGapScale", 1.0),
            true,
            "Perfil local associado");
    }

    /// <summary>
    /// Element objects are keyed by enum name, which is the first alias FindElementObject tries,
    /// and the gap scale sits at top level where Parse reads it.
    /// </summary>
    internal JsonObject ToJson()
    {
        var template = new JsonObject();
        foreach (var item in Items)
        {
            // Packs the colour as ARGB in an int; any alpha of 128 or more makes it negative,
            // which ReadColor reverses through its unchecked uint conversion.
            int argb = (item.Value.Color.A << 24) | (item.Value.Color.R << 16) | (item.Value.Color.G << 8) | item.Value.Color.B;
            template[item.Key.ToString()] = new JsonObject
            {
                ["column"] = item.Value.Column,
                ["lane"] = item.Value.Lane.ToString(),
                ["scale"] = item.Value.Scale,
                ["color"] = argb,
                ["bold"] = item.Value.Bold,
                ["align"] = item.Value.Align.ToString(),
                ["distanceOnPreviousLine"] = item.Key == RecceNotebookElement.Distance && item.Value.DistanceOnPreviousLine,
                ["placementMode"] = item.Value.PlacementMode.ToString(),
                ["order"] = item.Value.Order,
                ["verticalOffset"] = item.Value.VerticalOffset,
                ["spacingBefore"] = item.Value.SpacingBefore,
                ["spacingAfter"] = item.Value.SpacingAfter,
                ["anchorX"] = item.Value.AnchorX,
                ["anchorY"] = item.Value.AnchorY,
                ["scalePercent"] = item.Value.ScalePercent,
            };
        }
        return new JsonObject
        {
            ["renderer"] = "ReccePresentationRenderer",
            ["template"] = template,
            ["columnGapScale"] = ColumnGapScale,
        };
    }

    /// <summary>
    /// When no key matches, FirstOrDefault yields a default pair whose Value is null; a match whose
    /// value is not an object also gives null.
    /// </summary>
    private static JsonObject? FindObject(JsonObject obj, string key) =>
        obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonObject;

    /// <summary>
    /// Aliases are tried in order and the first object found wins, so the enum name takes
    /// precedence over a short alias when both appear.
    /// </summary>
    private static JsonObject? FindElementObject(JsonObject template, RecceNotebookElement element)
    {
        // Tolerate both the editor names and their short alias names.
        string[] aliases = element switch
        {
            RecceNotebookElement.Grade => ["Grade", "AP"],
            RecceNotebookElement.Distance => ["Distance", "DT"],
            RecceNotebookElement.Suffix1 => ["Suffix1", "AA"],
            RecceNotebookElement.Suffix2 => ["Suffix2", "AB"],
            RecceNotebookElement.Suffix3 => ["Suffix3", "AC"],
            RecceNotebookElement.AdditionalText => ["AdditionalText", "Comments", "Text"],
            _ => [element.ToString()],
        };

        foreach (var alias in aliases)
        {
            var found = FindObject(template, alias);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Missing, non-string or null values give an empty string, which makes ParseEnum fall back.
    /// </summary>
    private static string ReadString(JsonObject obj, string key) =>
        (obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue)?.TryGetValue<string>(out var value) == true
            ? (value ?? string.Empty).Trim()
            : string.Empty;

    /// <summary>
    /// Tries int, then long, then double. A value that fits a long but not an int throws
    /// OverflowException from the checked cast. Doubles round to even at midpoints, so 2.6 gives 3
    /// and 2.5 gives 2.
    /// </summary>
    private static int ReadInt(JsonObject obj, string key, int fallback)
    {
        var value = obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
        if (value == null)
        {
            return fallback;
        }

        if (value.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        if (value.TryGetValue<long>(out var longValue))
        {
            return checked((int)longValue);
        }

        return value.TryGetValue<double>(out var doubleValue) ? (int)Math.Round(doubleValue) : fallback;
    }

    /// <summary>
    /// A non-finite double falls through to the decimal attempt, and if that fails too the fallback
    /// is returned.
    /// </summary>
    private static double ReadDouble(JsonObject obj, string key, double fallback)
    {
        var value = obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
        if (value == null)
        {
            return fallback;
        }

        if (value.TryGetValue<double>(out var doubleValue) && double.IsFinite(doubleValue))
        {
            return doubleValue;
        }

        return value.TryGetValue<decimal>(out var decimalValue) ? (double)decimalValue : fallback;
    }

    /// <summary>
    /// Accepts a JSON boolean or a string that bool.TryParse reads, such as "True" or "false";
    /// anything else returns the fallback.
    /// </summary>
    private static bool ReadBool(JsonObject obj, string key, bool fallback)
    {
        var value = obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
        if (value == null)
        {
            return fallback;
        }

        if (value.TryGetValue<bool>(out var boolValue))
        {
            return boolValue;
        }

        return value.TryGetValue<string>(out var stringValue) && bool.TryParse(stringValue, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Matching ignores case. Enum.TryParse also accepts numeric strings, so "1" parses even when
    /// no member has that value; an empty string returns the fallback.
    /// </summary>
    private static T ParseEnum<T>(string value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, true, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Accepts an integer ARGB value or a "#"-prefixed hex string. An alpha byte of zero is read as
    /// fully opaque, so "#FF0000" parses to 0x00FF0000 and yields opaque red.
    /// </summary>
    private static Color ReadColor(JsonObject obj, string key, Color fallback)
    {
        var value = obj.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
        if (value == null)
        {
            return fallback;
        }

        long argb;
        if (value.TryGetValue<int>(out var intColor))
        {
            // Going through uint keeps the bit pattern of a negative int, e.g. -1 becomes
            // 0xFFFFFFFF rather than a negative long.
            argb = unchecked((uint)intColor);
        }
        else if (value.TryGetValue<long>(out var longColor))
        {
            argb = longColor;
        }
        else if (value.TryGetValue<string>(out var text) &&
                 text?.StartsWith('#') == true &&
                 long.TryParse(text[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var parsedHex))
        {
            argb = parsedHex;
        }
        else
        {
            return fallback;
        }

        unchecked
        {
            // Only the low 32 bits of argb are used; anything above them is dropped by the uint
            // cast.
            var a = (byte)((uint)argb >> 24);
            if (a == 0)
            {
                a = 255;
            }
            return Color.FromArgb(a, (byte)((uint)argb >> 16), (byte)((uint)argb >> 8), (byte)argb);
        }
    }
}
