/*
 * Declares byte reads at an address and three Il2Cpp class states.
 */
using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

public interface IMemoryReader { bool TryRead(nint address, Span<byte> buffer); }

public enum Il2CppClassState { Loaded, NotLoaded, Invalid }
