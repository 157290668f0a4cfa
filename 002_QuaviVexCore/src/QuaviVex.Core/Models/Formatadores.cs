using System.Linq;
using System.Text.RegularExpressions;

namespace QuaviVex.Core.Models;

/// <summary>Formata documentos para exibição (mostra formatado, grava limpo).
/// Suporta o alfanumérico da Receita a partir de 07/2026: "Limpar" mantém dígitos e LETRAS (não remove letras).</summary>
public static class Formatadores
{
    /// <summary>
    /// Unlike LimparDocumento, this drops letters, which suits phones only. Null gives an empty
    /// string.
    /// </summary>
    private static string Digitos(string? s) => Regex.Replace(s ?? "", @"\D", "");

    /// <summary>Mantém só dígitos e letras (CNPJ alfanumérico) e põe em maiúscula — nunca remove letras.</summary>
    public static string LimparDocumento(string? s)
        => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>CPF (11) → 000.000.000-00; CNPJ (14, inclusive alfanumérico) → 00.000.000/0000-00.</summary>
    public static string CpfCnpj(string? valor)
    {
        var d = LimparDocumento(valor);
        if (d.Length == 11) return $"{d.Substring(0, 3)}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9, 2)}";
        if (d.Length == 14) return $"{d.Substring(0, 2)}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d.Substring(12, 2)}";
        // Any other length returns the original input rather than the cleaned value, with null
        // becoming an empty string.
        return valor ?? "";
    }

    /// <summary>Telefone (10/11 dígitos) → (00) 00000-0000.</summary>
    public static string Telefone(string? valor)
    {
        var d = Digitos(valor);
        if (d.Length == 11) return $"({d.Substring(0, 2)}) {d.Substring(2, 5)}-{d.Substring(7, 4)}";
        if (d.Length == 10) return $"({d.Substring(0, 2)}) {d.Substring(2, 4)}-{d.Substring(6, 4)}";
        return valor ?? "";
    }

    public static bool EhCpf(string? valor) => LimparDocumento(valor).Length == 11;
    public static bool EhCnpj(string? valor) => LimparDocumento(valor).Length == 14;

    /// <summary>Valida CNPJ pelos DVs (aceita alfanumérico a partir de 07/2026 — mesmo algoritmo).</summary>
    public static bool CnpjValido(string? valor)
    {
        var c = LimparDocumento(valor);
        // Strings of one repeated character are rejected before the DV check, even if their DVs
        // would match.
        if (c.Length != 14 || c.All(ch => ch == c[0])) return false;
        for (int i = 0; i < 12; i++)
            if (!char.IsDigit(c[i]) && !(c[i] >= 'A' && c[i] <= 'Z')) return false; // base alfanumérica válida
        if (!char.IsDigit(c[12]) || !char.IsDigit(c[13])) return false;           // DVs sempre numéricos

        // Characters map to their code minus 48, so 'A' weighs as 17 and '0' as 0.
        return c[12] - '0' == CalcularDv(c, 12) && c[13] - '0' == CalcularDv(c, 13);
    }

    // Dígitos do CNPJ alfanumérico convertem a/d via valor_ascii − 48; DV = módulo 11 clássico.
    private static int CalcularDv(string c, int tamanho)
    {
        // Weights start at 2 on the rightmost character and wrap from 9 back to 2. Twelve
        // characters therefore use 2..9, then 2..5.
        int soma = 0, peso = 2;
        for (int i = tamanho - 1; i >= 0; i--)
        {
            soma += (c[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        int resto = soma % 11;
        // A remainder of 0 or 1 gives DV 0. For example, a soma of 58 gives resto 3 and DV 8.
        return resto >= 2 ? 11 - resto : 0;
    }
}
