namespace Quavefen.Tts.Models;

/// <summary>
/// The model profiles. Cpu is the int8 set every install needs to run (also called Core and
/// Runtime); Gpu is the fp16 set patched for DirectML (GpuGraphs).
/// </summary>
public enum ModelSet { Cpu, Gpu, Core = Cpu, Runtime = Cpu, GpuGraphs = Gpu }
