/*
 * Runs a real receiver session on loopback and plays the tablet with the nested Tablet class. That
 * class asks for a challenge, checks the receiver's proof, derives keys from the QR secret and the
 * transcript, then seals one upload per call and decrypts the acknowledgement. The tests cover
 * three cases: a good upload that is acknowledged and opened as a project, and refused uploads
 * (forged proof, unreadable package, replay) that never deliver a package. A third test covers how
 * the advertised address is chosen from network candidates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

/// <summary>
/// A real receiver session on 127.0.0.1; the tablet is played with the sender half of
/// RecceSecureTransportV2. Nothing is sent to any other address.
/// </summary>
public class TabletConnectTests
{
    [Fact]
    public async Task TabletUploadIsAcknowledgedAndOpensAsTheReceivedProject()
    {
        // Await using disposes the session when the test ends. The session is started inside
        // StartLoopbackSession, because PostAsync needs its Port.
        await using var session = StartLoopbackSession();
        // The package is sealed with the session's own pairing secret, so the receiver can open it
        // after the transport layer decrypts it.
        var package = WritePackage(session.PairingSecret);
        // PairAsync fails the test if the receiver's server proof does not match the one the
        // tablet computes.
        var tablet = await Tablet.PairAsync(session);

        var upload = tablet.BuildUpload(package, "Tablet Equipa 1", "etapa1.reccepack");
        using var reply = await tablet.SendAsync(upload);

        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        // The acknowledgement decrypts only with this upload's context and body, so it cannot be
        // taken from another upload.
        var ack = tablet.DecryptAck(upload, await reply.Content.ReadAsByteArrayAsync());
        // The success ack is checked against the SHA-256 of the sealed package bytes, not of the
        // encrypted upload body.
        RecceSecureTransportV2.ValidateSuccessAck(ack, SHA256.HashData(package));
        // WaitAsync makes a package that never arrives fail the test after 10 seconds instead of
        // hanging it.
        var received = await session.WaitForPackageAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var imported = RecceConnectImportService.OpenReceivedProject(received, session.BaseAddress);
        // The source label joins a fixed prefix with the device name that was given to
        // BuildUpload.
        Assert.Equal("RecceNotes Android - Tablet Equipa 1", imported.SourceLabel);
        // SampleProject builds a new object on each call, so this compares the serialized JSON,
        // not object identity.
        Assert.Equal(SampleProject().ToJsonString(), imported.Payload.ToJsonString());
    }

    [Fact]
    public async Task ReceiverRefusesBadProofReplayAndPackageThatDoesNotOpen()
    {
        await using var session = StartLoopbackSession();
        var tablet = await Tablet.PairAsync(session);

        var forged = tablet.BuildUpload(WritePackage(session.PairingSecret), "Tablet", "a.reccepack");
        // Flipping the low bit of the first proof byte leaves the body untouched, so the 401 comes
        // from the proof check alone.
        forged.Proof[0] ^= 1;
        using (var reply = await tablet.SendAsync(forged)) Assert.Equal(HttpStatusCode.Unauthorized, reply.StatusCode);

        // A fresh random 32-byte secret seals a package that this session cannot open. The
        // transport itself still uses the right keys, so the upload gets through and is refused
        // later.
        var otherSecret = RecceSecureTransportV2.EncodeBase64Url(RandomNumberGenerator.GetBytes(32));
        var unreadable = tablet.BuildUpload(WritePackage(otherSecret), "Tablet", "b.reccepack");
        using (var reply = await tablet.SendAsync(unreadable))
        {
            // 422 is not a named HttpStatusCode member, so it is cast. The reply is still an
            // encrypted ack, whose plaintext is the exact JSON error below.
            Assert.Equal((HttpStatusCode)422, reply.StatusCode);
            var ack = tablet.DecryptAck(unreadable, await reply.Content.ReadAsByteArrayAsync());
            Assert.Equal("{\"ok\":false,\"code\":\"invalid_reccepack\"}", Encoding.UTF8.GetString(ack));
        }
        // Resending the same upload, with the same nonce, proof and body, gives 409 Conflict. An
        // upload that was refused is still counted as used.
        using (var reply = await tablet.SendAsync(unreadable)) Assert.Equal(HttpStatusCode.Conflict, reply.StatusCode);

        // None of the three uploads delivered a package, so the pending wait has not completed.
        Assert.False(session.WaitForPackageAsync().IsCompleted);
    }

    [Fact]
    public void ReceiverAddressIsOneOfTheCandidatesOrNoSessionStarts()
    {
        var wifi = new RecceEditorNetworkCandidate("192.168.1.20", "Wi-Fi", "", 340);
        var ethernet = new RecceEditorNetworkCandidate("10.0.0.5", "Ethernet", "", 280);
        // Pickers that throw show when the picker is skipped. No candidates gives null, and one
        // candidate is returned without asking the picker.
        Assert.Null(RecceConnectReceiverAddressDecisionService.Select([], _ => throw new InvalidOperationException()));
        Assert.Equal("192.168.1.20", RecceConnectReceiverAddressDecisionService.Select([wifi], _ => throw new InvalidOperationException()));
        // With several candidates, the picker's answer is used only if it is one of them. An
        // unknown address, or null, gives no address.
        Assert.Equal("10.0.0.5", RecceConnectReceiverAddressDecisionService.Select([wifi, ethernet], _ => "10.0.0.5"));
        Assert.Null(RecceConnectReceiverAddressDecisionService.Select([wifi, ethernet], _ => "10.0.0.9"));
        Assert.Null(RecceConnectReceiverAddressDecisionService.Select([wifi, ethernet], _ => null));

        // A cancelled picker gives no session (the click handler then stops); a non-LAN address (here a
        // VPN-style 100.64/10 one) is refused.
        Assert.Null(RecceConnectReceiverSessionService.CreateSession(null));
        Assert.Throws<InvalidOperationException>(() => RecceConnectReceiverSessionService.CreateSession("100.64.0.1"));
        IReadOnlyList<string>? advertised = null;
        // The address is trimmed before it is handed to the session factory, and it is the only
        // host advertised. The factory's null! return is never used.
        RecceConnectReceiverSessionService.CreateSession(" 10.0.0.5 ", (address, hosts) => { advertised = hosts; return null!; });
        Assert.Equal(["10.0.0.5"], advertised);
    }

    private static RecceEditorReceiverSession StartLoopbackSession()
    {
        // allowLoopbackForTests lets the session bind to 127.0.0.1. Start must run before any
        // request, because PostAsync reads session.Port.
        var session = new RecceEditorReceiverSession(
            "127.0.0.1", null, 0,
            RecceSystemSecureTransportClock.Instance, RecceSystemSecureTransportRandom.Instance,
            null, null, allowLoopbackForTests: true);
        session.Start();
        return session;
    }

    private static JsonObject SampleProject() => new()
    {
        ["classifications"] = new JsonArray(new JsonObject { ["name"] = "PEC 1", ["notes"] = new JsonArray() })
    };

    /// <summary>What the tablet sends: a package sealed with the QR secret ("qr-token" key source).</summary>
    private static byte[] WritePackage(string pairingSecret)
    {
        // The manifest says the package is gzip-compressed and encrypted with a key from the
        // "qr-token" source, which matches the pairing secret passed to Encrypt.
        var manifest = new ReccePackManifest
        {
            Format = "recce",
            Version = 1,
            SchemaVersion = "recce-notes-1",
            Scope = "complete-authorized",
            Compression = "gzip",
            Encryption = new ReccePackEncryption { Iterations = 310000, KeySource = "qr-token" },
            Source = new ReccePackSource { App = "RecceNotes" }
        };
        // Encrypt returns text, and its UTF-8 bytes are what is uploaded and what the success ack
        // hash is checked against.
        return Encoding.UTF8.GetBytes(RecceProjectPackageSaveService.Encrypt(manifest, SampleProject(), pairingSecret));
    }

    /// <summary>
    /// Keeping the nonce, context, body and proof lets a test tamper with the proof, resend the
    /// same upload, or rebuild the ack context.
    /// </summary>
    private sealed record Upload(byte[] Nonce, byte[] Context, byte[] Body, byte[] Proof);

    /// <summary>The tablet's side of secure transfer v2: challenge, then one encrypted upload.</summary>
    private sealed class Tablet
    {
        private static readonly HttpClient Http = new();
        private readonly RecceEditorReceiverSession _session;
        /// <summary>
        /// The transcript binds the session id, both nonces and the challenge expiry, and every
        /// derived key depends on it. A mismatch in any of these gives different keys on the two
        /// sides.
        /// </summary>
        private readonly byte[] _sessionId, _clientNonce, _serverNonce, _transcript;
        private readonly ulong _expires;
        private readonly RecceSecureTransportKeys _keys;

        private Tablet(RecceEditorReceiverSession session, byte[] clientNonce, byte[] serverNonce, ulong expires, byte[] secret)
        {
            _session = session;
            // The session id must decode canonically to exactly 16 bytes, and the pairing secret
            // and server nonce to 32.
            _sessionId = RecceSecureTransportV2.DecodeCanonicalBase64Url(session.SessionId, 16);
            _clientNonce = clientNonce;
            _serverNonce = serverNonce;
            _expires = expires;
            _transcript = RecceSecureTransportV2.BuildTranscript(_sessionId, clientNonce, serverNonce, expires);
            // All four keys (upload, ack, client proof, server proof) come from the secret, the
            // session id and the transcript together.
            _keys = RecceSecureTransportV2.DeriveKeys(secret, _sessionId, _transcript);
        }

        /// <summary>Asks for a challenge and checks that the receiver proves it holds the QR secret.</summary>
        internal static async Task<Tablet> PairAsync(RecceEditorReceiverSession session)
        {
            // A new 32-byte client nonce is made for each pairing, so each Tablet gets its own
            // transcript and keys.
            var clientNonce = RandomNumberGenerator.GetBytes(32);
            var request = JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocol = "recceeditor-secure-transfer",
                version = 2,
                session_id = session.SessionId,
                client_nonce = RecceSecureTransportV2.EncodeBase64Url(clientNonce)
            });
            // The challenge request carries no X-Recce headers. Only the upload sends them.
            using var reply = await PostAsync(session, RecceSecureTransportV2.ChallengeEndpoint, RecceSecureTransportV2.ChallengeContentType, request, null);
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            var challenge = JsonNode.Parse(await reply.Content.ReadAsStringAsync())!.AsObject();
            var tablet = new Tablet(
                session,
                clientNonce,
                RecceSecureTransportV2.DecodeCanonicalBase64Url(challenge["server_nonce"]!.GetValue<string>(), 32),
                challenge["expires_unix"]!.GetValue<ulong>(),
                RecceSecureTransportV2.DecodeCanonicalBase64Url(session.PairingSecret, 32));
            // The tablet computes the server proof from its own keys. Equality shows the receiver
            // derived the same keys from the same QR secret.
            var expectedProof = RecceSecureTransportV2.ComputeServerProof(tablet._keys.ServerProofKey, tablet._transcript);
            Assert.Equal(RecceSecureTransportV2.EncodeBase64Url(expectedProof), challenge["server_proof"]!.GetValue<string>());
            return tablet;
        }

        internal Upload BuildUpload(byte[] package, string deviceName, string fileName)
        {
            // The plaintext record wraps the device name, file name and package, and the receiver
            // reports the first two back through the imported project.
            var record = RecceSecureTransportV2.BuildPlaintextRecord(deviceName, fileName, package);
            // A new 12-byte nonce is made for every upload, so two BuildUpload calls never share a
            // context.
            var nonce = RandomNumberGenerator.GetBytes(12);
            // The declared length is the record length plus 32, so a 1,000-byte record declares
            // 1,032. The context also binds the transcript and the nonce.
            var context = RecceSecureTransportV2.BuildUploadContext(_transcript, nonce, (ulong)(32 + record.Length));
            var body = RecceSecureTransportV2.EncryptUploadBody(_keys.UploadKey, nonce, record, context);
            // The client proof is computed over the upload context, not over the encrypted body.
            return new Upload(nonce, context, body, RecceSecureTransportV2.ComputeClientProof(_keys.ClientProofKey, context));
        }

        /// <summary>
        /// The headers give the receiver everything it needs to rebuild the transcript and the
        /// upload context, and to check the proof before it decrypts.
        /// </summary>
        internal Task<HttpResponseMessage> SendAsync(Upload upload) => PostAsync(
            _session, RecceSecureTransportV2.UploadEndpoint, RecceSecureTransportV2.UploadContentType, upload.Body,
            new Dictionary<string, string>
            {
                ["X-Recce-Protocol"] = "recceeditor-secure-transfer",
                ["X-Recce-Version"] = "2",
                ["X-Recce-Session"] = _session.SessionId,
                ["X-Recce-Client-Nonce"] = RecceSecureTransportV2.EncodeBase64Url(_clientNonce),
                ["X-Recce-Server-Nonce"] = RecceSecureTransportV2.EncodeBase64Url(_serverNonce),
                ["X-Recce-Upload-Nonce"] = RecceSecureTransportV2.EncodeBase64Url(upload.Nonce),
                ["X-Recce-Challenge-Expires"] = _expires.ToString(),
                ["X-Recce-Client-Proof"] = RecceSecureTransportV2.EncodeBase64Url(upload.Proof)
            });

        /// <summary>
        /// The ack nonce is read from bytes 4 to 15 of the reply. The ack context mixes the
        /// upload's context and body, tying the ack to that one upload.
        /// </summary>
        internal byte[] DecryptAck(Upload upload, byte[] ackBody) => RecceSecureTransportV2.DecryptAckPlaintext(
            _keys.AckKey, ackBody.AsSpan(4, 12), ackBody, RecceSecureTransportV2.BuildAckContext(upload.Context, upload.Body));

        private static Task<HttpResponseMessage> PostAsync(
            RecceEditorReceiverSession session, string path, string contentType, byte[] body, Dictionary<string, string>? headers)
        {
            // Always the loopback address: the session's advertised host is never dialled.
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{session.Port}{path}")
            {
                Content = new ByteArrayContent(body)
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The challenge call passes null headers, which becomes an empty dictionary, so only
            // the content type is set.
            foreach (var header in headers ?? new()) request.Headers.Add(header.Key, header.Value);
            return Http.SendAsync(request);
        }
    }
}
