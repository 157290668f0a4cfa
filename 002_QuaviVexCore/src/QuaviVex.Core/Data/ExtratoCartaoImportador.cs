/*
 * Reads an acquirer's CSV transaction summary and matches it against pending card payments. The
 * expected sequence is Ler for header, rows and delimiter, then AutoMapear on the header, Parsear
 * with that map, and finally Casar, which fills PagamentoIdCasado and VendaNumero in place. Ler
 * also serves the bank-statement importer as its CSV splitter. Missing columns stay at -1, read as
 * empty text, and parse to zero.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace QuaviVex.Core.Data;

public sealed class LinhaExtrato
{
    public string DataVenda { get; set; } = "";
    public string DataPagamento { get; set; } = "";
    public decimal Bruto { get; set; }
    public decimal Liquido { get; set; }
    public decimal Taxa { get; set; }
    public int Parcelas { get; set; } = 1;
    public string Bandeira { get; set; } = "";
    public string Nsu { get; set; } = "";

    // casamento (0 = não casado)
    public int PagamentoIdCasado { get; set; }
    /// <summary>
    /// Copied from the matched pending payment's Numero by Casar.
    /// </summary>
    public int VendaNumero { get; set; }
    public bool Casado => PagamentoIdCasado > 0;
}

/// <summary>
/// Each field holds a zero-based column index, or -1 when no header matched.
/// </summary>
public sealed class MapaColunasExtrato
{
    public int Data { get; set; } = -1;
    public int DataPagamento { get; set; } = -1;
    public int Bruto { get; set; } = -1;
    public int Liquido { get; set; } = -1;
    public int Taxa { get; set; } = -1;
    public int Parcelas { get; set; } = -1;
    public int Bandeira { get; set; } = -1;
    public int Nsu { get; set; } = -1;
}

/// <summary>
/// Lê o resumo de transações da adquirente (CSV) e casa com os pagamentos em
/// cartão pendentes do caixa.
/// </summary>
public static class ExtratoCartaoImportador
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Lê cabeçalho + linhas, detectando o separador (;, tab, ou ,).</summary>
    public static (List<string> Cabecalho, List<string[]> Linhas, char Delim) Ler(string caminho)
    {
        string texto = LerTexto(caminho);
        // Line endings are unified and blank lines dropped, so the first non-blank line is the
        // header.
        var brutas = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(l => l.Trim().Length > 0).ToList();
        // An empty file returns empty header and rows with ';' as the delimiter.
        if (brutas.Count == 0) return (new List<string>(), new List<string[]>(), ';');

        // The delimiter is decided from the header alone and applied to every row.
        char delim = DetectarDelimitador(brutas[0]);
        var cab = DividirLinha(brutas[0], delim);
        var linhas = brutas.Skip(1).Select(l => DividirLinha(l, delim).ToArray()).ToList();
        return (cab, linhas, delim);
    }

    private static string LerTexto(string caminho)
    {
        byte[] raw = File.ReadAllBytes(caminho); // PT-BR: tenta UTF-8 com BOM e sem BOM
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
        try { return new UTF8Encoding(false, true).GetString(raw); }
        catch { return Encoding.Latin1.GetString(raw); } // ANSI fallback
    }

    private static char DetectarDelimitador(string cabecalho)
    {
        int ptVirgulas = cabecalho.Count(c => c == ';');
        int tabs = cabecalho.Count(c => c == '\t');
        int virgulas = cabecalho.Count(c => c == ',');
        // Tab vence se estiver presente e não for superado por ; nem por ,.
        if (tabs >= ptVirgulas && tabs >= virgulas && tabs > 0) return '\t';
        // A tie goes to ';'. A header with 3 semicolons and 5 commas gives ','.
        return ptVirgulas >= virgulas ? ';' : ',';
    }

    private static List<string> DividirLinha(string linha, char delim)
    {
        var r = new List<string>();
        var sb = new StringBuilder();
        bool emAspas = false;
        for (int i = 0; i < linha.Length; i++)
        {
            char c = linha[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote is one literal quote, and delimiters are kept as
                // text. `"Loja; Centro";10` gives ["Loja; Centro", "10"].
                if (emAspas && i + 1 < linha.Length && linha[i + 1] == '"') { sb.Append('"'); i++; }
                else emAspas = !emAspas;
            }
            else if (c == delim && !emAspas) { r.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is always added, so a trailing delimiter produces an empty final field.
        r.Add(sb.ToString().Trim());
        return r;
    }

    /// <summary>Mapeia colunas pelo nome do cabeçalho.</summary>
    public static MapaColunasExtrato AutoMapear(List<string> colunas)
    {
        var m = new MapaColunasExtrato();
        for (int i = 0; i < colunas.Count; i++)
        {
            string c = Normalizar(colunas[i]);
            // Order matters here, because each column fills at most one field and the first column
            // to match wins. Payment date is tested before sale date, and Liquido and Taxa before
            // Bruto, so "Valor Líquido" never becomes Bruto while a bare "Valor" does.
            if (m.DataPagamento < 0 && (c.Contains("datapagamento") || c.Contains("dataprevista") || c.Contains("datacredito") || c.Contains("previsaopagamento"))) m.DataPagamento = i;
            else if (m.Data < 0 && (c.Contains("datavenda") || c.Contains("datatransacao") || c == "data" || c.Contains("datadigitacao"))) m.Data = i;
            else if (m.Liquido < 0 && (c.Contains("liquido") || c.Contains("valorliquido"))) m.Liquido = i;
            else if (m.Taxa < 0 && (c.Contains("taxa") || c.Contains("comissao") || c.Contains("desconto") || c.Contains("mdr"))) m.Taxa = i;
            else if (m.Bruto < 0 && (c.Contains("bruto") || c.Contains("valorvenda") || c.Contains("valorbruto") || c == "valor" || c.Contains("valortransacao"))) m.Bruto = i;
            else if (m.Parcelas < 0 && (c.Contains("parcela") || c.Contains("qtdparcel"))) m.Parcelas = i;
            else if (m.Bandeira < 0 && c.Contains("bandeira")) m.Bandeira = i;
            else if (m.Nsu < 0 && (c.Contains("nsu") || c.Contains("autorizacao") || c.Contains("doc"))) m.Nsu = i;
        }
        return m;
    }

    public static List<LinhaExtrato> Parsear(List<string[]> linhas, MapaColunasExtrato mapa)
    {
        var r = new List<LinhaExtrato>();
        foreach (var l in linhas)
        {
            var e = new LinhaExtrato
            {
                DataVenda = Campo(l, mapa.Data), DataPagamento = Campo(l, mapa.DataPagamento),
                Bruto = Dec(Campo(l, mapa.Bruto)), Liquido = Math.Abs(Dec(Campo(l, mapa.Liquido))), Taxa = Math.Abs(Dec(Campo(l, mapa.Taxa))),
                Parcelas = Math.Max(1, (int)Dec(Campo(l, mapa.Parcelas))),
                Bandeira = Campo(l, mapa.Bandeira), Nsu = Campo(l, mapa.Nsu)
            };
            // Rows with zero or negative Bruto are skipped.
            if (e.Bruto <= 0) continue;
            // The missing amount is derived from the others. Bruto 100 with Taxa 2.5 gives Liquido
            // 97.5, and Bruto 100 with Liquido 97 gives Taxa 3. When both are zero, Liquido equals
            // Bruto.
            if (e.Liquido == 0 && e.Taxa > 0) e.Liquido = e.Bruto - e.Taxa;
            else if (e.Taxa == 0 && e.Liquido > 0) e.Taxa = e.Bruto - e.Liquido;
            else if (e.Liquido == 0 && e.Taxa == 0) e.Liquido = e.Bruto; // informativa
            r.Add(e);
        }
        return r;
    }

    /// <summary>Casa cada linha do extrato com o primeiro pendente ainda não
    /// usado de mesmo valor (±1¢).</summary>
    public static void Casar(List<LinhaExtrato> extrato, IReadOnlyList<CartaoPendente> pendentes)
    {
        // usados makes each pending payment match at most once. Matching is greedy, in statement
        // order, against the first pending payment in list order. With two 50.00 lines and pending
        // payments of 50.00 and 50.01, each line gets its own payment.
        var usados = new HashSet<int>();
        foreach (var linha in extrato)
        {
            var p2 = pendentes.FirstOrDefault(p => !usados.Contains(p.PagamentoId)
                && Math.Abs(p.Valor - linha.Bruto) <= 0.01m);
            if (p2 != null) { linha.PagamentoIdCasado = p2.PagamentoId; linha.VendaNumero = p2.Numero; usados.Add(p2.PagamentoId); }
        }
    }

    private static string Campo(string[] l, int idx) => idx >= 0 && idx < l.Length ? l[idx].Trim() : "";

    private static string Normalizar(string s)
    {
        // remove acentos e deixa minúsculo: "Nº Autorização" → "noautorizacao"
        string t = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in t)
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static decimal Dec(string s)
    {
        // Percent signs are stripped too; a sign or parentheses are left for TryParse, which
        // NumberStyles.Any accepts.
        s = (s ?? "").Trim().Replace("R$", "").Replace("%", "").Trim();
        if (s.Length == 0) return 0;
        if (s.Contains(',') && s.Contains('.'))
            s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(",", ".") : s.Replace(",", "");
        else if (s.Contains(',')) s = s.Replace(".", "").Replace(",", ".");
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
    }
}
