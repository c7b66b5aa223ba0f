using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Quavefen.Platform.Uia;

public sealed record UiaTextItem(
    string Key, string Text, string? AutomationId, string? Name, string? ControlType, System.Windows.Rect Bounds, bool IsSpeakerHint);

/// <summary>
/// Visible text belonging to the game window, read via UI Automation. Text, Edit and Document
/// elements come out as strings with their bounds and a stable key - no pixels involved.
/// </summary>
public sealed class UiaTextReader
{
    private readonly nint _hwnd;
    private List<AutomationElement> _elements = new();
    private DateTime _lastDiscovery = DateTime.MinValue;

    public int MaxElements { get; init; } = 120;
    /// <summary>No events are subscribed; the element list is re-discovered on this interval.</summary>
    public TimeSpan Rediscover { get; init; } = TimeSpan.FromSeconds(3);

    public UiaTextReader(nint hwnd) => _hwnd = hwnd;

    /// <summary>Discovery diagnostics for preflight/calibration.</summary>
    public int Discoveries { get; private set; }
    public int ElementsFound => _elements.Count;
    public double LastDiscoveryMs { get; private set; }
    public double LastReadMs { get; private set; }

    private static readonly System.Windows.Automation.Condition TextLike = new OrCondition(
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

    public void Discover()
    {
        var sw = Stopwatch.StartNew();
        List<AutomationElement> found = new();
        try
        {
            foreach (AutomationElement el in AutomationElement.FromHandle(_hwnd).FindAll(TreeScope.Descendants, TextLike))
            {
                if (found.Count >= MaxElements) break;
                found.Add(el);
            }
        }
        catch (ElementNotAvailableException) { }       // window gone - next tick rediscovers
        catch (InvalidOperationException) { }
        catch (COMException) { }                       // transient RPC failure: keep what was found so far

        _elements = found;
        _lastDiscovery = DateTime.UtcNow;
        Discoveries++;
        LastDiscoveryMs = sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Rediscover on the configured cadence. A stale element throws ElementNotAvailable
    /// on access, which forces a re-walk on the next tick.</summary>
    public List<UiaTextItem> Read()
    {
        if (DateTime.UtcNow - _lastDiscovery > Rediscover) Discover();
        var sw = Stopwatch.StartNew();
        List<UiaTextItem> o = new();
        foreach (var el in _elements)
        {
            try
            {
                var cur = el.Current;
                if (cur.IsOffscreen && cur.BoundingRectangle.IsEmpty) continue;

                string? text = null;
                if (cur.ControlType != ControlType.Text && el.TryGetCurrentPattern(TextPattern.Pattern, out var tpv) && tpv is TextPattern tp)
                    text = tp.DocumentRange.GetText(4000);
                else if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var vpv) && vpv is ValuePattern vp)
                    text = vp.Current.Value;
                text ??= cur.Name;
                if (string.IsNullOrWhiteSpace(text)) continue;

                var id = cur.AutomationId ?? "";
                bool speakerHint = id.Contains("speaker", StringComparison.OrdinalIgnoreCase) ||
                                   (id.Contains("name", StringComparison.OrdinalIgnoreCase) &&
                                    !id.Contains("text", StringComparison.OrdinalIgnoreCase));
                string key = id.Length > 0 ? "id:" + id : "rt:" + string.Join('.', el.GetRuntimeId());
                o.Add(new UiaTextItem(key, text.Trim(), id, cur.Name,
                    cur.ControlType.ProgrammaticName, cur.BoundingRectangle, speakerHint));
            }
            catch (ElementNotAvailableException) { _lastDiscovery = DateTime.MinValue; }  // force re-walk next tick
            catch (COMException) { }
        }
        LastReadMs = sw.Elapsed.TotalMilliseconds;
        return o;
    }
}
