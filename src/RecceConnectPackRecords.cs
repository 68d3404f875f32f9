/*
 * Two immutable records: a package received from a device with its validated payload, manifest and
 * contract, and an imported project with its payload, names, manifest and contract.
 */
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

public sealed record RecceEditorReceivedPack(
    byte[] PackageBytes,
    string DeviceName,
    string FileName,
    JsonObject ValidatedPayload,
    ReccePackManifest ValidatedManifest,
    ReccePackageContractDescriptor ValidatedContract);

public sealed record RecceConnectImportedProject(
    JsonObject Payload,
    string ReceivedName,
    string SourceLabel,
    ReccePackManifest Manifest,
    ReccePackageContractDescriptor Contract);
