/*
 * Watches directories with one FileSystemWatcher per full path and forwards create, change, delete
 * and rename notifications through Triggered as (watched root, full path, kind). Track,
 * IsTracking, UntrackAll and the error handler share the watcher dictionary under _lock. All
 * notifications pass through Raise, which drops a repeat of the same kind on the same path within
 * 1.5 s. When a watcher reports an error, a change is raised for its root, and the watcher is
 * replaced by a new one with the same subdirectory setting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace MaintenanceWorker.Services;

/// <summary>
/// Nadzor direktorija preko FileSystemWatcher-a. Stvaranje, brisanje, izmjena
/// i preimenovanje prosljeđuju se (deduplicirano) kroz događaj Triggered.
/// Kod preljeva međuspremnika nadzornik se ponovno stvara.
/// </summary>
public sealed class FileTracker : IDisposable
{
    public event Action<string, string, WatchEventKind>? Triggered;

    private readonly Dictionary<string, FileSystemWatcher> _watchers =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stores the last raise time per kind and path. It is a concurrent dictionary because watcher
    /// callbacks reach Raise without holding _lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _recent =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    private static readonly TimeSpan DedupWindow = TimeSpan.FromMilliseconds(1500);
    private const NotifyFilters Filters = NotifyFilters.FileName | NotifyFilters.DirectoryName
        | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

    private readonly Action<string>? _log;

    public FileTracker(Action<string>? log = null) { _log = log; }

    /// <summary>Prati zadani direktorij (po želji i poddirektorije).</summary>
    public void Track(string path, bool includeSubdirs = true)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // The full path is the key, so relative and absolute spellings of one directory share a
        // watcher; keys compare case-insensitively.
        var dir = Path.GetFullPath(path);
        if (!Directory.Exists(dir)) return;

        lock (_lock)
        {
            if (_watchers.TryGetValue(dir, out var existing))
            {
                // postojeći nadzornik je dovoljan, osim ako se traže i poddirektoriji
                if (!includeSubdirs || existing.IncludeSubdirectories) return;

                try { existing.EnableRaisingEvents = false; existing.Dispose(); }
                catch { }
            }

            try { _watchers[dir] = CreateWatcher(dir, includeSubdirs); }
            catch (Exception ex)
            {
                // A failure to create the watcher is logged and not thrown to the caller.
                _log?.Invoke($"FileTracker: ne mogu pratiti '{dir}': {ex.Message}");
            }
        }
    }

    private FileSystemWatcher CreateWatcher(string path, bool includeSubdirs = true)
    {
        var w = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = includeSubdirs,
            NotifyFilter = Filters,
            EnableRaisingEvents = true,
        };
        w.Changed += OnChanged;
        w.Created += OnChanged;
        w.Deleted += OnChanged;
        w.Renamed += OnRenamed;
        w.Error += OnError;
        return w;
    }

    public bool IsTracking(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { lock (_lock) return _watchers.ContainsKey(Path.GetFullPath(path)); }
        catch { return false; }
    }

    public void UntrackAll()
    {
        lock (_lock)
        {
            foreach (var w in _watchers.Values)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); }
                catch { }
            }
            _watchers.Clear();
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (sender is not FileSystemWatcher w) return;
        WatchEventKind kind;
        switch (e.ChangeType)
        {
            case WatcherChangeTypes.Created: kind = WatchEventKind.Create; break;
            case WatcherChangeTypes.Deleted: kind = WatchEventKind.Delete; break;
            // Changed, and any other type, map to Change.
            default: kind = WatchEventKind.Change; break;
        }
        Raise(w.Path, e.FullPath, kind);
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        if (sender is not FileSystemWatcher w) return;
        // Only the new path is forwarded; the old name is not passed on.
        Raise(w.Path, e.FullPath, WatchEventKind.Rename);
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        if (sender is not FileSystemWatcher w) return;
        var dir = w.Path;

        _log?.Invoke($"FileTracker: prepunjen međuspremnik na '{dir}' — ponovno stvaram nadzornik");
        // The root itself is raised as a change, so subscribers learn that individual events may
        // have been lost.
        Raise(dir, dir, WatchEventKind.Change);

        lock (_lock)
        {
            // The subdirectory setting is read before disposal so the replacement matches the old
            // watcher.
            var sub = w.IncludeSubdirectories;
            try { w.EnableRaisingEvents = false; w.Dispose(); }
            catch { }

            try { _watchers[dir] = CreateWatcher(dir, sub); }
            catch (Exception ex)
            {
                // On failure the entry is dropped, so IsTracking returns false and a later Track
                // can retry.
                _watchers.Remove(dir);
                _log?.Invoke($"FileTracker: ne mogu re-inicijalizirati '{dir}': {ex.Message}");
            }
        }
    }

    private void Raise(string root, string fullPath, WatchEventKind kind)
    {
        // deduplikacija istog događaja na istoj stazi unutar DedupWindow
        var key = $"{(int)kind}|{fullPath}";
        var now = DateTime.UtcNow;

        if (_recent.TryGetValue(key, out var last) && now - last < DedupWindow)
            return;

        _recent[key] = now;

        // Once there are more than 8192 keys, all are cleared, so the next event on any path
        // passes.
        if (_recent.Count > 8192) _recent.Clear();

        // Subscriber exceptions are logged here so they do not escape into the watcher's callback
        // thread.
        try { Triggered?.Invoke(root, fullPath, kind); }
        catch (Exception ex) { _log?.Invoke($"FileTracker: greška u handleru: {ex.Message}"); }
    }

    public void Dispose() => UntrackAll();
}
