/*
 * Runs a one-shot LAN receiver that accepts a single encrypted project package over a minimal
 * HTTP/1.1 server on raw TCP. Start opens the listener, and CreatePairingUri then produces the QR
 * payload carrying the host list, port, session id and pairing secret. ListenLoopAsync accepts
 * sockets and hands each to HandleClientAsync, which parses headers byte by byte and routes to
 * either the challenge handshake or the authenticated upload. The first upload that decrypts and
 * opens completes the task from WaitForPackageAsync, then calls Cancel, which stops the listener
 * and closes the remaining clients. DisposeAsync waits a bounded time for handlers to finish
 * before wiping the secret bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RecceNotesPcViewerEditor
{
    /// <summary>
    /// Holds one pairing session: one session id, one pairing secret and at most one accepted
    /// package; it cannot be restarted after Start or reused after Cancel.
    /// </summary>
    public sealed class RecceEditorReceiverSession : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Caps how many connections may sit between accept and successful header authentication; a
        /// connection arriving while all 8 slots are held is closed at once with no response.
        /// </summary>
        internal const int MaxPreAuthenticationClients = 8;
        /// <summary>
        /// Limits the request line plus headers to 16 KiB; a request whose blank-line terminator
        /// has not arrived by then is treated as invalid.
        /// </summary>
        internal const int MaxHeaderBytes = 16 * 1024;
        /// <summary>
        /// The challenge body must be between 1 and 2048 bytes inclusive, otherwise the request
        /// gets a 400 before any body bytes are read.
        /// </summary>
        internal const int MaxChallengeBodyBytes = 2 * 1024;
        /// <summary>
        /// Both the socket timeouts and a cancellation timer use this 3 second window, which covers
        /// reading the headers, the challenge body and any response written before upload
        /// authentication.
        /// </summary>
        internal const int PreAuthenticationTimeoutMilliseconds = 3000;
        /// <summary>
        /// Once an upload is authenticated, the body read and the acknowledgement share a 120
        /// second overall limit, and each single read must make progress within 10 seconds.
        /// </summary>
        internal const int UploadAbsoluteTimeoutMilliseconds = 120000;
        internal const int UploadInactivityTimeoutMilliseconds = 10000;
        /// <summary>
        /// DisposeAsync stops waiting for the listener and handler tasks after 5 seconds and wipes
        /// the key material regardless.
        /// </summary>
        internal const int HandlerDrainTimeoutMilliseconds = 5000;

        /// <summary>
        /// A request carrying any of these header names, compared case-insensitively, is refused by
        /// both the challenge and the upload endpoints, even if its other headers are valid.
        /// </summary>
        private static readonly HashSet<string> ForbiddenLegacyHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "X-RecceEditor-Token", "X-Pairing-Token", "Authorization", "X-RecceNotes-Device",
            "X-Recce-Name", "X-ReccePack-Name"
        };

        private readonly TcpListener _listener;
        private readonly IRecceSecureTransportClock _clock;
        private readonly IRecceSecureTransportRandom _random;
        /// <summary>
        /// Raw bytes behind SessionId and PairingSecret are the values actually used for comparison
        /// and key derivation; DisposeAsync zeroes both arrays.
        /// </summary>
        private readonly byte[] _sessionIdBytes;
        private readonly byte[] _pairingSecretBytes;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting WaitForPackageAsync from running
        /// inline on the handler thread when TrySetResult or TrySetCanceled is called.
        /// </summary>
        private readonly TaskCompletionSource<RecceEditorReceivedPack> _received = new TaskCompletionSource<RecceEditorReceivedPack>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly RecceBoundedClientGate _preAuthenticationGate = new RecceBoundedClientGate(MaxPreAuthenticationClients);
        private readonly RecceSecureUploadGate _uploadGate = new RecceSecureUploadGate();
        private readonly RecceSecureReplayCache _replayCache = new RecceSecureReplayCache();
        /// <summary>
        /// Open sockets keyed by handler id, so Cancel and DrainHandlersAsync can close them and
        /// unblock reads that are still pending.
        /// </summary>
        private readonly ConcurrentDictionary<int, TcpClient> _clients = new ConcurrentDictionary<int, TcpClient>();
        private readonly ConcurrentDictionary<int, Task> _handlers = new ConcurrentDictionary<int, Task>();
        /// <summary>
        /// Set only by Start; it stays null if the session is disposed without being started.
        /// </summary>
        private Task? _listenTask;
        private int _nextHandlerId;
        /// <summary>
        /// _started, _stopping and _disposeState are 0/1 flags flipped with Interlocked.Exchange,
        /// so Start, Cancel and DisposeAsync each run their body at most once, even when called
        /// concurrently.
        /// </summary>
        private int _started;
        private int _stopping;
        private int _disposeState;

        public RecceEditorReceiverSession(
            string? localIpAddress = null,
            IReadOnlyList<string>? advertisedHosts = null,
            int port = 8765)
            : this(localIpAddress, advertisedHosts, port, RecceSystemSecureTransportClock.Instance,
                RecceSystemSecureTransportRandom.Instance, null, null, false)
        {
        }

        /// <summary>
        /// Validates the addresses and either generates or decodes the session id and pairing
        /// secret; supplying a sessionId or pairingSecret replaces the random values, and
        /// allowLoopbackForTests lets loopback addresses pass the private-LAN check.
        /// </summary>
        internal RecceEditorReceiverSession(
            string? localIpAddress,
            IReadOnlyList<string>? advertisedHosts,
            int port,
            IRecceSecureTransportClock clock,
            IRecceSecureTransportRandom random,
            string? sessionId,
            string? pairingSecret,
            bool allowLoopbackForTests)
        {
            // Port 0 is accepted and means an OS-chosen port, which Start reads back from the
            // bound endpoint.
            if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            var normalizedHosts = (advertisedHosts ?? Array.Empty<string>())
                .Where(host => !string.IsNullOrWhiteSpace(host))
                .Select(host => host.Trim())
                .Where(host => IsPrivateIpv4Literal(host) || (allowLoopbackForTests && IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // The selected address comes from an explicit localIpAddress first, then the first
            // surviving advertised host, and only then from interface discovery, which throws if
            // no private IPv4 candidate exists.
            var address = !string.IsNullOrWhiteSpace(localIpAddress)
                ? localIpAddress!.Trim()
                : normalizedHosts.FirstOrDefault() ?? ResolvePreferredLocalIpv4Address();
            // An explicit localIpAddress is not pre-filtered like the host list, so it is
            // validated here and throws instead of being skipped.
            if (!IsPrivateIpv4Literal(address) && !(allowLoopbackForTests && IPAddress.TryParse(address, out var localIp) && IPAddress.IsLoopback(localIp)))
            {
                throw new InvalidOperationException("Não foi encontrado um endereço IPv4 LAN privado válido para receber da RecceNotes.");
            }
            // Guarantees the selected address appears in AdvertisedHosts, placing it first when it
            // was not already in the list.
            if (!normalizedHosts.Contains(address, StringComparer.Ordinal)) normalizedHosts.Insert(0, address);
            if (normalizedHosts.Count == 0) throw new InvalidOperationException("Não foi encontrado um endereço IPv4 LAN privado válido para receber da RecceNotes.");
            LocalIpAddress = address;
            AdvertisedHosts = normalizedHosts;
            Port = port;
            if (sessionId is null)
            {
                _sessionIdBytes = new byte[RecceSecureTransportV2.SessionIdBytes];
                random.Fill(_sessionIdBytes);
                SessionId = RecceSecureTransportV2.EncodeBase64Url(_sessionIdBytes);
            }
            else
            {
                _sessionIdBytes = RecceSecureTransportV2.DecodeCanonicalBase64Url(sessionId, RecceSecureTransportV2.SessionIdBytes);
                SessionId = sessionId;
            }
            if (pairingSecret is null)
            {
                _pairingSecretBytes = new byte[RecceSecureTransportV2.PairingSecretBytes];
                random.Fill(_pairingSecretBytes);
                PairingSecret = RecceSecureTransportV2.EncodeBase64Url(_pairingSecretBytes);
            }
            else
            {
                _pairingSecretBytes = RecceSecureTransportV2.DecodeCanonicalBase64Url(pairingSecret, RecceSecureTransportV2.PairingSecretBytes);
                PairingSecret = pairingSecret;
            }
            // The listener binds every IPv4 interface on Port; LocalIpAddress only decides what is
            // advertised in the URLs and the QR.
            _listener = new TcpListener(IPAddress.Any, Port);
        }

        public string LocalIpAddress { get; }
        public IReadOnlyList<string> AdvertisedHosts { get; }
        public int Port { get; private set; }
        /// <summary>
        /// Uses the port as known at the time of the call, so with port 0 the URL is only
        /// meaningful after Start has replaced Port with the bound one.
        /// </summary>
        public string BaseAddress => $"http://{LocalIpAddress}:{Port}";
        public string ReceiveEndpoint => "/recceeditor/v2/reccepack";
        public string ReceiveUrl => BaseAddress + ReceiveEndpoint;
        public string SessionId { get; }
        internal string PairingSecret { get; }
        internal int ActivePreAuthenticationClients => _preAuthenticationGate.Active;
        internal int ActiveHandlerCount => _handlers.Count;
        internal bool UploadActive => _uploadGate.IsActive;
        internal int ReplayEntryCount => _replayCache.Count;

        /// <summary>
        /// Starting twice throws, and starting after DisposeAsync throws ObjectDisposedException;
        /// the accept loop runs on the thread pool under the session cancellation token.
        /// </summary>
        public void Start()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("A sessão de recepção já foi iniciada.");
            _listener.Start();
            // Replaces the requested port with the port actually bound, which matters when 0 was
            // passed.
            if (_listener.LocalEndpoint is IPEndPoint endpoint) Port = endpoint.Port;
            _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        /// <summary>
        /// The task completes with the first accepted package, faults if the listener fails
        /// unexpectedly, and is cancelled by Cancel or disposal when no package was accepted.
        /// </summary>
        public Task<RecceEditorReceivedPack> WaitForPackageAsync() => _received.Task;

        /// <summary>
        /// The returned URI holds the pairing secret in clear text, so whoever reads the QR can
        /// both complete the challenge and authenticate an upload.
        /// </summary>
        public string CreatePairingUri()
        {
            if (Volatile.Read(ref _started) == 0) throw new InvalidOperationException("Inicie a sessão antes de criar o QR.");
            // Loopback addresses admitted by the test constructor fail this check, so a QR can
            // never advertise anything other than private IPv4 literals.
            if (!IsPrivateIpv4Literal(LocalIpAddress) || AdvertisedHosts.Any(host => !IsPrivateIpv4Literal(host)))
            {
                throw new InvalidOperationException("O QR só pode anunciar endereços IPv4 LAN privados.");
            }
            var selectedHost = Uri.EscapeDataString(LocalIpAddress);
            // Hosts are joined without escaping because each one has passed IsPrivateIpv4Literal
            // and so contains only digits and dots.
            var hostsCsv = string.Join(",", AdvertisedHosts);
            return $"recceeditor://pair?host={selectedHost}&hosts={hostsCsv}&port={Port}&session={SessionId}&secret={PairingSecret}&version=2";
        }

        /// <summary>
        /// Accepts connections until cancelled; a cancellation or a disposed listener ends the loop
        /// quietly, while any other accept failure is logged and faults the package task.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        RecceDiagnosticsService.LogException("RecceConnect v2 listener", ex);
                        _received.TrySetException(new IOException("O receptor seguro da RecceNotes terminou inesperadamente."));
                    }
                    break;
                }
                // A full pre-authentication gate means the socket is closed here with no HTTP
                // response, and the loop continues accepting.
                var gateLease = _preAuthenticationGate.TryEnter();
                if (gateLease is null)
                {
                    client.Dispose();
                    continue;
                }
                var id = Interlocked.Increment(ref _nextHandlerId);
                _clients[id] = client;
                // TrackClientAsync first awaits this signal, so _handlers[id] is always stored
                // before its finally block can run TryRemove; otherwise a handler that finished
                // very quickly could leave a stale entry behind that DrainHandlersAsync would
                // still wait on.
                var gatedStart = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var handler = TrackClientAsync(id, client, gateLease, gatedStart.Task, cancellationToken);
                _handlers[id] = handler;
                // Because the signal was created with RunContinuationsAsynchronously, the handler
                // resumes on the thread pool instead of inside this loop, so the next accept is
                // not delayed.
                gatedStart.SetResult(true);
            }
        }

        /// <summary>
        /// Owns cleanup for one connection: whatever way HandleClientAsync ends, the socket is
        /// closed, the gate slot is released and the id is removed from both dictionaries.
        /// </summary>
        private async Task TrackClientAsync(int id, TcpClient client, IDisposable gateLease, Task startSignal, CancellationToken cancellationToken)
        {
            await startSignal.ConfigureAwait(false);
            try { await HandleClientAsync(client, gateLease, cancellationToken).ConfigureAwait(false); }
            finally { _clients.TryRemove(id, out _); client.Dispose(); gateLease.Dispose(); _handlers.TryRemove(id, out _); }
        }

        /// <summary>
        /// Reads the headers within the pre-authentication window and routes the request by exact
        /// method and path; any other combination gets a 404, and the connection always closes
        /// after a single response.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, IDisposable preAuthenticationLease, CancellationToken sessionCancellation)
        {
            try
            {
                client.NoDelay = true;
                client.ReceiveTimeout = PreAuthenticationTimeoutMilliseconds;
                client.SendTimeout = PreAuthenticationTimeoutMilliseconds;
                using var stream = client.GetStream();
                // The linked source fires either when the session is cancelled or after 3 seconds,
                // and is passed on to the handlers for everything done before upload
                // authentication.
                using var preAuthentication = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation);
                preAuthentication.CancelAfter(PreAuthenticationTimeoutMilliseconds);
                var request = await ReadHttpHeadersOnlyAsync(stream, preAuthentication.Token).ConfigureAwait(false);
                // Null covers EOF, non-ASCII bytes, oversize headers and every parse rejection,
                // and all of these receive the same 400.
                if (request is null) { await WriteShortResponseAsync(stream, 400, "Pedido inválido.", preAuthentication.Token).ConfigureAwait(false); return; }

                if (request.Method == "POST" && request.Path == "/recceeditor/v2/challenge")
                {
                    await HandleChallengeAsync(stream, request, preAuthentication.Token).ConfigureAwait(false);
                    return;
                }
                if (request.Method == "POST" && request.Path == "/recceeditor/v2/reccepack")
                {
                    await HandleUploadAsync(stream, request, preAuthenticationLease, preAuthentication.Token, sessionCancellation).ConfigureAwait(false);
                    return;
                }
                await WriteShortResponseAsync(stream, 404, "Endpoint não encontrado.", preAuthentication.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by Cancel or disposal is expected and not logged; only the
                // 3 second timeout is reported.
                if (!sessionCancellation.IsCancellationRequested)
                {
                    RecceDiagnosticsService.LogWarning("RecceConnect v2 client", "Cliente terminou por timeout pré-autenticação.");
                }
            }
            catch (Exception ex)
            {
                // Details avoid body/token/package contents; metadata type only is enough here.
                RecceDiagnosticsService.LogWarning("RecceConnect v2 client", $"Pedido recusado ({ex.GetType().Name}).");
            }
        }

        /// <summary>
        /// Answers the client nonce with a server nonce, an expiry 30 seconds after the clock
        /// reading and a proof keyed from the pairing secret; every failure yields the same 400
        /// text, so the response does not show which check failed.
        /// </summary>
        private async Task HandleChallengeAsync(NetworkStream stream, SimpleHttpRequest request, CancellationToken cancellationToken)
        {
            if (!HasExactContentType(request, "application/json") ||
                request.ContentLength < 1 || request.ContentLength > MaxChallengeBodyBytes ||
                ContainsForbiddenLegacyHeader(request.Headers))
            { await WriteShortResponseAsync(stream, 400, "Pedido não autorizado.", cancellationToken).ConfigureAwait(false); return; }

            byte[] body;
            try { body = await ReadRequestBodyAsync(stream, request.ContentLength, cancellationToken).ConfigureAwait(false); }
            catch { await WriteShortResponseAsync(stream, 400, "Pedido não autorizado.", cancellationToken).ConfigureAwait(false); return; }

            RecceSecureChallengeRequest? challenge = null;
            byte[]? serverNonce = null, transcript = null, proof = null;
            try
            {
                challenge = RecceSecureTransportV2.ParseChallengeRequest(body);
                // Compared in fixed time against the stored session id, so a request aimed at
                // another session is rejected before any nonce or key work happens.
                if (!RecceSecureTransportV2.FixedTimeEquals(challenge.SessionId, _sessionIdBytes))
                    throw new InvalidDataException("Sessão inválida.");
                serverNonce = new byte[RecceSecureTransportV2.ServerNonceBytes];
                _random.Fill(serverNonce);
                var now = _clock.UnixTimeSeconds;
                // Rejects negative clock values and values within 30 of long.MaxValue so that the
                // addition below cannot overflow before the cast to ulong.
                if (now is < 0 or > long.MaxValue - 30)
                    throw new InvalidOperationException("Relógio fora dos limites.");
                var expires = checked((ulong)(now + 30));
                transcript = RecceSecureTransportV2.BuildTranscript(_sessionIdBytes, challenge.ClientNonce, serverNonce, expires);
                // Keys are derived per challenge from the secret, the session id and this
                // transcript, and are disposed as soon as the proof has been computed.
                using var keys = RecceSecureTransportV2.DeriveKeys(_pairingSecretBytes, _sessionIdBytes, transcript);
                proof = RecceSecureTransportV2.ComputeServerProof(keys.ServerProofKey, transcript);
                var response = RecceSecureTransportV2.BuildChallengeResponse(
                    _sessionIdBytes, challenge.ClientNonce, serverNonce, expires, proof);
                await WriteResponseAsync(stream, 200, "application/json", response, cancellationToken).ConfigureAwait(false);
            }
            catch { await WriteShortResponseAsync(stream, 400, "Pedido não autorizado.", cancellationToken).ConfigureAwait(false); }
            finally
            {
                // Request bodies, nonces, transcript and proof are all wiped, whether the
                // challenge succeeded or failed.
                CryptographicOperations.ZeroMemory(body);
                if (challenge is not null)
                {
                    CryptographicOperations.ZeroMemory(challenge.SessionId);
                    CryptographicOperations.ZeroMemory(challenge.ClientNonce);
                }
                if (serverNonce is not null) CryptographicOperations.ZeroMemory(serverNonce);
                if (transcript is not null) CryptographicOperations.ZeroMemory(transcript);
                if (proof is not null) CryptographicOperations.ZeroMemory(proof);
            }
        }

        /// <summary>
        /// Authenticates the upload from its headers alone before reading any body, then reserves
        /// the replay id, takes the single upload slot, reads and decrypts the body, opens the
        /// package and answers with an encrypted acknowledgement.
        /// </summary>
        private async Task HandleUploadAsync(NetworkStream stream, SimpleHttpRequest request, IDisposable preAuthenticationLease, CancellationToken preAuthenticationCancellation, CancellationToken sessionCancellation)
        {
            // Header-level failures return 401 with no body read; a body length limit is enforced
            // here, before any buffer is allocated.
            if (!HasExactContentType(request, "application/vnd.recce.secure-transfer-v2") ||
                request.ContentLength < 1 || request.ContentLength > RecceSecureTransportV2.MaxSecureUploadBodyBytes ||
                ContainsForbiddenLegacyHeader(request.Headers))
            { await WriteShortResponseAsync(stream, 401, "Pedido não autorizado.", preAuthenticationCancellation).ConfigureAwait(false); return; }

            RecceSecureUploadAuthentication authentication;
            try
            {
                // The upload is authenticated from header values, the declared length and the
                // current clock, before a single body byte is consumed.
                authentication = RecceSecureTransportV2.AuthenticateUploadHeaders(
                    request.Headers, request.ContentLength, _sessionIdBytes, _pairingSecretBytes, _clock.UnixTimeSeconds);
            }
            catch { await WriteShortResponseAsync(stream, 401, "Pedido não autorizado.", preAuthenticationCancellation).ConfigureAwait(false); return; }

            // After authentication the connection gives up its pre-authentication slot, so a long
            // upload does not keep one of the 8 slots occupied; TrackClientAsync disposes the same
            // lease again in its finally block.
            preAuthenticationLease.Dispose();
            using (authentication)
            {
                // The replay id is reserved before the busy check, so a request turned away
                // because another upload is active has still used its id, and resending it yields
                // the "already used" 409.
                if (!_replayCache.TryReserve(authentication.ReplayId, authentication.ExpiresUnixSeconds, _clock.UnixTimeSeconds))
                { await WriteShortResponseAsync(stream, 409, "Pedido já utilizado ou indisponível.", preAuthenticationCancellation).ConfigureAwait(false); return; }

                // Only one authenticated upload may read a body at a time; a second one gets 409
                // while the first holds the lease.
                var uploadLease = _uploadGate.TryEnter();
                if (uploadLease is null)
                { await WriteShortResponseAsync(stream, 409, "Recepção segura ocupada.", preAuthenticationCancellation).ConfigureAwait(false); return; }

                using (uploadLease)
                {
                    byte[]? body = null;
                    RecceSecureUploadRecord? record = null;
                    var accepted = false;
                    try
                    {
                        // The overall 120 second limit is linked to the session token and not to
                        // the 3 second pre-authentication token, so the shorter window no longer
                        // applies to the body read.
                        using var absoluteUpload = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation);
                        absoluteUpload.CancelAfter(UploadAbsoluteTimeoutMilliseconds);
                        body = await ReadRequestBodyWithInactivityAsync(stream, request.ContentLength, absoluteUpload.Token).ConfigureAwait(false);
                        byte[] plaintext;
                        try
                        {
                            plaintext = RecceSecureTransportV2.DecryptUploadPlaintext(
                                authentication.Keys.UploadKey, authentication.UploadNonce, body, authentication.UploadContext);
                        }
                        catch { await WriteAuthenticatedErrorAsync(stream, authentication, body, "invalid_secure_body", 422, absoluteUpload.Token).ConfigureAwait(false); return; }
                        try { record = RecceSecureTransportV2.ParsePlaintextRecord(plaintext); }
                        catch { await WriteAuthenticatedErrorAsync(stream, authentication, body, "invalid_secure_body", 422, absoluteUpload.Token).ConfigureAwait(false); return; }
                        finally { CryptographicOperations.ZeroMemory(plaintext); }

                        RecceProjectPackageOpenResult openResult;
                        // The raw pairing secret string is reused as the package password, so a
                        // package from a device with a different secret fails here with
                        // invalid_reccepack.
                        try { openResult = RecceProjectPackageOpenService.OpenEncryptedRecceProjectWithRawSecret(record.PackageBytes, PairingSecret); }
                        catch { await WriteAuthenticatedErrorAsync(stream, authentication, body, "invalid_reccepack", 422, absoluteUpload.Token).ConfigureAwait(false); return; }

                        // The acknowledgement context binds the reply to this exact upload context
                        // and body, so it cannot be replayed as the reply to another upload.
                        var ackContext = RecceSecureTransportV2.BuildAckContext(authentication.UploadContext, body);
                        var ackPlaintext = RecceSecureTransportV2.BuildSuccessAckPlaintext(record.PackageSha256);
                        var ackNonce = new byte[RecceSecureTransportV2.AesNonceBytes];
                        _random.Fill(ackNonce);
                        var ackBody = RecceSecureTransportV2.EncryptAckBody(authentication.Keys.AckKey, ackNonce, ackPlaintext, ackContext);
                        try { await WriteResponseAsync(stream, 200, "application/vnd.recce.secure-ack-v2", ackBody, absoluteUpload.Token).ConfigureAwait(false); }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(ackContext);
                            CryptographicOperations.ZeroMemory(ackPlaintext);
                            CryptographicOperations.ZeroMemory(ackNonce);
                            CryptographicOperations.ZeroMemory(ackBody);
                        }
                        // The acknowledgement has been written and flushed before the package is
                        // published, so a failed write means the upload is not accepted and the
                        // package bytes are wiped.
                        accepted = true;
                        var received = new RecceEditorReceivedPack(
                            record.PackageBytes,
                            record.DeviceName,
                            RecceFileContract.NormalizeReceivedFileName(record.FileName),
                            openResult.Payload,
                            openResult.Manifest,
                            openResult.Contract);
                        // Publishing the result and then calling Cancel ends the whole session
                        // after the first good package; the TrySetCanceled inside Cancel then has
                        // no effect because the task is already complete.
                        _received.TrySetResult(received);
                        Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                        if (!sessionCancellation.IsCancellationRequested)
                        {
                            RecceDiagnosticsService.LogWarning("RecceConnect v2 upload", "Upload autenticado terminou por timeout.");
                        }
                    }
                    catch (Exception ex)
                    {
                        RecceDiagnosticsService.LogWarning("RecceConnect v2 upload", $"Upload autenticado recusado ({ex.GetType().Name}).");
                    }
                    finally
                    {
                        if (body is not null) CryptographicOperations.ZeroMemory(body);
                        if (record is not null)
                        {
                            CryptographicOperations.ZeroMemory(record.PackageSha256);
                            // On success PackageBytes now belong to the RecceEditorReceivedPack
                            // handed to the caller, so they are only wiped when the package was
                            // not accepted.
                            if (!accepted) CryptographicOperations.ZeroMemory(record.PackageBytes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an error acknowledgement the same way as the success one, with a fresh random
        /// nonce and the same context binding, so the client can verify it using the keys it
        /// derived.
        /// </summary>
        private async Task WriteAuthenticatedErrorAsync(NetworkStream stream, RecceSecureUploadAuthentication authentication, byte[] uploadBody, string code, int statusCode, CancellationToken cancellationToken)
        {
            var ackContext = RecceSecureTransportV2.BuildAckContext(authentication.UploadContext, uploadBody);
            var plaintext = RecceSecureTransportV2.BuildErrorAckPlaintext(code);
            var nonce = new byte[RecceSecureTransportV2.AesNonceBytes];
            _random.Fill(nonce);
            var ack = RecceSecureTransportV2.EncryptAckBody(authentication.Keys.AckKey, nonce, plaintext, ackContext);
            try { await WriteResponseAsync(stream, statusCode, "application/vnd.recce.secure-ack-v2", ack, cancellationToken).ConfigureAwait(false); }
            finally
            {
                CryptographicOperations.ZeroMemory(ackContext);
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(ack);
            }
        }

        /// <summary>
        /// Requires the whole Content-Type value to equal the expected type, ignoring case; a
        /// parameter such as "; charset=utf-8" makes the check fail.
        /// </summary>
        private static bool HasExactContentType(SimpleHttpRequest request, string expected)
            => request.Headers.TryGetValue("Content-Type", out var value) && string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Passes the HashSet's Contains as the predicate, so the forbidden set's case-insensitive
        /// comparer decides each match.
        /// </summary>
        private static bool ContainsForbiddenLegacyHeader(IReadOnlyDictionary<string, string> headers)
            => headers.Keys.Any(ForbiddenLegacyHeaders.Contains);

        /// <summary>
        /// Reads one byte at a time so that no body bytes are consumed past the blank line, because
        /// the body is read afterwards from the same stream; a byte above 127 or EOF before the
        /// terminator returns null.
        /// </summary>
        private static async Task<SimpleHttpRequest?> ReadHttpHeadersOnlyAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            using var headerBuffer = new MemoryStream();
            var oneByte = new byte[1];
            while (headerBuffer.Length < MaxHeaderBytes)
            {
                var read = await stream.ReadAsync(oneByte.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
                if (read <= 0) return null;
                if (oneByte[0] > 127) return null;
                headerBuffer.WriteByte(oneByte[0]);
                if (headerBuffer.Length >= 4)
                {
                    var data = headerBuffer.GetBuffer();
                    var length = checked((int)headerBuffer.Length);
                    // Checks only the last four bytes for CRLF CRLF; the terminator is removed
                    // before parsing, so the final header line is not followed by an empty line.
                    if (data[length - 4] == '\r' && data[length - 3] == '\n' && data[length - 2] == '\r' && data[length - 1] == '\n')
                        return ParseHttpHeaders(data.AsSpan(0, length - 4));
                }
            }
            return null;
        }

        private static SimpleHttpRequest? ParseHttpHeaders(ReadOnlySpan<byte> headerBytes)
        {
            // Splits only on CRLF, so a lone LF stays inside a line and its characters then fail
            // the header-name check.
            var lines = System.Text.Encoding.ASCII.GetString(headerBytes).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length < 1) return null;
            var requestParts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Requires exactly three parts and literally HTTP/1.1, and refuses any path containing
            // '?', so query strings are never routed.
            if (requestParts.Length != 3 || requestParts[2] != "HTTP/1.1" || requestParts[1].Contains('?')) return null;
            // Non-POST requests skip header parsing and carry ContentLength -1; they can only
            // reach the 404 branch because both routes require POST.
            if (requestParts[0] != "POST") return new SimpleHttpRequest(requestParts[0], requestParts[1], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), -1);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrEmpty(lines[i])) continue;
                var colon = lines[i].IndexOf(':');
                if (colon <= 0) return null;
                var name = lines[i][..colon].Trim();
                var value = lines[i][(colon + 1)..].Trim();
                // A repeated header name, compared case-insensitively, makes the whole request
                // invalid, so a later value can never override an earlier one.
                if (string.IsNullOrEmpty(name) || !IsValidHeaderName(name) || !headers.TryAdd(name, value)) return null;
            }
            // Only Content-Length framing is supported; any Transfer-Encoding header rejects the
            // request, whatever its value.
            if (headers.ContainsKey("Transfer-Encoding")) return null;
            // Content-Length must be canonical decimal digits: "0100" parses to 100, but "100" !=
            // "0100" so it is rejected, as are signs, spaces and values above int.MaxValue.
            if (!headers.TryGetValue("Content-Length", out var contentLengthText) ||
                !int.TryParse(contentLengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var contentLength) ||
                contentLength.ToString(CultureInfo.InvariantCulture) != contentLengthText || contentLength < 0) return null;
            return new SimpleHttpRequest(requestParts[0], requestParts[1], headers, contentLength);
        }

        /// <summary>
        /// Header names may contain only ASCII letters, digits, '-' and '_'; anything else rejects
        /// the request.
        /// </summary>
        private static bool IsValidHeaderName(string name) => name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

        /// <summary>
        /// Reads exactly contentLength bytes under the caller's token; if the peer closes early the
        /// partial buffer is zeroed before EndOfStreamException is thrown.
        /// </summary>
        private static async Task<byte[]> ReadRequestBodyAsync(NetworkStream stream, int contentLength, CancellationToken cancellationToken)
        {
            if (contentLength < 0) throw new InvalidDataException("Content-Length inválido.");
            var body = new byte[contentLength];
            var offset = 0;
            while (offset < contentLength)
            {
                var read = await stream.ReadAsync(body.AsMemory(offset, contentLength - offset), cancellationToken).ConfigureAwait(false);
                if (read <= 0) { CryptographicOperations.ZeroMemory(body); throw new EndOfStreamException("Pedido terminou antes do corpo completo."); }
                offset += read;
            }
            return body;
        }

        /// <summary>
        /// Uses a fresh 10 second timer for every read, linked to the 120 second overall token, so
        /// a peer that stalls for 10 seconds is cut off even when little total time has passed, and
        /// a steady slow sender still stops at 120 seconds.
        /// </summary>
        private static async Task<byte[]> ReadRequestBodyWithInactivityAsync(NetworkStream stream, int contentLength, CancellationToken absoluteCancellation)
        {
            var body = new byte[contentLength];
            var offset = 0;
            try
            {
                while (offset < contentLength)
                {
                    using var inactivity = CancellationTokenSource.CreateLinkedTokenSource(absoluteCancellation);
                    inactivity.CancelAfter(UploadInactivityTimeoutMilliseconds);
                    var read = await stream.ReadAsync(body.AsMemory(offset, contentLength - offset), inactivity.Token).ConfigureAwait(false);
                    if (read <= 0) throw new EndOfStreamException("Upload terminou antes do corpo completo.");
                    offset += read;
                }
                return body;
            }
            catch
            {
                // Timeouts, EOF or any other failure wipe the partial body before the exception
                // propagates.
                CryptographicOperations.ZeroMemory(body);
                throw;
            }
        }

        private static Task WriteShortResponseAsync(NetworkStream stream, int statusCode, string message, CancellationToken cancellationToken)
            => WriteResponseAsync(stream, statusCode, "text/plain; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(message), cancellationToken);

        /// <summary>
        /// Writes a complete response with Connection: close, matching the single request each
        /// connection serves; status codes missing from the table are sent with the reason phrase
        /// "Error".
        /// </summary>
        private static async Task WriteResponseAsync(NetworkStream stream, int statusCode, string contentType, byte[] body, CancellationToken cancellationToken)
        {
            var statusText = statusCode switch
            {
                200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", 409 => "Conflict",
                413 => "Payload Too Large", 415 => "Unsupported Media Type", 422 => "Unprocessable Entity", 503 => "Service Unavailable", _ => "Error"
            };
            var headerBytes = System.Text.Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {statusCode} {statusText}\r\n" +
                $"Content-Type: {contentType}\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n\r\n");
            await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
            if (body.Length > 0) await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists private IPv4 addresses on interfaces that are up, skipping names or descriptions
        /// that suggest VPN, virtual or loopback adapters; enumeration errors are logged and
        /// whatever was collected is returned.
        /// </summary>
        public static IReadOnlyList<RecceEditorNetworkCandidate> GetLocalIpv4Candidates()
        {
            var candidates = new List<RecceEditorNetworkCandidate>();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                    var name = networkInterface.Name ?? string.Empty;
                    var description = networkInterface.Description ?? string.Empty;
                    var type = networkInterface.NetworkInterfaceType;
                    foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = unicast.Address.ToString();
                        if (!IsPrivateIpv4Literal(ip)) continue;
                        var priority = ScoreLocalAddress(ip, name, description, type);
                        if (priority >= 0) candidates.Add(new RecceEditorNetworkCandidate(ip, name, description, priority));
                    }
                }
            }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogException("RecceConnect v2 local IP discovery", ex);
            }
            return candidates
                .GroupBy(candidate => candidate.Address, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(candidate => candidate.Priority).First())
                .OrderByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.Address, StringComparer.Ordinal)
                .ToList();
        }

        internal static bool IsPrivateIpv4Literal(string? text)
        {
            if (string.IsNullOrWhiteSpace(text) || !IPAddress.TryParse(text, out var ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != text)
            {
                return false;
            }

            var bytes = ip.GetAddressBytes();
            return bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                (bytes[0] == 192 && bytes[1] == 168);
        }

        /// <summary>
        /// Picks the top-ranked candidate, which is why the constructor throws when discovery finds
        /// nothing usable.
        /// </summary>
        private static string ResolvePreferredLocalIpv4Address()
        {
            var candidates = GetLocalIpv4Candidates();
            if (candidates.Count <= 0) throw new InvalidOperationException("Não foi encontrado um IP LAN privado válido para gerar o QR.");
            return candidates[0].Address;
        }

        /// <summary>
        /// Returns -1 for excluded adapters; otherwise starts at 300 for 192.168, 250 for 10 and
        /// 230 for 172.16–31, then adds 40 for Wi-Fi or 30 for Ethernet types, e.g. 10.x on Gigabit
        /// Ethernet gives 250 + 30 = 280.
        /// </summary>
        private static int ScoreLocalAddress(string ip, string interfaceName, string interfaceDescription, NetworkInterfaceType type)
        {
            var lower = (interfaceName + " " + interfaceDescription).ToLowerInvariant();
            // Substring matching on the lowercased name plus description, so any adapter whose
            // text contains one of these words is dropped, whatever its address.
            if (lower.Contains("tailscale") || lower.Contains("vpn") || lower.Contains("virtual") || lower.Contains("hyper-v") ||
                lower.Contains("vmware") || lower.Contains("virtualbox") || lower.Contains("wintun") || lower.Contains("tap") || lower.Contains("loopback"))
            {
                return -1;
            }
            var priority = ip.StartsWith("192.168.", StringComparison.Ordinal) ? 300 :
                ip.StartsWith("10.", StringComparison.Ordinal) ? 250 : 230;
            if (type == NetworkInterfaceType.Wireless80211) priority += 40;
            if (type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet) priority += 30;
            return priority;
        }

        /// <summary>
        /// Runs only once: cancels the token, stops the listener, closes open sockets so that
        /// pending reads end, and cancels the package task if no result was set yet; it does not
        /// wait for handlers.
        /// </summary>
        public void Cancel()
        {
            if (Interlocked.Exchange(ref _stopping, 1) != 0) return;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            try { _listener.Stop(); } catch (Exception) { }
            foreach (var client in _clients.Values) { try { client.Dispose(); } catch (Exception) { } }
            _received.TrySetCanceled();
        }

        /// <summary>
        /// After Cancel, waits at most 5 seconds for the listener and handlers; a timeout or
        /// handler error is swallowed, and the secret bytes are zeroed either way.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            Cancel();
            try
            {
                await DrainHandlersAsync().WaitAsync(TimeSpan.FromMilliseconds(HandlerDrainTimeoutMilliseconds)).ConfigureAwait(false);
            }
            catch (Exception) { }
            _cts.Dispose();
            CryptographicOperations.ZeroMemory(_sessionIdBytes);
            CryptographicOperations.ZeroMemory(_pairingSecretBytes);
        }

        private async Task DrainHandlersAsync()
        {
            if (_listenTask is not null)
            {
                try { await _listenTask.ConfigureAwait(false); }
                catch (Exception) { }
            }
            // Closes sockets again after the listener has exited, covering clients registered
            // between Cancel's own close pass and the end of the accept loop.
            foreach (var client in _clients.Values) { try { client.Dispose(); } catch (Exception) { } }
            var handlers = _handlers.Values.ToArray();
            if (handlers.Length > 0) await Task.WhenAll(handlers).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks the calling thread on DisposeAsync, so it can take up to the 5 second drain
        /// limit.
        /// </summary>
        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// ContentLength is -1 for non-POST requests, whose header dictionary is always empty.
        /// </summary>
        private sealed record SimpleHttpRequest(string Method, string Path, Dictionary<string, string> Headers, int ContentLength);
    }
}
