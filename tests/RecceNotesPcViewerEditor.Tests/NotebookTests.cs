/*
 * Tests the notebook composition pieces: grouping compiled notes onto the previous line, auditing
 * and mapping source symbols against a profile, the symbol review session and its per-profile
 * storage, the visibility and text-size rules, template geometry, the direction-grade fallback,
 * previous-line validation, and origin scope keys. Expected numbers are traced beside each group
 * of assertions.
 */
using System.IO;
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class NotebookTests
{
    [Fact]
    public void CompiledNotesJoinThePreviousLineUpToTheLimit()
    {
        // Indexes 1, 3 and 4 are compiled, so each is expected to join the line of the note before
        // it.
        var compiled = new HashSet<int> { 1, 3, 4 };

        static string Lines(IReadOnlyList<IReadOnlyList<int>> lines) => string.Join("|", lines.Select(line => string.Join(",", line)));

        // With a limit of 2, note 1 joins 0 and 3 joins 2, but 4 would make a third on that line
        // and starts its own. With a limit of 3 it fits. Index 0 has no line before it, and a
        // limit of 0 joins nothing.
        Assert.Equal("0,1|2,3|4|5", Lines(RecceNotebookLineGroupingService.Group(6, compiled, 2)));
        Assert.Equal("0,1|2,3,4|5", Lines(RecceNotebookLineGroupingService.Group(6, compiled, 3)));
        Assert.Equal("0|1|2", Lines(RecceNotebookLineGroupingService.Group(3, new HashSet<int> { 0 }, 2)));
        Assert.Equal("0|1|2", Lines(RecceNotebookLineGroupingService.Group(3, new HashSet<int> { 1, 2 }, 0)));
    }

    [Fact]
    public void SymbolAuditSeparatesStatesAndDrawsOnlyMatchedProfileSymbols()
    {
        // arrow and rock carry path data, while jump-a and jump-b share the label Jump, so a
        // source labelled Jump has two candidates.
        var profile = new[]
        {
            new RecceSymbolDefinition("arrow", "ARR", "Arrow", "ARR", "M 0 0 L 1000 1000"),
            new RecceSymbolDefinition("rock", "RK", "Rock", "RK", "M 10 10 L 20 20"),
            new RecceSymbolDefinition("jump-a", "JA", "Jump", "JA", string.Empty),
            new RecceSymbolDefinition("jump-b", "JB", "Jump", "JB", string.Empty)
        }.ToDictionary(symbol => symbol.Id);
        // Eight references, of which ARROW and arrow differ only in case. rock and emb bring their
        // own path data.
        var notes = new[]
        {
            Note("n1", Symbol("ARROW", "arrow"), Symbol("conf", "c"), Symbol("rock", "RK", "M 5 5 L 6 6")),
            Note("n2", Symbol("arrow", "arrow"), Symbol("emb", "E", "M 1 1 L 2 2"), Symbol("src-rk", "RK"), Symbol("src-j", "Jump"), Symbol("lost", "??"))
        };

        // The stored key CONF applies to the source conf regardless of case, and lost maps to
        // gone, which the profile lacks.
        var (mapped, audit) = RecceNotebookCompositionService.MapSymbols(notes, profile, new Dictionary<string, string> { ["CONF"] = "rock", ["lost"] = "gone" });

        var states = audit.Items.ToDictionary(item => item.SourceSymbolId, item => item.State, StringComparer.OrdinalIgnoreCase);
        // ToDictionary with a case-insensitive comparer would throw on a repeated id, so the audit
        // must hold a single item for ARROW and arrow, leaving seven.
        Assert.Equal(7, states.Count);
        Assert.Equal(RecceNotebookSymbolAuditState.ExactMatch, states["arrow"]);
        Assert.Equal(RecceNotebookSymbolAuditState.ConfirmedMapping, states["conf"]);
        // rock matches a profile id but brings its own path, and is expected as an identity
        // conflict.
        Assert.Equal(RecceNotebookSymbolAuditState.IdentityConflict, states["rock"]);
        Assert.Equal(RecceNotebookSymbolAuditState.EmbeddedOriginal, states["emb"]);
        Assert.Equal(RecceNotebookSymbolAuditState.CandidateUnique, states["src-rk"]);
        Assert.Equal(RecceNotebookSymbolAuditState.Ambiguous, states["src-j"]);
        Assert.Equal(RecceNotebookSymbolAuditState.Missing, states["lost"]);
        Assert.Equal("rock", audit.CandidateUnique.Single().LocalSymbolId);
        Assert.Equal(["jump-a", "jump-b"], audit.Ambiguous.Single().CandidateSymbolIds.Order());
        Assert.Equal(3, audit.Found.Count);

        // Matched and confirmed symbols draw the profile's path, while the conflicting rock and
        // the embedded emb keep their own. The candidate, ambiguous and missing symbols draw
        // nothing.
        Assert.Equal(["M 0 0 L 1000 1000", "M 10 10 L 20 20", "M 5 5 L 6 6"], mapped[0].Symbols.Select(symbol => symbol.PathData));
        Assert.Equal(["M 0 0 L 1000 1000", "M 1 1 L 2 2", "", "", ""], mapped[1].Symbols.Select(symbol => symbol.PathData));
    }

    [Fact]
    public void ReviewSessionReportsOnlyRealChanges()
    {
        // The stored state holds confirmed a→x and b→y, plus two legacy entries, old and OLD, that
        // differ only in case.
        var state = new RecceNotebookSymbolMappingState(
            new Dictionary<string, string> { ["a"] = "x", ["b"] = "y" },
            [new RecceNotebookLegacySymbolMapping("old", "x"), new RecceNotebookLegacySymbolMapping("OLD", "z")]);
        var session = new RecceNotebookSymbolReviewSession(state);
        Assert.False(session.HasPendingChanges);

        // Choosing X for a, already x regardless of case, and the select of c that is then undone
        // both cancel out; " old " is trimmed. Only old→w, the removal of b and the removal of
        // legacy old remain.
        session.Select("a", "X");
        session.Select(" old ", "w");
        session.RemoveConfirmed("b");
        session.Select("c", "v");
        session.Undo("c");
        var changes = session.BuildChangeSet();

        Assert.Equal(new Dictionary<string, string> { ["old"] = "w" }, changes.Mappings);
        Assert.Equal(["b"], changes.DeletedConfirmed);
        Assert.Equal(["old"], changes.DeletedLegacy);

        // After old is undone, ResetAll is expected to report both confirmed mappings, a and b, as
        // deleted.
        session.Undo("old");
        session.ResetAll();
        Assert.Equal(["a", "b"], session.BuildChangeSet().DeletedConfirmed.Order());
    }

    [Fact]
    public void SymbolMappingChangesAreStoredPerProfileAndSource()
    {
        // A uniquely named temporary folder, removed in the finally block.
        var folder = Path.Combine(Path.GetTempPath(), "notebook-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new RecceNotebookLocalSettingsService(folder);
            Assert.Empty(store.LoadSymbolMappingState("local:team", "notebook-origin:v1:abc").ConfirmedMappings);
            store.SaveSymbolMappingChanges("local:team", "notebook-origin:v1:abc", new RecceNotebookSymbolMappingChangeSet(new Dictionary<string, string> { ["a"] = "x", ["b"] = "y" }, new HashSet<string>(), new HashSet<string>()));

            var session = new RecceNotebookSymbolReviewSession(store.LoadSymbolMappingState("local:team", "notebook-origin:v1:abc"));
            // "A" matches the stored a regardless of case, so a is rewritten to z while b is
            // removed.
            session.Select("A", "z");
            session.RemoveConfirmed("b");
            store.SaveSymbolMappingChanges("local:team", "notebook-origin:v1:abc", session.BuildChangeSet());

            Assert.Equal(new Dictionary<string, string> { ["a"] = "z" }, store.LoadSymbolMappingState("local:team", "notebook-origin:v1:abc").ConfirmedMappings);
            // Another source scope has its own empty state, and saving leaves no .tmp files
            // behind.
            Assert.Empty(store.LoadSymbolMappingState("local:team", "notebook-origin:v1:other").ConfirmedMappings);
            Assert.Empty(Directory.GetFiles(folder, "*.tmp", SearchOption.AllDirectories));

            // A corrupt settings file loads as an empty state rather than throwing.
            File.WriteAllText(Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Single(), "{ broken");
            Assert.Empty(store.LoadSymbolMappingState("local:team", "notebook-origin:v1:abc").ConfirmedMappings);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OnlyTheNotebookSettingsDecideVisibility()
    {
        // A present partialDistance counts even when its value is null. With the second argument
        // true, a note that holds a distance is still expected to have none.
        Assert.True(RecceNotebookLocalVisibilityPolicy.HasDistance(new JsonObject { ["partialDistance"] = null }, false));
        Assert.False(RecceNotebookLocalVisibilityPolicy.HasDistance(new JsonObject(), false));
        Assert.False(RecceNotebookLocalVisibilityPolicy.HasDistance(new JsonObject { ["partialDistance"] = 100 }, true));

        var note = new JsonObject();
        // Flag names match regardless of case; showDirectionArrow is the only one shown not to be
        // presentation-neutral.
        Assert.True(RecceNotebookLocalVisibilityPolicy.HistoricalFlagIsPresentationNeutral(note, "ShowAnnotationColor"));
        Assert.True(RecceNotebookLocalVisibilityPolicy.HistoricalFlagIsPresentationNeutral(note, "showSuffix2"));
        Assert.True(RecceNotebookLocalVisibilityPolicy.HistoricalFlagIsPresentationNeutral(note, "SHOWDISTANCE"));
        Assert.False(RecceNotebookLocalVisibilityPolicy.HistoricalFlagIsPresentationNeutral(note, "showDirectionArrow"));
    }

    [Fact]
    public void TextSizeFollowsTheRowAndShrinksOnlyWhenItWouldOverflow()
    {
        // At the same sizes the fifth argument true lowers 14 to 13.3, and a second value of 15
        // lowers it to 10.8. A NaN first value gives 8.
        Assert.Equal(14, RecceNotebookTextSizingService.ResolveElementFontSize(100, 100, 1, false, false), 6);
        Assert.Equal(13.3, RecceNotebookTextSizingService.ResolveElementFontSize(100, 100, 1, false, true), 6);
        Assert.Equal(10.8, RecceNotebookTextSizingService.ResolveElementFontSize(100, 15, 1, false, true), 6);
        Assert.Equal(63, RecceNotebookTextSizingService.ResolveElementFontSize(100, 100, 10, true, false), 6);
        Assert.Equal(8, RecceNotebookTextSizingService.ResolveElementFontSize(double.NaN, 100, 1, false, false));

        // 15 matches 20 × 150 / 200, scaling the size to the available width. At 100 the text fits
        // and keeps 20, while a very wide or zero measure gives 5.5.
        Assert.Equal(15, RecceNotebookTextSizingService.FitUntrimmedFontSize(20, 200, 10, 150, 50), 6);
        Assert.Equal(20, RecceNotebookTextSizingService.FitUntrimmedFontSize(20, 100, 10, 150, 50));
        Assert.Equal(5.5, RecceNotebookTextSizingService.FitUntrimmedFontSize(20, 2000, 10, 150, 50));
        Assert.Equal(5.5, RecceNotebookTextSizingService.FitUntrimmedFontSize(20, 0, 10, 150, 50));
    }

    [Fact]
    public void TemplateGeometryKeepsSlotsAndCardsInsideTheRow()
    {
        // 300 matches (920 - 2 × 10) / 3; a count of 7 gives the same 300 and a count of 0 the
        // full 920. 145 matches (300 - 10) / 2, and offering 400 against a 300 limit gives it too.
        Assert.Equal(300, RecceNotebookTemplateGeometryService.SlotWidth(920, 3, 10));
        Assert.Equal(300, RecceNotebookTemplateGeometryService.SlotWidth(920, 7, 10));
        Assert.Equal(920, RecceNotebookTemplateGeometryService.SlotWidth(920, 0, 10));
        Assert.Equal(145, RecceNotebookTemplateGeometryService.CoreElementWidth(300, 10));
        Assert.Equal(145, RecceNotebookTemplateGeometryService.CoreElementExtent(400, 300, 10));
        Assert.Equal(50, RecceNotebookTemplateGeometryService.ScaleHeight(500, 0.05), 6);
        Assert.Equal(200, RecceNotebookTemplateGeometryService.ContentFittedWidth(500, 200));
    }

    [Fact]
    public void DirectionGradeComesFromTheRowElseFromTheStoredParts()
    {
        var note = new JsonObject { ["direction"] = "l", ["grade"] = "4" };

        // The trimmed row text wins. A blank one falls back to the JSON's direction and grade,
        // upper-cased to L4.
        Assert.Equal("R3", RecceNotebookSourceFieldService.ResolveDirectionGrade(note, " R3 "));
        Assert.Equal("L4", RecceNotebookSourceFieldService.ResolveDirectionGrade(note, " "));
    }

    [Fact]
    public void PreviousLineFlagsAreRefusedOnTheFirstNoteAndInChains()
    {
        // Builds a project with one classification whose notes carry the given previous-line flag,
        // or none where the flag is null.
        static JsonObject Project(params bool?[] flags) => new()
        {
            ["classifications"] = new JsonArray(new JsonObject
            {
                ["notes"] = new JsonArray(flags.Select((flag, index) =>
                {
                    var note = new JsonObject { ["id"] = "n" + index, ["order"] = index };
                    if (flag is bool value) RecceNotebookVisualMetadataService.SetNotebookPreviousLine(note, value);
                    return (JsonNode)note;
                }).ToArray())
            })
        };

        // Separated true flags pass, while a true on the first note or two trues in a row throw
        // InvalidDataException. A false flag alone counts as metadata, and no flags at all does
        // not.
        RecceNotebookVisualMetadataService.ValidateProject(Project(false, true, null, true, false, true));
        Assert.Throws<InvalidDataException>(() => RecceNotebookVisualMetadataService.ValidateProject(Project(true, false)));
        Assert.Throws<InvalidDataException>(() => RecceNotebookVisualMetadataService.ValidateProject(Project(false, true, true)));
        Assert.True(RecceNotebookVisualMetadataService.ContainsMetadata(Project(null, false)));
        Assert.False(RecceNotebookVisualMetadataService.ContainsMetadata(Project(null, null)));
    }

    [Fact]
    public void ScopeKeysIgnoreSurroundingSpaceAndSeparateStages()
    {
        // Surrounding spaces do not change the scope key, a blank name gives the fixed unavailable
        // key, and composition keys differ between stages.
        Assert.Equal(RecceNotebookOriginScopeService.BuildScopeKey(" project "), RecceNotebookOriginScopeService.BuildScopeKey("project"));
        Assert.Equal("notebook-origin:v1:unavailable", RecceNotebookOriginScopeService.BuildScopeKey(" "));
        var scope = RecceNotebookOriginScopeService.BuildScopeKey("project");
        Assert.NotEqual(RecceNotebookOriginScopeService.BuildCompositionScopeKey(scope, "stage-1"), RecceNotebookOriginScopeService.BuildCompositionScopeKey(scope, "stage-2"));
        Assert.StartsWith("Rally · origem local ", RecceNotebookOriginScopeService.BuildScopeLabel(null, scope));
    }

    /// <summary>
    /// A symbol reference counts as embedded exactly when path data is given.
    /// </summary>
    private static RecceNotebookSymbolReference Symbol(string id, string label, string pathData = "") =>
        new(id, label, label, pathData, string.Empty, 1, pathData.Length > 0);

    private static RecceNotebookNote Note(string id, params RecceNotebookSymbolReference[] symbols) =>
        new(id, 1, "NOTE", 100, true, "L4", string.Empty, string.Empty, string.Empty, string.Empty, symbols, false);
}
