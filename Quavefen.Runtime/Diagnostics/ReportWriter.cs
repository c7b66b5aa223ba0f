/*
 * Collects the report's files in memory in the order they are added: JSON documents from AddJson,
 * JSON Lines from AddJsonLines and PNG samples from AddSample. Every string in the JSON passes
 * through Sanitize, which hands it to Redactor. Save writes a manifest first, listing each file
 * with its byte count and SHA-256, then the files themselves into a zip named with .partial, and
 * finally renames it to the requested name. Only files added before Save appear in the manifest
 * and archive.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Quavefen.Core.Diagnostics;

namespace Quavefen.Runtime.Diagnostics;

/// <summary>Assembles a local, privacy-first diagnostic archive: a small JSON tree plus optional per-event
/// PNG samples. Every JSON string passes through <see cref="Redactor"/> before it is written, and the archive
/// is saved atomically.</summary>
public sealed class ReportWriter
{
    public const string Schema = "quavefen.diagnostics/1";
    public string ReportType { get; }
    public List<string> Limits { get; } = [];
    /// <summary>
    /// Written to the manifest only when it has entries; otherwise "recording" is null.
    /// </summary>
    public Dictionary<string, object?> Recording { get; } = [];
    /// <summary>
    /// Set by AddSample. It switches the manifest's screenshot privacy text from "not included" to
    /// the warning about samples.
    /// </summary>
    public bool ContainsSamples { get; private set; }

    /// <summary>
    /// Property names are camelCase, but dictionary keys stay as written. NaN and infinity are
    /// written as named literals. Enums become camelCase strings, and null members are kept.
    /// Relaxed escaping leaves non-ASCII text unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DictionaryKeyPolicy = null,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The same settings on a single line, so each JSON Lines row stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions Compact =
        new(Json) { WriteIndented = false };

    /// <summary>
    /// The third field is the schema for JSON entries and the MIME type for PNG samples; the
    /// manifest reports it as "type".
    /// </summary>
    private readonly List<(string Name, byte[] Data, string Mime)> _files = [];

    public ReportWriter(string reportType) => ReportType = reportType;

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+abc123" becomes "1.4.2". It falls back to "0.0.0"
    /// when the attribute is missing.
    /// </summary>
    public static string AppVersion =>
        typeof(ReportWriter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Puts "schema" as the first key and moves the content's own properties after it, skipping any
    /// content key named "schema". A node may have only one parent, so each is removed from obj
    /// before it is added to wrapped. Content that is not an object goes under "data".
    /// </summary>
    public void AddJson(string name, string schema, object content)
    {
        JsonNode? root = JsonSerializer.SerializeToNode(content, Json);
        var wrapped = new JsonObject { ["schema"] = schema };
        if (root is JsonObject obj)
            foreach (var (k, v) in obj.ToList())
            {
                if (k == "schema") continue;
                obj.Remove(k);
                wrapped[k] = v;
            }
        else
            wrapped["data"] = root;
        Sanitize(wrapped);
        _files.Add((name, Encoding.UTF8.GetBytes(wrapped.ToJsonString(Json)), schema));
    }

    /// <summary>
    /// A row that is itself a string is redacted here because Sanitize only visits objects and
    /// arrays. A null row is written as the literal null.
    /// </summary>
    public void AddJsonLines(string name, string schema, IEnumerable<object?> rows)
    {
        var sb = new StringBuilder();
        foreach (object? row in rows)
        {
            var node = JsonSerializer.SerializeToNode(row, Compact);
            if (node is JsonValue val && val.TryGetValue<string>(out string? text))
                node = Redactor.Text(text);
            Sanitize(node);
            sb.Append(node?.ToJsonString(Compact) ?? "null").Append('\n');
        }
        _files.Add((name, Encoding.UTF8.GetBytes(sb.ToString()), schema));
    }

    public void AddSample(string name, byte[] png)
    {
        ContainsSamples = true;
        _files.Add((name, png, "image/png"));
    }

    /// <summary>
    /// Walks objects and arrays recursively; numbers and booleans pass through unchanged. An object
    /// string is kept as it is only when its key contains "version" (in any case) and it matches
    /// VersionValue. Strings inside arrays are always redacted.
    /// </summary>
    internal static void Sanitize(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                // Iterates over a copy because properties are reassigned while the loop runs.
                foreach (var (k, v) in o.ToList())
                {
                    if (v is JsonValue val && val.TryGetValue<string>(out string? text))
                        o[k] = k.Contains("version", StringComparison.OrdinalIgnoreCase)
                            && VersionValue.IsMatch(text)
                                ? text
                                : Redactor.Text(text);
                    else
                        Sanitize(v);
                }
                break;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i] is JsonValue val && val.TryGetValue<string>(out string? text))
                        a[i] = Redactor.Text(text);
                    else
                        Sanitize(a[i]);
                }
                break;
        }
    }

    /// <summary>Writes the archive to <c>fileName</c> atomically and returns its path.</summary>
    public string Save(string directory, string fileName)
    {
        Directory.CreateDirectory(directory);
        var manifest = new Dictionary<string, object?>
        {
            ["schema"] = Schema,
            ["reportType"] = ReportType,
            ["appVersion"] = AppVersion,
            ["createdUtc"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["recording"] = Recording.Count > 0 ? Recording : null,
            ["files"] = _files.Select(f => new
            {
                name = f.Name,
                type = f.Mime,
                bytes = f.Data.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Data)),
            }).ToList(),
            ["storage"] = "local only: Quavefen never uploads diagnostic reports; sharing the file is up to you",
            ["privacy"] = new Dictionary<string, object?>
            {
                ["dialogueText"] = "not included (only counts, lengths, timings and categories)",
                ["characterNames"] = "replaced by anonymous ids",
                ["screenshots"] = ContainsSamples
                    ? "subtitle region samples included at the user's request; masked where words looked personal - NOT guaranteed anonymous"
                    : "not included",
                ["processMemory"] = "no memory contents and no absolute addresses; region statistics and relative structure metadata only",
                ["redacted"] = new[]
                {
                    "user and machine names", "profile and network paths", "e-mail and IP addresses",
                    "tokens, keys and credentials", "SIDs and GUID-like device ids",
                    "window titles and command lines (not collected)", "audio device names (not collected)",
                },
            },
            ["limits"] = Limits,
        };
        // Writing to .partial first means an interrupted save never leaves a half-written archive
        // under the final name. The using blocks must close before the move so the zip directory
        // is written and the file handle is released.
        string partial = Path.Combine(directory, fileName + ".partial");
        using (var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // The manifest is always the first entry in the archive.
            Write(zip, "manifest.json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, Json)));
            foreach (var f in _files)
                Write(zip, f.Name, f.Data);
        }
        string final = Path.Combine(directory, fileName);
        File.Move(partial, final, overwrite: true);
        return final;
    }

    /// <summary>
    /// PNG entries are stored uncompressed and the others use Optimal. The suffix check is
    /// case-sensitive, so a name ending in ".PNG" is compressed.
    /// </summary>
    private static void Write(ZipArchive zip, string name, byte[] data)
    {
        using Stream s = zip.CreateEntry(name, name.EndsWith(".png", StringComparison.Ordinal) ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
        s.Write(data);
    }

    /// <summary>
    /// Allows an optional v, two to four numeric parts and an optional -/+ suffix: "v1.2.3-beta"
    /// matches, while "1" and "1.2.3.4.5" do not.
    /// </summary>
    private static readonly Regex VersionValue = new(@"^v?\d+(\.\d+){1,3}([-+][0-9A-Za-z.\-]+)?$");
}
