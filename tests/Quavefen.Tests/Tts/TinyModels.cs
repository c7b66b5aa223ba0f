using System.Diagnostics;
using Quavefen.Core.Storage;
using Quavefen.Tts;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Models;

namespace Quavefen.Tests.Tts;

/// <summary>
/// Tiny Articulino graphs (made by make_tiny_models.py with Debian's python3-onnx) laid out as
/// ModelInstaller installs them, under a temporary models folder.
/// </summary>
public sealed class TinyModels : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("quavefen-models-").FullName;
    public ModelInstaller Installer { get; }

    public TinyModels()
    {
        Installer = new ModelInstaller(Root);
        Write(Installer.ModelRoot);
    }

    /// <summary>Runs make_tiny_models.py: the graphs and config.json into the folder.</summary>
    public static void Write(string folder, string? kind = null)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Tts", "make_tiny_models.py");
        string[] args = kind is null ? [script, folder] : [script, kind, folder];
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("tiny models: " + err);
    }

    public SpeechSynthesizer Synthesizer(string cacheDir) => new(new SynthesizerOptions
    {
        Models = Installer,
        Voices = new VoiceBank(AppPaths.VoicesDirectory, cacheDir),
        Device = InferenceDevice.Cpu,
        Threads = 2,
    });

    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
