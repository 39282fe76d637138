using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;

namespace Caseta.Agent;

/// <summary>
/// Foto del estado del equipo: pegada al poll como un campo extra más, sin
/// endpoint nuevo. Cada sonda va aislada: si falla, su campo queda null y el
/// resto sigue.
/// </summary>
public static class Status
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(15);

    /// <summary>Inyectado por Program (solo Windows): la franja de agenda del
    /// operario, si tiene, sin acoplar Status a Schedule (no es multiplataforma).</summary>
    public static Func<object?> Horario = () => null;

    private static string MarcaPath => Path.Combine(@"C:\ProgramData\Caseta", "ultimo-estado.txt");

    /// <summary>
    /// Returns the cutoff taken before probing. The caller should persist it only after a
    /// successful report, so events logged during collection are counted again next time rather
    /// than lost.
    /// </summary>
    public static (string Json, DateTimeOffset corteHasta) Collect()
    {
        var desde = LeerMarca();
        var ahoraCorte = DateTimeOffset.UtcNow;
        // The crash counts fall back to (0, 0) on failure, unlike the other probes, which fall
        // back to null.
        var (rebootsInesperados, kernelPower) = Probar(() => Cuelgues(desde), (0, 0));
        object? discos = Probar<object?>(Discos, null);
        object? antivirus = Probar<object?>(Antivirus, null);
        var ultimaUpdate = Probar<DateTimeOffset?>(UltimaActualizacion, null);
        var reinicio = Probar<bool?>(ReinicioPendiente, null);
        object? smart = Probar<object?>(DiscosConAviso, null);
        object? bateria = Probar<object?>(Bateria, null);
        var json = JsonSerializer.Serialize(new
        {
            discos,
            antivirus,
            ultima_update = ultimaUpdate,      // null = sin evidencia, no "0"
            reinicio_pendiente = reinicio,     // null = no se pudo mirar
            smart_aviso = smart,               // discos marcando fallo por el firmware
            reboots_inesperados = rebootsInesperados,
            resets_kernel_power = kernelPower,
            tick_count_s = Environment.TickCount64 / 1000,
            bateria,
            horario = Horario(),
            // La versión del agente que reporta.
            version = AgentInfo.Version,
        });
        return (json, ahoraCorte);
    }

    /// <summary>
    /// Logs the name of the failing probe and substitutes the default, so one broken WMI class
    /// never blocks the whole report.
    /// </summary>
    private static T Probar<T>(Func<T> f, T porDefecto)
    {
        try { return f(); }
        catch (Exception e) { Log.Error("estado: " + f.Method.Name + ": " + e.Message); return porDefecto; }
    }

    private const double GB = 1024d * 1024 * 1024;

    /// <summary>
    /// Only fixed drives that are ready are listed, since TotalSize throws on a drive that is not
    /// ready. The list is capped at 26 drives.
    /// </summary>
    private static object Discos()
        => Array.ConvertAll(
            DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Take(26).ToArray(),
            d => new
            {
                letra = d.Name.TrimEnd('\\'),
                gb = Math.Round(d.TotalSize / GB, 1),
                libre_gb = Math.Round(d.AvailableFreeSpace / GB, 1),
            });

    private static object Antivirus()
    {
        var list = new List<object>();
        using (var s = new ManagementObjectSearcher(
            @"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
        foreach (ManagementObject o in s.Get())
        using (o)
        {
            // A missing productState becomes 0, which reads as disabled but up to date.
            var st = Convert.ToUInt32(o["productState"] ?? 0u);
            list.Add(new
            {
                nombre = (o["displayName"] as string ?? "?").Trim(),
                // bits de productState: bit 12 = habilitado, byte bajo en 0 = definiciones al día
                habilitado = (st & 0x1000) != 0,
                al_dia = (st & 0xFF) == 0,
            });
            // The list is capped at 8 products to bound the payload size.
            if (list.Count == 8) break;
        }
        return list;
    }

    private static DateTimeOffset? UltimaActualizacion()
    {
        DateTime? mejor = null;
        using (var s = new ManagementObjectSearcher(
            "SELECT InstalledOn FROM Win32_QuickFixEngineering"))
        foreach (ManagementObject o in s.Get())
        using (o)
        {
            // InstalledOn arrives as a string in varying formats. Rows that are blank or
            // unparseable are skipped instead of failing the probe.
            var t = o["InstalledOn"] as string;
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Normalmente sale como fecha, pero puede llegar como FILETIME crudo
            // en hex, que NO parsea como formato.
            if (!DateTime.TryParseExact(t.Trim(),
                    new[] { "M/d/yyyy", "MM/dd/yyyy", "d/M/yyyy", "yyyyMMdd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
                if (!long.TryParse(t, NumberStyles.HexNumber, null, out var ft)
                    || !TryFileTime(ft, out d))
                    continue;
            // Dates more than a day in the future are dropped so that one bad row cannot become
            // the newest update.
            if (d > DateTime.Now.AddDays(1)) continue;   // basura futura del WMI
            if (mejor == null || d > mejor) mejor = d;
        }
        // Null means no parseable date was found, which is not the same as "never updated".
        return mejor is { } x ? new DateTimeOffset(x) : null;
    }

    private static bool TryFileTime(long ft, out DateTime d)
    {
        // FromFileTime throws for out-of-range values. Dates in year 2000 or earlier are treated
        // as misparsed hex and rejected.
        try { d = DateTime.FromFileTime(ft); return d.Year > 2000; }
        catch { d = default; return false; }
    }

    private static bool? ReinicioPendiente()
    {
        using var a = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var b = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        // The mere existence of either key counts as a pending reboot. Values inside the keys are
        // not read.
        return a != null || b != null;
    }

    /// <summary>El firmware SABE que el disco está cerca de morir (SMART) o
    /// Windows lo marca enfermo: avisado antes de que se muera. Aditivo y
    /// opcional como el resto: si no hay permisos o el driver no expone SMART,
    /// se queda vacío y listo.</summary>
    private static object? DiscosConAviso()
    {
        // Each source has its own try block, so a failure in the SMART query still lets the
        // Storage query run.
        var avisos = new List<string>();
        try
        {
            using (var s = new ManagementObjectSearcher(@"root\wmi",
                "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    if (o["PredictFailure"] is bool pf && pf)
                        avisos.Add("SMART: " + Corto(o["InstanceName"] as string));
                }
        }
        catch { }
        try
        {
            // Si el namespace de Storage no existe, el try/catch deja los
            // avisos fuera silenciosamente.
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, HealthStatus FROM MSFT_PhysicalDisk"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    // 0 sano, 1 aviso, 2 mal
                    var h = Convert.ToInt32(o["HealthStatus"] ?? 0);
                    // Health values other than 1 or 2 are treated as healthy and not reported.
                    if (h is 1 or 2)
                        avisos.Add(Corto(o["FriendlyName"] as string) + (h == 2 ? " (mal)" : " (aviso)"));
                }
        }
        catch { }
        // At most 16 warnings are sent. Returns an empty list, never null, when no disk has a
        // warning.
        return avisos.Take(16).ToList();
    }

    /// <summary>
    /// Names are truncated to 100 characters, and a null name becomes "disco".
    /// </summary>
    private static string Corto(string? s) => (s ?? "disco").Length <= 100 ? s ?? "disco" : s![..100];

    /// <summary>Reinicios no limpios y cuelgues desde la última pasada:
    /// pantallazos 1001 del reportador de errores del sistema y eventos 41 de
    /// Kernel-Power (reinicio sin apagado limpio) que no vinieron de un
    /// pantallazo.</summary>
    private static (int, int) Cuelgues(DateTimeOffset desde)
    {
        // The cutoff is written in UTC with a Z suffix because XPath compares SystemTime in UTC.
        var t = desde.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        int Contar(string filtro)
        {
            using var r = new EventLogReader(new EventLogQuery("System", PathType.LogName,
                $"*[System[{filtro} and TimeCreated[@SystemTime>='{t}']]]"));
            int n = 0;
            // Each log is counted up to 1000 events. Every event is disposed to release its native
            // handle.
            for (var ev = r.ReadEvent(); ev != null && n < 1000; ev = r.ReadEvent(), n++)
                ev.Dispose();
            return n;
        }
        int pantallazos = Contar("Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001");
        int power = Contar("Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41");
        // A bugcheck is usually followed by a Kernel-Power 41 event on the next boot, so bugchecks
        // are subtracted from the power count. For example, 3 power events and 2 bugchecks give 1
        // unexplained reset. The result is clamped at 0.
        return (pantallazos, Math.Max(0, power - pantallazos));
    }

    private static object? Bateria()
    {
        using var s = new ManagementObjectSearcher(
            "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
        foreach (ManagementObject o in s.Get())
        using (o)
        {
            // A missing charge value reads as 0, and the value is clamped to 0–100.
            var pct = Math.Clamp(Convert.ToInt32(o["EstimatedChargeRemaining"] ?? 0), 0, 100);
            // Any status other than 1 is reported as plugged in, including 0, which is what a
            // missing field becomes.
            var st = Convert.ToInt32(o["BatteryStatus"] ?? 0);  // 1 = descargando
            // Only the first battery is reported.
            return new { porcentaje = pct, enchufado = st != 1 };
        }
        return null;   // sin batería = casi seguro PC de escritorio
    }

    private static DateTimeOffset LeerMarca()
    {
        try
        {
            // The mark is accepted only if it lies in the past and within the last 30 days. This
            // bounds how far back the event log is scanned.
            if (File.Exists(MarcaPath)
                && DateTimeOffset.TryParse(File.ReadAllText(MarcaPath).Trim(),
                        CultureInfo.InvariantCulture, DateStyle, out var t)
                && t < DateTimeOffset.UtcNow
                && t > DateTimeOffset.UtcNow.AddDays(-30))
                return t;
        }
        catch { }
        // With no file or an invalid mark, the scan looks back one day.
        return DateTimeOffset.UtcNow.AddDays(-1);
    }

    /// <summary>Programa llama solo tras reportar de verdad: caja que tragó el
    /// cuelgue tiene que volver a verlos mañana, no darse por enterada.</summary>
    public static void GuardarMarca(DateTimeOffset t)
    {
        // The round-trip "o" format keeps the offset, which LeerMarca parses back with
        // AssumeUniversal.
        try { File.WriteAllText(MarcaPath, t.ToString("o", CultureInfo.InvariantCulture)); }
        catch (Exception e) { Log.Error("estado: guardar marca: " + e.Message); }
    }

    /// <summary>
    /// Used only when the stored text has no offset. It is then read as UTC.
    /// </summary>
    private const DateTimeStyles DateStyle = DateTimeStyles.AssumeUniversal;
}
