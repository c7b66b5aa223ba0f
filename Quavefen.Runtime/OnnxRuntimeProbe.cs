using Microsoft.ML.OnnxRuntime;

namespace Quavefen.Runtime;

/// <summary>Whether the ONNX Runtime in this process offers the execution provider of a backend.</summary>
public static class OnnxRuntimeProbe
{
    /// <summary>The execution providers that serve each backend name the benchmark planner uses.</summary>
    private static readonly Dictionary<string, string[]> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NPU"] = ["VitisAIExecutionProvider", "QNNExecutionProvider", "OpenVINOExecutionProvider"],
        ["CUDA"] = ["CUDAExecutionProvider", "TensorrtExecutionProvider"],
        ["GPU"] = ["DmlExecutionProvider", "CUDAExecutionProvider"],
        ["CPU"] = ["CPUExecutionProvider"],
    };

    public static Task<bool> ProbeAsync(string backend, CancellationToken ct) => Task.Run(() =>
    {
        if (!Providers.TryGetValue(backend, out var wanted)) return false;
        try { return OrtEnv.Instance().GetAvailableProviders().Any(p => wanted.Contains(p, StringComparer.Ordinal)); }
        catch (Exception e) when (e is OnnxRuntimeException or DllNotFoundException or TypeInitializationException) { return false; }
    }, ct);
}
