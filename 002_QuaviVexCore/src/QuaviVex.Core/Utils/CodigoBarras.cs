namespace QuaviVex.Core.Utils;

public static class CodigoBarras
{
    /// <summary>Remove tudo que não é dígito (ignora letras/espaços).</summary>
    public static string SoDigitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Tira zeros à esquerda de um EAN lido por leitor/balança (preserva o código original).</summary>
    public static string SemZeroEsquerda(string codigo)
    {
        var s = (codigo ?? "").Trim();
        // Blank, non-numeric or codes without a leading zero come back trimmed but otherwise
        // unchanged.
        if (s.Length == 0 || !s.All(char.IsDigit) || s[0] != '0') return s;
        var sem = s.TrimStart('0');
        // An all-zero code becomes "0", never empty.
        return sem.Length == 0 ? "0" : sem;
    }

    /// <summary>Dígito verificador (mod 10, pesos 3/1) de um corpo numérico.</summary>
    public static char DigitoVerificador(string corpo)
    {
        int soma = 0, peso = 3;
        // Weights start at 3 on the rightmost body digit, so one routine serves every length. Body
        // "1234567" sums to 60, giving DV 0.
        for (int i = corpo.Length - 1; i >= 0; i--)
        {
            soma += (corpo[i] - '0') * peso;
            peso = peso == 3 ? 1 : 3;
        }
        // The outer % 10 turns a sum ending in 0 into digit 0 instead of 10.
        int dv = (10 - (soma % 10)) % 10;
        return (char)('0' + dv);
    }

    /// <summary>EAN-8/12/13/14 válido pelo dígito verificador.</summary>
    public static bool Valido(string codigo)
    {
        var n = SoDigitos(codigo);
        if (n.Length is not (8 or 12 or 13 or 14)) return false;
        var corpo = n[..^1];
        return DigitoVerificador(corpo) == n[^1];
    }

    /// <summary>Interno/variável: prefixo 2 + SKU + DV (13 dígitos).</summary>
    public static bool Interno(string codigo)
    {
        var n = SoDigitos(codigo);
        return n.Length == 13 && n[0] == '2';
    }

    /// <summary>Para emissão fiscal (NFC-e/NF-e): o GTIN real do item. EAN-8/12/13/14
    /// válido pelo DV passa; código interno do frente de caixa (prefixo 2) ou
    /// sem/ inválido vira "SEM GTIN".</summary>
    public static string ParaFiscal(string codigo)
    {
        var n = SoDigitos(codigo);
        // Prefix-2 internal codes are rejected even when their DV is valid.
        if (!Valido(n) || Interno(n)) return "SEM GTIN";
        return n;
    }

    /// <summary>
    /// Gera um código interno (frente de caixa): 2 + 11 dígitos (semente) + DV = 13.
    /// </summary>
    public static string GerarInterno(long semente)
    {
        // Pega os últimos 11 dígitos da semente (ou completa com zeros à esquerda) e usa prefixo 2.
        var corpoStr = Math.Abs(semente).ToString();
        // Only the last 11 digits are kept, and the sign is dropped, so 5 and -5 give the same
        // code.
        if (corpoStr.Length > 11) corpoStr = corpoStr[^11..];
        var corpo = "2" + corpoStr.PadLeft(11, '0');
        return corpo + DigitoVerificador(corpo);
    }
}
