/*
 * Writes text so the target file is swapped whole rather than rewritten in place. Content first
 * goes to a hidden temp file beside the target. That file is then moved into place when no target
 * exists, swapped in with File.Replace otherwise, or, when Replace fails with a platform or IO
 * error, copied over the target after a backup copy is taken. All file-system calls go through an
 * AtomicFileOperations instance whose delegates default to System.IO methods. Cleanup deletes
 * swallow their own errors so they never mask the outcome of the write.
 */
using System.IO;
using System.Text;

namespace RecceNotesPcViewerEditor;

internal static class AtomicFileReplacementService
{
    internal static void WriteAllTextAtomically(
        string targetPath,
        string content,
        AtomicFileOperations? operations = null)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new ArgumentException("Destino obrigatório.", nameof(targetPath));
        }

        ArgumentNullException.ThrowIfNull(content);

        operations ??= new AtomicFileOperations();
        // Resolving the full path first means the temp and backup files are created in the
        // target's own folder.
        var fullTargetPath = Path.GetFullPath(targetPath);
        var directory = Path.GetDirectoryName(fullTargetPath)
            ?? throw new InvalidOperationException("O destino não tem uma pasta válida.");

        operations.CreateDirectory(directory);

        // One GUID, formatted as 32 hex digits without hyphens, names both helper files; target
        // "notes.json" gives ".notes.json.<guid>.tmp" and ".notes.json.<guid>.bak".
        var guid = Guid.NewGuid().ToString("N");
        var replacementPath = Path.Combine(directory, $".{Path.GetFileName(fullTargetPath)}.{guid}.tmp");
        var backupPath = Path.Combine(directory, $".{Path.GetFileName(fullTargetPath)}.{guid}.bak");

        try
        {
            // Bytes are UTF-8 without a BOM. The temp file is opened with CreateNew and flushed to
            // disk before any swap begins.
            operations.WriteNewFileAndFlush(replacementPath, new UTF8Encoding(false).GetBytes(content));

            // With no existing target there is nothing to back up, so a plain move without
            // overwrite places the file.
            if (!operations.FileExists(fullTargetPath))
            {
                operations.MoveFile(replacementPath, fullTargetPath, false);
                return;
            }

            try
            {
                operations.ReplaceFile(replacementPath, fullTargetPath, backupPath);
                // The backup from File.Replace is only transient, so a failed delete of it is
                // tolerated.
                TryDelete(backupPath, operations.DeleteFile);
                return;
            }
            catch (Exception exception) when (
                exception is PlatformNotSupportedException
                or NotSupportedException
                or IOException)
            {
                // Only these exception types trigger the copy-based fallback; any other error from
                // Replace propagates.
                ReplaceWithBackupFallback(
                    replacementPath,
                    fullTargetPath,
                    backupPath,
                    operations.CopyFile,
                    operations.DeleteFile);
            }
        }
        finally
        {
            // After a successful move or replace the temp file is already gone, so this matters
            // mainly when writing or the fallback fails.
            TryDelete(replacementPath, operations.DeleteFile);
        }
    }

    /// <summary>
    /// Copy-based swap: backs up the target, overwrites it with the replacement, and on failure
    /// copies the backup back. It throws an IOException whose message says whether that restore
    /// worked. The default delegates are File.Copy and File.Delete.
    /// </summary>
    internal static void ReplaceWithBackupFallback(
        string replacementPath,
        string targetPath,
        string backupPath,
        Action<string, string, bool>? copyFile = null,
        Action<string>? deleteFile = null)
    {
        copyFile ??= static (source, destination, overwrite) => File.Copy(source, destination, overwrite);
        deleteFile ??= File.Delete;

        // The backup is taken before the target is touched; if this copy throws, nothing has
        // changed and the exception propagates.
        copyFile(targetPath, backupPath, true);

        try
        {
            copyFile(replacementPath, targetPath, true);
        }
        catch (Exception originalException)
        {
            try
            {
                copyFile(backupPath, targetPath, true);
            }
            catch (Exception restoreException)
            {
                throw new IOException(
                    $"A substituição falhou e não foi possível restaurar automaticamente o original. A cópia de segurança foi preservada em '{backupPath}'.",
                    new AggregateException(originalException, restoreException));
            }

            throw new IOException("A substituição do ficheiro falhou. O ficheiro original foi restaurado.", originalException);
        }

        // Reached only when the overwrite succeeded; both failure paths throw first and leave the
        // backup file on disk.
        TryDelete(replacementPath, deleteFile);
        TryDelete(backupPath, deleteFile);
    }

    private static void TryDelete(string path, Action<string> deleteFile)
    {
        try
        {
            deleteFile(path);
        }
        catch
        {
            // A limpeza nunca pode esconder o resultado principal da gravação.
        }
    }
}

/// <summary>
/// Each property is a delegate defaulting to a System.IO call, replaceable only through its init
/// setter.
/// </summary>
internal sealed class AtomicFileOperations
{
    internal Func<string, bool> FileExists { get; init; } = File.Exists;
    internal Action<string> CreateDirectory { get; init; } = path => Directory.CreateDirectory(path);
    internal Action<string, byte[]> WriteNewFileAndFlush { get; init; } = static (path, bytes) =>
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(true);
    };
    internal Action<string, string, bool> MoveFile { get; init; } = File.Move;
    /// <summary>
    /// The final true is File.Replace's ignoreMetadataErrors argument.
    /// </summary>
    internal Action<string, string, string> ReplaceFile { get; init; } =
        static (source, destination, backup) => File.Replace(source, destination, backup, true);
    internal Action<string, string, bool> CopyFile { get; init; } = File.Copy;
    internal Action<string> DeleteFile { get; init; } = File.Delete;
}
