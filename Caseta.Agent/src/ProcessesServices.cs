using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using Caseta.Protocol;

namespace Caseta.Agent;

/// <summary>
/// Procesos y servicios de Windows — el Administrador de tareas y servicios.msc
/// de toda la vida, pero a distancia y en los dominios del cliente del técnico.
///
/// Procesos: Process (System.Diagnostics) + la CPU SEGUNDO A SEGUNDO — TotalProcessorTime
/// es un contador acumulado, así que la carga se calcula entre dos muestras.
/// Servicios: ServiceController (System.ServiceProcess, paquete NuGet del propio Microsoft).
/// </summary>
public static class ProcessesServices
{
    /// <summary>Los que nunca se matan/paran — el propio agente, el visor, y el río bajo el hielo de Windows.</summary>
    private static readonly HashSet<string> ProcesosIntocables = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "svchost", "dwm", "fontdrvhost", "Memory Compression", "MsMpEng",
        "rustdesk", "Caseta",                  // el propio acceso remoto y este agente
    };

    private static readonly HashSet<string> ServiciosIntocables = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "EventLog", "Schedule", "PlugPlay", "Power", "BFE", "mpssvc",
        "Winmgmt", "gpsvc", "ProfSvc", "CryptSvc", "Dhcp", "Dnscache", "nsi",
        "WinDefend", "RustDesk", "TermService", "UserManager", "CoreMessagingRegistrar", "SystemEventsBroker", "BrokerInfrastructure",
    };

    public sealed record Proc(int ProcessId, string nombre, double CpuPercent, double MemoryMb, int sesion, string usuario);

    public static async Task<(string, object?)> ListProcesses()
    {
        var antes = new Dictionary<int, TimeSpan>();
        var procs = Process.GetProcesses();
        // Processes that refuse access get no first sample and report 0% CPU.
        foreach (var p in procs) { try { antes[p.Id] = p.TotalProcessorTime; } catch { } }
        await Task.Delay(1000);                                   // la muestra: ¿cuánto trabajó cada uno en un segundo?

        var nProc = Environment.ProcessorCount;
        var usuarios = new Dictionary<int, string>();
        var lista = new List<Proc>();
        foreach (var p in procs)
        {
            try
            {
                double cpu = 0;
                // Percent of the whole machine over the one-second window: CPU milliseconds /
                // (1000 × cores) × 100. For example, 2000 ms on 8 cores gives 2000 / 80 = 25%.
                try { if (antes.TryGetValue(p.Id, out var t0)) cpu = (p.TotalProcessorTime - t0).TotalMilliseconds / (10.0 * nProc); } catch { }   // % del total de la máquina
                // Looked up once per session, not once per process.
                if (!usuarios.TryGetValue(p.SessionId, out var user)) usuarios[p.SessionId] = user = UsuarioDeSesion(p.SessionId);
                lista.Add(new Proc(p.Id, p.ProcessName, Math.Round(Math.Max(cpu, 0), 1), Math.Round(p.WorkingSet64 / 1048576.0), p.SessionId, user));
            }
            catch { }                                             // el proceso pudo morir entre la lista y aquí — da igual
            finally { p.Dispose(); }
        }
        // The ranking weighs 1% CPU like 50 MB, so 2% CPU ranks like 100 MB. Only the top 150 are
        // sent.
        var top = lista.OrderByDescending(x => x.CpuPercent * 50 + x.MemoryMb).Take(150).ToList();   // los gordos primero
        return ("completed", new { nproc = nProc, procesos = top });
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr srv, int sesion, int clase, out IntPtr buf, out int bytes);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr p);

    internal static string UsuarioDeSesion(int sesion)
    {
        // Session 0 holds services and has no logged-on user, so it is not queried.
        if (sesion == 0) return "sistema";
        const int WTSUserName = 5, WTSDomainName = 7;
        var user = Info(sesion, WTSUserName);
        var dominio = Info(sesion, WTSDomainName);
        return user.Length > 0 ? (dominio.Length > 0 ? dominio + "\\" + user : user) : "";
    }

    private static string Info(int sesion, int clase)
    {
        // On failure nothing was allocated, so there is nothing to free.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sesion, clase, out var buf, out _)) return "";
        try { return Marshal.PtrToStringUni(buf) ?? ""; }
        finally { WTSFreeMemory(buf); }
    }

    public static (string, object?) Kill(JsonElement p)
    {
        if (!p.TryGetProperty("pid", out var pidEl) || !pidEl.TryGetInt32(out var pid) ||
            !p.TryGetProperty("name", out var nameEl) || nameEl.GetString() is not { } name)
            return ("failed", new { error = "faltan pid y nombre" });
        // The refusal uses the name from the request, which must match the real process name.
        if (ProcesosIntocables.Contains(name))
            return ("failed", new { error = $"{name} no se puede cerrar desde aquí" });
        // Only a vanished pid is turned into "failed". Other errors, such as access denied, go to
        // the caller.
        try
        {
            using var h = Process.GetProcessById(pid);
            // The pid may now belong to another program, so it must still carry the name the
            // caller gave. This also stops a protected process being reached under a different
            // name.
            if (!string.Equals(h.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                return ("failed", new { error = "ese proceso ya no existe (el número es de otro programa)" });
            h.Kill();                  // sus hijos no acompañan — “terminar proceso” es solo ese proceso
            h.WaitForExit(5000);
            return ("completed", new { name, pid });
        }
        catch (ArgumentException) { return ("failed", new { error = "ese proceso ya no existe" }); }
    }

    // ---------------------------------------------------------------- services

    public static (string, object?) ListServices()
    {
        // Each controller is disposed inside the projection, so only copied strings leave it.
        var lista = ServiceController.GetServices().Select(s =>
        {
            using (s)
            {
                string arranque;
                // Some services throw when asked for StartType.
                try { arranque = s.StartType.ToString(); } catch { arranque = "?"; }
                return new
                {
                    nombre = s.ServiceName,
                    visible = s.DisplayName.Length > 80 ? s.DisplayName[..80] : s.DisplayName,
                    estado = s.Status.ToString(),
                    arranque,
                    protegido = ServiciosIntocables.Contains(s.ServiceName),   // Schedule, EventLog… — pararlos rompe Windows
                };
            }
        })
        .OrderBy(s => s.visible)
        .Take(300)
        .ToList();
        return ("completed", new { servicios = lista });
    }

    public static (string, object?) ControlService(JsonElement p)
    {
        var nombre = p.TryGetProperty("name", out var n) ? n.GetString() : null;
        var op = p.TryGetProperty("op", out var o) ? o.GetString() : null;
        if (nombre is null || op is not ("start" or "stop" or "restart")) return ("failed", new { error = "faltan nombre u operación" });
        // Protected services may be started but never stopped or restarted.
        if (op != "start" && ServiciosIntocables.Contains(nombre))
            return ("failed", new { error = $"{nombre} no se puede parar desde aquí" });

        // El nombre nunca se manda a un shell — si no existe, fuera.
        if (!ServiceController.GetServices().Any(s => { using var _s = s; return s.ServiceName.Equals(nombre, StringComparison.OrdinalIgnoreCase); }))
            return ("failed", new { error = "no existe ese servicio" });

        // The name is known to exist at this point, compared ignoring case.
        using var sc = new ServiceController(nombre);
        var espera = TimeSpan.FromSeconds(60);
        // A stopped service skips the stop, so "restart" on it just starts it. WaitForStatus
        // throws if the 60 s pass.
        if ((op is "stop" or "restart") && sc.Status != ServiceControllerStatus.Stopped)
        { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, espera); }
        if (op is "start" or "restart")
        { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, espera); }
        // Status is cached by ServiceController and would otherwise show the state from before
        // Stop/Start.
        sc.Refresh();
        return ("completed", new { nombre, estado = sc.Status.ToString() });
    }
}
