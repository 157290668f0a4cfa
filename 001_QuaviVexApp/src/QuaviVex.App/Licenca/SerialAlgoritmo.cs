using System.Security.Cryptography;
using System.Text;
using QuaviVex.Core.Licenca;

namespace QuaviVex.App.Licenca;

public static class SerialAlgoritmo
{
    /// <summary>
    /// There are 32 symbols, so each 5-bit group maps to exactly one. Index 0 is also the padding
    /// symbol.
    /// </summary>
    private const string Base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // normaliza código digitado: tira traços/espaços/caixa
    public static string NormalizarCodigo(string s)
    {
        // Example: "abcd-efgh jklm" becomes "ABCDEFGHJKLM". Any Unicode letter or digit is kept.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        foreach (var ch in s.ToUpperInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    private static string Base32(byte[] data, int qtdChars)
    {
        var sb = new StringBuilder();
        int buffer = 0, bitsInBuffer = 0;
        foreach (var b in data)
        {
            // Bits shifted out of the int are never read. After each inner loop fewer than 5 bits
            // are pending, so only the low 12 matter.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                int idx = (buffer >> bitsInBuffer) & 0x1F;
                sb.Append(Base32Chars[idx]);
                // Stops as soon as the length is reached. 12 symbols use 60 bits, which is the
                // first 8 bytes of the 32-byte hash.
                if (sb.Length >= qtdChars) return sb.ToString();
            }
        }
        // se sobrar, completa com zeros para fechar o tamanho
        while (sb.Length < qtdChars) sb.Append(Base32Chars[0]);
        return sb.ToString();
    }

    private static string Agrupar(string s, int tam)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // A dash goes before every group after the first. 12 symbols in groups of 4 give
            // "XXXX-XXXX-XXXX".
            if (i > 0 && i % tam == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    // Código de instalação fixo para esta máquina (o cliente envia p/ receber o serial)
    public static string GerarCodigoInstalacao(string idMaquina)
    {
        using var sha = SHA256.Create();
        // The "INST|" prefix keeps this hash input apart from the "SERIAL|" message checked below.
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes("INST|" + idMaquina));
        var b32 = Base32(h, 12); // 12 chars de Base32 ~ 60 bits
        return Agrupar(b32, 4); // ex: ABCD-EFGH-JKLM
    }

    // Valida um serial para determinado código de instalação
    public static bool ValidarSerial(string codigoInstalacao, string serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        // The installation code is normalized, so dashes and case do not matter. The serial is
        // passed on exactly as typed.
        return LicencaCrypto.Verificar("SERIAL|" + NormalizarCodigo(codigoInstalacao), serial);
    }
}
