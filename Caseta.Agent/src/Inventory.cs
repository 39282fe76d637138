/*
 * Collects a hardware, Windows, security, network and installed-program inventory of the local
 * machine and turns it into JSON for sending. A timestamp file under ProgramData makes the
 * inventory run about once a day: IsDue reads it and MarkSent rewrites it. Gather runs each
 * section through Probar, so a section that throws is logged and left null while the rest are
 * still collected. ToJsonWithinLimits then cuts the program list until the serialized result fits
 * the byte limits. Most sections read WMI through the lazy Wmi helper; the program list and some
 * Windows details come from the registry.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Caseta.Agent;

/// <summary>
/// Inventario del equipo: CIM/WMI, registro y red.
/// Si algo falla se omite y se manda el resto.
/// </summary>
public static class Inventory
{
    /// <summary>Una vez al día.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(24);
    private static string MarcaPath => Path.Combine(@"C:\ProgramData\Caseta", "ultimo-inventario.txt");

    /// <summary>
    /// Reports due when the stamp file is missing, cannot be parsed, or is more than Every old. Any
    /// I/O error also counts as due, so it stays true until MarkSent manages to write a new stamp.
    /// </summary>
    public static bool IsDue()
    {
        try
        {
            // AssumeUniversal only matters for a stamp with no offset. MarkSent's round-trip "o"
            // format already carries one.
            return !File.Exists(MarcaPath)
                || !DateTimeOffset.TryParse(File.ReadAllText(MarcaPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u)
                || DateTimeOffset.UtcNow - u > Every;
        }
        catch { return true; }
    }
    /// <summary>
    /// Errors are swallowed, so a stamp that cannot be written leaves IsDue returning true on the
    /// next check.
    /// </summary>
    public static void MarkSent()
    {
        try { File.WriteAllText(MarcaPath, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)); }
        catch { }
    }

    // ------------------------------------------------------------ recoger
    public static Snapshot Gather() => new(
        Probar(Equipo), Probar(Windows), Probar(Licencia), Probar(Discos), Probar(BitLockerVolumes),
        Probar(Antivirus), Probar(Impresoras), Probar(Red), Monitors.Count(),
        Probar(Programas) as List<Programa> ?? []);

    /// <summary>
    /// Each section is typed object? because it holds an anonymous projection, or null when its
    /// probe failed.
    /// </summary>
    public sealed record Snapshot(object? Equipo, object? Windows, object? Licencia, object? Discos,
        object? BitLocker, object? Antivirus, object? Impresoras, object? Red, int? Pantallas, List<Programa> Programas);
    public sealed record BitLockerVolume(string unidad, bool protegido, string cifrado);
    /// <summary>Un programa como aparece en Programas y características.</summary>
    public sealed record Programa(string nombre, string version, string? editor, string? instalado);

    /// <summary>
    /// Only the first maxProgramas programs are serialized. programasTotal still reports the full
    /// count, so the receiver can tell when the list was cut.
    /// </summary>
    public static string ToJson(Snapshot s, int maxProgramas) => JsonSerializer.Serialize(new
    {
        tomado = DateTimeOffset.UtcNow,
        equipo = s.Equipo, windows = s.Windows, licencia = s.Licencia, discos = s.Discos, bitlocker = s.BitLocker,
        antivirus = s.Antivirus, impresoras = s.Impresoras, red = s.Red, pantallas = s.Pantallas,
        programas = s.Programas.Take(maxProgramas).ToList(), programasTotal = s.Programas.Count,
        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
    });

    /// <summary>Quita programas (la lista larga no es imprescindible) hasta caber en la cuota de frames y en el máximo de mensaje.</summary>
    public static string ToJsonWithinLimits(Snapshot s)
    {
        // Example: 1,000 programs start at n = 400. If that is too large it tries 350, then 300,
        // and so on down to 0.
        var n = Math.Min(400, s.Programas.Count);
        while (true)
        {
            var json = ToJson(s, n);
            // Serializing the JSON again as a string escapes every quote. The second count
            // measures that larger embedded form.
            if (Encoding.UTF8.GetByteCount(json) <= 90_000        // inventario en JSON en un frame
                && Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(json)) <= 110_000) return json;  // y SignalR lo embala como string (+bytes)
            // At n = 0 the JSON is returned even if it is still over the limits, because the other
            // sections are never trimmed. This also ends the loop.
            if (n == 0) return json;
            n = Math.Max(0, n - 50);
        }
    }
    /// <summary>
    /// f.Method.Name in the log names the failing section, for example Discos.
    /// </summary>
    private static object? Probar(Func<object?> f)
    {
        try { return f(); }
        catch (Exception ex) { Log.Error($"inventario: {f.Method.Name}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Being an iterator, the query only runs when the result is enumerated. The searcher is
    /// disposed once enumeration ends, which includes First() stopping after one row.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
    {
        using var s = new ManagementObjectSearcher(scope, query);
        foreach (var mo in s.Get()) yield return mo;
    }
    /// <summary>
    /// Returns the value as trimmed text, or null when it is missing, empty or only whitespace.
    /// </summary>
    private static string? Str(ManagementBaseObject mo, string p) => (mo[p]?.ToString() ?? "").Trim() is { Length: > 0 } v ? v : null;

    private static object Equipo()
    {
        // First() throws when no row comes back, and Probar turns that into a null section. The
        // other three use FirstOrDefault, so only their own fields become null.
        var cs = Wmi("SELECT Manufacturer, Model, TotalPhysicalMemory, Domain, PartOfDomain FROM Win32_ComputerSystem").First();
        var bios = Wmi("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        var cpu = Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor").FirstOrDefault();
        var placa = Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
        // Example: TotalPhysicalMemory of 17,179,869,184 bytes divided by 1,073,741,824 gives
        // ramGb 16.0. When both board values are null, the trimmed interpolation gives an empty
        // string, not null.
        return new
        {
            nombre = Environment.MachineName,
            fabricante = Str(cs, "Manufacturer"), modelo = Str(cs, "Model"),
            serie = bios is null ? null : Str(bios, "SerialNumber"),
            bios = bios is null ? null : Str(bios, "SMBIOSBIOSVersion"),
            placa = placa is null ? null : $"{Str(placa, "Manufacturer")} {Str(placa, "Product")}".Trim(),
            cpu = cpu is null ? null : Str(cpu, "Name"), cpuNucleos = cpu?["NumberOfCores"], cpuHilos = cpu?["NumberOfLogicalProcessors"],
            ramGb = Math.Round(Convert.ToDouble(cs["TotalPhysicalMemory"] ?? 0UL) / 1_073_741_824d, 1),
            dominio = cs["PartOfDomain"] is true ? Str(cs, "Domain") : null,
        };
    }

    private static object Windows()
    {
        var os = Wmi("SELECT Caption, Version, BuildNumber, OSArchitecture, InstallDate, LastBootUpTime FROM Win32_OperatingSystem").First();
        // A missing key leaves cv null, so version is null and build keeps only the WMI build
        // number followed by a dot.
        using var cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return new
        {
            nombre = Str(os, "Caption"),
            // 24H2/25H2: release operativa y UBR reales
            version = cv?.GetValue("DisplayVersion") as string,
            build = $"{Str(os, "BuildNumber")}.{cv?.GetValue("UBR")}",
            arquitectura = Str(os, "OSArchitecture"),
            instalado = Fecha(Str(os, "InstallDate")),
            ultimoArranque = Fecha(Str(os, "LastBootUpTime")),
        };
    }
    /// <summary>
    /// Strings shorter than 14 characters, or ones the converter rejects, give null instead of an
    /// exception.
    /// </summary>
    private static DateTimeOffset? Fecha(string? wmi)
    {
        if (wmi is not { Length: >= 14 }) return null;
        try { return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(wmi)); }
        catch { return null; }
    }

    /// <summary>
    /// Activación de Windows: el producto de la aplicación de Windows (55c92734-d682-4d71-983e-d6ec3f16059f) que tiene
    /// clave parcial, con su estado según LicenseStatus.
    /// </summary>
    private static object? Licencia()
    {
        foreach (var mo in Wmi("SELECT Name, LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct " +
                               "WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
        {
            // Only the first matching product is returned, and null if there is none. A
            // LicenseStatus outside the known cases shows as "estado N".
            var estado = Convert.ToInt32(mo["LicenseStatus"] ?? 0);
            var nombre = Str(mo, "Name");
            var clave = Str(mo, "PartialProductKey");
            var texto = estado switch { 1 => "activada", 0 => "sin licencia", 2 or 3 => "en periodo de gracia", 5 => "aviso de copia no original", _ => $"estado {estado}" };
            return new { producto = nombre, clave, estado = texto, licenciada = estado == 1 };
        }
        return null;
    }

    /// <summary>
    /// Tipo y salud del disco físico desde el proveedor Storage. Se une por el nombre del modelo:
    /// Win32_DiskDrive y MSFT_PhysicalDisk hablan de los mismos discos.
    /// </summary>
    private static object Discos()
    {
        // Keyed by FriendlyName. A repeated name keeps the last disk read, and a disk without a
        // name is stored under the empty string.
        var salud = new Dictionary<string, (string tipo, string salud)>();
        try
        {
            foreach (var mo in Wmi("SELECT FriendlyName, MediaType, HealthStatus FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"))
                salud[Str(mo, "FriendlyName") ?? ""] = (
                    Convert.ToInt32(mo["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "?" },
                    Convert.ToInt32(mo["HealthStatus"] ?? 0) switch { 0 => "sano", 1 => "aviso", 2 => "mal", _ => "?" });
        }
        catch { }   // proveedor no disponible: el disco se manda sin tipo ni salud

        // A model with no entry in salud leaves s as the default tuple, so tipo and salud go out
        // as null. Example: a Size of 512,110,190,592 bytes divided by 1e9 rounds to sizeGb 512.
        return Wmi("SELECT Model, Size, InterfaceType, SerialNumber FROM Win32_DiskDrive").Select(mo =>
        {
            var modelo = Str(mo, "Model") ?? "?";
            salud.TryGetValue(modelo, out var s);
            return new
            {
                modelo,
                sizeGb = Math.Round(Convert.ToDouble(mo["Size"] ?? 0L) / 1e9),
                interfaz = Str(mo, "InterfaceType"),
                tipo = s.tipo, salud = s.salud,
                serie = Str(mo, "SerialNumber"),
            };
        }).ToList();
    }

    /// <summary>
    /// Cifrado BitLocker por unidad. Necesita el proveedor de cifrado
    /// (\\Security\\MicrosoftVolumeEncryption); sin él no da nada.
    /// </summary>
    public static List<BitLockerVolume> BitLockerVolumes()
    {
        // Volumes without a drive letter are skipped. protegido is true only for ProtectionStatus
        // 1.
        var v = new List<BitLockerVolume>();
        foreach (var mo in Wmi("SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume", @"root\CIMV2\Security\MicrosoftVolumeEncryption"))
        {
            var unidad = Str(mo, "DriveLetter");
            if (unidad is null) continue;
            var prot = Convert.ToInt32(mo["ProtectionStatus"] ?? 0);
            var conv = Convert.ToInt32(mo["ConversionStatus"] ?? 0);
            v.Add(new BitLockerVolume(unidad, prot == 1,
                conv switch { 0 => "sin cifrar", 1 => "cifrado", 2 => "cifrando", 3 => "descifrando", _ => $"estado {conv}" }));
        }
        return v;
    }

    /// <summary>
    /// activo tests bit 0x1000 of productState. actualizado needs the lowest byte to be zero.
    /// </summary>
    private static object Antivirus() => Wmi("SELECT displayName, productState FROM AntiVirusProduct", @"root\SecurityCenter2").Select(mo =>
    {
        // productState: segundo octeto 0x10 = activo; último octeto 0 = firmas al día
        var v = Convert.ToUInt32(mo["productState"] ?? 0u);
        return new { nombre = Str(mo, "displayName"), activo = (v & 0x1000) != 0, actualizado = (v & 0xFF) == 0 };
    }).ToList();

    /// <summary>
    /// The filter runs after the projection and the cap of 20 comes last, so excluded printers do
    /// not use up places in the list.
    /// </summary>
    private static object Impresoras() => Wmi("SELECT Name, Default, Network, PortName, WorkOffline FROM Win32_Printer").Select(mo => new
        { nombre = Str(mo, "Name"), predeterminada = mo["Default"] is true, red = mo["Network"] is true, puerto = Str(mo, "PortName"), sinConexion = mo["WorkOffline"] is true })
        .Where(p => p.nombre is not null && !p.nombre.Contains("OneNote") && !p.nombre.StartsWith("Microsoft XPS")).Take(20).ToList();

    /// <summary>
    /// Interfaces that are down and the loopback are dropped, and at most 12 are kept. A
    /// non-positive Speed is reported as 0; 1,000,000,000 bit/s gives mbps 1000.
    /// </summary>
    private static object Red() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => new
        {
            nombre = n.Name, descripcion = n.Description, tipo = n.NetworkInterfaceType.ToString(),
            mac = n.GetPhysicalAddress().ToString(),
            mbps = n.Speed > 0 ? n.Speed / 1_000_000 : 0,
            ipv4 = n.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString(),
        }).Take(12).ToList();

    /// <summary>
    /// Los programas de Programas y características (y WOW6432Node), del equipo y de los perfiles. Se omiten los
    /// componentes del sistema (SystemComponent=1) y las actualizaciones.
    /// </summary>
    private static object Programas()
    {
        // vistos compares case-insensitively and is shared by every call to Recorrer, so
        // duplicates are removed across all the hives.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var l = new List<Programa>();
        static void Recorrer(RegistryKey? raiz, string ruta, HashSet<string> vistos, List<Programa> l)
        {
            using var k = raiz?.OpenSubKey(ruta);
            if (k is null) return;
            foreach (var sub in k.GetSubKeyNames())
            {
                using var e = k.OpenSubKey(sub);
                // Entries without a non-blank string DisplayName are skipped.
                if (e?.GetValue("DisplayName") is not string nombre || string.IsNullOrWhiteSpace(nombre)) continue;
                if (e.GetValue("SystemComponent") is int sc && sc == 1) continue;          // componentes del sistema
                // An entry is skipped when it has any ParentKeyName, or a ReleaseType string that
                // contains "Update".
                if (e.GetValue("ParentKeyName") is not null || e.GetValue("ReleaseType") is string rt && rt.Contains("Update")) continue;   // parches y actualizaciones
                var version = e.GetValue("DisplayVersion") as string ?? "";
                // The key is built from the untruncated name and version, so two entries that only
                // match after truncation both stay.
                var clave = nombre + "|" + version;            // el mismo programa, en 32 y 64 bits, sale una vez
                if (!vistos.Add(clave)) continue;
                // A name longer than 120 characters is cut without trimming; a shorter one is
                // trimmed. The version is cut at 40 characters and the publisher at 60, and a
                // blank publisher becomes null.
                l.Add(new Programa(nombre.Length > 120 ? nombre[..120] : nombre.Trim(), version.Length > 40 ? version[..40] : version,
                    (e.GetValue("Publisher") as string)?.Trim() is { Length: > 0 } ed ? (ed.Length > 60 ? ed[..60] : ed) : null,
                    e.GetValue("InstallDate") as string));
            }
        }
        // The order of reads decides which duplicate survives: the 64-bit machine key first, then
        // WOW6432Node, then each user hive.
        Recorrer(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", vistos, l);
        Recorrer(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", vistos, l);
        // Only loaded hives whose SID starts with S-1-5-21- are read, and their _Classes
        // companions are left out.
        foreach (var p in Registry.Users.GetSubKeyNames().Where(s => s.StartsWith("S-1-5-21-") && !s.EndsWith("_Classes")))
            Recorrer(Registry.Users, p + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", vistos, l);
        // Sorting by name under the current culture, ignoring case, means that when the list is
        // cut the programs kept are the first ones alphabetically.
        return l.OrderBy(x => x.nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
