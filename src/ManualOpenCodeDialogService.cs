/*
 * Shows a modal dialog asking for the six-digit opening code and returns it as plain digits, or
 * null if the user cancels or closes it. Typed input is filtered to digits, pastes are reduced to
 * digits, and every text change is reformatted through ManualOpenCodeService into the XXX-XXX
 * form. The open button and the Enter key take effect only once exactly six digits are present.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RecceNotesPcViewerEditor;

internal static class ManualOpenCodeDialogService
{
    public static string? Prompt(Window owner)
    {
        var dialog = new Window
        {
            Title = "Código de abertura do ficheiro Recce",
            Owner = owner,
            Width = 430,
            Height = 230,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(3, 10, 18))
        };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Introduza o código de 6 dígitos mostrado pela RecceNotes.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Formato: XXX-XXX",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 164, 188)),
            Margin = new Thickness(0, 0, 0, 12)
        });

        // MaxLength 7 allows six digits plus the hyphen inserted by formatting.
        var input = new TextBox
        {
            MinHeight = 38,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 14),
            MaxLength = 7,
            FontSize = 18,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
        };
        panel.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var cancel = new Button { Content = "Cancelar", Width = 92, Margin = new Thickness(4) };
        // Open starts disabled and is enabled by the text-changed handler only at six digits;
        // IsDefault ties it to Enter.
        var ok = new Button { Content = "Abrir", Width = 92, Margin = new Thickness(4), IsDefault = true, IsEnabled = false };
        // Guards against re-entry, since assigning input.Text inside the text-changed handler
        // raises that handler again.
        var formatting = false;

        // Rejects typed text containing any non-digit, so the hyphen comes only from formatting.
        input.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        // Pasted text replaces the whole field with its first six digits, formatted; the default
        // paste is cancelled in every case, so non-text data is dropped and nothing is inserted at
        // the caret. For example, pasting "code 123 456" gives 123-456.
        DataObject.AddPastingHandler(input, (_, e) =>
        {
            if (e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                var text = e.DataObject.GetData(System.Windows.DataFormats.Text) as string ?? string.Empty;
                input.Text = ManualOpenCodeService.FormatForDisplay(ManualOpenCodeService.NormalizeDigits(text));
                input.CaretIndex = input.Text.Length;
            }

            e.CancelCommand();
        });
        input.TextChanged += (_, _) =>
        {
            if (formatting)
            {
                return;
            }

            formatting = true;
            var normalized = ManualOpenCodeService.NormalizeDigits(input.Text);
            var display = ManualOpenCodeService.FormatForDisplay(normalized);
            if (!string.Equals(input.Text, display, StringComparison.Ordinal))
            {
                input.Text = display;
                // Keeps the caret after the last character once the text has been replaced by its
                // formatted form.
                input.CaretIndex = input.Text.Length;
            }

            ok.IsEnabled = normalized.Length == 6;
            formatting = false;
        };
        input.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && ok.IsEnabled)
            {
                dialog.DialogResult = true;
                dialog.Close();
            }
        };
        cancel.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };
        ok.Click += (_, _) =>
        {
            dialog.DialogResult = true;
            dialog.Close();
        };

        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => input.Focus();
        // Normalizing again strips the hyphen; Cancel sets DialogResult false and closing from the
        // title bar leaves it unset, so in both cases ShowDialog is not true and the result is
        // null.
        return dialog.ShowDialog() == true
            ? ManualOpenCodeService.NormalizeDigits(input.Text)
            : null;
    }
}
