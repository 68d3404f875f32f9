using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    internal static class RecceAnnotationSlotMapper
    {
        /// <summary>
        /// Returns the text of annotation slot 1, 2 or 3 for a note, or an empty string when the
        /// slot has no source. Throws for any other slot number.
        /// </summary>
        internal static string ReadAnnotationValue(JsonObject note, int annotationIndex)
        {
            ArgumentNullException.ThrowIfNull(note);
            if (annotationIndex is < 1 or > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(annotationIndex));
            }

            var segments = note["segments"] as JsonArray;
            // An explicit mapping wins over position, so a suffix tagged for slot 3 is found even
            // when it is the first suffix in the array.
            var explicitSegment = FindExplicitSegment(segments, annotationIndex)?.Segment;
            if (explicitSegment is not null)
            {
                return JsonNodeValueService.GetString(explicitSegment, "value");
            }

            // Slot 1 never comes from an implicit suffix; without an explicit segment it falls
            // back to the note's manualSuffix.
            if (annotationIndex == 1)
            {
                return JsonNodeValueService.GetString(note, "manualSuffix");
            }

            var implicitSegment = FindImplicitSegment(segments, annotationIndex)?.Segment;
            return implicitSegment is null ? string.Empty : JsonNodeValueService.GetString(implicitSegment, "value");
        }

        internal static (int Index, JsonObject Segment)? FindExplicitSegment(JsonArray? segments, int annotationIndex)
        {
            if (segments is null)
            {
                return null;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                // Only segments whose role is "suffix", compared without regard to case, can carry
                // an annotation; other entries and non-object entries are skipped.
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
            // Only slots 2 and 3 have implicit positions; null segments or any other slot yield no
            // match.
            if (segments is null || annotationIndex is not (2 or 3))
            {
                return null;
            }

            // Implicit suffixes fill slots 2 and 3 in array order: slot 2 takes the first suffix
            // with no resolvable slot, slot 3 the second. Suffixes that map to any slot, even one
            // other than the one requested, are not counted.
            var implicitOrdinal = annotationIndex - 2;
            var seenImplicit = 0;
            for (var index = 0; index < segments.Count; index++)
            {
                if (segments[index] is not JsonObject segment ||
                    !JsonNodeValueService.GetString(segment, "role").Equals("suffix", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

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

        internal static int? GetSegmentAnnotationIndex(JsonObject segment)
        {
            // These keys are tried in order and the first one holding 1, 2 or 3 decides; a value
            // outside that range is ignored and the next key is tried.
            foreach (var key in new[] { "annotationIndex", "annotation", "annotationSlot", "annotationNumber" })
            {
                var value = GetSegmentInt(segment, key);
                if (value is 1 or 2 or 3)
                {
                    return value;
                }
            }

            // A bare suffixIndex is zero-based and counts only slots 2 and 3, so 0 maps to 2 and 1
            // maps to 3; 2 and 3 are taken as already one-based slot numbers.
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

            // Here 0 means slot 2 but 1 means slot 1, unlike suffixIndex above. Only the first of
            // these keys that holds 0 to 3 decides.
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

            // Separators are removed before matching, so "annotation_2", "Suffix-2" and "sufixo 2"
            // all map to 2. Matching is by substring, and the slot 1 checks run first, so any text
            // containing "suffix1" gives 1.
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
            if (!segment.TryGetPropertyValue(key, out var node) || node is null)
            {
                return null;
            }

            if (node is JsonValue value)
            {
                // Accepts both JSON numbers and numeric strings such as "2"; a fractional number
                // or any other node yields null.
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

    internal static class RecceConnectEndpointService
    {
        public static IReadOnlyList<string> GetAdvertisedHosts()
        {
            return RecceEditorReceiverSession.GetLocalIpv4Candidates()
                .Select(candidate => candidate.Address)
                .Where(address => !string.IsNullOrWhiteSpace(address))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string BuildReceivedSourceLabel(
            RecceEditorReceivedPack received,
            string receivedName,
            string fallbackBaseAddress)
        {
            // Falls through only on null, so an empty or whitespace device name still appears as
            // the source, unlike BuildSourceLabel in the import service.
            var displaySource = received.DeviceName ?? receivedName ?? fallbackBaseAddress;
            return "RecceNotes Android - " + displaySource;
        }
    }

    public static class RecceConnectImportService
    {
        public static RecceEditorReceiverSession CreateReceiverSession()
        {
            var advertisedHosts = RecceEditorReceiverSession.GetLocalIpv4Candidates()
                .Select(candidate => candidate.Address)
                .Where(address => !string.IsNullOrWhiteSpace(address))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new RecceEditorReceiverSession(null, advertisedHosts);
        }

        public static RecceConnectImportedProject OpenReceivedProject(
            RecceEditorReceivedPack received,
            string fallbackBaseAddress)
        {
            ArgumentNullException.ThrowIfNull(received);
            var validatedPayload = received.ValidatedPayload
                ?? throw new InvalidDataException("O pacote recebido não contém um payload previamente validado.");
            var validatedManifest = received.ValidatedManifest
                ?? throw new InvalidDataException("O pacote validado pelo RecceConnect não conserva o manifesto.");
            // The contract is checked again against the stored manifest and payload instead of
            // relying on the one attached to the package. A stored contract of a different kind
            // rejects the import.
            var validatedContract = ReccePackageContractService.ValidateAndDescribe(validatedManifest, validatedPayload);

            if (received.ValidatedContract is not null && received.ValidatedContract.Kind != validatedContract.Kind)
            {
                throw new InvalidDataException("O contrato validado pelo RecceConnect é contraditório.");
            }

            // The payload is cloned, so edits to the opened project do not change the payload held
            // in the received package.
            var validatedData = new RecceProjectPackageOpenResult(
                JsonNodeCloneService.CloneObject(validatedPayload),
                validatedManifest,
                validatedContract);
            var receivedName = RecceFileContract.NormalizeReceivedFileName(received.FileName);
            var sourceLabel = BuildSourceLabel(received.DeviceName, receivedName, fallbackBaseAddress);
            return new RecceConnectImportedProject(validatedData.Payload, receivedName, sourceLabel, validatedData.Manifest, validatedData.Contract);
        }

        private static string BuildSourceLabel(string? deviceName, string receivedName, string fallbackBaseAddress)
        {
            // Whitespace-only values are skipped, and the chosen device or file name is trimmed.
            // The fallback address is used as given.
            var displaySource = !string.IsNullOrWhiteSpace(deviceName)
                ? deviceName.Trim()
                : !string.IsNullOrWhiteSpace(receivedName)
                    ? receivedName.Trim()
                    : fallbackBaseAddress;
            return "RecceNotes Android - " + displaySource;
        }
    }

    internal static class RecceConnectReceiverAddressDecisionService
    {
        /// <summary>
        /// Returns null when there are no candidates. Returns the only candidate without asking.
        /// Otherwise it accepts the chooser's answer only when it exactly matches a candidate
        /// address, so a cancelled or unknown choice also gives null.
        /// </summary>
        internal static string? Select(
            IReadOnlyList<RecceEditorNetworkCandidate> candidates,
            Func<IReadOnlyList<RecceEditorNetworkCandidate>, string?> chooseWhenMultiple)
        {
            ArgumentNullException.ThrowIfNull(candidates);
            ArgumentNullException.ThrowIfNull(chooseWhenMultiple);

            if (candidates.Count == 0)
            {
                return null;
            }

            if (candidates.Count == 1)
            {
                return candidates[0].Address;
            }

            var selected = chooseWhenMultiple(candidates);
            return selected is not null
                && candidates.Any(candidate => string.Equals(candidate.Address, selected, StringComparison.Ordinal))
                ? selected
                : null;
        }
    }

    internal static class RecceConnectReceiverPlanService
    {
        internal static RecceEditorReceiverSession? CreateSession(
            string? selectedAddress,
            Func<string, IReadOnlyList<string>, RecceEditorReceiverSession>? sessionFactory = null)
        {
            // A blank selection, such as a cancelled choice, creates no session instead of
            // failing.
            if (string.IsNullOrWhiteSpace(selectedAddress))
            {
                return null;
            }

            // The trimmed address must pass the private IPv4 check, otherwise this throws. It
            // becomes both the listening address and the only advertised host, so the phone is
            // never offered another interface.
            var canonicalAddress = selectedAddress.Trim();
            if (!RecceEditorReceiverSession.IsPrivateIpv4Literal(canonicalAddress))
            {
                throw new InvalidOperationException("O endereço escolhido não é um IPv4 LAN privado canónico.");
            }

            sessionFactory ??= (localIpAddress, advertisedHosts) =>
                new RecceEditorReceiverSession(localIpAddress, advertisedHosts);
            return sessionFactory(canonicalAddress, new[] { canonicalAddress });
        }
    }
}
