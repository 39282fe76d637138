using System.DirectoryServices;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Caseta.Protocol;

namespace Caseta.Agent;

/// <summary>
/// Usuarios locales (tarea user_accounts)
/// </summary>
public static class LocalUsers
{
    /// <summary>
    /// SID del grupo local Administradores (existe en todos los Windows, también traducido).
    /// </summary>
    private const string AdminsSid = "S-1-5-32-544";

    /// <summary>
    /// Nombre del grupo Administradores en el idioma de este equipo (suele ser «Administradores»).
    /// </summary>
    private static string GrupoAdmins() => new SecurityIdentifier(AdminsSid)
        .Translate(typeof(NTAccount)).Value.Split('\\')[^1];

    /// <summary>
    /// Cuentas de usuario locales (las que crean con net user o en «Cuentas» y pueden iniciar sesión),
    /// con si están activas, si son administradores, su SID y su último uso.
    /// </summary>
    public static List<Usuario> Leer()
    {
        // The machine name filters Win32_UserAccount to this computer's own accounts; without the
        // Domain condition a domain-joined machine can also return domain accounts.
        var equipo = Environment.MachineName;
        // This is read once per call, so the admin flag of every listed account reflects the same
        // moment as the listing.
        var admins = MiembrosAdmins();

        // Último uso: el del perfil de cada cuenta (sólo existe si ha iniciado sesión al menos una vez).
        var ultimoUso = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        // An account that has never signed in has no profile, so it gets no entry here and its
        // last use stays null.
        using (var perfiles = new ManagementObjectSearcher("SELECT SID, LastUseTime FROM Win32_UserProfile"))
            foreach (ManagementBaseObject m in perfiles.Get())
                using (m)
                {
                    if (m["SID"] is not string sid) continue;
                    // Shorter or empty values cannot be a WMI datetime (yyyymmddHHMMSS at least),
                    // so they are skipped before conversion.
                    if (m["LastUseTime"] is not string cuando || cuando.Length < 14) continue;
                    // A value that fails to convert only loses that account's last use; it never
                    // aborts the listing.
                    try { ultimoUso[sid] = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(cuando)); }
                    catch { }
                }

        var usuarios = new List<Usuario>();
        using var s = new ManagementObjectSearcher(
            $"SELECT Name, FullName, Disabled, SID FROM Win32_UserAccount WHERE LocalAccount=True AND Domain='{equipo}'");
        foreach (ManagementBaseObject m in s.Get())
            using (m)
            {
                string nombre = m["Name"] as string ?? "";
                // Accounts with an empty name and the hidden system accounts in Internas are
                // dropped, so every returned Usuario has a nonempty name.
                if (nombre.Length == 0 || Internas.Contains(nombre)) continue;   // cuentas de sistema de Windows
                string sid = m["SID"] as string ?? "";
                // A full name that is blank or only spaces becomes null instead of an empty
                // string.
                string? nombreCompleto = (m["FullName"] as string)?.Trim();
                usuarios.Add(new Usuario(
                    nombre: nombre,
                    nombreCompleto: nombreCompleto is { Length: > 0 } ? nombreCompleto : null,
                    activo: m["Disabled"] is not true,
                    admin: admins.Contains(sid),
                    sid: sid,
                    ultimoUso: ultimoUso.TryGetValue(sid, out var uso) ? uso : null));
            }
        // Active accounts come first (true sorts after false, hence descending), then by name
        // within each group.
        return usuarios.OrderByDescending(u => u.activo).ThenBy(u => u.nombre).ToList();
    }

    /// <summary>
    /// SID de los miembros (directos) del grupo Administradores.
    /// </summary>
    private static HashSet<string> MiembrosAdmins()
    {
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The group is looked up by its translated name, because ADSI's WinNT provider addresses
        // groups by name, not by SID.
        using var grupo = new DirectoryEntry($"WinNT://./{GrupoAdmins()},group");
        foreach (object miembro in (System.Collections.IEnumerable)grupo.Invoke("Members"))
            try
            {
                using var cuenta = new DirectoryEntry(miembro);
                // Members whose SID cannot be read are left out, so they never count as
                // administrators.
                if (cuenta.Properties["objectSid"]?.Value is not byte[] bytes) continue;   // cuentas sin SID (foráneas)
                sids.Add(new SecurityIdentifier(bytes, 0).Value);
            }
            catch (Exception e)
            {
                // One unreadable member is logged and skipped; the rest of the group is still
                // collected.
                Log.Error($"usuarios: miembro de Administradores ilegible: {e.Message}");
            }
        return sids;
    }

    /// <summary>
    /// Cuentas de sistema que no se listan (ocultas en pantalla de inicio: DefaultAccount, WDAGUtilityAccount, Guest...).
    /// </summary>
    private static readonly HashSet<string> Internas = new(StringComparer.OrdinalIgnoreCase)
        { "DefaultAccount", "WDAGUtilityAccount", "Guest", "Invitado" };

    public sealed record Usuario(string nombre, string? nombreCompleto, bool activo, bool admin, string sid,
                                 DateTimeOffset? ultimoUso);

    /// <summary>
    /// list_users: las cuentas locales del equipo con si están activas, son administradores, su SID y su último uso.
    /// </summary>
    public static (string, object?) List() => ("completed", new { items = Leer() });

    /// <summary>
    /// Campo texto del payload, o null si falta o no es texto.
    /// </summary>
    private static string? P(JsonElement p, string n) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Campo booleano del payload, o null si falta o no es un booleano.
    /// </summary>
    private static bool? B(JsonElement p, string n) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var v)
        && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>
    /// La cuenta que busca el payload (campo user, sin distinguir mayúsculas), o null si no está en el equipo.
    /// </summary>
    private static Usuario? Buscar(JsonElement p, out List<Usuario> todos)
    {
        // The full list is returned as well so callers can check the other administrators against
        // the same snapshot.
        todos = Leer();
        return P(p, "user") is { } nombre
            ? todos.FirstOrDefault(u => u.nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// reset_local_user_password: genera una contraseña temporal (que cumple la política de complejidad de Windows),
    /// la pone con ADSI y la devuelve sellada con la clave de respuesta del técnico.
    /// Vale para cualquier usuario local, incluido el que ejecuta el agente.
    /// </summary>
    public static (string, object?) ResetPassword(JsonElement p)
    {
        // The account must exist in the current listing, so hidden system accounts cannot be
        // targeted by name.
        if (Buscar(p, out _) is not { } u) return ("failed", new { error = "no existe ese usuario local" });
        // The reply key is checked before the password is changed, so a missing key never leaves a
        // reset password that nobody received.
        if (P(p, "replyKey") is not { Length: > 0 } clave)
            return ("failed", new { error = "falta la clave de respuesta (actualiza la consola)" });

        var nueva = Generar();
        using (var cuenta = new DirectoryEntry($"WinNT://./{u.nombre},user"))
        {
            // SetPassword needs no old password, which is why this also works for the account
            // running the agent.
            cuenta.Invoke("SetPassword", nueva);
            cuenta.CommitChanges();   // respeta la política del equipo; si no cumple, el error llega tal cual a la consola
        }
        Log.Info($"local_user_reset_password: contraseña de {u.nombre} cambiada.");
        // Only the sealed form of the password leaves the agent; the log line above carries the
        // name but not the password.
        return ("completed", new { user = u.nombre, password = SealedReplyCodec.Seal(clave, nueva) });
    }

    /// <summary>
    /// Lo suma al grupo Administradores; lo quita y queda en «Usuarios»; o no hace nada si ya estaba como se pedía.
    /// Comprobamos antes que quede al menos un administrador activo en el equipo.
    /// </summary>
    public static (string, object?) SetAdmin(JsonElement p)
    {
        // A missing user, a missing admin field or a non-boolean admin field all return the same
        // failure.
        if (Buscar(p, out var todos) is not { } u || B(p, "admin") is not { } admin)
            return ("failed", new { error = "faltan usuario o admin" });
        // Removing rights is refused when no other account is both admin and active; the target's
        // own SID is excluded so it does not count itself.
        if (!admin && u.admin && !todos.Any(x => x.admin && x.activo && x.sid != u.sid))
            return ("failed", new { error = "es el único administrador activo: el equipo se quedaría sin ninguno" });

        using var grupo = new DirectoryEntry($"WinNT://./{GrupoAdmins()},group");
        string ruta = $"WinNT://./{u.nombre},user";
        // Add and Remove run only when the state changes, so asking for the current state
        // completes without touching the group.
        if (admin && !u.admin) grupo.Invoke("Add", ruta);
        if (!admin && u.admin) grupo.Invoke("Remove", ruta);
        return ("completed", new { user = u.nombre, admin });
    }

    /// <summary>
    /// set_local_user_enabled: activa o desactiva la cuenta (la propiedad UserFlags del bit 2).
    /// </summary>
    public static (string, object?) Enable(JsonElement p)
    {
        if (Buscar(p, out var todos) is not { } u || B(p, "enabled") is not { } enabled)
            return ("failed", new { error = "faltan usuario o activo" });
        // Disabling the last active administrator is blocked by the same rule as removing its
        // rights.
        if (!enabled && u.admin && !todos.Any(x => x.admin && x.activo && x.sid != u.sid))
            return ("failed", new { error = "es el único administrador activo: el equipo se quedaría sin ninguno" });

        using var cuenta = new DirectoryEntry($"WinNT://./{u.nombre},user");
        // UserFlags is a bitmask; 0x2 is the account-disabled bit, and every other bit is kept as
        // it was.
        int flags = (int)cuenta.Properties["UserFlags"].Value!;
        cuenta.Properties["UserFlags"].Value = enabled ? flags & ~0x2 : flags | 0x2;
        cuenta.CommitChanges();
        return ("completed", new { user = u.nombre, enabled });
    }

    private const string Mayus = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    private const string Minus = "abcdefghijkmnopqrstuvwxyz";

    private const string Digitos = "23456789";    // sin el 0 ni el 1, que se confunden con O y l

    /// <summary>
    /// Contraseña segura al azar: minúsculas, mayúsculas, dígitos y símbolos, con al menos un carácter de cada clase,
    /// de 16 caracteres (cumple la política de complejidad por defecto de Windows).
    /// </summary>
    private static string Generar()
    {
        const string Simbolos = "-_.!";
        // The base pool has no symbols; exactly one symbol is placed below, so the password holds
        // one symbol and fifteen alphanumerics.
        const string todos = Mayus + Minus + Digitos;
        char[] c = new char[16];
        for (int i = 0; i < c.Length; i++) c[i] = todos[RandomNumberGenerator.GetInt32(todos.Length)];
        // Each required class is written into its own quarter (0-3, 4-7, 8-11, 12-15), so none
        // overwrites another and all four classes are always present.
        c[RandomNumberGenerator.GetInt32(4)] = Mayus[RandomNumberGenerator.GetInt32(Mayus.Length)];
        c[4 + RandomNumberGenerator.GetInt32(4)] = Minus[RandomNumberGenerator.GetInt32(Minus.Length)];
        c[8 + RandomNumberGenerator.GetInt32(4)] = Digitos[RandomNumberGenerator.GetInt32(Digitos.Length)];
        c[12 + RandomNumberGenerator.GetInt32(4)] = Simbolos[RandomNumberGenerator.GetInt32(Simbolos.Length)];
        return new string(c);
    }
}
