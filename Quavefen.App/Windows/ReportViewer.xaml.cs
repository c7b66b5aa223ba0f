using System.Windows;
using System.Windows.Controls;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.App.Windows;

/// <summary>Shows what a saved report holds, file by file, before the user shares it.</summary>
public partial class ReportViewer : Window
{
    public ReportViewer(string path)
    {
        InitializeComponent();
        Header.Text = Path.GetFileName(path);
        Entries.ItemsSource = DiagnosticsService.Read(path);
        // Selecting the first entry runs OnSelect, so its content shows without a click.
        Entries.SelectedIndex = 0;
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        if (Entries.SelectedItem is not ReportEntry entry) return;
        // An entry with an image shows only the picture; otherwise only its text is shown.
        Picture.Visibility = entry.Image is null ? Visibility.Collapsed : Visibility.Visible;
        Text.Visibility = entry.Image is null ? Visibility.Visible : Visibility.Collapsed;
        Text.Text = entry.Text ?? "";
        if (entry.Image is { } png) Picture.Source = ViewModels.SampleItem.Png(png);
    }
}
