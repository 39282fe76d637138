/*
 * Checks an executable's Authenticode signature through the Windows WinVerifyTrust API, then
 * compares the SHA-256 hash of the signing certificate with an expected value. Verificar runs the
 * trust check first and stops there on any nonzero result, so the certificate is only read from
 * files Windows already accepts. It returns null only when both checks pass; otherwise it returns
 * a readable reason. WinVerifyTrustFichero builds the native structures in unmanaged memory, runs
 * a verify call and then a close call, and frees the memory in finally.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Caseta.Agent;

/// <summary>
/// Comprueba que un ejecutable tiene una firma Authenticode válida y que el
/// certificado firmante es el esperado (por su huella SHA-256).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Authenticode
{
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Passed as the window handle, this value means no interactive user, which matches
    /// WTD_UI_NONE.
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    /// <summary>
    /// Revocation checking is turned off twice: in fdwRevocationChecks and again through this
    /// provider flag.
    /// </summary>
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>Null si el ejecutable es firma de Caseta; si no, el motivo.</summary>
    public static string? Verificar(string path, string certSha256Esperado)
    {
        int hr = WinVerifyTrustFichero(path);
        // Any nonzero HRESULT counts as a failure. For example, 0x800B0100 is formatted as
        // "0x800B0100 (sin firma)".
        if (hr != 0)
            return $"firma Authenticode no válida: WinVerifyTrust 0x{hr:X8}{Describir(hr)}";

        string? huella = HuellaFirmante(path);
        if (huella is null)
            return "no se pudo leer el certificado firmante";
        // ToHexString produces uppercase hex, so the comparison ignores case and accepts a
        // lowercase expected hash.
        if (!string.Equals(huella, certSha256Esperado, StringComparison.OrdinalIgnoreCase))
            return $"firmado por un certificado que no es el de Caseta (SHA-256 {huella})";

        return null;
    }

    /// <summary>Huella del certificado con el que se firmó el fichero (SHA-256 en HEX mayúsculas).</summary>
    private static string? HuellaFirmante(string path)
    {
        try
        {
            // Only a CryptographicException becomes null. Any other exception raised while reading
            // the certificate reaches the caller.
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Traduce los códigos de error habituales de WinVerifyTrust.</summary>
    private static string Describir(int hr) => (uint)hr switch
    {
        0x800B0100 => " (sin firma)",
        0x800B0109 => " (certificado raíz no confiado en este equipo)",
        0x80096010 => " (el fichero no cuadra con su firma: alterado)",
        0x800B0101 => " (certificado caducado)",
        0x800B0004 => " (editor no confiado)",
        0x800B010A => " (cadena de certificados incompleta)",
        0x800B0110 => " (el certificado no sirve para firmar código)",
        _ => "",
    };

    private static int WinVerifyTrustFichero(string path)
    {
        IntPtr pFilePath = Marshal.StringToHGlobalUni(path);
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // The third argument is false because the freshly allocated buffer holds no earlier
            // structure to release.
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pFilePath,
            }, pInfo, false);

            // Fields not set here stay zero, including hWVTStateData, which the verify call fills
            // in for the close call.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };

            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // The caller receives only this verify result. The close call's return value is
            // ignored.
            int result = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);

            // Cerrar el estado para no dejar el proveedor de confianza colgado.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);

            return result;
        }
        finally
        {
            // Both buffers are freed only after the close call, because the trust state may still
            // refer to them until then.
            Marshal.FreeHGlobal(pInfo);
            Marshal.FreeHGlobal(pFilePath);
        }
    }

    /// <summary>
    /// The field order must match the native WINTRUST_DATA layout. cbStruct reports the marshaled
    /// size to the API.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// hFile stays zero, so the API opens the file from pcwszFilePath.
    /// </summary>
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
