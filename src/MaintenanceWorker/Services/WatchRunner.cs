/*
 * Turns the configured watch entries into live monitors and runs their actions when events arrive.
 * ApplyConfig groups entries by root (a directory path or a service name) in _byRoot. It binds
 * local directories to FileTracker, UNC shares to PollTracker and services to ServiceWatcher, all
 * three of which report to OnTrigger. OnTrigger filters by event kind and file-name wildcard,
 * honours latches, and drops repeats inside 3 seconds. Entries that wait for a free file go to
 * _pending, which the 2-second timer drains in FreeTick. Every fifth tick, EnsureWatchers binds
 * roots that were missing and fires the availability channel. Manual commands (reset, panic,
 * simulate, mail test, cancel) forward to ActionRunner. No tracker exists until ApplyConfig has
 * run.
 */
using System.IO.Enumeration;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

public sealed class WatchRunner : IDisposable
{
    private readonly WorkerLog _log;
    private readonly ActionRunner _actions;
    /// <summary>
    /// Created in the constructor with a 2-second period, so FreeTick runs from the start, even
    /// before any configuration is applied.
    /// </summary>
    private readonly System.Threading.Timer _freeTimer;
    private FileTracker? _fileTracker;
    private PollTracker? _pollTracker;
    private ServiceWatcher? _svcWatcher;
    /// <summary>
    /// Counts FreeTick calls; every fifth call runs EnsureWatchers, so missing roots are rechecked
    /// about every 10 seconds (5 × 2 s).
    /// </summary>
    private int _tickNo;
    /// <summary>
    /// A repeat for the same entry and path is dropped inside this window. Example: events at t=0
    /// s, 2 s and 3.5 s fire at 0 s and at 3.5 s.
    /// </summary>
    private static readonly TimeSpan ActionDebounce = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FreePoll = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A deferred fire is released after 30 minutes even if the file is still locked.
    /// </summary>
    private static readonly TimeSpan FreeMaxWait = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Length of the window after a mount intent during which "dostupan"/"nedostupan" fires are
    /// suppressed.
    /// </summary>
    private static readonly TimeSpan AvailSuppress = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Pairs an entry with the file-name wildcard tested in OnTrigger; service entries always use
    /// "*".
    /// </summary>
    private sealed class Bound { public required WatchEntry Entry; public required string Match; }
    /// <summary>
    /// Key is a full directory path or a service name, compared case-insensitively; several entries
    /// may share one root and are all checked on each event.
    /// </summary>
    private readonly Dictionary<string, List<Bound>> _byRoot = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rebuilt on every ApplyConfig and keyed by entry name, so entries with the same name share
    /// the status object created last.
    /// </summary>
    private readonly Dictionary<string, EntryStatus> _status = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key "name|path" maps to the UTC time of the last fire or muted log line; used for debouncing
    /// and guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// FirstSeen is set when the fire is first deferred and is not refreshed by later events, so
    /// FreeMaxWait counts from the first observation.
    /// </summary>
    private sealed class PendingFire { public required WatchEntry Entry; public required string Path; public DateTime FirstSeen = DateTime.UtcNow; }
    private readonly Dictionary<string, PendingFire> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pendLock = new();
    // Još nedostupne staze — ponovno ispitivanje u timeru dok se ne pojave
    private readonly Dictionary<string, WatchEntry> _missing = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _missLock = new();
    // ApplyConfig (nit motora) i EnsureWatchers (timer) oba mijenjaju _byRoot
    private readonly Lock _bindLock = new();
    /// <summary>
    /// Replaced wholesale by ApplyConfig; ResetEntry, Simulate and Panic look entries up here by
    /// name.
    /// </summary>
    private List<WatchEntry> _entries = new();
    // Prigušenje okidanja dostupnosti nakon mount intenta
    private DateTime _suppressAvailUntil = DateTime.MinValue;

    public WatchRunner(WorkerLog log)
    {
        _log = log;
        _actions = new ActionRunner(log);
        // Each mount intent moves the end of the suppression window to 3 minutes from now, so
        // repeated intents extend it.
        _actions.OnMountIntent = () => _suppressAvailUntil = DateTime.UtcNow + AvailSuppress;
        _freeTimer = new System.Threading.Timer(FreeTick, null, FreePoll, FreePoll);
    }

    public void ApplyConfig(WorkerConfig cfg)
    {
        // The bind lock is held for the whole rebuild, so the timer's EnsureWatchers never walks
        // _byRoot or _missing while they are half rebuilt.
        using var bind = _bindLock.EnterScope();
        _fileTracker?.Dispose();
        _pollTracker?.Dispose();
        _svcWatcher?.Dispose();
        _byRoot.Clear();
        _status.Clear();
        lock (_missLock) _missing.Clear();
        lock (_pendLock) _pending.Clear();
        // A missing Watch list becomes empty, yet the action configuration below is still applied.
        _entries = cfg.Watch ?? [];
        _actions.SetConfig(cfg);   // smtp, planovi, sync programi, diskovi — i bez nadzora valja postaviti
        // Statuses are created first, so the restore below only brings back state for names that
        // are still configured; saved state for removed entries is dropped.
        foreach (var e in _entries)
            _status[e.Name] = new EntryStatus { Name = e.Name };
        // Zasun preživljava restart workera; state.json ga daje, config je autoritet za ostalo
        var prev = new StatusStore(AppContext.BaseDirectory).Read();
        if (prev != null)
            foreach (var e in prev.Entries)
                if (_status.TryGetValue(e.Name, out var s))
                {
                    s.Latched = e.Latched;
                    s.LastFile = e.LastFile;
                    s.LastTrigger = e.LastTrigger;
                    if (e.Latched) _log.Add($"NADZOR '{e.Name}': zasun vraćen iz state.json");
                }
        // Fresh trackers on every apply, all wired to OnTrigger; the previous ones were disposed
        // above.
        _fileTracker = new FileTracker(m => _log.Add(m));
        _fileTracker.Triggered += OnTrigger;
        _pollTracker = new PollTracker(m => _log.Add(m));
        _pollTracker.Triggered += OnTrigger;
        _svcWatcher = new ServiceWatcher(m => _log.Add(m));
        _svcWatcher.Triggered += OnTrigger;
        foreach (var e in _entries)
        {
            // Servis nema stazu — prati se stanje servisa (Stopped/Started)
            if (e.Type.Equals("servis", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(e.Service))
                    _log.Add($"NADZOR '{e.Name}': servis bez imena — preskačem");
                else
                {
                    // A service entry is keyed by the service name, with "*" as its wildcard, so
                    // every Stopped/Started event for that service passes the name filter.
                    if (!_byRoot.TryGetValue(e.Service, out var l)) _byRoot[e.Service] = l = [];
                    l.Add(new Bound { Entry = e, Match = "*" });
                    // Armed reflects whether ServiceWatcher accepted the service.
                    _status[e.Name].Armed = _svcWatcher.Track(e.Service);
                    _log.Add($"NADZOR '{e.Name}': servis {e.Service}");
                }
                continue;
            }
            // A "datoteka" entry names a single file; its parent directory is watched, and the
            // file name becomes the wildcard.
            var fileOnly = e.Type.Equals("datoteka", StringComparison.OrdinalIgnoreCase);
            var root = WatchRoot(e, fileOnly);
            if (root == null) { _log.Add($"NADZOR '{e.Name}': bez putanje — preskačem"); continue; }
            if (!Directory.Exists(root))
            {
                // I UNC direktorij može izostati pri startu (zamrznuti mount) — ispitivat ćemo u timeru
                lock (_missLock) _missing[e.Name] = e;
                _log.Add($"NADZOR '{e.Name}': '{root}' ne postoji — čeka dostupnost");
                continue;
            }
            BindEntry(e, root, fileOnly);
        }
    }

    private void BindEntry(WatchEntry e, string root, bool fileOnly)
    {
        // Example: Path "D:\in\data.csv" as a file entry gives root "D:\in" and match "data.csv";
        // a directory entry with no Match gets "*".
        var match = fileOnly ? Path.GetFileName(e.Path!.Trim()) : (string.IsNullOrEmpty(e.Match) ? "*" : e.Match);
        if (!_byRoot.TryGetValue(root, out var list)) _byRoot[root] = list = [];
        list.Add(new Bound { Entry = e, Match = match });
        // UNC paths (starting with two backslashes) go to PollTracker; all other paths go to
        // FileTracker.
        if (root.StartsWith("\\\\", StringComparison.Ordinal))
        {
            _pollTracker?.Track(root, match);
            _log.Add($"NADZOR '{e.Name}': poll {root} [{match}]");
        }
        else
        {
            // Subdirectories are included only for directory entries, not for single-file entries.
            _fileTracker?.Track(root, includeSubdirs: !fileOnly);
            _log.Add($"NADZOR '{e.Name}': fsw {root} [{match}]" + (fileOnly ? " (samo dir)" : ""));
        }
        _status[e.Name].Armed = true;
    }

    private static string? WatchRoot(WatchEntry e, bool fileOnly)
    {
        if (string.IsNullOrWhiteSpace(e.Path)) return null;
        var p = e.Path.Trim();
        // GetFullPath resolves a relative path against the process's current directory.
        if (!fileOnly) return Path.GetFullPath(p);
        // Datoteka: prati roditeljski direktorij, filtriraj na ime datoteke
        var dir = Path.GetDirectoryName(Path.GetFullPath(p));
        // Null when the full path has no parent, for example a drive root given as a file, and the
        // entry is then skipped as having no path.
        return string.IsNullOrEmpty(dir) ? null : dir;
    }

    /// <summary>
    /// These strings are compared case-insensitively with each entry's On list; any other kind
    /// counts as "promjena".
    /// </summary>
    private static string KindStr(WatchEventKind k) => k switch
    {
        WatchEventKind.Create => "novi",
        WatchEventKind.Delete => "obrisan",
        WatchEventKind.Rename => "preimenovan",
        WatchEventKind.Stopped => "ugašen",
        WatchEventKind.Started => "pokrenut",
        _ => "promjena",
    };

    private void OnTrigger(string root, string fullPath, WatchEventKind kind)
    {
        // Events for roots that are no longer in _byRoot, for example after a config change, are
        // ignored.
        if (!_byRoot.TryGetValue(root, out var entries)) return;
        var kindStr = KindStr(kind);
        foreach (var b in entries)
        {
            var e = b.Entry;
            // An empty On list accepts every event kind; otherwise the kind's string must appear
            // in it.
            if (e.On.Count > 0 && !e.On.Any(o => o.Equals(kindStr, StringComparison.OrdinalIgnoreCase))) continue;
            // Only the file name is matched, ignoring case, against a simple wildcard such as
            // "*.csv".
            if (!FileSystemName.MatchesSimpleExpression(b.Match, Path.GetFileName(fullPath), true)) continue;
            // Zasun: dok je ON, okidanje se gasi; gumb Poništi kreće proceduru
            if (_status.TryGetValue(e.Name, out var status) && status.Latched)
            {
                // Dok procedura Poništi teče, okidanja se samo bilježe kao prigušena
                if (status.Resetting)
                {
                    // The muted log line is also debounced on the same key, so a busy directory
                    // logs at most one line per 3 seconds per path.
                    var mutedKey = e.Name + "|" + fullPath;
                    var mutedNow = DateTime.UtcNow;
                    lock (_recent)
                        if (!_recent.TryGetValue(mutedKey, out var mutedLast) || mutedNow - mutedLast >= ActionDebounce)
                        {
                            _recent[mutedKey] = mutedNow;
                            _log.Add($"OKIDANJE prigušeno '{e.Name}': {fullPath} — oporavak u tijeku");
                        }
                }
                continue;
            }
            var key = e.Name + "|" + fullPath;
            var now = DateTime.UtcNow;
            lock (_recent)
            {
                // Within 3 seconds of the previous fire for this entry and path, the event is
                // skipped without touching the timestamp.
                if (_recent.TryGetValue(key, out var prev) && now - prev < ActionDebounce) continue;
                _recent[key] = now;
                // Clearing everything bounds memory; after that the debounce history starts empty.
                if (_recent.Count > 4096) _recent.Clear();
            }
            // Latching entries never wait, so a latch is set on the first event; other WaitForFree
            // entries defer while the file is locked.
            if (e.WaitForFree && !e.Latch && !IsFree(fullPath))
            {
                lock (_pendLock)
                {
                    if (!_pending.ContainsKey(key)) // prvo opažanje pobjeđuje
                    {
                        _pending[key] = new PendingFire { Entry = e, Path = fullPath };
                        _log.Add($"OKIDANJE odgođeno '{e.Name}': {fullPath} — čekam slobodan");
                    }
                }
                continue;
            }
            // Put slobodan (ili zasun — tada se ne čeka)
            if (e.WaitForFree) lock (_pendLock) _pending.Remove(key);
            _log.Add($"OKIDANJE '{e.Name}': {fullPath} ({kindStr})");
            // LastTrigger is local time, unlike the UTC times used for debouncing and waiting.
            if (_status.TryGetValue(e.Name, out var st)) { st.LastFile = fullPath; st.LastTrigger = DateTime.Now; }
            if (e.Latch)
            {
                // The latch is set before the actions run, so later events for this entry are
                // caught by the latch check above.
                if (status != null) status.Latched = true;
                _log.Add($"ZASUN '{e.Name}' postavljen — čeka poništenje");
            }
            _actions.Run(e, fullPath);
        }
    }

    // Slobodan = može se otvoriti s FileShare.None
    private static bool IsFree(string path)
    {
        // A sharing violation raises an IOException other than not-found, which means the file is
        // busy; a missing file, or a directory path that throws UnauthorizedAccessException,
        // counts as free.
        try { using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException) { return false; }
        catch { return true; } // nema datoteke (obrisana, dir) — nema na čemu biti zauzet
    }

    private void FreeTick(object? _)
    {
        List<PendingFire> ready = [];
        lock (_pendLock)
        {
            // A copy is iterated because ready items are removed from the dictionary inside the
            // loop.
            foreach (var kv in _pending.ToList())
            {
                var p = kv.Value;
                // A fire is released when the file is free or when more than 30 minutes have
                // passed since FirstSeen.
                if (!IsFree(p.Path) && DateTime.UtcNow - p.FirstSeen <= FreeMaxWait) continue;
                _pending.Remove(kv.Key);
                ready.Add(p);
            }
        }
        // Actions run outside _pendLock, so a slow action does not block OnTrigger from deferring
        // new fires.
        foreach (var p in ready)
        {
            _log.Add($"OKIDANJE '{p.Entry.Name}': {p.Path} (slobodan)");
            if (_status.TryGetValue(p.Entry.Name, out var st)) { st.LastFile = p.Path; st.LastTrigger = DateTime.Now; }
            // Marking the fire lets the debounce in OnTrigger drop the event produced when the
            // file is released.
            lock (_recent) _recent[p.Entry.Name + "|" + p.Path] = DateTime.UtcNow; // +3s prigušenja kao inače
            _actions.Run(p.Entry, p.Path);
        }
        if (++_tickNo % 5 == 0) lock (_bindLock) EnsureWatchers();
    }

    // Nedostupne staze (npr. UNC koji još nije mountiran) — svakih ~10s ispitaj i armiraj kad stignu;
    // dostupnost okida kanal "dostupan" — osim dok traje prigušenje nakon mount intenta
    private void EnsureWatchers()
    {
        // The tracker is read into a local once; it is null before the first ApplyConfig, and then
        // nothing is done.
        var ft = _fileTracker;
        if (ft == null) return;
        List<WatchEntry> missing;
        // A snapshot is taken so that binding happens outside _missLock.
        lock (_missLock) missing = _missing.Values.ToList();
        foreach (var e in missing)
        {
            var fileOnly = e.Type.Equals("datoteka", StringComparison.OrdinalIgnoreCase);
            var root = WatchRoot(e, fileOnly);
            // A root that is still absent stays in _missing for the next check.
            if (root == null || !Directory.Exists(root)) continue;
            lock (_missLock) _missing.Remove(e.Name);
            BindEntry(e, root, fileOnly);
            _log.Add($"NADZOR '{e.Name}': '{root}' sada dostupan — armiran");
            if (DateTime.UtcNow >= _suppressAvailUntil)
                FireAvail(e, root, "dostupan");
        }
        // Praćeni direktoriji koji su ispali zbog gubitka dostupnosti ponovno se aktiviraju;
        // servis i poll se preskaču.
        foreach (var kv in _byRoot)
        {
            if (kv.Key.StartsWith("\\\\", StringComparison.Ordinal)) continue; // poll sam opaža
            if (kv.Value.All(b => b.Entry.Type.Equals("servis", StringComparison.OrdinalIgnoreCase))) continue;
            // The root is tracked with subdirectories if at least one directory entry shares it.
            var hasDir = kv.Value.Any(b => !b.Entry.Type.Equals("datoteka", StringComparison.OrdinalIgnoreCase));
            var wasTracking = ft.IsTracking(kv.Key);
            if (!wasTracking)
            {
                ft.Track(kv.Key, hasDir);
                if (ft.IsTracking(kv.Key))
                    _log.Add($"NADZOR '{kv.Value[0].Entry.Name}': fsw {kv.Key} — ponovno aktivan");
            }
            var isTracking = ft.IsTracking(kv.Key);
            // Armed is compared per entry, so availability fires only on a change. Entries just
            // bound above are already Armed, so they do not fire twice.
            foreach (var b in kv.Value)
                if (_status.TryGetValue(b.Entry.Name, out var es) && es.Armed != isTracking)
                {
                    es.Armed = isTracking;
                    if (DateTime.UtcNow >= _suppressAvailUntil)
                        FireAvail(b.Entry, kv.Key, isTracking ? "dostupan" : "nedostupan");
                }
        }
    }

    // Kanal "dostupan/nedostupan": okidanje bez datoteke — staza je root
    private void FireAvail(WatchEntry e, string root, string kindStr)
    {
        // Unlike OnTrigger, an empty On list never fires here; the kind must be listed. There is
        // no debounce and no wait for a free file.
        if (!e.On.Any(o => o.Equals(kindStr, StringComparison.OrdinalIgnoreCase))) return;
        if (_status.TryGetValue(e.Name, out var status) && status.Latched)
        {
            if (status.Resetting)
                _log.Add($"OKIDANJE prigušeno '{e.Name}': {root} ({kindStr}) — oporavak u tijeku");
            return;
        }
        _log.Add($"OKIDANJE '{e.Name}': {root} ({kindStr})");
        if (_status.TryGetValue(e.Name, out var st)) { st.LastFile = root; st.LastTrigger = DateTime.Now; }
        if (e.Latch)
        {
            if (status != null) status.Latched = true;
            _log.Add($"ZASUN '{e.Name}' postavljen — čeka poništenje");
        }
        _actions.Run(e, root);
    }

    public void ResetAll()
    {
        // Names are collected first because ResetEntry clears Latched while the loop runs.
        var names = _status.Values.Where(s => s.Latched).Select(s => s.Name).ToList();
        if (names.Count == 0) { _log.Add("PONIŠTENO: nema zapisa sa zasunom"); return; }
        // The name is passed through CmdFile.Safe because ResetEntry compares against that form of
        // each entry's name.
        foreach (var name in names) ResetEntry(CmdFile.Safe(name));
    }

    // Reset jednog zapisa: procedura Poništi pa skidanje zasuna (okidanje opet dozvoljeno)
    public void ResetEntry(string name)
    {
        // The first entry whose CmdFile.Safe name matches, ignoring case, is taken.
        var e = _entries.FirstOrDefault(x => CmdFile.Safe(x.Name).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (e == null) { _log.Add($"PONIŠTENO: nepoznat zapis '{name}'"); return; }
        if (_status.TryGetValue(e.Name, out var st))
        {
            if (st.Resetting) { _log.Add($"PONIŠTENO '{e.Name}': oporavak već u tijeku — ignoriram"); return; }
            if (!st.Latched) { _log.Add($"PONIŠTENO '{e.Name}': nema zasun"); return; }
            st.Resetting = true;
            // Resetting mutes triggers during RunReset. The finally block clears the latch even if
            // RunReset throws, and the exception still propagates.
            try { _actions.RunReset(e, st.LastFile, st.LastTrigger); }
            finally { st.Resetting = false; st.Latched = false; }
        }
        else _actions.RunReset(e, null, null);
        _log.Add($"PONIŠTENO '{e.Name}': zasun uklonjen");
    }

    // SIMULACIJA: okidanje → RunReset kao suhi prolaz, bez i jedne izvršne naredbe
    public void Simulate(string name)
    {
        var e = _entries.FirstOrDefault(x => CmdFile.Safe(x.Name).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (e == null) { _log.Add($"SIMULACIJA: nepoznat zapis '{name}'"); return; }
        // Example: Path "D:\in\" shows as "D:\in\(simulirani fajl)"; the trailing separator is
        // trimmed first, so no double separator appears.
        var shown = e.Type.Equals("servis", StringComparison.OrdinalIgnoreCase)
            ? "(simulacija)" : Path.Combine(Path.TrimEndingDirectorySeparator(e.Path ?? "?"), "(simulirani fajl)");
        _log.Add($"SIMULACIJA '{e.Name}': OKIDANJE na {shown} — suhi prolaz");
        // The latch is only reported and never set, so a simulation leaves the status unchanged.
        if (e.Latch)
            _log.Add($"SIMULACIJA '{e.Name}': zasun bi se postavio (ne postavlja se)");
        _actions.Run(e, shown, sim: true);
        // Oporavak u simulaciji — RunReset je suh jednako kao Run
        _log.Add($"SIMULACIJA '{e.Name}': oporavak");
        _actions.RunReset(e, shown, DateTime.Now, sim: true);
        _log.Add($"SIMULACIJA '{e.Name}': kraj");
    }

    // PROVJERI — validacija konfiguracije na zahtjev iz GUI-ja
    public void Provjeri() => _actions.ValidateConfig();

    // PANIKA: svi zapisi s zasunom (latch) odjednom — bez procedure Poništi.
    // Zasune panika ne skida, nego ih postavlja.
    public void Panic()
    {
        // Only entries configured with Latch take part, whether or not they are latched now.
        var latched = _entries.Where(e => e.Latch).ToList();
        if (latched.Count == 0) { _log.Add("PANIKA: nema zapisa sa zasunom — ništa za okinuti"); return; }
        // One set is shared across the loop and passed to every Run call, so state recorded by one
        // Run is visible to the next.
        var donePlans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in latched)
        {
            _log.Add($"PANIKA '{e.Name}'");
            if (_status.TryGetValue(e.Name, out var st))
            {
                if (st.Resetting) { _log.Add($"PANIKA '{e.Name}': oporavak u tijeku — preskočeno"); continue; }
                // LastFile is set to the panic label, so a later ResetEntry passes that label to
                // RunReset.
                st.Latched = true; // i ako zasun nije bio postavljen — panika je panika
                st.LastFile = "(ručna panika)";
                st.LastTrigger = DateTime.Now;
            }
            _actions.Run(e, "(ručna panika)", donePlans, "ručna panika");
        }
    }

    /// <summary>
    /// The list is new, but its elements are the live EntryStatus objects, sorted by name.
    /// </summary>
    public WorkerStatus Snapshot() => new()
    {
        Engine = "running",
        Entries = _status.Values.OrderBy(s => s.Name).ToList(),
    };

    // Test e-pošte iz GUI-ja
    public void TestMail() => _actions.TestMail();

    public void Ukini(int id) => _actions.Ukini(id);

    // UKINI SVE ["zapis"] — ukini sve ukinjive akcije iz Dnevnika (bez zapisa) ili one jednog zapisa
    public void UkiniSve(string? zapis) => _actions.UkiniSve(zapis);

    public void Dispose()
    {
        // The timer is stopped before the trackers are disposed.
        _freeTimer.Dispose();
        _fileTracker?.Dispose();
        _pollTracker?.Dispose();
        _svcWatcher?.Dispose();
    }
}
