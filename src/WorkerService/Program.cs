/*
 * Runs the worker as a Windows service when not interactive; otherwise runs the Engine in the
 * console until SIGINT or SIGTERM, then logs and disposes it.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;
using MaintenanceWorker;
using MaintenanceWorker.Services;

// Pod upraviteljem servisa: Windows servis. Iz konzole: isti Engine do Ctrl+C / SIGTERM.
if (!Environment.UserInteractive)
{
    ServiceBase.Run(new WorkerService());
    return;
}

var log = new WorkerLog();
log.Add("SERVIS: start u konzoli (Ctrl+C za kraj)");
var engine = new Engine(log);
using var stop = new ManualResetEventSlim();
// Setting Cancel stops the default process termination, so the main thread can log the stop and
// dispose the engine after Wait returns.
void OnSignal(PosixSignalContext c) { c.Cancel = true; stop.Set(); }
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
stop.Wait();
log.Add("SERVIS: stop");
engine.Dispose();
