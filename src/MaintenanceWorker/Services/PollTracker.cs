/*
 * Watches folders by rescanning them on a timer and raising Triggered with root, full path and
 * kind for files that appeared, changed in size or write time, or vanished since the previous
 * scan. Track registers a root with name patterns. The timer callback Poll copies the root list,
 * scans each root outside the lock and swaps in the new snapshot under the lock. A root's first
 * scan, the first scan after Track and the first scan after it becomes reachable again only store
 * a baseline, so events start from the next successful scan.
 */
using System.IO.Enumeration;

namespace MaintenanceWorker.Services;

/// <summary>
/// Nadzor UNC mapa prozivanjem (FileSystemWatcher na shareu nije pouzdan): svakih
/// nekoliko sekundi usporedi popis datoteka (veličina, vrijeme) i javi nove,
/// izmijenjene i obrisane kroz Triggered, kao FileTracker. Nedostupan root se
/// preskače dok se ne javi (tada se popis snima iznova, bez događaja).
/// </summary>
public sealed class PollTracker : IDisposable
{
    public event Action<string, string, WatchEventKind>? Triggered;

    /// <summary>
    /// The first poll runs one interval after construction, then every three seconds.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    private sealed class Root
    {
        public readonly HashSet<string> Matches = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (long Size, DateTime Mtime)>? Files;   // null = još nema snimke / nedostupan
    }
    private readonly Dictionary<string, Root> _roots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<string> _log;
    private readonly Timer _timer;
    /// <summary>
    /// Set to 1 while a Poll runs; a timer callback that arrives meanwhile returns at once instead
    /// of overlapping it.
    /// </summary>
    private int _busy;

    public PollTracker(Action<string> log)
    {
        _log = log;
        _timer = new Timer(_ => Poll(), null, Interval, Interval);
    }

    public void Track(string root, string match)
    {
        lock (_roots)
        {
            if (!_roots.TryGetValue(root, out var r)) _roots[root] = r = new Root();
            r.Matches.Add(match);
            // Dropping the snapshot makes the next scan a baseline, so files that already match a
            // newly added pattern are not reported as created.
            r.Files = null;
        }
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            List<KeyValuePair<string, Root>> roots;
            lock (_roots) roots = _roots.ToList();
            foreach (var (path, r) in roots)
            {
                Dictionary<string, (long, DateTime)> now;
                string[] matches;
                // Copied so the scan can run without holding the lock while Track adds patterns.
                lock (_roots) matches = [.. r.Matches];
                try { now = Scan(path, matches); }
                catch (Exception ex)
                {
                    // Logged only on the change from reachable to unreachable, not on every failed
                    // poll.
                    if (r.Files != null) _log($"PollTracker: '{path}' nedostupan — {ex.Message}");
                    r.Files = null;
                    continue;
                }
                Dictionary<string, (long, DateTime)>? before;
                lock (_roots)
                {
                    if (r.Matches.Count != matches.Length) continue;   // Track je usred skeniranja dodao uzorak — snimka iznova
                    before = r.Files;
                    r.Files = now;
                }
                if (before == null) continue;
                // Example: before {a:(1,t1)}, now {a:(2,t2), b:(1,t3)} gives Change for a and
                // Create for b; a key found only in before gives Delete.
                foreach (var (f, st) in now)
                    if (!before.TryGetValue(f, out var old)) Raise(path, f, WatchEventKind.Create);
                    else if (old != st) Raise(path, f, WatchEventKind.Change);
                foreach (var f in before.Keys)
                    if (!now.ContainsKey(f)) Raise(path, f, WatchEventKind.Delete);
            }
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private static Dictionary<string, (long, DateTime)> Scan(string path, string[] matches)
    {
        // A missing root throws, so Poll treats it like an unreachable share.
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("ne postoji");
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var files = new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);
        // Any pattern may match, tested against the file name only and ignoring case; keys are
        // full paths, so the same name in different subfolders is tracked separately.
        foreach (var fi in new DirectoryInfo(path).EnumerateFiles("*", opts))
            if (matches.Any(m => FileSystemName.MatchesSimpleExpression(m, fi.Name, true)))
                files[fi.FullName] = (fi.Length, fi.LastWriteTimeUtc);
        return files;
    }

    private void Raise(string root, string fullPath, WatchEventKind kind)
    {
        // A throwing handler is logged, and the remaining events of the scan are still raised.
        try { Triggered?.Invoke(root, fullPath, kind); }
        catch (Exception ex) { _log($"PollTracker: greška u handleru: {ex.Message}"); }
    }

    public void Dispose() => _timer.Dispose();
}
