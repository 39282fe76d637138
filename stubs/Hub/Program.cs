// STAND-IN del hub de los operadores: el hub real es un servidor que manda sobre otros
// equipos y no se rehace aquí. Esto solo deja que el agente corra: acepta su saludo
// firmado, imprime una línea por cada cosa que manda y, para el operador, reenvía órdenes
// y conjuntos de operadores ya firmados (no firma nada) y guarda los resultados.
using System.Collections.Concurrent;
using Caseta.Protocol;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
// El agente deja el inventario por debajo de 110.000 bytes.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 128 * 1024);
builder.Services.AddSingleton<Registro>();
var app = builder.Build();
app.MapHub<AgentesHub>("/hub");

app.MapPost("/orden/{deviceId}", async (string deviceId, Pedido pedido, Registro registro, IHubContext<AgentesHub> hub) =>
{
    if (!registro.Conexiones.TryGetValue(deviceId, out var conexion)) return Results.NotFound();
    await hub.Clients.Client(conexion).SendAsync("Orden", pedido.JobId, pedido.Cmd);
    return Results.Accepted($"/resultados/{pedido.JobId}");
});

app.MapGet("/resultados/{jobId}", (string jobId, Registro registro) =>
    registro.Resultados.TryGetValue(jobId, out var r) ? Results.Ok(r) : Results.NotFound());

app.MapPost("/operadores/{deviceId}", async (string deviceId, HttpRequest req, Registro registro,
                                              IHubContext<AgentesHub> hub, CancellationToken ct) =>
{
    if (!registro.Conexiones.TryGetValue(deviceId, out var conexion)) return Results.NotFound();
    var json = await new StreamReader(req.Body).ReadToEndAsync(ct);
    var motivo = await hub.Clients.Client(conexion).InvokeAsync<string?>("Operadores", json, ct);
    return Results.Ok(new { aceptado = motivo is null, motivo });
});

app.Run();

record Pedido(string JobId, SignedCommand Cmd);

class Registro
{
    public ConcurrentDictionary<string, string> Claves { get; } = new();
    public ConcurrentDictionary<string, string> Conexiones { get; } = new();
    public ConcurrentDictionary<string, CommandResult> Resultados { get; } = new();
}

class AgentesHub(Registro registro) : Hub
{
    private string Equipo => Context.Items["equipo"] as string ?? throw new HubException("falta el saludo");

    public bool Hello(string deviceId, string devicePublicKeyPem, string timestamp, string signature)
    {
        var valido = AgentHello.Verify(devicePublicKeyPem, deviceId, Context.ConnectionId, timestamp, signature, DateTimeOffset.UtcNow)
            // la primera clave que enseña un equipo es la suya
            && registro.Claves.GetOrAdd(deviceId, devicePublicKeyPem) == devicePublicKeyPem;
        Console.WriteLine($"Hello {deviceId}: {(valido ? "aceptado" : "rechazado")}");
        if (!valido) return false;
        Context.Items["equipo"] = deviceId;
        registro.Conexiones[deviceId] = Context.ConnectionId;
        return true;
    }

    public void Resultado(CommandResult r)
    {
        registro.Resultados[r.JobId] = r;
        Console.WriteLine($"Resultado {Equipo}: {r.JobId} {r.State} {r.Error}");
    }

    public void Estado(string json) => Console.WriteLine($"Estado {Equipo}: {json}");

    public void Inventario(string json) => Console.WriteLine($"Inventario {Equipo}: {json.Length} bytes");

    public void Ayuda(string texto) => Console.WriteLine($"Ayuda {Equipo}: {texto}");
}
