/*
 * Starts an executable as the user of an active interactive session, from a worker that runs in
 * session 0. ActiveSessionId chooses the session. It takes the console session if a user token can
 * be obtained for it, and otherwise the first session that enumeration reports as Active. TryStart
 * gets that session's user token and duplicates it into a primary token. It then builds the user's
 * environment block and calls CreateProcessAsUser on the interactive desktop. Handles and the
 * environment block are released in nested finally blocks, in reverse order of acquisition, and
 * the new process is never waited on.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MaintenanceWorker.Services;

// Pokreće proces u interaktivnoj korisničkoj sesiji (korisnički token + CreateProcessAsUser)
// — worker je servis u sesiji 0 i interaktivni proces ne može pokrenuti sam.
internal static class UserSessionLauncher
{
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    /// <summary>
    /// DuplicateTokenEx receives these as the impersonation level and the token type; TokenPrimary
    /// makes the duplicate usable by CreateProcessAsUser.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// Needed because CreateEnvironmentBlock produces a Unicode block; without this flag the new
    /// process would read the block as ANSI characters.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const int WTSActive = 0;

    /// <summary>
    /// Returns 0xFFFFFFFF while no session is attached to the physical console; ActiveSessionId
    /// rejects that value and session 0 alike.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    // WTSQueryUserToken traži SE_TCB_NAME = samo LocalSystem. WTSEnumerateSessions ide
    // kroz SCM i dopušta LOCAL SERVICE workeru da pročita sesije interaktivnih korisnika.
    // Sesija 0 je servisna (State != Active), tako da prvi Active biva aktivna korisnička.
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint hServer, int reserved, int version, out nint ppSessionInfo, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint pMemory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess, nint lpTokenAttributes,
        int impersonationLevel, int tokenType, out nint phNewToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, [MarshalAs(UnmanagedType.Bool)] bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint hToken, string? lpApplicationName, string lpCommandLine,
        nint lpProcessAttributes, nint lpThreadAttributes, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandles, uint dwCreationFlags,
        nint lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Field order and types mirror the Win32 structure, which CreateProcessAsUser fills by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    /// <summary>
    /// The sequential Unicode layout makes the string fields marshal as wide-character pointers in
    /// native order; cb must hold this marshaled size or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    // Vraća true ako je proces uspješno stvoren u aktivnoj korisničkoj sesiji.
    public static bool TryStart(string exePath, string? workingDir, out string error)
    {
        error = "";
        var sid = ActiveSessionId();
        // ActiveSessionId returns 0 both when the lookup fails and when it finds no user session,
        // because session 0 is never a user session here.
        if (sid == 0)
        {
            error = "nema aktivne sesije";
            return false;
        }
        if (!WTSQueryUserToken(sid, out var userToken))
        {
            error = $"WTSQueryUserToken({sid}): {Err()}";
            return false;
        }
        try
        {
            // The duplicate is a separate handle owned by this method and closed in the inner
            // finally; the original user token is closed in the outer one.
            if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, nint.Zero,
                SecurityImpersonation, TokenPrimary, out var primary))
            {
                error = $"DuplicateTokenEx: {Err()}";
                return false;
            }
            try
            {
                var si = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = "winsta0\\default",
                };
                nint env = nint.Zero;
                try
                {
                    // If this fails, the null block makes CreateProcessAsUser give the process the
                    // worker's own environment instead of the user's, and the launch still
                    // proceeds.
                    if (!CreateEnvironmentBlock(out env, primary, false))
                        env = nint.Zero;
                    // apphost native stub čita argv iz CommandLineToArgvW — prvi token je ime
                    // exe-a; bez ovoga runtime puca prije Main() (exit 134, nema logova)
                    var cmd = $"\"{exePath}\"";
                    if (!CreateProcessAsUser(primary, exePath, cmd, nint.Zero, nint.Zero, false,
                        CREATE_UNICODE_ENVIRONMENT, env, workingDir,
                        ref si, out var pi))
                    {
                        error = $"CreateProcessAsUser: {Err()}";
                        return false;
                    }
                    // Only the handles are closed; the process keeps running, and its exit code is
                    // never read.
                    CloseHandle(pi.hProcess);
                    CloseHandle(pi.hThread);
                    return true;
                }
                finally
                {
                    // Runs whether or not the process started, and only when
                    // CreateEnvironmentBlock actually produced a block.
                    if (env != nint.Zero) DestroyEnvironmentBlock(env);
                }
            }
            finally
            {
                CloseHandle(primary);
            }
        }
        finally
        {
            CloseHandle(userToken);
        }
    }

    // Active sesija pod konzolom — ili, tijekom RDP-ja u tijeku, prva Active sesija.
    private static uint ActiveSessionId()
    {
        var sid = WTSGetActiveConsoleSessionId();
        // The console session is used only if it is neither unattached nor 0 and a user token can
        // be obtained for it; that probe token is closed at once. Example: console session 1 with
        // a logged-on user returns 1 without any enumeration.
        if (sid != 0xFFFFFFFF && sid != 0 && WTSQueryUserToken(sid, out var token) && CloseHandle(token))
            return sid;

        // hServer zero selects the local server, and version must be 1; if enumeration fails, the
        // result is "no session".
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var list, out var count))
            return 0;
        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // The buffer is a packed array, so element i starts at list + i * size; with a
                // 24-byte struct on 64-bit, element 2 starts at offset 48.
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                if (info.State == WTSActive)
                    return (uint)info.SessionId;
            }
        }
        finally
        {
            // The array is allocated by WTSEnumerateSessions and must be released with
            // WTSFreeMemory, including when a match returns from inside the loop.
            WTSFreeMemory(list);
        }
        return 0;
    }

    /// <summary>
    /// The default sequential layout must match the native record so that PtrToStructure reads each
    /// array element correctly; pWinStationName is never read.
    /// </summary>
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint pWinStationName;
        public int State; // WTS_CONNECTSTATE_CLASS: Active=0, Connected=1, Disconnected=4...
    }

    /// <summary>
    /// Meaningful only directly after a failed import declared with SetLastError = true, which is
    /// where every caller uses it.
    /// </summary>
    private static string Err() => Marshal.GetLastWin32Error().ToString();
}
