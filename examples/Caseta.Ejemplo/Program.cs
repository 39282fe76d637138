// Ejemplo de Caseta.Protocol desde el lado del operador: claves, una orden firmada y la
// política del agente, un conjunto de operadores firmado por la raíz, una respuesta
// sellada, una petición firmada y una tabla de winget.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Caseta.Protocol;

// Runs the protocol helpers end to end with throwaway P-256 keys, printing one line per check. A
// single timestamp, ahora, serves both as issue time and as the verifier's clock, so every check
// sees the same instant. The root key signs only the operator set and is never part of the
// OperatorKeys handed to the command policy.
var ahora = DateTimeOffset.UtcNow;
using var raiz = ECDsa.Create(ECCurve.NamedCurves.nistP256);
using var sesion = ECDsa.Create(ECCurve.NamedCurves.nistP256);
using var critica = ECDsa.Create(ECCurve.NamedCurves.nistP256);
// The session key goes in the first list and the critical key in the second; the root key is in
// neither.
var claves = new OperatorKeys([Signer.ExportPublicKeyPem(sesion)], [Signer.ExportPublicKeyPem(critica)]);

// Every command built here has the same params, target and five-minute window, so the two checks
// below differ only in the action name.
SignedCommand Firmar(ECDsa clave, string accion)
{
    var payload = new CommandPayload
    {
        Version = 1, Action = accion, Params = JsonDocument.Parse("""{"pid":4242,"name":"notepad"}""").RootElement,
        Targets = ["equipo-1"], OperatorId = "ana", Nonce = Guid.NewGuid().ToString(),
        IssuedAt = ahora, ExpiresAt = ahora.AddMinutes(5),
    };
    // The signature covers the canonical JSON of the payload, so a verifier must canonicalize it
    // the same way before checking.
    return new SignedCommand { Payload = payload, Sig = Convert.ToBase64String(Signer.SignDer(clave, CanonicalJson.Serialize(payload))) };
}

// A null reason from Check means the command passed, hence the fallback text.
Console.WriteLine("list_processes con la clave de sesión: " + (CommandPolicy.Check(Firmar(sesion, "list_processes"), claves, "equipo-1", ahora) ?? "aceptada"));
Console.WriteLine("kill_process con la clave de sesión: " + (CommandPolicy.Check(Firmar(sesion, "kill_process"), claves, "equipo-1", ahora) ?? "aceptada"));

var conjunto = new OperatorSet { Version = 2, SessionPems = claves.SessionPems, CriticalPems = claves.CriticalPems, IssuedAt = ahora };
var json = JsonSerializer.Serialize(OperatorSetCodec.Sign(conjunto, raiz));
Console.WriteLine("conjunto v2 sobre la v1: " + (OperatorTrust.CheckUpdate(json, Signer.ExportPublicKeyPem(raiz), 1, out _) ?? "aceptado"));
// Passing 2 as the stored version replays the same version-2 set, and the returned reason is
// printed without a fallback.
Console.WriteLine("el mismo conjunto otra vez: " + OperatorTrust.CheckUpdate(json, Signer.ExportPublicKeyPem(raiz), 2, out _));

using var reply = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
// Sealing needs only the base64 public key; opening needs the matching private ECDH key.
var sellada = SealedReplyCodec.Seal(Convert.ToBase64String(reply.ExportSubjectPublicKeyInfo()), "Contraseña-temporal-1");
Console.WriteLine($"respuesta sellada ({sellada.Ciphertext.Length} caracteres) abierta: {SealedReplyCodec.Open(reply, sellada)}");

var cuerpo = Encoding.UTF8.GetBytes("""{"q":"firefox"}""");
var ts = RequestSigner.Iso(ahora);
// The signed string binds method, path, timestamp and body bytes, and Verify gets those same four
// plus ahora as its clock.
var firma = Convert.ToBase64String(Signer.SignDer(sesion, RequestSigner.CanonicalRequest("POST", "/orden/equipo-1", ts, cuerpo)));
Console.WriteLine("petición firmada verificada: " + RequestSigner.Verify(sesion, "POST", "/orden/equipo-1", ts, cuerpo, firma, ahora));

var tabla = """
    Nombre           Id                   Versión
    ---------------------------------------------
    Mozilla Firefox  Mozilla.Firefox      133.0
    Node.js LTS      OpenJS.NodeJS.LTS    22.12.0
    """;
// Cells are read back by the names passed in.
foreach (var fila in WingetTable.Parse(tabla, ["nombre", "id", "version"]))
    Console.WriteLine($"winget: {fila["id"]} {fila["version"]}");
