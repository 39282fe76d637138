using System.Security.Cryptography;
using System.Text.Json;
using Caseta.Protocol;
using Microsoft.AspNetCore.SignalR.Client;

namespace Caseta.Agent;

/// <summary>
/// El agente en marcha: su estado (identidad, conjunto de operadores, nonces vistos),
/// las órdenes firmadas que le manda el hub de los operadores, los informes de estado e
/// inventario y las peticiones de ayuda de la bandeja.
/// </summary>
public sealed class Agente
{
    private readonly string _hub;
    private readonly string _rutaEstado;
    private readonly HubConnection _conexion;
    private DateTimeOffset _ultimaAyuda = DateTimeOffset.MinValue;

    public AgentState Estado { get; }

    public Agente(string hub, string rutaEstado)
    {
        _hub = hub;
        _rutaEstado = rutaEstado;
        Estado = AgentState.Load(rutaEstado);
        if (!Estado.Enrolled) Enrolar();
        Log.Info(TrustAnchors.DescribirConfianza(Estado));
        _conexion = new HubConnectionBuilder().WithUrl(hub.TrimEnd('/') + "/hub").WithAutomaticReconnect().Build();
    }

    /// <summary>Identidad nueva: un id y un par de claves P-256 propios del equipo.</summary>
    private void Enrolar()
    {
        using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        lock (Estado.Gate)
        {
            Estado.DeviceId = Guid.NewGuid().ToString();
            Estado.DevicePrivateKeyPem = clave.ExportPkcs8PrivateKeyPem();
            Estado.DevicePublicKeyPem = Signer.ExportPublicKeyPem(clave);
            Estado.Save(_rutaEstado);
        }
        Log.Info($"Equipo dado de alta con el id {Estado.DeviceId}.");
    }

    /// <summary>Conecta con el hub y atiende hasta que se cancele.</summary>
    public async Task Ejecutar(CancellationToken ct)
    {
        // La orden se atiende aparte: una instalación larga no para la recepción de otras.
        _conexion.On<string, SignedCommand>("Orden", (jobId, cmd) =>
            _ = Task.Run(() => Atender(jobId, cmd)));
        _conexion.On<string, string?>("Operadores", Operadores);
        _conexion.Reconnected += _ => AlConectar();
        // Cuando la reconexión automática se rinde, se vuelve a empezar.
        _conexion.Closed += _ => ct.IsCancellationRequested ? Task.CompletedTask : Conectar(ct);
        InventarioAhora.Enviar = EnviarInventario;
        var ayuda = HelpPipe.Servir(Ayuda, ct);
        try
        {
            await Conectar(ct);
            while (true)
            {
                await Task.Delay(Status.Every, ct);
                await Informar();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        await _conexion.StopAsync();
        await ayuda;
    }

    /// <summary>La primera conexión se reintenta hasta que el hub conteste.</summary>
    private async Task Conectar(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                await _conexion.StartAsync(ct);
                break;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                Log.Error($"hub: sin conexión con {_hub}: {e.Message}");
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        Log.Info($"hub: conectado a {_hub}.");
        await AlConectar();
    }

    /// <summary>Tras cada conexión: el saludo firmado con la clave del equipo, y el informe.</summary>
    private async Task AlConectar()
    {
        try
        {
            var ahora = RequestSigner.Iso(DateTimeOffset.UtcNow);
            using var clave = ECDsa.Create();
            clave.ImportFromPem(Estado.DevicePrivateKeyPem);
            var firma = AgentHello.Sign(clave, Estado.DeviceId!, _conexion.ConnectionId!, ahora);
            if (await _conexion.InvokeAsync<bool>("Hello", Estado.DeviceId, Estado.DevicePublicKeyPem, ahora, firma))
                Log.Info($"hub: saludo aceptado ({Estado.DeviceId}).");
            else
                Log.Error("hub: el hub no aceptó el saludo.");
        }
        catch (Exception e) { Log.Error("hub: saludo: " + e.Message); }
        await Informar();
    }

    /// <summary>
    /// El estado, y el inventario si toca. La marca de Status se guarda solo cuando el hub
    /// tomó el informe.
    /// </summary>
    private async Task Informar()
    {
        if (_conexion.State != HubConnectionState.Connected) return;
        try
        {
            var (json, corte) = Status.Collect();
            await _conexion.InvokeAsync("Estado", json);
            Status.GuardarMarca(corte);
            if (Inventory.IsDue()) await EnviarInventario();
        }
        catch (Exception e) { Log.Error("informe: " + e.Message); }
    }

    private async Task EnviarInventario()
    {
        await _conexion.InvokeAsync("Inventario", Inventory.ToJsonWithinLimits(Inventory.Gather()));
        Inventory.MarkSent();
    }

    private async Task Atender(string jobId, SignedCommand cmd)
    {
        var resultado = await Orden(jobId, cmd, TrustAnchors.EffectiveKeys(Estado));
        try { await _conexion.InvokeAsync("Resultado", resultado); }
        catch (Exception e) { Log.Error($"orden {jobId}: no se pudo entregar el resultado: {e.Message}"); }
    }

    /// <summary>
    /// Comprueba la orden (firma, vigencia, destino, nonce sin repetir) con las
    /// <paramref name="claves"/> dadas; si vale, avisa al usuario y la ejecuta.
    /// </summary>
    public async Task<CommandResult> Orden(string jobId, SignedCommand cmd, OperatorKeys claves)
    {
        var p = cmd.Payload;
        string? motivo;
        lock (Estado.Gate)
        {
            Estado.PruneNonces();
            motivo = CommandPolicy.Check(cmd, claves, Estado.DeviceId!, DateTimeOffset.UtcNow);
            if (motivo is null && !Estado.RegisterNonce(p.Nonce, p.ExpiresAt)) motivo = "orden repetida";
            Estado.Save(_rutaEstado);
        }
        if (motivo is not null)
        {
            Log.Error($"orden {jobId} ({p.Action}) rechazada: {motivo}");
            return Resultado(jobId, "failed", null, motivo);
        }
        if (!Manejadores().TryGetValue(p.Action, out var m))
            return Resultado(jobId, "failed", null, "acción desconocida: " + p.Action);

        Log.Info($"orden {jobId}: {p.Action} (de {p.OperatorId})");
        UserNotifier.Notify($"El técnico va a {m.Aviso} en este equipo.");
        try
        {
            var (estado, datos) = await m.Hacer(p.Params);
            return Resultado(jobId, estado, datos, null);
        }
        catch (Exception e)
        {
            Log.Error($"orden {jobId} ({p.Action}): {e.Message}");
            return Resultado(jobId, "failed", null, e.Message);
        }
    }

    private CommandResult Resultado(string jobId, string estado, object? datos, string? error) => new()
    {
        JobId = jobId,
        DeviceId = Estado.DeviceId!,
        State = estado,
        Data = datos is null ? null : JsonSerializer.SerializeToElement(datos),
        Error = error,
        FinishedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>Cada acción con lo que se le dice al usuario y lo que la hace.</summary>
    private Dictionary<string, (string Aviso, Func<JsonElement, Task<(string, object?)>> Hacer)> Manejadores() => new()
    {
        ["list_users"] = ("ver las cuentas de usuario", _ => Task.FromResult(LocalUsers.List())),
        ["local_user_reset_password"] = ("cambiar la contraseña de una cuenta", p => Task.FromResult(LocalUsers.ResetPassword(p))),
        ["local_user_set_admin"] = ("cambiar los permisos de administrador de una cuenta", p => Task.FromResult(LocalUsers.SetAdmin(p))),
        ["local_user_enable"] = ("activar o desactivar una cuenta", p => Task.FromResult(LocalUsers.Enable(p))),
        ["gather_windows"] = ("traer las ventanas a la pantalla principal", _ => Task.FromResult(Monitors.GatherWindows())),
        ["list_processes"] = ("ver los programas en marcha", _ => ProcessesServices.ListProcesses()),
        ["kill_process"] = ("cerrar un programa", p => Task.FromResult(ProcessesServices.Kill(p))),
        ["list_services"] = ("ver los servicios", _ => Task.FromResult(ProcessesServices.ListServices())),
        ["service_control"] = ("arrancar o parar un servicio", p => Task.FromResult(ProcessesServices.ControlService(p))),
        ["software_search"] = ("buscar programas", p => Winget.Search(p)),
        ["software_updates"] = ("ver qué programas tienen actualización", _ => Winget.Updates()),
        ["software_install"] = ("instalar un programa", p => Winget.Change("software_install", p)),
        ["software_upgrade"] = ("actualizar programas", p => Winget.Change("software_upgrade", p)),
        ["software_uninstall"] = ("desinstalar un programa", p => Winget.Change("software_uninstall", p)),
        ["windows_updates"] = ("ver las actualizaciones de Windows pendientes", async _ => await WindowsUpdate.List()),
        ["windows_updates_install"] = ("instalar las actualizaciones de Windows", async _ => await WindowsUpdate.Install()),
        ["bitlocker_escrow"] = ("guardar las claves de recuperación de BitLocker", p => Task.FromResult(BitLocker.Escrow(p))),
        ["lock_device"] = ("bloquear el equipo", p => BitLocker.Lock(p)),
        ["update_agent"] = ("actualizar el agente de soporte", async p => await SelfUpdate.Run(p, _hub)),
    };

    /// <summary>
    /// Conjunto de operadores nuevo: se guarda solo si lo firma la raíz de recuperación y
    /// su versión es mayor que la guardada. Devuelve null, o el motivo del rechazo.
    /// </summary>
    public string? Operadores(string json)
    {
        lock (Estado.Gate)
        {
            var motivo = OperatorTrust.CheckUpdate(json, TrustAnchors.RecoveryRootPem, Estado.OperatorSetVersion, out var aceptado);
            if (motivo is not null)
            {
                Log.Error("operadores: conjunto rechazado: " + motivo);
                return motivo;
            }
            Estado.SignedOperatorSetJson = json;
            Estado.OperatorSetVersion = aceptado!.Set.Version;
            Estado.Save(_rutaEstado);
        }
        Log.Info(TrustAnchors.DescribirConfianza(Estado));
        return null;
    }

    /// <summary>Petición de ayuda de la bandeja: al hub, como mucho una cada dos minutos.</summary>
    private async Task<string> Ayuda(string texto)
    {
        if (_conexion.State != HubConnectionState.Connected) return "sin-conexion";
        if (DateTimeOffset.UtcNow - _ultimaAyuda < TimeSpan.FromMinutes(2)) return "espera";
        await _conexion.InvokeAsync("Ayuda", texto);
        _ultimaAyuda = DateTimeOffset.UtcNow;
        Log.Info("ayuda: aviso enviado al técnico.");
        return "ok";
    }
}
