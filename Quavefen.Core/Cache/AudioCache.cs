/*
 * Stores float audio clips on disk under their key hash, with a SQLite table holding each clip's
 * metadata, encoded size, recency and hit count. Put encodes samples to 16-bit PCM, writes the
 * file, upserts the row, then calls EnforceLimit, which evicts the least recently used rows and
 * files. TryGet reads the row, then the file, then refreshes recency. The invalidation methods and
 * Clear select matching hashes and pass each to Remove, which drops both row and file. Hit and
 * miss counts live only in memory and are reported by Stats.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Quavefen.Core.Cache;

/// <summary>
/// The disk cache: a SQLite index (entries table keyed by <see cref="AudioCacheKey.Hash"/>) over
/// per-entry audio files in a small Pcm16 container.
///
/// Write discipline: file first (atomically via tmp + rename), index row second. Lookup reads the
/// file and treats a missing file as a miss, dropping its index row. Thread-safe: a coarse lock
/// serializes every database operation.
/// </summary>
public sealed class AudioCache : IAudioLookup, System.IDisposable
{
    /// <summary>
    /// Root folder: index.db sits here, and clip files go into subfolders named by the first two
    /// hash characters.
    /// </summary>
    readonly string _dir;
    readonly SqliteConnection _db;
    /// <summary>
    /// Counters for the life of this instance, changed only inside TryGet under _gate and never
    /// persisted.
    /// </summary>
    long _hits, _misses;

    /// <summary>Tag naming this lookup tier.</summary>
    public string Name => "cache";

    /// <summary>
    /// Budget compared with the sum of the bytes column, which counts clip files only, not
    /// index.db. A new value takes effect on the next EnforceLimit.
    /// </summary>
    public long MaxBytes { get; set; }

    /// <summary>
    /// Guards the single connection and the counters. Remove and TotalBytes take no lock, so their
    /// callers must already hold it.
    /// </summary>
    readonly object _gate = new();

    /// <summary>
    /// The default is 1024^3 bytes (1 GiB).
    /// </summary>
    public AudioCache(string directory, long maxBytes = 1_073_741_824L)
    {
        _dir = directory;
        MaxBytes = maxBytes;
        Directory.CreateDirectory(_dir);
        _db = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = Path.Combine(_dir, "index.db"), Pooling = false }.ToString());
        _db.Open();
        // WAL journaling with synchronous=NORMAL cuts per-commit syncs for the frequent small
        // updates made by TryGet and Put.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        // created and last_used are Unix milliseconds. ix_lru serves eviction order, and ix_game
        // and ix_char serve the game and character invalidation queries.
        Exec("""
             CREATE TABLE IF NOT EXISTS entries (
               hash TEXT PRIMARY KEY, game TEXT NOT NULL, character TEXT NOT NULL, voice TEXT NOT NULL, model TEXT NOT NULL,
               language TEXT NOT NULL, text TEXT NOT NULL, bytes INTEGER NOT NULL, duration_ms INTEGER NOT NULL,
               sample_rate INTEGER NOT NULL, origin TEXT NOT NULL, created INTEGER NOT NULL, last_used INTEGER NOT NULL, hits INTEGER NOT NULL DEFAULT 0);
             CREATE INDEX IF NOT EXISTS ix_game ON entries(game);
             CREATE INDEX IF NOT EXISTS ix_lru ON entries(last_used);
             CREATE INDEX IF NOT EXISTS ix_char ON entries(game, character);
             """);
    }

    void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// For hash "ab12…" this gives dir/ab/ab12….vxa. The range hash[..2] throws if the hash is
    /// shorter than two characters.
    /// </summary>
    string FileFor(string hash) => Path.Combine(_dir, hash[..2], hash + ".vxa");

    public CachedAudio? TryGet(AudioCacheKey key)
    {
        var hash = key.Hash;
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT sample_rate, origin FROM entries WHERE hash = $h";
            cmd.Parameters.AddWithValue("$h", hash);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) { _misses++; return null; }
            var rate = reader.GetInt32(0);
            var origin = reader.GetString(1);
            reader.Close();
            // The file is read while the lock is held, so disk reads are serialized with every
            // database call.
            var samples = ReadFile(FileFor(hash));
            if (samples is null) { Remove(hash); _misses++; return null; } // index row without file: drop it
            using var touch = _db.CreateCommand();
            // Only a real hit refreshes last_used, so clips that are read often move to the back
            // of the eviction order.
            touch.CommandText = "UPDATE entries SET last_used = $t, hits = hits + 1 WHERE hash = $h";
            touch.Parameters.AddWithValue("$t", System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            touch.Parameters.AddWithValue("$h", hash);
            touch.ExecuteNonQuery();
            _hits++;
            return new CachedAudio(samples, rate, origin);
        }
    }

    /// <summary>Bulk existence check: which of the given hashes have index rows. Chunked IN() queries.</summary>
    public HashSet<string> Existing(IReadOnlyList<string> hashes)
    {
        var found = new HashSet<string>();
        lock (_gate)
        {
            // Hashes go in batches of 500 parameters per statement. For 1200 hashes that is 0–499,
            // 500–999 and 1000–1199. An empty list runs no query, and duplicates collapse in the
            // set.
            for (var i = 0; i < hashes.Count; i += 500)
            {
                var chunk = hashes.Skip(i).Take(500).ToList();
                using var cmd = _db.CreateCommand();
                cmd.CommandText = "SELECT hash FROM entries WHERE hash IN (" +
                    string.Join(",", chunk.Select((_, n) => "$h" + n)) + ")";
                for (var n = 0; n < chunk.Count; n++) cmd.Parameters.AddWithValue("$h" + n, chunk[n]);
                using var r = cmd.ExecuteReader();
                while (r.Read()) found.Add(r.GetString(0));
            }
        }
        return found;
    }

    public void Put(AudioCacheKey key, ReadOnlySpan<float> samples, int sampleRate, string origin = "generated")
    {
        // An empty clip writes neither a file nor a row.
        if (samples.Length == 0) return;
        var hash = key.Hash;
        var file = FileFor(hash);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        byte[] bytes = Encode(samples, sampleRate);
        var tmp = file + ".tmp";
        // The file is written before the row. If the process stops between the two steps, it
        // leaves a file with no row, which lookups never find, rather than a row with no file.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, file, overwrite: true);
        // Taken before the lock. It becomes both created and last_used.
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // A repeated Put for the same hash replaces the row, which resets created and sets
            // hits back to 0.
            cmd.CommandText = """
                INSERT OR REPLACE INTO entries(hash, game, character, voice, model, language, text, bytes, duration_ms, sample_rate, origin, created, last_used, hits)
                VALUES ($h, $g, $c, $v, $m, $l, $t, $b, $d, $r, $o, $n, $n, 0)
                """;
            cmd.Parameters.AddWithValue("$h", hash);
            cmd.Parameters.AddWithValue("$g", key.GameId);
            cmd.Parameters.AddWithValue("$c", key.CharacterId);
            cmd.Parameters.AddWithValue("$v", key.VoiceFingerprint);
            cmd.Parameters.AddWithValue("$m", key.ModelKey);
            cmd.Parameters.AddWithValue("$l", key.Language);
            cmd.Parameters.AddWithValue("$t", key.NormalizedText);
            // Encoded length is 12 + 2 × sample count, so 48000 samples give 96012 bytes.
            cmd.Parameters.AddWithValue("$b", bytes.Length);
            // 1000L keeps the product in long arithmetic. 33075 samples at 22050 Hz give 33075000
            // / 22050 = 1500 ms, with any remainder truncated.
            cmd.Parameters.AddWithValue("$d", samples.Length * 1000L / sampleRate);
            cmd.Parameters.AddWithValue("$r", sampleRate);
            cmd.Parameters.AddWithValue("$o", origin);
            cmd.Parameters.AddWithValue("$n", now);
            cmd.ExecuteNonQuery();
        }
        // Runs after the lock is released and then takes it again.
        EnforceLimit();
    }

    /// <summary>LRU eviction down to 90% of the limit. Called after writes; cheap when under limit.</summary>
    public int EnforceLimit()
    {
        var removed = 0;
        lock (_gate)
        {
            var total = TotalBytes();
            if (total <= MaxBytes) return 0;
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT hash, bytes FROM entries ORDER BY last_used ASC";
            var victims = new List<string>();
            using (var r = cmd.ExecuteReader())
                while (total > MaxBytes * 0.9 && r.Read()) { victims.Add(r.GetString(0)); total -= r.GetInt64(1); }
            foreach (var h in victims) { Remove(h); removed++; }
        }
        return removed;
    }

    long TotalBytes()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(bytes), 0) FROM entries";
        // COALESCE turns an empty table's NULL sum into 0.
        return System.Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Deletes the row before the file. An IOException on delete is swallowed, which leaves a file
    /// with no row.
    /// </summary>
    void Remove(string hash)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM entries WHERE hash = $h";
        cmd.Parameters.AddWithValue("$h", hash);
        cmd.ExecuteNonQuery();
        try { File.Delete(FileFor(hash)); } catch (IOException) { }
    }

    /// <summary>Management features: per-character and per-game invalidation.</summary>
    public int InvalidateCharacter(string gameId, string characterId) =>
        DeleteWhere("game = $g AND character = $c", ("$g", gameId), ("$c", characterId));

    public int InvalidateGame(string gameId) => DeleteWhere("game = $g", ("$g", gameId));

    /// <summary>
    /// "1 = 1" matches every row, so Clear goes through Remove and deletes each file too.
    /// </summary>
    public int Clear() => DeleteWhere("1 = 1");

    int DeleteWhere(string where, params (string, object)[] args)
    {
        List<string> hashes;
        lock (_gate)
        {
            using (var cmd = _db.CreateCommand())
            {
                // The where text is joined into the SQL as given, while its values are bound from
                // args. Every caller shown passes fixed text.
                cmd.CommandText = "SELECT hash FROM entries WHERE " + where;
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                hashes = new List<string>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) hashes.Add(r.GetString(0));
            }
            foreach (var h in hashes) Remove(h);
        }
        // Returns how many rows matched, which is also how many Remove calls were made.
        return hashes.Count;
    }

    public CacheStats Stats(string? gameId = null)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = gameId == null
                ? "SELECT COUNT(*), COALESCE(SUM(bytes),0) FROM entries"
                : "SELECT COUNT(*), COALESCE(SUM(bytes),0) FROM entries WHERE game = $g";
            if (gameId != null) cmd.Parameters.AddWithValue("$g", gameId);
            using var r = cmd.ExecuteReader();
            r.Read();
            // The aggregate always yields one row. The hit and miss counts cover all games even
            // when gameId filters the row counts.
            return new CacheStats(r.GetInt64(0), r.GetInt64(1), _hits, _misses);
        }
    }

    public Dictionary<string, (long Entries, long Bytes)> StatsByGame()
    {
        var result = new Dictionary<string, (long, long)>();
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Each group has at least one row, so SUM is never NULL here.
            cmd.CommandText = "SELECT game, COUNT(*), SUM(bytes) FROM entries GROUP BY game";
            using var r = cmd.ExecuteReader();
            while (r.Read()) result[r.GetString(0)] = (r.GetInt64(1), r.GetInt64(2));
        }
        return result;
    }

    // ---- audio file format ----

    static byte[] Encode(ReadOnlySpan<float> s, int rate)
    {
        // 12-byte header (magic, rate, sample count) followed by 2 bytes per sample.
        var buffer = new byte[12 + s.Length * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, 0x3141_5856); // "VXA1"
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), rate);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), s.Length);
        for (var i = 0; i < s.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(12 + i * 2),
                (short)Math.Clamp(MathF.Round(s[i] * 32767f), short.MinValue, short.MaxValue));
        return buffer;
    }

    static float[]? ReadFile(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x3141_5856) return null; // "VXA1"
            // The rate stored at offset 4 is not read here. TryGet takes the rate from the index
            // row instead.
            var count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
            // A negative count, or more samples than the file holds, yields null, which TryGet
            // treats as a miss.
            if (count < 0 || 12 + count * 2 > bytes.Length) return null;
            var samples = new float[count];
            for (var i = 0; i < count; i++)
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(12 + i * 2)) / 32768f;
            return samples;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Dispose()
    {
        // Taking the lock makes disposal wait for any database call already in progress.
        lock (_gate) _db.Dispose();
    }
}
