using System.Management;
using System.Text;

namespace Caseta.Agent;

/// <summary>
/// Pantallas (tarea gather_windows)
/// </summary>
public static class Monitors
{
    /// <summary>
    /// Ruta del PowerShell de Windows con el que se ejecuta el programa que mueve las ventanas.
    /// </summary>
    private const string PowerShell = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";

    /// <summary>
    /// Los códigos de error del programa («exit») están por encima de este número, para no confundirse con ninguno
    /// que el propio PowerShell devuelva cuando falla sin haber llegado a poner el suyo.
    /// </summary>
    private const int ErrorBase = 1000;

    /// <summary>
    /// El programa que mueve las ventanas, en C# que PowerShell compila con Add-Type:
    /// 1) EnumWindows recorre las ventanas abiertas y, de cada una, mira en qué pantalla está: MonitorFromWindow,
    ///    o MonitorFromRect con su rect normal (GetWindowPlacement) si está minimizada.
    /// 2) Las que no están en la pantalla principal las lleva a ella con SetWindowPlacement, conservando su posición
    ///    sobre la pantalla y ajustándolas a su área de trabajo; las minimizadas siguen minimizadas sin saltar al frente.
    ///
    /// Excluye las que no son ventanas reales (ToolWindow, con dueño, las que el DWM oculta —escritorios
    /// virtuales—, Progman/WorkerW —fondo de escritorio— y las de la barra de tareas).
    ///
    /// El código de salida es el número de ventanas movidas, o 1001 si falló. Está codificado en Base64 (UTF-16LE)
    /// para pasarlo por la línea de comandos sin que el shell se entere de las comillas que lleva.
    /// </summary>
    private const string Script = @"$ErrorActionPreference = 'Stop'
try {
Add-Type -TypeDefinition @'
using System;
using System.Text;
using System.Runtime.InteropServices;
public static class CasetaVentanas {
  [StructLayout(LayoutKind.Sequential)] public struct RECT { public int L, T, R, B; }
  [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
  [StructLayout(LayoutKind.Sequential)] public struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
  [StructLayout(LayoutKind.Sequential)] public struct WINDOWPLACEMENT { public int length; public int flags; public int showCmd; public POINT ptMin; public POINT ptMax; public RECT rcNormal; }
  public delegate bool EnumProc(IntPtr h, IntPtr l);
  [DllImport(""user32.dll"")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
  [DllImport(""user32.dll"")] static extern bool IsWindowVisible(IntPtr h);
  [DllImport(""user32.dll"")] static extern bool IsIconic(IntPtr h);
  [DllImport(""user32.dll"")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
  [DllImport(""user32.dll"", EntryPoint = ""GetWindowLongPtrW"")] static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
  [DllImport(""user32.dll"", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr h, StringBuilder sb, int max);
  [DllImport(""user32.dll"")] static extern IntPtr MonitorFromWindow(IntPtr h, uint f);
  [DllImport(""user32.dll"")] static extern IntPtr MonitorFromRect(ref RECT r, uint f);
  [DllImport(""user32.dll"")] static extern IntPtr MonitorFromPoint(POINT p, uint f);
  [DllImport(""user32.dll"")] static extern bool GetMonitorInfoW(IntPtr m, ref MONITORINFO mi);
  [DllImport(""user32.dll"")] static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT wp);
  [DllImport(""user32.dll"")] static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT wp);
  [DllImport(""dwmapi.dll"")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
  [DllImport(""user32.dll"")] static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
  [DllImport(""user32.dll"")] static extern bool SetProcessDPIAware();

  const uint GW_OWNER = 4, MONITOR_DEFAULTTONEAREST = 2, MONITOR_DEFAULTTOPRIMARY = 1;
  const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, DWMWA_CLOAKED = 14;
  const int SW_SHOWMINIMIZED = 2, SW_SHOWMINNOACTIVE = 7;
  static readonly string[] Excluidas = { ""Progman"", ""WorkerW"", ""Shell_TrayWnd"", ""Shell_SecondaryTrayWnd"" };

  static MONITORINFO Info(IntPtr m) { var mi = new MONITORINFO(); mi.cbSize = Marshal.SizeOf(mi); GetMonitorInfoW(m, ref mi); return mi; }

  public static int Traer() {
    // Coordenadas reales aunque las pantallas tengan distinto escalado (si no, Windows las «virtualiza»).
    try { if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware(); } catch { SetProcessDPIAware(); }
    IntPtr principal = MonitorFromPoint(new POINT(), MONITOR_DEFAULTTOPRIMARY);
    MONITORINFO p = Info(principal);
    int movidas = 0;
    EnumWindows(delegate (IntPtr h, IntPtr l) {
      if (!IsWindowVisible(h) || GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;
      if ((GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
      int cloaked; if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
      var cls = new StringBuilder(256); GetClassNameW(h, cls, cls.Capacity);
      if (Array.IndexOf(Excluidas, cls.ToString()) >= 0) return true;

      var wp = new WINDOWPLACEMENT(); wp.length = Marshal.SizeOf(wp);
      if (!GetWindowPlacement(h, ref wp)) return true;
      // Rect normal en coordenadas de pantalla.
      RECT n = wp.rcNormal;
      int dx = p.rcWork.L - p.rcMonitor.L, dy = p.rcWork.T - p.rcMonitor.T;
      RECT s = new RECT { L = n.L + dx, T = n.T + dy, R = n.R + dx, B = n.B + dy };
      IntPtr mon = IsIconic(h) ? MonitorFromRect(ref s, MONITOR_DEFAULTTONEAREST) : MonitorFromWindow(h, MONITOR_DEFAULTTONEAREST);
      if (mon == principal) return true;
      MONITORINFO o = Info(mon);

      int w = Math.Min(s.R - s.L, p.rcWork.R - p.rcWork.L);
      int hh = Math.Min(s.B - s.T, p.rcWork.B - p.rcWork.T);
      int x = p.rcWork.L + (s.L - o.rcWork.L), y = p.rcWork.T + (s.T - o.rcWork.T);
      x = Math.Max(p.rcWork.L, Math.Min(x, p.rcWork.R - w));
      y = Math.Max(p.rcWork.T, Math.Min(y, p.rcWork.B - hh));
      wp.rcNormal = new RECT { L = x - dx, T = y - dy, R = x - dx + w, B = y - dy + hh };
      if (wp.showCmd == SW_SHOWMINIMIZED) wp.showCmd = SW_SHOWMINNOACTIVE;   // que no salte al frente
      wp.flags = 0;
      if (SetWindowPlacement(h, ref wp)) movidas++;
      return true;
    }, IntPtr.Zero);
    return movidas;
  }
}
'@
  exit [CasetaVentanas]::Traer()
} catch {
  exit 1001
}";

    /// <summary>
    /// Cuántas pantallas hay, o null si no se pudieron contar (no hay monitor activo o el canal del controlador
    /// no está, que pasa con algunas pantallas virtuales).
    /// </summary>
    public static int? Count()
    {
        // WMI is only available on Windows; other systems get null with no query.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var sondas = new ManagementObjectSearcher(
                @"root\wmi", "SELECT Active FROM WmiMonitorBasicDisplayParams");
            int n = 0;
            foreach (ManagementBaseObject m in sondas.Get())
                using (m)
                    if (m["Active"] is true) n++;   // sólo las que tienen señal de entrada
            // Zero active monitors is reported as null, the same as a failed count, not as 0.
            return n > 0 ? n : null;
        }
        catch (Exception e)
        {
            // Any WMI failure, such as a missing namespace or class, is logged and becomes null
            // instead of failing the task.
            Log.Error($"contar pantallas por WMI: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// gather_windows: trae a la pantalla principal las ventanas abiertas en otras pantallas, también las
    /// minimizadas. Ejecuta <see cref="Script" /> con PowerShell en la sesión del usuario; su código de salida es
    /// el número de ventanas movidas, o <see cref="ErrorBase" /> o más si no hubo manera. Devuelve también cuántas
    /// pantallas hay.
    /// </summary>
    public static (string, object?) GatherWindows()
    {
        // The script depends on user32 and dwmapi, so on any other system the task fails before
        // launching anything.
        if (!OperatingSystem.IsWindows()) return ("failed", new { error = "solo Windows" });
        // A fixed path is used instead of searching PATH, so a missing file fails here with a
        // clear message.
        if (!File.Exists(PowerShell)) return ("failed", new { error = "no se encuentra PowerShell en este equipo" });

        // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces;
        // another encoding would be rejected or misread.
        string codificado = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script));

        // Windows can only be moved from inside the user's desktop session, so the script is
        // launched there and this waits at most 20 seconds for it to finish.
        bool lanzado = UserSession.Launch(PowerShell,
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {codificado}",
                out string? quien, out int? codigo, true, TimeSpan.FromSeconds(20));
        // Monitors are counted before checking the result so every reply that reaches the end
        // includes the screen count.
        int? monitors = Count();
        if (!lanzado)
            return ("failed", new { error = $"no se pudo actuar en la sesión del usuario: {quien}" });
        // A null exit code means the wait timed out, so how many windows were moved is unknown.
        if (codigo is null) return ("failed", new { error = "el equipo no terminó de mover las ventanas a tiempo" });
        // Codes of 1000 or more, including 1001 from the script's catch, and negative values mean
        // failure; 0 up to 999 is a count of moved windows.
        if (codigo is >= ErrorBase or < 0) return ("failed", new { error = $"no se pudieron mover las ventanas (código {codigo})" });
        Log.Info($"gather_windows: {codigo} ventana(s) traída(s) a la pantalla principal; pantallas={monitors}");
        // Zero moved windows is still a success: every visible window was already on the main
        // screen.
        return ("completed", new { moved = codigo, monitors });
    }
}
