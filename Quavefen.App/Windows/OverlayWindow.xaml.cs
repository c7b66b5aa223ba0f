using System.Runtime.InteropServices;
using System.Windows;
using Quavefen.App.Infrastructure;
using Quavefen.App.ViewModels;
using Quavefen.Runtime;

namespace Quavefen.App.Windows;

/// <summary>
/// A click-through layer over the game window's client area: who speaks the current line, and
/// whether Quavefen is paused or recording diagnostics.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public OverlayWindow()
    {
        InitializeComponent();
        // Mouse input goes through to the game.
        SourceInitialized += (_, _) =>
        {
            var hwnd = NativeWindow.Handle(this);
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            // Out of screen capture, so the duplication and GDI fallbacks never read its labels as dialogue.
            SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
        };
    }

    public void Update(DubbingSession session, LineItem? line, bool recording, bool paused)
    {
        // The client area is in physical pixels; the window is placed in device-independent units.
        var window = session.Window;
        var scale = window.DpiScale;
        Left = window.ClientScreenRect.Left / scale;
        Top = window.ClientScreenRect.Top / scale;
        Width = Math.Max(1, window.ClientScreenRect.Width / scale);
        Height = Math.Max(1, window.ClientScreenRect.Height / scale);
        RecordingMark.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        PausedMark.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        LinePanel.Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
        LineText.Text = line is null ? "" : $"{line.Character} · {line.Voice}";
        if (!IsVisible) Show();
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
