/*
 * Supplies the system clock and the cryptographic random source behind the secure-transport
 * interfaces, plus holders for the derived keys and for the per-upload authentication values. Both
 * holders zero their byte arrays on Dispose, and disposing the authentication holder also disposes
 * its keys.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
namespace RecceNotesPcViewerEditor
{
    internal sealed class RecceSystemSecureTransportClock : IRecceSecureTransportClock
    {
        /// <summary>
        /// A shared stateless instance that reads the current UTC time as whole seconds since the
        /// Unix epoch on each access.
        /// </summary>
        internal static RecceSystemSecureTransportClock Instance { get; } = new();
        public long UnixTimeSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    internal sealed class RecceSystemSecureTransportRandom : IRecceSecureTransportRandom
    {
        internal static RecceSystemSecureTransportRandom Instance { get; } = new();
        /// <summary>
        /// Fills the whole span from the operating system's cryptographic random generator.
        /// </summary>
        public void Fill(Span<byte> destination) => RandomNumberGenerator.Fill(destination);
    }

    internal sealed class RecceSecureTransportKeys : IDisposable
    {
        /// <summary>
        /// The arrays are stored by reference without copying, so Dispose zeroes the caller's own
        /// arrays, and callers must not expect their contents to survive it.
        /// </summary>
        internal RecceSecureTransportKeys(byte[] salt, byte[] prk, byte[] serverProofKey, byte[] clientProofKey, byte[] uploadKey, byte[] ackKey)
        {
            Salt = salt;
            Prk = prk;
            ServerProofKey = serverProofKey;
            ClientProofKey = clientProofKey;
            UploadKey = uploadKey;
            AckKey = ackKey;
        }
        internal byte[] Salt { get; }
        internal byte[] Prk { get; }
        internal byte[] ServerProofKey { get; }
        internal byte[] ClientProofKey { get; }
        internal byte[] UploadKey { get; }
        internal byte[] AckKey { get; }
        /// <summary>
        /// Overwrites each array in place. Afterwards the properties still return the same arrays,
        /// but with every byte zero, and calling it again simply zeroes them again.
        /// </summary>
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Salt);
            CryptographicOperations.ZeroMemory(Prk);
            CryptographicOperations.ZeroMemory(ServerProofKey);
            CryptographicOperations.ZeroMemory(ClientProofKey);
            CryptographicOperations.ZeroMemory(UploadKey);
            CryptographicOperations.ZeroMemory(AckKey);
        }
    }

    internal sealed class RecceSecureUploadAuthentication : IDisposable
    {
        /// <summary>
        /// Byte arrays and keys are kept by reference. ExpiresUnixSeconds and BodyLength are plain
        /// values that Dispose does not clear.
        /// </summary>
        internal RecceSecureUploadAuthentication(
            byte[] clientNonce,
            byte[] serverNonce,
            byte[] uploadNonce,
            ulong expiresUnixSeconds,
            int bodyLength,
            byte[] transcript,
            byte[] uploadContext,
            byte[] replayId,
            RecceSecureTransportKeys keys)
        {
            ClientNonce = clientNonce;
            ServerNonce = serverNonce;
            UploadNonce = uploadNonce;
            ExpiresUnixSeconds = expiresUnixSeconds;
            BodyLength = bodyLength;
            Transcript = transcript;
            UploadContext = uploadContext;
            ReplayId = replayId;
            Keys = keys;
        }

        internal byte[] ClientNonce { get; }
        internal byte[] ServerNonce { get; }
        internal byte[] UploadNonce { get; }
        internal ulong ExpiresUnixSeconds { get; }
        internal int BodyLength { get; }
        internal byte[] Transcript { get; }
        internal byte[] UploadContext { get; }
        internal byte[] ReplayId { get; }
        internal RecceSecureTransportKeys Keys { get; }
        /// <summary>
        /// This object owns Keys: disposing it clears the nonces, transcript, upload context and
        /// replay id, then clears the keys too. Keys still needed elsewhere must therefore outlive
        /// this call.
        /// </summary>
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(ClientNonce);
            CryptographicOperations.ZeroMemory(ServerNonce);
            CryptographicOperations.ZeroMemory(UploadNonce);
            CryptographicOperations.ZeroMemory(Transcript);
            CryptographicOperations.ZeroMemory(UploadContext);
            CryptographicOperations.ZeroMemory(ReplayId);
            Keys.Dispose();
        }
    }
}
