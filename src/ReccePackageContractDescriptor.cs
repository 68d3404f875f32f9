namespace RecceNotesPcViewerEditor;

/// <summary>
/// What ReccePackageContractService found in a package: its contract, how its state is taken on
/// import, and the warnings to show without failing the import.
/// </summary>
public sealed class ReccePackageContractDescriptor
{
    public ReccePackageContractDescriptor(
        ReccePackageContractKind kind,
        RecceProjectImportStateMode importStateMode,
        IReadOnlyList<string> warnings)
    {
        Kind = kind;
        ImportStateMode = importStateMode;
        Warnings = warnings ?? Array.Empty<string>();
    }

    public ReccePackageContractKind Kind { get; }

    public RecceProjectImportStateMode ImportStateMode { get; }

    public IReadOnlyList<string> Warnings { get; }

    /// <summary>The versioned contracts carry the event_data events/classifications model.</summary>
    public bool UsesCanonicalEventModel => Kind != ReccePackageContractKind.LegacyEditor;
}
