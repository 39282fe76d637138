using System.Management;
using System.Text.Json;
using Caseta.Protocol;
using Microsoft.Win32;

namespace Caseta.Agent;

/// <summary>
/// BitLocker: custodia de las claves de recuperación y bloqueo del equipo.
///
/// Custodia: la clave de recuperación numérica de cada volumen protegido se
/// sella con la clave pública de custodia que llega en la petición; si un
/// volumen protegido no tiene protector numérico, se le crea uno. Los
/// volúmenes con letra sin protección activa se devuelven aparte.
///
/// Bloqueo: pone (o quita) un aviso legal en la pantalla de inicio de sesión
/// y bloquea la sesión. Con "fuerte", y solo si el protectorId recibido es un
/// protector de recuperación de C:, fuerza la recuperación de BitLocker en C:
/// y reinicia el equipo.
/// </summary>
public static class BitLocker
{
    private const string Ns = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>
    /// Key protector type value for numerical recovery passwords in GetKeyProtectors.
    /// </summary>
    private const int NumericalPassword = 3;
    /// <summary>Clave de directivas donde se guarda el aviso legal del inicio de sesión.</summary>
    private const string PolSystem = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    public static (string, object?) Escrow(JsonElement p)
    {
        string? escrowPub = p.ValueKind == JsonValueKind.Object
                            && p.TryGetProperty("escrowPub", out var pubEl)
                            && pubEl.ValueKind == JsonValueKind.String
                                ? pubEl.GetString()
                                : null;
        if (string.IsNullOrEmpty(escrowPub)) return ("failed", new { error = "falta la clave de custodia" });

        var keys = new List<object>();
        var sinProtectores = new List<string>();
        using (var searcher = new ManagementObjectSearcher(Ns, "SELECT * FROM Win32_EncryptableVolume"))
        {
            foreach (ManagementObject obj in searcher.Get())
            using (obj)
            {
                string? letra = obj["DriveLetter"] as string;     // null en volúmenes de sistema sin letra
                // Volumes without a drive letter are skipped entirely and appear neither in keys
                // nor in missingOn.
                if (letra == null) continue;
                int status = Convert.ToInt32(obj["ProtectionStatus"] ?? 0);
                // Any status other than 1, including a missing value read as 0, lists the letter
                // under missingOn and seals nothing for it.
                if (status != 1) { sinProtectores.Add(letra); continue; }   // solo 1 = protección activa
                var ids = Protectores(obj);
                // Algunos lo están sin protector de recuperación numérico; se crea uno.
                if (ids.Length == 0)
                {
                    var solicitud = obj.GetMethodParameters("ProtectKeyWithNumericalPassword");
                    var creado = obj.InvokeMethod("ProtectKeyWithNumericalPassword", solicitud, null);
                    Log.Info($"bitlocker_escrow: clave de recuperación creada en {letra} (código {creado?["ReturnValue"]}).");
                    // Re-reads the protectors after creation; if creation failed the list stays
                    // empty and the volume silently contributes no key, with only the return code
                    // logged.
                    ids = Protectores(obj);
                }
                foreach (string id in ids)
                {
                    var solicitud = obj.GetMethodParameters("GetKeyProtectorNumericalPassword");
                    solicitud["VolumeKeyProtectorID"] = id;
                    var resp = obj.InvokeMethod("GetKeyProtectorNumericalPassword", solicitud, null);
                    string? recovery = resp?["NumericalPassword"] as string;
                    // Protectors whose password cannot be read are skipped, so a volume can end
                    // with fewer sealed keys than protectors.
                    if (string.IsNullOrEmpty(recovery)) continue;
                    // The recovery password only leaves this method sealed with escrowPub; it is
                    // never logged.
                    keys.Add(new { driveLetter = letra, protectorId = id, wrapped = SealedReplyCodec.Seal(escrowPub, recovery) });
                }
            }
            Log.Info($"bitlocker_escrow: {keys.Count} clave(s) sellada(s); sin BitLocker: {string.Join(", ", sinProtectores)}");
            return ("completed", new { keys, missingOn = sinProtectores });
        }
    }

    /// <summary>Los ids de los protectores de recuperación numérica de C: (vacío si no hay volumen C:).</summary>
    /// <remarks>El bloqueo fuerte solo se aplica si el protector indicado está entre estos.</remarks>
    private static string[] ProtectoresDeC()
    {
        using var searcher = new ManagementObjectSearcher(Ns, @"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='C:'");
        foreach (ManagementObject obj in searcher.Get())
        using (obj)
            return Protectores(obj);
        return Array.Empty<string>();
    }

    private static string[] Protectores(ManagementObject vol)
    {
        var prmIds = vol.GetMethodParameters("GetKeyProtectors");
        prmIds["KeyProtectorType"] = NumericalPassword;
        var ids = vol.InvokeMethod("GetKeyProtectors", prmIds, null);
        return ids?["VolumeKeyProtectorID"] as string[] ?? Array.Empty<string>();
    }

    public static async Task<(string, object?)> Lock(JsonElement p)
    {
        bool esObjeto = p.ValueKind == JsonValueKind.Object;
        bool quitar = esObjeto && p.TryGetProperty("quitar", out var quitarEl) && quitarEl.ValueKind == JsonValueKind.True;
        bool fuerte = esObjeto && p.TryGetProperty("fuerte", out var fuerteEl) && fuerteEl.ValueKind == JsonValueKind.True;
        string mensaje = esObjeto && p.TryGetProperty("mensaje", out var mensajeEl) && mensajeEl.ValueKind == JsonValueKind.String
                             ? (mensajeEl.GetString() ?? "").Trim()
                             : "";
        // Caps the notice at 400 characters after trimming.
        if (mensaje.Length > 400) mensaje = mensaje.Substring(0, 400);

        using var pol = Registry.LocalMachine.CreateSubKey(PolSystem, true);
        // Removing only clears the notice values; it neither locks nor unlocks the session and
        // ignores fuerte.
        if (quitar)
        {
            pol.DeleteValue("legalnoticecaption", false);
            pol.DeleteValue("legalnoticetext", false);
            return ("completed", new { removed = true });
        }

        // The notice is written before the lock attempt, so it stays in place even when the lock
        // or the hard path later fails.
        pol.SetValue("legalnoticecaption", "Equipo bloqueado por la empresa", RegistryValueKind.String);
        pol.SetValue("legalnoticetext",
                     mensaje.Length > 0 ? mensaje : "Este equipo pertenece a la empresa. Si lo has encontrado, llama a la oficina.",
                     RegistryValueKind.String);

        bool bloqueada = UserSession.Launch(Exec.Sistema("rundll32.exe"), "user32.dll,LockWorkStation", out _, false, null);
        // The soft lock reports completed even if launching the lock command failed; locked
        // carries the real outcome.
        if (!fuerte) return ("completed", new { locked = bloqueada, hard = false });

        var volC = Inventory.BitLockerVolumes().FirstOrDefault(
                       v => v.unidad.StartsWith("C", StringComparison.OrdinalIgnoreCase));
        if (volC is null || !volC.protegido)
            return ("failed", new { error = "el bloqueo fuerte necesita BitLocker activado en C:", locked = bloqueada });

        // protectorId is read without checking esObjeto, but fuerte being true already implies p
        // is an object.
        string? protectorId = p.TryGetProperty("protectorId", out var protEl) && protEl.ValueKind == JsonValueKind.String
                                  ? protEl.GetString()
                                  : null;
        // Forcing recovery is refused unless the caller names a numerical protector currently on
        // C:, so the reboot never demands a key the server lacks.
        if (string.IsNullOrEmpty(protectorId)
            || !ProtectoresDeC().Contains(protectorId, StringComparer.OrdinalIgnoreCase))
            return ("failed", new { error = "la clave de recuperación de C: no coincide con la guardada: vuelve a guardarla antes del bloqueo fuerte", locked = bloqueada });

        var res = await Exec.Run(Exec.Sistema("manage-bde.exe"), ["-forcerecovery", "C:"], TimeSpan.FromMinutes(1), null);
        // If manage-bde fails, no reboot is scheduled; the notice and session lock remain.
        if (res.Code != 0)
            return ("failed", new { error = $"manage-bde falló (código {res.Code})", output = Exec.Cola(res.Output, 15, 3000), locked = bloqueada });

        // The reboot's exit code is not checked: once recovery is forced the result is reported as
        // completed regardless.
        await Exec.Run(Exec.Sistema("shutdown.exe"), ["/r", "/t", "15", "/c", "Equipo bloqueado por la empresa."], TimeSpan.FromSeconds(30), null);
        Log.Info("lock_device: bloqueo fuerte aplicado (pedirá la clave de recuperación al arrancar).");
        return ("completed", new { locked = bloqueada, hard = true });
    }
}
