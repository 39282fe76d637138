/*
 * Tests drive the agent directly, with no hub: each OrdenesTests instance builds an Agente over a
 * state file in a new temporary folder, so the constructor enrolls a fresh device, and commands
 * signed by Firmas go straight to Agente.Orden with a test-made OperatorKeys instead of the trust
 * anchors. The other classes check the status and inventory reports, the version comparison used
 * by self-update, and how Exec merges output and stops on timeout. Several tests start "sleep" and
 * "sh", so those programs must be on the path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Caseta.Agent;
using Caseta.Protocol;

namespace Caseta.Tests;

public class OrdenesTests
{
    /// <summary>
    /// Two fresh P-256 keys per run; Claves holds Sesion as its only session key and Critica as its
    /// only critical key, so Critica passes the critical-key check that Sesion fails.
    /// </summary>
    private static readonly ECDsa Sesion = Firmas.Clave(), Critica = Firmas.Clave();
    private static readonly OperatorKeys Claves = new([Signer.ExportPublicKeyPem(Sesion)], [Signer.ExportPublicKeyPem(Critica)]);

    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own folder, state file and
    /// device identity.
    /// </summary>
    private readonly string _ruta = Path.Combine(Path.GetTempPath(), "caseta-" + Guid.NewGuid(), "agent-state.json");
    private readonly Agente _agente;

    /// <summary>
    /// Nothing listens on port 9, and no test here calls Ejecutar, so the agent never tries to
    /// connect.
    /// </summary>
    public OrdenesTests() => _agente = new Agente("http://127.0.0.1:9", _ruta);

    /// <summary>
    /// destino defaults to this agent's own id so the command gets past the target check; passing
    /// another id tests that check.
    /// </summary>
    private Task<CommandResult> Orden(ECDsa clave, string accion, object parametros, string? destino = null) =>
        _agente.Orden("job", Firmas.Orden(clave, accion, parametros, destino ?? _agente.Estado.DeviceId!), Claves);

    /// <summary>
    /// Throws if Data is null, so use it only on results where a handler returned data.
    /// </summary>
    private static string? Campo(CommandResult r, string nombre) => r.Data!.Value.GetProperty(nombre).GetString();

    [Fact]
    public void ElAltaDaIdYClavesQueSeGuardan()
    {
        // Reloading from disk proves Enrolar saved the state, and the public PEM exported from the
        // saved private key must match the saved public PEM.
        var guardado = AgentState.Load(_ruta);
        Assert.True(guardado.Enrolled);
        Assert.Equal(_agente.Estado.DeviceId, guardado.DeviceId);
        using var clave = ECDsa.Create();
        clave.ImportFromPem(guardado.DevicePrivateKeyPem);
        Assert.Equal(guardado.DevicePublicKeyPem, Signer.ExportPublicKeyPem(clave));
    }

    [Fact]
    public async Task KillProcessCierraElProceso()
    {
        // sleep 60 is still running when the command arrives; WaitForExit(5000) confirms that the
        // kill ended it.
        using var hijo = Process.Start("sleep", "60");
        var r = await Orden(Critica, "kill_process", new { pid = hijo.Id, name = "sleep" });
        Assert.Equal("completed", r.State);
        Assert.Equal(_agente.Estado.DeviceId, r.DeviceId);
        Assert.True(hijo.WaitForExit(5000));
    }

    [Fact]
    public async Task LosManejadoresContestanSusErrores()
    {
        // Handler validation failures come back as "failed" with the reason inside Data, while an
        // unknown action fails in Orden itself and puts the reason in Error.
        var winget = await Orden(Critica, "software_install", new { id = "x; rm -rf /" });
        Assert.Equal("failed", winget.State);
        Assert.Equal("id de paquete no válido", Campo(winget, "note"));

        var custodia = await Orden(Critica, "bitlocker_escrow", new { });
        Assert.Equal("failed", custodia.State);
        Assert.Equal("falta la clave de custodia", Campo(custodia, "error"));

        var desconocida = await Orden(Critica, "restart_computer", new { });
        Assert.Equal("failed", desconocida.State);
        Assert.Equal("acción desconocida: restart_computer", desconocida.Error);
    }

    [Fact]
    public async Task RechazaClaveDeSesionRepeticionYOtroDestino()
    {
        var r = await Orden(Sesion, "kill_process", new { pid = 1, name = "init" });
        Assert.Equal(("failed", "esta acción requiere la clave crítica (Touch ID)"), (r.State, r.Error));

        // This first call registers the nonce and saves state even though restart_computer is
        // unknown, because the nonce is recorded before the action lookup.
        var cmd = Firmas.Orden(Critica, "restart_computer", new { }, _agente.Estado.DeviceId!);
        await _agente.Orden("a", cmd, Claves);
        // el nonce visto se guarda: tampoco vale tras recargar el estado
        var otra = new Agente("http://127.0.0.1:9", _ruta);
        Assert.Equal("orden repetida", (await otra.Orden("b", cmd, Claves)).Error);

        // "otro-equipo" is the only target, so Check rejects the command and its nonce is never
        // recorded.
        Assert.Equal("no es el destino", (await Orden(Critica, "kill_process", new { pid = 1, name = "x" }, "otro-equipo")).Error);
    }

    [Fact]
    public void UnConjuntoQueNoFirmaLaRaizNoCambiaNada()
    {
        // The set is signed by a throwaway key, not the recovery root, so after the rejection
        // neither the version nor the JSON is saved and the effective critical keys are still the
        // built-in instance.
        var json = JsonSerializer.Serialize(OperatorSetCodec.Sign(new OperatorSet
        {
            Version = 7, IssuedAt = DateTimeOffset.UtcNow, SessionPems = Claves.SessionPems, CriticalPems = Claves.CriticalPems,
        }, Firmas.Clave()));
        Assert.Equal("firma de la raíz inválida", _agente.Operadores(json));
        Assert.Equal(0, AgentState.Load(_ruta).OperatorSetVersion);
        Assert.Null(AgentState.Load(_ruta).SignedOperatorSetJson);
        Assert.Same(TrustAnchors.CriticalPems, TrustAnchors.EffectiveKeys(_agente.Estado).CriticalPems);
    }
}

public class InformesTests
{
    [Fact]
    public void ElEstadoLlevaSusCamposYLaVersion()
    {
        var (json, corte) = Status.Collect();
        var raiz = JsonDocument.Parse(json).RootElement;
        Assert.Equal(AgentInfo.Version, raiz.GetProperty("version").GetString());
        foreach (var campo in new[] { "discos", "antivirus", "ultima_update", "reinicio_pendiente", "reboots_inesperados", "bateria" })
            Assert.True(raiz.TryGetProperty(campo, out _), campo);
        Assert.InRange(corte, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
    }

    [Fact]
    public void ElInventarioQuitaProgramasHastaCaber()
    {
        // 1000 entries of about 220 characters each are far over the limit, so programs must be
        // dropped until the JSON is under 90,000 bytes, while programasTotal still counts all
        // 1000.
        var programas = Enumerable.Range(0, 1000)
            .Select(i => new Inventory.Programa($"Programa {i} {new string('x', 200)}", "1.0." + i, "Editor", "20260101")).ToList();
        var json = Inventory.ToJsonWithinLimits(new Inventory.Snapshot(null, null, null, null, null, null, null, null, null, programas));
        var raiz = JsonDocument.Parse(json).RootElement;
        Assert.InRange(System.Text.Encoding.UTF8.GetByteCount(json), 1, 90_000);
        Assert.Equal(1000, raiz.GetProperty("programasTotal").GetInt32());
        Assert.InRange(raiz.GetProperty("programas").GetArrayLength(), 1, 399);
        Assert.Equal(AgentInfo.Version, raiz.GetProperty("version").GetString());
    }
}

public class AutoactualizacionTests
{
    [Fact]
    public void SoloVersionesMasNuevasQueLaQueCorre()
    {
        // Only a strictly greater version counts as newer: an equal version and an older one both
        // give false.
        Assert.Equal(Version.Parse(AgentInfo.Version), AgentBinary.LeerVersion(typeof(Agente).Assembly.Location));
        Assert.True(AgentBinary.EsMasNueva(new Version(2026, 11, 30, 2)));
        Assert.False(AgentBinary.EsMasNueva(Version.Parse(AgentInfo.Version)));
        Assert.False(AgentBinary.EsMasNueva(new Version(2025, 12, 1, 9)));
    }

    [Fact]
    public async Task ExecJuntaLaSalidaYCortaAlPasarseElTiempo()
    {
        var r = await Exec.Run("sh", ["-c", "echo uno; echo dos >&2; exit 3"], TimeSpan.FromSeconds(10));
        Assert.Equal((3, false), (r.Code, r.TimedOut));
        // Lines from stdout and stderr arrive in no fixed order, so they are sorted before
        // comparing.
        Assert.Equal(["dos", "uno"], Exec.Cola(r.Output).Split('\n').Order());

        // With a 300 ms limit against sleep 30, the process tree is killed and Code is -1.
        var lento = await Exec.Run("sleep", ["30"], TimeSpan.FromMilliseconds(300));
        Assert.True(lento.TimedOut);
        Assert.NotEqual(0, lento.Code);
    }
}
