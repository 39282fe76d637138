using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Caseta.Agent;
using Caseta.Protocol;

namespace Caseta.Tests;

/// <summary>
/// El agente tal como lo arranca Program, contra el stand-in del hub en un puerto de
/// loopback. Las dos pruebas usan la tubería de ayuda, por eso van en la misma clase
/// (xunit no las corre a la vez).
/// </summary>
public class HubTests
{
    private static string RutaEstado() => Path.Combine(Path.GetTempPath(), "caseta-" + Guid.NewGuid(), "agent-state.json");

    private static string UrlLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{puerto}";
    }

    private static async Task<T> Esperar<T>(Func<Task<T?>> intento)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await intento() is { } x) return x;
            await Task.Delay(200);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task SinHubLaAyudaContestaSinConexion()
    {
        var agente = new Agente(UrlLibre(), RutaEstado());
        using var cts = new CancellationTokenSource();
        var tarea = agente.Ejecutar(cts.Token);
        Assert.Equal("sin-conexion", await HelpPipe.Enviar("hola"));
        cts.Cancel();
        await tarea;
    }

    [Fact]
    public async Task ElAgenteSaludaInformaContestaOrdenesYPideAyuda()
    {
        var url = UrlLibre();
        var lineas = new ConcurrentQueue<string>();
        using var hub = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Hub.dll"), "--urls", url])
                { RedirectStandardOutput = true, UseShellExecute = false },
        };
        hub.OutputDataReceived += (_, e) => { if (e.Data != null) lineas.Enqueue(e.Data); };
        hub.Start();
        hub.BeginOutputReadLine();
        var agente = new Agente(url, RutaEstado());
        using var cts = new CancellationTokenSource();
        var tarea = agente.Ejecutar(cts.Token);
        try
        {
            var id = agente.Estado.DeviceId!;
            using var http = new HttpClient { BaseAddress = new Uri(url) };
            // Firmada con una clave que las anclas no tienen.
            var cmd = Firmas.Orden(Firmas.Clave(), "list_processes", new { }, id);
            // El hub conoce el equipo en cuanto acepta su saludo.
            await Esperar(async () => await Intentar(() => http.PostAsJsonAsync($"/orden/{id}", new { jobId = "j1", cmd })) is { IsSuccessStatusCode: true } ? "" : null);
            await Esperar(() => Task.FromResult(lineas.FirstOrDefault(l => l == $"Hello {id}: aceptado")));

            var r = await Esperar(async () => (await http.GetAsync("/resultados/j1")) is { IsSuccessStatusCode: true } ok
                ? await ok.Content.ReadFromJsonAsync<CommandResult>() : null);
            Assert.Equal(("failed", "firma inválida", id), (r.State, r.Error, r.DeviceId));
            await Esperar(() => Task.FromResult(lineas.FirstOrDefault(l => l.StartsWith($"Estado {id}: {{"))));

            Assert.Equal("ok", await HelpPipe.Enviar("No me\nfunciona la impresora"));
            // "" solo dice que la tubería estaba entre dos clientes (en Linux es un socket que se vuelve a abrir).
            Assert.Equal("espera", await Esperar(async () => await HelpPipe.Enviar("¿Hay alguien?") is { Length: > 0 } s ? s : null));
            await Esperar(() => Task.FromResult(lineas.FirstOrDefault(l => l == $"Ayuda {id}: No me")));
        }
        finally
        {
            cts.Cancel();
            await tarea;
            hub.Kill();
        }
    }

    private static async Task<HttpResponseMessage?> Intentar(Func<Task<HttpResponseMessage>> peticion)
    {
        try { return await peticion(); }
        catch (HttpRequestException) { return null; }
    }
}
