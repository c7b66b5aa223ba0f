namespace Quavefen.Runtime.Packs;

/// <summary>What a pack download is doing; Ready (Installed) when the pack is in place.</summary>
public enum VoicePackState { Available, Downloading, Verifying, Installing, Ready, Failed, Cancelled, Installed = Ready }
