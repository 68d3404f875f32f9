namespace RecceNotesPcViewerEditor;

/// <summary>
/// Client for downloading a project straight from the RecceNotes Pro service. The service's
/// endpoints are not available yet, so it holds only its address and token; the download button
/// reports that the integration is not active.
/// </summary>
internal sealed class RecceNotesDownloadClient
{
    internal RecceNotesDownloadClient(string serverBaseUrl, string apiToken)
    {
        ServerBaseUrl = serverBaseUrl ?? string.Empty;
        ApiToken = apiToken ?? string.Empty;
    }

    internal string ServerBaseUrl { get; }
    internal string ApiToken { get; }
}
