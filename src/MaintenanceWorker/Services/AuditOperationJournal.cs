/*
 * Keeps a durable write-ahead journal for audit changes: Begin appends an "intent" record to an
 * append-only JSON-lines file before a change, and End appends a matching completion once the
 * change is checked, so a crash leaves an open intent to reconcile. Open intents live in memory
 * keyed by operation id, and a per-path state map is rewritten as a separate recovery snapshot
 * file after each update. Load replays the journal once into the same maps. A load or append
 * failure flips the journal to unhealthy, after which Begin and End refuse to run.
 */
using System.Text.Json;

namespace MaintenanceWorker.Services;

// Trajna namjera prije promjene i potvrda nakon provjere za AuditObjectSecurity.
internal sealed class AuditOperationJournal
{
    /// <summary>
    /// Message of the failure that made the journal unhealthy; set only by Fail and never cleared.
    /// </summary>
    internal string? Error { get; private set; }
    /// <summary>
    /// Last snapshot-write error; cleared whenever the recovery file is written, so a non-null
    /// value means the snapshot on disk may be stale.
    /// </summary>
    internal string? ProjectionError { get; private set; }
    /// <summary>
    /// Once false it stays false for this instance, and Begin and End then throw.
    /// </summary>
    internal bool Healthy { get; private set; } = true;
    /// <summary>
    /// Returns a copy, so callers can iterate while End removes entries.
    /// </summary>
    internal Entry[] Pending
        => _pending.Values.ToArray();
    internal string[] Roots => _roots.ToArray();

    private readonly string _baseDir;
    /// <summary>
    /// Open intents keyed by operation id: added on an intent, removed on its completion.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _pending = [];
    /// <summary>
    /// Roots of every intent seen, including completed ones; nothing is ever removed.
    /// </summary>
    private readonly HashSet<string> _roots = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest state per path, compared case-insensitively, as written to the recovery file.
    /// </summary>
    private readonly Dictionary<string, State> _states =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _loaded;

    internal AuditOperationJournal(string baseDirectory)
    {
        _baseDir = baseDirectory;
    }

    /// <summary>
    /// True while any open intent targets the path, compared case-insensitively; Begin uses it to
    /// allow one unresolved operation per object.
    /// </summary>
    internal bool IsBlocked(string path)
        => _pending.Values.Any(e => string.Equals(
            e.Change!.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Steps run in order: validate, append to disk, then update memory, so a failed append (which
    /// also marks the journal unhealthy) leaves no pending entry without a record on disk.
    /// </summary>
    internal Guid Begin(
        string root,
        AuditObjectSecurity.Change change,
        long? cause)
    {
        RequireHealthy();
        if (IsBlocked(change.Path))
        {
            throw new IOException(
                "Postoji nerazrijesena operacija za ovaj objekt.");
        }
        var entry = new Entry(
            2, Guid.NewGuid(), "intent", DateTime.UtcNow, root, change, cause);
        ValidateIntent(entry);
        Write(entry);
        _roots.Add(root);
        _pending.Add(entry.OperationId, entry);
        SetState(change.Path, "RecoveryPending",
            "Trajna namjera; promjena jos nije potvrdjena.",
            entry.OperationId);
        // A snapshot failure here is recorded in ProjectionError but does not fail the call.
        SaveState();
        return entry.OperationId;
    }

    /// <summary>
    /// The completion is written before the intent leaves _pending, so a failed write keeps the
    /// operation open and the path blocked.
    /// </summary>
    internal void End(Guid operationId, string kind, string descriptor)
    {
        RequireHealthy();
        if (!_pending.TryGetValue(operationId, out var intent))
        {
            throw new InvalidDataException("Nepoznata audit operacija.");
        }
        var end = new Entry(
            2, operationId, kind, DateTime.UtcNow, Descriptor: descriptor);
        ValidateEnd(end, intent);
        Write(end);
        _pending.Remove(operationId);
        EndState(intent, end);
        SaveState();
    }

    /// <summary>
    /// Records an observed state without touching the journal, and works even when unhealthy. An
    /// identical repeat is skipped to avoid rewriting the snapshot, and a null objectId keeps the
    /// one already stored.
    /// </summary>
    internal void Observe(
        string path, string state, string detail,
        Guid? operationId = null, string? objectId = null)
    {
        if (_states.TryGetValue(path, out var current)
            && current.StateName == state
            && current.Detail == detail
            && current.OperationId == operationId
            && (objectId is null || current.ObjectId == objectId)) return;
        SetState(path, state,
            detail, operationId, objectId: objectId ?? current?.ObjectId);
        SaveState();
    }

    internal string? ObjectIdOf(string path)
        => _states.TryGetValue(path, out var state) ? state.ObjectId : null;
    internal string? StateOf(string path)
        => _states.TryGetValue(path, out var state) ? state.StateName : null;
    internal string? DetailOf(string path)
        => _states.TryGetValue(path, out var state) ? state.Detail : null;

    /// <summary>
    /// True when the path has no state, isn't RecoveryPending, or was marked pending by Load; only
    /// an intent opened by Begin in this process, whose detail differs, yields false.
    /// </summary>
    internal bool NeedsReconcile(string path)
        => !_states.TryGetValue(path, out var state)
            || state.StateName != "RecoveryPending"
            || state.Detail == LoadPendingDetail;

    /// <summary>
    /// Marks intents replayed from disk, which NeedsReconcile tells apart from ones opened in this
    /// run.
    /// </summary>
    private const string LoadPendingDetail =
        "Nedovrsena namjera; jos nije provjerena.";

    internal void Load()
    {
        // _loaded is set before the work, so a failed load is not retried and the journal stays
        // unhealthy.
        if (_loaded) return;
        _loaded = true;
        try
        {
            var old = Path.Combine(_baseDir, "audit-promjene.jsonl");
            // A non-empty journal under the older file name blocks loading.
            if (File.Exists(old) && new FileInfo(old).Length != 0)
            {
                throw new InvalidDataException(
                    "Stari journal nema potvrde operacija; potreban rucni pregled.");
            }
            var file = Path.Combine(_baseDir, "audit-operacije.jsonl");
            if (File.Exists(file))
            {
                // The limit is 256 MiB, 268,435,456 bytes.
                if (new FileInfo(file).Length > 256L * 1024 * 1024)
                {
                    throw new InvalidDataException(
                        "Journal prevelik za automatski oporavak; potreban rucni pregled.");
                }
                var text = File.ReadAllText(file);
                // Write ends every record with '\n', so text without a trailing newline means the
                // last append was cut off; it is refused rather than repaired.
                if (text.Length > 0 && !text.EndsWith('\n'))
                {
                    throw new InvalidDataException(
                        "Nedovrsen zadnji zapis journala; bez automatskog dopisivanja.");
                }
                var seen = new HashSet<Guid>();
                // Blank lines are dropped; each remaining line is one JSON record.
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var entry = JsonSerializer.Deserialize<Entry>(line)
                        ?? throw new InvalidDataException("Prazan zapis journala.");
                    // Timestamps must come back as UTC, as DateTime.UtcNow values written by Write
                    // do.
                    if (entry.Version != 2 || entry.OperationId == Guid.Empty
                        || entry.Utc.Kind != DateTimeKind.Utc)
                    {
                        throw new InvalidDataException(
                            "Nepoznat format audit operacije.");
                    }
                    if (entry.Kind == "intent")
                    {
                        // seen outlives _pending, so an id reused after its completion is caught
                        // too.
                        if (!seen.Add(entry.OperationId))
                        {
                            throw new InvalidDataException(
                                "Duplicirana audit operacija.");
                        }
                        ValidateIntent(entry);
                        _roots.Add(entry.Root!);
                        _pending.Add(entry.OperationId, entry);
                        SetState(entry.Change!.Path, "RecoveryPending",
                            LoadPendingDetail,
                            entry.OperationId);
                    }
                    else
                    {
                        // A completion must match an intent still open at that point, so a second
                        // completion for the same id fails as well.
                        if (!_pending.TryGetValue(
                            entry.OperationId, out var intent))
                        {
                            throw new InvalidDataException(
                                "Potvrda bez otvorene namjere.");
                        }
                        ValidateEnd(entry, intent);
                        _pending.Remove(entry.OperationId);
                        EndState(intent, entry);
                    }
                }
            }
            // The replayed state is written out even when no journal file exists.
            SaveState();
        }
        catch (Exception ex)
        {
            // Any load error marks the journal unhealthy; the snapshot write is best effort so the
            // recovery file can show Healthy false and the Error.
            Fail(ex);
            try { SaveState(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// "not-applied" becomes state Neprimijenjeno and any other accepted kind Supported; the
    /// timestamp comes from the completion record and the object id from the intent.
    /// </summary>
    private void EndState(Entry intent, Entry end)
    {
        SetState(
            intent.Change!.Path,
            end.Kind == "not-applied" ? "Neprimijenjeno" : "Supported",
            end.Kind == "not-applied"
                ? "Stara namjera nije primijenjena; slijedeca obnova ide iz svjezeg deskriptora."
                : "Audit potvrden u trenutku provjere; incidentni alarm ostaje.",
            end.OperationId,
            end.Utc, intent.Change.ObjectId);
    }

    /// <summary>
    /// The target must be the root itself or a direct child: with root C:\Data, C:\Data\a.txt
    /// passes but C:\Data\sub\a.txt fails. Since &amp;&amp; binds tighter than ||, that last clause
    /// fails only when both comparisons fail.
    /// </summary>
    private static void ValidateIntent(Entry entry)
    {
        if (entry.Change is null || entry.Root is null ||
            !Path.IsPathFullyQualified(entry.Root) ||
            !Path.IsPathFullyQualified(entry.Change.Path) ||
            !entry.Change.Path.Equals(entry.Root,
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                Path.GetDirectoryName(entry.Change.Path), entry.Root,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Nepoznat opseg audit namjere.");
        }
        AuditObjectSecurity.ValidateChange(entry.Change);
    }

    /// <summary>
    /// Checks only the kind and presence of a descriptor here, then passes the intent's change,
    /// kind and descriptor to AuditObjectSecurity.ValidateCompletion.
    /// </summary>
    private static void ValidateEnd(Entry entry, Entry intent)
    {
        if (entry.Kind is not "verified" and not "recovered-verified"
            and not "not-applied" || entry.Descriptor is null)
        {
            throw new InvalidDataException(
                "Nepoznata potvrda audit operacije.");
        }
        AuditObjectSecurity.ValidateCompletion(
            intent.Change!, entry.Kind, entry.Descriptor);
    }

    private void SetState(
        string path, string state, string detail,
        Guid? operationId, DateTime? utc = null,
        string? objectId = null)
        => _states[path] = new State(
            path, state, detail, operationId,
            utc ?? DateTime.UtcNow, objectId);

    /// <summary>
    /// Appends one JSON record plus newline with write-through and a flush to disk, so the record
    /// is on disk before the caller goes on; any failure marks the journal unhealthy and is
    /// rethrown.
    /// </summary>
    private void Write(Entry entry)
    {
        try
        {
            using var stream = new FileStream(
                Path.Combine(_baseDir, "audit-operacije.jsonl"),
                FileMode.Append, FileAccess.Write, FileShare.Read,
                bufferSize: 4096, FileOptions.WriteThrough);
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(entry));
            stream.WriteByte((byte)'\n');
            stream.Flush(flushToDisk: true);
        }
        catch (Exception ex)
        {
            Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so a partial write affects only the .tmp
    /// file. Up to five attempts with 50 ms pauses; after the fifth failure the message stays in
    /// ProjectionError and nothing is thrown.
    /// </summary>
    private void SaveState()
    {
        var file = Path.Combine(_baseDir, "audit-oporavak.json");
        for (var tries = 1;; tries++)
        {
            try
            {
                using (var stream = new FileStream(
                    file + ".tmp", FileMode.Create, FileAccess.Write,
                    FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(stream, new
                    {
                        Healthy, Error, ProjectionError,
                        Pending = _pending.Count,
                        States = _states.Values
                    });
                    stream.Flush(true);
                }
                File.Move(file + ".tmp", file, overwrite: true);
                ProjectionError = null;
            }
            catch (Exception ex) when (tries < 5)
            {
                try { Thread.Sleep(50); } catch { }
                ProjectionError = ex.Message;
                continue;
            }
            catch (Exception ex)
            {
                ProjectionError = ex.Message;
            }
            break;
        }
    }

    private void Fail(Exception ex)
    {
        Healthy = false;
        Error = ex.Message;
    }

    private void RequireHealthy()
    {
        if (!Healthy)
        {
            throw new IOException(
                "Audit journal blokiran: " + Error);
        }
    }

    /// <summary>
    /// Version is 2; intents carry Root, Change and SourceRecordId (the cause given to Begin), and
    /// completions carry Descriptor.
    /// </summary>
    internal sealed record Entry(
        int Version, Guid OperationId, string Kind, DateTime Utc,
        string? Root = null, AuditObjectSecurity.Change? Change = null,
        long? SourceRecordId = null, string? Descriptor = null);
    internal sealed record State(
        string Path, string StateName, string? Detail,
        Guid? OperationId, DateTime Utc, string? ObjectId = null);
}
