/*
 * Code-behind for the main window: dark title bar, and a click on the recording indicator that
 * opens diagnostics.
 */
using System.Windows;
using System.Windows.Input;
using Quavefen.App.Infrastructure;
using Quavefen.App.ViewModels;

namespace Quavefen.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // SourceInitialized is the first point where the native handle exists for the title bar
        // call.
        SourceInitialized += (_, _) => NativeWindow.UseDarkTitleBar(this);
    }

    // the recording ring opens the diagnostics page
    void OnRecordingPillClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.NavigateCommand.Execute("diagnostics");
    }
}
