using System.Text.Json;

namespace Caseta.Agent;

/// <summary>
/// Actualizaciones de Windows (parche mensual) con la API COM real
/// (Microsoft.Update.Session): lo mismo que hace la propia Configuración de
/// Windows, sin PSWindowsUpdate.
/// </summary>
public static class WindowsUpdate
{
    /// <summary>
    /// Software no oculto y no instalado: parches, no controladores.
    /// Se consulta con PowerShell y se devuelve JSON.
    /// </summary>
    private const string Buscar =
        "$ErrorActionPreference = 'Stop'\n" +
        "$s = New-Object -ComObject Microsoft.Update.Session\n" +
        "$r = $s.CreateUpdateSearcher().Search(\"IsInstalled=0 and IsHidden=0 and Type='Software'\")\n" +
        "$l = @(foreach ($u in $r.Updates) { [pscustomobject]@{ " +
        "titulo = $u.Title; kb = ($u.KBArticleIDs -join ','); " +
        "mb = [math]::Round($u.MaxDownloadSize / 1MB, 1); gravedad = $u.MsrcSeverity } })\n" +
        "ConvertTo-Json -InputObject $l -Compress";

    /// <summary>
    /// Descarga e instala todo lo del mismo filtro. Si un parche pide reinicio,
    /// se informa en el resultado (no se reinicia). El resultado sale en JSON al final.
    /// </summary>
    private const string Instalar =
        "$ErrorActionPreference = 'Stop'\n" +
        "$s = New-Object -ComObject Microsoft.Update.Session\n" +
        "$r = $s.CreateUpdateSearcher().Search(\"IsInstalled=0 and IsHidden=0 and Type='Software'\")\n" +
        "if ($r.Updates.Count -eq 0) { ConvertTo-Json -Compress @{ instaladas = 0; fallidas = 0; reinicio = $false; titulos = @() }; exit 0 }\n" +
        "$c = New-Object -ComObject Microsoft.Update.UpdateColl\n" +
        "foreach ($u in $r.Updates) { if (-not $u.EulaAccepted) { $u.AcceptEula() }; [void]$c.Add($u) }\n" +
        "$d = $s.CreateUpdateDownloader(); $d.Updates = $c; [void]$d.Download()\n" +
        "$i = $s.CreateUpdateInstaller(); $i.Updates = $c; $res = $i.Install()\n" +
        "$ok = 0; $ko = 0; $t = @()\n" +
        "for ($k = 0; $k -lt $c.Count; $k++) { " +
        "$rc = $res.GetUpdateResult($k).ResultCode; " +
        "if ($rc -eq 2 -or $rc -eq 3) { $ok++ } else { $ko++ }; " +
        "$t += $c.Item($k).Title }\n" +
        "ConvertTo-Json -Compress @{ instaladas = $ok; fallidas = $ko; reinicio = [bool]$res.RebootRequired; titulos = $t }";

    /// <summary>Pendientes de Windows Update (búsqueda COM).</summary>
    public static async Task<(string, object)> List()
    {
        // The search can be slow, so it gets up to 10 minutes before it counts as a timeout.
        var r = await Exec.Ps(Buscar, TimeSpan.FromMinutes(10));
        string? json = ExtraerJson(r.Output);
        // A nonzero exit code and output with no JSON line are both treated as failure. The tail
        // of the output goes back for diagnosis.
        if (r.Code != 0 || json is null)
            return ("failed", new { message = r.TimedOut ? "la búsqueda tardó más de 10 min"
                                                          : "no se pudo consultar Windows Update",
                                    output_tail = Exec.Cola(r.Output) });
        // Clone makes the element independent of the JsonDocument that was parsed.
        return ("completed", new { actualizaciones = JsonDocument.Parse(json).RootElement.Clone() });
    }

    /// <summary>Descarga e instala todo lo del filtro.</summary>
    public static async Task<(string, object)> Install()
    {
        // Download and install together get up to one hour.
        var r = await Exec.Ps(Instalar, TimeSpan.FromMinutes(60));
        string? json = ExtraerJson(r.Output);
        if (r.Code != 0 || json is null)
            return ("failed", new { message = r.TimedOut ? "la instalación tardó más de una hora"
                                                          : "Windows Update falló",
                                    output_tail = Exec.Cola(r.Output) });
        // In the script, "instaladas" counts result codes 2 and 3; every other code adds to
        // "fallidas". The raw JSON is logged before it is returned.
        Log.Info("windows_updates_install: " + json);
        return ("completed", JsonDocument.Parse(json).RootElement.Clone());
    }

    /// <summary>
    /// La salida puede traer otras líneas antes del resultado: se toma la ÚLTIMA
    /// línea que empieza por '[' o '{'.
    /// </summary>
    private static string? ExtraerJson(string s) =>
        s.Replace("\r", "").Split('\n').Select(l => l.Trim()).LastOrDefault(l =>
            l.StartsWith('[') || l.StartsWith('{'));
}
