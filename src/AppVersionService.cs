/*
 * Supplies two version strings: a fixed product version for API use, and a display version read
 * from the assembly's informational version attribute, which falls back to the public label when
 * that attribute is missing or blank.
 */
using System.Reflection;

namespace RecceNotesPcViewerEditor;

internal static class AppVersionService
{
    internal const string ProductVersion = "0.97.408";
    internal const string PublicVersion = "EDI-0120";

    internal static string GetVersionForApi()
    {
        return ProductVersion;
    }

    internal static string GetDisplayVersion()
    {
        string? informational = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        return string.IsNullOrWhiteSpace(informational)
            ? PublicVersion
            : informational;
    }
}
