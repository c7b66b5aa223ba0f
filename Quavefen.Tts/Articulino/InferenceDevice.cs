namespace Quavefen.Tts.Articulino;

/// <summary>Where inference runs. On Windows the GPU is reached through DirectML: Gpu and DirectMl are one value.</summary>
public enum InferenceDevice { Cpu, DirectMl, Gpu = DirectMl }
