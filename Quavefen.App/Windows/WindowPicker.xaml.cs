using System.Windows;
using Quavefen.Platform.Games;
using Quavefen.Runtime;

namespace Quavefen.App.Windows;

/// <summary>Lists the windows the game detector sees, so the user can name the game it missed.</summary>
public partial class WindowPicker : Window
{
    private readonly QuavefenHost _host;

    public GameWindow? Selected { get; private set; }

    public WindowPicker(QuavefenHost host)
    {
        _host = host;
        InitializeComponent();
        OnRefresh(this, new RoutedEventArgs());
    }

    private void OnRefresh(object sender, RoutedEventArgs e) =>
        List.ItemsSource = _host.Detector.EnumerateWindows().OrderByDescending(w => w.IsForeground).ThenBy(w => w.Title).ToList();

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not GameWindow window) return;
        Selected = window;
        DialogResult = true;
    }
}
