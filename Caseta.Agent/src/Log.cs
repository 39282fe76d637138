namespace Caseta.Agent;

/// <summary>
/// Registro del agente: una línea con la hora por mensaje, a la salida estándar
/// (o a la de errores). Como servicio, la recoge quien lo lance.
/// </summary>
public static class Log
{
    public static void Info(string mensaje) => Console.WriteLine($"{Hora()} {mensaje}");

    public static void Error(string mensaje) => Console.Error.WriteLine($"{Hora()} ERROR {mensaje}");

    private static string Hora() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");
}
