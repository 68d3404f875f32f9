using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The profiles kept on this computer (RecceProfileFileContract files in one folder) and the
/// profile chosen for each project, remembered by the project's fingerprint.
/// </summary>
internal sealed class RecceLocalProfileStoreService
{
    private const string SelectionFileName = "profile-selection.json";
    private const string RallyKeyField = "recceEditorRallyKey";
    private static readonly string[] ClassificationIdentityFields =
        { "classificationId", "stageId", "id", "rallyId", "eventName", "eventLocation", "eventDate", "name", "createdAt", "ficha" };

    private readonly string _storeDirectory;

    /// <summary>
    /// A null folder means the profiles folder beside the licence file.
    /// </summary>
    internal RecceLocalProfileStoreService(string? storeDirectory)
    {
        _storeDirectory = string.IsNullOrWhiteSpace(storeDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltadexGarage", "RecceEditor", "profiles")
            : storeDirectory;
    }

    private string SelectionPath => Path.Combine(_storeDirectory, SelectionFileName);

    /// <summary>
    /// SHA-256 of the project's stable identity: its own id and each classification's identity
    /// key, never its notes. The rally key that the editor adds after loading is left out, so the
    /// fingerprint is the same before and after a save.
    /// </summary>
    internal static string BuildProjectFingerprint(JsonObject projectNode)
    {
        var identity = new StringBuilder();
        identity.Append(JsonNodeValueService.GetString(projectNode, "projectId", JsonNodeValueService.GetString(projectNode, "id", "")));
        if (projectNode["classifications"] is JsonArray classifications)
        {
            foreach (var classification in classifications.OfType<JsonObject>())
            {
                var view = new JsonObject();
                foreach (var field in ClassificationIdentityFields)
                {
                    if (classification[field] is { } value)
                        view[field] = value.DeepClone();
                }

                (view["ficha"] as JsonObject)?.Remove(RallyKeyField);
                identity.Append('\n').Append(RallyStageSelectionService.BuildClassificationIdentityKey(view, -1));
            }
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// One choice per readable profile file, in file name order; a file that is not a settings
    /// profile is skipped.
    /// </summary>
    internal IEnumerable<RecceProfileChoice> LoadChoices()
    {
        var choices = new List<RecceProfileChoice>();
        if (!Directory.Exists(_storeDirectory))
            return choices;

        var files = Directory.EnumerateFiles(_storeDirectory)
            .Where(IsProfileFile)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            try
            {
                choices.Add(ReadChoice(file));
            }
            catch (Exception ex)
            {
                RecceDiagnosticsService.LogWarning("Profiles / local store", $"perfil ignorado ({Path.GetFileName(file)}): {ex.GetType().Name}");
            }
        }

        return choices;
    }

    /// <summary>
    /// Copies a profile file into the store, replacing one of the same name, once it reads as a
    /// settings profile; an unreadable file throws and the store is left unchanged.
    /// </summary>
    internal RecceProfileChoice ImportProfileFile(string sourcePath)
    {
        if (!IsProfileFile(sourcePath))
            throw new InvalidDataException("O ficheiro não é um perfil RecceNotes (.profile ou .json).");

        ReadChoice(sourcePath);
        var target = Path.Combine(_storeDirectory, Path.GetFileName(sourcePath));
        AtomicFileReplacementService.WriteAllTextAtomically(target, File.ReadAllText(sourcePath, Encoding.UTF8));
        return ReadChoice(target);
    }

    internal string? ResolveSelectedProfileKey(string fingerprint)
    {
        return ReadSelections()[fingerprint ?? string.Empty] is JsonValue key && key.TryGetValue<string>(out var profileKey)
            ? profileKey
            : null;
    }

    /// <summary>
    /// Remembers the profile for the project; with no project loaded there is nothing to remember.
    /// A failed write is logged and otherwise ignored.
    /// </summary>
    internal void Select(string profileKey, string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(profileKey) || string.IsNullOrWhiteSpace(fingerprint))
            return;

        try
        {
            var selections = ReadSelections();
            selections[fingerprint] = profileKey;
            AtomicFileReplacementService.WriteAllTextAtomically(SelectionPath, selections.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            RecceDiagnosticsService.LogException("Profiles / remember choice", ex);
        }
    }

    /// <summary>
    /// Writes a notebook presentation layout into a local profile's file as its
    /// "presentationLayout", keeping the rest of the file. False when the key names no profile
    /// file of this store (the fallback profile has none).
    /// </summary>
    internal bool SavePresentationLayout(string profileKey, JsonObject presentationLayout)
    {
        const string localKeyPrefix = "local:";
        if (profileKey?.StartsWith(localKeyPrefix, StringComparison.OrdinalIgnoreCase) != true)
            return false;

        var path = Path.Combine(_storeDirectory, Path.GetFileName(profileKey[localKeyPrefix.Length..]));
        if (!IsProfileFile(path) || !File.Exists(path))
            return false;

        var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
        if (root?["profile"] is not JsonObject profile)
            throw new InvalidDataException("O JSON não contém o bloco 'profile'.");
        profile["presentationLayout"] = presentationLayout.DeepClone();
        AtomicFileReplacementService.WriteAllTextAtomically(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }

    private JsonObject ReadSelections()
    {
        try
        {
            return File.Exists(SelectionPath) ? JsonNode.Parse(File.ReadAllText(SelectionPath)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }

    private static RecceProfileChoice ReadChoice(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8)) as JsonObject
                   ?? throw new InvalidDataException("O perfil não é um objecto JSON.");
        var profile = RecceProfileContext.FromJson(root, true);
        return new RecceProfileChoice(profile.ProfileName, "Perfil local", profile, "local:" + Path.GetFileName(file));
    }

    private static bool IsProfileFile(string path)
    {
        var extension = Path.GetExtension(path);
        return !Path.GetFileName(path).Equals(SelectionFileName, StringComparison.OrdinalIgnoreCase)
               && (extension.Equals(RecceProfileFileContract.PrimaryExtension, StringComparison.OrdinalIgnoreCase)
                   || extension.Equals(RecceProfileFileContract.LegacyExtension, StringComparison.OrdinalIgnoreCase));
    }
}
