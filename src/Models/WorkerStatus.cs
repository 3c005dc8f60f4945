namespace MaintenanceWorker.Models;

/// <summary>Stanje motora u state.json (piše Engine, čita GUI i WatchRunner nakon restarta).</summary>
public sealed class WorkerStatus
{
    public string Engine { get; set; } = "";
    public string? AuditPolicy { get; set; }
    public List<EntryStatus> Entries { get; set; } = new();
}

public sealed class EntryStatus
{
    public string Name { get; set; } = "";
    public bool Armed { get; set; }
    public bool Latched { get; set; }
    public bool Resetting { get; set; }
    public string? LastFile { get; set; }
    public DateTime? LastTrigger { get; set; }
}
