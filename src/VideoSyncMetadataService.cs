using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The stage's video sync object, kept in the classification at reccePcEditor.videoSync. The
/// keys "mode", "videoCreatedAt" and "stageStartTimestamp" are also read by the timestamp sync
/// plans.
/// </summary>
internal sealed class VideoSyncMetadataService
{
    internal JsonObject Read(JsonObject classification) =>
        (classification["reccePcEditor"] as JsonObject)?["videoSync"] as JsonObject ?? new JsonObject();

    internal VideoSyncMetadata Parse(JsonObject sync)
    {
        var offset = JsonNodeValueService.GetDouble(sync, "startOffsetMs");
        return new VideoSyncMetadata(
            JsonNodeValueService.GetString(sync, "mode"),
            offset.HasValue ? (long)Math.Round(offset.Value) : null,
            (long)Math.Round(JsonNodeValueService.GetDouble(sync, "manualAdjustmentMs") ?? 0),
            JsonNodeValueService.GetString(sync, "videoFileName"),
            JsonNodeValueService.GetString(sync, "videoCreatedAt"),
            JsonNodeValueService.GetString(sync, "stageStartTimestamp"));
    }

    /// <summary>
    /// Replaces the stored object; blank texts and an unknown offset are left out.
    /// </summary>
    internal void Write(JsonObject classification, VideoSyncMetadata metadata)
    {
        var sync = new JsonObject();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                sync[key] = value;
        }

        Add("mode", metadata.Mode);
        if (metadata.StartOffsetMs.HasValue)
            sync["startOffsetMs"] = metadata.StartOffsetMs.Value;
        sync["manualAdjustmentMs"] = metadata.ManualAdjustmentMs;
        Add("videoFileName", metadata.VideoFileName);
        Add("videoCreatedAt", metadata.VideoCreatedAt);
        Add("stageStartTimestamp", metadata.StageStartTimestamp);
        JsonNodeValueService.GetOrCreateObject(classification, "reccePcEditor")["videoSync"] = sync;
    }
}

internal sealed record VideoSyncMetadata(
    string Mode,
    long? StartOffsetMs,
    long ManualAdjustmentMs,
    string? VideoFileName,
    string? VideoCreatedAt,
    string? StageStartTimestamp);
