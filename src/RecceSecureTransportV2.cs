/*
 * Implements the byte-level pieces of a paired transfer protocol: a JSON challenge exchange, key
 * derivation from a 32-byte pairing secret, HMAC proofs, and AES-GCM envelopes for the upload body
 * and its acknowledgement. On the receiving side, ParseChallengeRequest yields the session id and
 * client nonce, which BuildTranscript combines with a server nonce and expiry; DeriveKeys and
 * ComputeServerProof then feed BuildChallengeResponse. For the upload, AuthenticateUploadHeaders
 * rebuilds the same transcript from headers and checks the client proof, after which
 * DecryptUploadPlaintext and ParsePlaintextRecord recover the package, and the ack is encrypted
 * with keys bound to the same context. The class holds no mutable state; temporary secret-bearing
 * buffers are zeroed once used.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Primitivas criptográficas puras do protocolo Secure Transfer v2.
/// Não abrem rede, não escrevem dados e não alteram a sessão activa.
/// </summary>
internal static class RecceSecureTransportV2
{
    /// <summary>
    /// ProtocolName and ProtocolVersion must match exactly in the challenge JSON; the upload path
    /// compares the version header with the literal string "2" rather than with this constant.
    /// </summary>
    internal const string ProtocolName = "recceeditor-secure-transfer";
    internal const int ProtocolVersion = 2;
    /// <summary>
    /// Every domain-separation label below starts with this text, so changing it changes all
    /// derived keys, proofs and AADs and breaks agreement with the other side.
    /// </summary>
    internal const string ContextText = "RecceEditor-Secure-Transfer-v2";

    internal const string ChallengeEndpoint = "/recceeditor/v2/challenge";
    internal const string UploadEndpoint = "/recceeditor/v2/reccepack";

    internal const string ChallengeContentType = "application/json";
    internal const string UploadContentType = "application/vnd.recce.secure-transfer-v2";
    internal const string AckContentType = "application/vnd.recce.secure-ack-v2";

    /// <summary>
    /// Fixed byte lengths enforced by RequireLength and DecodeCanonicalBase64Url;
    /// PairingSecretBytes also serves as the required AES key length in the envelopes (32 bytes,
    /// AES-256), and ProofBytes equals the HMAC-SHA256 output size.
    /// </summary>
    internal const int SessionIdBytes = 16;
    internal const int PairingSecretBytes = 32;
    internal const int ClientNonceBytes = 32;
    internal const int ServerNonceBytes = 32;
    internal const int AesNonceBytes = 12;
    internal const int AesTagBytes = 16;
    internal const int ProofBytes = 32;
    internal const int HashBytes = 32;
    internal const int MaxDeviceNameBytes = 128;
    internal const int MaxFileNameBytes = 255;
    /// <summary>
    /// 134,217,728 is 128 MiB (2^27), the largest package a plaintext record may carry.
    /// </summary>
    internal const int MaxPackageBytes = 134_217_728;
    /// <summary>
    /// Worst-case body: record overhead 4 magic + 2 + 128 device + 2 + 255 file + 8 length + 32
    /// hash = 431, plus envelope overhead 4 magic + 12 nonce + 16 tag = 32, gives 463 bytes above
    /// MaxPackageBytes: 134,217,728 + 463 = 134,218,191.
    /// </summary>
    internal const int MaxSecureUploadBodyBytes = 134_218_191;

    /// <summary>
    /// Each label is always followed by a single 0 byte before the data it prefixes, which keeps a
    /// label from running into the bytes after it.
    /// </summary>
    private static readonly byte[] Context = Encoding.ASCII.GetBytes(ContextText);
    private static readonly byte[] HkdfSaltLabel = Encoding.ASCII.GetBytes(ContextText + "/hkdf-salt");
    private static readonly byte[] ServerProofLabel = Encoding.ASCII.GetBytes(ContextText + "/server-proof");
    private static readonly byte[] ClientProofLabel = Encoding.ASCII.GetBytes(ContextText + "/client-proof");
    private static readonly byte[] UploadAadLabel = Encoding.ASCII.GetBytes(ContextText + "/upload-aad");
    private static readonly byte[] AckAadLabel = Encoding.ASCII.GetBytes(ContextText + "/ack-aad");
    /// <summary>
    /// RCP2 starts the decrypted record, RCS2 starts the upload envelope and also marks the upload
    /// context, and RCA2 starts the ack envelope.
    /// </summary>
    private static readonly byte[] RecordMagic = Encoding.ASCII.GetBytes("RCP2");
    private static readonly byte[] UploadMagic = Encoding.ASCII.GetBytes("RCS2");
    private static readonly byte[] AckMagic = Encoding.ASCII.GetBytes("RCA2");
    /// <summary>
    /// Invalid UTF-8 or unpaired surrogates raise exceptions instead of being replaced, and no
    /// byte-order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Standard Base64 switched to the URL alphabet with padding removed; for example 16 bytes give
    /// 24 characters ending "==" and end as 22, 32 bytes give 43, and 12 bytes give 16 with nothing
    /// stripped.
    /// </summary>
    internal static string EncodeBase64Url(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Accepts only the exact text EncodeBase64Url would produce for a value of expectedLength
    /// bytes, so each byte value has a single accepted spelling in JSON and headers.
    /// </summary>
    internal static byte[] DecodeCanonicalBase64Url(string text, int expectedLength)
    {
        // Empty input, any padding character, or any character outside A–Z, a–z, 0–9, '-' and '_'
        // is rejected before decoding.
        if (string.IsNullOrEmpty(text) || text.Contains('=') || text.Any(static c =>
            !(c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c is '-' or '_')))
        {
            throw new InvalidDataException("Valor Base64URL não canónico.");
        }

        var normalized = text.Replace('-', '+').Replace('_', '/');
        // Unpadded Base64URL length mod 4 can only be 0, 2 or 3; a remainder of 1 cannot encode
        // whole bytes. Example: 43 characters leave 3, so one "=" is added and the 44 characters
        // decode to 32 bytes.
        normalized += (normalized.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new InvalidDataException("Valor Base64URL inválido.")
        };

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(normalized);
        }
        catch (FormatException error)
        {
            throw new InvalidDataException("Valor Base64URL inválido.", error);
        }

        // Re-encoding catches strings whose last character carries non-zero unused bits, which the
        // decoder accepts but which differ from the canonical text; the decoded buffer is zeroed
        // before the throw.
        var canonical = EncodeBase64Url(decoded);
        if (decoded.Length != expectedLength || !canonical.Equals(text, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(decoded);
            throw new InvalidDataException("Valor Base64URL com comprimento ou forma inválida.");
        }

        return decoded;
    }

    /// <summary>
    /// Layout is context text, a 0 byte, session id (16), client nonce (32), server nonce (32),
    /// then the expiry as big-endian u64; with the 30-byte context this is 30 + 1 + 80 + 8 = 119
    /// bytes. Both sides must build it identically or keys and proofs diverge.
    /// </summary>
    internal static byte[] BuildTranscript(
        ReadOnlySpan<byte> sessionId,
        ReadOnlySpan<byte> clientNonce,
        ReadOnlySpan<byte> serverNonce,
        ulong expiresUnixSeconds)
    {
        RequireLength(sessionId, SessionIdBytes, nameof(sessionId));
        RequireLength(clientNonce, ClientNonceBytes, nameof(clientNonce));
        RequireLength(serverNonce, ServerNonceBytes, nameof(serverNonce));

        var transcript = new byte[Context.Length + 1 + SessionIdBytes + ClientNonceBytes + ServerNonceBytes + sizeof(ulong)];
        var offset = 0;
        Copy(Context, transcript, ref offset);
        transcript[offset++] = 0;
        Copy(sessionId, transcript, ref offset);
        Copy(clientNonce, transcript, ref offset);
        Copy(serverNonce, transcript, ref offset);
        BinaryPrimitives.WriteUInt64BigEndian(transcript.AsSpan(offset, sizeof(ulong)), expiresUnixSeconds);
        return transcript;
    }

    /// <summary>
    /// Extract-then-expand derivation: the salt hashes a label with the session id, the
    /// pseudo-random key is HMAC(salt, secret), and four 32-byte keys are expanded from it, each
    /// bound to the SHA-256 of the transcript under its own role label. The returned keys object
    /// receives the salt and prk arrays as well as the four keys.
    /// </summary>
    internal static RecceSecureTransportKeys DeriveKeys(
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> sessionId,
        ReadOnlySpan<byte> transcript)
    {
        RequireLength(secret, PairingSecretBytes, nameof(secret));
        RequireLength(sessionId, SessionIdBytes, nameof(sessionId));
        // An empty transcript is refused here; a non-empty one is hashed without any layout check,
        // so callers are expected to pass BuildTranscript output.
        if (transcript.Length == 0)
        {
            throw new ArgumentException("Transcript vazio.", nameof(transcript));
        }

        var hkdfSalt = SHA256.HashData(Concat(HkdfSaltLabel, new byte[] { 0 }, sessionId.ToArray()));
        var prk = Hmac(hkdfSalt, secret);
        var transcriptHash = SHA256.HashData(transcript);
        byte[]? serverProofKey = null;
        byte[]? clientProofKey = null;
        byte[]? uploadKey = null;
        byte[]? ackKey = null;
        // If any expansion throws, every buffer created so far is zeroed before rethrowing, so no
        // partial key material outlives the call.
        try
        {
            serverProofKey = HkdfExpand32(prk, "server-proof", transcriptHash);
            clientProofKey = HkdfExpand32(prk, "client-proof", transcriptHash);
            uploadKey = HkdfExpand32(prk, "upload-key", transcriptHash);
            ackKey = HkdfExpand32(prk, "ack-key", transcriptHash);
            return new RecceSecureTransportKeys(hkdfSalt, prk, serverProofKey, clientProofKey, uploadKey, ackKey);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(hkdfSalt);
            CryptographicOperations.ZeroMemory(prk);
            if (serverProofKey is not null)
            {
                CryptographicOperations.ZeroMemory(serverProofKey);
            }
            if (clientProofKey is not null)
            {
                CryptographicOperations.ZeroMemory(clientProofKey);
            }
            if (uploadKey is not null)
            {
                CryptographicOperations.ZeroMemory(uploadKey);
            }
            if (ackKey is not null)
            {
                CryptographicOperations.ZeroMemory(ackKey);
            }
            throw;
        }
        finally
        {
            // The transcript hash is zeroed on both success and failure; the expanded keys already
            // depend on it.
            CryptographicOperations.ZeroMemory(transcriptHash);
        }
    }

    /// <summary>
    /// HMAC over label, 0 byte and the full transcript; the peer recomputes it with its own
    /// server-proof key to check that the responder holds the same pairing secret.
    /// </summary>
    internal static byte[] ComputeServerProof(ReadOnlySpan<byte> serverProofKey, ReadOnlySpan<byte> transcript)
    {
        var input = Concat(ServerProofLabel, new byte[] { 0 }, transcript.ToArray());
        try
        {
            return Hmac(serverProofKey, input);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Layout is transcript, RCS2, 12-byte upload nonce, then the body length as big-endian u64.
    /// Because the client proof and the AAD both cover this, a body of a different length than the
    /// one announced fails authentication.
    /// </summary>
    internal static byte[] BuildUploadContext(
        ReadOnlySpan<byte> transcript,
        ReadOnlySpan<byte> uploadNonce,
        ulong bodyLength)
    {
        RequireLength(uploadNonce, AesNonceBytes, nameof(uploadNonce));
        var length = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(length, bodyLength);
        return Concat(transcript.ToArray(), UploadMagic, uploadNonce.ToArray(), length);
    }

    /// <summary>
    /// Same construction as the server proof but keyed with the client-proof key and run over the
    /// upload context instead of the bare transcript.
    /// </summary>
    internal static byte[] ComputeClientProof(ReadOnlySpan<byte> clientProofKey, ReadOnlySpan<byte> uploadContext)
    {
        var input = Concat(ClientProofLabel, new byte[] { 0 }, uploadContext.ToArray());
        try
        {
            return Hmac(clientProofKey, input);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// The AAD has a fixed 74-byte size whatever the context length: a 41-byte label, a 0 byte and
    /// a 32-byte hash.
    /// </summary>
    internal static byte[] BuildUploadAad(ReadOnlySpan<byte> uploadContext)
    {
        return Concat(UploadAadLabel, new byte[] { 0 }, SHA256.HashData(uploadContext));
    }

    /// <summary>
    /// Frames the package as RCP2, u16 device-name length, name, u16 file-name length, name, u64
    /// package length, package, SHA-256 of the package, all big-endian. Example: device "PC", file
    /// "a.zip", 100-byte package gives 4+2+2+2+5+8+100+32 = 155 bytes.
    /// </summary>
    internal static byte[] BuildPlaintextRecord(string deviceName, string fileName, ReadOnlySpan<byte> packageBytes)
    {
        // An empty package is rejected, as is one above 128 MiB.
        if (packageBytes.Length is < 1 or > MaxPackageBytes)
        {
            throw new InvalidDataException("Pacote fora dos limites do Secure Transport v2.");
        }

        // Null names are encoded as empty strings; the length limits count UTF-8 bytes, not
        // characters.
        var device = StrictUtf8.GetBytes(deviceName ?? string.Empty);
        var file = StrictUtf8.GetBytes(fileName ?? string.Empty);
        try
        {
            if (device.Length > MaxDeviceNameBytes)
            {
                throw new InvalidDataException("Nome do dispositivo demasiado longo.");
            }

            if (file.Length > MaxFileNameBytes)
            {
                throw new InvalidDataException("Nome do ficheiro demasiado longo.");
            }

            var output = new byte[RecordMagic.Length + sizeof(ushort) + device.Length + sizeof(ushort)
                + file.Length + sizeof(ulong) + packageBytes.Length + HashBytes];
            var offset = 0;
            Copy(RecordMagic, output, ref offset);
            // The checked casts cannot overflow here because both limits are below 65,535.
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(offset, sizeof(ushort)), checked((ushort)device.Length));
            offset += sizeof(ushort);
            Copy(device, output, ref offset);
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(offset, sizeof(ushort)), checked((ushort)file.Length));
            offset += sizeof(ushort);
            Copy(file, output, ref offset);
            BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(offset, sizeof(ulong)), checked((ulong)packageBytes.Length));
            offset += sizeof(ulong);
            Copy(packageBytes, output, ref offset);

            var hash = SHA256.HashData(packageBytes);
            try { Copy(hash, output, ref offset); }
            finally { CryptographicOperations.ZeroMemory(hash); }

            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(device);
            CryptographicOperations.ZeroMemory(file);
        }
    }

    /// <summary>
    /// Reverses BuildPlaintextRecord, checking each length before reading it and requiring that
    /// exactly the package and its hash remain afterwards, so trailing bytes are rejected.
    /// </summary>
    internal static RecceSecureUploadRecord ParsePlaintextRecord(ReadOnlySpan<byte> plaintext)
    {
        // 49 bytes is the smallest valid record: magic, two u16 lengths, u64 length, a 1-byte
        // package and the 32-byte hash, with both names empty.
        const int minimumLength = 4 + sizeof(ushort) + sizeof(ushort) + sizeof(ulong) + 1 + HashBytes;
        if (plaintext.Length < minimumLength || !plaintext[..RecordMagic.Length].SequenceEqual(RecordMagic))
        {
            throw new InvalidDataException("Registo RCP2 inválido.");
        }

        var offset = RecordMagic.Length;
        var deviceLength = ReadUInt16(plaintext, ref offset);
        if (deviceLength > MaxDeviceNameBytes)
        {
            throw new InvalidDataException("Nome do dispositivo fora dos limites.");
        }
        var deviceBytes = ReadBytes(plaintext, ref offset, deviceLength);
        var fileLength = ReadUInt16(plaintext, ref offset);
        if (fileLength > MaxFileNameBytes)
        {
            throw new InvalidDataException("Nome do ficheiro fora dos limites.");
        }
        var fileBytes = ReadBytes(plaintext, ref offset, fileLength);
        var packageLength64 = ReadUInt64(plaintext, ref offset);
        // Bounding the length by MaxPackageBytes keeps the int cast below exact and keeps
        // packageLength + HashBytes far from overflow.
        if (packageLength64 is < 1 or > MaxPackageBytes || packageLength64 > int.MaxValue)
        {
            throw new InvalidDataException("Pacote fora dos limites.");
        }

        var packageLength = (int)packageLength64;
        // Example: with a 100-byte package, exactly 132 bytes must remain at this offset.
        if (plaintext.Length - offset != packageLength + HashBytes)
        {
            throw new InvalidDataException("Comprimento do pacote ou bytes residuais inválidos.");
        }

        var package = ReadBytes(plaintext, ref offset, packageLength).ToArray();
        var transportHash = ReadBytes(plaintext, ref offset, HashBytes).ToArray();
        var actualHash = SHA256.HashData(package);
        // Comparison takes time independent of where the hashes differ; on mismatch all three
        // copies are zeroed.
        if (!FixedTimeEquals(actualHash, transportHash))
        {
            CryptographicOperations.ZeroMemory(package);
            CryptographicOperations.ZeroMemory(actualHash);
            CryptographicOperations.ZeroMemory(transportHash);
            throw new InvalidDataException("Hash interno do pacote inválido.");
        }
        CryptographicOperations.ZeroMemory(actualHash);

        // Strict decoding throws on invalid UTF-8 in either name, in which case the package and
        // hash copies are zeroed before the rethrow.
        try
        {
            return new RecceSecureUploadRecord(
                StrictUtf8.GetString(deviceBytes),
                StrictUtf8.GetString(fileBytes),
                package,
                transportHash);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(package);
            CryptographicOperations.ZeroMemory(transportHash);
            throw;
        }
    }

    /// <summary>
    /// The upload AAD is rebuilt from the context on each call and zeroed inside EncryptEnvelope.
    /// </summary>
    internal static byte[] EncryptUploadBody(
        ReadOnlySpan<byte> uploadKey,
        ReadOnlySpan<byte> uploadNonce,
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> uploadContext)
    {
        return EncryptEnvelope(UploadMagic, uploadKey, uploadNonce, plaintext, BuildUploadAad(uploadContext));
    }

    /// <summary>
    /// The nonce embedded in the body must equal the one from the authenticated headers, in
    /// addition to the AES-GCM tag check.
    /// </summary>
    internal static byte[] DecryptUploadPlaintext(
        ReadOnlySpan<byte> uploadKey,
        ReadOnlySpan<byte> expectedUploadNonce,
        ReadOnlySpan<byte> body,
        ReadOnlySpan<byte> uploadContext)
    {
        return DecryptEnvelope(UploadMagic, uploadKey, expectedUploadNonce, body, BuildUploadAad(uploadContext));
    }

    /// <summary>
    /// Appends the SHA-256 of the exact upload body to the upload context, so the ack refers to the
    /// ciphertext that was sent.
    /// </summary>
    internal static byte[] BuildAckContext(ReadOnlySpan<byte> uploadContext, ReadOnlySpan<byte> uploadBody)
    {
        return Concat(uploadContext.ToArray(), SHA256.HashData(uploadBody));
    }

    /// <summary>
    /// Same shape as the upload AAD, under the ack label, so an upload AAD can never equal an ack
    /// AAD.
    /// </summary>
    internal static byte[] BuildAckAad(ReadOnlySpan<byte> ackContext)
    {
        return Concat(AckAadLabel, new byte[] { 0 }, SHA256.HashData(ackContext));
    }

    /// <summary>
    /// The hash is written as 64 lowercase hex characters, which is the form ValidateSuccessAck
    /// expects; the JSON holds exactly the three fields it requires.
    /// </summary>
    internal static byte[] BuildSuccessAckPlaintext(ReadOnlySpan<byte> packageSha256)
    {
        RequireLength(packageSha256, HashBytes, nameof(packageSha256));
        var hash = Convert.ToHexString(packageSha256).ToLowerInvariant();
        return StrictUtf8.GetBytes("{\"ok\":true,\"received_sha256\":\"" + hash + "\",\"code\":\"accepted\"}");
    }

    /// <summary>
    /// Codes are limited to ASCII letters, digits and underscore, so they can be concatenated into
    /// the JSON text without escaping.
    /// </summary>
    internal static byte[] BuildErrorAckPlaintext(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
        {
            throw new ArgumentException("Código de ACK inválido.", nameof(code));
        }

        return StrictUtf8.GetBytes("{\"ok\":false,\"code\":\"" + code + "\"}");
    }

    internal static byte[] EncryptAckBody(
        ReadOnlySpan<byte> ackKey,
        ReadOnlySpan<byte> ackNonce,
        ReadOnlySpan<byte> ackPlaintext,
        ReadOnlySpan<byte> ackContext)
    {
        return EncryptEnvelope(AckMagic, ackKey, ackNonce, ackPlaintext, BuildAckAad(ackContext));
    }

    internal static byte[] DecryptAckPlaintext(
        ReadOnlySpan<byte> ackKey,
        ReadOnlySpan<byte> expectedAckNonce,
        ReadOnlySpan<byte> ackBody,
        ReadOnlySpan<byte> ackContext)
    {
        return DecryptEnvelope(AckMagic, ackKey, expectedAckNonce, ackBody, BuildAckAad(ackContext));
    }

    /// <summary>
    /// Requires a JSON object with exactly three distinct names, "ok" set to true, "code" equal to
    /// "accepted", and "received_sha256" equal to the lowercase hex of the expected hash; uppercase
    /// hex fails the comparison.
    /// </summary>
    internal static void ValidateSuccessAck(ReadOnlySpan<byte> ackPlaintext, ReadOnlySpan<byte> expectedPackageSha256)
    {
        RequireLength(expectedPackageSha256, HashBytes, nameof(expectedPackageSha256));
        using var document = JsonDocument.Parse(ackPlaintext.ToArray());
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("ACK não contém um objecto JSON.");
        }
        var properties = document.RootElement.EnumerateObject().ToList();
        // Duplicate names are refused before lookup, so TryGetProperty never has to choose between
        // conflicting values.
        if (properties.Select(static p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Count)
        {
            throw new InvalidDataException("ACK contém campos duplicados.");
        }
        if (properties.Count != 3 ||
            !document.RootElement.TryGetProperty("ok", out var okElement) ||
            okElement.ValueKind != JsonValueKind.True ||
            !document.RootElement.TryGetProperty("code", out var codeElement) ||
            codeElement.GetString() != "accepted" ||
            !document.RootElement.TryGetProperty("received_sha256", out var hashElement))
        {
            throw new InvalidDataException("ACK de sucesso inválido.");
        }

        var expectedHash = Convert.ToHexString(expectedPackageSha256).ToLowerInvariant();
        var confirmed = hashElement.GetString() ?? string.Empty;
        // The length check runs first so the fixed-time comparison only sees equal-length inputs.
        if (confirmed.Length != expectedHash.Length || !FixedTimeEquals(
                Encoding.ASCII.GetBytes(expectedHash),
                Encoding.ASCII.GetBytes(confirmed)))
        {
            throw new InvalidDataException("ACK não confirma o pacote enviado.");
        }
    }

    /// <summary>
    /// Expects a JSON object with exactly protocol, version, session_id and client_nonce, and
    /// returns the decoded 16-byte session id and 32-byte client nonce.
    /// </summary>
    internal static RecceSecureChallengeRequest ParseChallengeRequest(byte[]? utf8Json)
    {
        // Two bytes is the shortest JSON object text, "{}"; the upper bound is the receiver
        // session's challenge body limit.
        if (utf8Json is null || utf8Json.Length is < 2 or > RecceEditorReceiverSession.MaxChallengeBodyBytes)
        {
            throw new InvalidDataException("Challenge fora dos limites.");
        }

        using var document = JsonDocument.Parse(utf8Json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Challenge inválido.");
        }

        var properties = document.RootElement.EnumerateObject().ToList();
        var expectedNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "protocol", "version", "session_id", "client_nonce"
        };
        // The count, duplicate and membership checks together require the exact name set, with no
        // extra or repeated fields.
        if (properties.Count != expectedNames.Count ||
            properties.Select(static p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Count ||
            properties.Any(p => !expectedNames.Contains(p.Name)))
        {
            throw new InvalidDataException("Challenge contém campos inesperados ou duplicados.");
        }

        var protocol = document.RootElement.GetProperty("protocol");
        var version = document.RootElement.GetProperty("version");
        var sessionElement = document.RootElement.GetProperty("session_id");
        var clientNonceElement = document.RootElement.GetProperty("client_nonce");
        // The version has to be a JSON number that fits an int and equals 2; a string "2" is
        // rejected here even though the upload header uses the string form.
        if (protocol.ValueKind != JsonValueKind.String || protocol.GetString() != ProtocolName ||
            version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var parsedVersion) || parsedVersion != ProtocolVersion ||
            sessionElement.ValueKind != JsonValueKind.String || clientNonceElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Challenge não cumpre o protocolo v2.");
        }

        // Decoding enforces the canonical Base64URL form and the exact byte lengths, throwing
        // InvalidDataException otherwise.
        return new RecceSecureChallengeRequest(
            DecodeCanonicalBase64Url(sessionElement.GetString()!, SessionIdBytes),
            DecodeCanonicalBase64Url(clientNonceElement.GetString()!, ClientNonceBytes));
    }

    /// <summary>
    /// Serialises the challenge reply with the Base64URL forms of all binary values and the expiry
    /// as a plain number; the uploader later echoes these values in the X-Recce headers that
    /// AuthenticateUploadHeaders reads.
    /// </summary>
    internal static byte[] BuildChallengeResponse(
        ReadOnlySpan<byte> sessionId,
        ReadOnlySpan<byte> clientNonce,
        ReadOnlySpan<byte> serverNonce,
        ulong expiresUnixSeconds,
        ReadOnlySpan<byte> serverProof)
    {
        RequireLength(sessionId, SessionIdBytes, nameof(sessionId));
        RequireLength(clientNonce, ClientNonceBytes, nameof(clientNonce));
        RequireLength(serverNonce, ServerNonceBytes, nameof(serverNonce));
        RequireLength(serverProof, ProofBytes, nameof(serverProof));

        var json = JsonSerializer.Serialize(new
        {
            protocol = ProtocolName,
            version = ProtocolVersion,
            session_id = EncodeBase64Url(sessionId),
            client_nonce = EncodeBase64Url(clientNonce),
            server_nonce = EncodeBase64Url(serverNonce),
            expires_unix = expiresUnixSeconds,
            server_proof = EncodeBase64Url(serverProof)
        });
        var bytes = StrictUtf8.GetBytes(json);
        // The reply is bounded by the same limit as the request, so a peer that reads it with that
        // limit can accept it.
        if (bytes.Length > RecceEditorReceiverSession.MaxChallengeBodyBytes)
        {
            throw new InvalidDataException("Resposta de challenge fora dos limites.");
        }
        return bytes;
    }

    /// <summary>
    /// Checks the body length and argument sizes, checks protocol headers, decodes the five binary
    /// headers, matches the session, checks the expiry window, then rebuilds transcript, keys and
    /// upload context and compares the client proof. The header values enter the transcript, so any
    /// altered value changes the keys and the expected proof.
    /// </summary>
    internal static RecceSecureUploadAuthentication AuthenticateUploadHeaders(
        IReadOnlyDictionary<string, string> headers,
        int bodyLength,
        ReadOnlySpan<byte> expectedSessionId,
        ReadOnlySpan<byte> pairingSecret,
        long nowUnixSeconds)
    {
        ArgumentNullException.ThrowIfNull(headers);
        // Same bounds as MaxSecureUploadBodyBytes, which covers the largest record plus envelope
        // overhead.
        if (bodyLength is < 1 or > MaxSecureUploadBodyBytes)
        {
            throw new InvalidDataException("Comprimento do upload fora dos limites.");
        }
        RequireLength(expectedSessionId, SessionIdBytes, nameof(expectedSessionId));
        RequireLength(pairingSecret, PairingSecretBytes, nameof(pairingSecret));

        var protocol = RequiredHeader(headers, "X-Recce-Protocol");
        var version = RequiredHeader(headers, "X-Recce-Version");
        if (protocol != ProtocolName || version != "2")
        {
            throw new InvalidDataException("Protocolo de upload inválido.");
        }

        var sessionId = DecodeCanonicalBase64Url(RequiredHeader(headers, "X-Recce-Session"), SessionIdBytes);
        var clientNonce = DecodeCanonicalBase64Url(RequiredHeader(headers, "X-Recce-Client-Nonce"), ClientNonceBytes);
        var serverNonce = DecodeCanonicalBase64Url(RequiredHeader(headers, "X-Recce-Server-Nonce"), ServerNonceBytes);
        var uploadNonce = DecodeCanonicalBase64Url(RequiredHeader(headers, "X-Recce-Upload-Nonce"), AesNonceBytes);
        var clientProof = DecodeCanonicalBase64Url(RequiredHeader(headers, "X-Recce-Client-Proof"), ProofBytes);
        try
        {
            if (!FixedTimeEquals(sessionId, expectedSessionId))
            {
                throw new InvalidDataException("Sessão de upload inválida.");
            }

            var expiresText = RequiredHeader(headers, "X-Recce-Challenge-Expires");
            // The expiry must be canonical decimal and within [now, now + 30]. NumberStyles.None
            // rejects signs and spaces, and the round-trip rejects "0100"; with now = 1000, values
            // 1000 to 1030 pass, while 999 and 1031 fail.
            if (!ulong.TryParse(expiresText, NumberStyles.None, CultureInfo.InvariantCulture, out var expires)
                || expires.ToString(CultureInfo.InvariantCulture) != expiresText
                || nowUnixSeconds < 0
                || expires < (ulong)nowUnixSeconds
                || expires > (ulong)nowUnixSeconds + 30)
            {
                throw new InvalidDataException("Challenge expirado ou inválido.");
            }

            var transcript = BuildTranscript(sessionId, clientNonce, serverNonce, expires);
            var keys = DeriveKeys(pairingSecret, sessionId, transcript);
            // The actual received body length goes into the context, so a proof made for another
            // length does not match.
            var uploadContext = BuildUploadContext(transcript, uploadNonce, (ulong)bodyLength);
            var expectedClientProof = ComputeClientProof(keys.ClientProofKey, uploadContext);
            // On a proof mismatch the derived keys, transcript and context are released before the
            // outer catch zeroes the decoded header values.
            if (!FixedTimeEquals(expectedClientProof, clientProof))
            {
                CryptographicOperations.ZeroMemory(expectedClientProof);
                CryptographicOperations.ZeroMemory(transcript);
                CryptographicOperations.ZeroMemory(uploadContext);
                keys.Dispose();
                throw new InvalidDataException("Prova de cliente inválida.");
            }
            CryptographicOperations.ZeroMemory(expectedClientProof);
            // This ack context is the 32-byte SHA-256 of the upload context.
            var ackContext = SHA256.HashData(uploadContext);
            return new RecceSecureUploadAuthentication(
                clientNonce, serverNonce, uploadNonce, expires, bodyLength,
                transcript, uploadContext, ackContext, keys);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(sessionId);
            CryptographicOperations.ZeroMemory(clientNonce);
            CryptographicOperations.ZeroMemory(serverNonce);
            CryptographicOperations.ZeroMemory(uploadNonce);
            CryptographicOperations.ZeroMemory(clientProof);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionId);
            CryptographicOperations.ZeroMemory(clientProof);
        }
    }

    /// <summary>
    /// Unequal lengths return false at once; otherwise the comparison time depends only on the
    /// length, not on the position of the first difference.
    /// </summary>
    internal static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }

    /// <summary>
    /// Output is magic, nonce, ciphertext and a 16-byte tag, so the body is always plaintext length
    /// + 32 bytes. The AAD array is zeroed after use, so callers must pass a fresh array each time.
    /// </summary>
    private static byte[] EncryptEnvelope(
        ReadOnlySpan<byte> magic,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> plaintext,
        byte[] aad)
    {
        RequireLength(key, PairingSecretBytes, nameof(key));
        RequireLength(nonce, AesNonceBytes, nameof(nonce));
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesTagBytes];
        try
        {
            using var aes = new AesGcm(key, AesTagBytes);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);
            return Concat(magic.ToArray(), nonce.ToArray(), ciphertext, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aad);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Checks the minimum size and magic, then nonce equality, before AES-GCM decryption; a wrong
    /// key, AAD or altered byte makes Decrypt throw and the plaintext buffer is zeroed. A body of
    /// exactly 32 bytes decrypts to an empty array.
    /// </summary>
    private static byte[] DecryptEnvelope(
        ReadOnlySpan<byte> magic,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> expectedNonce,
        ReadOnlySpan<byte> body,
        byte[] aad)
    {
        RequireLength(key, PairingSecretBytes, nameof(key));
        RequireLength(expectedNonce, AesNonceBytes, nameof(expectedNonce));
        if (body.Length < magic.Length + AesNonceBytes + AesTagBytes || !body[..magic.Length].SequenceEqual(magic))
        {
            CryptographicOperations.ZeroMemory(aad);
            throw new InvalidDataException("Envelope seguro inválido.");
        }

        var nonce = body.Slice(magic.Length, AesNonceBytes);
        if (!FixedTimeEquals(nonce, expectedNonce))
        {
            CryptographicOperations.ZeroMemory(aad);
            throw new InvalidDataException("Nonce do envelope não coincide.");
        }

        // Example: a 187-byte body leaves 187 − 4 − 12 − 16 = 155 bytes of ciphertext.
        var ciphertextLength = body.Length - magic.Length - AesNonceBytes - AesTagBytes;
        var ciphertext = body.Slice(magic.Length + AesNonceBytes, ciphertextLength);
        var tag = body[^AesTagBytes..];
        var plaintext = new byte[ciphertextLength];
        try
        {
            using var aes = new AesGcm(key, AesTagBytes);
            aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
            return plaintext;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aad);
        }
    }

    /// <summary>
    /// Produces one 32-byte block as HMAC(prk, "ContextText/role" | 0 | transcriptHash | 0x01), the
    /// first block of an HKDF-Expand with a single-byte counter of 1.
    /// </summary>
    private static byte[] HkdfExpand32(byte[] prk, string role, byte[] transcriptHash)
    {
        var label = Encoding.ASCII.GetBytes(ContextText + "/" + role);
        var info = Concat(label, new byte[] { 0 }, transcriptHash, new byte[] { 1 });
        try
        {
            return Hmac(prk, info);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(info);
        }
    }

    /// <summary>
    /// The key and data are copied into arrays for HMACSHA256, and those copies are zeroed
    /// afterwards; the caller's spans are left untouched.
    /// </summary>
    private static byte[] Hmac(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        var keyBytes = key.ToArray();
        var dataBytes = data.ToArray();
        try
        {
            using var hmac = new HMACSHA256(keyBytes);
            return hmac.ComputeHash(dataBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
            CryptographicOperations.ZeroMemory(dataBytes);
        }
    }

    /// <summary>
    /// Whether names match case-insensitively depends on the dictionary passed in. A missing or
    /// whitespace-only value throws, and the result is trimmed, so surrounding spaces are accepted.
    /// </summary>
    private static string RequiredHeader(IReadOnlyDictionary<string, string> headers, string name)
    {
        if (!headers.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("Header obrigatório ausente.");
        }
        return value.Trim();
    }

    /// <summary>
    /// Bounds are checked by subtracting from the length rather than adding to the offset, which
    /// avoids int overflow; values are read big-endian.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> source, ref int offset)
    {
        if (offset < 0 || source.Length - offset < sizeof(ushort))
        {
            throw new InvalidDataException("Registo truncado.");
        }
        var value = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(offset, sizeof(ushort)));
        offset += sizeof(ushort);
        return value;
    }

    private static ulong ReadUInt64(ReadOnlySpan<byte> source, ref int offset)
    {
        if (offset < 0 || source.Length - offset < sizeof(ulong))
        {
            throw new InvalidDataException("Registo truncado.");
        }
        var value = BinaryPrimitives.ReadUInt64BigEndian(source.Slice(offset, sizeof(ulong)));
        offset += sizeof(ulong);
        return value;
    }

    /// <summary>
    /// Returns a view into the source without copying; callers that need the bytes after the source
    /// is zeroed must copy them with ToArray.
    /// </summary>
    private static ReadOnlySpan<byte> ReadBytes(ReadOnlySpan<byte> source, ref int offset, int count)
    {
        if (count < 0 || offset < 0 || source.Length - offset < count)
        {
            throw new InvalidDataException("Registo truncado.");
        }
        var value = source.Slice(offset, count);
        offset += count;
        return value;
    }

    /// <summary>
    /// Throws ArgumentException for local misuse, whereas malformed peer data elsewhere raises
    /// InvalidDataException.
    /// </summary>
    private static void RequireLength(ReadOnlySpan<byte> value, int expected, string name)
    {
        if (value.Length != expected)
        {
            throw new ArgumentException($"{name} deve ter {expected} bytes.", name);
        }
    }

    /// <summary>
    /// AsSpan throws if the destination is too small, so a miscomputed buffer size fails loudly
    /// instead of truncating.
    /// </summary>
    private static void Copy(ReadOnlySpan<byte> source, byte[] destination, ref int offset)
    {
        source.CopyTo(destination.AsSpan(offset, source.Length));
        offset += source.Length;
    }

    /// <summary>
    /// Joins the parts in order with no separators; callers insert the explicit 0 bytes between
    /// labels and data themselves.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(static part => part.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Copy(part, result, ref offset);
        }
        return result;
    }
}
