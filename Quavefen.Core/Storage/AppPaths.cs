/*
 * Resolves the application's folder layout under one root directory and creates each folder when
 * it is first read. Root is fixed at construction. Most folder properties combine it with a fixed
 * subfolder name and pass the result through Ensure, so reading one of them creates that directory
 * on disk. SettingsFile is only a path and VoicesDirectory sits beside the executable, so neither
 * creates anything.
 */
namespace Quavefen.Core.Storage;

public sealed class AppPaths
{
    /// <summary>
    /// Built once when the type is first used, so it reads QUAVEFEN_HOME only at that moment.
    /// </summary>
    public static AppPaths Default { get; } = new();

    public string Root { get; }

    public AppPaths(string? root = null)
    {
        // Precedence: an explicit argument first, then QUAVEFEN_HOME, then local app data.
        Root = root ?? Environment.GetEnvironmentVariable("QUAVEFEN_HOME") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quavefen");
    }

    /// <summary>
    /// QUAVEFEN_MODELS, like QUAVEFEN_VOICE_CACHE, overrides only that folder and does not follow
    /// Root.
    /// </summary>
    public string Models => Ensure(Environment.GetEnvironmentVariable("QUAVEFEN_MODELS") ?? Path.Combine(Root, "Models"));
    public string Cache => Ensure(Path.Combine(Root, "Cache"));
    public string AudioCache => Ensure(Path.Combine(Cache, "Audio"));
    public string VoiceCache => Ensure(Environment.GetEnvironmentVariable("QUAVEFEN_VOICE_CACHE") ?? Path.Combine(Cache, "Voices"));
    public string Profiles => Ensure(Path.Combine(Root, "Profiles"));
    public string Scripts => Ensure(Path.Combine(Root, "Scripts"));
    public string Predub => Ensure(Path.Combine(Root, "Predub"));
    public string Diagnostics => Ensure(Path.Combine(Root, "Diagnostics"));
    public string Logs => Ensure(Path.Combine(Root, "Logs"));
    public string State => Ensure(Path.Combine(Root, "State"));
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public static string VoicesDirectory => Path.Combine(AppContext.BaseDirectory, "voices");

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so each property read just
    /// repeats this check.
    /// </summary>
    private static string Ensure(string p) { Directory.CreateDirectory(p); return p; }
}
