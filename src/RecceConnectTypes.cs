using System;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// Time source for the secure transfer expiry checks; RecceSystemSecureTransportClock is the real one.
/// </summary>
internal interface IRecceSecureTransportClock
{
    long UnixTimeSeconds { get; }
}

/// <summary>
/// Source of session ids, secrets and nonces; RecceSystemSecureTransportRandom is the real one.
/// </summary>
internal interface IRecceSecureTransportRandom
{
    void Fill(Span<byte> destination);
}

internal sealed record RecceSecureChallengeRequest(byte[] SessionId, byte[] ClientNonce);

internal sealed record RecceSecureUploadRecord(string DeviceName, string FileName, byte[] PackageBytes, byte[] PackageSha256);

public sealed record RecceEditorNetworkCandidate(string Address, string InterfaceName, string InterfaceDescription, int Priority)
{
    /// <summary>
    /// The text the address picker shows for this candidate.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(InterfaceDescription)
        ? $"{Address} — {InterfaceName}"
        : $"{Address} — {InterfaceName} ({InterfaceDescription})";
}
