/*
 * Checks tracked Windows services every three seconds and raises Triggered when one moves into
 * Stopped or Running. Track stores the current status as a baseline, and Poll compares each later
 * read against it. Only Stopped and Running become the new baseline. The status dictionary is
 * shared with the timer thread and guarded by its own lock. A monitor on _timer keeps ticks from
 * overlapping.
 */
using System.ServiceProcess;

namespace MaintenanceWorker.Services;

/// <summary>Nadzor Windows servisa prozivanjem: promjena u Stopped/Running javlja se kroz Triggered.</summary>
public sealed class ServiceWatcher : IDisposable
{
    public event Action<string, string, WatchEventKind>? Triggered;

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Keys ignore case, so the same service tracked under different casing has one baseline.
    /// </summary>
    private readonly Dictionary<string, ServiceControllerStatus> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<string> _log;
    private readonly Timer _timer;

    public ServiceWatcher(Action<string> log)
    {
        _log = log;
        // The first poll runs one interval after construction, on a thread-pool thread.
        _timer = new Timer(_ => Poll(), null, Interval, Interval);
    }

    /// <summary>false = servis ne postoji (ili nije dostupan).</summary>
    public bool Track(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // Tracking an already tracked service replaces its baseline with the current status
            // without raising an event.
            lock (_last) _last[serviceName] = sc.Status;
            return true;
        }
        catch (Exception ex)
        {
            _log($"ServiceWatcher: servis '{serviceName}' nedostupan — {ex.Message}");
            return false;
        }
    }

    private void Poll()
    {
        // If the previous poll is still running, this tick is skipped rather than queued.
        if (!Monitor.TryEnter(_timer)) return;
        try
        {
            List<KeyValuePair<string, ServiceControllerStatus>> all;
            // Works on a copy, so Track can add services while the loop runs without locking
            // during slow status queries.
            lock (_last) all = _last.ToList();
            foreach (var (name, old) in all)
            {
                ServiceControllerStatus now;
                try { using var sc = new ServiceController(name); now = sc.Status; }
                catch { continue; }
                // Pending states are ignored and do not move the baseline. For example, Running,
                // then StopPending, then Stopped raises a single Stopped event.
                if (now == old || now is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.Running)) continue;
                lock (_last) _last[name] = now;
                // A handler exception is logged so the remaining services are still checked in
                // this poll.
                try { Triggered?.Invoke(name, name, now == ServiceControllerStatus.Stopped ? WatchEventKind.Stopped : WatchEventKind.Started); }
                catch (Exception ex) { _log($"ServiceWatcher: greška u handleru: {ex.Message}"); }
            }
        }
        finally { Monitor.Exit(_timer); }
    }

    public void Dispose() => _timer.Dispose();
}
