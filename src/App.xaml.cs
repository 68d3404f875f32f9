using System.Windows;

namespace RecceNotesPcViewerEditor;

public partial class App : Application
{
}
