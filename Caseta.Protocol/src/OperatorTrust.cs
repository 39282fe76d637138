using System.Text.Json;

namespace Caseta.Protocol;

/// <summary>
/// Confianza del agente en para-administrarme (v2). En .credentials.json:
///   "operators": { "set":{...}, "sig":"..." },   // conjunto firmado por la raíz
///   "opsState":  { "version": 3 }                // antirollback (guardado APARTE)
/// El ancla de instalación (Operators.Defaults) queda como respaldo permanente y
/// solo es desplazable firmando otro conjunto con la llave raíz. En ≤v1
/// Operators.Defaults ERA todo el modelo; aquí hay uno vivo sin re-instalar.
/// </summary>
public static class OperatorTrust
{
    /// <summary>
    /// Claves efectivas del agente: el conjunto guardado si verifica contra la
    /// raíz, o el ancla.
    /// </summary>
    public static OperatorKeys Effective(string? storedSignedSetJson, string rootPublicPem,
                                         OperatorKeys anchored)
        => Effective(storedSignedSetJson, rootPublicPem, anchored, out _);

    /// <summary>Igual que <see cref="Effective(string?, string, OperatorKeys)"/> pero reporta de dónde salió.</summary>
    public static OperatorKeys Effective(string? storedSignedSetJson, string rootPublicPem,
                                         OperatorKeys anchored, out bool fromSignedSet)
    {
        // If the stored JSON is null, blank, unparsable or fails verification, the installation
        // anchor is used.
        var signed = Parse(storedSignedSetJson);
        fromSignedSet = signed is not null && OperatorSetCodec.Verify(signed, rootPublicPem);
        // The `!` is only reached when `signed` is non-null, because fromSignedSet requires it.
        return fromSignedSet ? signed!.Set.ToKeys() : anchored;
    }

    /// <summary>
    /// Valida una actualización: firma raíz válida y versión estrictamente
    /// mayor que la guardada. Devuelve null y el conjunto aceptable en
    /// <paramref name="accepted"/>, o el motivo de rechazo.
    /// </summary>
    public static string? CheckUpdate(string? signedSetJson, string rootPublicPem,
                                      int currentVersion, out SignedOperatorSet? accepted)
    {
        accepted = null;
        var cand = Parse(signedSetJson);
        // A Parse result of null covers empty input, malformed JSON and missing required fields
        // alike.
        if (cand is null) return "conjunto de operadores ilegible";
        // The signature is checked before the version. An unsigned set can therefore never report
        // its version back as a rejection reason.
        if (!OperatorSetCodec.Verify(cand, rootPublicPem)) return "firma de la raíz inválida";
        // An equal version is rejected on its own so that resending the current set gets a
        // distinct message. For example, with version 3 stored, a set with version 3 is refused
        // and version 4 is accepted.
        if (cand.Set.Version == currentVersion) return $"ya tenía la versión {currentVersion}";
        if (cand.Set.Version < currentVersion)
            return $"versión {cand.Set.Version} menor que la guardada ({currentVersion}): posible marcha atrás";
        // The stored version is not updated here. The caller has to persist it.
        accepted = cand;
        return null;
    }

    /// <summary>
    /// JSON ilegible o sin los campos obligatorios → null ("invalid" dispara
    /// el ancla).
    /// </summary>
    public static SignedOperatorSet? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Deserialize can return null for the JSON literal "null". Required properties that
            // are absent throw a JsonException.
            var s = JsonSerializer.Deserialize<SignedOperatorSet>(json);
            // This also catches keys that are present but explicitly set to null, which `required`
            // alone lets through.
            if (s?.Set?.SessionPems is null || s.Set.CriticalPems is null
                || s.Sig is null) return null;
            return s;
        }
        catch (JsonException) { return null; }
    }
}
