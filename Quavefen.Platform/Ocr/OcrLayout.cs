using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;
using Quavefen.Platform.Capture;

namespace Quavefen.Platform.Ocr;

/// Groups OCR lines into dialogue blocks and, from each block's own words, recovers the text
/// colour and attaches a name label that sits just above a block.
public static class OcrLayout
{
    public static List<OcrBlock> Build(OcrOutput ocr, CapturedImage image)
    {
        // Blank lines are dropped before anything else, and sorting by top edge lets each line
        // look only at blocks started above it.
        var lines = ocr.Lines.Where(l => l.Text.Trim().Length > 0).OrderBy(l => l.Box.Y).ToList();
        if (lines.Count == 0) return [];

        // The upper median when the count is even: for heights 10, 12, 14, 20 this picks 14. Every
        // gap and alignment threshold below scales with it.
        var medianH = lines.Select(l => l.Box.H).OrderBy(h => h).ElementAt(lines.Count / 2);

        // Stack lines into blocks, top-down. A line joins the first block whose last line sits
        // just above it (less than 0.9 median heights of gap, or overlapping by at most half a
        // height) and whose starting x roughly aligns with it or which it overlaps horizontally.
        // A line that fits no block starts a new one, so text that begins at a clearly different
        // x stays in its own block.
        var groups = new List<List<OcrLine>>();
        foreach (var line in lines)
        {
            List<OcrLine>? home = null;
            foreach (var g in groups)
            {
                // Only a block's last line is compared, so a block keeps growing downward one line
                // at a time and can never take in a line above its bottom.
                var above = g[^1];
                var gap = line.Box.Y - above.Box.Bottom;
                var vertical = gap > -medianH * 0.5f && gap < medianH * 0.9f;
                // rendered left edges wander by a few pixels between lines, so alignment is
                // graded against the text's own height instead of an absolute pixel distance.
                var aligned = Math.Abs(line.Box.X - g[0].Box.X) < medianH * 3 ||
                              (line.Box.X < above.Box.Right && line.Box.Right > above.Box.X);
                if (vertical && aligned) { home = g; break; }
            }
            if (home == null) groups.Add([line]);
            else home.Add(line);
        }

        var blocks = groups.Select(g => MakeBlock(g, image, medianH)).ToList();

        // A short single-line label that reads as a character name belongs to the nearest
        // untaken block directly below it. Walking top-down and marking taken blocks keeps the
        // pairing one-to-one; the label block itself is dropped once it has found its dialogue.
        var result = new List<OcrBlock>();
        var consumed = new HashSet<OcrBlock>();
        // Filled by LooksLikeName on each short candidate, and read only when that same candidate
        // has matched.
        string? ownerName = null;
        foreach (var b in blocks.OrderBy(b => b.Box.Y))
        {
            // A block that already received a label leaves the walk here, so it is never treated
            // as a label itself or handed on a second time.
            if (consumed.Contains(b)) continue;
            var isShortLabel = b.Lines.Count == 1
                               && b.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3
                               && !TextNorm.EndsWithTerminal(b.Text)
                               && SpeakerLabelParser.LooksLikeName(b.Text.TrimEnd(':'), out ownerName);

            if (isShortLabel)
            {
                var target = blocks
                    .Where(o => o != b
                                && !consumed.Contains(o)
                                && o.Box.Y >= b.Box.Y + b.Box.H * 0.3f
                                && o.Box.Y - b.Box.Bottom < b.LineHeight * 2.6f
                                && o.Box.X < b.Box.Right + b.LineHeight * 4
                                && o.Box.Right > b.Box.X - b.LineHeight * 4)
                    // a block with few letters must start under the label itself; longer text
                    // may sit anywhere within the horizontal band.
                    .Where(o => TextNorm.CountLetters(o.Text) >= 6 || Math.Abs(o.Box.X - b.Box.X) < b.LineHeight * 1.5f)
                    .OrderBy(o => o.Box.Y).FirstOrDefault();
                if (target != null)
                {
                    consumed.Add(target);
                    // The label block is left out of the result, so only its name and colour
                    // remain, carried on the dialogue block.
                    result.Add(target with { NamePlate = ownerName, NamePlateColor = b.Color });
                    continue;
                }
            }
            result.Add(b);
        }

        return result;
    }

    private static OcrBlock MakeBlock(List<OcrLine> g, CapturedImage image, float medianH)
    {
        // The block box is the union of every line box; a single line keeps its own box.
        var box = g.Skip(1).Aggregate(g[0].Box, (a, l) => a.Union(l.Box));
        var sb = new System.Text.StringBuilder();
        foreach (var l in g)
        {
            var text = l.Text.Trim();
            if (sb.Length > 0)
            {
                // A word hyphenated across a line break is rejoined: the hyphen is dropped when
                // it follows a letter and the next line opens lowercase. Otherwise lines are
                // joined with a space.
                if (sb[^1] == '-' && sb.Length > 1 && char.IsLetter(sb[^2]) && text.Length > 0 && char.IsLower(text[0]))
                    sb.Length--;
                else
                    sb.Append(' ');
            }
            sb.Append(text);
        }
        var joined = sb.ToString();

        var words = g.SelectMany(l => l.Words).ToList();
        var color = MeasureColor(image, words);

        // A name label may lead the text itself ("Alice:" or "[Alice]" within the first four
        // words). Its colour is measured on its own, and the text colour is taken from the words
        // after it when those yield one.
        TextColor? labelColor = null;
        // Only the first word ending in ':' or ']' counts, and only when it is one of the first
        // four words.
        var labelEnd = words.FindIndex(w => w.Text.EndsWith(':') || w.Text.EndsWith(']'));
        if (labelEnd >= 0 && labelEnd < 4)
        {
            labelColor = MeasureColor(image, [.. words.Take(labelEnd + 1)]);
            var rest = MeasureColor(image, [.. words.Skip(labelEnd + 1)]);
            if (rest != null) color = rest;
        }
        // A word counts toward confidence when it holds a letter and no character besides letters,
        // digits and the listed punctuation.
        var letterWords = words.Count(w => w.Text.Any(char.IsLetter) &&
                                           w.Text.Count(c => !char.IsLetterOrDigit(c) &&
                                                             ".,!?'\"-:;()…„“”".IndexOf(c) < 0) == 0);
        var confidence = words.Count == 0 ? 0f : (float)letterWords / words.Count;
        return new OcrBlock
        {
            Lines = g, Box = box, Text = joined, Color = color, LabelColor = labelColor,
            Confidence = confidence,
            LineHeight = g.Average(l => l.Box.H),
        };
    }

    /// <summary>
    /// Text colour from the word boxes OCR already produced. The background of each word is the
    /// median of a ring of pixels just outside its box; the pixels inside that differ most from
    /// it are averaged. Returns null when too few pixels stand out from the background.
    /// </summary>
    public static TextColor? MeasureColor(CapturedImage img, IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0) return null;
        var px = img.Pixels;
        var samples = new List<(int R, int G, int B, int Dist2)>();
        foreach (var w in words)
        {
            // clamp to the image; the far edges are rounded up so the last column and row stay in
            int x1 = Math.Clamp((int)w.Box.X, 0, img.Width - 1), y1 = Math.Clamp((int)w.Box.Y, 0, img.Height - 1);
            // The right and bottom edges are rounded up, so the last partly covered column and row
            // are still sampled.
            int x2 = Math.Clamp((int)Math.Ceiling(w.Box.Right), 0, img.Width - 1),
                y2 = Math.Clamp((int)Math.Ceiling(w.Box.Bottom), 0, img.Height - 1);
            // Boxes under two pixels wide or tall after clamping give no useful interior and are
            // skipped.
            if (x2 - x1 < 2 || y2 - y1 < 2) continue;
            var ring = new List<(int R, int G, int B)>();
            int rx1 = Math.Max(0, x1 - 3), ry1 = Math.Max(0, y1 - 3),
                rx2 = Math.Min(img.Width - 1, x2 + 3), ry2 = Math.Min(img.Height - 1, y2 + 3);
            // The ring is sampled every second pixel along a frame three pixels outside the box,
            // clipped to the image.
            for (var x = rx1; x <= rx2; x += 2) { ring.Add(Px(px, img.Width, x, ry1)); ring.Add(Px(px, img.Width, x, ry2)); }
            for (var y = ry1; y <= ry2; y += 2) { ring.Add(Px(px, img.Width, rx1, y)); ring.Add(Px(px, img.Width, rx2, y)); }
            var bg = (R: Median(ring.Select(r => r.Item1)), G: Median(ring.Select(r => r.Item2)), B: Median(ring.Select(r => r.Item3)));
            // The stride keeps the sample count near 1500 per word: a 300x200 box gives step 6,
            // about 51x34 points.
            int step = Math.Max(1, (int)Math.Sqrt((x2 - x1) * (y2 - y1) / 1500.0));
            for (var y = y1; y <= y2; y += step)
            for (var x = x1; x <= x2; x += step)
            {
                var (r, g, b) = Px(px, img.Width, x, y);
                int d = (r - bg.R) * (r - bg.R) + (g - bg.G) * (g - bg.G) + (b - bg.B) * (b - bg.B);
                // The pixel must differ from the background by more than 45 in RGB distance;
                // smaller differences count as anti-aliasing or background noise.
                if (d > 45 * 45) samples.Add((r, g, b, d));
            }
        }
        // Fewer than 8 standing-out pixels over all the words yields no colour.
        if (samples.Count < 8) return null;
        samples.Sort((a, b) => b.Dist2.CompareTo(a.Dist2));
        // Only the most distant 40% of samples, never fewer than 4, are averaged: from 100 samples
        // the top 40.
        int n = Math.Max(4, samples.Count * 2 / 5);
        double r0 = 0, g0 = 0, b0 = 0;
        for (var i = 0; i < n; i++) { r0 += samples[i].R; g0 += samples[i].G; b0 += samples[i].B; }
        // the pixel buffer is in B, G, R order
        return new TextColor((byte)(b0 / n), (byte)(g0 / n), (byte)(r0 / n));
    }

    private static (int R, int G, int B) Px(byte[] p, int w, int x, int y)
    {
        // The buffer holds 4 bytes per pixel with no row padding, so rows are exactly Width*4
        // bytes.
        int i = (y * w + x) * 4; return (p[i], p[i + 1], p[i + 2]);
    }
    /// <summary>
    /// An empty input gives 0.
    /// </summary>
    private static int Median(IEnumerable<int> v) { var l = v.OrderBy(x => x).ToList(); return l.Count == 0 ? 0 : l[l.Count / 2]; }
}
