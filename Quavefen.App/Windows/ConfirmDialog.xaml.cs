/*
 * Builds a themed message box: a title, message, OK button and optional cancel button, with OK
 * painted with the Danger brush for risky actions. The buttons set DialogResult, which closes the
 * dialog and gives ShowDialog its answer.
 */
using System.Windows;
using System.Windows.Media;
using Quavefen.App.Infrastructure;

namespace Quavefen.App.Windows;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string ok, string? cancel, bool danger)
    {
        InitializeComponent();
        Title = "Quavefen";
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = ok;
        // A null cancel text hides the button, giving the single-button form Info uses.
        if (cancel == null) CancelButton.Visibility = Visibility.Collapsed;
        else CancelButton.Content = cancel;
        if (danger)
        {
            OkButton.Background = (Brush)FindResource("Danger");
            // The border takes the same brush so the button reads as one solid colour.
            OkButton.BorderBrush = OkButton.Background;
        }
        SourceInitialized += (_, _) => NativeWindow.UseDarkTitleBar(this);
    }

    /// <summary>
    /// Setting DialogResult closes a window that was opened with ShowDialog.
    /// </summary>
    void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
