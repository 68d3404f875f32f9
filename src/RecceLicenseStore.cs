/*
 * Keeps the editor's license snapshot as indented JSON in a per-user local application data
 * folder, next to a device id file. Load and Save both first run NormalizeForThisDevice, then a
 * paid-pack snapshot with a license key gets an HMAC-SHA256 signature over its fields. Load checks
 * that signature and swaps a failing snapshot for a saved demo one. Writes go through
 * AtomicFileReplacementService, and SaveToPath and LoadOrCreateDeviceIdAtPath take an
 * AtomicFileOperations to pass on to it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RecceNotesPcViewerEditor;

internal static class RecceLicenseStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Normalization runs before the signature check because SaveToPath signed the snapshot after
    /// normalizing, so a blank DeviceId or DeviceName must be filled the same way before
    /// recomputing.
    /// </summary>
    internal static RecceLicenseSnapshot Load()
    {
        Directory.CreateDirectory(StoreDirectory);
        var deviceId = LoadOrCreateDeviceId();

        if (!File.Exists(StorePath))
        {
            var snapshot = RecceLicenseSnapshot.CreateDemo(deviceId);
            Save(snapshot);
            return snapshot;
        }

        try
        {
            // A file holding just the JSON literal null deserializes to null and becomes a demo
            // snapshot, which is not saved here.
            var snapshot = JsonSerializer.Deserialize<RecceLicenseSnapshot>(File.ReadAllText(StorePath), JsonOptions)
                           ?? RecceLicenseSnapshot.CreateDemo(deviceId);
            NormalizeForThisDevice(snapshot, deviceId);
            // Snapshots without a license key or not marked as a paid pack skip the check and load
            // as they are.
            if (RequiresLocalSignature(snapshot) && !HasValidLocalSignature(snapshot))
            {
                var demo = RecceLicenseSnapshot.CreateDemo(deviceId);
                demo.Message = "A licença local não pôde ser confirmada. Valide novamente a licença para activar as funções pagas.";
                Save(demo);
                return demo;
            }

            return snapshot;
        }
        catch
        {
            // Any read, parse or save failure returns an unsaved demo, so the bad file stays on
            // disk until the next Save.
            return RecceLicenseSnapshot.CreateDemo(deviceId);
        }
    }

    internal static void Save(RecceLicenseSnapshot snapshot)
    {
        Directory.CreateDirectory(StoreDirectory);
        SaveToPath(
            snapshot,
            StorePath,
            string.IsNullOrWhiteSpace(snapshot.DeviceId) ? LoadOrCreateDeviceId() : snapshot.DeviceId);
    }

    /// <summary>
    /// The snapshot is changed in place: DeviceId, Role, Platform, DeviceName and LocalSignature
    /// are set here before serializing, so callers see the updated values.
    /// </summary>
    internal static void SaveToPath(
        RecceLicenseSnapshot snapshot,
        string storePath,
        string deviceId,
        AtomicFileOperations? operations = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        NormalizeForThisDevice(snapshot, deviceId);

        // Non-paid snapshots get a null signature, so a stale signature from an earlier paid state
        // is never written.
        snapshot.LocalSignature = RequiresLocalSignature(snapshot)
            ? ComputeLocalSignature(snapshot)
            : null;

        AtomicFileReplacementService.WriteAllTextAtomically(
            storePath,
            JsonSerializer.Serialize(snapshot, JsonOptions),
            operations);
    }

    internal static RecceLicenseSnapshot ResetToDemo()
    {
        var snapshot = RecceLicenseSnapshot.CreateDemo(LoadOrCreateDeviceId());
        Save(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Role and Platform are always overwritten, while DeviceId and DeviceName are kept unless
    /// blank.
    /// </summary>
    private static void NormalizeForThisDevice(RecceLicenseSnapshot snapshot, string deviceId)
    {
        snapshot.DeviceId = string.IsNullOrWhiteSpace(snapshot.DeviceId) ? deviceId : snapshot.DeviceId;
        snapshot.Role = "editor";
        snapshot.Platform = "windows";
        snapshot.DeviceName = string.IsNullOrWhiteSpace(snapshot.DeviceName)
            ? Environment.MachineName
            : snapshot.DeviceName;
    }

    private static bool RequiresLocalSignature(RecceLicenseSnapshot snapshot) =>
        !string.IsNullOrWhiteSpace(snapshot.LicenseKey) && snapshot.IsPaidPack;

    private static bool HasValidLocalSignature(RecceLicenseSnapshot snapshot)
    {
        if (!RequiresLocalSignature(snapshot))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(snapshot.LocalSignature))
        {
            return false;
        }

        var expected = ComputeLocalSignature(snapshot);
        return FixedTimeEquals(snapshot.LocalSignature, expected);
    }

    private static string ComputeLocalSignature(RecceLicenseSnapshot snapshot)
    {
        // Plan, State and DeviceStatus are trimmed and lowercased, so a case change in them leaves
        // the signature unchanged. Dates use the round-trip "O" format in UTC, and a null field
        // signs as an empty line.
        var canonical = string.Join("\n", new[]
        {
            snapshot.LicenseKey?.Trim() ?? string.Empty,
            snapshot.DeviceId?.Trim() ?? string.Empty,
            snapshot.DeviceName?.Trim() ?? string.Empty,
            "editor",
            "windows",
            snapshot.Plan?.Trim().ToLowerInvariant() ?? string.Empty,
            snapshot.State?.Trim().ToLowerInvariant() ?? string.Empty,
            snapshot.DeviceStatus?.Trim().ToLowerInvariant() ?? string.Empty,
            snapshot.ValidatedAtUtc?.UtcDateTime.ToString("O") ?? string.Empty,
            snapshot.ExpiresAtUtc?.UtcDateTime.ToString("O") ?? string.Empty,
            snapshot.OfflineGraceUntilUtc?.UtcDateTime.ToString("O") ?? string.Empty
        });

        // The key depends on machine name, user name and device id, so a license file copied to
        // another machine or account fails verification and loads as demo.
        var secret = $"RecceEditor|license-local|{Environment.MachineName}|{Environment.UserName}|{snapshot.DeviceId}";
        using var key = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        return Convert
            .ToHexString(key.ComputeHash(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left.Trim());
        var rightBytes = Encoding.UTF8.GetBytes(right.Trim());
        // Both sides are trimmed first. Unequal lengths return false before the constant-time
        // compare runs.
        return leftBytes.Length == rightBytes.Length
               && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    internal static string StoreDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltadexGarage", "RecceEditor");

    private static string StorePath => Path.Combine(StoreDirectory, "license.json");

    private static string DevicePath => Path.Combine(StoreDirectory, "device.id");

    /// <summary>
    /// If the id file can't be read or written, a random id is returned without being stored. Each
    /// such call then yields a different id.
    /// </summary>
    private static string LoadOrCreateDeviceId()
    {
        Directory.CreateDirectory(StoreDirectory);
        try
        {
            return LoadOrCreateDeviceIdAtPath(DevicePath);
        }
        catch
        {
            return "recceditor-" + Guid.NewGuid().ToString("N")[..24];
        }
    }

    internal static string LoadOrCreateDeviceIdAtPath(
        string devicePath,
        AtomicFileOperations? operations = null)
    {
        operations ??= new AtomicFileOperations();

        // The existence check goes through operations, but the read uses File directly.
        if (operations.FileExists(devicePath))
        {
            var existing = File.ReadAllText(devicePath).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }
        }

        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Guid.NewGuid():N}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        // The id is the prefix plus the first 24 hex characters of a SHA-256 over machine, user
        // and a new GUID, 35 characters in all.
        var value = "recceditor-" + hash[..24];
        AtomicFileReplacementService.WriteAllTextAtomically(devicePath, value, operations);
        return value;
    }
}
