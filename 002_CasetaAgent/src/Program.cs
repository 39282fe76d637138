namespace Caseta.Agent;

/// <summary>
/// Versión del agente, un único sitio.
/// </summary>
public static class AgentInfo
{
    public const string Version = "2026.11.30.1";
}

/// <summary>
/// Envío inmediato del inventario, si hay quien lo haya conectado.
/// </summary>
public static class InventarioAhora
{
    /// <summary>
    /// Null until something assigns it, so callers must check before invoking.
    /// </summary>
    public static Func<Task>? Enviar;
}
