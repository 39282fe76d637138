using System.Text.Json;

namespace Caseta.Agent;

/// <summary>
/// El estado persistente del agente: su identidad (id, clave privada en PEM),
/// el conjunto de operadores firmado, la última versión aplicada y
/// la caché anti-repetición (nonce → caducidad).
/// Vive en la carpeta ApplicationData del perfil con el que corre el agente:
/// Caseta\agent-state.json.
/// </summary>
public sealed class AgentState
{
    public string? DeviceId { get; set; }
    public string? DevicePrivateKeyPem { get; set; }
    public string? DevicePublicKeyPem { get; set; }

    public List<string> OperatorPublicKeys { get; set; } = new();
    public string? SignedOperatorSetJson { get; set; }
    public int OperatorSetVersion { get; set; }

    public Dictionary<string, DateTimeOffset> SeenNonces { get; set; } = new();

    /// <summary>Contraseña de RustDesk, guardada protegida.</summary>
    public string? RustDeskPasswordProtegida { get; set; }

    /// <summary>Horario de encendido/apagado del equipo.</summary>
    public PowerScheduleState? Horario { get; set; }

    /// <summary>Programación de Wake-on-LAN.</summary>
    public WakeScheduleState? Despertar { get; set; }

    /// <summary>
    /// Lock object for callers that mutate the state concurrently; none of the methods here take it
    /// themselves.
    /// </summary>
    internal readonly object Gate = new();

    public bool RegisterNonce(string nonce, DateTimeOffset expiresAt)
    {
        // A nonce already present is a replay and is rejected; the stored expiry is never
        // refreshed, so the first registration wins.
        if (SeenNonces.ContainsKey(nonce)) return false;
        SeenNonces[nonce] = expiresAt;
        return true;
    }

    public void PruneNonces()
    {
        var now = DateTimeOffset.UtcNow;
        // Keys are copied into a list first because removing from the dictionary while enumerating
        // it would throw. Entries expiring exactly now are kept.
        foreach (var key in SeenNonces.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
            SeenNonces.Remove(key);
    }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Caseta", "agent-state.json");

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static AgentState Load(string path)
    {
        if (!File.Exists(path)) return new AgentState();
        // A file containing the JSON literal null also yields a fresh, unenrolled state; malformed
        // JSON throws instead.
        return JsonSerializer.Deserialize<AgentState>(File.ReadAllText(path)) ?? new AgentState();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes the whole file in place, private key included; a crash mid-write can leave a
        // truncated file that Load then fails to parse.
        File.WriteAllText(path, JsonSerializer.Serialize(this, Opts));
    }

    /// <summary>
    /// Enrollment needs both the id and the private key; the public key alone does not count.
    /// </summary>
    public bool Enrolled => DeviceId is not null && DevicePrivateKeyPem is not null;
}

/// <summary>Horario de encendido/apagado.</summary>
public sealed class PowerScheduleState
{
    public string? Apagar { get; set; }
    public string? Encender { get; set; }
    public List<int> Dias { get; set; } = new();
}

/// <summary>Programación de Wake-on-LAN.</summary>
public sealed class WakeScheduleState
{
    /// <summary>Hora del arranque, HH:MM.</summary>
    public string Hora { get; set; } = "";
    public List<int> Dias { get; set; } = new();
    /// <summary>MACs de las tarjetas de red del equipo.</summary>
    public List<string> Macs { get; set; } = new();
    /// <summary>Último día en que se hizo la tentativa.</summary>
    public string? UltimoDia { get; set; }
}
