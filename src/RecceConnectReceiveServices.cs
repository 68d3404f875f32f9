using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor
{
    /// <summary>
    /// Supplies the addresses the receiver advertises and the label shown for a received pack.
    /// </summary>
    internal static class RecceConnectEndpointService
    {
        /// <summary>
        /// Keeps each local IPv4 candidate's address, drops blank ones and removes case-insensitive
        /// duplicates. The first occurrence of each address stays in candidate order.
        /// </summary>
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
            // The null-coalescing chain skips only nulls, so an empty or whitespace device name is
            // used as is. BuildSourceLabel in the import service skips blank names and trims.
            var displaySource = received.DeviceName ?? receivedName ?? fallbackBaseAddress;
            return "RecceNotes Android - " + displaySource;
        }
    }

    public static class RecceConnectImportService
    {
        /// <summary>
        /// Builds the same deduplicated host list as GetAdvertisedHosts. The session gets a null
        /// local address, so it advertises every candidate rather than one chosen address.
        /// </summary>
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
            // The pack must already carry a validated payload and manifest. The contract is then
            // worked out again from those two, so the import does not depend on the stored
            // contract alone.
            ArgumentNullException.ThrowIfNull(received);
            var validatedPayload = received.ValidatedPayload
                ?? throw new InvalidDataException("O pacote recebido não contém um payload previamente validado.");
            var validatedManifest = received.ValidatedManifest
                ?? throw new InvalidDataException("O pacote validado pelo RecceConnect não conserva o manifesto.");
            var validatedContract = ReccePackageContractService.ValidateAndDescribe(validatedManifest, validatedPayload);

            // Only the Kind is compared, and only when the pack kept a contract. A pack without
            // one is accepted with the newly derived contract.
            if (received.ValidatedContract is not null && received.ValidatedContract.Kind != validatedContract.Kind)
            {
                throw new InvalidDataException("O contrato validado pelo RecceConnect é contraditório.");
            }

            var validatedData = new RecceProjectPackageOpenResult(
                JsonNodeCloneService.CloneObject(validatedPayload),
                validatedManifest,
                validatedContract);
            var receivedName = RecceFileContract.NormalizeReceivedFileName(received.FileName);
            var sourceLabel = BuildSourceLabel(received.DeviceName, receivedName, fallbackBaseAddress);
            return new RecceConnectImportedProject(validatedData.Payload, receivedName, sourceLabel, validatedData.Manifest, validatedData.Contract);
        }

        /// <summary>
        /// Picks the first non-blank source and trims it. For example, device " Tablet " gives
        /// "Tablet". With a null device and file " a.json ", the result is "a.json". If both are
        /// blank, the fallback address is used untrimmed.
        /// </summary>
        private static string BuildSourceLabel(string? deviceName, string receivedName, string fallbackBaseAddress)
        {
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

    internal static class RecceConnectReceiverSessionService
    {
        /// <summary>
        /// A blank address means no session and returns null. A non-blank address is trimmed and
        /// must pass the private-IPv4 check, or this throws. The session then binds to that address
        /// and advertises only it, unlike CreateReceiverSession, which advertises every candidate.
        /// </summary>
        internal static RecceEditorReceiverSession? CreateSession(
            string? selectedAddress,
            Func<string, IReadOnlyList<string>, RecceEditorReceiverSession>? sessionFactory = null)
        {
            if (string.IsNullOrWhiteSpace(selectedAddress))
            {
                return null;
            }

            var canonicalAddress = selectedAddress.Trim();
            if (!RecceEditorReceiverSession.IsPrivateIpv4Literal(canonicalAddress))
            {
                throw new InvalidOperationException("O endereço escolhido não é um IPv4 LAN privado canónico.");
            }

            // The factory parameter lets a caller supply its own session builder. When none is
            // given, the session constructor is used directly.
            sessionFactory ??= (localIpAddress, advertisedHosts) =>
                new RecceEditorReceiverSession(localIpAddress, advertisedHosts);
            return sessionFactory(canonicalAddress, new[] { canonicalAddress });
        }
    }
}
