/*
 * Aligns a stage's notes with a video by comparing the video's own start time with absolute times
 * stored in the notes. Both public plan builders check the notes and the video file, then read the
 * video time from the MP4 movie header or, failing that, from the file's creation time. They then
 * pick a stage reference time: the first START note that has a time, or else the first timed note
 * by Order. BuildPlan turns the gap between the two times into a start offset and gives each timed
 * note its elapsed milliseconds since the reference. The result is a RecceTimestampSyncPlan that
 * is a success, a failure or a skip.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal sealed class RecceVideoTimestampSyncService
{
    /// <summary>
    /// Never skips. It passes every note to BuildPlan, which leaves out notes that have no absolute
    /// time. Failure messages are the user-facing texts returned in the plan.
    /// </summary>
    public RecceTimestampSyncPlan BuildManualTimestampSyncPlan(IEnumerable<NoteRow> notes, string videoPath)
    {
        // Materialized once because the notes are counted, searched for a reference and mapped,
        // which would otherwise enumerate the input several times.
        var noteRows = notes.ToList();
        if (noteRows.Count == 0)
            return RecceTimestampSyncPlan.Fail("Abra primeiro uma classificativa.");

        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return RecceTimestampSyncPlan.Fail("Abra primeiro o vídeo da classificativa.");

        if (!TryGetVideoTimestamp(videoPath, out var videoTimestamp, out var videoTimestampSource))
            return RecceTimestampSyncPlan.Fail("Não foi possível detectar um timestamp útil no vídeo.");

        if (!TryGetStageReferenceTimestamp(noteRows, out var stageStartTimestamp, out var referenceNoteLabel))
            return RecceTimestampSyncPlan.Fail("Não foi possível encontrar dados de tempo suficientes nas notas.");

        return BuildPlan(noteRows, videoTimestamp, videoTimestampSource, stageStartTimestamp, referenceNoteLabel, "timestamp");
    }

    /// <summary>
    /// The sync object is read only for its mode, videoCreatedAt and stageStartTimestamp fields.
    /// currentVideoStartOffsetMs only says whether an offset already exists. force bypasses the
    /// skip check and always resets manual adjustment.
    /// </summary>
    public RecceTimestampSyncPlan BuildAutoLoadTimestampSyncPlan(IEnumerable<NoteRow> notes, string videoPath, JsonObject sync, long? currentVideoStartOffsetMs, bool force)
    {
        var noteRows = notes.ToList();
        if (noteRows.Count == 0)
            return RecceTimestampSyncPlan.Fail("Sem notas para sincronizar.");

        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return RecceTimestampSyncPlan.Fail("Sem vídeo válido.");

        if (!TryGetVideoTimestamp(videoPath, out var videoTimestamp, out var videoTimestampSource))
            return RecceTimestampSyncPlan.Fail("Sem referência de tempo válida no vídeo.");

        if (!TryGetStageReferenceTimestamp(noteRows, out var stageStartTimestamp, out var referenceNoteLabel))
            return RecceTimestampSyncPlan.Fail("Sem referência de tempo válida na classificativa.");

        var existingSyncMode = GetString(sync, "mode", "");
        // Unlike the manual path, only notes with an absolute time take part, and the plan is
        // built from this filtered list.
        var rowsUsedForMapping = noteRows.Where(row => TryGetAbsoluteNoteTimestamp(row.Json, out _)).ToList();
        if (rowsUsedForMapping.Count == 0)
            return RecceTimestampSyncPlan.Fail("Sem notas com dados de tempo suficientes.");

        var rowsWithElapsed = rowsUsedForMapping.Count(row => TryGetStageElapsedMs(row.Json).HasValue);
        // Earlier absolute calibration counts as present when either stored timestamp field is
        // non-blank or the stored mode starts with "timestamp".
        var hasAbsoluteCalibration = !string.IsNullOrWhiteSpace(GetString(sync, "videoCreatedAt", "")) ||
                                     !string.IsNullOrWhiteSpace(GetString(sync, "stageStartTimestamp", "")) ||
                                     existingSyncMode.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase);
        // Requires at least 80% of mapped notes, rounded up and never fewer than one, to already
        // carry stageElapsedMs. Example: 7 mapped notes need ceil(5.6) = 6; 1 note needs 1.
        var hasEnoughElapsedData = rowsWithElapsed >= Math.Max(1, (int)Math.Ceiling(rowsUsedForMapping.Count * 0.8));

        // A skip needs all four conditions together: not forced, an offset already in use, prior
        // calibration and enough elapsed data.
        if (!force && currentVideoStartOffsetMs.HasValue && hasAbsoluteCalibration && hasEnoughElapsedData)
            return RecceTimestampSyncPlan.Skip("Sincronização por timestamp já aparenta estar completa.");

        // A stored "manual" mode is carried into the new mode name unless the call is forced.
        var syncMode = !force && existingSyncMode.Equals("manual", StringComparison.OrdinalIgnoreCase)
            ? "manual+timestamp-auto-load"
            : "timestamp-auto-load";

        var timestampPlan = BuildPlan(rowsUsedForMapping, videoTimestamp, videoTimestampSource, stageStartTimestamp, referenceNoteLabel, syncMode);
        // Manual adjustment is kept only when not forced and the stored mode equals "manual"
        // ignoring case. Any other stored mode, including "manual+timestamp-auto-load", resets it.
        timestampPlan.ShouldResetManualAdjustment = force || !existingSyncMode.Equals("manual", StringComparison.OrdinalIgnoreCase);
        return timestampPlan;
    }

    private RecceTimestampSyncPlan BuildPlan(
        IReadOnlyList<NoteRow> notes,
        DateTimeOffset videoTimestamp,
        string videoTimestampSource,
        DateTimeOffset stageStartTimestamp,
        string referenceNoteLabel,
        string syncMode)
    {
        // The offset is stage start minus video start, so it is positive when the reference comes
        // after recording began and negative before. Example: video at 10:00:00 and start at
        // 10:00:12.5 gives 12500.
        var startOffsetMs = (long)Math.Round((stageStartTimestamp - videoTimestamp).TotalMilliseconds);
        var plan = RecceTimestampSyncPlan.Success(
            videoTimestamp,
            videoTimestampSource,
            stageStartTimestamp,
            referenceNoteLabel,
            startOffsetMs,
            syncMode);

        foreach (var note in notes)
        {
            if (!TryGetAbsoluteNoteTimestamp(note.Json, out var noteTimestamp))
                continue;

            // Clamped at zero, so notes timed before the reference map to 0. Example: a note at
            // 10:01:00 against a start of 10:00:12.5 gives 47500.
            var stageElapsedMs = Math.Max(0, (long)Math.Round((noteTimestamp - stageStartTimestamp).TotalMilliseconds));
            plan.NoteElapsedItems.Add(new RecceTimestampNoteElapsed(note, stageElapsedMs));
        }

        return plan;
    }

    /// <summary>
    /// Makes two passes in Order. The first takes the first START note (noteKind ignoring case)
    /// that has an absolute time; a START note without one is passed over. The fallback takes the
    /// first timed note of any kind, labelled by its DisplayIndex. On failure the label is "—".
    /// </summary>
    public bool TryGetStageReferenceTimestamp(IEnumerable<NoteRow> notes, out DateTimeOffset timestamp, out string label)
    {
        foreach (var note in notes.OrderBy(n => n.Order))
        {
            var noteKind = GetString(note.Json, "noteKind", "");
            if (!string.Equals(noteKind, "START", StringComparison.OrdinalIgnoreCase))
                continue;

            if (TryGetAbsoluteNoteTimestamp(note.Json, out timestamp))
            {
                label = "START";
                return true;
            }
        }

        foreach (var note in notes.OrderBy(n => n.Order))
        {
            if (TryGetAbsoluteNoteTimestamp(note.Json, out timestamp))
            {
                label = $"nota {note.DisplayIndex}";
                return true;
            }
        }

        timestamp = default;
        label = "—";
        return false;
    }

    /// <summary>
    /// The sources are tried in priority order: gps.timestamp, then capturedAtLocal, then
    /// capturedAtUtc. Zoneless values in the first two are taken as local, and in the UTC field as
    /// universal. A missing or non-object gps gives an empty string and so falls through.
    /// </summary>
    public bool TryGetAbsoluteNoteTimestamp(JsonObject obj, out DateTimeOffset timestamp)
    {
        timestamp = default;

        if (TryParseDateTimeOffset(GetString(obj["gps"] as JsonObject, "timestamp", ""), out timestamp))
            return true;

        if (TryParseDateTimeOffset(GetString(obj, "capturedAtLocal", ""), out timestamp))
            return true;

        if (TryParseDateTimeOffset(GetString(obj, "capturedAtUtc", ""), out timestamp, DateTimeStyles.AssumeUniversal))
            return true;

        return false;
    }

    /// <summary>
    /// The source text records which of the two times was used, for display alongside the plan.
    /// </summary>
    public bool TryGetVideoTimestamp(string path, out DateTimeOffset timestamp, out string source)
    {
        if (TryReadMp4MovieCreationTime(path, out timestamp))
        {
            source = "vídeo";
            return true;
        }

        try
        {
            // The creation time is a local-kind DateTime, so the offset is the machine's local
            // offset.
            timestamp = new DateTimeOffset(File.GetCreationTime(path));
            source = "data de criação do ficheiro";
            return true;
        }
        catch
        {
            timestamp = default;
            source = "—";
            return false;
        }
    }

    /// <summary>
    /// A numeric value is rounded to the nearest millisecond. If the value is not a number, its
    /// text is parsed as an invariant integer, so a fractional string yields null.
    /// </summary>
    public long? TryGetStageElapsedMs(JsonObject obj)
    {
        var node = obj["stageElapsedMs"];
        if (node is null)
            return null;

        try
        {
            return (long)Math.Round(node.GetValue<double>());
        }
        catch
        {
            return long.TryParse(node.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
    }

    /// <summary>
    /// An absolute capture time yields Unix epoch milliseconds, while the fallback "time" field
    /// yields a duration from TryParseRelativeTimeMs. Unlike TryGetAbsoluteNoteTimestamp,
    /// gps.timestamp is not consulted here.
    /// </summary>
    public long? TryGetNoteTimeMs(JsonObject obj)
    {
        if (TryParseDateTimeOffset(GetString(obj, "capturedAtLocal", ""), out var capturedAtLocal))
            return capturedAtLocal.ToUnixTimeMilliseconds();

        if (TryParseDateTimeOffset(GetString(obj, "capturedAtUtc", ""), out var capturedAtUtc, DateTimeStyles.AssumeUniversal))
            return capturedAtUtc.ToUnixTimeMilliseconds();

        return TryParseRelativeTimeMs(GetString(obj, "time", ""));
    }

    private static bool TryParseDateTimeOffset(string value, out DateTimeOffset timestamp, DateTimeStyles zoneless = DateTimeStyles.AssumeLocal)
    {
        timestamp = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Trimmed so that padded values still match the exact formats below.
        value = value.Trim();

        var formats = new[]
        {
            "dd/MM/yyyy HH:mm:ss",
            "d/M/yyyy HH:mm:ss",
            "dd/MM/yyyy H:mm:ss",
            "d/M/yyyy H:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd HH:mm:ss"
        };

        // Day-first formats are tried before invariant and then current-culture parsing, so
        // "03/04/2024" reads as 3 April. A value with no zone takes the given one (local unless
        // the caller reads a UTC field).
        if (DateTimeOffset.TryParseExact(value, formats, CultureInfo.InvariantCulture, zoneless, out timestamp))
            return true;

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, zoneless, out timestamp))
            return true;

        if (DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, zoneless, out timestamp))
            return true;

        return false;
    }

    /// <summary>
    /// Any exception, including EndOfStreamException from the readers, becomes false so the caller
    /// can fall back to the file date.
    /// </summary>
    private static bool TryReadMp4MovieCreationTime(string path, out DateTimeOffset timestamp)
    {
        timestamp = default;

        try
        {
            using var stream = File.OpenRead(path);
            return TryFindMp4CreationTimeInRange(stream, stream.Length, depth: 0, out timestamp);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks ISO base media boxes in sequence from the current position up to endOffset. It
    /// descends into moov, trak, mdia, minf and stbl and stops at the first mvhd found. Nesting
    /// deeper than 8 levels gives up.
    /// </summary>
    private static bool TryFindMp4CreationTimeInRange(Stream stream, long endOffset, int depth, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (depth > 8)
            return false;

        while (stream.Position + 8 <= endOffset)
        {
            var boxStart = stream.Position;
            var size32 = ReadUInt32BigEndian(stream);
            var type = ReadAscii(stream, 4);

            long headerSize = 8;
            long boxSize = size32;
            // A 32-bit size of 1 means a 64-bit size follows the type. A size of 0 means the box
            // runs to the end of the enclosing range.
            if (size32 == 1)
            {
                if (stream.Position + 8 > endOffset)
                    return false;

                // Unchecked, so a size above long.MaxValue turns negative and is rejected by the
                // size check below.
                boxSize = unchecked((long)ReadUInt64BigEndian(stream));
                headerSize = 16;
            }
            else if (size32 == 0)
            {
                boxSize = endOffset - boxStart;
            }

            // A box that is too small or overruns its parent ends the scan at this level, since
            // later boxes cannot be located.
            if (boxSize < headerSize || boxStart + boxSize > endOffset)
                return false;

            var contentStart = boxStart + headerSize;
            var boxEnd = boxStart + boxSize;

            if (string.Equals(type, "mvhd", StringComparison.Ordinal))
            {
                stream.Position = contentStart;
                // The creation time follows one version byte and three flag bytes. It is 64-bit in
                // version 1 and 32-bit otherwise.
                var version = stream.ReadByte();
                if (version < 0)
                    return false;

                stream.Position += 3; // flags
                var createdSeconds = version == 1 ? ReadUInt64BigEndian(stream) : ReadUInt32BigEndian(stream);
                var mp4Epoch = new DateTimeOffset(1904, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // Seconds count from the UTC epoch built above. A value too large for AddSeconds
                // throws, and TryReadMp4MovieCreationTime catches it.
                var createdAtUtc = mp4Epoch.AddSeconds(createdSeconds);
                timestamp = createdAtUtc.ToLocalTime();
                // Rejects zeroed or implausible headers, since a zero count lands in the epoch
                // year. A rejection here returns false without searching any further boxes.
                return timestamp.Year >= 2000 && timestamp.Year <= 2100;
            }

            var isContainerBox =
                string.Equals(type, "moov", StringComparison.Ordinal) ||
                string.Equals(type, "trak", StringComparison.Ordinal) ||
                string.Equals(type, "mdia", StringComparison.Ordinal) ||
                string.Equals(type, "minf", StringComparison.Ordinal) ||
                string.Equals(type, "stbl", StringComparison.Ordinal);

            if (isContainerBox)
            {
                stream.Position = contentStart;
                // Only a success returns. Otherwise scanning continues after this container.
                if (TryFindMp4CreationTimeInRange(stream, boxEnd, depth + 1, out timestamp))
                    return true;
            }

            // Seeks to the box's declared end whatever the recursion consumed, keeping the loop
            // aligned on box boundaries.
            stream.Position = boxEnd;
        }

        return false;
    }

    /// <summary>
    /// Accepts "s", "m:s" or "h:m:s". Only the last part may be fractional, and a comma may serve
    /// as the decimal point. Example: "1:02,5" gives (60 + 2.5) * 1000 = 62500. The cast truncates,
    /// and four or more parts give null.
    /// </summary>
    private static long? TryParseRelativeTimeMs(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        var parts = value.Split(':');
        try
        {
            if (parts.Length == 1)
                return (long)(double.Parse(parts[0].Replace(',', '.'), CultureInfo.InvariantCulture) * 1000d);

            if (parts.Length == 2)
            {
                var minutes = long.Parse(parts[0], CultureInfo.InvariantCulture);
                var seconds = double.Parse(parts[1].Replace(',', '.'), CultureInfo.InvariantCulture);
                return (long)((minutes * 60d + seconds) * 1000d);
            }

            if (parts.Length == 3)
            {
                var hours = long.Parse(parts[0], CultureInfo.InvariantCulture);
                var minutes = long.Parse(parts[1], CultureInfo.InvariantCulture);
                var seconds = double.Parse(parts[2].Replace(',', '.'), CultureInfo.InvariantCulture);
                return (long)((hours * 3600d + minutes * 60d + seconds) * 1000d);
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static uint ReadUInt32BigEndian(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[4];
        // A short read is treated as end of stream even if more data might follow.
        if (stream.Read(buffer) != 4)
            throw new EndOfStreamException();

        return ((uint)buffer[0] << 24) | ((uint)buffer[1] << 16) | ((uint)buffer[2] << 8) | buffer[3];
    }

    private static ulong ReadUInt64BigEndian(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[8];
        if (stream.Read(buffer) != 8)
            throw new EndOfStreamException();

        ulong value = 0;
        foreach (var b in buffer)
            value = (value << 8) | b;
        return value;
    }

    private static string ReadAscii(Stream stream, int count)
    {
        var bytes = new byte[count];
        if (stream.Read(bytes, 0, count) != count)
            throw new EndOfStreamException();

        return Encoding.ASCII.GetString(bytes);
    }

    /// <summary>
    /// Returns the fallback for a null object or a missing or JSON-null property. A non-string
    /// value, where GetValue&lt;string&gt; throws, comes back as its JSON text.
    /// </summary>
    private static string GetString(JsonObject? obj, string propertyName, string fallback = "")
    {
        if (obj is null)
            return fallback;

        if (!obj.TryGetPropertyValue(propertyName, out var node) || node is null)
            return fallback;

        try
        {
            return node.GetValue<string>() ?? fallback;
        }
        catch
        {
            return node.ToString();
        }
    }
}

/// <summary>
/// Success sets CanApply and the calibration values; Fail sets only Message; Skip sets ShouldSkip
/// and Message. So CanApply and ShouldSkip both false means failure. The service fills
/// NoteElapsedItems after Success, and ShouldResetManualAdjustment is the only flag callers may
/// set.
/// </summary>
internal sealed class RecceTimestampSyncPlan
{
    public bool CanApply { get; private set; }
    public bool ShouldSkip { get; private set; }
    public string Message { get; private set; } = "";

    public DateTimeOffset VideoTimestamp { get; private set; }
    public string VideoTimestampSource { get; private set; } = "";
    public DateTimeOffset StageStartTimestamp { get; private set; }
    public string ReferenceNoteLabel { get; private set; } = "";
    public long StartOffsetMs { get; private set; }
    public string SyncMode { get; private set; } = "timestamp";
    public bool ShouldResetManualAdjustment { get; set; } = true;
    public List<RecceTimestampNoteElapsed> NoteElapsedItems { get; } = new();

    public static RecceTimestampSyncPlan Success(
        DateTimeOffset videoTimestamp,
        string videoTimestampSource,
        DateTimeOffset stageStartTimestamp,
        string referenceNoteLabel,
        long startOffsetMs,
        string syncMode) => new()
        {
            CanApply = true,
            VideoTimestamp = videoTimestamp,
            VideoTimestampSource = videoTimestampSource,
            StageStartTimestamp = stageStartTimestamp,
            ReferenceNoteLabel = referenceNoteLabel,
            StartOffsetMs = startOffsetMs,
            SyncMode = syncMode
        };

    public static RecceTimestampSyncPlan Fail(string message) => new() { Message = message };
    public static RecceTimestampSyncPlan Skip(string message) => new() { ShouldSkip = true, Message = message };
}

/// <summary>
/// Pairs a note with its computed elapsed time since the stage reference.
/// </summary>
internal sealed class RecceTimestampNoteElapsed
{
    public RecceTimestampNoteElapsed(NoteRow note, long stageElapsedMs)
    {
        Note = note;
        StageElapsedMs = stageElapsedMs;
    }

    public NoteRow Note { get; }
    public long StageElapsedMs { get; }
}
