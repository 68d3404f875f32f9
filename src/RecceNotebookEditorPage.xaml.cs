/*
 * Each refresh pulls a fresh snapshot from the source factory, loads the local settings and
 * confirmed symbol mappings for it, and composes a document that the display methods then read.
 * Every edit, whether from the page setup combos, the element buttons, the template designer or a
 * reset, goes through ApplySettings, which stores the new settings and runs the whole refresh
 * again. The _loading flag is raised whenever code, not the user, sets a combo, so the
 * SelectionChanged handlers ignore those changes. Page navigation only moves _pageIndex and
 * redraws the current sheet, and print, PDF export and symbol review all act on the last composed
 * document.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace RecceNotesPcViewerEditor;

/// <summary>
/// The notebook page: the composed sheets of the selected stage, page setup, element style, the
/// presentation layout, the symbol review, print and PDF. It only reads the stage through the
/// source factory; every change is saved in the local notebook settings and the notebook is
/// composed again.
/// </summary>
public partial class RecceNotebookEditorPage : UserControl
{
    /// <summary>
    /// Parent window for every message box, the save dialog, printing and the symbol review dialog.
    /// </summary>
    private readonly Window _owner;
    /// <summary>
    /// Called on every refresh, so each composition reads the stage as it is at that moment.
    /// </summary>
    private readonly Func<RecceNotebookSourceSnapshot> _sourceFactory;
    private readonly RecceNotebookLocalSettingsService _settingsService;
    private readonly Action _close;
    /// <summary>
    /// These three are cleared at the start of each refresh. If Compose throws, _source and
    /// _settings can stay set while _document stays null, so the setup controls still show but the
    /// output buttons are disabled.
    /// </summary>
    private RecceNotebookSourceSnapshot? _source;
    private RecceNotebookSettings? _settings;
    private RecceNotebookDocument? _document;
    /// <summary>
    /// Kept across refreshes and clamped after each composition, so the view stays on the same
    /// sheet whenever it still exists.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// While true, the SelectionChanged handlers return at once instead of saving the selection
    /// they see.
    /// </summary>
    private bool _loading;

    internal RecceNotebookEditorPage(Window owner, Func<RecceNotebookSourceSnapshot> sourceFactory, RecceNotebookLocalSettingsService settingsService, Action close)
    {
        InitializeComponent();
        _owner = owner;
        _sourceFactory = sourceFactory;
        _settingsService = settingsService;
        _close = close;
        _loading = true;
        Fill(PaperSizeCombo, ("A4", RecceNotebookPaperSize.A4), ("A5", RecceNotebookPaperSize.A5));
        Fill(OrientationCombo, ("Vertical", RecceNotebookOrientation.Portrait), ("Horizontal", RecceNotebookOrientation.Landscape));
        // One to three notes, matching the three slots of a visual row.
        Fill(NotesPerLineCombo, Enumerable.Range(1, 3).Select(count => (count.ToString(), (object)count)).ToArray());
        // Range(4, 5) yields 4 to 8, the same bounds Compose clamps RowsPerPage to.
        Fill(RowsPerPageCombo, Enumerable.Range(4, 5).Select(count => (count.ToString(), (object)count)).ToArray());
        Fill(DistanceSourceCombo, ("Perfil local (arredondadas)", RecceNotebookDistanceSource.LocalProfile), ("Como registadas", RecceNotebookDistanceSource.Recorded));
        // A stored step that is missing from this list is appended later by ShowSettings.
        Fill(DistanceRoundingCombo, new[] { 1, 5, 10, 25, 50, 100 }.Select(meters => (meters.ToString(), (object)meters)).ToArray());
        Fill(WritingPresetCombo, ("Clássico", RecceNotebookWritingPreset.Classic));
        // Steps 2 to 20 times 5 give 10 % to 100 % in 5 % steps. The tag holds the integer
        // percent.
        Fill(ScalePercentCombo, Enumerable.Range(2, 19).Select(step => (step * 5 + " %", (object)(step * 5))).ToArray());
        foreach (var element in RecceNotebookBulkElementEditingService.SupportedElements)
            ElementList.Items.Add(new ListBoxItem { Content = ElementLabel(element), Tag = element });
        ElementList.SelectionChanged += (_, _) => ShowSelectedScale();
        // The designer reads the settings through a lambda, so it always sees those of the latest
        // refresh, and it sends its edits back through ApplySettings.
        TemplateDesignerTab.Content = new RecceNotebookTemplateDesigner(() => _settings, ApplySettings);
        _loading = false;
        // The first composition runs only after every control and handler is in place.
        RefreshFromSource();
    }

    /// <summary>
    /// Composes the notebook again from the current stage. A missing stage or a stage with no
    /// active notes shows the composer's message in place of the page.
    /// </summary>
    public void RefreshFromSource()
    {
        // State is cleared before loading, so a failure cannot leave a document from a previous
        // composition on screen.
        _loading = true;
        _source = null;
        _settings = null;
        _document = null;
        try
        {
            _source = _sourceFactory();
            // Settings are keyed by profile and composition scope, while the mappings on the next
            // line use the source scope, so the two keys can differ.
            _settings = _settingsService.Load(_source.ProfileKey, _source.CompositionScopeKey, _source.PresentationLayout, _source.ProfileDistanceIncrementMeters);
            var mappings = _settingsService.LoadSymbolMappingState(_source.ProfileKey, _source.SourceScopeKey).ConfirmedMappings;
            _document = RecceNotebookCompositionService.Compose(_source, _settings, mappings);
            // A document always has at least one sheet, so the upper bound is never negative. For
            // example, index 5 after recomposing to 3 pages becomes 2.
            _pageIndex = Math.Clamp(_pageIndex, 0, _document.TotalPages - 1);
            MessageText.Visibility = Visibility.Collapsed;
        }
        catch (InvalidOperationException ex)
        {
            MessageText.Text = ex.Message;
            MessageText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and on failure. With _document null the page and preview are cleared
            // and the output buttons are disabled.
            ShowSettings();
            ShowPage();
            ShowPreview();
            // Cleared last, because ShowSettings selects combo items and would otherwise trigger
            // PageSetup_SelectionChanged, which would save and refresh again.
            _loading = false;
        }
    }

    private void ApplySettings(RecceNotebookSettings settings)
    {
        // Without a source there are no keys to save under, so the change is dropped.
        if (_source == null) return;
        _settingsService.Save(_source.ProfileKey, _source.CompositionScopeKey, settings);
        RefreshFromSource();
    }

    private void ShowSettings()
    {
        TitleText.Text = _source == null ? "Caderno" : $"Caderno · {_source.ClassificationName} · {_source.ProfileName}";
        FooterText.Text = _source == null ? string.Empty : $"{_source.SourceScopeLabel} · {RecceNotebookOutputService.RendererContractId}";
        // One line per audit state, including states with a count of zero.
        AuditGroupsList.ItemsSource = _document == null ? null : RecceNotebookEditorPageService.AuditGroups(_document.Audit).Select(group => $"{group.Label}: {group.Count}").ToList();
        if (_settings == null) return;
        Select(PaperSizeCombo, _settings.PaperSize);
        Select(OrientationCombo, _settings.Orientation);
        Select(NotesPerLineCombo, _settings.MaximumNotesPerLine);
        Select(RowsPerPageCombo, _settings.RowsPerPage);
        Select(DistanceSourceCombo, _settings.DistanceSource);
        // A stored step such as 20 m is not in the fixed list, so it is appended once and then
        // stays available. The Any check prevents it from being added twice.
        if (!DistanceRoundingCombo.Items.OfType<ComboBoxItem>().Any(item => item.Tag.Equals(_settings.DistanceRoundingMeters)))
            DistanceRoundingCombo.Items.Add(new ComboBoxItem { Content = _settings.DistanceRoundingMeters.ToString(), Tag = _settings.DistanceRoundingMeters });
        Select(DistanceRoundingCombo, _settings.DistanceRoundingMeters);
        Select(WritingPresetCombo, _settings.WritingPreset);
        var layout = _settings.PresentationLayout;
        // TemplateItems holds only local overrides, so any entry marks the layout as changed in
        // this notebook.
        LayoutSourceText.Text = layout.SourceLabel + (_settings.TemplateItems.Count > 0 ? " · alterado neste caderno" : string.Empty);
        ResetLayoutButton.Content = layout.IsProfileLayout ? "Repor layout do perfil" : "Repor predefinição clássica";
        ResetLayoutButton.IsEnabled = _settings.TemplateItems.Count > 0;
        ShowSelectedScale();
    }

    private void ShowPage()
    {
        PageViewbox.Child = _document == null ? null : RecceNotebookOutputService.CreateArrangedPage(_document, _pageIndex);
        PageNumberText.Text = _document == null ? "0/0" : $"{_pageIndex + 1}/{_document.TotalPages}";
        // For example, with 3 pages Previous is disabled at index 0 and Next at index 2. The page
        // buttons rely on this for their bounds.
        PreviousPageButton.IsEnabled = _document != null && _pageIndex > 0;
        NextPageButton.IsEnabled = _document != null && _pageIndex < _document.TotalPages - 1;
        PrintButton.IsEnabled = ExportPdfButton.IsEnabled = ReviewSymbolsButton.IsEnabled = _document != null;
    }

    /// <summary>
    /// The template preview: the stage's START, first note and FINISH as composed (symbols mapped),
    /// in the preview rows or on a full sample page.
    /// </summary>
    private void ShowPreview()
    {
        TemplatePreviewBox.Child = null;
        if (_document == null) return;
        // Flattens every sheet into notes in print order. The notes are taken from the composed
        // document, so their symbols are already mapped.
        var notes = _document.Sheets.SelectMany(sheet => sheet).SelectMany(row => row.Slots()).Select(slot => slot.Note);
        if (RecceNotebookEditorPageService.PreviewNotes(notes) is not { } sample) return;
        var settings = _document.Settings;
        var rows = FullPreviewCheck.IsChecked == true
            ? RecceNotebookBulkElementEditingService.BuildFullPreviewRows(sample.Start, sample.Note, sample.Finish, settings.MaximumNotesPerLine, settings.RowsPerPage)
            : RecceNotebookBulkElementEditingService.BuildPreviewRows(sample.Start, sample.Note, sample.Finish, settings.MaximumNotesPerLine);
        // A throwaway document with an empty audit and a single sheet, rendered through the same
        // output path as a real page.
        var preview = new RecceNotebookDocument(_document.Source, settings, RecceNotebookSymbolAudit.Empty, [rows]);
        TemplatePreviewBox.Child = RecceNotebookOutputService.CreateArrangedPage(preview, 0);
    }

    private void ShowSelectedScale()
    {
        // Shows the scale of the first selected element only. A stored fraction of 0.75 selects
        // the item for 75, and a value not offered in the list leaves no item selected.
        if (_settings == null || ElementList.SelectedItems.Count == 0) return;
        var first = SelectedElements().First();
        // The previous flag is restored rather than cleared. Without the guard, showing the scale
        // would apply it to every selected element, and restoring keeps an outer refresh guarded.
        var loading = _loading;
        _loading = true;
        Select(ScalePercentCombo, (int)Math.Round(_settings.TemplateFor(first).ScalePercent * 100));
        _loading = loading;
    }

    private void PageSetup_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A single handler serves every page setup combo. It rebuilds all of those fields from the
        // combos, keeping the current value wherever a combo has no matching selection.
        if (_loading || _settings == null) return;
        ApplySettings(_settings with
        {
            PaperSize = Selected(PaperSizeCombo, _settings.PaperSize),
            Orientation = Selected(OrientationCombo, _settings.Orientation),
            MaximumNotesPerLine = Selected(NotesPerLineCombo, _settings.MaximumNotesPerLine),
            RowsPerPage = Selected(RowsPerPageCombo, _settings.RowsPerPage),
            DistanceSource = Selected(DistanceSourceCombo, _settings.DistanceSource),
            DistanceRoundingMeters = Selected(DistanceRoundingCombo, _settings.DistanceRoundingMeters),
            WritingPreset = Selected(WritingPresetCombo, _settings.WritingPreset)
        });
    }

    private void ShowElements_Click(object sender, RoutedEventArgs e) => ApplyToSelectedElements(settings => RecceNotebookBulkElementEditingService.ApplyVisibility(settings, SelectedElements(), true));

    private void HideElements_Click(object sender, RoutedEventArgs e) => ApplyToSelectedElements(settings => RecceNotebookBulkElementEditingService.ApplyVisibility(settings, SelectedElements(), false));

    private void ColorElements_Click(object sender, RoutedEventArgs e)
    {
        if (_settings == null || ElementList.SelectedItems.Count == 0) return;
        // The dialog opens on the first selected element's colour, and the chosen colour is
        // applied to all selected elements.
        var current = _settings.TemplateFor(SelectedElements().First()).Color;
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(current.A, current.R, current.G, current.B) };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var color = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        ApplyToSelectedElements(settings => RecceNotebookBulkElementEditingService.ApplyColor(settings, SelectedElements(), color));
    }

    private void ScalePercent_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The tag must be an int percent, which is divided by 100, so 75 becomes 0.75.
        if (_loading || ScalePercentCombo.SelectedItem is not ComboBoxItem { Tag: int percent }) return;
        ApplyToSelectedElements(settings => RecceNotebookBulkElementEditingService.ApplyScalePercent(settings, SelectedElements(), percent / 100d));
    }

    private void ApplyToSelectedElements(Func<RecceNotebookSettings, RecceNotebookSettings> change)
    {
        // With no element selected, nothing is saved.
        if (_settings == null || ElementList.SelectedItems.Count == 0) return;
        ApplySettings(change(_settings));
    }

    private void FullPreview_Click(object sender, RoutedEventArgs e) => ShowPreview();

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        // With no overrides, TemplateFor falls back entirely to the presentation layout, which the
        // button label names as either the profile's layout or the classic default.
        ApplySettings(_settings with { TemplateItems = new Dictionary<RecceNotebookElement, RecceNotebookTemplateItem>() });
    }

    /// <summary>
    /// Writes the layout as it prints now (the local changes over the profile's layout) into the
    /// local profile's file. The open profile takes it on when the profiles are loaded again.
    /// </summary>
    private void SaveProfileLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_source == null || _settings == null) return;
        if (MessageBox.Show(_owner, $"Guardar este layout no perfil \"{_source.ProfileName}\"? O layout actual do perfil é substituído.", "Caderno", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var settings = _settings;
        // Every element is written, not only the overrides, and each takes its local override or
        // else the layout's own item.
        var items = Enum.GetValues<RecceNotebookElement>().ToDictionary(element => element, settings.TemplateFor);
        var layout = new RecceNotebookPresentationLayout(items, settings.PresentationLayout.ColumnGapScale, true, "Perfil local associado");
        try
        {
            // Returns false when the active profile has no local file, and the message below
            // reports that as a warning.
            var saved = new RecceLocalProfileStoreService(null).SavePresentationLayout(_source.ProfileKey, layout.ToJson());
            MessageBox.Show(_owner, saved ? "Layout guardado no perfil local. Os outros cadernos passam a usá-lo quando os perfis forem carregados de novo." : "O perfil activo não é um perfil local: não há ficheiro de perfil onde guardar o layout.", "Caderno", MessageBoxButton.OK, saved ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            RecceDiagnosticsService.LogException("Notebook / save profile layout", ex);
            MessageBox.Show(_owner, "Não foi possível guardar o layout no perfil.\n\nDetalhe: " + ex.Message, "Caderno", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReviewSymbols_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        var source = _document.Source;
        // Reloaded from the store so the dialog starts from what is persisted, not from the
        // composition's copy.
        var stored = _settingsService.LoadSymbolMappingState(source.ProfileKey, source.SourceScopeKey);
        var changes = RecceNotebookSymbolReviewDialogService.Show(_owner, _document, stored);
        // A null result leaves the stored mappings untouched and skips recomposition.
        if (changes == null) return;
        _settingsService.SaveSymbolMappingChanges(source.ProfileKey, source.SourceScopeKey, changes);
        // Recomposing redraws the symbols with the new mappings and updates the audit counts.
        RefreshFromSource();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        try
        {
            RecceNotebookOutputService.Print(_owner, _document);
        }
        catch (Exception ex)
        {
            RecceDiagnosticsService.LogException("Notebook / print", ex);
            MessageBox.Show(_owner, "Não foi possível imprimir o caderno.\n\nDetalhe: " + ex.Message, "Caderno", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Exportar caderno em PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = string.Concat(("Caderno - " + _document.Source.ClassificationName).Split(Path.GetInvalidFileNameChars())) + ".pdf"
        };
        if (dialog.ShowDialog(_owner) != true) return;
        try
        {
            RecceNotebookOutputService.ExportPdf(dialog.FileName, _document);
            MessageBox.Show(_owner, "Caderno exportado em PDF.", "Caderno", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            RecceDiagnosticsService.LogException("Notebook / export PDF", ex);
            MessageBox.Show(_owner, "Não foi possível exportar o PDF.\n\nDetalhe: " + ex.Message, "Caderno", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // There is no bounds check here. This relies on ShowPage disabling the button on the first
        // page.
        _pageIndex--;
        ShowPage();
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // There is no bounds check here. This relies on ShowPage disabling the button on the last
        // page.
        _pageIndex++;
        ShowPage();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => _close();

    /// <summary>
    /// Each item's Tag holds the element it was given in the constructor.
    /// </summary>
    private IEnumerable<RecceNotebookElement> SelectedElements() =>
        ElementList.SelectedItems.OfType<ListBoxItem>().Select(item => (RecceNotebookElement)item.Tag);

    /// <summary>
    /// Any element without a label here, such as AdditionalText, shows its enum name.
    /// </summary>
    private static string ElementLabel(RecceNotebookElement element) => element switch
    {
        RecceNotebookElement.Start => "Partida (START)",
        RecceNotebookElement.StartSymbol => "Símbolo de partida",
        RecceNotebookElement.Finish => "Chegada (FINISH)",
        RecceNotebookElement.FinishSymbol => "Símbolo de chegada",
        RecceNotebookElement.Grade => "Direcção / grau",
        RecceNotebookElement.Distance => "Distância",
        RecceNotebookElement.Suffix1 => "Anotação 1",
        RecceNotebookElement.Suffix2 => "Anotação 2",
        RecceNotebookElement.Suffix3 => "Anotação 3",
        _ => element.ToString()
    };

    private static void Fill(ComboBox combo, params (string Label, object Value)[] items)
    {
        foreach (var (label, value) in items)
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
    }

    /// <summary>
    /// Compares boxed tags with Equals, so an enum value only matches an enum tag and an int only
    /// matches an int tag. No match sets SelectedItem to null.
    /// </summary>
    private static void Select(ComboBox combo, object value) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag.Equals(value));

    /// <summary>
    /// When the selected tag is not of type T, or nothing is selected, the caller's current value
    /// is returned unchanged.
    /// </summary>
    private static T Selected<T>(ComboBox combo, T fallback) => combo.SelectedItem is ComboBoxItem { Tag: T value } ? value : fallback;
}
