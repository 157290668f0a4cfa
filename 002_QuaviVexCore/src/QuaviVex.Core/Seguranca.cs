using System.Text;
using System.Security.Cryptography;

namespace QuaviVex.Core;

/// <summary>Hash determinístico de senha para autenticação local.</summary>
public static class Seguranca
{
    /// <summary>SHA256 em hex (maiúsculo).</summary>
    public static string Hash(string texto)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto ?? string.Empty)));

    /// <summary>
    /// Case-insensitive, so a stored lower- or upper-case hex hash both match.
    /// </summary>
    public static bool Confere(string senha, string hashArmazenado)
        => string.Equals(Hash(senha), hashArmazenado, StringComparison.OrdinalIgnoreCase);
}
