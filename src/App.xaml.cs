using System.Windows;
using System.Windows.Threading;

namespace RecceNotesPcViewerEditor;

public partial class App : Application
{
    /// <summary>
    /// An unexpected error is logged and the session goes on in recovery mode, in which the save
    /// code no longer writes over the current file.
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        RecceDiagnosticsService.LogException("App / unhandled exception", e.Exception);
        RecceRuntimeSafetyState.EnterRecoveryMode();
        e.Handled = true;
    }
}
