/*
 * Resolves which JSON field holds each of a note's three annotation slots. Slot 1 comes from a
 * suffix segment tagged for it, else from "manualSuffix"; slots 2 and 3 come from a tagged suffix
 * segment, else from the untagged suffix segments taken in array order. GetSegmentAnnotationIndex
 * works out a segment's tag from several key spellings, and GetSegmentInt reads numbers or integer
 * strings. The find methods return the segment's array position along with the object, and
 * NoteRow.WriteAnnotation runs the same explicit-then-implicit search to write a slot in place.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceAnnotationSlotMapper
    {
        internal static string ReadAnnotationValue(JsonObject note, int annotationIndex)
        {
            ArgumentNullException.ThrowIfNull(note);
            // Any slot outside 1 to 3 throws, as does a null note.
            if (annotationIndex is < 1 or > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(annotationIndex));
            }

            var segments = note["segments"] as JsonArray;
            // A tagged segment wins over "manualSuffix" and over position.
            var explicitSegment = FindExplicitSegment(segments, annotationIndex)?.Segment;
            if (explicitSegment is not null)
            {
                return JsonNodeValueService.GetString(explicitSegment, "value");
            }

            // Slot 1 never falls back to untagged segments.
            if (annotationIndex == 1)
            {
                return JsonNodeValueService.GetString(note, "manualSuffix");
            }

            var implicitSegment = FindImplicitSegment(segments, annotationIndex)?.Segment;
            return implicitSegment is null ? string.Empty : JsonNodeValueService.GetString(implicitSegment, "value");
        }

        /// <summary>
        /// Returns the first suffix-role segment whose resolved tag equals the slot. The index
        /// counts every array entry, including skipped ones. A null array or no match gives null.
        /// </summary>
        internal static (int Index, JsonObject Segment)? FindExplicitSegment(JsonArray? segments, int annotationIndex)
        {
            if (segments is null)
            {
                return null;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                if (segments[index] is not JsonObject segment ||
                    !JsonNodeValueService.GetString(segment, "role").Equals("suffix", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var mapped = GetSegmentAnnotationIndex(segment);
                if (mapped == annotationIndex)
                {
                    return (index, segment);
                }
            }

            return null;
        }

        internal static (int Index, JsonObject Segment)? FindImplicitSegment(JsonArray? segments, int annotationIndex)
        {
            if (segments is null || annotationIndex is not (2 or 3))
            {
                return null;
            }

            // Untagged suffix segments are counted in order: the first fills slot 2 and the second
            // fills slot 3. For example, with untagged suffix segments at positions 1 and 4, slot
            // 3 has ordinal 1 and resolves to position 4.
            var implicitOrdinal = annotationIndex - 2;
            var seenImplicit = 0;
            for (var index = 0; index < segments.Count; index++)
            {
                if (segments[index] is not JsonObject segment ||
                    !JsonNodeValueService.GetString(segment, "role").Equals("suffix", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Tagged segments, even those for slot 1, are left out of the count.
                if (GetSegmentAnnotationIndex(segment) is not null)
                {
                    continue;
                }

                if (seenImplicit == implicitOrdinal)
                {
                    return (index, segment);
                }

                seenImplicit++;
            }

            return null;
        }

        /// <summary>
        /// Checks sources in a fixed order and returns the first that yields a slot: explicit slot
        /// keys, then suffixIndex, then suffixSlot and suffixPosition, then name-like text keys.
        /// Gives null when none does.
        /// </summary>
        internal static int? GetSegmentAnnotationIndex(JsonObject segment)
        {
            foreach (var key in new[] { "annotationIndex", "annotation", "annotationSlot", "annotationNumber" })
            {
                var value = GetSegmentInt(segment, key);
                if (value is 1 or 2 or 3)
                {
                    return value;
                }
            }

            // suffixIndex 0 and 1 give slots 2 and 3, while 2 and 3 are taken as the slot itself,
            // so 1 gives 3 and 2 gives 2.
            var suffixIndex = GetSegmentInt(segment, "suffixIndex");
            if (suffixIndex == 0)
            {
                return 2;
            }

            if (suffixIndex == 1)
            {
                return 3;
            }

            if (suffixIndex is 2 or 3)
            {
                return suffixIndex;
            }

            // Here 1 to 3 is the slot and 0 gives slot 2; any other value falls through to the
            // next key.
            foreach (var key in new[] { "suffixSlot", "suffixPosition" })
            {
                var value = GetSegmentInt(segment, key);
                if (value is 1 or 2 or 3)
                {
                    return value;
                }

                if (value == 0)
                {
                    return 2;
                }
            }

            // Underscores, hyphens and spaces are removed before a case-insensitive substring
            // test, so "Sufixo_3" becomes "Sufixo3" and gives 3. Slot 1 is tested first, and a
            // non-blank value with no match moves on to the next key.
            foreach (var key in new[] { "field", "key", "name", "id", "target", "slot" })
            {
                var raw = JsonNodeValueService.GetString(segment, key)
                    .Replace("_", "", StringComparison.Ordinal)
                    .Replace("-", "", StringComparison.Ordinal)
                    .Replace(" ", "", StringComparison.Ordinal);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                if (raw.Contains("annotation1", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("anotacao1", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("suffix1", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("sufixo1", StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }

                if (raw.Contains("annotation2", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("anotacao2", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("suffix2", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("sufixo2", StringComparison.OrdinalIgnoreCase))
                {
                    return 2;
                }

                if (raw.Contains("annotation3", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("anotacao3", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("suffix3", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("sufixo3", StringComparison.OrdinalIgnoreCase))
                {
                    return 3;
                }
            }

            return null;
        }

        internal static int? GetSegmentInt(JsonObject segment, string key)
        {
            // A missing or null property gives null. A JSON integer, or a string parsed as an
            // invariant integer, gives its value; anything else gives null.
            if (!segment.TryGetPropertyValue(key, out var node) || node is null)
            {
                return null;
            }

            if (node is JsonValue value)
            {
                if (value.TryGetValue(out int intValue))
                {
                    return intValue;
                }

                if (value.TryGetValue(out string? stringValue) &&
                    int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                {
                    return intValue;
                }
            }

            return null;
        }
    }
}
