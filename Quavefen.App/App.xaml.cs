/*
 * Runs the WPF shell. Startup forces German culture, lets only one instance run, sets up logging
 * and crash handlers, then builds the host, diagnostics service, main view model, main window,
 * tray icon and diagnostics hotkey before it awaits host initialization. The fields hold these
 * objects for the whole run, and the public methods below read them to open windows, update the
 * tray and overlay, and toggle recording. Closing the main window either hides it to the tray or
 * ends in ExitApp, which tears everything down once. Command-line flags choose a minimized start
 * or UI self-tests that run after initialization and then exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Quavefen.App.Infrastructure;
using Quavefen.App.ViewModels;
using Quavefen.Core.Diagnostics;
using Quavefen.Runtime;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.App;

public partial class App : Application
{
    /// <summary>
    /// Hides Application.Current so callers get the typed App without a cast of their own.
    /// </summary>
    public static new App Current => (App)Application.Current;

    SingleInstance? _instance;
    QuavefenHost? _host;
    DiagnosticsService? _diagnostics;
    MainViewModel? _vm;
    MainWindow? _window;
    TrayIcon? _tray;
    GlobalHotkey? _hotkey;
    Windows.OverlayWindow? _overlay;
    Windows.OnboardingWindow? _onboarding;
    /// <summary>
    /// Set only by ExitApp; it makes ExitApp run once and lets the Closing handler allow the window
    /// to really close during exit.
    /// </summary>
    bool _exiting;
    /// <summary>
    /// Keeps the close-to-tray balloon to the first hide of each run.
    /// </summary>
    bool _trayHintShown;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // all ui in german, regardless of the os language
        var de = CultureInfo.GetCultureInfo("de-DE");
        Thread.CurrentThread.CurrentCulture = de;
        Thread.CurrentThread.CurrentUICulture = de;
        // Sets the default Language of every element, so bindings format numbers and dates in
        // German too; WPF allows this override only once per type, so it must stay on a path that
        // runs once.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(de.IetfLanguageTag)));

        base.OnStartup(e);

        // BeginInvoke queues ShowMain on the UI thread, whatever thread SingleInstance raises the
        // callback on.
        _instance = new SingleInstance(() => Dispatcher.BeginInvoke(ShowMain));
        // A second instance only wakes the first one and quits; the return keeps it away from the
        // logs and the host.
        if (!_instance.IsFirst)
        {
            _instance.SignalFirst();
            Shutdown();
            return;
        }

        var paths = Quavefen.Core.Storage.AppPaths.Default;
        AppLog.Init(paths.Logs);
        AppLog.Info($"Quavefen {ReportWriter.AppVersion} starting");

        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => AppLog.Error("unhandled", a.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            AppLog.Error("unobserved task", a.Exception);
            // Marking the exception observed stops it from escalating further after it has been
            // logged.
            a.SetObserved();
        };

        _host = new QuavefenHost(paths);
        _diagnostics = new DiagnosticsService(_host);
        _vm = new MainViewModel(_host, _diagnostics);
        _vm.SetupRequested += ShowOnboarding;

        _window = new MainWindow { DataContext = _vm };
        _window.Closing += (_, a) =>
        {
            // The close goes ahead when exiting, when CloseToTray is false, or when there is no
            // host; otherwise it is cancelled and the window only hides.
            if (_exiting || _host?.Settings.Current.CloseToTray != true) return;
            a.Cancel = true;
            _window.Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray?.Notify("Quavefen läuft weiter", "Die Vertonung läuft im Hintergrund weiter. Zum Beenden klickst du mit der rechten Maustaste auf das Symbol im Infobereich.");
            }
        };
        // ExitApp also closes this window, and its _exiting guard stops that second call from
        // repeating the teardown.
        _window.Closed += (_, _) => ExitApp();

        _tray = new TrayIcon();
        _tray.OpenRequested += ShowMain;
        _tray.PauseToggled += () => _host.SetPaused(!_host.IsPaused);
        _tray.SaveReportRequested += () =>
        {
            try { var p = _diagnostics.SaveBasicReport(); _tray.Notify("Diagnosebericht gespeichert", Path.GetFileName(p)); }
            catch (Exception ex) { AppLog.Error("report", ex); }
        };
        _tray.RecordingToggled += ToggleRecording;
        _tray.ExitRequested += ExitApp;

        // For example "Quavefen.exe --minimized" starts with only the tray icon visible.
        var startMinimized = e.Args.Contains("--minimized");
        if (!startMinimized) _window.Show();
        else NativeWindow.Handle(_window);   // create the handle so hotkeys can register

        // Registered before the await, so the hotkey works even while initialization is still
        // running; the window handle exists by now in both start modes.
        RegisterDiagnosticsHotkey();

        try
        {
            // A failure here is logged and shown, but startup continues, so the view model still
            // refreshes and onboarding can still open.
            await _host.InitializeAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("initialization", ex);
            Dialogs.Info("Quavefen konnte nicht starten",
                "Die Audioausgabe oder die Sprach-Engine konnte nicht gestartet werden: " + Redactor.Text(ex.Message));
        }
        _vm.Refresh();

        if (_host.State == HostState.NeedsOnboarding)
            ShowOnboarding();

        // Self-test runs skip update checks so their results do not depend on the network.
        var noUpdateChecks = e.Args.Any(a => a == "--ui-onboarding-test" || a == "--ui-snapshot");
        if (!noUpdateChecks) _vm.Updates.Start();

        // onboarding self-test: drives the onboarding window, logs the outcome and exits
        var ti = Array.IndexOf(e.Args, "--ui-onboarding-test");
        // The flag needs a value after it: for args "--ui-onboarding-test x", ti is 0 and 1 < 2,
        // so the test runs with "x".
        if (ti >= 0 && ti + 1 < e.Args.Length)
        {
            if (_onboarding == null) ShowOnboarding();
            var host = _onboarding?.DataContext as OnboardingViewModel;
            // Without an onboarding view model the result is false and the test is not run.
            var ok = host != null && await UiSnapshot.RunOnboardingAsync(_onboarding!, host, e.Args[ti + 1]);
            AppLog.Info("onboarding test " + (ok ? "passed" : "failed") + $"; host state {_host.State}, engine {_host.Synth?.DeviceLabel ?? "-"}");
            ExitApp();
            return;
        }

        // snapshot self-test hook
        var idx = Array.IndexOf(e.Args, "--ui-snapshot");
        if (idx >= 0 && idx + 1 < e.Args.Length)
        {
            var delay = Array.IndexOf(e.Args, "--ui-snapshot-delay");
            // Parsed with the invariant culture because the thread culture is German: "1.5" gives
            // 1.5 seconds, while "1,5" fails to parse and no delay is added.
            if (delay >= 0 && delay + 1 < e.Args.Length && double.TryParse(e.Args[delay + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                await Task.Delay(TimeSpan.FromSeconds(seconds));
            if (_onboarding == null) ShowOnboarding();
            // The lambda reads _onboarding when called, so the snapshot sees whichever onboarding
            // window exists at that moment.
            await UiSnapshot.RunAsync(_window, _vm, e.Args[idx + 1], () => _onboarding);
            ExitApp();
        }
    }

    void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("ui", e.Exception);
        // Handled keeps the app running after a UI exception; the user only gets a notice.
        e.Handled = true;
        _vm?.ShowNotice("Etwas ist schiefgelaufen: " + Redactor.Text(e.Exception.Message) + " (Details in der Logdatei)");
    }

    public void ShowMain()
    {
        if (_window == null) return;
        // Restores the window from either hidden or minimized, then forces it to the foreground.
        if (!_window.IsVisible) _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        NativeWindow.SetForegroundWindow(NativeWindow.Handle(_window));
    }

    public void ShowOnboarding()
    {
        if (_host == null) return;
        // Only one onboarding window at a time; a visible one is brought forward.
        if (_onboarding is { IsVisible: true })
        {
            _onboarding.Activate();
            return;
        }
        // Showing the main window first matters because WPF rejects an owner that has never been
        // shown, which is the case after a minimized start.
        ShowMain();
        var vm = new OnboardingViewModel(_host);
        _onboarding = new Windows.OnboardingWindow
        {
            DataContext = vm,
            Owner = _window
        };
        // Finished closes the window and refreshes the main view so it reflects the new setup.
        vm.Finished += () =>
        {
            _onboarding?.Close();
            _vm?.Refresh();
        };
        _onboarding.Show();
    }

    public void NotifyInBackground(string title, string text)
    {
        // The balloon is skipped only when the main window is visible, active and not minimized.
        if (_window is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized }) return;
        _tray?.Notify(title, text);
    }

    public void ShowWindowPicker()
    {
        // Without a speech engine no session can start, so the picker is not opened.
        if (_host == null || _host.Synth == null)
        {
            _vm?.ShowNotice("Die Sprach-Engine ist noch nicht bereit.");
            return;
        }
        var picker = new Windows.WindowPicker(_host) { Owner = _window };
        if (picker.ShowDialog() == true && picker.Selected != null)
        {
            // userSelected marks the session as started by the user's choice in the picker.
            try { _host.StartSession(picker.Selected, userSelected: true); }
            catch (Exception ex) { _vm?.ShowNotice("Die Vertonung konnte nicht gestartet werden: " + Redactor.Text(ex.Message)); }
        }
    }

    public void ShowRegionSelector(DubbingSession session)
    {
        var sel = new Windows.RegionSelector(session.Window);
        // Hidden while the player draws, so the selector shows the game rather than Quavefen.
        _window?.Hide();
        if (sel.ShowDialog() == true && sel.Region is { } r)
        {
            session.SetUserRegion(r);
            _vm?.ShowNotice("Untertitelbereich für dieses Spiel gespeichert.");
        }
        // The main window comes back whether the selection was confirmed or cancelled.
        ShowMain();
    }

    public void ShowReport(string path)
    {
        try
        {
            // reports can be large, a viewer window is kinder than a messagebox
            var viewer = new Windows.ReportViewer(path) { Owner = _window };
            viewer.Show();
        }
        catch (Exception ex) { _vm?.ShowNotice("Der Bericht konnte nicht geöffnet werden: " + ex.Message); }
    }

    public bool RegisterDiagnosticsHotkey()
    {
        if (_window == null || _host == null) return false;
        // The old registration is released first so the same gesture can be registered again.
        _hotkey?.Dispose();
        _hotkey = new GlobalHotkey(NativeWindow.Handle(_window),
            _host.Settings.Current.DiagnosticsHotkey, ToggleRecording);
        if (!_hotkey.IsRegistered) AppLog.Warn("diagnostics hotkey could not be registered: " + _hotkey.Gesture);
        // Returns whether the gesture is now active, so the caller can report a taken or invalid
        // shortcut.
        return _hotkey.IsRegistered;
    }

    void ToggleRecording()
    {
        if (_diagnostics == null) return;
        var ext = _diagnostics.Recording;
        // A running recording is stopped; in every other case a new one is started.
        if (ext != null && ext.IsRunning)
        {
            _diagnostics.StopExtended(RecordingStopReason.UserStop);
            _tray?.Notify("Diagnose aufgezeichnet", "Öffne Quavefen › Diagnose, um den Bericht zu prüfen und zu speichern.");
        }
        else
        {
            // a stopped-but-unsaved recording gets discarded first
            ext = _diagnostics.Recording;
            if (ext is { IsRunning: false }) _diagnostics.DiscardExtended();
            // Samples are left out of recordings started from the hotkey or tray.
            _diagnostics.StartExtended(includeSamples: false);
            _tray?.Notify("Diagnose wird aufgezeichnet",
                $"Stoppen mit {_host?.Settings.Current.DiagnosticsHotkey} oder über das Symbol im Infobereich.");
        }
        // The diagnostics page is told after both branches so its state matches the recording.
        _vm?.DiagnosticsPage.OnRecordingChanged();
    }

    // shell level state for tray and overlay, kept regardless of the current page
    public void UpdateShell(MainViewModel vm)
    {
        _tray?.Update(vm.StateText, _host?.IsPaused == true, vm.IsRecording);
        var session = _host?.Session;
        // The overlay shows only when enabled, a session exists and the game window is still a
        // window, visible and not minimized.
        var showOverlay = _host?.Settings.Current.ShowOverlay == true && session != null
            && Win32Helpers.IsVisibleGame(session.Window.Hwnd);
        if (!showOverlay)
        {
            _overlay?.Hide();
            return;
        }
        // Created lazily on first need and afterwards only hidden, never closed, until exit.
        _overlay ??= new Windows.OverlayWindow();
        _overlay.Update(session, vm.Home.LastLine, vm.IsRecording, _host!.IsPaused);
    }

    public void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        AppLog.Info("exiting");
        // Services are disposed inside one try; an exception logs and skips the rest of this
        // block, but the window close, instance release and Shutdown still run.
        try
        {
            _overlay?.Close();
            _hotkey?.Dispose();
            _vm?.Dispose();
            _diagnostics?.Dispose();
            _host?.Dispose();
            _tray?.Dispose();
        }
        catch (Exception ex) { AppLog.Error("shutdown", ex); }
        _window?.Close();
        _instance?.Dispose();
        Shutdown();
    }

    public static void OpenFolder(string path)
    {
        // The path is quoted so folders with spaces reach Explorer as one argument; failures are
        // only logged.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("open folder: " + ex.Message); }
    }

    public static void OpenFile(string path)
    {
        // Shell execute opens the file with its associated program.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("open file: " + ex.Message); }
    }
}
