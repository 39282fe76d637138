using System.Management;

namespace Caseta.Agent;

/// <summary>Datos de los procesos de las sesiones de escritorio.</summary>
public static class ScreenSession
{
    /// <summary>La línea de órdenes del proceso (Win32_Process por WMI), o null si no se puede leer.</summary>
    public static string? GetCommandLine(int pid)
    {
        using var s = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
        foreach (ManagementBaseObject o in s.Get())
            using (o)
                return o["CommandLine"] as string;
        return null;
    }
}
