/*
 * Starts a program in the desktop session of the user at the console, from a process running as
 * SYSTEM. It reads the active console session id, takes that session's user token, duplicates it
 * as a primary token, builds the user's environment block and starts the process with
 * CreateProcessAsUser on the interactive desktop. The short overload forwards to the full one and
 * drops the exit code. Each failing step returns false with the Win32 error in err, and a finally
 * block frees whichever handles and environment block were obtained.
 */
using System.Runtime.InteropServices;

namespace Caseta.Agent;

/// <summary>
/// Lanza un proceso en la sesión de escritorio del usuario con sesión
/// iniciada, desde un proceso que corre como SYSTEM (por ejemplo un
/// servicio en sesión 0).
/// Windows: WTSQueryUserToken del dueño de la consola, DuplicateTokenEx,
/// CreateProcessAsUser.
/// </summary>
public static class UserSession
{
    private const uint MAXIMUM_ALLOWED = 0x0200_0000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_HIDE = 0;
    private const short SW_SHOW = 5;
    private const uint WAIT_OBJECT_0 = 0x00000000;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existing, uint access,
        IntPtr attrs, int impLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint code);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmdLine,
        IntPtr procAttrs, IntPtr threadAttrs, bool inherit, uint flags, IntPtr env,
        string? curDir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    public static bool Launch(string exePath, string args, out string err,
                              bool hidden = false, TimeSpan? wait = null)
        => Launch(exePath, args, out err, out _, hidden, wait);

    /// <summary>
    /// Lanza <paramref name="args"/> en la sesión de escritorio del usuario.
    /// Con <paramref name="wait"/>, espera esa duración y devuelve <paramref name="exitCode"/>
    /// (null si no ha terminado a tiempo).
    /// </summary>
    public static bool Launch(string exePath, string args, out string err,
                              out int? exitCode, bool hidden = false, TimeSpan? wait = null)
    {
        err = "";
        exitCode = null;

        IntPtr token = IntPtr.Zero, dup = IntPtr.Zero, env = IntPtr.Zero;
        try
        {
            uint session = WTSGetActiveConsoleSessionId();
            // 0xFFFFFFFF is what WTSGetActiveConsoleSessionId returns when no session is attached
            // to the console.
            if (session == 0xFFFF_FFFF) { err = "no hay sesión de consola activa"; return false; }
            // This fails when nobody is logged on. Tray checks err for the text
            // "WTSQueryUserToken" so it can skip logging that case, so the prefix of this message
            // has to stay.
            if (!WTSQueryUserToken(session, out token))
            { err = $"WTSQueryUserToken {Marshal.GetLastWin32Error()} (¿nadie con sesión iniciada?)"; return false; }
            // 2 is SecurityImpersonation and 1 is TokenPrimary. CreateProcessAsUser needs a
            // primary token, which is why the queried token is duplicated first.
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, 2 /*Impersonation*/, 1 /*Primary*/, out dup))
            { err = $"DuplicateTokenEx {Marshal.GetLastWin32Error()}"; return false; }

            CreateEnvironmentBlock(out env, dup, false);
            // winsta0\default is the interactive desktop of the user's session. A window opened on
            // any other desktop would not be seen by the user.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default" };
            // The block built by CreateEnvironmentBlock is Unicode, so this flag is always set, in
            // both the hidden and the visible case.
            uint flags = CREATE_UNICODE_ENVIRONMENT;
            if (hidden)
            {
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = SW_HIDE;
                flags |= CREATE_NO_WINDOW;
            }
            else
            {
                // Visible: consola nueva en la sesión del usuario.
                si.wShowWindow = SW_SHOW;
                flags |= CREATE_NEW_CONSOLE;
            }
            // Only the executable path is quoted, so a path with spaces survives; args is appended
            // as given. For example, C:\Program Files\Caseta\Caseta.exe with --bandeja gives
            // "C:\Program Files\Caseta\Caseta.exe" --bandeja.
            string cmdLine = "\"" + exePath + "\" " + args;
            if (!CreateProcessAsUser(dup, null, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                flags, env, Path.GetDirectoryName(exePath), ref si, out var pi))
            { err = $"CreateProcessAsUser {Marshal.GetLastWin32Error()}"; return false; }
            try
            {
                // A 5-second wait becomes 5000 ms. exitCode stays null when no wait is given, when
                // the wait times out or when the exit code cannot be read. The process is not
                // stopped on timeout, and the method still returns true.
                if (wait is { } t && WaitForSingleObject(pi.hProcess, (uint)t.TotalMilliseconds) == WAIT_OBJECT_0
                    && GetExitCodeProcess(pi.hProcess, out uint code))
                    exitCode = (int)code;
            }
            finally { CloseHandle(pi.hThread); CloseHandle(pi.hProcess); }
            // true means only that the process was created, not that it did its work.
            return true;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            if (dup != IntPtr.Zero) CloseHandle(dup);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    /// <summary>
    /// The field order follows Win32 STARTUPINFOW, and cb must hold the struct's size, so fields
    /// cannot be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
