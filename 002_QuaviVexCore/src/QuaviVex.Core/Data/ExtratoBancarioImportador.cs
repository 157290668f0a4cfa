/*
 * Turns a bank statement file into signed lines for reconciliation. Ler reads the text once and
 * picks OFX when it contains "<OFX" or the path ends in .ofx; otherwise the CSV path reuses
 * ExtratoCartaoImportador.Ler for splitting and then finds columns by normalized header names.
 * Both paths parse amounts with Dec and drop lines whose value is zero, including unparsable ones.
 * OFX dates become dd/MM/yyyy, while CSV dates pass through as written.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaviVex.Core.Data;

/// <summary>Uma linha do extrato da CONTA BANCÁRIA (f-6.7). Valor com sinal:
/// positivo = crédito, negativo = débito.</summary>
public sealed class LinhaExtratoBanco
{
    public string Data { get; set; } = "";
    public string Historico { get; set; } = "";
    public decimal Valor { get; set; }
    /// <summary>
    /// Parsing skips zero amounts, so every line is either credit or debit.
    /// </summary>
    public bool Credito => Valor > 0;
}

/// <summary>Lê o EXTRATO BANCÁRIO para conciliação com o financeiro (f-6.7):
/// OFX (SGML ou XML — lido por tags, sem biblioteca) ou CSV (mesmo leitor
/// das administradoras).</summary>
public static class ExtratoBancarioImportador
{
    public static List<LinhaExtratoBanco> Ler(string caminho)
    {
        string txt = LerTexto(caminho);
        // A file counts as OFX if either the tag or the extension matches; the CSV branch reads
        // the file again by path.
        if (txt.IndexOf("<OFX", StringComparison.OrdinalIgnoreCase) < 0
            && !caminho.EndsWith(".ofx", StringComparison.OrdinalIgnoreCase))
            return LerCsv(caminho);
        return LerOfx(txt);
    }

    private static string LerTexto(string caminho)
    {
        byte[] raw = File.ReadAllBytes(caminho);
        // A UTF-8 byte order mark is cut off before decoding.
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
        // The strict decoder throws on invalid UTF-8 bytes, and that sends the text to Latin-1.
        try { return new UTF8Encoding(false, true).GetString(raw); }
        catch { return Encoding.Latin1.GetString(raw); }
    }

    private static List<LinhaExtratoBanco> LerOfx(string texto)
    {
        var linhas = new List<LinhaExtratoBanco>();
        // The lazy group with Singleline matches each transaction block separately, even across
        // line breaks.
        foreach (Match m in Regex.Matches(texto, "<STMTTRN>(.*?)</STMTTRN>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string bloco = m.Groups[1].Value;
            string dt = Tag(bloco, "DTPOSTED");
            string amt = Tag(bloco, "TRNAMT");
            string memo = Tag(bloco, "MEMO");
            // NAME serves as the description when MEMO is absent or empty.
            if (memo.Length == 0) memo = Tag(bloco, "NAME");
            decimal valor = Dec(amt);
            if (valor == 0) continue;
            linhas.Add(new LinhaExtratoBanco
            {
                Data = DataOfx(dt),
                Valor = valor,
                Historico = memo.Trim()
            });
        }
        return linhas;
    }

    /// <summary>Valor de uma TAG OFX (SGML abre mas não fecha: lê até o
    /// próximo '&lt;' ou fim de linha).</summary>
    private static string Tag(string bloco, string tag)
    {
        // Reading up to the next '<' or line break covers unclosed SGML tags and closed XML tags
        // alike.
        var mm = Regex.Match(bloco, "<" + tag + ">([^<\r\n]*)", RegexOptions.IgnoreCase);
        return mm.Success ? mm.Groups[1].Value.Trim() : "";
    }

    /// <summary>DTPOSTED OFX: AAAAMMDDHHMMSS[-3:BRT] → dd/MM/yyyy.</summary>
    private static string DataOfx(string s)
    {
        // Only the leading digits are used, and the first eight are taken as yyyyMMdd, so a time
        // or zone suffix is ignored. A bad date gives "".
        string dig = new(s.TakeWhile(char.IsDigit).ToArray());
        if (dig.Length >= 8 && DateTime.TryParseExact(dig[..8], "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            return d.ToString("dd/MM/yyyy");
        return "";
    }

    private static List<LinhaExtratoBanco> LerCsv(string caminho)
    {
        var (cols, linhas, delim) = ExtratoCartaoImportador.Ler(caminho);
        // -1 marks a column that was not found, and Get then yields "".
        int iData = -1, iVal = -1, iHist = -1, iCred = -1, iDeb = -1;
        for (int i = 0; i < cols.Count; i++)
        {
            string c = Normalizar(cols[i]);
            // In the else-if chain a column takes only the first role it matches. For example,
            // "Data Lançamento" becomes the date, and the history test then skips it because i
            // equals iData.
            if (iData < 0 && c.Contains("data")) iData = i;
            else if (iCred < 0 && (c.Contains("credito") || c.Contains("entrada"))) iCred = i;
            else if (iDeb < 0 && (c.Contains("debito") || c.Contains("saida"))) iDeb = i;
            else if (iVal < 0 && (c.Contains("valor") || c.Contains("montante"))) iVal = i;
            if (iHist < 0 && i != iData && (c.Contains("historico") || c.Contains("descricao") || c.Contains("lancamento") || c.Contains("memo"))) iHist = i;
        }
        var outLinhas = new List<LinhaExtratoBanco>();
        foreach (var l in linhas)
        {
            // A single value column wins. Otherwise the value is credit minus the absolute debit,
            // so a debit of "150,00" with an empty credit gives -150.
            decimal valor = iVal >= 0 ? Dec(Get(l, iVal))
                : (iCred >= 0 ? Dec(Get(l, iCred)) : 0) - (iDeb >= 0 ? Math.Abs(Dec(Get(l, iDeb))) : 0);
            if (valor == 0) continue;
            outLinhas.Add(new LinhaExtratoBanco { Data = Get(l, iData), Valor = valor, Historico = Get(l, iHist) });
        }
        return outLinhas;
    }

    private static string Get(string[] l, int i) => i >= 0 && i < l.Length ? l[i].Trim() : "";

    private static string Normalizar(string s)
    {
        // FormD splits accented letters into base letter plus mark; the marks, spaces and
        // punctuation are dropped.
        string t = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in t)
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static decimal Dec(string s)
    {
        s = (s ?? "").Trim().Replace("R$", "").Trim();
        if (s.Length == 0) return 0;
        // A leading or trailing '-' or any '(' makes the result negative, and the sign marks are
        // then stripped.
        bool negativo = s.StartsWith("-") || s.EndsWith("-") || s.Contains("(");
        s = s.Replace("(", "").Replace(")", "").Replace("-", "").Replace("+", "").Trim();
        // The separator that comes last is the decimal one. "1.234,56" becomes 1234.56, "1,234.56"
        // becomes 1234.56 and "12,5" becomes 12.5.
        if (s.Contains(',') && s.Contains('.'))
            s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(",", ".") : s.Replace(",", "");
        else if (s.Contains(',')) s = s.Replace(".", "").Replace(",", ".");
        // Text that fails to parse gives 0, which both readers treat as a line to skip.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)
            ? (negativo ? -Math.Abs(d) : d) : 0;
    }
}
