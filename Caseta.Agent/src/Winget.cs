using System.Text.Json;
using System.Text.RegularExpressions;
using Caseta.Protocol;

namespace Caseta.Agent;

/// <summary>
/// Gestión de software con winget —el gestor de paquetes oficial
/// de Windows, viene con el «Instalador de aplicación»—.
///
/// El catálogo visible es solo el origen winget: paquetes con un
/// identificador comprobado, sin parámetros libres ni scripts.
///
/// La salida de winget no es JSON, sino una TABLA de columnas
/// pensada para humanos, así que el parseo se apoya en texto
/// conocido antes que en un esquema que no existe.
/// </summary>
public static class Winget
{
    // Identificadores de paquete: 100% fail-closed. Se validan antes
    // de pasárselos al comando, para que este cliente no sea el punto
    // débil.
    private static Regex IdValido() => WingetTable.IdValido();

    /// <summary>
    /// Appended to every command. Without them a source agreement or other prompt would block the
    /// run until the timeout.
    /// </summary>
    private static readonly string[] Acuerdos =
        { "--accept-source-agreements", "--disable-interactivity" };

    // Un paquete grande puede tardar; no 48 horas.
    private static readonly TimeSpan Corto = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Used for install, upgrade and uninstall. The timeout note in Change says "20 min" literally,
    /// so change it together with this value.
    /// </summary>
    private static readonly TimeSpan Largo = TimeSpan.FromMinutes(20);

    private static string? Ruta()
    {
        // Winget es un paquete de la instalación de Windows que se
        // actualiza solo —aparece un directorio nuevo en cada
        // versión—, así que se localiza cada vez: una ruta fija en
        // el código se caducaría a la primera actualización del
        // fabricante.
        try
        {
            // Any failure here, such as no read access to WindowsApps, counts the same as winget
            // not being installed.
            return Directory.GetDirectories(
                    @"C:\Program Files\WindowsApps",
                    "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe")
                .Select(d => Path.Combine(d, "winget.exe"))
                .Where(File.Exists)
                .OrderByDescending(p => VersionDe(p))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Versión a partir del nombre del paquete:
    /// «Microsoft.DesktopAppInstaller_1.29.30-0_x64__...». Una cadena
    /// mal ordenada elegiría, si convive con otra, uno viejo.
    /// </summary>
    private static Version VersionDe(string ruta)
    {
        var m = Regex.Match(ruta, @"DesktopAppInstaller_(\d+(\.\d+){1,3})_");
        // Compared as Version rather than string, so 1.10 ranks above 1.9. A path the pattern does
        // not match gets 0.0 and sorts last.
        return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : new Version(0, 0);
    }

    private static (string state, object? result) SinWinget() =>
        ("failed", new { note = "winget no está disponible en este equipo (falta «Instalador de aplicación» de Microsoft)" });

    /// <summary>
    /// Returns null when p is not an object or the property is not a string.
    /// </summary>
    private static string? Param(JsonElement p, string n) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// software_search { q }.
    /// </summary>
    public static async Task<(string state, object? result)> Search(JsonElement p)
    {
        // A missing or non-string "q" becomes empty and is rejected by the length check.
        var q = (Param(p, "q") ?? "").Trim();
        // La búsqueda se pasa como argumento, pero se acota: es una
        // búsqueda de nombres y ya.
        if (q.Length < 2 || q.Length > 60 || q.Any(char.IsControl))
            return ("failed", new { note = "búsqueda no válida" });

        var exe = Ruta();
        if (exe is null) return SinWinget();

        // Origen winget forzado: sin esto puede colar resultados de
        // la tienda de Microsoft, que no son paquetes comprobados.
        var args = new List<string> { "search", q, "--source", "winget", "--count", "30" };
        args.AddRange(Acuerdos);

        var r = await Exec.Run(exe, args, Corto);
        // Matches "--count 30", in case the table holds more rows.
        return ("completed", new { items = Tabla(r.Output, new[] { "nombre", "id", "version" }).Take(30).ToList() });
    }

    /// <summary>
    /// software_updates: lo que TIENE actualización. Sin «--all»: la
    /// actualización masiva sin revisar qué se va a subir es el
    /// atajo para romper cosas.
    /// </summary>
    public static async Task<(string state, object? result)> Updates()
    {
        var exe = Ruta();
        if (exe is null) return SinWinget();

        // «--include-unknown»: también los paquetes con versión
        // desconocida.
        var args = new List<string> { "upgrade", "--include-unknown" };
        args.AddRange(Acuerdos);

        var r = await Exec.Run(exe, args, Corto);
        // Updates has no count flag, so this cap limits what goes back to the console.
        return ("completed", new { items = Tabla(r.Output, new[] { "nombre", "id", "version", "disponible" }).Take(80).ToList() });
    }

    /// <summary>
    /// El cambio en sí. «software_install» / «software_upgrade» /
    /// «software_uninstall».
    /// </summary>
    public static async Task<(string state, object? result)> Change(string accion, JsonElement p)
    {
        var id = Param(p, "id") ?? "";
        // "all" is accepted only for upgrade. For install and uninstall, "all" still has to pass
        // the id pattern.
        var todos = accion == "software_upgrade" && id == "all";
        if (!todos && !IdValido().IsMatch(id))
            return ("failed", new { note = "id de paquete no válido" });

        var exe = Ruta();
        if (exe is null) return SinWinget();

        // An unknown action throws here, after winget has already been located.
        List<string> args = accion switch
        {
            // Origen winget, exacto, silencioso y sin hacer preguntas:
            // un instalador con un diálogo deja el comando colgado
            // hasta que venza.
            "software_install" => new List<string>
            {
                "install", "--exact", "--id", id, "--source", "winget",
                "--silent", "--accept-package-agreements", "--scope", "machine",
            }.Concat(Acuerdos).ToList(),
            // «all» = lo que tiene actualización.
            "software_upgrade" when todos => new List<string>
            {
                "upgrade", "--all", "--silent", "--accept-package-agreements",
                // Con versión desconocida también, como en Updates.
                "--include-unknown",
            }.Concat(Acuerdos).ToList(),
            "software_upgrade" => new List<string>
            {
                "upgrade", "--exact", "--id", id, "--silent", "--accept-package-agreements",
            }.Concat(Acuerdos).ToList(),
            "software_uninstall" => new List<string>
            {
                "uninstall", "--exact", "--id", id, "--silent",
            }.Concat(Acuerdos).ToList(),
            _ => throw new ArgumentException(accion),
        };

        var r = await Exec.Run(exe, args, Largo);

        // Algunos paquetes no aceptan «--scope machine» y winget
        // devuelve el código 0x8A150010 sin instalar nada. Se
        // reintenta una vez SIN «--scope machine» — y el resultado lo
        // dice, para que «instalado» no engañe.
        var scopeRechazado = false;
        // The constant exceeds int.MaxValue, so unchecked reinterprets it as the negative int that
        // the exit code arrives as.
        if (accion == "software_install" && r.Code == unchecked((int)0x8A150010))
        {
            // Order matters: the value is removed by index first, while "--scope" still marks its
            // position. Only the install list carries "--scope", and this branch runs only for
            // install.
            args.RemoveAt(args.IndexOf("--scope") + 1);
            args.Remove("--scope");
            r = await Exec.Run(exe, args, Largo);
            scopeRechazado = true;
        }

        // Only exit code 0 counts as success, so a timeout is always reported as failed.
        var ok = r.Code == 0;
        Log.Info($"winget {accion} {id}: código {r.Code}" +
                 (r.TimedOut ? " (tiempo agotado)" : "") +
                 (scopeRechazado ? " (reintento SIN --scope machine)" : ""));

        return (ok ? "completed" : "failed", new
        {
            ok,
            exit_code = r.Code,
            timeout = r.TimedOut,
            output = Exec.Cola(r.Output, 15, 3000),
            // Instalado OK pero SIN --scope machine: en equipos con
            // varios usuarios el programa puede quedar solo para uno.
            // No es un fallo, pero el panel debe enterarse.
            warning = (ok && scopeRechazado)
                ? "el paquete no tiene instalador para todo el equipo: puede que se haya instalado solo para el sistema y el empleado no lo vea (compruébalo)"
                : null,
            note = ok ? null
                : r.TimedOut ? "tardó más de 20 min"
                : $"winget terminó con el código {r.Code}",
        });
    }

    /// <summary>
    /// Parseo de la tabla de winget. La lógica vive en
    /// Caseta.Protocol.WingetTable.
    /// </summary>
    internal static IEnumerable<Dictionary<string, string>> Tabla(
        string salida, string[] campos) => WingetTable.Parse(salida, campos);
}
