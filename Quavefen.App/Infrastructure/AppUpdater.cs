using System.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Quavefen.App.Infrastructure;

/// <summary>
/// Dünner Ablauf für Programm-Updates über Velopack aus einem einfachen Web-Feed.
/// </summary>
internal sealed class AppUpdater
{
    private string _feed = "";
    private UpdateManager? _manager;

    public UpdateInfo? Available { get; private set; }
    public bool Downloaded { get; private set; }
    public DateTimeOffset? LastCheck { get; private set; }

    private UpdateManager Manager(string feed)
    {
        // A new feed address discards the manager together with its cached check and download
        // state, since that state belongs to the old feed.
        if (_manager is null || _feed != feed)
        {
            // A trailing slash is forced so the relative release files resolve under the feed
            // path; "…/releases" and "…/releases/" both become "…/releases/".
            _manager = new(new SimpleWebSource(feed.TrimEnd('/') + "/"), new()
            {
                AllowVersionDowngrade = false
            });
            _feed = feed;
            Available = null;
            Downloaded = false;
        }
        return _manager;
    }

    /// <summary>Läuft diese Kopie aus einer Velopack-Installation?</summary>
    public bool IsInstalled(string feed) => Manager(feed).IsInstalled;

    public string? InstalledVersion(string feed) => Manager(feed).CurrentVersion?.ToString();

    /// <summary>Geladene, aber noch nicht installierte Version — falls der vorige Lauf nicht mehr neu gestartet hat.</summary>
    public string? PendingRestart(string feed) => Manager(feed).UpdatePendingRestart?.Version.ToString();

    /// <summary>Prüft gegen den Feed. Null = aktuell.</summary>
    public async Task<UpdateInfo?> CheckAsync(string feed)
    {
        var manager = Manager(feed);
        if (!manager.IsInstalled) return null;
        var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        LastCheck = DateTimeOffset.Now;
        // Versions are compared as strings, and a null result counts as no version; any change,
        // including to "up to date", invalidates an earlier download.
        if (info?.TargetFullRelease.Version.ToString() != Available?.TargetFullRelease.Version.ToString())
        {
            Downloaded = false;
        }
        Available = info;
        return info;
    }

    public async Task DownloadAsync(string feed, Action<int>? progress, CancellationToken ct)
    {
        // Without a prior successful check this returns quietly, and Downloaded stays false.
        if (Available is not { } info) return;
        await Manager(feed).DownloadUpdatesAsync(info, progress, ct).ConfigureAwait(false);
        Downloaded = true;
    }

    /// <summary>Installiert die heruntergeladene Version und startet Quavefen danach neu.</summary>
    public void ApplyOnExit(string feed)
    {
        var manager = Manager(feed);
        // Falls back to a release already downloaded by a previous run, which covers the case
        // where Start set CanInstall from a pending restart with no check in this run.
        var target = Available?.TargetFullRelease ?? manager.UpdatePendingRestart;
        if (target is null) return;
        manager.WaitExitThenApplyUpdates(target, silent: false, restart: true);
    }
}
