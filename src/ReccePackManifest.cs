/*
 * Holds the clear-text manifest of an encrypted Recce package. FromJson and ToJson convert it to
 * and from JSON using shared options. Validate checks the format, version, compression and
 * key-derivation fields before opening, and the helper methods decide the compression and which
 * secret opens the package. DecodeBase64 is shared with other callers, and each failure message
 * names the field path it was given.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The readable part of a .recce / .reccepack package: it is stored in clear beside the ciphertext,
/// so it can be read before the open code is asked for.
/// </summary>
public sealed class ReccePackManifest
{
    internal const string ManualCodeKeySource = "manual-code";
    internal const string QrTokenKeySource = "qr-token";
    /// <summary>
    /// Validate accepts iteration counts from 100,000 through 1,000,000, both ends included;
    /// anything outside that range is rejected.
    /// </summary>
    internal const int MinIterations = 100_000;
    internal const int MaxIterations = 1_000_000;

    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so Format maps to "format".
    /// Null values are dropped on write, so an absent tag or key source stays absent after a round
    /// trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public string Format { get; set; } = string.Empty;
    public int Version { get; set; }
    public string SchemaVersion { get; set; } = string.Empty;
    public ReccePackPayloadContract? PayloadContract { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string? Compression { get; set; }
    public ReccePackEncryption Encryption { get; set; } = new();
    public ReccePackSource? Source { get; set; }

    /// <summary>A manifest without a compression name means gzip.</summary>
    public string ResolveCompression()
        => string.IsNullOrWhiteSpace(Compression) ? "gzip" : Compression.Trim();

    /// <summary>Opens with the QR pairing secret of a RecceConnect session.</summary>
    public bool UsesQrToken()
        => (Encryption.KeySource ?? string.Empty).Contains(QrTokenKeySource, StringComparison.OrdinalIgnoreCase);

    /// <summary>A manifest that names no key source opens with the 6-digit code.</summary>
    public bool RequiresManualOpenCode()
        => string.IsNullOrWhiteSpace(Encryption.KeySource)
            || Encryption.KeySource.Contains(ManualCodeKeySource, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the shape that opening relies on; the contract rules of each package kind are checked
    /// by ReccePackageContractService.
    /// </summary>
    public void Validate()
    {
        // The format is trimmed and compared case-insensitively, so " RECCEPACK " passes.
        var format = (Format ?? string.Empty).Trim();
        if (!format.Equals("recce", StringComparison.OrdinalIgnoreCase)
            && !format.Equals("reccepack", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Manifesto Recce inválido: formato '{Format}' desconhecido.");
        }

        if (Version != 1)
        {
            throw new InvalidDataException($"Manifesto Recce inválido: versão {Version} não suportada.");
        }

        // The compression is resolved first, so a blank name passes as gzip while "zstd" is
        // rejected; the message quotes the raw value.
        if (!ResolveCompression().Equals("gzip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Manifesto Recce inválido: compressão '{Compression}' não suportada.");
        }

        // A JSON null for encryption replaces the default instance, and this check reports it.
        if (Encryption is null)
        {
            throw new InvalidDataException("Manifesto Recce inválido: falta encryption.");
        }

        if (Encryption.Iterations < MinIterations || Encryption.Iterations > MaxIterations)
        {
            throw new InvalidDataException("Manifesto Recce inválido: encryption.iterations fora do intervalo suportado.");
        }

        // The salt is only required to be at least 16 bytes. The nonce minimum rejects short
        // values, and the exact-length test after it rejects longer ones.
        DecodeBase64(Encryption.Salt, "encryption.salt", minimumBytes: 16);
        if (DecodeBase64(Encryption.Nonce, "encryption.nonce", minimumBytes: 12).Length != 12)
        {
            throw new InvalidDataException("Manifesto Recce inválido: encryption.nonce não tem 12 bytes.");
        }

        // A blank tag skips this check entirely; a present tag must decode to exactly TagBytes.
        if (!string.IsNullOrWhiteSpace(Encryption.Tag) && DecodeBase64(Encryption.Tag, "encryption.tag", minimumBytes: RecceProjectPackageOpenService.TagBytes).Length != RecceProjectPackageOpenService.TagBytes)
        {
            throw new InvalidDataException("Manifesto Recce inválido: encryption.tag não tem 16 bytes.");
        }
    }

    internal static byte[] DecodeBase64(string? value, string path, int minimumBytes)
    {
        try
        {
            // A null value decodes as an empty string to zero bytes, so it fails as too short
            // rather than as bad Base64 whenever minimumBytes is above zero. The too-short
            // exception is not a FormatException, so the catch below leaves it alone.
            var bytes = Convert.FromBase64String(value ?? string.Empty);
            return bytes.Length >= minimumBytes
                ? bytes
                : throw new InvalidDataException($"Pacote Recce inválido: {path} é demasiado curto.");
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException($"Pacote Recce inválido: {path} não é Base64 válido.", ex);
        }
    }

    internal static ReccePackManifest FromJson(JsonObject node)
    {
        try
        {
            // Property type mismatches raise JsonException, which is rethrown as
            // InvalidDataException like every other manifest error here.
            return node.Deserialize<ReccePackManifest>(JsonOptions)
                ?? throw new InvalidDataException("Manifesto Recce vazio.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Manifesto Recce ilegível.", ex);
        }
    }

    /// <summary>
    /// This uses the same options as FromJson, so a manifest that is read and written back keeps
    /// its camelCase names and leaves out null fields.
    /// </summary>
    internal JsonObject ToJson()
        => JsonSerializer.SerializeToNode(this, JsonOptions)!.AsObject();
}

public sealed class ReccePackPayloadContract
{
    public string Kind { get; set; } = string.Empty;
    public int Version { get; set; }
}

public sealed class ReccePackEncryption
{
    public string Salt { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    /// <summary>When absent, the tag is the last 16 bytes of the ciphertext.</summary>
    public string? Tag { get; set; }
    public int Iterations { get; set; }
    /// <summary>"manual-code", "qr-token" or both; absent means the manual code.</summary>
    public string? KeySource { get; set; }
}

public sealed class ReccePackSource
{
    public string App { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? Platform { get; set; }
}
