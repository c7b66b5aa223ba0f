using System.Text;
using Quavefen.Core.Diagnostics;

namespace Quavefen.App.Infrastructure;

/// <summary>The program's log: one file a day in the logs folder, personal data redacted.</summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static string? _dir;

    public static void Init(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        // A week of logs is enough to find a problem.
        foreach (var old in Directory.EnumerateFiles(dir, "quavefen-*.log").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)))
            try { File.Delete(old); } catch (IOException) { }
    }

    public static void Info(string text) => Write("INFO", text);
    public static void Warn(string text) => Write("WARN", text);
    public static void Error(string text, Exception? ex = null) =>
        Write("ERROR", ex is null ? text : $"{text}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");

    private static void Write(string level, string text)
    {
        if (_dir is null) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {Redactor.Text(text)}\n";
        lock (Gate)
        {
            try { File.AppendAllText(Path.Combine(_dir, $"quavefen-{DateTime.Now:yyyyMMdd}.log"), line, Encoding.UTF8); }
            catch (IOException) { }
        }
    }
}
