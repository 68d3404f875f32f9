using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The editor's log and support texts. Logging is safe from any thread and never throws: a line
/// that cannot be written is dropped. Licence keys are masked in every line; exception texts,
/// which come from outside the editor's own messages, also lose any six-digit open code.
/// </summary>
internal static class RecceDiagnosticsService
{
    private const int MaxRecentLines = 200;
    private static readonly object Sync = new();
    private static readonly Queue<string> RecentLines = new();
    private static readonly Regex LicenceKeyPattern = new(@"\bRN(?:-?[A-Z0-9]){4,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OpenCodePattern = new(@"(?<!\d)\d{3}[- ]?\d{3}(?!\d)", RegexOptions.CultureInvariant);

    private static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltadexGarage", "RecceEditor", "logs");

    internal static void LogInfo(string area, string message) => Write("INFO", area, message);

    internal static void LogWarning(string area, string message) => Write("WARN", area, message);

    internal static void LogException(string area, Exception exception) =>
        Write("ERROR", area, exception is null ? "—" : exception.GetType().Name + ": " + OpenCodePattern.Replace(exception.Message, "•••"));

    private static void Write(string level, string area, string? message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {area} · {Mask(message)}";
            lock (Sync)
            {
                RecentLines.Enqueue(line);
                while (RecentLines.Count > MaxRecentLines)
                    RecentLines.Dequeue();

                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"recceeditor-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the editor.
        }
    }

    internal static string Mask(string? text) =>
        string.IsNullOrEmpty(text) ? "—" : LicenceKeyPattern.Replace(text, "•••");

    internal static IReadOnlyList<string> GetRecentLines()
    {
        lock (Sync)
            return RecentLines.ToArray();
    }
}
