using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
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

    internal static void LogNoteOperation(string operation, NoteRow row, string? detail = null) =>
        Write("NOTE", "Notes / " + operation,
            $"nota={row.DisplayIndex.ToString(CultureInfo.InvariantCulture)} id={row.NoteId} estado={row.EditStateLabel}{(row.IsDeleted ? " suprimida" : string.Empty)}" +
            (string.IsNullOrWhiteSpace(detail) ? string.Empty : " · " + detail));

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

    /// <summary>
    /// Collects the values for the support texts: the source kind and the file name only, never
    /// the full path, the open code or the licence key.
    /// </summary>
    internal static RecceDiagnosticsSnapshot CreateSnapshot(
        EditorSessionState session,
        RecceProfileChoice? profileChoice,
        RecceProfileContext profile,
        RallyChoice? rally,
        ClassificationItem? classification,
        int noteCount,
        bool hasUnsavedChanges,
        string noteStateSummary,
        string selectedNoteSummary,
        string videoSummary,
        string layoutSummary)
    {
        return new RecceDiagnosticsSnapshot
        {
            Source = session.SourceKind.ToString(),
            FileName = string.IsNullOrWhiteSpace(session.CurrentPath) ? "—" : Path.GetFileName(session.CurrentPath),
            ProfileName = profileChoice?.BaseName ?? profile.ProfileName,
            RallyName = rally?.DisplayName ?? classification?.RallyName ?? "—",
            StageName = classification?.DisplayName ?? "—",
            NoteCount = noteCount,
            ProfileSymbolCount = profile.SymbolCount,
            ProfileQuickButtonCount = profile.QuickButtonCount,
            HasUnsavedChanges = hasUnsavedChanges,
            IsReccePackSource = session.CurrentSourceIsReccePack,
            RuntimeVersion = Environment.Version.ToString(),
            FrameworkDescription = RuntimeInformation.FrameworkDescription,
            OsDescription = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            NoteStateSummary = noteStateSummary,
            SelectedNoteSummary = selectedNoteSummary,
            VideoSummary = videoSummary,
            LayoutSummary = layoutSummary
        };
    }

    internal static string BuildDiagnosticsText(RecceDiagnosticsSnapshot snapshot)
    {
        var lines = new[]
        {
            $"Origem: {snapshot.Source}{(snapshot.IsReccePackSource ? " (ReccePack)" : string.Empty)}",
            $"Ficheiro: {snapshot.FileName}",
            $"Perfil: {snapshot.ProfileName} · Símbolos: {snapshot.ProfileSymbolCount} · Botões rápidos: {snapshot.ProfileQuickButtonCount}",
            $"Rally: {snapshot.RallyName}",
            $"Classificativa: {snapshot.StageName}",
            $"Notas: {snapshot.NoteCount} · {snapshot.NoteStateSummary}",
            $"Nota seleccionada: {snapshot.SelectedNoteSummary}",
            $"Alterações por guardar: {(snapshot.HasUnsavedChanges ? "sim" : "não")}",
            $"Vídeo: {snapshot.VideoSummary}",
            $"Vista: {snapshot.LayoutSummary}",
            $"Runtime: {snapshot.RuntimeVersion} · {snapshot.FrameworkDescription}",
            $"Sistema: {snapshot.OsDescription} · {snapshot.ProcessArchitecture}"
        };
        return Mask(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// The support report: version and time, the diagnostics text, the recent log and, when
    /// given, the error. It carries no open code and no licence key.
    /// </summary>
    internal static string BuildDiagnosticsReport(RecceDiagnosticsSnapshot snapshot, Exception? error)
    {
        var report = new StringBuilder()
            .AppendLine("RecceEditor · relatório para suporte")
            .AppendLine($"Versão: {AppVersionService.GetDisplayVersion()} ({AppVersionService.ProductVersion})")
            .AppendLine($"Gerado: {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}")
            .AppendLine()
            .AppendLine(BuildDiagnosticsText(snapshot))
            .AppendLine()
            .AppendLine("Registo recente:");
        foreach (var line in GetRecentLines())
            report.AppendLine(line);

        if (error is not null)
        {
            report.AppendLine()
                .AppendLine("Erro:")
                .AppendLine(Mask(error.GetType().Name + ": " + OpenCodePattern.Replace(error.Message, "•••")));
        }

        return report.ToString();
    }

    internal static IReadOnlyList<string> GetRecentLines()
    {
        lock (Sync)
            return RecentLines.ToArray();
    }
}
