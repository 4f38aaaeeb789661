/*
 * Keeps a capped history of text entries in one SQLite table on disk, behind a single shared
 * connection. Every read and write takes the same lock, because a SQLite connection is not meant
 * for concurrent use. Each mutating call raises Changed once that lock is released. Add inserts a
 * row and trims the table to the newest rows by time, then id; Recent reads newest-first with an
 * optional escaped text search; Latest scans those results.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace LorraVia.Storage;

/// macOS's GRDB history against the same schema on the same file. One text per entry, no edit
/// trail; the ledger and the dashboard read this table.
public sealed record HistoryEntry(
    long Id,
    DateTimeOffset At,
    HistoryKind Kind,
    string Text,
    string? Source,
    string? App,
    string? Outcome,
    int DurationMs,
    string? Error);

public sealed class HistoryStore : IDisposable
{
    /// <summary>
    /// Default cap for Add's pruning and the window Latest scans, so rows older than the newest
    /// 1000 are invisible to Latest.
    /// </summary>
    public const int DefaultLimit = 1000;

    /// <summary>
    /// Guards _db; Exec does not lock, so its callers must hold this gate or run in the
    /// constructor.
    /// </summary>
    private readonly object _gate = new();
    private readonly SqliteConnection _db;

    /// <summary>
    /// Raised on the calling thread after Add, SetOutcome, Delete and Clear, outside the lock, so
    /// other threads are not blocked while handlers run.
    /// </summary>
    public event Action? Changed;

    public HistoryStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off so disposing the connection releases the file rather than parking it in a
        // pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        Exec("PRAGMA journal_mode=WAL;");
        // at holds Unix milliseconds in UTC; the descending index serves the newest-first ordering
        // used by Recent and by the prune.
        Exec("""
            CREATE TABLE IF NOT EXISTS history (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              at INTEGER NOT NULL,
              kind TEXT NOT NULL,
              text TEXT NOT NULL,
              source TEXT,
              app TEXT,
              outcome TEXT,
              duration_ms INTEGER NOT NULL DEFAULT 0,
              error TEXT
            );
            CREATE INDEX IF NOT EXISTS history_at ON history(at DESC);
            """);
    }

    public long Add(HistoryKind kind, string text, string? source = null, string? app = null,
        string? outcome = null, int durationMs = 0, string? error = null, int keep = DefaultLimit)
    {
        long id;
        lock (_gate)
        {
            using var insert = _db.CreateCommand();
            insert.CommandText = """
                INSERT INTO history(at, kind, text, source, app, outcome, duration_ms, error)
                VALUES ($at, $kind, $text, $source, $app, $outcome, $duration, $error);
                SELECT last_insert_rowid();
                """;
            insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Stored as the lowercased enum name, e.g. Dictation becomes "dictation"; Recent
            // parses it back case-insensitively.
            insert.Parameters.AddWithValue("$kind", kind.ToString().ToLowerInvariant());
            insert.Parameters.AddWithValue("$text", text);
            insert.Parameters.AddWithValue("$source", (object?)source ?? DBNull.Value);
            insert.Parameters.AddWithValue("$app", (object?)app ?? DBNull.Value);
            insert.Parameters.AddWithValue("$outcome", (object?)outcome ?? DBNull.Value);
            insert.Parameters.AddWithValue("$duration", durationMs);
            insert.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
            // The trailing SELECT returns the rowid of this insert as a 64-bit integer.
            id = (long)insert.ExecuteScalar()!;
            // A keep of zero or less skips pruning entirely.
            if (keep > 0)
            {
                using var prune = _db.CreateCommand();
                // Ties on at are broken by id, so entries written in the same millisecond are
                // trimmed oldest-id first; with keep 1000 and 1001 rows, only the single oldest
                // row goes.
                prune.CommandText = "DELETE FROM history WHERE id NOT IN (SELECT id FROM history ORDER BY at DESC, id DESC LIMIT $keep);";
                prune.Parameters.AddWithValue("$keep", keep);
                prune.ExecuteNonQuery();
            }
        }
        Changed?.Invoke();
        return id;
    }

    public void SetOutcome(long id, string outcome)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // An unknown id updates no row, yet Changed still fires.
            cmd.CommandText = "UPDATE history SET outcome = $o WHERE id = $id;";
            cmd.Parameters.AddWithValue("$o", outcome);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<HistoryEntry> Recent(int limit = 200, string? search = null)
    {
        var rows = new List<HistoryEntry>();
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // A whitespace-only search counts as no search; LIKE matches text or source,
            // case-insensitively for ASCII letters.
            cmd.CommandText = string.IsNullOrWhiteSpace(search)
                ? "SELECT id, at, kind, text, source, app, outcome, duration_ms, error FROM history ORDER BY at DESC, id DESC LIMIT $limit;"
                : "SELECT id, at, kind, text, source, app, outcome, duration_ms, error FROM history WHERE text LIKE $q ESCAPE '\\' OR source LIKE $q ESCAPE '\\' ORDER BY at DESC, id DESC LIMIT $limit;";
            cmd.Parameters.AddWithValue("$limit", limit);
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Backslash is escaped first so the escapes added for % and _ are not doubled:
                // 50%_off becomes %50\%\_off%, matching those characters literally anywhere in the
                // field.
                cmd.Parameters.AddWithValue("$q", "%" + search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            }
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // An unrecognized kind string falls back to Dictation instead of failing the read;
                // NULL columns map to null.
                rows.Add(new HistoryEntry(
                    reader.GetInt64(0),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                    Enum.TryParse<HistoryKind>(reader.GetString(2), true, out var kind) ? kind : HistoryKind.Dictation,
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.GetInt32(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8)));
            }
        }
        return rows;
    }

    public HistoryEntry? Latest(HistoryKind? kind = null)
    {
        // Returns the first of the newest rows whose kind matches (any kind when null) and whose
        // text is non-empty, or null when none does.
        foreach (var entry in Recent(DefaultLimit))
        {
            if (kind is not null && entry.Kind != kind)
            {
                continue;
            }
            if (!string.IsNullOrEmpty(entry.Text))
            {
                return entry;
            }
        }
        return null;
    }

    public void Delete(long id)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "DELETE FROM history WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            // VACUUM rewrites the database file so the space freed by the delete is given back.
            Exec("DELETE FROM history;");
            Exec("VACUUM;");
        }
        Changed?.Invoke();
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Taking the gate makes disposal wait for any command already running on the connection.
        lock (_gate)
        {
            _db.Dispose();
        }
    }
}
