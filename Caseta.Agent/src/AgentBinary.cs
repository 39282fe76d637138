using System.Diagnostics;

namespace Caseta.Agent;

/// <summary>Versión de un Caseta.exe frente a la del agente que corre.</summary>
public static class AgentBinary
{
    /// <summary>La versión de fichero del ejecutable, o null si no tiene.</summary>
    public static Version? LeerVersion(string path)
    {
        var v = FileVersionInfo.GetVersionInfo(path);
        if (string.IsNullOrEmpty(v.FileVersion)) return null;
        return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
    }

    public static bool EsMasNueva(Version version) => version > Version.Parse(AgentInfo.Version);
}
