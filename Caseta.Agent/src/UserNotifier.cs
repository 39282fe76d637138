using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Caseta.Agent;

/// <summary>
/// Notifica al USUARIO de la sesión activa que el técnico está trabajando.
/// Usa WTSSendMessage, que muestra un diálogo en la sesión del usuario aunque el
/// proceso corra como SYSTEM en sesión 0. macOS: notificación con osascript.
/// </summary>
public static class UserNotifier
{
    private const int WTS_CURRENT_SERVER_HANDLE = 0;
    private const int MB_OK = 0x00000000;
    private const int MB_ICONINFORMATION = 0x00000040;
    private const int MB_SETFOREGROUND = 0x00010000;

    [DllImport("kernel32.dll")]
    private static extern int WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSSendMessage(
        nint hServer, int SessionId, string pTitle, int TitleLength,
        string pMessage, int MessageLength, int Style, int Timeout,
        out int pResponse, bool bWait);

    public static void Notify(string message)
    {
        try
        {
            if (OperatingSystem.IsWindows()) NotifyWindows(message);
            else if (OperatingSystem.IsMacOS()) NotifyMac(message);
            else Console.WriteLine("[aviso al usuario] " + message);
        }
        catch (Exception e)
        {
            // Nunca bloquear la acción por no poder avisar: queda constancia y sigue.
            Console.Error.WriteLine("[aviso al usuario FALLÓ] " + message + " :: " + e.Message);
        }
    }

    private static void NotifyWindows(string message)
    {
        int sesion = WTSGetActiveConsoleSessionId();
        // The API returns 0xFFFFFFFF when there is no console session. Declared as int here, that
        // value reads as -1.
        if (sesion < 0)
        {
            Console.WriteLine("[aviso al usuario, sin sesión activa] " + message);
            return;
        }
        const string titulo = "Caseta — soporte remoto";
        // bWait=false: el técnico no se queda esperando a que el cliente pulse Aceptar.
        if (!WTSSendMessage(
            new IntPtr(WTS_CURRENT_SERVER_HANDLE),
            sesion, titulo, titulo.Length * 2,
            message, message.Length * 2,
            MB_OK | MB_ICONINFORMATION | MB_SETFOREGROUND, 0, out _, false))
            Console.Error.WriteLine("[aviso al usuario FALLÓ WTSSendMessage] " + message);
    }

    private static void NotifyMac(string message)
    {
        // Notificación con osascript.
        string script = "display notification \"" + Escape(message) +
                        "\" with title \"Caseta — soporte remoto\"";
        // osascript is started and not waited for, and its exit code is never checked.
        Process.Start(new ProcessStartInfo("/usr/bin/osascript")
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "-e", script },
        })?.Dispose();
    }

    /// <summary>
    /// Double quotes are replaced so the message can't close the AppleScript string. Backslashes
    /// and newlines are replaced for the same reason.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "/").Replace("\"", "'").Replace("\n", " ");
}
