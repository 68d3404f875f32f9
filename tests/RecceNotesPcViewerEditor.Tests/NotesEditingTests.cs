/*
 * Drives the note-editing services directly, with no window. Each test builds NoteRow objects or
 * raw JsonObject notes from inline JSON, calls the distance, edit, commit, delete or restore
 * services, and checks both the returned result and the JSON written back. Window refreshes are
 * passed in as callbacks that record a step name, so the assertions can check which refreshes run
 * and in what order. The last tests cover creating start and end notes, the rules on note
 * sequence, the event-to-stage index and the rally and stage identity keys.
 */
using System.IO;
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class NotesEditingTests
{
    /// <summary>
    /// Wraps a parsed JSON note in a NoteRow at the given display order. The cast throws if the
    /// text is not a JSON object.
    /// </summary>
    private static NoteRow Row(string json, int displayOrder = 0) =>
        new((JsonObject)JsonNode.Parse(json)!, null!, displayOrder);

    /// <summary>
    /// Each row gives current, requested and next-note distances, then the expected target, delta
    /// and next-note distance. First row: going from 100 to 180 asks for 80 m from a next note that
    /// has only 50, so the target stops at 150, the delta is 50 and the next note falls to 0.
    /// Second row: going down to 60 gives a delta of -40, and the next note grows from 50 to 90.
    /// Third row: a request of -5 is clamped to 0, giving a delta of -100 and a next note of 150.
    /// </summary>
    [Theory]
    [InlineData(100, 180, 50, 150, 50, 0)]
    [InlineData(100, 60, 50, 60, -40, 90)]
    [InlineData(100, -5, 50, 0, -100, 150)]
    public void DistanceEditIsCompensatedOnTheNextNote(int current, int requested, int next, int target, int delta, int nextAfter)
    {
        var change = DistanceChangeService.CalculatePartialDistanceChange(current, requested, next);

        Assert.Equal(new DistanceChangeResult(target, delta, nextAfter), change);
        // With no next note there is nothing to take the distance from, so the full request is
        // applied: 100 to 180 gives a delta of 80 and a null next distance.
        Assert.Equal(new DistanceChangeResult(180m, 80m, null), DistanceChangeService.CalculatePartialDistanceChange(100m, 180m, null));
    }

    [Fact]
    public void SuppressAndRestoreWriteTheDeleteStateAndKeepTheCarry()
    {
        // The raw "deleted": true flag is enough for the row to report IsDeleted before any
        // service touches it.
        var row = Row("""{"id":7,"order":0,"partialDistance":120,"deleted":true}""");
        var service = new RecceNoteStateCommitService();
        var steps = new List<string>();
        // Returns a callback that appends its name, so the list records the order in which the
        // service invokes the six refresh steps.
        Action step(string name) => () => steps.Add(name);

        Assert.True(row.IsDeleted);
        service.RestoreDeleted(row, step("dirty"), step("notes"), step("select"), step("map"), step("overlay"), step("delete"));
        Assert.False(row.IsDeleted);
        // Reading the flag back from the JSON, and not just from the row, shows that restoring
        // writes the delete state into the note at once.
        Assert.False(RecceAndroidDeleteStateAdapter.ReadPcDeletedState(row.Json));
        Assert.Equal(new[] { "dirty", "notes", "select", "map", "overlay", "delete" }, steps);

        // MarkDeleted takes one more callback, which receives the deleted row. Here it logs
        // RawPartialDistance, the 120 m carry that the neighbouring note must absorb.
        service.MarkDeleted(row, step("dirty"), step("notes"), step("select"), step("map"), step("overlay"), step("delete"),
            deleted => steps.Add("carry " + deleted.RawPartialDistance));
        Assert.True(RecceAndroidDeleteStateAdapter.ReadPcDeletedState(row.Json));
        Assert.Contains("carry 120", steps);
        // Deleting also stores a snapshot of the note under reccePcEditor.originalNoteSnapshot,
        // and that snapshot keeps the 120 m distance.
        Assert.Equal(120m, row.Json["reccePcEditor"]!["originalNoteSnapshot"]!["partialDistance"]!.GetValue<decimal>());
    }

    [Fact]
    public void RestoreOriginalPutsBackTheNoteAndAddsTheReceivedCarry()
    {
        var row = Row("""{"id":1,"order":0,"partialDistance":100,"direction":"L","grade":"4","manualSuffix":"ponte"}""");
        var controller = new RecceNoteEditingController();
        // Slot 1 here overwrites the value that came from manualSuffix "ponte", so the restore
        // below must bring "ponte" back.
        Assert.Equal(RecceNoteEditResult.Changed, controller.ApplyAnnotation(row, 1, "lama"));
        row.SetPartialDistanceInternal(170m);
        row.MarkModified();
        row.WriteToJson();

        // The last callback receives the restored row and stands for the carry arriving from a
        // neighbour. It adds 30 to the original 100, so the expected written distance is 130 and
        // not the edited 170.
        new RecceNoteStateCommitService().RestoreOriginal(row, () => { }, () => { }, () => { }, () => { }, () => { }, () => { }, () => { },
            restored => restored.SetPartialDistanceInternal(restored.OriginalPartialDistance + 30m));

        Assert.Equal(NoteEditState.Original, row.EditState);
        Assert.Equal("ponte", row.Annotation1EditText);
        // The JSON distance is expected as the bare number 130, with no decimal part.
        Assert.Equal("130", row.Json["partialDistance"]!.ToJsonString());
        Assert.Equal("4", row.Json["grade"]!.GetValue<string>());
    }

    [Fact]
    public void EditControllerReportsUnchangedChangedAndInvalid()
    {
        var controller = new RecceNoteEditingController();
        var row = Row("""{"id":1,"order":0,"partialDistance":50,"direction":"L","grade":"4","segments":[{"role":"suffix","value":"x"}]}""");

        // Applying the distance the note already has returns NoChange, which is a different result
        // value from Unchanged.
        Assert.Equal(RecceNoteEditResult.NoChange, controller.ApplyDistance(row, 50m));
        // "R9" is not in the allowed list, so it is refused as Invalid.
        Assert.Equal(RecceNoteEditResult.Invalid, controller.ApplyDirectionGrade(row, "R9", new[] { "L4", "R4" }));
        // Blank input clears the existing L4 and counts as Changed. The next call, with empty
        // text, finds it already empty and returns Unchanged.
        Assert.Equal(RecceNoteEditResult.Changed, controller.ApplyDirectionGrade(row, " ", new[] { "L4" }));
        Assert.Equal(RecceNoteEditResult.Unchanged, controller.ApplyDirectionGrade(row, "", new[] { "L4" }));
        // Slot 2 with " x " matches the existing suffix segment once trimmed, so nothing changes.
        Assert.Equal(RecceNoteEditResult.Unchanged, controller.ApplyAnnotation(row, 2, " x "));
        Assert.Equal(RecceNoteEditResult.Changed, controller.ApplyAnnotation(row, 3, "corte"));
        // Slot 4 is outside the slots this controller accepts.
        Assert.Equal(RecceNoteEditResult.Invalid, controller.ApplyAnnotation(row, 4, "y"));
        Assert.Equal("corte", RecceAnnotationSlotMapper.ReadAnnotationValue(row.Json, 3));

        row.WriteToJson();
        // Because the note already had direction and grade keys, clearing them writes empty
        // strings instead of removing the keys.
        Assert.Equal("", row.Json["direction"]!.GetValue<string>());
        Assert.Equal("", row.Json["grade"]!.GetValue<string>());
    }

    [Fact]
    public void AngleOnlyNoteGetsDirectionKeysOnlyOnceOneIsTyped()
    {
        var row = Row("""{"id":1,"order":0,"partialDistance":50,"capturedAngle":-30}""");
        row.WriteToJson();
        // A note that carries only a captured angle gains no direction or grade keys while the
        // user has typed none.
        Assert.False(row.Json.ContainsKey("direction") || row.Json.ContainsKey("grade"));

        // Lower-case input is split and normalised, so "l4" is written as direction "L" and grade
        // "4".
        row.DirectionGrade = "l4";
        row.WriteToJson();
        Assert.Equal("L", row.Json["direction"]!.GetValue<string>());
        Assert.Equal("4", row.Json["grade"]!.GetValue<string>());
    }

    [Fact]
    public void CommitRecalculatesOnlyForDistanceEdits()
    {
        var row = Row("""{"id":1,"order":0,"partialDistance":50,"reccePcEditor":{"noteState":"new"}}""");
        var steps = new List<string>();
        Action step(string name) => () => steps.Add(name);

        // Both options are false, which stands for a commit that is not a distance edit.
        new RecceNoteEditCommitService().Commit(row, new RecceNoteEditCommitOptions(false, false),
            step("dirty"), step("totals"), step("file"), step("notes"), step("select"), step("map"), step("overlay"), step("sync"));

        // With both options false, the totals and map steps are skipped, and every other step runs
        // in the order given.
        Assert.Equal(new[] { "dirty", "file", "notes", "select", "overlay", "sync" }, steps);
        // Committing does not turn a New note into Modified. The stored "new" state is written
        // back unchanged.
        Assert.Equal(NoteEditState.New, row.EditState);
        Assert.Equal("new", row.Json["reccePcEditor"]!["noteState"]!.GetValue<string>());
    }

    [Fact]
    public void StartAndEndAreCreatedOnceAtTheirPlace()
    {
        // A blank text argument still yields "START", and the end note gets "FINISH" as its
        // compatText.
        var start = RecceStartNoteCreationService.Create(1, null, 0, "", 0, null, " ");
        var end = RecceEndNoteCreationService.Create(2, null, 5, "01:10", 70000, 1234.5m, null, "end");
        Assert.Equal("START", start["text"]!.GetValue<string>());
        Assert.Equal("FINISH", end["compatText"]!.GetValue<string>());
        Assert.True(RecceStructuralNotePolicy.IsStart(start) && RecceStructuralNotePolicy.IsEnd(end));

        // Builds a minimal note with an order, a noteKind and the editor's noteDeleted flag.
        JsonObject Note(int order, string kind = "MANUAL", bool deleted = false) =>
            new() { ["order"] = order, ["noteKind"] = kind, ["reccePcEditor"] = new JsonObject { ["noteDeleted"] = deleted } };

        // A valid sequence has START first and END after the manual notes. A deleted note after
        // END does not break it.
        RecceStructuralNotePolicy.ValidateSequence(new[] { Note(0, "START"), Note(1), Note(2, "END"), Note(3, deleted: true) }, false, "t");
        // Each of the next three sequences throws: START not first, END first, and two START
        // notes.
        Assert.Throws<InvalidDataException>(() => RecceStructuralNotePolicy.ValidateSequence(new[] { Note(0), Note(1, "START") }, false, "t"));
        Assert.Throws<InvalidDataException>(() => RecceStructuralNotePolicy.ValidateSequence(new[] { Note(0, "END"), Note(1) }, false, "t"));
        Assert.Throws<InvalidDataException>(() => RecceStructuralNotePolicy.ValidateSequence(new[] { Note(0, "START"), Note(1, "START") }, false, "t"));
        // Even with the flag set to true, a deleted note of kind DELETED_START is refused.
        Assert.Throws<InvalidDataException>(() => RecceStructuralNotePolicy.ValidateSequence(new[] { Note(0, "DELETED_START", true) }, true, "t"));
    }

    [Fact]
    public void EventIndexBindsStagesAndKeepsOrphans()
    {
        // The one event points at c1 and at a c9 that does not exist. c2 belongs to no event and
        // has only a ficha event name.
        var project = (JsonObject)JsonNode.Parse("""
            {"events":[{"name":"Rally A","order":2,"classificationIds":["c1","c9"]}],
             "classifications":[{"id":"c1"},{"id":"c2","ficha":{"eventName":"Velho"}}]}
            """)!;
        var classifications = project["classifications"]!.AsArray();

        var index = RecceEventClassificationIndex.TryCreate(project)!;
        var bound = index.GetBinding((JsonObject)classifications[0]!);
        var orphan = index.GetBinding((JsonObject)classifications[1]!);

        // The bound stage takes its name and order from the event, and its rally key is built from
        // two numbers, the second matching order 2.
        Assert.Equal(("Rally A", "event-v2:0:2", 2, false), (bound.RallyName, bound.RallyKey, bound.RallyOrder, bound.IsOrphan));
        // The orphan's rally name is a fixed label joined with its ficha event name, and it has no
        // Event.
        Assert.Equal(("Classificativas sem Rally · Velho", true, null), (orphan.RallyName, orphan.IsOrphan, orphan.Event));
        Assert.Equal(1, index.OrphanCount);
        // Two warnings are expected for this project.
        Assert.Equal(2, index.Warnings.Count);
        // With rejectUnknownReferences set, the dangling c9 reference makes Create throw instead
        // of warning.
        Assert.Throws<InvalidDataException>(() => RecceEventClassificationIndex.Create(project, rejectUnknownReferences: true));
        // Asking for a classification object that the index never saw throws.
        Assert.Throws<InvalidDataException>(() => index.GetBinding(new JsonObject()));
    }

    [Fact]
    public void RallyAndStageIdentityKeys()
    {
        var stages = (JsonArray)JsonNode.Parse("""
            [{"ficha":{"eventName":"Serras","eventLocation":"Fafe","stageName":"PEC1"}},
             {"ficha":{"eventName":"Serras","eventLocation":"Fafe","stageName":"PEC2"}},
             {"ficha":{"rallyId":"77","eventName":"Outro"}},
             {"id":"s4","recceEditorRallyKey":"k"}]
            """)!;

        // Assigns rally keys in place before any keys are read.
        RallyStageSelectionService.EnsureStableRallyKeys(stages);
        var keys = stages.Select(stage => RallyStageSelectionService.BuildRallyIdentityKey((JsonObject)stage!)).ToList();

        // The first two stages share event name and location, so they get the same "local:" key.
        Assert.StartsWith("local:", keys[0]);
        Assert.Equal(keys[0], keys[1]);
        // A ficha rallyId gives "id:77", and a stored recceEditorRallyKey is kept as it is.
        Assert.Equal(new[] { "id:77", "k" }, keys.Skip(2));
        Assert.Equal(3, RallyStageSelectionService.CountDistinctRallies(stages));
        // A stage with its own id is keyed by that id. Otherwise the key joins rally key, stage
        // name and index with "||".
        Assert.Equal("id:s4", RallyStageSelectionService.BuildClassificationIdentityKey((JsonObject)stages[3]!, 3));
        Assert.Equal(keys[0] + "||PEC2||1", RallyStageSelectionService.BuildClassificationIdentityKey((JsonObject)stages[1]!, 1));
    }
}
