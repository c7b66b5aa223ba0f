/*
 * Setting enums for performance, quality and source choice, where each assigned member is an alias
 * sharing another member's value.
 */
namespace Quavefen.Core.Settings;

public enum PerformanceProfile { LowImpact, Balanced, Fastest, Battery = LowImpact, Responsive = Fastest }
public enum QualityMode { Auto, Cpu, Gpu, Automatic = Auto, FastCpu = Cpu, BestGpu = Gpu }
public enum SourcePreference { Automatic, MemoryOnly, AccessibilityOnly, OcrOnly, UiaOnly = AccessibilityOnly }
