using System.Windows.Forms;

namespace Quavefen.App.Infrastructure;

/// <summary>The icon in the notification area with its menu: open, pause, report, recording, exit.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _pause, _recording;

    public event Action? OpenRequested;
    public event Action? PauseToggled;
    public event Action? SaveReportRequested;
    public event Action? RecordingToggled;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Quavefen öffnen", null, (_, _) => OpenRequested?.Invoke());
        _pause = new ToolStripMenuItem("Pausieren", null, (_, _) => PauseToggled?.Invoke());
        menu.Items.Add(_pause);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Diagnosebericht speichern", null, (_, _) => SaveReportRequested?.Invoke());
        _recording = new ToolStripMenuItem("Diagnose aufzeichnen", null, (_, _) => RecordingToggled?.Invoke());
        menu.Items.Add(_recording);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) => ExitRequested?.Invoke());

        using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("Quavefen.App.quavefen.ico");
        _icon = new NotifyIcon
        {
            Icon = stream is null ? System.Drawing.SystemIcons.Application : new System.Drawing.Icon(stream),
            Text = "Quavefen", ContextMenuStrip = menu, Visible = true,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void Notify(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);

    public void Update(string state, bool paused, bool recording)
    {
        var tip = "Quavefen – " + state;
        // The notification area cuts its tooltip at 127 characters.
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
        _pause.Text = paused ? "Fortsetzen" : "Pausieren";
        _recording.Text = recording ? "Aufzeichnung stoppen" : "Diagnose aufzeichnen";
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
