using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Quavefen.Platform.Capture;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using WinOcrEngine = Windows.Media.Ocr.OcrEngine;

namespace Quavefen.Platform.Ocr;

/// <summary>The OCR of Windows itself (Windows.Media.Ocr), for the languages installed with text recognition.</summary>
public sealed class WindowsOcr : IOcrBackend
{
    private readonly WinOcrEngine _engine;

    private WindowsOcr(WinOcrEngine engine) => _engine = engine;

    public string Name => "Windows OCR";
    public string Language => _engine.RecognizerLanguage.LanguageTag;

    /// <summary>The language tags Windows can recognize on this machine.</summary>
    public static IReadOnlyList<string> AvailableLanguages =>
        WinOcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    /// <summary>An engine for the language ("de", "en-US"), else one for the user's languages; null when Windows has none.</summary>
    public static IOcrBackend? Create(string? language)
    {
        var engine = !string.IsNullOrEmpty(language) && WinOcrEngine.IsLanguageSupported(new Language(language))
            ? WinOcrEngine.TryCreateFromLanguage(new Language(language))
            : WinOcrEngine.TryCreateFromUserProfileLanguages();
        return engine is null ? null : new WindowsOcr(engine);
    }

    /// <summary>Boxes come back in the image's own pixels, where <see cref="OcrLayout"/> samples colours.</summary>
    public async Task<OcrOutput> RecognizeAsync(CapturedImage image, double scale, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Recognised at the scale the source chose; the boxes are mapped back by the actual size ratio.
        var scaled = Math.Abs(scale - 1) > 0.01 ? Resample(image, scale) : image;
        float fx = (float)image.Width / scaled.Width, fy = (float)image.Height / scaled.Height;
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(scaled.Pixels.AsBuffer(), BitmapPixelFormat.Bgra8,
            scaled.Width, scaled.Height, BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap).AsTask(ct);
        var lines = result.Lines.Select(l =>
        {
            var words = l.Words.Select(w => new OcrWord(w.Text, new BoxF((float)w.BoundingRect.X * fx, (float)w.BoundingRect.Y * fy,
                (float)w.BoundingRect.Width * fx, (float)w.BoundingRect.Height * fy))).ToList();
            var box = words.Count == 0 ? default : words.Skip(1).Aggregate(words[0].Box, (a, w) => a.Union(w.Box));
            return new OcrLine(l.Text, words, box);
        }).ToList();
        return new OcrOutput(lines, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>Bilinear resize of a BGRA image by <paramref name="scale"/> (each side at least 1 pixel).</summary>
    public static CapturedImage Resample(CapturedImage image, double scale)
    {
        int w = Math.Max(1, (int)Math.Round(image.Width * scale)), h = Math.Max(1, (int)Math.Round(image.Height * scale));
        var src = image.Pixels;
        var dst = new byte[w * h * 4];
        double sx = (double)image.Width / w, sy = (double)image.Height / h;
        for (int y = 0; y < h; y++)
        {
            // Pixel centres map onto each other; the edges clamp.
            double fy = Math.Clamp((y + 0.5) * sy - 0.5, 0, image.Height - 1);
            int y0 = (int)fy, y1 = Math.Min(y0 + 1, image.Height - 1);
            double ty = fy - y0;
            for (int x = 0; x < w; x++)
            {
                double fx = Math.Clamp((x + 0.5) * sx - 0.5, 0, image.Width - 1);
                int x0 = (int)fx, x1 = Math.Min(x0 + 1, image.Width - 1);
                double tx = fx - x0;
                for (int c = 0; c < 4; c++)
                {
                    double top = src[(y0 * image.Width + x0) * 4 + c] * (1 - tx) + src[(y0 * image.Width + x1) * 4 + c] * tx;
                    double bottom = src[(y1 * image.Width + x0) * 4 + c] * (1 - tx) + src[(y1 * image.Width + x1) * 4 + c] * tx;
                    dst[(y * w + x) * 4 + c] = (byte)Math.Round(top * (1 - ty) + bottom * ty);
                }
            }
        }
        return new CapturedImage
        {
            Pixels = dst, Width = w, Height = h, Timestamp = image.Timestamp, Source = image.Source,
            ClientWidth = image.ClientWidth, ClientHeight = image.ClientHeight,
        };
    }
}
