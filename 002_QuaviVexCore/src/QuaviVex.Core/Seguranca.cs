using System.Text;
using System.Security.Cryptography;

namespace QuaviVex.Core;

/// <summary>Hash de senha para autenticação local: PBKDF2 (SHA256) com sal aleatório.</summary>
public static class Seguranca
{
    const int Iteracoes = 100000;

    /// <summary>"PBKDF2$iterações$sal$hash", com sal e hash em Base64.</summary>
    public static string Hash(string texto)
    {
        using var kdf = new Rfc2898DeriveBytes(texto ?? string.Empty, 16, Iteracoes, HashAlgorithmName.SHA256);
        return $"PBKDF2${Iteracoes}${Convert.ToBase64String(kdf.Salt)}${Convert.ToBase64String(kdf.GetBytes(32))}";
    }

    /// <summary>Confere a senha com o hash gravado; aceita também o formato antigo (SHA256 em hex, sem sal).</summary>
    public static bool Confere(string senha, string hashArmazenado)
    {
        var p = (hashArmazenado ?? "").Split('$');
        if (p.Length != 4 || p[0] != "PBKDF2")
            return string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(senha ?? string.Empty))), hashArmazenado, StringComparison.OrdinalIgnoreCase);
        using var kdf = new Rfc2898DeriveBytes(senha ?? string.Empty, Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256);
        return Convert.ToBase64String(kdf.GetBytes(32)) == p[3];
    }
}
