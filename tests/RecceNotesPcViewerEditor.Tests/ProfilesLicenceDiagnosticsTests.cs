/*
 * Covers three areas. The first is the local profile store, which remembers a profile choice per
 * project fingerprint. The second is the symbol resolver and the licence client's offline fallback
 * and gate. The third is the user-facing text for file state, licence status and diagnostics. The
 * store and diagnostics tests also check what is persisted or logged, not only what is returned: a
 * choice must survive a new store instance, and the key and code must never appear in full.
 */
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class ProfilesLicenceDiagnosticsTests
{
    /// <summary>
    /// Builds a one-classification project by joining strings, so rallyKey and noteText go into the
    /// JSON unescaped and must hold no quotes or backslashes.
    /// </summary>
    private static JsonObject Project(string rallyKey, string noteText) => JsonNode.Parse(
        "{\"id\":\"p1\",\"classifications\":[{\"classificationId\":\"c1\",\"recceEditorRallyKey\":\"" + rallyKey +
        "\",\"ficha\":{\"eventName\":\"Rali\",\"recceEditorRallyKey\":\"" + rallyKey +
        "\"},\"notes\":[{\"text\":\"" + noteText + "\"}]}]}")!.AsObject();

    [Fact]
    public void StoreRemembersTheChoicePerProjectAndIgnoresBadFiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A broken .profile file and a .json file with a different format sit in the folder, and
        // the store must still load.
        File.WriteAllText(Path.Combine(folder, "broken.profile"), "{ not json");
        File.WriteAllText(Path.Combine(folder, "other.json"), "{\"format\":\"something.else\"}");
        var store = new RecceLocalProfileStoreService(folder);

        Assert.Empty(store.LoadChoices());

        store.Select("local:team.profile", "project-a");
        store.Select("local:event.profile", "project-b");
        // An empty project id is also passed. None of the lookups below ask for it.
        store.Select("local:ignored.profile", "");

        // A fresh store over the same folder shows that the choices were written to disk, not just
        // kept in memory.
        var reopened = new RecceLocalProfileStoreService(folder);
        Assert.Equal("local:team.profile", reopened.ResolveSelectedProfileKey("project-a"));
        Assert.Equal("local:event.profile", reopened.ResolveSelectedProfileKey("project-b"));
        Assert.Null(reopened.ResolveSelectedProfileKey("project-c"));
        Assert.Empty(reopened.LoadChoices());
        // A JSON file whose format marker is not a profile format is refused on import.
        Assert.Throws<InvalidDataException>(() => reopened.ImportProfileFile(Path.Combine(folder, "other.json")));
    }

    [Fact]
    public void FingerprintFollowsTheProjectIdentityNotItsNotesOrRallyKey()
    {
        var fingerprint = RecceLocalProfileStoreService.BuildProjectFingerprint(Project("", "100 E3"));

        // A different rally key and different note text leave the fingerprint unchanged. A
        // different classificationId changes it.
        Assert.Equal(fingerprint, RecceLocalProfileStoreService.BuildProjectFingerprint(Project("local:abc", "200 D4")));
        var other = Project("", "100 E3");
        other["classifications"]![0]!["classificationId"] = "c2";
        Assert.NotEqual(fingerprint, RecceLocalProfileStoreService.BuildProjectFingerprint(other));
    }

    [Fact]
    public void ResolverPrefersDrawnSymbolsAndSkipsAmbiguousProfileAliases()
    {
        // a1 and a2 share the alias "X", so that alias is ambiguous. Only the packet copy of "cr"
        // carries drawing path data.
        var profile = new Dictionary<string, RecceSymbolDefinition>
        {
            ["cr"] = new("cr", "CR", "Crista", "CR", ""),
            ["a1"] = new("a1", "X", "Ponte", "X", ""),
            ["a2"] = new("a2", "X", "Vala", "X", "")
        };
        var packet = new Dictionary<string, RecceSymbolDefinition>
        {
            ["cr"] = new("cr", "CR", "Crista", "CR", "M 0 0 L 10 10")
        };
        var resolver = new RecceSymbolResolver(profile, packet);
        // The note names a known id, an unknown id "zz" and a snapshot-only symbol.
        var note = JsonNode.Parse("{\"symbolIds\":[\"cr\",\"zz\"],\"manualSuffix\":\"CR\",\"symbolSnapshots\":[{\"id\":\"sn\",\"label\":\"Snap\"}]}")!.AsObject();

        var display = resolver.ResolveForDisplay(note);
        // Display keeps the ids in order, then appends the snapshots. The unknown id is listed,
        // not dropped.
        Assert.Equal(new[] { "cr", "zz", "sn" }, display.Select(s => s.Id));
        // The packet definition wins for "cr", because it is the one with a drawing.
        Assert.True(display[0].HasDrawing);
        Assert.Equal("Snap", display[2].DisplayLabel);

        // The ambiguous alias "X" resolves to nothing, while the name "Ponte" picks a1 alone.
        Assert.Empty(resolver.ResolveForAnnotation(note, 2, "X"));
        Assert.Equal("Ponte", Assert.Single(resolver.ResolveForAnnotation(note, 2, "Ponte")).Name);
        Assert.Equal(new[] { "cr", "zz", "sn" }, resolver.ResolveForAnnotation(note, 1, "").Select(s => s.Id));

        note.Remove("symbolIds");
        note.Remove("symbolSnapshots");
        // With no ids or snapshots, the manualSuffix "CR" is enough to resolve the "cr" symbol.
        Assert.Equal("cr", Assert.Single(new RecceSymbolResolver(profile, packet).ResolveForDisplay(note)).Id);
    }

    [Fact]
    public void OfflineFallbackDeniesKeepsGraceOrInvalidates()
    {
        var client = new RecceLicenseClient();
        var paid = new RecceLicenseSnapshot
        {
            LicenseKey = "RN-TEAM-ABCD-1234-EF",
            DeviceId = "recceditor-1",
            Plan = "team",
            State = "active",
            OfflineGraceUntilUtc = DateTimeOffset.UtcNow.AddDays(3)
        };

        // An explicit deny from the server invalidates the licence at once, keeps the server
        // message and blocks saving, even within the grace period.
        var denied = client.BuildOfflineFallback(paid, new RecceLicenseExplicitDenyException("Licença revogada"));
        Assert.Equal("invalid", denied.State);
        Assert.Equal("Licença revogada", denied.Message);
        Assert.False(RecceLicenseGate.Allows(denied, RecceLicensedAction.SaveProject));

        // A network failure while the grace date is still ahead gives offline_grace, which still
        // allows saving.
        var grace = client.BuildOfflineFallback(paid, new HttpRequestException("sem rede"));
        Assert.Equal("offline_grace", grace.State);
        Assert.True(RecceLicenseGate.Allows(grace, RecceLicensedAction.SaveProject));

        // Once the grace date has passed, the same network failure invalidates the licence.
        paid.OfflineGraceUntilUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        var lapsed = client.BuildOfflineFallback(paid, new HttpRequestException("sem rede"));
        Assert.Equal("invalid", lapsed.State);
        Assert.False(RecceLicenseGate.Allows(lapsed, RecceLicensedAction.SaveProject));
        Assert.Contains("recusou", RecceLicenseClient.BuildUserFacingValidationFailure(new RecceLicenseExplicitDenyException("")));
        Assert.Contains("online", RecceLicenseClient.BuildUserFacingValidationFailure(new HttpRequestException()));
    }

    [Fact]
    public void FileStateLineShowsFileNotesDistanceAndLicence()
    {
        var session = new EditorSessionState();
        session.SetLoadedProject(Path.Combine(Path.GetTempPath(), "rali.recce"), true, "123456");
        var team = new RecceLicenseSnapshot { Plan = "team", State = "active" };

        // The line is file name, note count, total distance and licence label, joined by " · ".
        Assert.Equal("rali.recce · 0 notas · 0 m · Licença: Team activa",
            ProjectFileStateTextService.BuildLoadedText(null, Array.Empty<NoteRow>(), session, false, team));
        Assert.Contains("Demo", ProjectFileStateTextService.BuildInitialText(RecceLicenseSnapshot.CreateDemo("device-1")));
    }

    [Fact]
    public void StatusAndReportNeverShowTheWholeKeyOrAnOpenCode()
    {
        const string key = "RN-TEAM-ABCD-1234-EF";
        // The status shows the key only in shortened form, marked with an ellipsis.
        var status = RecceLicenseGate.BuildDetailedStatus(new RecceLicenseSnapshot { LicenseKey = key, Plan = "team" });
        Assert.DoesNotContain(key, status);
        Assert.Contains("…", status);

        // The exception carries a dashed code and the full key. The info line carries the key with
        // its dashes removed. Neither may appear in the report.
        RecceDiagnosticsService.LogException("Tests / report", new InvalidDataException("código 123-456 e chave " + key));
        RecceDiagnosticsService.LogInfo("Tests / report", "chave " + key.Replace("-", ""));
        // The report's header reads assembly attributes that name WPF types, so its other parts are
        // checked here: the diagnostics text and the recent log.
        var report = RecceDiagnosticsService.BuildDiagnosticsText(new RecceDiagnosticsSnapshot { FileName = "rali.recce" }) +
                     string.Join("\n", RecceDiagnosticsService.GetRecentLines());

        Assert.Contains("rali.recce", report);
        Assert.Contains("Tests / report", report);
        Assert.DoesNotContain("ABCD", report);
        Assert.DoesNotContain("123-456", report);
    }
}
