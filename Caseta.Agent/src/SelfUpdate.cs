using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Caseta.Agent;

/// <summary>
/// Auto-actualización del agente.
/// El servidor manda order/update-agent con la URL base del hub y el sha256 en hex
/// del Caseta.exe nuevo. El agente se lo baja al lado del suyo (mismo FS, mismo
/// volumen) y verifica el hash, la firma digital y que la versión sea más nueva.
/// Después el installer lo monta para sustituir el ejecutable actual.
/// Si alguna verificación falla, se descarta y se avisa: no se actualiza.
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// Returns a status string and an anonymous payload for the hub. Every failure path returns
    /// "failed" instead of throwing, and any temp file that was not handed to the installer is
    /// deleted.
    /// </summary>
    public static async Task<(string Status, object Output)> Run(JsonElement p, string hubBase)
    {
        if (!OperatingSystem.IsWindows())
            return ("failed", new { error = "la autoactualización solo está disponible en Windows" });

        // The hash is lowercased so it compares equal to Sha256File's lowercase hex. A missing or
        // non-string field counts as absent.
        var sha = GetStr(p, "sha256")?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(sha))
            return ("failed", new { error = "falta el sha256 del binario esperado" });

        var url = hubBase.TrimEnd('/') + "/descargar/Caseta.exe";
        var targetVersion = GetStr(p, "version");

        // Idempotencia: si el update llegó con la misma versión que el agente ya
        // corre, es una orden repetida. Cortar acá evita un ciclo de descargas e
        // instalaciones idénticas que no mueven la versión.
        if (targetVersion != null && targetVersion == AgentInfo.Version)
            return ("completed", new { updated = false, version = AgentInfo.Version, reason = "ya estaba en la última" });

        // Leftovers are cleared before a new temp name is reserved, so repeated orders do not pile
        // up files.
        Installer.LimpiarStale();   // restos de updates anteriores, si los hubo
        var newExe = Installer.NuevoTemporal("Caseta.new", ".exe");
        var aplicado = false;
        try
        {
            // The five-minute timeout covers the whole request, including the body copy.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            await using (var fout = File.Create(newExe))
            await using (var fin = await http.GetStreamAsync(url))
                await fin.CopyToAsync(fout);

            // The file is hashed from disk after the streams have closed, so the hash covers
            // exactly the bytes that would be installed.
            var got = Sha256File(newExe);
            if (got != sha)
                return ("failed", new { error = "el hash del binario no coincide; no se actualiza", expected = sha, got });

            // Segunda lente: la firma digital del exe tiene que ser la esperada.
            var firma = Authenticode.Verificar(newExe, TrustAnchors.CodeSigningCertSha256);
            // A non-null result is the rejection reason and is passed to the hub as is.
            if (firma != null)
                return ("failed", new { error = firma + "; no se actualiza" });

            // Guarda de versión: NUNCA instalar una versión más vieja que la ya
            // corriendo. Un sha256 válido NO basta.
            var newer = AgentBinary.LeerVersion(newExe);
            // A binary whose version cannot be read is rejected rather than assumed newer.
            if (newer == null)
                return ("failed", new { error = "no se pudo leer la versión del binario nuevo; no se actualiza" });
            if (!AgentBinary.EsMasNueva(newer))
                return ("failed", new { error = $"el binario nuevo (v{newer}) no es más reciente que el actual (v{AgentInfo.Version}); no se actualiza" });

            Installer.ApplyUpdate(newExe, newer);
            // This must be set only after ApplyUpdate succeeds. Otherwise the finally block would
            // delete a file the installer still needs.
            aplicado = true;   // el exe queda montado como StepExe de la despedida
            return ("completed", new { updated = true, rebooting = true, version = newer.ToString() });
        }
        catch (Exception e)
        {
            return ("failed", new { error = e.Message });
        }
        finally
        {
            // The delete is best-effort. A locked or already-missing file must not hide the status
            // that is being returned.
            if (!aplicado) { try { File.Delete(newExe); } catch { } }
        }
    }

    /// <summary>
    /// Produces lowercase hex so it can be compared directly with the normalized sha from the
    /// order.
    /// </summary>
    internal static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static string? GetStr(JsonElement p, string name)
        => p.ValueKind == JsonValueKind.Object
           && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
