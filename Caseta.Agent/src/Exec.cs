using System.Diagnostics;
using System.Text;

namespace Caseta.Agent;

/// <summary>
/// Ejecución de programas del sistema (winget, manage-bde, PowerShell…) sin shell:
/// cada argumento va por separado, la salida estándar y la de errores se juntan y,
/// si se pasa el tiempo, se mata el árbol entero del proceso.
/// </summary>
public static class Exec
{
    /// <summary>Code es el código de salida; tras un tiempo agotado es -1.</summary>
    public sealed record Resultado(int Code, string Output, bool TimedOut);

    public static async Task<Resultado> Run(string exe, IEnumerable<string> args, TimeSpan timeout,
                                            string? carpeta = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = carpeta ?? "",
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = new Process { StartInfo = psi };
        var salida = new StringBuilder();
        DataReceivedEventHandler juntar = (_, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
        p.OutputDataReceived += juntar;
        p.ErrorDataReceived += juntar;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        using var plazo = new CancellationTokenSource(timeout);
        try
        {
            await p.WaitForExitAsync(plazo.Token);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            await p.WaitForExitAsync();
            return new Resultado(-1, salida.ToString(), true);
        }
        return new Resultado(p.ExitCode, salida.ToString(), false);
    }

    /// <summary>El script con el PowerShell de Windows, codificado como en Monitors.GatherWindows.</summary>
    public static Task<Resultado> Ps(string script, TimeSpan timeout) =>
        Run(Sistema(@"WindowsPowerShell\v1.0\powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
             "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))],
            timeout);

    /// <summary>Las últimas <paramref name="lineas"/> líneas con texto, y de ellas los últimos <paramref name="max"/> caracteres.</summary>
    public static string Cola(string salida, int lineas = 10, int max = 2000)
    {
        var cola = string.Join('\n', salida.Replace("\r", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(lineas));
        return cola.Length > max ? cola[^max..] : cola;
    }

    /// <summary>Ruta de un programa de la carpeta de sistema de Windows (System32).</summary>
    public static string Sistema(string nombre) => Path.Combine(Environment.SystemDirectory, nombre);
}
