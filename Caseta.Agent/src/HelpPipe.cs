using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Caseta.Agent;

/// <summary>
/// La tubería local por la que la bandeja (que corre como el usuario) pide ayuda al
/// agente (que corre como SYSTEM). Una petición por conexión: el texto va en una línea
/// en JSON, para que sus saltos de línea no la partan, y vuelve una línea con la
/// respuesta del agente ("ok", "espera", "sin-conexion"…).
/// </summary>
public static class HelpPipe
{
    private const string Nombre = "CasetaAyuda";

    /// <summary>Lo que respondió el agente, o "" si no se le pudo preguntar.</summary>
    public static async Task<string> Enviar(string texto)
    {
        try
        {
            await using var tubo = new NamedPipeClientStream(".", Nombre, PipeDirection.InOut, PipeOptions.Asynchronous);
            await tubo.ConnectAsync(5000);
            using var lector = new StreamReader(tubo, leaveOpen: true);
            await using var escritor = new StreamWriter(tubo, leaveOpen: true) { AutoFlush = true };
            await escritor.WriteLineAsync(JsonSerializer.Serialize(texto));
            return await lector.ReadLineAsync() ?? "";
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>Atiende a un cliente tras otro, con <paramref name="responder"/>, hasta que se cancele.</summary>
    public static async Task Servir(Func<string, Task<string>> responder, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var tubo = Crear();
                await tubo.WaitForConnectionAsync(ct);
                using var lector = new StreamReader(tubo, leaveOpen: true);
                await using var escritor = new StreamWriter(tubo, leaveOpen: true) { AutoFlush = true };
                var linea = await lector.ReadLineAsync(ct);
                var texto = linea is null ? "" : JsonSerializer.Deserialize<string>(linea) ?? "";
                await escritor.WriteLineAsync(await responder(texto));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception e) { Log.Error("ayuda: " + e.Message); }
        }
    }

    private static NamedPipeServerStream Crear()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(Nombre, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // La bandeja corre como el usuario: los usuarios autenticados leen y escriben.
        var seguridad = new PipeSecurity();
        seguridad.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        seguridad.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(Nombre, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, seguridad);
    }
}
