/*
 * Builds the modal dialogs the main window uses to edit card fields. There is a free-text or
 * numeric prompt, a fixed-choice direction/grade picker, and an annotation editor that pairs a
 * text box with a symbol list. Each dialog is created in code, owned by this window and placed by
 * PositionCardEditorDialogNearMouse. Each returns null when canceled. The file also applies a note
 * selection that arrives from the map across the card list, map, video and overlay, estimates GPS
 * for an inserted note from its neighbours, and obtains new note ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;

namespace RecceNotesPcViewerEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows a one-field modal prompt and returns the edited text when OK or Enter accepts it,
        /// or null when Cancel, Escape or closing the window dismisses it. The caller must treat
        /// null as "no change", not as an empty value.
        /// </summary>
        private string PromptCardText(string title, string label, string currentValue, bool numericOnly)
        {
            var dialog = new Window
            {
                Title = title,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 16, 27)),
                Foreground = System.Windows.Media.Brushes.White
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18), MinWidth = 320 };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var input = new System.Windows.Controls.TextBox
            {
                Text = currentValue ?? string.Empty,
                MinWidth = 280,
                FontSize = 16,
                Padding = new Thickness(8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 38, 54)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 184, 255))
            };
            // Focus is set on Loaded because the box must be in the live visual tree before it can
            // take keyboard focus. Selecting all lets the first keystroke replace the old value.
            input.Loaded += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };

            // The filter only checks each typed chunk of characters. It allows digits, commas and
            // periods in any number and position, so "1,2.3" gets through and the returned string
            // is not guaranteed to parse as a number.
            if (numericOnly)
            {
                // Handled = true discards the input. For example, typing "-" or "a" is blocked, so
                // a minus sign cannot be typed.
                input.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ',' || c == '.');
            }

            panel.Children.Add(input);

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };

            // IsDefault makes Enter press OK. IsCancel on the next button makes Escape close the
            // dialog with a non-true result.
            var ok = new System.Windows.Controls.Button { Content = "OK", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "Cancelar", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            // IsDefault alone does not close the window. Setting DialogResult to true closes it
            // and makes ShowDialog return true.
            ok.Click += (_, _) => { dialog.DialogResult = true; };
            dialog.Content = panel;
            PositionCardEditorDialogNearMouse(dialog, 380, 190);
            // ShowDialog returns a nullable bool, so only an explicit true counts as acceptance. A
            // false or null result yields null.
            return dialog.ShowDialog() == true ? input.Text : null;
        }

        /// <summary>
        /// Offers only the entries in DirectionGradeChoices, so free text cannot be entered.
        /// Returns the chosen entry as a string, or null on cancel.
        /// </summary>
        private string PromptDirectionGrade(string currentValue)
        {
            var dialog = new Window
            {
                Title = "Direcção/Grau",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 16, 27)),
                Foreground = System.Windows.Media.Brushes.White
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(18), MinWidth = 320 };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Escolha um valor do perfil activo. A primeira opção deixa o grau vazio.",
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The current value is trimmed and matched ignoring case, so " ne " would preselect a
            // choice written "NE". If nothing matches, the combo starts with no selection.
            var combo = new System.Windows.Controls.ComboBox
            {
                IsEditable = false,
                ItemsSource = DirectionGradeChoices,
                SelectedItem = DirectionGradeChoices.FirstOrDefault(v => v.Equals((currentValue ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)),
                MinWidth = 260,
                FontSize = 16,
                Padding = new Thickness(8)
            };
            panel.Children.Add(combo);

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var ok = new System.Windows.Controls.Button { Content = "OK", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "Cancelar", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            ok.Click += (_, _) => { dialog.DialogResult = true; };
            dialog.Content = panel;
            // Focus is deferred to Loaded for the same reason as in the text prompt: the combo
            // cannot take focus before it is shown.
            combo.Loaded += (_, _) => combo.Focus();
            PositionCardEditorDialogNearMouse(dialog, 380, 220);
            // The null-conditional means pressing OK with nothing selected also returns null. That
            // case cannot be told apart from a cancel.
            return dialog.ShowDialog() == true ? combo.SelectedItem?.ToString() : null;
        }

        /// <summary>
        /// Edits one annotation's text and lets the user fill it from a symbol list. Returns null
        /// on cancel. Otherwise it returns the final text together with the picked symbol, but only
        /// while that text still matches the symbol.
        /// </summary>
        private AnnotationEditPromptResult PromptAnnotationText(int annotationIndex, string currentValue)
        {
            var dialog = new Window
            {
                Title = $"Anotação {annotationIndex}",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 560,
                Height = 430,
                MinWidth = 520,
                MinHeight = 360,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 16, 27)),
                Foreground = System.Windows.Media.Brushes.White
            };

            // LastChildFill is off so the symbol list keeps its fixed 250 height instead of
            // stretching. The input and list dock to the top, and the buttons dock to the bottom.
            var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(16), LastChildFill = false };
            var input = new System.Windows.Controls.TextBox
            {
                Text = currentValue ?? string.Empty,
                FontSize = 16,
                Padding = new Thickness(8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 38, 54)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 184, 255)),
                Margin = new Thickness(0, 0, 0, 10)
            };
            System.Windows.Controls.DockPanel.SetDock(input, System.Windows.Controls.Dock.Top);
            panel.Children.Add(input);

            var list = new System.Windows.Controls.ListBox
            {
                ItemsSource = AnnotationSymbolChoices,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 20, 34)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 75, 115)),
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 10),
                Height = 250
            };
            list.ItemTemplate = BuildAnnotationSymbolChoiceTemplate();
            // Single-selecting a symbol only fills the text box, using the value FirstNonBlank
            // picks from Abbreviation, FallbackText, DisplayLabel, Name and Id in that order. The
            // user can still edit the text before accepting.
            list.SelectionChanged += (_, _) =>
            {
                if (list.SelectedItem is RecceSymbolDefinition symbol)
                {
                    input.Text = FirstNonBlank(symbol.Abbreviation, symbol.FallbackText, symbol.DisplayLabel, symbol.Name, symbol.Id);
                    input.Focus();
                    input.SelectAll();
                }
            };
            // Double-clicking fills the text and accepts the dialog in one step. The clicked item
            // is already selected, so SelectionChanged has run first.
            list.MouseDoubleClick += (_, _) =>
            {
                if (list.SelectedItem is RecceSymbolDefinition symbol)
                {
                    input.Text = FirstNonBlank(symbol.Abbreviation, symbol.FallbackText, symbol.DisplayLabel, symbol.Name, symbol.Id);
                    dialog.DialogResult = true;
                }
            };
            // Enter inside the list accepts the highlighted symbol directly. Marking the key as
            // handled stops the event from being processed further once the dialog is closing.
            list.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && list.SelectedItem is RecceSymbolDefinition symbol)
                {
                    input.Text = FirstNonBlank(symbol.Abbreviation, symbol.FallbackText, symbol.DisplayLabel, symbol.Name, symbol.Id);
                    dialog.DialogResult = true;
                    e.Handled = true;
                }
            };
            System.Windows.Controls.DockPanel.SetDock(list, System.Windows.Controls.Dock.Top);
            panel.Children.Add(list);

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var clear = new System.Windows.Controls.Button { Content = "Limpar", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0) };
            var ok = new System.Windows.Controls.Button { Content = "OK", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "Cancelar", MinWidth = 82, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };

            // Clearing leaves the list selection in place. Empty text never matches a symbol, so
            // the symbol is then dropped from the result below.
            clear.Click += (_, _) => { input.Text = string.Empty; input.Focus(); };
            ok.Click += (_, _) => { dialog.DialogResult = true; };

            buttons.Children.Add(clear);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            input.Loaded += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };
            PositionCardEditorDialogNearMouse(dialog, 560, 430);

            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            // A picked symbol is kept only if the final text still equals one of its fields. For
            // example, if the user picks a symbol with abbreviation "X" and then edits the text to
            // "X2", the result carries the text "X2" and a null symbol.
            var selectedSymbol = list.SelectedItem as RecceSymbolDefinition;
            if (selectedSymbol != null && !TextMatchesSymbolChoice(input.Text, selectedSymbol))
            {
                selectedSymbol = null;
            }
            return new AnnotationEditPromptResult(input.Text, selectedSymbol);
        }

        /// <summary>
        /// Trims the text and compares it, ignoring case, with each non-blank field among Id,
        /// Abbreviation, Name, FallbackText and DisplayLabel. Blank text is always false. For
        /// example, " x " matches an Abbreviation of "X".
        /// </summary>
        private static bool TextMatchesSymbolChoice(string text, RecceSymbolDefinition symbol)
        {
            var cleaned = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleaned)) return false;
            return new[] { symbol.Id, symbol.Abbreviation, symbol.Name, symbol.FallbackText, symbol.DisplayLabel }
                .Any(value => !string.IsNullOrWhiteSpace(value) && value.Trim().Equals(cleaned, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the list item template in code: a rounded card with a 44×44 icon on the left and
        /// two text lines, DisplayLabel in bold and Name below it. Every symbol row is created from
        /// these factories.
        /// </summary>
        private static System.Windows.DataTemplate BuildAnnotationSymbolChoiceTemplate()
        {
            var template = new System.Windows.DataTemplate(typeof(RecceSymbolDefinition));

            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(6));
            border.SetValue(System.Windows.Controls.Border.MarginProperty, new Thickness(2));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 31, 49)));

            var dock = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
            dock.SetValue(System.Windows.Controls.DockPanel.LastChildFillProperty, true);
            border.AppendChild(dock);

            var iconBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            iconBorder.SetValue(System.Windows.FrameworkElement.WidthProperty, 44d);
            iconBorder.SetValue(System.Windows.FrameworkElement.HeightProperty, 44d);
            iconBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            iconBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 52, 62)));
            iconBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            iconBorder.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Left);

            // The Viewbox scales the 1000×1000 canvas uniformly into the icon. With 44 px minus 5
            // px margin on each side, that leaves 34 px, so one canvas unit is 0.034 px.
            var viewbox = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Viewbox));
            viewbox.SetValue(System.Windows.Controls.Viewbox.StretchProperty, System.Windows.Media.Stretch.Uniform);
            viewbox.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(5));
            var canvas = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Canvas));
            // The fixed canvas size defines the coordinate space the bound PathData is drawn in.
            // Geometry outside 0 to 1000 is not scaled into view.
            canvas.SetValue(System.Windows.FrameworkElement.WidthProperty, 1000d);
            canvas.SetValue(System.Windows.FrameworkElement.HeightProperty, 1000d);
            var path = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            path.SetBinding(System.Windows.Shapes.Path.DataProperty, new System.Windows.Data.Binding("PathData"));
            path.SetValue(System.Windows.Shapes.Shape.StrokeProperty, System.Windows.Media.Brushes.White);
            // The thickness is in canvas units. 42 × 0.034 gives a stroke of roughly 1.4 px at the
            // displayed size.
            path.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 42d);
            path.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, System.Windows.Media.PenLineCap.Round);
            path.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, System.Windows.Media.PenLineCap.Round);
            path.SetValue(System.Windows.Shapes.Shape.StrokeLineJoinProperty, System.Windows.Media.PenLineJoin.Round);
            // A transparent fill means only the outline of each symbol path is drawn.
            path.SetValue(System.Windows.Shapes.Shape.FillProperty, System.Windows.Media.Brushes.Transparent);
            canvas.AppendChild(path);
            viewbox.AppendChild(canvas);
            iconBorder.AppendChild(viewbox);
            dock.AppendChild(iconBorder);

            var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
            text.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Vertical);
            text.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            var title = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            title.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("DisplayLabel"));
            title.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            title.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold);
            title.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 13d);

            var name = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            name.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            name.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 202, 219)));
            name.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11d);
            // Long names are cut with an ellipsis so each row keeps a single line for the name.
            name.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

            text.AppendChild(title);
            text.AppendChild(name);
            dock.AppendChild(text);

            // The outer border becomes the root, and the whole tree is instantiated for each bound
            // RecceSymbolDefinition.
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Applies a note picked on the map to the rest of the window, in order: log, card list,
        /// map highlight, video seek, overlay, then sync state. If the row is not in _notes, only
        /// the card-list step returns early; the later steps still run.
        /// </summary>
        private void SelectNoteFromMapMessage(NoteRow row)
        {
            // Elapsed milliseconds are formatted with the invariant culture, so the log text does
            // not change with the user's locale.
            RecceDiagnosticsService.LogNoteOperation("map-select-apply", row, $"playing={_isVideoPlaying}; stageMs={row.StageElapsedMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            ApplyExternalNoteSelection(row);
            SelectNoteOnMap(row.RowKey);
            SeekVideoForNote(row, true, "map-pin");
            UpdateVideoNoteOverlay(row, true, row.StageElapsedMs);
            UpdateVideoSyncState(row);
        }

        /// <summary>
        /// Selects a row in the card list on behalf of another component. The row must be present
        /// in _notes, or nothing happens.
        /// </summary>
        private void ApplyExternalNoteSelection(NoteRow row, bool scrollIntoView = true)
        {
            if (_notes.IndexOf(row) < 0)
            {
                return;
            }

            SetSelectedNote(row);
            // _suppressCardSelection stays true while the list selection is set here, so code that
            // checks it can tell this change was made programmatically. The finally block resets
            // it even if setting the selection throws.
            _suppressCardSelection = true;
            try
            {
                NotesCardList.SelectedItem = row;
                if (scrollIntoView)
                {
                    NotesCardList.ScrollIntoView(row);
                }
            }
            finally
            {
                _suppressCardSelection = false;
            }

            // The same step is queued again at Loaded priority, which runs after pending layout
            // work. This reapplies the selection and scroll once the list has updated. The flag is
            // raised again for that second pass.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _suppressCardSelection = true;
                try
                {
                    NotesCardList.SelectedItem = row;
                    if (scrollIntoView)
                    {
                        NotesCardList.ScrollIntoView(row);
                    }
                }
                finally
                {
                    _suppressCardSelection = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Estimates GPS for a note inserted between two rows. A neighbour counts only if it has
        /// both latitude and longitude. Preference goes to the midpoint of both neighbours, then a
        /// copy of the previous row, then a copy of the next row, and otherwise null.
        /// </summary>
        private static JsonObject CreateGpsForInsertedNote(NoteRow previous, NoteRow next)
        {
            if (previous?.LatitudeValue != null && previous.LongitudeValue != null && next?.LatitudeValue != null && next.LongitudeValue != null)
            {
                // The midpoint is a plain average. For example, latitudes 38.0 and 38.2 give 38.1,
                // and the source and confidence fields mark the value as interpolated.
                return new JsonObject
                {
                    ["latitude"] = (previous.LatitudeValue.Value + next.LatitudeValue.Value) / 2.0,
                    ["longitude"] = (previous.LongitudeValue.Value + next.LongitudeValue.Value) / 2.0,
                    ["source"] = "pc_editor_interpolated",
                    ["gpsConfidence"] = "interpolated"
                };
            }

            if (previous?.LatitudeValue != null && previous.LongitudeValue != null)
            {
                return new JsonObject { ["latitude"] = previous.LatitudeValue.Value, ["longitude"] = previous.LongitudeValue.Value, ["source"] = "pc_editor_copied_from_previous", ["gpsConfidence"] = "copied" };
            }

            if (next?.LatitudeValue != null && next.LongitudeValue != null)
            {
                return new JsonObject { ["latitude"] = next.LatitudeValue.Value, ["longitude"] = next.LongitudeValue.Value, ["source"] = "pc_editor_copied_from_next", ["gpsConfidence"] = "copied" };
            }

            return null;
        }

        /// <summary>
        /// Id creation is delegated to RecceNoteIdentityService.CreateNextGlobalNoteId with _root.
        /// This method adds no logic of its own.
        /// </summary>
        private long CreateNewNoteId()
        {
            return RecceNoteIdentityService.CreateNextGlobalNoteId(_root);
        }
    }
}
