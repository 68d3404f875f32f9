/*
 * Reads typed values from JSON object properties leniently and writes decimal numbers back in
 * compact form. Each getter returns the fallback or null for a missing object or property.
 * Otherwise it tries a direct typed read, then looser conversions and invariant-culture parsing of
 * the node's text, so a string such as "12.5" still reads as a number. GetOrCreateObject returns
 * the child object, creating and attaching an empty one when the property is missing or is not an
 * object.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal static class JsonNodeValueService
{
    internal static JsonObject GetOrCreateObject(JsonObject parent, string propertyName)
    {
        var existing = parent[propertyName] as JsonObject;
        if (existing is not null)
        {
            return existing;
        }

        var created = new JsonObject();
        // A property holding a non-object value, such as a string, is overwritten here.
        parent[propertyName] = created;
        return created;
    }

    internal static string GetString(JsonObject? obj, string propertyName, string fallback = "")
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
            // Non-string nodes fall into the catch and return their raw JSON text, so the number 5
            // yields "5" and an object yields its serialized form.
            return node.GetValue<string>() ?? fallback;
        }
        catch
        {
            return node.ToJsonString();
        }
    }

    internal static int GetInt(JsonObject? obj, string propertyName, int fallback = 0)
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
            return node.GetValue<int>();
        }
        catch
        {
            try
            {
                // A fractional number rounds half away from zero, so 2.5 becomes 3 and -2.5
                // becomes -3.
                return (int)Math.Round(node.GetValue<double>(), MidpointRounding.AwayFromZero);
            }
            catch
            {
                // The last attempt parses the node's text, covering numeric strings such as "7" or
                // "7.5".
                var text = node.ToString();
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
                {
                    return parsedInt;
                }
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble))
                {
                    return (int)Math.Round(parsedDouble, MidpointRounding.AwayFromZero);
                }
                return fallback;
            }
        }
    }

    internal static double? GetDouble(JsonObject? obj, string propertyName)
    {
        if (obj is null)
        {
            return null;
        }

        var node = obj[propertyName];
        if (node is null)
        {
            return null;
        }

        try
        {
            return node.GetValue<double>();
        }
        catch
        {
            return double.TryParse(node.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }
    }

    internal static decimal? GetDecimal(JsonObject? obj, string propertyName)
    {
        if (obj is null)
        {
            return null;
        }

        var node = obj[propertyName];
        if (node is null)
        {
            return null;
        }

        try
        {
            return node.GetValue<decimal>();
        }
        catch
        {
            try
            {
                var value = node.GetValue<double>();
                // NaN and infinities have no decimal form, so they read as null.
                return double.IsNaN(value) || double.IsInfinity(value) ? null : (decimal)value;
            }
            catch
            {
                return decimal.TryParse(node.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            }
        }
    }

    internal static JsonNode CreateNumberNode(decimal value)
    {
        // Negative values are written as zero.
        if (value < 0m)
        {
            value = 0m;
        }

        // Whole values are stored as int or long, so 12.00m is written as 12 rather than keeping
        // its decimal scale; fractional values and larger values stay decimal.
        if (decimal.Truncate(value) == value)
        {
            if (value <= int.MaxValue)
            {
                return JsonValue.Create((int)value)!;
            }

            if (value <= long.MaxValue)
            {
                return JsonValue.Create((long)value)!;
            }
        }

        return JsonValue.Create(value)!;
    }
}
