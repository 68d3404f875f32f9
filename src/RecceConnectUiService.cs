/*
 * Builds the WPF dialogs used to receive work from the RecceNotes app. One dialog lets the user
 * choose which local IPv4 address the receiver uses; the other is a waiting window that shows a
 * pairing QR code. SelectReceiverAddress gets candidate addresses from the receiver session and
 * warns and returns null when there are none. Otherwise it hands them to the address decision
 * service, with ShowReceiverAddressDialog as the callback that lets the user pick one.
 * CreateWaitingDialog returns a window it does not show, and closing that window cancels the
 * session.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace RecceNotesPcViewerEditor;

internal static class RecceConnectUiService
{
    /// <summary>
    /// Returns the chosen address string, or null when no candidate exists or when the decision
    /// service or dialog yields none; owner is used only to parent the windows.
    /// </summary>
    public static string? SelectReceiverAddress(Window owner)
    {
        var candidates = RecceEditorReceiverSession.GetLocalIpv4Candidates();
        // An empty list stops here with a warning, so the decision service and the picker never
        // receive zero candidates from this method.
        if (candidates.Count == 0)
        {
            MessageBox.Show(
                "Não foi encontrado um IP LAN privado válido para gerar o QR.\n\n" +
                "Confirme se o PC está ligado à mesma rede Wi-Fi/LAN da RecceNotes.",
                "Receber da RecceNotes",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }

        // The picker is passed as a lambda instead of being shown here, so whether the user is
        // asked at all is left to the decision service; its result, address or null, is returned
        // unchanged.
        return RecceConnectReceiverAddressDecisionService.Select(
            candidates,
            availableCandidates => ShowReceiverAddressDialog(owner, availableCandidates));
    }

    /// <summary>
    /// Modal picker over the candidates that returns the Address of the selected candidate, or null
    /// when the user does not confirm.
    /// </summary>
    private static string? ShowReceiverAddressDialog(Window owner, IReadOnlyList<RecceEditorNetworkCandidate> candidates)
    {
        // DisplayMemberPath shows each candidate's DisplayName while SelectedItem stays the
        // candidate object, which the end of this method reads for its Address; SelectedIndex 0
        // preselects the first entry so confirming at once uses it.
        var list = new ComboBox
        {
            ItemsSource = candidates,
            SelectedIndex = 0,
            DisplayMemberPath = nameof(RecceEditorNetworkCandidate.DisplayName),
            MinHeight = 34,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var dialog = new Window
        {
            Title = "Escolher rede para a RecceNotes",
            Owner = owner,
            Width = 560,
            Height = 300,
            MinWidth = 520,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(3, 10, 18))
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Foram encontrados vários endereços LAN no PC.",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Escolha o IP da mesma rede Wi-Fi/LAN onde está a RecceNotes Android. Evite VPN, Tailscale ou adaptadores virtuais.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 202, 219)),
            Margin = new Thickness(0, 0, 0, 14)
        });
        panel.Children.Add(list);
        panel.Children.Add(new TextBlock
        {
            Text = "Exemplo: se a RecceNotes está em 192.168.1.x, escolha também um IP 192.168.1.x do PC.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 164, 188)),
            Margin = new Thickness(0, 0, 0, 16)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var cancel = new Button
        {
            Content = "Cancelar",
            Width = 96,
            Height = 32,
            Margin = new Thickness(4)
        };
        cancel.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        // IsDefault makes Enter click this button, and its handler is the only place that sets
        // DialogResult to true.
        var ok = new Button
        {
            Content = "Usar este IP",
            Width = 120,
            Height = 32,
            Margin = new Thickness(4),
            IsDefault = true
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

        // ShowDialog blocks until the window closes and returns true only after the OK handler;
        // Cancel or the title-bar close give any other result and fall through to null, and the
        // type pattern also covers a missing SelectedItem.
        if (dialog.ShowDialog() == true && list.SelectedItem is RecceEditorNetworkCandidate candidate)
            return candidate.Address;

        return null;
    }

    /// <summary>
    /// Builds the waiting window without showing it, encoding session.CreatePairingUri() as a QR
    /// bitmap and tying the window's lifetime to the session.
    /// </summary>
    public static Window CreateWaitingDialog(Window owner, RecceEditorReceiverSession session)
    {
        // The bitmap is requested at 260 but shown in a 300 by 300 Image with Uniform stretch, so
        // it is scaled up while keeping its aspect ratio.
        var qr = RecceEditorQrCode.CreateQrBitmap(session.CreatePairingUri(), 260);
        var dialog = new Window
        {
            Title = "Receber da RecceNotes",
            Owner = owner,
            Width = 560,
            Height = 620,
            MinWidth = 520,
            MinHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            Background = new SolidColorBrush(Color.FromRgb(3, 10, 18))
        };

        var root = new DockPanel
        {
            Margin = new Thickness(24)
        };

        var footer = new Button
        {
            Content = "Cancelar ligação",
            Width = 150,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The button only closes the window; the session is cancelled by the Closed handler below,
        // so this button and the title-bar close behave the same.
        footer.Click += (_, _) => dialog.Close();
        // The footer is added first and docked to the bottom, so the scroll viewer added after it
        // fills the remaining space through DockPanel's default last-child fill.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Disabling horizontal scrolling limits the content to the window width so the wrapping
        // text blocks wrap; a vertical bar appears when the window is resized too short for the QR
        // and text.
        var contentScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var content = new StackPanel();
        contentScrollViewer.Content = content;
        root.Children.Add(contentScrollViewer);

        content.Children.Add(new TextBlock
        {
            Text = "RecceEditor à espera numa ligação segura v2",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Na RecceNotes, abra RecceConnect, escolha enviar o trabalho ao RecceEditor e leia este QR Code. O segredo do QR não é enviado pela rede.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 202, 219)),
            Margin = new Thickness(0, 0, 0, 18)
        });

        var qrBorder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18),
            Child = new Image
            {
                Source = qr,
                Width = 300,
                Height = 300,
                Stretch = Stretch.Uniform
            }
        };
        content.Children.Add(qrBorder);
        content.Children.Add(new TextBlock
        {
            Text = "Estado: à espera da app...",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 218, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Quando o ficheiro for recebido, o RecceEditor abre o conteúdo para revisão e preparação.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 202, 219)),
            Margin = new Thickness(0, 0, 0, 14)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Mantenha esta janela aberta até a transferência terminar.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(134, 164, 188)),
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Every close, from the footer button, the title bar or the caller after a transfer, runs
        // session.Cancel, so the session should not be expected to outlive this window.
        dialog.Closed += (_, _) => session.Cancel();
        dialog.Content = root;
        return dialog;
    }
}
