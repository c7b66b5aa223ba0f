using System.Text.Json;
using System.Text.Json.Serialization;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;

namespace Quavefen.Core.Voices;

/// <summary>Voice energy level.</summary>
public enum Energy { Calm, Neutral, Lively }
