/*
 * Accumulates SPED records in memory and renders them as pipe-delimited CRLF text. Reg is called
 * once per record, in output order, and counts each record code and block letter. Gerar then
 * appends block 9 (9001, one 9900 per code, 9990, 9999) derived from those counts. Gerar does not
 * clear state. The static helpers D, Dtxt, N, Nz and So format individual field values.
 */
using System.Globalization;
using System.Text;
using Dapper;

namespace QuaviVex.Core.Fiscal;

/// <summary>Montagem do arquivo texto do SPED Fiscal (EFD ICMS/IPI, atos COTEPE/ICMS): pipes |REGISTRO|campos…|, totalizadores de bloco (9900) automáticos.</summary>
public sealed class SpedTexto
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly List<string[]> _linhas = new();
    private readonly Dictionary<string, int> _contagemRegistro = new();
    private readonly Dictionary<char, int> _contagemBloco = new();

    /// <summary>Adiciona um registro: 1º campo = código (ex.: "0000", "C100").</summary>
    public void Reg(params string[] campos)
    {
        // Null fields become empty strings, which produce an empty field between two pipes.
        var campo = campos.Select(c => c ?? "").ToArray();
        _linhas.Add(campo);
        string tipo = campo.Length > 0 ? campo[0] : "";
        // A record with an empty first field is still written but is not counted.
        if (tipo.Length == 0) return;
        _contagemRegistro[tipo] = _contagemRegistro.GetValueOrDefault(tipo) + 1;
        char bloco = tipo[0];
        _contagemBloco[bloco] = _contagemBloco.GetValueOrDefault(bloco) + 1;
    }

    public static string D(DateTime? d) => d?.ToString("ddMMyyyy", Inv) ?? "";
    public static string Dtxt(string ddMMyyyy)
    {
        // Accepts only dd/MM/yyyy input; anything unparseable yields an empty field.
        if (!DateTime.TryParseExact((ddMMyyyy ?? "").Trim(), "dd/MM/yyyy", Inv, DateTimeStyles.None, out var dt)) return "";
        return dt.ToString("ddMMyyyy", Inv);
    }
    /// <summary>
    /// For example, 1234.5 gives "1234,50", with no thousands separator.
    /// </summary>
    public static string N(decimal v, int casas = 2) => v.ToString("F" + casas, Inv).Replace('.', ',');
    public static string Nz(decimal v, int casas = 2) => v == 0 ? "" : N(v, casas);
    public static string So(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Gera o arquivo completo (cada linha com CRLF), aplicando blocos 9900/9990/9999 automaticamente.</summary>
    public string Gerar()
    {
        // 9900: cada tipo de registro usado (exceto no próprio bloco 9), mais 9001 e os totalizadores; ordem alfabética (ASCII).
        var tipos = _contagemRegistro.Keys.Where(t => t[0] != '9').OrderBy(t => t, StringComparer.Ordinal).ToList();
        var regs9900 = new List<(string tipo, int qtd)>();
        foreach (string t in tipos) regs9900.Add((t, _contagemRegistro[t]));
        regs9900.Add(("9001", 1));
        // For example, 5 codes outside block 9 give 5+4 = 9 lines of 9900.
        int totReg = tipos.Count + 4; // +9001, 9900 (auto-contagem), 9990, 9999
        regs9900.Add(("9900", totReg));
        regs9900.Add(("9990", 1));
        regs9900.Add(("9999", 1));
        // Ordinal order puts digits before uppercase letters, so 9001–9999 sort after 0xxx codes
        // but before C100.
        regs9900 = regs9900.OrderBy(x => x.tipo, StringComparer.Ordinal).ToList();

        // With 9 entries in regs9900, this is 12.
        int qtdBloco9 = 1 + regs9900.Count + 1 + 1; // |9001|, registros 9900, |9990|, |9999|
        // Counts every line, including the 9999 line itself.
        int totalLinhas = _linhas.Count + qtdBloco9;

        var sb = new StringBuilder();
        foreach (var l in _linhas) sb.Append('|').Append(string.Join('|', l)).Append("|\r\n");
        sb.Append("|9001|0|\r\n");
        foreach (var (tipo, qtd) in regs9900) sb.Append($"|9900|{tipo}|{qtd}|\r\n");
        sb.Append($"|9990|{qtdBloco9}|\r\n");
        sb.Append($"|9999|{totalLinhas}|\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Counts only records added through Reg and excludes the block 9 lines generated by Gerar.
    /// </summary>
    public int QtdBloco(char bloco) => _contagemBloco.GetValueOrDefault(bloco);

    public IReadOnlyList<string[]> Linhas => _linhas;
}
