using System.Text.Json;
using MaintenanceWorker.Models;
using MaintenanceWorker.Services;
using Xunit;

namespace MaintenanceWorker.Tests;

public class EngineTests
{
    [Fact]
    public void StartWritesEntriesAndStopWritesStopped()
    {
        var dir = AppContext.BaseDirectory;
        var watched = Directory.CreateTempSubdirectory("mw-").FullName;
        File.WriteAllText(Path.Combine(dir, "worker.cfg"),
            JsonSerializer.Serialize(new { nadzor = new[] { new { name = "Mamac", path = watched, type = "mapa" } } }));
        File.Delete(Path.Combine(dir, "state.json"));
        var store = new StatusStore(dir);

        var engine = new Engine(new WorkerLog());
        var running = store.Read()!;
        engine.Dispose();
        var stopped = store.Read()!;

        Assert.Equal("running", running.Engine);
        Assert.True(Assert.Single(running.Entries).Armed);
        Assert.Equal("stopped", stopped.Engine);
    }
}
