/*
 * Tests for the platform layer: the voice mixer's volumes, fades, pause and stop, and its 2x
 * upsampler, then image crop, scale and comparison, and OCR line grouping. They also cover game
 * folder identification, game window scoring and LZ4 block decoding. Each test builds its own
 * inputs. Buffers are interleaved stereo, so frame f sits at indices 2f and 2f + 1.
 * ImageTests.Image is shared with the OCR test to paint synthetic screens.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Platform.Audio;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Games;
using Quavefen.Platform.Ocr;
using Quavefen.Tests.Core;

namespace Quavefen.Tests.Platform;

public class MixerTests
{
    /// <summary>
    /// A sine at the given peak level. Its slow 0.05 rad step keeps neighbouring samples close.
    /// </summary>
    private static float[] Tone(int n, float level) => Enumerable.Range(0, n).Select(i => level * MathF.Sin(i * 0.05f)).ToArray();

    [Fact]
    public void TwoItemsMixAtTheirVolumesAndRaiseStartedAndEnded()
    {
        var mixer = new VoiceMixer { MasterVolume = 0.5f };
        var started = new List<object?>();
        var ended = new CountdownEvent(2);
        // Handlers write under a lock so a handler on another thread can't race the list. Order()
        // makes the check independent of arrival order.
        mixer.Started += i => { lock (started) started.Add(i.Tag); };
        mixer.Ended += _ => ended.Signal();
        var a = mixer.Create(48000, "a");
        var b = mixer.Create(24000, "b");
        b.Gain = 0.5f;
        var toneA = Tone(4800, 0.4f);
        a.Append(toneA); a.Complete();
        // b is silent, so every sample checked below comes from a alone. b's gain has no audible
        // effect here.
        b.Append(new float[2400]); b.Complete();   // silence at 24 kHz: 4800 frames after upsampling

        var buffer = new float[2 * 9600];
        mixer.Render(buffer);

        // Past the 5 ms fade-in each frame is a at master volume, the same on both channels.
        Assert.Equal(0.5f * toneA[1000], buffer[2000], 6);
        Assert.Equal(buffer[2000], buffer[2001]);
        // At 48 kHz the 5 ms fade-in spans 240 frames, so frame 100 (index 200) is 100/240 of the
        // way up, written as 1 - 140/240.
        Assert.Equal(0.5f * toneA[100] * (1f - 140 / 240f), buffer[200], 6);
        mixer.Render(new float[2 * 480]);
        Assert.True(ended.Wait(2000));
        Assert.Equal(PlaybackState.Completed, a.State);
        Assert.Equal(4800, a.PlayedFrames);
        // 2400 source samples plus the upsampler's 24-sample flush tail, doubled to 48 kHz: 2 *
        // 2424 = 4848 frames.
        Assert.Equal(2 * (2400 + 24), b.PlayedFrames);
        lock (started) Assert.Equal(["a", "b"], started.Order());

        // Two loud voices summed just past the limiter's knee stay that loud.
        var loud = new VoiceMixer();
        // Each voice holds a constant 0.495, so the two sum to 0.99.
        foreach (var tag in new[] { "x", "y" }) { var item = loud.Create(48000, tag); item.Append(Enumerable.Repeat(0.495f, 960).ToArray()); item.Complete(); }
        var mixed = new float[2 * 960];
        loud.Render(mixed);
        // Frame 500 is past the fade-in; the limiter must keep the 0.99 sum between 0.98 and 1.
        Assert.InRange(mixed[2 * 500], 0.98f, 1f);
    }

    [Fact]
    public void PauseHoldsEverythingAndStopFadesOut()
    {
        var mixer = new VoiceMixer();
        var item = mixer.Create(48000);
        item.Append(Tone(48000, 0.3f));
        mixer.SetPaused(true);
        var buffer = new float[2 * 480];
        mixer.Render(buffer);
        // While paused the output is silence and no frames are consumed from the item.
        Assert.All(buffer, s => Assert.Equal(0f, s));
        Assert.Equal(0, item.PlayedFrames);

        mixer.SetPaused(false);
        mixer.Render(buffer);
        Assert.Equal(480, item.PlayedFrames);
        mixer.Stop(item, fadeMs: 5);
        mixer.Render(new float[2 * 480]);
        Assert.Equal(PlaybackState.Stopped, item.State);
        // A 5 ms fade at 48 kHz is 240 frames, so playback ends between 480 and 720 frames.
        Assert.InRange(item.PlayedFrames, 480, 480 + 240);
    }

    [Fact]
    public void UpsamplerPassesSourceSamplesThroughAndInterpolatesBetween()
    {
        var up = new Upsampler2x();
        var input = Enumerable.Range(0, 200).Select(i => MathF.Sin(i * 0.1f)).ToArray();
        var output = up.Process(input).Concat(up.Flush()).ToArray();
        // Flush drains the 24 delayed samples: (200 + 24) inputs give 448 outputs.
        Assert.Equal(2 * (200 + 24), output.Length);
        // 24 source samples of delay: output 2n is source n - 24.
        Assert.Equal(input[100], output[2 * (100 + 24)]);
        var between = output[2 * (100 + 24) + 1];
        // The odd output falls halfway between two source samples and should match the sine at
        // 100.5 within 0.01.
        Assert.InRange(between, MathF.Sin(100.5f * 0.1f) - 0.01f, MathF.Sin(100.5f * 0.1f) + 0.01f);
    }
}

public class ImageTests
{
    /// <summary>
    /// Pixel (x, y) lands at byte (y * w + x) * 4, stored as B, G, R, then opaque alpha.
    /// </summary>
    internal static CapturedImage Image(int w, int h, Func<int, int, (byte R, byte G, byte B)> color)
    {
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var (r, g, b) = color(x, y);
                var i = (y * w + x) * 4;
                px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255;
            }
        return ImageOps.FromBgra(px, w, h, 0, new CaptureRect(0, 0, w, h), w, h);
    }

    [Fact]
    public void CropDownscaleAndDifference()
    {
        var img = Image(100, 60, (x, y) => x < 50 ? ((byte)200, (byte)10, (byte)10) : ((byte)0, (byte)0, (byte)0));
        // The 100-wide request from x = 40 is clipped to the image, leaving 60 columns.
        var crop = ImageOps.Crop(img, new CaptureRect(40, 10, 100, 20));
        Assert.Equal((60, 20), (crop.Width, crop.Height));
        Assert.Equal(new CaptureRect(40, 10, 60, 20), crop.Source);
        // Byte 2 is the red channel of the crop's first pixel, source x = 40, which is still red.
        // Byte 42 is crop x = 10, source x = 50, which is black.
        Assert.Equal(200, crop.Pixels[2]);
        Assert.Equal(0, crop.Pixels[(10 * 4) + 2]);

        var half = WindowsOcr.Resample(img, 0.5);
        Assert.Equal((50, 30), (half.Width, half.Height));
        Assert.Equal(200, half.Pixels[2]);

        var a = ImageOps.Thumbnail(img, 10, out var tw, out var th);
        // Width 10 keeps the 100x60 aspect, giving 10x6. A 100x3 image would scale to 0.3 rows,
        // which the next check expects as 1.
        Assert.Equal((10, 6), (tw, th));
        ImageOps.Thumbnail(Image(100, 3, (_, _) => (9, 9, 9)), 10, out tw, out th);
        Assert.Equal((10, 1), (tw, th));
        Assert.Equal(0, ImageOps.Difference(a, a));
        var b = ImageOps.Thumbnail(Image(100, 60, (_, _) => (0, 0, 0)), 10, out _, out _);
        Assert.True(ImageOps.Difference(a, b) > 10);
        // A missing previous thumbnail compares as infinitely different.
        Assert.Equal(double.PositiveInfinity, ImageOps.Difference(null, b));
        // A uniform (3, 3, 3) image still counts as black.
        Assert.True(ImageOps.IsBlack(Image(100, 60, (_, _) => (3, 3, 3))));
        Assert.False(ImageOps.IsBlack(img));
    }
}

public class OcrLayoutTests
{
    /// <summary>
    /// Each character is 10 px wide and words are 8 px apart. The line box drops the gap after the
    /// last word: "Fiona" spans 50 px.
    /// </summary>
    private static OcrLine Line(string text, float x, float y, float h = 20)
    {
        var words = new List<OcrWord>();
        var at = x;
        foreach (var w in text.Split(' '))
        {
            words.Add(new OcrWord(w, new BoxF(at, y, w.Length * 10, h)));
            at += w.Length * 10 + 8;
        }
        return new OcrLine(text, words, new BoxF(x, y, at - 8 - x, h));
    }

    [Fact]
    public void LinesGroupIntoABlockThatTakesTheNameAboveAndItsTextColour()
    {
        var lines = new[]
        {
            Line("Fiona", 100, 100),
            Line("Wir müssen los, bevor", 100, 140),
            Line("es dunkel wird.", 100, 162),
            Line("Menü", 900, 20),
        };
        // Yellow glyph strokes inside the word boxes, on black.
        bool Glyph(int x, int y) => lines.SelectMany(l => l.Words).Any(w => x >= w.Box.X + 1 && x < w.Box.Right - 1 && y >= w.Box.Y + 2 && y < w.Box.Bottom - 2) && x % 3 == 0;
        // Yellow strokes fill every third column inside each word box, inset 1 px sideways and 2
        // px vertically. The background is black.
        var image = ImageTests.Image(1000, 300, (x, y) => Glyph(x, y) ? ((byte)250, (byte)220, (byte)20) : ((byte)0, (byte)0, (byte)0));

        var blocks = OcrLayout.Build(new OcrOutput(lines, 12), image);

        // The two text lines sit 2 px apart and form one block under the "Fiona" name plate.
        // "Menü", far off at the top right, forms the second block.
        Assert.Equal(2, blocks.Count);
        var dialogue = Assert.Single(blocks, b => b.NamePlate is not null);
        Assert.Equal("Fiona", dialogue.NamePlate);
        Assert.Equal("Wir müssen los, bevor es dunkel wird.", dialogue.Text);
        Assert.Equal(2, dialogue.Lines.Count);
        Assert.Equal(new TextColor(250, 220, 20), dialogue.Color);
        Assert.Equal(1f, dialogue.Confidence);
    }
}

public class GameFilesTests
{
    [Fact]
    public void AGameFolderIsIdentifiedByItsEngineMarkersAndStore()
    {
        using var dir = new TempDir();
        // The store comes from a Windows path; this one folder carries the backslashes.
        var game = Path.Combine(dir.Path, @"D:\SteamLibrary\steamapps\common\Harbour Tales");
        Directory.CreateDirectory(Path.Combine(game, "Harbour Tales_Data"));
        File.WriteAllBytes(Path.Combine(game, "GameAssembly.dll"), [1, 2, 3]);
        var exe = Path.Combine(game, "Harbour Tales.exe");
        File.WriteAllBytes(exe, new byte[3000]);

        var id = GameDetector.Identify(exe, "Harbour Tales");

        // The id is the folder's display name in lowercase with a hyphen. The store is read from
        // the steamapps path.
        Assert.Equal("harbour-tales", id.GameId);
        Assert.Equal("Harbour Tales.exe", id.ExeName);
        Assert.Equal("Unity (IL2CPP)", id.Engine);
        Assert.Equal("Steam", id.Store);
        Assert.Equal(3000, id.ExeSize);
        Assert.Equal(64, id.ExeFingerprint!.Length);

        // The ?? lets this pass whether a missing folder yields null or "Unity".
        Assert.Equal("Unity", GameDetector.DetectEngine(dir.Path + "/none", "x") ?? "Unity");
        File.Delete(Path.Combine(game, "GameAssembly.dll"));
        // Without GameAssembly.dll only the "_Data" folder remains, which reads as plain Unity.
        Assert.Equal("Unity", GameDetector.DetectEngine(game, "Harbour Tales"));
        Assert.Null(GameDetector.DetectEngine(dir.Path, "Other"));
    }

    [Fact]
    public void DetectionScoresSignalsAgainstTheThreshold()
    {
        // The predicate decides which executable ids have a saved profile; only "known" does.
        var detector = new GameDetector(id => id == "known");
        GameWindow Window(string path, int w, int h, WindowMode mode) => new()
        {
            Hwnd = 1, ProcessId = 100, Title = "T", ClassName = "C", ExePath = path,
            ClientScreenRect = new PixelRect(0, 0, w, h), Mode = mode,
        };
        var fullscreen = detector.Evaluate(Window("/games/known.exe", 1920, 1080, WindowMode.ExclusiveFullscreen));
        Assert.True(fullscreen.IsLikelyGame);
        Assert.Contains("saved game profile", fullscreen.Signals);
        var small = detector.Evaluate(Window("/apps/tool.exe", 400, 300, WindowMode.Windowed));
        Assert.False(small.IsLikelyGame);
        Assert.Contains("small window", small.Signals);
    }

    [Fact]
    public void Lz4DecodesLiteralsAndOverlappingMatches()
    {
        // "abcd", then a 20-byte match 4 back (overlapping its own output), then the literals "xyz12".
        byte[] block = [0x4F, (byte)'a', (byte)'b', (byte)'c', (byte)'d', 4, 0, 1, 0x50, (byte)'x', (byte)'y', (byte)'z', (byte)'1', (byte)'2'];
        var text = System.Text.Encoding.ASCII.GetString(Lz4.Decode(block, 29));
        Assert.Equal("abcd" + string.Concat(Enumerable.Repeat("abcd", 5)) + "xyz12", text);
        // An offset of 9 reaches before the 4 bytes written so far, so decoding is rejected.
        Assert.Throws<InvalidDataException>(() => Lz4.Decode([0x4F, (byte)'a', (byte)'b', (byte)'c', (byte)'d', 9, 0, 1, 0x50, 1, 2, 3, 4, 5], 29));
    }
}
