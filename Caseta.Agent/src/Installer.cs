namespace Caseta.Agent;

/// <summary>
/// Montaje de la autoactualización junto al ejecutable que corre (misma carpeta, mismo
/// volumen): Windows deja renombrar un exe en uso, no sobrescribirlo. El exe viejo se
/// aparta con otro nombre, el nuevo ocupa su sitio y el agente sale con código de fallo
/// para que la recuperación del servicio lo arranque ya con el nuevo.
/// </summary>
public static class Installer
{
    private static string Actual => Environment.ProcessPath!;
    private static string Carpeta => Path.GetDirectoryName(Actual)!;

    /// <summary>Borra lo que dejaron updates anteriores (el exe apartado, descargas a medias).</summary>
    public static void LimpiarStale()
    {
        foreach (var f in Directory.GetFiles(Carpeta, "Caseta.new-*").Concat(Directory.GetFiles(Carpeta, "Caseta.old-*")))
        {
            try { File.Delete(f); }
            catch (Exception e) { Log.Error($"actualización: no se pudo borrar {f}: {e.Message}"); }
        }
    }

    /// <summary>Ruta nueva y única junto al exe que corre.</summary>
    public static string NuevoTemporal(string prefijo, string extension) =>
        Path.Combine(Carpeta, $"{prefijo}-{Guid.NewGuid():N}{extension}");

    /// <summary>
    /// Pone <paramref name="nuevo"/> en el sitio del exe que corre y reinicia el agente
    /// unos segundos después, para que el resultado de la orden aún llegue al hub.
    /// </summary>
    public static void ApplyUpdate(string nuevo, Version version)
    {
        var apartado = NuevoTemporal("Caseta.old", ".exe");
        File.Move(Actual, apartado);
        File.Move(nuevo, Actual);
        Log.Info($"actualización: v{version} montada; el agente se reinicia.");
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            // Salida con fallo: la acción de recuperación del servicio lo vuelve a arrancar.
            Environment.Exit(1);
        });
    }
}
