/*
 * Asks the Windows Restart Manager which processes hold a set of files open. GetLockingProcesses
 * opens a session under a fresh random key and registers the files. It then calls RmGetList with
 * no buffer to learn the count, and again with an array of that size. Once started, the session is
 * ended in finally, and any nonzero native code is thrown as a Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MaintenanceWorker.Services;

/// <summary>Windows Restart Manager (rstrtmgr.dll): koji procesi drže zadane fajlove. Samo Windows.</summary>
internal static class RestartManager
{
    [StructLayout(LayoutKind.Sequential)]
    private struct UniqueProcess { public int ProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME StartTime; }

    /// <summary>
    /// Field order and the fixed string sizes must match the native record, or the marshalled array
    /// would be misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int AppType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint handle, int flags, string key);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint handle);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint handle, uint nFiles, string[] files,
        uint nApps, UniqueProcess[]? apps, uint nServices, string[]? services);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint handle, out uint needed, ref uint count,
        [In, Out] ProcessInfo[]? info, ref uint rebootReasons);

    /// <summary>
    /// The first RmGetList call, made with no buffer, returns this when at least one process holds
    /// a file, and needed then carries the required array length.
    /// </summary>
    private const int ErrorMoreData = 234;

    public static List<(int Pid, string Name)> GetLockingProcesses(List<string> files)
    {
        var result = new List<(int, string)>();
        // With no files there is nothing to ask, so no session is opened.
        if (files.Count == 0) return result;
        int rc = RmStartSession(out uint h, 0, Guid.NewGuid().ToString());
        if (rc != 0) throw new Win32Exception(rc);
        try
        {
            rc = RmRegisterResources(h, (uint)files.Count, files.ToArray(), 0, null, 0, null);
            if (rc != 0) throw new Win32Exception(rc);
            uint count = 0, reasons = 0;
            rc = RmGetList(h, out uint needed, ref count, null, ref reasons);
            if (rc == ErrorMoreData)
            {
                var info = new ProcessInfo[needed];
                count = needed;
                rc = RmGetList(h, out needed, ref count, info, ref reasons);
                if (rc != 0) throw new Win32Exception(rc);
                // Count is taken from the second call rather than needed, so only entries the
                // native side filled are copied.
                for (int i = 0; i < count; i++) result.Add((info[i].Process.ProcessId, info[i].AppName));
            }
            else if (rc != 0) throw new Win32Exception(rc);
            return result;
        }
        finally { RmEndSession(h); }
    }
}
