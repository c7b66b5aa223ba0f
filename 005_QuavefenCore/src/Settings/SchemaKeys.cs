namespace Quavefen.Core.Settings;

/// <summary>
/// Ordered from the least resource use to the fastest response.
/// </summary>
public enum PerformanceProfile { LowImpact, Balanced, Fastest }
public enum QualityMode { Auto, Cpu, Gpu }
public enum SourcePreference { Automatic, MemoryOnly, AccessibilityOnly, OcrOnly }
