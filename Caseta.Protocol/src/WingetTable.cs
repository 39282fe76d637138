using System.Text.RegularExpressions;

namespace Caseta.Protocol;

/// <summary>
/// Parseo genérico de salida TABULAR de winget: fija el carril en la fila
/// separadora de guiones y extrae, por cada id válido, los campos según la
/// posición de los encabezados. Regla de los recordatorios: "regex acotados
/// a la familia instalada con el ID completo; nada de cortar por espacios".
/// Corpus: capturas reales de la maqueta (es-MX y en-US; ids con puntos).
/// </summary>
public static partial class WingetTable
{
    // ids reales: NekoOuO.MinHook, OpenJS.NodeJS.LTS, LibreOffice.LibreOffice,
    // Git.Git, 9NMPJ99VJBWV, Microsoft.EdgeWebView2Runtime, 9WZDNCRFJ4MV…
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9.+_-]{0,99}\z")]
    public static partial Regex IdValido();

    [GeneratedRegex(@"\S+")]
    private static partial Regex Palabra();

    public static IEnumerable<Dictionary<string, string>> Parse(string salida, string[] campos)
    {
        // CRLF becomes one LF, so the header stays right above the separator; a bare CR
        // (progress output) becomes a line break too.
        var lineas = salida.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        // fila separadora: más de 10 guiones y nada más (winget sin color)
        var sep = Array.FindIndex(lineas, l => l.Trim().Length > 10
            && l.Trim().All(c => c == '-'));
        // The separator must have a header line above it. If no separator is found or it is the
        // first line, nothing is returned.
        if (sep < 1) yield break;

        var header = lineas[sep - 1];
        // Columns start where each header word starts. Headers made of several words would split
        // into extra columns.
        var inicios = Palabra().Matches(header).Select(m => m.Index).ToList();
        // At least as many header columns as requested fields are required. Fields map to columns
        // by position.
        if (inicios.Count < campos.Length) yield break;

        for (var i = sep + 1; i < lineas.Length; i++)
        {
            var l = lineas[i];
            // inicios[1] assumes at least two columns. Lines that end before the second column are
            // treated as wrapped or progress lines and skipped.
            if (l.Trim().Length == 0 || l.Length < inicios[1]) continue;
            var fila = new Dictionary<string, string>();
            for (var c = 0; c < campos.Length; c++)
            {
                var a = inicios[c];
                // The last column, or any field that runs past the line, is cut at the line
                // length. For example, with starts of 0 and 20, a 15-char line gives field 0 =
                // l[0..15].
                var b = c + 1 < inicios.Count ? Math.Min(inicios[c + 1], l.Length) : l.Length;
                fila[campos[c]] = a >= l.Length || b <= a ? "" : l[a..b].Trim();
            }
            // Every caller's campos must include "id", otherwise this lookup throws. Rows with an
            // invalid id are dropped silently.
            if (IdValido().IsMatch(fila["id"])) yield return fila;
        }
    }
}
