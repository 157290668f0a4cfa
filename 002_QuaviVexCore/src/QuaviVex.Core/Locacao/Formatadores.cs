/*
 * Text formatters for pt-BR display: document and postal-code masks, dates, money and quantities.
 */
using System.Globalization;

namespace QuaviVex.Core.Locacao;

public static class Formatadores
{
    public static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The value is reduced to its digits; 11 digits get the CPF mask (e.g. "12345678901" gives
    /// "123.456.789-01") and 14 get the CNPJ mask. Any other length returns the input unchanged.
    /// </summary>
    public static string CpfCnpj(string? valor)
    {
        string n = Somente(valor);
        return n.Length switch
        {
            11 => Convert.ToUInt64(n).ToString(@"000\.000\.000\-00"),
            14 => Convert.ToUInt64(n).ToString(@"00\.000\.000\/0000\-00"),
            _ => valor ?? ""
        };
    }

    public static string Cep(string? valor)
    {
        string n = Somente(valor);
        return n.Length == 8 ? Convert.ToUInt64(n).ToString(@"00000\-000") : (valor ?? "");
    }

    /// <summary>
    /// A value that cannot be parsed is returned as given, or "" if it is null.
    /// </summary>
    public static string DataBr(string? iso) =>
        DateTime.TryParse(iso, PtBr, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : (iso ?? "");

    public static string Moeda(double v) => v.ToString("N2", PtBr);
    public static string MoedaRs(double v) => "R$ " + v.ToString("N2", PtBr);
    /// <summary>
    /// Shows up to three decimals and drops trailing zeros.
    /// </summary>
    public static string Quantidade(double v) => v.ToString("0.###", PtBr);

    /// <summary>
    /// A null value yields "".
    /// </summary>
    public static string Somente(string? valor) => new(valor?.Where(char.IsDigit).ToArray() ?? []);
}
