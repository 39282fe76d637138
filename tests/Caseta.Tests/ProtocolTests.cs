/*
 * Unit tests for the protocol layer. They check that signed commands are accepted only with the
 * right key tier, time window and target, and that root-signed operator sets replace the built-in
 * anchor only when newer. They also cover the agent hello and request signatures with their time
 * limits, the sealing of replies to an operator's key, and parsing of winget's fixed-width tables.
 * Keys come from Firmas.Clave() and are created per class, so no test depends on another.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Caseta.Protocol;

namespace Caseta.Tests;

public class CommandPolicyTests
{
    /// <summary>
    /// Two separate keys: the session key may sign routine actions, while only the critical key may
    /// sign actions such as kill_process.
    /// </summary>
    private static readonly ECDsa Sesion = Firmas.Clave(), Critica = Firmas.Clave();
    private static readonly OperatorKeys Claves = new([Signer.ExportPublicKeyPem(Sesion)], [Signer.ExportPublicKeyPem(Critica)]);
    /// <summary>
    /// Captured once so that every command's timestamp and the policy check measure against the
    /// same instant.
    /// </summary>
    private static readonly DateTimeOffset Ahora = DateTimeOffset.UtcNow;

    /// <summary>
    /// Returns null when the command is accepted and a Spanish rejection reason otherwise; the
    /// expected target is always "equipo".
    /// </summary>
    private static string? Check(SignedCommand cmd) => CommandPolicy.Check(cmd, Claves, "equipo", Ahora);

    [Fact]
    public void AceptaLaOrdenBienFirmadaParaEsteEquipo()
    {
        Assert.Null(Check(Firmas.Orden(Sesion, "list_processes", new { }, "equipo", Ahora)));
        Assert.Null(Check(Firmas.Orden(Critica, "kill_process", new { pid = 1 }, "equipo", Ahora)));
    }

    [Fact]
    public void RechazaFirmaClaveFechasYDestino()
    {
        Assert.Equal("firma inválida", Check(Firmas.Orden(Firmas.Clave(), "list_processes", new { }, "equipo", Ahora)));
        // A valid session signature is still refused for kill_process, so key tier is checked per
        // action and not just signature validity.
        Assert.Equal("esta acción requiere la clave crítica (Touch ID)", Check(Firmas.Orden(Sesion, "kill_process", new { }, "equipo", Ahora)));
        // Issued ten minutes ago, three minutes ahead, or with a sixteen-minute validity: each
        // fails on its own rule, with a distinct message.
        Assert.Equal("orden caducada", Check(Firmas.Orden(Sesion, "list_processes", new { }, "equipo", Ahora.AddMinutes(-10))));
        Assert.Equal("orden con fecha futura", Check(Firmas.Orden(Sesion, "list_processes", new { }, "equipo", Ahora.AddMinutes(3))));
        Assert.Equal("orden con vigencia demasiado larga",
            Check(Firmas.Orden(Sesion, "list_processes", new { }, "equipo", Ahora, TimeSpan.FromMinutes(16))));
        Assert.Equal("no es el destino", Check(Firmas.Orden(Sesion, "list_processes", new { }, "otro", Ahora)));
    }

    [Fact]
    public void UnaFirmaRetocadaNoVale()
    {
        var cmd = Firmas.Orden(Sesion, "list_processes", new { }, "equipo", Ahora);
        // Changing the action after signing must break the signature. A Sig that is not Base64
        // yields the same message instead of an exception.
        Assert.Equal("firma inválida", Check(cmd with { Payload = cmd.Payload with { Action = "list_services" } }));
        Assert.Equal("firma inválida", Check(cmd with { Sig = "no-es-base64!" }));
    }
}

public class OperatorTrustTests
{
    private static readonly ECDsa Raiz = Firmas.Clave();
    private static readonly string RaizPem = Signer.ExportPublicKeyPem(Raiz);
    /// <summary>
    /// Only compared by reference in these tests, so its contents are never read.
    /// </summary>
    private static readonly OperatorKeys Ancla = new(["ancla-sesion"], ["ancla-critica"]);

    /// <summary>
    /// Serializes a set signed by firmante, using fresh random session and critical keys on each
    /// call. conCritica: false leaves the critical list empty.
    /// </summary>
    private static string Conjunto(int version, ECDsa firmante, bool conCritica = true) =>
        JsonSerializer.Serialize(OperatorSetCodec.Sign(new OperatorSet
        {
            Version = version, IssuedAt = DateTimeOffset.UtcNow,
            SessionPems = [Signer.ExportPublicKeyPem(Firmas.Clave())],
            CriticalPems = conCritica ? [Signer.ExportPublicKeyPem(Firmas.Clave())] : [],
        }, firmante));

    [Fact]
    public void AceptaUnaVersionMayorFirmadaPorLaRaizYLaUsa()
    {
        var json = Conjunto(4, Raiz);
        // Stored version 3 and incoming 4: accepted, and the parsed set is returned through
        // aceptado.
        Assert.Null(OperatorTrust.CheckUpdate(json, RaizPem, 3, out var aceptado));
        Assert.Equal(4, aceptado!.Set.Version);
        Assert.Equal(aceptado.Set.CriticalPems, OperatorTrust.Effective(json, RaizPem, Ancla, out bool delConjunto).CriticalPems);
        Assert.True(delConjunto);
    }

    [Fact]
    public void RechazaRepeticionMarchaAtrasFirmaAjenaSinCriticaEIlegible()
    {
        Assert.Equal("ya tenía la versión 3", OperatorTrust.CheckUpdate(Conjunto(3, Raiz), RaizPem, 3, out _));
        // StartsWith because the message continues past the versions.
        Assert.StartsWith("versión 2 menor que la guardada (3)", OperatorTrust.CheckUpdate(Conjunto(2, Raiz), RaizPem, 3, out _));
        Assert.Equal("firma de la raíz inválida", OperatorTrust.CheckUpdate(Conjunto(9, Firmas.Clave()), RaizPem, 3, out _));
        // Even when the root signs it, a set with no critical keys is rejected with the same
        // message as a foreign signature.
        Assert.Equal("firma de la raíz inválida", OperatorTrust.CheckUpdate(Conjunto(9, Raiz, conCritica: false), RaizPem, 3, out _));
        Assert.Equal("conjunto de operadores ilegible", OperatorTrust.CheckUpdate("{\"set\":", RaizPem, 3, out var nada));
        Assert.Null(nada);
    }

    [Fact]
    public void SinConjuntoValidoQuedaElAncla()
    {
        // Null, unparsable or wrongly signed input returns the very same anchor instance, and
        // delConjunto reports false.
        Assert.Same(Ancla, OperatorTrust.Effective(null, RaizPem, Ancla));
        Assert.Same(Ancla, OperatorTrust.Effective("basura", RaizPem, Ancla));
        Assert.Same(Ancla, OperatorTrust.Effective(Conjunto(5, Firmas.Clave()), RaizPem, Ancla, out bool delConjunto));
        Assert.False(delConjunto);
    }
}

public class FirmasDeConexionTests
{
    private static readonly ECDsa Equipo = Firmas.Clave();
    private static readonly string Pem = Signer.ExportPublicKeyPem(Equipo);

    [Fact]
    public void SaludoDelAgente()
    {
        var ahora = DateTimeOffset.UtcNow;
        var ts = RequestSigner.Iso(ahora);
        var firma = AgentHello.Sign(Equipo, "equipo", "conexion", ts);
        Assert.True(AgentHello.Verify(Pem, "equipo", "conexion", ts, firma, ahora));
        Assert.False(AgentHello.Verify(Pem, "equipo", "otra-conexion", ts, firma, ahora));
        // The hello is bound to the connection id, and verifying sixteen minutes later fails.
        Assert.False(AgentHello.Verify(Pem, "equipo", "conexion", ts, firma, ahora.AddMinutes(16)));
    }

    [Fact]
    public void PeticionFirmadaDelOperador()
    {
        var ahora = DateTimeOffset.UtcNow;
        var ts = RequestSigner.Iso(ahora);
        var cuerpo = Encoding.UTF8.GetBytes("{\"a\":1}");
        // Signed with lowercase "post" but verified with "POST", so the method's case does not
        // affect the canonical request.
        var firma = Convert.ToBase64String(Signer.SignDer(Equipo, RequestSigner.CanonicalRequest("post", "/x", ts, cuerpo)));
        Assert.True(RequestSigner.Verify(Equipo, "POST", "/x", ts, cuerpo, firma, ahora));
        Assert.False(RequestSigner.Verify(Equipo, "POST", "/x", ts, Encoding.UTF8.GetBytes("{\"a\":2}"), firma, ahora));
        // A changed body fails, and so does a check 121 seconds later.
        Assert.False(RequestSigner.Verify(Equipo, "POST", "/x", ts, cuerpo, firma, ahora.AddSeconds(121)));
    }
}

public class SealedReplyTests
{
    [Fact]
    public void SoloAbreElOperadorYNadaRetocado()
    {
        using var reply = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Sealed to the Base64 SubjectPublicKeyInfo of the operator's P-256 key, so only the
        // matching private key opens it, and non-ASCII text survives.
        var sellada = SealedReplyCodec.Seal(Convert.ToBase64String(reply.ExportSubjectPublicKeyInfo()), "1234-5678 ñ");
        Assert.Equal("1234-5678 ñ", SealedReplyCodec.Open(reply, sellada));

        var ct = Convert.FromBase64String(sellada.Ciphertext);
        // Flipping one ciphertext bit must make Open throw rather than return altered text.
        ct[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() =>
            SealedReplyCodec.Open(reply, sellada with { Ciphertext = Convert.ToBase64String(ct) }));
    }
}

public class WingetTableTests
{
    [Fact]
    public void FilasConIdsConPuntosSinLineasPartidasNiIdsInvalidos()
    {
        // Columns are located from the header. The truncated "Microsoft Edge Web…" line and the
        // row whose id has spaces and a semicolon must both be dropped, while dotted ids are kept.
        var salida = "Nombre               Id                         Versión   Disponible\r\n" +
                     "--------------------------------------------------------------------\r\n" +
                     "Node.js LTS          OpenJS.NodeJS.LTS          20.1.0    22.12.0\r\n" +
                     "Microsoft Edge Web…\r\n" +
                     "Raro                 id con espacios; rm        1.0       2.0\r\n" +
                     "Git                  Git.Git                    2.45.1    2.47.0\r\n";
        // The names label the columns left to right and become the keys of each row.
        var filas = WingetTable.Parse(salida, ["nombre", "id", "version", "disponible"]).ToList();
        Assert.Equal(["OpenJS.NodeJS.LTS", "Git.Git"], filas.Select(f => f["id"]));
        Assert.Equal("Node.js LTS", filas[0]["nombre"]);
        Assert.Equal("22.12.0", filas[0]["disponible"]);
    }
}
