/*
 * Runs as a Windows service that creates an Engine on the shared WorkerLog when started and
 * disposes it when stopped, logging both transitions.
 */
using System.ServiceProcess;
using MaintenanceWorker.Services;

namespace MaintenanceWorker;

public sealed class WorkerService : ServiceBase
{
    private Engine? _engine;
    private readonly WorkerLog _log = new();

    public WorkerService()
    {
        ServiceName = "MaintenanceWorker";
        CanStop = true;
        CanPauseAndContinue = false;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        _log.Add("SERVIS: start");
        _engine = new Engine(_log);
    }

    protected override void OnStop()
    {
        _log.Add("SERVIS: stop");
        // The null-conditional covers a stop that arrives without a prior start, when no Engine
        // exists.
        _engine?.Dispose();
    }
}
