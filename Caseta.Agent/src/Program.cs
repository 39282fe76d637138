using System.ServiceProcess;

namespace Caseta.Agent;

/// <summary>
/// Versión del agente, un único sitio.
/// </summary>
public static class AgentInfo
{
    public const string Version = "2026.11.30.1";
}

/// <summary>
/// Envío inmediato del inventario, si hay quien lo haya conectado.
/// </summary>
public static class InventarioAhora
{
    /// <summary>
    /// Null until something assigns it, so callers must check before invoking.
    /// </summary>
    public static Func<Task>? Enviar;
}

public static class Program
{
    /// <summary>
    /// <c>Caseta --hub &lt;url&gt;</c>: el agente (como servicio de Windows si lo arranca el
    /// administrador de servicios). <c>Caseta --bandeja</c>: el icono de la bandeja.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--bandeja"))
#if WINDOWS
            return Tray.Run();
#else
            return 1;
#endif
        int i = Array.IndexOf(args, "--hub");
        if (i < 0 || i + 1 >= args.Length)
        {
            Console.Error.WriteLine("uso: Caseta --hub <url> | Caseta --bandeja");
            return 2;
        }
        var agente = new Agente(args[i + 1], AgentState.DefaultPath);
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new Servicio(agente));
            return 0;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        agente.Ejecutar(cts.Token).GetAwaiter().GetResult();
        return 0;
    }

    /// <summary>El agente como servicio de Windows, con el supervisor de la bandeja.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class Servicio(Agente agente) : ServiceBase
    {
        private readonly CancellationTokenSource _cts = new();
        private Task? _tarea;

        protected override void OnStart(string[] args)
        {
            _tarea = agente.Ejecutar(_cts.Token);
#if WINDOWS
            Tray.StartSupervisor();
#endif
        }

        protected override void OnStop()
        {
            _cts.Cancel();
            _tarea?.Wait(TimeSpan.FromSeconds(20));
        }
    }
}
