/*
 * Stores engine and entry state in state.json. Write serializes to a temp file and moves it over
 * the target under a static lock, so writes from every instance in the process run one at a time.
 * Read returns null when the file is missing or does not parse.
 */
using System.Text.Json;
using MaintenanceWorker.Models;

namespace MaintenanceWorker.Services;

/// <summary>state.json: stanje motora i zapisa (zasun preživljava restart).</summary>
public sealed class StatusStore
{
    /// <summary>
    /// Static, so two stores pointing at the same folder still share one lock.
    /// </summary>
    private static readonly object Lock = new();
    private readonly string _path;

    public StatusStore(string baseDir) { _path = Path.Combine(baseDir, "state.json"); }

    public void Write(WorkerStatus status)
    {
        lock (Lock)
        {
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(status));
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>null = nema ili nečitljiv.</summary>
    public WorkerStatus? Read()
    {
        // Reading takes no lock and relies on the move in Write to replace the file whole.
        try { return JsonSerializer.Deserialize<WorkerStatus>(File.ReadAllText(_path)); }
        catch { return null; }
    }
}
