using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quavefen.Core.Dialogue;
using Quavefen.Platform.Games;

namespace Quavefen.App.Windows;

/// <summary>Lies over the game's client area; the rectangle drawn is the subtitle region, as fractions of the client area.</summary>
public partial class RegionSelector : Window
{
    private Point? _start;

    public RectF? Region { get; private set; }

    public RegionSelector(GameWindow window)
    {
        InitializeComponent();
        var scale = window.DpiScale;
        Left = window.ClientScreenRect.Left / scale;
        Top = window.ClientScreenRect.Top / scale;
        // The selector is at least 100 units each way, so a tiny client area still leaves room to
        // drag.
        Width = Math.Max(100, window.ClientScreenRect.Width / scale);
        Height = Math.Max(100, window.ClientScreenRect.Height / scale);
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(Surface);
        // Capture keeps move and release events coming when the pointer leaves the surface
        // mid-drag.
        Surface.CaptureMouse();
        Frame.Visibility = Visibility.Visible;
        Place(_start.Value, _start.Value);
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_start is { } s && e.LeftButton == MouseButtonState.Pressed) Place(s, e.GetPosition(Surface));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        Surface.ReleaseMouseCapture();
        if (_start is not { } s) return;
        var end = e.GetPosition(Surface);
        // A Rect built from two points orders its corners, so dragging in any direction gives a
        // positive size.
        var r = new Rect(s, end);
        // Drags under 8 units on either side clear Region, so Enter does nothing; a 400×100 drag
        // at (200, 800) on 1600×900 gives (0.125, 0.889, 0.25, 0.111).
        Region = r.Width < 8 || r.Height < 8 ? null
            : new RectF((float)(r.X / ActualWidth), (float)(r.Y / ActualHeight), (float)(r.Width / ActualWidth), (float)(r.Height / ActualHeight));
    }

    private void Place(Point a, Point b)
    {
        var r = new Rect(a, b);
        Canvas.SetLeft(Frame, r.X);
        Canvas.SetTop(Frame, r.Y);
        Frame.Width = r.Width;
        Frame.Height = r.Height;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
        else if (e.Key == Key.Enter && Region is not null) DialogResult = true;
    }
}
