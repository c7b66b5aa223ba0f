using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Quavefen.App.ViewModels;
using Quavefen.App.Windows;

namespace Quavefen.App.Infrastructure;

/// <summary>
/// The self-test modes of the command line: --ui-snapshot renders every page of the main window
/// and the setup wizard to PNG files; --ui-onboarding-test walks the wizard to its end.
/// </summary>
static class UiSnapshot
{
    static readonly string[] Pages = ["home", "characters", "games", "settings", "diagnostics", "updates"];

    /// <summary>Shows each page in turn and saves it as &lt;page&gt;.png, then the wizard as onboarding.png.</summary>
    public static async Task RunAsync(MainWindow window, MainViewModel vm, string folder, Func<OnboardingWindow?> onboarding)
    {
        Directory.CreateDirectory(folder);
        if (!window.IsVisible) window.Show();
        foreach (var page in Pages)
        {
            vm.NavigateCommand.Execute(page);
            await Settle();
            Save(window, Path.Combine(folder, page + ".png"));
        }
        if (onboarding() is { } wizard)
        {
            await Settle();
            Save(wizard, Path.Combine(folder, "onboarding.png"));
        }
        AppLog.Info($"ui snapshot written to {folder}");
    }

    /// <summary>
    /// Walks the wizard from its first step to Finish, saving each step as step-N.png. Returns
    /// whether every step ended without an error and the wizard finished.
    /// </summary>
    public static async Task<bool> RunOnboardingAsync(OnboardingWindow window, OnboardingViewModel vm, string folder)
    {
        Directory.CreateDirectory(folder);
        var finished = false;
        vm.Finished += () => finished = true;
        while (vm.Step < OnboardingViewModel.Done)
        {
            var step = vm.Step;
            vm.NextCommand.Execute(null);
            // Download and benchmark run on their own and move on or stop with an error.
            while (vm.Busy) await Task.Delay(200);
            await Settle();
            Save(window, Path.Combine(folder, $"step-{vm.Step}.png"));
            if (vm.Error is { } error) { AppLog.Info($"onboarding step {vm.Step}: {error}"); return false; }
            if (vm.Step == step) return false;
        }
        await vm.FinishCommand.ExecuteAsync(null);
        return finished && vm.Error is null;
    }

    /// <summary>Lets bindings and layout finish before a window is rendered.</summary>
    static async Task Settle()
    {
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        await Task.Delay(300);
    }

    static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement root || root.ActualWidth <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(root);
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        png.Save(file);
    }
}
