/*
 * Writes a money amount out in Brazilian Portuguese words. Converter splits the value into reais
 * and centavos; Grupo breaks each part into billion, million, thousand and unit groups; Ate999
 * spells out each group, and JuntarComE joins the groups. ComPrefixo puts the figure in front of
 * the words.
 */
namespace QuaviVex.Core.Locacao;

/// <summary>Valor monetário por extenso em pt-BR.</summary>
public static class ValorPorExtenso
{
    /// <summary>
    /// For example, 2005.5 gives "(R$ 2.005,50) (Dois mil e cinco reais e cinquenta centavos)".
    /// </summary>
    public static string ComPrefixo(double valor) =>
        $"({Formatadores.MoedaRs(valor)}) ({PrimeiraMaiuscula(Converter(valor))})";

    public static string Converter(double valor)
    {
        valor = Math.Round(valor, 2);
        long inteiro = (long)Math.Floor(valor);
        // The remainder after rounding to cents becomes whole cents, e.g. 10.5 gives 50.
        int centavos = (int)Math.Round((valor - inteiro) * 100);

        // The singular "real" is used only for exactly 1, and a zero integer part reads "zero
        // real".
        string parte = inteiro == 0 ? "zero real" : Grupo(inteiro) + (inteiro == 1 ? " real" : " reais");
        if (centavos > 0)
        {
            string c = Grupo(centavos);
            parte += " e " + c + (centavos == 1 ? " centavo" : " centavos");
        }
        return parte;
    }

    private static string Grupo(long n)
    {
        if (n == 0) return "zero";
        if (n < 0) return "menos " + Grupo(-n);

        var partes = new List<string>();
        var bases = new (long valor, string singular, string plural)[]
        {
            (1_000_000_000, "bilhão", "bilhões"),
            (1_000_000, "milhão", "milhões"),
            (1_000, "mil", "mil"),
            (1, "", "")
        };

        long resto = n;
        // Each pass takes how many of that base fit in the remainder and skips empty groups; 2005
        // yields the groups "dois mil" and "cinco".
        foreach (var (valor, singular, plural) in bases)
        {
            long qtd = resto / valor;
            resto %= valor;
            if (qtd == 0) continue;

            string texto = Ate999(qtd);
            // Million and billion change form for a count of 1, but thousand is always "mil";
            // units add no word.
            if (valor >= 1_000_000) texto += " " + (qtd == 1 ? singular : plural);
            else if (valor == 1_000) texto += " mil";
            partes.Add(texto.Trim());
        }

        return JuntarComE(partes, n);
    }

    private static string Ate999(long n)
    {
        if (n == 100) return "cem";
        // Splits the number into hundreds, tens and units digits; e.g. 234 gives 2, 3, 4 and reads
        // "duzentos e trinta e quatro".
        int c = (int)(n / 100), d = (int)(n % 100 / 10), u = (int)(n % 10);
        var partes = new List<string>();
        if (c > 0) partes.Add(Centenas[c]);

        int restoDezena = (int)(n % 100);
        // Values from 1 to 19 are read whole from Unidades, which also holds "dez" through
        // "dezenove".
        if (restoDezena < 20 && restoDezena > 0)
            partes.Add(Unidades[restoDezena]);
        else
        {
            if (d > 0) partes.Add(Dezenas[d]);
            if (u > 0) partes.Add(Unidades[u]);
        }
        return string.Join(" e ", partes);
    }

    private static string JuntarComE(List<string> partes, long total)
    {
        if (partes.Count == 0) return "zero";
        if (partes.Count == 1) return partes[0];
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < partes.Count; i++)
        {
            if (i == 0) sb.Append(partes[i]);
            else
            {
                // Only the last group gets "e" and the others get commas; 1002003 gives "um
                // milhão, dois mil e três".
                sb.Append(i == partes.Count - 1 ? " e " : ", ");
                sb.Append(partes[i]);
            }
        }
        return sb.ToString();
    }

    private static string PrimeiraMaiuscula(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Formatadores.PtBr) + s[1..];

    private static readonly string[] Unidades =
    {
        "", "um", "dois", "três", "quatro", "cinco", "seis", "sete", "oito", "nove", "dez",
        "onze", "doze", "treze", "quatorze", "quinze", "dezesseis", "dezessete", "dezoito", "dezenove"
    };
    private static readonly string[] Dezenas =
    {
        "", "", "vinte", "trinta", "quarenta", "cinquenta", "sessenta", "setenta", "oitenta", "noventa"
    };
    private static readonly string[] Centenas =
    {
        "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos", "seiscentos", "setecentos",
        "oitocentos", "novecentos"
    };
}
