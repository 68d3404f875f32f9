/*
 * Tests the notebook editor page's helpers. These are the symbol review list built from an audit,
 * the stored mappings and a review session; the START, first note and FINISH preview sample; and
 * saving a presentation layout, which may only go into an existing local profile file.
 */
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class NotebookPageTests
{
    [Fact]
    public void ReviewListsTheStageSymbolsThenStoredMappingsAsTheSessionChangesThem()
    {
        // One profile symbol, rock, labelled RK. The note holds one symbol matching that label and
        // one matching nothing.
        var profile = new[] { new RecceSymbolDefinition("rock", "RK", "Rock", "RK", string.Empty) }.ToDictionary(symbol => symbol.Id);
        var notes = new[] { Note("n1", "NOTE", Symbol("src-rk", "RK"), Symbol("lost", "??")) };
        var (_, audit) = RecceNotebookCompositionService.MapSymbols(notes, profile, new Dictionary<string, string>());
        var stored = new RecceNotebookSymbolMappingState(new Dictionary<string, string> { ["gone"] = "rock" }, [new RecceNotebookLegacySymbolMapping("old", "rock")]);
        var session = new RecceNotebookSymbolReviewSession(stored);

        // Audit items come first (src-rk suggesting rock, lost with no suggestion), then the
        // stored confirmed mapping gone and the legacy mapping old. The legacy row is expected
        // with an empty suggestion although it maps to rock.
        var rows = RecceNotebookEditorPageService.ReviewRows(audit, stored, session);
        Assert.Equal(["src-rk", "lost", "gone", "old"], rows.Select(row => row.SourceSymbolId));
        Assert.Equal(["rock", "", "rock", ""], rows.Select(row => row.SuggestedLocalSymbolId));

        session.Select("lost", "rock");
        session.RemoveConfirmed("gone");
        session.RemoveLegacy("old");
        // Session edits keep the same rows and change only their texts: lost shows its selection
        // of rock, and the removed rows show no arrow.
        rows = RecceNotebookEditorPageService.ReviewRows(audit, stored, session);
        Assert.Equal(["src-rk", "lost", "gone", "old"], rows.Select(row => row.SourceSymbolId));
        Assert.EndsWith("→ rock", rows[1].Text);
        Assert.DoesNotContain("→", rows[2].Text + rows[3].Text);
        // Only lost falls in the "Em falta" group.
        Assert.Equal(1, RecceNotebookEditorPageService.AuditGroups(audit).Single(group => group.Label == "Em falta").Count);
    }

    [Fact]
    public void PreviewTakesTheStartTheFirstNoteAndTheFinish()
    {
        var notes = new[] { Note("s", "START"), Note("a", "NOTE"), Note("b", "NOTE"), Note("f", "FINISH") };

        // The sample takes START, the first NOTE (a, not b) and FINISH; without a FINISH it is
        // null.
        var sample = RecceNotebookEditorPageService.PreviewNotes(notes);
        Assert.Equal(("s", "a", "f"), (sample!.Value.Start.Id, sample.Value.Note.Id, sample.Value.Finish.Id));
        Assert.Null(RecceNotebookEditorPageService.PreviewNotes(notes.Take(3)));
    }

    [Fact]
    public void ProfileLayoutIsWrittenOnlyIntoALocalProfileFile()
    {
        // Uses a fresh temporary folder, deleted in the finally block whatever the outcome.
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, "team.profile");
            File.WriteAllText(path, "{\"format\":\"reccenotes.settingsProfile\",\"profile\":{\"profileName\":\"Team\",\"presentationLayout\":{\"columnGapScale\":1}}}");
            var store = new RecceLocalProfileStoreService(folder);
            var layout = new JsonObject { ["columnGapScale"] = 2, ["template"] = new JsonObject() };

            // Saving replaces presentationLayout inside the profile object and leaves its other
            // fields, such as profileName, in place.
            Assert.True(store.SavePresentationLayout("local:team.profile", layout));
            var profile = JsonNode.Parse(File.ReadAllText(path))!["profile"]!;
            Assert.Equal("Team", (string?)profile["profileName"]);
            Assert.Equal(2, (int?)profile["presentationLayout"]!["columnGapScale"]);

            store.Select("local:team.profile", "project");
            // An id without the local: prefix, a file that does not exist, and the selection file
            // itself are all refused.
            Assert.False(store.SavePresentationLayout("classic:fallback", layout));
            Assert.False(store.SavePresentationLayout("local:other.profile", layout));
            Assert.False(store.SavePresentationLayout("local:profile-selection.json", layout));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static RecceNotebookSymbolReference Symbol(string id, string label) =>
        new(id, label, label, string.Empty, string.Empty, 1, false);

    private static RecceNotebookNote Note(string id, string kind, params RecceNotebookSymbolReference[] symbols) =>
        new(id, 1, kind, 100, true, "L4", string.Empty, string.Empty, string.Empty, string.Empty, symbols, false);
}
