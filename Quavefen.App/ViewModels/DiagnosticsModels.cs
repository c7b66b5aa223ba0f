/*
 * Display models for a diagnostics view: captioned image samples, and rows that format report
 * details into German labels and human-readable sizes, plus plain metric and source rows.
 */
using System.Windows.Media.Imaging;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.App.ViewModels;

public sealed class SampleItem
{
    public required int Id { get; init; }
    public required BitmapImage Image { get; init; }
    public required string Caption { get; init; }

    /// <summary>A PNG as a WPF image, decoded at once.</summary>
    public static BitmapImage Png(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        // OnLoad makes EndInit decode the whole stream right away, so the image is ready as soon
        // as it is returned.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        return image;
    }
}

public sealed record ReportRow(ReportInfo Info)
{
    public string Name => Info.FileName;
    public string Type => Info.Type switch { "Extended" => "Erweitert", "Basic" => "Basis", _ => Info.Type };
    public string Created => Info.Created.ToString("g");
    /// <summary>
    /// Below one MiB the size shows as whole KB: 1536 bytes gives 1.5, rounded to "2 KB"; 2,621,440
    /// bytes gives "2.5 MB".
    /// </summary>
    public string Size => Info.Bytes >= 1024 * 1024 ? $"{Info.Bytes / 1024.0 / 1024.0:0.0} MB" : $"{Info.Bytes / 1024.0:0} KB";
}
public sealed record MetricRow(string Stage, string Median, string P95, string Count);
public sealed record SourceRow(string Name, string Kind, string Health, string Status, bool Primary);
