using System.Globalization;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal enum NoteEditState
{
    Original,
    Modified,
    New
}

/// <summary>
/// What a note card asks of the window that shows it (MainWindow): the distance rules that span
/// two notes and the profile-dependent display.
/// </summary>
internal partial interface INoteRowOwner
{
    bool TryApplyDistanceChange(NoteRow row, decimal requestedPartialDistance, bool recalculateTotals);

    decimal ResolveMapDistanceBaseline(NoteRow row);

    string FormatDirectionGradeForDisplay(JsonObject noteJson, string directionGrade);
}

/// <summary>
/// One note card. Wraps the live note JsonObject of the stage: annotations and symbols are edited
/// in the JSON directly, while distances, direction/grade, stage time, GPS and the edit/delete
/// state are held here until WriteToJson. The original content comes from
/// "reccePcEditor".originalNoteSnapshot, else from the note as loaded.
/// </summary>
internal sealed partial class NoteRow
{
    private readonly INoteRowOwner _owner;
    private readonly JsonObject _original;
    private decimal _partialDistance;
    private string _directionGrade = string.Empty;
    private string? _directionGradeDisplay;
    private double? _latitude;
    private double? _longitude;

    internal NoteRow(JsonObject json, INoteRowOwner owner, int displayOrder)
    {
        Json = json;
        _owner = owner;
        RowKey = displayOrder;
        DisplayIndex = displayOrder + 1;
        var editor = json["reccePcEditor"] as JsonObject;
        if (editor?["originalNoteSnapshot"] is JsonObject snapshot)
        {
            _original = JsonNodeCloneService.CloneObject(snapshot);
        }
        else
        {
            _original = JsonNodeCloneService.CloneObject(json);
            _original.Remove("reccePcEditor");
        }

        EditState = JsonNodeValueService.GetString(editor, "noteState", "").Trim().ToLowerInvariant() switch
        {
            "new" => NoteEditState.New,
            "modified" => NoteEditState.Modified,
            _ => NoteEditState.Original
        };
        IsDeleted = RecceAndroidDeleteStateAdapter.ReadPcDeletedState(json);
        LoadValuesFromJson();
    }

    internal JsonObject Json { get; }

    internal string NoteId => JsonNodeValueService.GetString(Json, "id", "");

    /// <summary>Unique per loaded stage (the position after sorting by "order").</summary>
    internal int RowKey { get; }

    internal int Order => JsonNodeValueService.GetInt(Json, "order", 0);

    public int DisplayIndex { get; }

    public bool IsStart => RecceStructuralNotePolicy.IsStart(Json);

    public bool IsEnd => RecceStructuralNotePolicy.IsEnd(Json);

    public bool IsStructuralNote => RecceStructuralNotePolicy.IsStructural(Json);

    public bool CanEditNote => RecceStructuralNotePolicy.CanEdit(Json);

    public bool CanSuppressNote => RecceStructuralNotePolicy.CanSuppress(Json);

    public bool CanMoveOnMap => RecceStructuralNotePolicy.CanMoveOnMap(Json);

    public bool CanAddNoteAfter => RecceStructuralNotePolicy.CanInsertAfter(Json);

    public bool IsDeleted { get; private set; }

    public NoteEditState EditState { get; private set; }

    public string EditStateLabel => EditState switch
    {
        NoteEditState.New => "novo",
        NoteEditState.Modified => "modificado",
        _ => "original"
    };

    public bool NotebookPreviousLine => RecceNotebookVisualMetadataService.ReadNotebookPreviousLine(Json);

    internal decimal RawPartialDistance => _partialDistance;

    /// <summary>
    /// Setting asks the window to apply the change, which also compensates the next note.
    /// </summary>
    public decimal PartialDistance
    {
        get => _partialDistance;
        set => _owner.TryApplyDistanceChange(this, value, recalculateTotals: true);
    }

    internal decimal OriginalPartialDistance => JsonNodeValueService.GetDecimal(_original, "partialDistance") ?? 0m;

    /// <summary>Running total, set by the window's totals pass.</summary>
    public decimal TotalDistance { get; internal set; }

    internal decimal RawTotalDistance => TotalDistance;

    public long StageElapsedMs { get; private set; }

    public string StageElapsedText
    {
        get
        {
            var elapsed = TimeSpan.FromMilliseconds(Math.Max(0L, StageElapsedMs));
            return ((int)elapsed.TotalMinutes).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   elapsed.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }
    }

    internal double? LatitudeValue => _latitude;

    internal double? LongitudeValue => _longitude;

    internal bool HasGps => _latitude.HasValue && _longitude.HasValue;

    internal bool HasGpsChangedAgainstOriginal
    {
        get
        {
            var originalGps = _original["gps"] as JsonObject;
            return _latitude != JsonNodeValueService.GetDouble(originalGps, "latitude") ||
                   _longitude != JsonNodeValueService.GetDouble(originalGps, "longitude");
        }
    }

    /// <summary>Direction and grade as stored (upper case, e.g. "L4"); blank when none.</summary>
    internal string RawDirectionGradeForSave => _directionGrade;

    /// <summary>
    /// Shown in the profile's labels (START/FINISH for structural notes); setting stores the
    /// value as typed.
    /// </summary>
    public string DirectionGrade
    {
        get
        {
            if (IsStructuralNote)
            {
                return RecceStructuralNoteDisplayService.GetGradeLabel(Json);
            }

            return _directionGradeDisplay ??= _owner.FormatDirectionGradeForDisplay(Json, _directionGrade);
        }
        set
        {
            _directionGrade = (value ?? string.Empty).Trim().ToUpperInvariant();
            RefreshProfileDisplay();
        }
    }

    public string Annotation1EditText
    {
        get => RecceAnnotationSlotMapper.ReadAnnotationValue(Json, 1);
        set => WriteAnnotation(1, value);
    }

    public string Annotation2EditText
    {
        get => RecceAnnotationSlotMapper.ReadAnnotationValue(Json, 2);
        set => WriteAnnotation(2, value);
    }

    public string Annotation3EditText
    {
        get => RecceAnnotationSlotMapper.ReadAnnotationValue(Json, 3);
        set => WriteAnnotation(3, value);
    }

    /// <summary>
    /// True when the note holds no edit of its own and its distance equals what the carried and
    /// compensated distances make of the original.
    /// </summary>
    internal bool HasOnlyAutomaticPartialDistanceCompensationAgainstOriginal =>
        !HasOwnContentChangesAgainstOriginal && _partialDistance == _owner.ResolveMapDistanceBaseline(this);

    internal bool HasIndependentEditableChangesAgainstOriginal =>
        HasOwnContentChangesAgainstOriginal || _partialDistance != _owner.ResolveMapDistanceBaseline(this);

    private bool HasOwnContentChangesAgainstOriginal =>
        !string.Equals(_directionGrade, ReadDirectionGrade(_original), StringComparison.OrdinalIgnoreCase) ||
        Enumerable.Range(1, 3).Any(index => !string.Equals(
            RecceAnnotationSlotMapper.ReadAnnotationValue(Json, index).Trim(),
            RecceAnnotationSlotMapper.ReadAnnotationValue(_original, index).Trim(),
            StringComparison.Ordinal)) ||
        HasGpsChangedAgainstOriginal;

    internal void SetPartialDistanceInternal(decimal value) => _partialDistance = Math.Max(0m, value);

    internal void SetStageElapsedMs(long value) => StageElapsedMs = value;

    internal void SetGpsPosition(double latitude, double longitude)
    {
        _latitude = latitude;
        _longitude = longitude;
    }

    /// <summary>New notes stay new.</summary>
    internal void MarkModified()
    {
        if (EditState != NoteEditState.New)
        {
            EditState = NoteEditState.Modified;
        }
    }

    internal void MarkDeleted() => IsDeleted = true;

    internal void RestoreDeleted() => IsDeleted = false;

    /// <summary>
    /// Puts the original note content back into the JSON (the editor object is kept) and reloads
    /// the row from it.
    /// </summary>
    internal void RestoreOriginalNoteContent()
    {
        foreach (var key in Json.Select(pair => pair.Key).Where(key => key != "reccePcEditor" && !_original.ContainsKey(key)).ToList())
        {
            Json.Remove(key);
        }

        foreach (var pair in _original)
        {
            if (pair.Key != "reccePcEditor")
            {
                Json[pair.Key] = JsonNodeCloneService.CloneNode(pair.Value);
            }
        }

        EditState = NoteEditState.Original;
        LoadValuesFromJson();
    }

    /// <summary>Drops the cached display, so it follows the active profile again.</summary>
    internal void RefreshProfileDisplay() => _directionGradeDisplay = null;

    /// <summary>
    /// Writes the held distances, direction/grade, GPS and edit/delete state into the note (the
    /// stage time is written by whoever sets it). Other "reccePcEditor" keys are kept; an edited
    /// or suppressed note keeps its original content there for restore.
    /// </summary>
    internal void WriteToJson()
    {
        Json["partialDistance"] = JsonNodeValueService.CreateNumberNode(_partialDistance);
        Json["totalDistance"] = JsonNodeValueService.CreateNumberNode(TotalDistance);
        // START/END hold no direction or grade of their own (see RecceStructuralNoteStorageService).
        // An angle-only note gets the two keys only once a direction/grade is typed, so its
        // angle-based display stays.
        if (!IsStructuralNote && (Json.ContainsKey("direction") || Json.ContainsKey("grade") || !string.IsNullOrWhiteSpace(_directionGrade)))
        {
            var (direction, grade) = DirectionGradeSerializationService.SplitForSave(
                _directionGrade,
                JsonNodeValueService.GetString(Json, "direction", ""),
                JsonNodeValueService.GetString(Json, "grade", ""));
            Json["direction"] = direction;
            Json["grade"] = grade;
        }

        if (HasGps)
        {
            var gps = JsonNodeValueService.GetOrCreateObject(Json, "gps");
            gps["latitude"] = _latitude;
            gps["longitude"] = _longitude;
        }

        var editor = JsonNodeValueService.GetOrCreateObject(Json, "reccePcEditor");
        editor["noteState"] = EditState switch
        {
            NoteEditState.New => "new",
            NoteEditState.Modified => "modified",
            _ => "original"
        };
        editor["noteDeleted"] = IsDeleted;
        if ((EditState == NoteEditState.Modified || IsDeleted) && editor["originalNoteSnapshot"] is not JsonObject)
        {
            editor["originalNoteSnapshot"] = JsonNodeCloneService.CloneObject(_original);
        }
    }

    private void LoadValuesFromJson()
    {
        _partialDistance = Math.Max(0m, JsonNodeValueService.GetDecimal(Json, "partialDistance") ?? 0m);
        TotalDistance = JsonNodeValueService.GetDecimal(Json, "totalDistance") ?? 0m;
        _directionGrade = ReadDirectionGrade(Json);
        StageElapsedMs = (long)(JsonNodeValueService.GetDecimal(Json, "stageElapsedMs") ?? 0m);
        var gps = Json["gps"] as JsonObject;
        _latitude = JsonNodeValueService.GetDouble(gps, "latitude");
        _longitude = JsonNodeValueService.GetDouble(gps, "longitude");
        RefreshProfileDisplay();
    }

    private static string ReadDirectionGrade(JsonObject note) =>
        DirectionGradeSerializationService.Combine(
            JsonNodeValueService.GetString(note, "direction", ""),
            JsonNodeValueService.GetString(note, "grade", ""));

    /// <summary>
    /// Slot 1 lives in "manualSuffix" unless a segment is mapped to it; slots 2 and 3 live in
    /// suffix segments, and a new one is tagged with its slot.
    /// </summary>
    private void WriteAnnotation(int annotationIndex, string? value)
    {
        value = (value ?? string.Empty).Trim();
        var segments = Json["segments"] as JsonArray;
        var segment = RecceAnnotationSlotMapper.FindExplicitSegment(segments, annotationIndex)?.Segment
                      ?? RecceAnnotationSlotMapper.FindImplicitSegment(segments, annotationIndex)?.Segment;
        if (segment is not null)
        {
            segment["value"] = value;
            if (segment.ContainsKey("text"))
            {
                segment["text"] = value;
            }
        }
        else if (annotationIndex == 1)
        {
            Json["manualSuffix"] = value;
        }
        else if (!string.IsNullOrEmpty(value))
        {
            if (segments is null)
            {
                segments = new JsonArray();
                Json["segments"] = segments;
            }

            segments.Add(new JsonObject { ["role"] = "suffix", ["value"] = value, ["annotationIndex"] = annotationIndex });
        }

        RefreshProfileDisplay();
    }
}
