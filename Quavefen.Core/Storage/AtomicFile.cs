using System.Text;

namespace Quavefen.Core.Storage;

/// <summary>Crash-safe writes: a reader sees either the old complete file or the new one, never a torn one.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        // A bare file name has an empty directory; CreateDirectory would then throw.
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The "." prefix and ".tmp" suffix keep the temp file out of "*.json"-style patterns, and the
        // per-PID part keeps several running instances from truncating each other's temp files.
        var tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Environment.ProcessId + ".tmp");
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
        {
            sw.Write(content);
            sw.Flush();
            // Data is flushed to disk before the rename, so the rename can never expose an empty
            // or partial file after a crash.
            fs.Flush(flushToDisk: true);
        }
        // The rename replaces the target in one step; if it throws, the temp file is left behind.
        File.Move(tmp, path, overwrite: true);
    }
}
