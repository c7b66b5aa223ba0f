/*
 * Blacks out OCR word boxes whose text looks personal directly in a captured image's pixel buffer.
 * It also encodes an image as PNG, scaling wide images down first.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Ocr;

namespace Quavefen.Platform.Diagnostics;

/// <summary>Masks words that look personal (account names, player names, emails) in sample images and
/// encodes samples as PNG.</summary>
public static partial class SampleImages
{
    /// <summary>
    /// Matches runs of five or more digits, an at sign, web prefixes or a few domain endings,
    /// ignoring case.
    /// </summary>
    [GeneratedRegex(@"\d{5,}|@|https?:|www\.|\.(com|de|net|org)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PersonalWordRx();

    /// <summary>Returns the number of masked words.</summary>
    public static int MaskPersonal(CapturedImage img, IEnumerable<OcrWord> words)
    {
        var user = Environment.UserName;
        int masked = 0;
        foreach (var w in words)
        {
            // The current user name also counts when it appears as a substring, but only if it is
            // at least three characters long.
            if (PersonalWordRx().IsMatch(w.Text) || (user.Length >= 3 && w.Text.Contains(user, StringComparison.OrdinalIgnoreCase)))
            {
                masked++;
                // The box grows by 2 pixels per side and is clipped to the image. For example, x
                // from 10.4 to 20.2 clears columns 8 through 22.
                int x0 = Math.Max(0, (int)w.Box.X - 2), x1 = Math.Min(img.Width, (int)Math.Ceiling(w.Box.Right) + 2);
                int y0 = Math.Max(0, (int)w.Box.Y - 2), y1 = Math.Min(img.Height, (int)Math.Ceiling(w.Box.Bottom) + 2);
                for (int y = y0; y < y1; y++)
                    Array.Clear(img.Pixels, (y * img.Width + x0) * 4, (x1 - x0) * 4);
            }
        }
        return masked;
    }

    public static byte[] ToPng(CapturedImage img, int maxWidth = 960)
    {
        // Scales proportionally to maxWidth, so a 1920-wide image at the default 960 uses a factor
        // of 0.5. Images at or below maxWidth are encoded unchanged at 96 DPI.
        var src = img.Width > maxWidth ? WindowsOcr.Resample(img, (double)maxWidth / img.Width) : img;
        var bmp = BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Bgra32, null, src.Pixels, src.Stride);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
