/*
 * Round-trips project files on disk. Packages are saved with a manual open code or a QR secret,
 * reopened, tampered with and refused. Tablet baselines are turned into editor drafts, and final
 * saves strip suppressed notes. Every package written here goes to the same file in a per-instance
 * temporary folder, so later saves overwrite earlier ones, and Dispose deletes the folder. The
 * contract tests corrupt a valid Android baseline in one way at a time and expect the validator to
 * reject each one.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public sealed class ProjectFilesTests : IDisposable
{
    /// <summary>
    /// Passed as the raw QR secret both to encrypt tablet packages and to open them.
    /// </summary>
    private const string QrSecret = "Zm7uGiSnNTMbqHWtrmxwo5DwykJ2WFFasLWnFhRvsTS";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("recce-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static readonly ReccePackageContractDescriptor LegacyContract =
        new(ReccePackageContractKind.LegacyEditor, RecceProjectImportStateMode.PreserveEditorDraftState, Array.Empty<string>());

    /// <summary>
    /// START, then a suppressed MANUAL note with 120 m, then END. The final-save test relies on
    /// this order.
    /// </summary>
    private static JsonObject LegacyProject() => JsonNode.Parse("""
        {"rallyName":"Rally Serras","stages":[{"name":"PEC 1","notes":[
          {"id":"n1","order":0,"noteKind":"START","partialDistance":0},
          {"id":"n2","order":1,"noteKind":"MANUAL","partialDistance":120,"deleted":true},
          {"id":"n3","order":2,"noteKind":"END","partialDistance":80}]}]}
        """)!.AsObject();

    /// <summary>
    /// The counts and flags are consistent with each other. noteCount 2 matches the two notes,
    /// hasEnd matches the END note, and the event lists the one classification. The contract test
    /// breaks exactly one of these per case.
    /// </summary>
    private static JsonObject AndroidBaseline() => JsonNode.Parse("""
        {"recce_format":"reccepack","version":1,"schemaVersion":"recce-notes-android-baseline-2",
         "reccePackKind":"android_definitive_baseline",
         "contract":{"kind":"android-definitive-baseline","version":2,"definitiveOnAndroid":true,"editorBaselineClean":true,
           "androidOperationalStatesIncluded":false,"androidEditorialStatesIncluded":false,"suppressedNotesIncluded":false,
           "profileIncluded":false,"notebookConfigurationIncluded":false},
         "event_data":{"version":2,
           "contract":{"kind":"android-definitive-baseline","version":2,"definitiveOnAndroid":true,"editorBaselineClean":true},
           "schema":{"notes":{}},
           "events":[{"order":0,"name":"Rally Serras","classificationIds":["pec1"]}],"eventCount":1,
           "classifications":[{"id":"pec1","order":0,"name":"PEC 1","noteCount":2,"hasEnd":true,"notes":[
             {"id":"n1","order":0,"noteKind":"START","partialDistance":0},
             {"id":"n2","order":1,"noteKind":"END","partialDistance":250}]}],
           "classificationCount":1}}
        """)!.AsObject();

    /// <summary>A tablet package as RecceConnect delivers it: encrypted with the session's QR secret.</summary>
    private static byte[] TabletPackage(JsonObject payload)
    {
        // The manifest agrees with the payload on schema version and contract kind, so a later
        // change to either can be detected by the validator.
        var manifest = new ReccePackManifest
        {
            Format = "reccepack",
            Version = 1,
            SchemaVersion = "recce-notes-android-baseline-2",
            PayloadContract = new ReccePackPayloadContract { Kind = "android-definitive-baseline", Version = 2 },
            Scope = "complete-authorized",
            Compression = "gzip",
            Encryption = new ReccePackEncryption { Iterations = 310000, KeySource = "qr-token" },
            Source = new ReccePackSource { App = "RecceNotes Android" }
        };
        // Encrypt returns text, which is encoded as UTF-8 to give the bytes of a package file.
        return Encoding.UTF8.GetBytes(RecceProjectPackageSaveService.Encrypt(manifest, payload, QrSecret));
    }

    /// <summary>
    /// Always writes projecto.recce in the test folder. A null code lets the service generate one.
    /// </summary>
    private RecceProjectPackageSaveResult Save(JsonObject payload, string? code, ReccePackageContractDescriptor contract, bool finalize = false)
        => RecceProjectPackageSaveService.SaveEncryptedRecceProject(
            Path.Combine(_folder, "projecto.recce"), payload, "RecceEditor", code, false, contract, finalize);

    [Fact]
    public void SavedPackageOpensWithItsCodeAndGivesTheProjectBack()
    {
        var project = LegacyProject();
        var saved = Save(project, null, LegacyContract);

        // With no code given, the save generates a six-digit manual code.
        Assert.Matches("^[0-9]{6}$", saved.ManualCode);
        var manifest = RecceProjectPackageOpenService.ReadManifest(saved.ExportPath);
        Assert.True(manifest.RequiresManualOpenCode());
        Assert.False(manifest.UsesQrToken());
        Assert.Equal("recce", manifest.Format);

        // The code is given in its display format, so opening must accept that form as well as the
        // bare digits.
        var opened = RecceProjectPackageOpenService.OpenEncryptedRecceProject(saved.ExportPath, ManualOpenCodeService.FormatForDisplay(saved.ManualCode));
        Assert.True(JsonNode.DeepEquals(project, opened.Payload));
        Assert.Equal(ReccePackageContractKind.LegacyEditor, opened.Contract.Kind);

        // Saving over the file keeps the code it was opened with.
        Assert.Equal(saved.ManualCode, Save(opened.Payload, saved.ManualCode, opened.Contract).ManualCode);
    }

    [Fact]
    public void WrongCodeDamagedFileAndForeignFileAreRefused()
    {
        var saved = Save(LegacyProject(), "123456", LegacyContract);
        // A wrong six-digit code and a code that is too short are both refused.
        Assert.Throws<InvalidDataException>(() => RecceProjectPackageOpenService.OpenEncryptedRecceProject(saved.ExportPath, "654321"));
        Assert.Throws<InvalidDataException>(() => RecceProjectPackageOpenService.OpenEncryptedRecceProject(saved.ExportPath, "123"));

        var container = JsonNode.Parse(File.ReadAllText(saved.ExportPath))!.AsObject();
        var ciphertext = Convert.FromBase64String(container["ciphertext"]!.GetValue<string>());
        // Flipping one bit in the middle of the ciphertext must make opening fail, even with the
        // right code.
        ciphertext[ciphertext.Length / 2] ^= 0x01;
        container["ciphertext"] = Convert.ToBase64String(ciphertext);
        File.WriteAllText(saved.ExportPath, container.ToJsonString());
        Assert.Throws<InvalidDataException>(() => RecceProjectPackageOpenService.OpenEncryptedRecceProject(saved.ExportPath, "123456"));

        // Text that is not a package container at all makes even the manifest read fail.
        File.WriteAllText(saved.ExportPath, "PK\u0003\u0004 not a package");
        Assert.Throws<InvalidDataException>(() => RecceProjectPackageOpenService.ReadManifest(saved.ExportPath));
    }

    [Fact]
    public void TabletBaselineOpensWithTheQrSecretAndSavesAsAnEditorDraft()
    {
        var received = RecceProjectPackageOpenService.OpenEncryptedRecceProjectWithRawSecret(TabletPackage(AndroidBaseline()), QrSecret);
        Assert.True(received.Manifest.UsesQrToken());
        Assert.False(received.Manifest.RequiresManualOpenCode());
        Assert.Equal(ReccePackageContractKind.AndroidBaselineV2, received.Contract.Kind);
        // The same package cannot be opened by passing a six-digit code as the raw secret.
        Assert.Throws<InvalidDataException>(() => RecceProjectPackageOpenService.OpenEncryptedRecceProjectWithRawSecret(TabletPackage(AndroidBaseline()), "123456"));

        // Prepare marks this payload as a package and keeps the original envelope and the
        // project's place in it, both of which are needed to rebuild the payload on save.
        var prepared = RecceProjectLoadPreparationService.Prepare(received.Payload, false, received.Contract.ImportStateMode);
        Assert.True(prepared.IsReccePackage);
        var project = prepared.ProjectNode;
        project["classifications"]![0]!["name"] = "PEC 1 revista";

        // Puts the edited project back into the original envelope at the stored location.
        var payload = RecceEnvelopeRoundtripService.BuildPayloadForSave(project, prepared.ReccePackOriginalPayload!, prepared.ReccePackProjectLocation!);
        var saved = Save(payload, null, received.Contract);

        // Saving a baseline yields an editor document in the draft state. The source schema
        // version is kept under origin, and the edit appears in event_data.
        Assert.Equal(ReccePackageContractKind.EditorDocumentV1, saved.Contract.Kind);
        Assert.Equal("draft", saved.Payload["contract"]!["documentState"]!.GetValue<string>());
        Assert.Equal("recce-notes-android-baseline-2", saved.Payload["origin"]!["schemaVersion"]!.GetValue<string>());
        Assert.Equal("PEC 1 revista", saved.Payload["event_data"]!["classifications"]![0]!["name"]!.GetValue<string>());

        // The reopened file needs the manual code generated on save, not the QR secret.
        var reopened = RecceProjectPackageOpenService.OpenEncryptedRecceProject(saved.ExportPath, saved.ManualCode);
        Assert.Equal(ReccePackageContractKind.EditorDocumentV1, reopened.Contract.Kind);
        Assert.Equal(RecceProjectImportStateMode.PreserveEditorDraftState, reopened.Contract.ImportStateMode);
    }

    [Fact]
    public void FinalSaveDropsSuppressedNotesAndRenumbersTheRest()
    {
        var project = RecceProjectLoadPreparationService.Prepare(LegacyProject(), true, RecceProjectImportStateMode.PreserveEditorDraftState).ProjectNode;
        var notes = project["classifications"]![0]!["notes"]!.AsArray();
        // Gives END an out-of-sequence order and editor state, to check that both are normalised.
        notes[2]!["order"] = 7;
        notes[2]!["reccePcEditor"] = new JsonObject { ["originalNoteSnapshot"] = new JsonObject(), ["noteDeleted"] = false };

        var final = RecceFinalSaveStateService.CreateFinalSavePayload(project);

        var finalNotes = final["classifications"]![0]!["notes"]!.AsArray();
        // The suppressed n2 is dropped, the rest are renumbered 0 and 1, and the editor block is
        // removed from the output. The source array keeps all three notes.
        Assert.Equal(new[] { "n1", "n3" }, finalNotes.Select(note => note!["id"]!.GetValue<string>()));
        Assert.Equal(new[] { 0, 1 }, finalNotes.Select(note => note!["order"]!.GetValue<int>()));
        Assert.Null(finalNotes[1]!["reccePcEditor"]);
        Assert.Equal(3, notes.Count);

        // START and END out of place stop the final save.
        notes[2]!["order"] = 0;
        // END now sits at 0 and START at 5.
        notes[0]!["order"] = 5;
        Assert.Throws<InvalidDataException>(() => RecceFinalSaveStateService.CreateFinalSavePayload(project));
    }

    [Fact]
    public void LegacyJsonProjectIsPreparedForTheEditorAndSavedInPlace()
    {
        // The legacy project is nested under export.rally, and Prepare must find it there and
        // expose its stages as classifications.
        var source = new JsonObject { ["export"] = new JsonObject { ["rally"] = LegacyProject() } };
        var prepared = RecceProjectLoadPreparationService.Prepare(source, true, RecceProjectImportStateMode.PreserveEditorDraftState);

        Assert.False(prepared.IsReccePackage);
        Assert.Null(prepared.ReccePackOriginalPayload);
        Assert.Equal("PEC 1", prepared.ProjectNode["classifications"]![0]!["name"]!.GetValue<string>());
        // An object with no recognisable project inside is refused.
        Assert.Throws<InvalidDataException>(() => RecceProjectLoadPreparationService.Prepare(new JsonObject { ["name"] = "x" }, true, RecceProjectImportStateMode.PreserveEditorDraftState));

        var path = Path.Combine(_folder, "projecto.json");
        // Saving as JSON writes the prepared project as it is, so reading it back gives an equal
        // tree.
        SaveProjectService.SaveJsonProject(path, prepared.ProjectNode, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        Assert.True(JsonNode.DeepEquals(prepared.ProjectNode, JsonNode.Parse(File.ReadAllText(path))));
    }

    [Theory]
    [InlineData("mixed markers")]
    [InlineData("manifest disagrees")]
    [InlineData("unknown legacy schema")]
    [InlineData("wrong note count")]
    [InlineData("editor state in baseline")]
    [InlineData("unknown symbol")]
    [InlineData("duplicate note id")]
    public void ContractValidationRefusesInconsistentPackages(string fault)
    {
        var payload = AndroidBaseline();
        var stage = payload["event_data"]!["classifications"]![0]!.AsObject();
        // The manifest is read from a valid package first and only then changed. The payload and
        // manifest are passed to the validator separately, so each change reaches it.
        var manifest = RecceProjectPackageOpenService.OpenEncryptedRecceProjectWithRawSecret(TabletPackage(payload), QrSecret).Manifest;
        switch (fault)
        {
            // The payload marker now says editor document while its contract still says Android
            // baseline.
            case "mixed markers": payload["reccePackKind"] = "recce_editor_document"; break;
            case "manifest disagrees": manifest.SchemaVersion = "recce-notes-1"; break;
            // A legacy payload with an unknown schema version and no payload contract.
            case "unknown legacy schema": payload = LegacyProject(); manifest.SchemaVersion = "recce-notes-9"; manifest.PayloadContract = null; break;
            case "wrong note count": stage["noteCount"] = 3; break;
            case "editor state in baseline": stage["notes"]![0]!["noteStatus"] = "edited"; break;
            // The package's note schema lists no symbols, so any symbol id is unknown.
            case "unknown symbol": stage["notes"]![0]!["symbolIds"] = new JsonArray("left-3"); break;
            // "N1" clashes with "n1", so the ids are expected to compare without regard to case.
            case "duplicate note id": stage["notes"]![1]!["id"] = "N1"; break;
        }

        Assert.Throws<InvalidDataException>(() => ReccePackageContractService.ValidateAndDescribe(manifest, payload));
    }

    [Fact]
    public void FileNamesFollowTheRecceContract()
    {
        Assert.Equal("etapa.recce", RecceFileContract.EnsurePrimaryExportExtension("etapa"));
        // An existing extension is kept in whatever case it was written.
        Assert.Equal("etapa.RECCE", RecceFileContract.EnsurePrimaryExportExtension("etapa.RECCE"));
        Assert.EndsWith(".recce", RecceFileContract.BuildDefaultExportFileName());

        // Folder parts, a drive prefix, characters that are not allowed and trailing spaces are
        // removed, leaving PEC1.reccepack.
        var received = RecceFileContract.NormalizeReceivedFileName("..\\Equipa/C:\\PEC<1>?.reccepack ");
        Assert.Equal("PEC1.reccepack", received);
        // Normalising is idempotent, and a null name gives an empty string.
        Assert.Equal(received, RecceFileContract.NormalizeReceivedFileName(received));
        Assert.Equal(string.Empty, RecceFileContract.NormalizeReceivedFileName(null));
    }
}
