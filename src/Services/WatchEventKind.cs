namespace MaintenanceWorker.Services;

/// <summary>Vrsta događaja nadzora (FileTracker, PollTracker, ServiceWatcher).</summary>
public enum WatchEventKind
{
    Create,
    Delete,
    Change,
    Rename,
    Stopped,
    Started,
}
