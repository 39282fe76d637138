/*
 * Decides whether a signed command may run on a given device. Check first finds which key set
 * verifies the signature, trying critical keys before session keys. It then rejects a critical
 * action that no critical key signed, and then applies the time and target rules. It returns null
 * on success, or the reason string of the first rule that fails.
 */
using System.Security.Cryptography;

namespace Caseta.Protocol;

// Command policy: which keys may sign what, expiry window, target check.
public sealed record OperatorKeys(
    IReadOnlyList<string> SessionPems,
    IReadOnlyList<string> CriticalPems);

public static class CommandPolicy
{
    // Acciones que NUNCA van con clave de sesión — exigen la firma de la clave crítica.
    public static readonly IReadOnlySet<string> CriticalActions = new HashSet<string>
    {
        "update_agent", "setup_screen", "restart_computer", "unenroll", "prepare_wol",
        "software_install", "software_upgrade", "software_uninstall", "windows_updates_install", "run_fix",
        "kill_process", "service_control", "local_user_reset_password", "local_user_set_admin", "local_user_enable",
        "bitlocker_escrow",
        "lock_device",
        "set_power_schedule", "set_wake_schedule",
    };

    public static bool IsCritical(string action) => CriticalActions.Contains(action);

    public static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(2);

    // null when OK, otherwise a reason.
    public static string? Check(SignedCommand cmd, OperatorKeys keys, string deviceId, DateTimeOffset now)
    {
        bool signedByCritical = SignedByAny(cmd, keys.CriticalPems);
        // Session keys are tried only when no critical key matched, so the two flags are never
        // both true.
        bool signedBySession = !signedByCritical && SignedByAny(cmd, keys.SessionPems);
        if (!signedByCritical && !signedBySession) return "firma inválida";

        bool critical = IsCritical(cmd.Payload.Action);
        if (critical && !signedByCritical) return "esta acción requiere la clave crítica (Touch ID)";

        var p = cmd.Payload;
        // Example with now at 12:00: issuedAt 12:02 passes and 12:02:01 is refused; expiresAt
        // 11:59 is refused; issuedAt 12:00 with expiresAt 12:16 exceeds the 15-minute lifetime.
        if (p.IssuedAt > now + MaxClockSkew) return "orden con fecha futura";
        if (p.ExpiresAt < now) return "orden caducada";
        // bounded validity: payloads with an overly long lifetime are refused
        if (p.ExpiresAt - p.IssuedAt > MaxLifetime) return "orden con vigencia demasiado larga";
        if (!p.Targets.Contains(deviceId)) return "no es el destino";
        return null;
    }

    private static bool SignedByAny(SignedCommand cmd, IReadOnlyList<string> pems)
    {
        // A PEM that throws while loading or verifying is skipped rather than ending the loop. An
        // empty list yields false.
        foreach (var pem in pems)
        {
            try
            {
                using var pub = Signer.LoadPublicKeyPem(pem);
                if (Signer.VerifyCommand(cmd, pub)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { }
        }
        return false;
    }
}
