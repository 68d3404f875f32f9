using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal sealed record RecceProjectPackageOpenResult(
    JsonObject Payload,
    ReccePackManifest Manifest,
    ReccePackageContractDescriptor Contract);

/// <summary>
/// Opens .recce / .reccepack packages. A package is a UTF-8 JSON container
/// {"manifest": {...}, "ciphertext": "&lt;Base64&gt;"}: the manifest is readable without a secret;
/// the ciphertext is AES-256-GCM of the gzip'd payload JSON, with the key derived by
/// PBKDF2-HMAC-SHA256 from the 6-digit open code or from the QR pairing secret text.
/// </summary>
internal static class RecceProjectPackageOpenService
{
    internal const int KeyBytes = 32;
    internal const int TagBytes = 16;

    public static ReccePackManifest ReadManifest(string path)
    {
        var manifest = ReadContainer(ReadPackageBytes(path)).Manifest;
        manifest.Validate();
        return manifest;
    }

    public static RecceProjectPackageOpenResult OpenEncryptedRecceProject(string path, string code)
    {
        var digits = ManualOpenCodeService.NormalizeDigits(code);
        if (digits.Length != 6)
        {
            throw new InvalidDataException("O código de abertura deve ter 6 dígitos.");
        }

        return Open(ReadPackageBytes(path), digits);
    }

    /// <summary>A package received by RecceConnect, opened with the session's QR pairing secret.</summary>
    public static RecceProjectPackageOpenResult OpenEncryptedRecceProjectWithRawSecret(byte[] packageBytes, string secret)
    {
        ArgumentNullException.ThrowIfNull(packageBytes);
        if (packageBytes.Length > RecceSecureTransportV2.MaxPackageBytes)
        {
            throw new InvalidDataException("O pacote Recce excede o tamanho máximo suportado.");
        }

        return Open(packageBytes, secret);
    }

    /// <summary>
    /// Decrypts and checks a package held in memory: the manifest's shape, the authentication tag,
    /// then the payload's contract. Any failure is an InvalidDataException.
    /// </summary>
    internal static RecceProjectPackageOpenResult Open(byte[] packageBytes, string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            throw new InvalidDataException("Falta o código de abertura do pacote Recce.");
        }

        var (manifest, sealedBytes) = ReadContainer(packageBytes);
        manifest.Validate();
        var encryption = manifest.Encryption;
        var tagInManifest = !string.IsNullOrWhiteSpace(encryption.Tag);
        if (!tagInManifest && sealedBytes.Length < TagBytes)
        {
            throw new InvalidDataException("O pacote Recce está incompleto.");
        }

        var ciphertext = tagInManifest ? sealedBytes : sealedBytes[..^TagBytes];
        var tag = tagInManifest ? Convert.FromBase64String(encryption.Tag!) : sealedBytes[^TagBytes..];
        var key = DeriveKey(secret, Convert.FromBase64String(encryption.Salt), encryption.Iterations);
        var compressed = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(Convert.FromBase64String(encryption.Nonce), ciphertext, tag, compressed);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Código de abertura errado ou pacote Recce danificado.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        var payload = ParseObject(Decompress(compressed), "O conteúdo do pacote Recce não é um objecto JSON válido.");
        var contract = ReccePackageContractService.ValidateAndDescribe(manifest, payload);
        return new RecceProjectPackageOpenResult(payload, manifest, contract);
    }

    internal static byte[] DeriveKey(string secret, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, iterations, HashAlgorithmName.SHA256, KeyBytes);

    private static byte[] ReadPackageBytes(string path)
    {
        if (new FileInfo(path).Length > RecceSecureTransportV2.MaxPackageBytes)
        {
            throw new InvalidDataException("O ficheiro Recce excede o tamanho máximo suportado.");
        }

        return File.ReadAllBytes(path);
    }

    private static (ReccePackManifest Manifest, byte[] Ciphertext) ReadContainer(byte[] packageBytes)
    {
        var container = ParseObject(packageBytes, "O ficheiro não é um pacote Recce.");
        var manifestNode = container["manifest"] as JsonObject
            ?? throw new InvalidDataException("O pacote Recce não contém manifesto.");
        var ciphertextText = container["ciphertext"] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : throw new InvalidDataException("O pacote Recce não contém dados cifrados.");
        return (ReccePackManifest.FromJson(manifestNode), ReccePackManifest.DecodeBase64(ciphertextText, "ciphertext", 0));
    }

    /// <summary>The unpacked payload is capped like the package, so a small file cannot expand without bound.</summary>
    private static byte[] Decompress(byte[] compressed)
    {
        try
        {
            using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > RecceSecureTransportV2.MaxPackageBytes)
                {
                    throw new InvalidDataException("O conteúdo do pacote Recce excede o tamanho máximo suportado.");
                }

                output.Write(buffer, 0, read);
            }

            return output.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(compressed);
        }
    }

    private static JsonObject ParseObject(byte[] utf8Json, string error)
    {
        try
        {
            return JsonNode.Parse(utf8Json) as JsonObject ?? throw new InvalidDataException(error);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(error, ex);
        }
    }
}
