/*
 * Pixel helpers for 4-byte BGRA buffers. FromMapped and FromBgra turn raw pixels into a
 * CapturedImage, optionally box-downscaled. Thumbnail, Difference and MaxDifference reduce images
 * to small luma grids and compare them to detect change. IsBlack spots blank frames, and Crop cuts
 * a sub-image while mapping its position back into source coordinates.
 */
using Quavefen.Core.Timing;

namespace Quavefen.Platform.Capture;

public static class ImageOps
{
    /// <summary>Downscale/copy a mapped BGRA region to a CapturedImage, box-filtered by integer factor round(1/scale).</summary>
    public static unsafe CapturedImage FromMapped(nint data, int rowPitch, int w, int h, double scale,
        long timestamp, CaptureRect source, int clientW, int clientH)
    {
        // Near-unity scale takes a plain row-by-row copy. Rows are copied one at a time because
        // rowPitch may be larger than w*4.
        if (scale >= 0.999)
        {
            var px = new byte[w * h * 4];
            fixed (byte* dst = px)
                for (int y = 0; y < h; y++) Buffer.MemoryCopy((byte*)(data + y * rowPitch), dst + y * w * 4, w * 4, w * 4);
            return new CapturedImage { Pixels = px, Width = w, Height = h, Timestamp = timestamp, Source = source, ClientWidth = clientW, ClientHeight = clientH };
        }
        // Example: scale 0.3 gives round(3.33) = 3, so each output pixel averages a 3x3 block.
        int f = Math.Max(1, (int)Math.Round(1.0 / scale));
        // Integer division drops leftover edge pixels: w=101 and f=2 give dw=50, and the last
        // column is never read.
        int dw = Math.Max(1, w / f), dh = Math.Max(1, h / f);
        var dst2 = new byte[dw * dh * 4];
        byte* src = (byte*)data;
        int inv = f * f;
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                int b = 0, g = 0, r = 0;
                for (int yy = 0; yy < f; yy++)
                {
                    byte* row = src + (y * f + yy) * rowPitch + x * f * 4;
                    for (int xx = 0; xx < f; xx++) { b += row[xx * 4]; g += row[xx * 4 + 1]; r += row[xx * 4 + 2]; }
                }
                int o = (y * dw + x) * 4;
                // Block sums are divided with integer truncation, and alpha is forced opaque.
                dst2[o] = (byte)(b / inv); dst2[o + 1] = (byte)(g / inv); dst2[o + 2] = (byte)(r / inv); dst2[o + 3] = 255;
            }
        return new CapturedImage { Pixels = dst2, Width = dw, Height = dh, Timestamp = timestamp, Source = source, ClientWidth = clientW, ClientHeight = clientH };
    }

    public static CapturedImage FromBgra(byte[] px, int w, int h, long timestamp, CaptureRect source, int clientW, int clientH)
        => new() { Pixels = px, Width = w, Height = h, Timestamp = timestamp, Source = source, ClientWidth = clientW, ClientHeight = clientH };

    /// <summary>Coarse perceptual-luma thumbnail about maxW wide. Callers should make the
    /// source region small (e.g. focused-element bounds), because cost is proportional to source size.</summary>
    public static float[] Thumbnail(CapturedImage img, int maxW, out int tw, out int th)
    {
        // Example: width 1000 and maxW 300 give f=3 and tw=333, so the thumbnail can be somewhat
        // wider than maxW.
        int f = Math.Max(1, img.Width / maxW);
        tw = Math.Max(1, img.Width / f);
        th = Math.Max(1, img.Height / f);
        var t = new float[tw * th];
        var px = img.Pixels;
        for (int y = 0; y < th; y++)
        {
            for (int x = 0; x < tw; x++)
            {
                // sample a sparse grid rather than a full box filter - far cheaper
                float acc = 0; int n = 0;
                // The step is f/3 (at least 1), so f=3 samples all nine pixels of the cell, while
                // f=9 samples only a 3x3 grid of them.
                for (int sy = 0; sy < f; sy += Math.Max(1, f / 3))
                    for (int sx = 0; sx < f; sx += Math.Max(1, f / 3))
                    {
                        // Only the row index is clamped; the column comes from x*f+sx with x below
                        // tw.
                        int i = (Math.Min(y * f + sy, img.Height - 1) * img.Width + x * f + sx) * 4;
                        // perceptual luma
                        acc += 0.114f * px[i] + 0.587f * px[i + 1] + 0.299f * px[i + 2];
                        n++;
                    }
                t[y * tw + x] = acc / n;
            }
        }
        return t;
    }

    public static double Difference(float[]? a, float[] b)
    {
        // A missing or differently sized previous thumbnail counts as infinite change, so the
        // first comparison or a size change always looks changed.
        if (a is null || a.Length != b.Length) return double.PositiveInfinity;
        double sum = 0;
        for (int i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        return sum / a.Length;
    }

    /// <summary>Max per-cell difference - used for strip scrollers, where following a scrolling caption
    /// often changes the MEAN of every pixel it slides past without changing the caption text at all.</summary>
    public static double MaxDifference(float[]? a, float[] b)
    {
        if (a is null || a.Length != b.Length) return double.PositiveInfinity;
        double m = 0;
        for (int i = 0; i < a.Length; i++) m = Math.Max(m, Math.Abs(a[i] - b[i]));
        return m;
    }

    public static bool IsBlack(CapturedImage img)
    {
        // sample a sparse grid
        var px = img.Pixels;
        // About 4096 samples across the buffer, kept on pixel boundaries. Example: 1920x1080 gives
        // 8294400/4096/4*4 = 2024 bytes, one sample every 506 pixels.
        int stride = Math.Max(4, px.Length / 4096 / 4 * 4);
        for (int i = 0; i + 2 < px.Length; i += stride)
            if (px[i] > 8 || px[i + 1] > 8 || px[i + 2] > 8) return false;
        return true;
    }

    public static CapturedImage Crop(CapturedImage img, CaptureRect r)
    {
        // Clamped first so the row copies stay inside the image.
        r = r.Clamp(img.Width, img.Height);
        var px = new byte[r.Width * r.Height * 4];
        for (int y = 0; y < r.Height; y++)
            Buffer.BlockCopy(img.Pixels, ((r.Y + y) * img.Width + r.X) * 4, px, y * r.Width * 4, r.Width * 4);
        // map the crop back into source coordinates
        double sx = (double)img.Source.Width / img.Width, sy = (double)img.Source.Height / img.Height;
        var src = new CaptureRect(img.Source.X + (int)(r.X * sx), img.Source.Y + (int)(r.Y * sy), (int)(r.Width * sx), (int)(r.Height * sy));
        return new CapturedImage { Pixels = px, Width = r.Width, Height = r.Height, Timestamp = img.Timestamp, Source = src, ClientWidth = img.ClientWidth, ClientHeight = img.ClientHeight };
    }
}
