using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Relatórios de lote e validade em PDF (Relatórios › Estoque e Validade / Vencimentos).</summary>
public static class LoteRelatorio
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Lotes com saldo, por produto; <paramref name="filtro"/> procura no produto ou no número do lote.</summary>
    public static void EstoquePorLote(string filtro)
    {
        var lotes = LoteRepositorio.ComSaldo().Where(l => Contem(l, filtro)).ToList();
        Gerar("Estoque por Lote", string.IsNullOrWhiteSpace(filtro) ? "Lotes com saldo" : "Contém: " + filtro, lotes);
    }

    /// <summary>Lotes (e produtos com validade) que vencem de hoje até hoje + <paramref name="dias"/>.</summary>
    public static void AVencer(int dias)
    {
        var hoje = DateTime.Today;
        var lotes = LoteRepositorio.AVencer(hoje.ToString("yyyy-MM-dd"), hoje.AddDays(dias).ToString("yyyy-MM-dd"));
        Gerar("Validade — A Vencer", $"Vencem até {hoje.AddDays(dias):dd/MM/yyyy} (próximos {dias} dias)", lotes);
    }

    /// <summary>Lotes vencidos com saldo; <paramref name="busca"/> procura no produto ou no lote.</summary>
    public static void Vencidos(string busca)
    {
        var lotes = LoteRepositorio.Vencidos(DateTime.Today.ToString("yyyy-MM-dd")).Where(l => Contem(l, busca)).ToList();
        Gerar("Validade — Vencidos", $"Vencidos até {DateTime.Today.AddDays(-1):dd/MM/yyyy}", lotes);
    }

    private static bool Contem(Lote l, string termo) => string.IsNullOrWhiteSpace(termo)
        || l.ProdutoNome.Contains(termo.Trim(), StringComparison.OrdinalIgnoreCase) || l.Numero.Contains(termo.Trim(), StringComparison.OrdinalIgnoreCase);

    private static void Gerar(string titulo, string subtitulo, IReadOnlyList<Lote> lotes)
    {
        var hoje = DateTime.Today;
        RelatorioPdf.GerarEAbrir(titulo, subtitulo,
            new[] { new RelatorioPdf.Col("Produto", 4f), new RelatorioPdf.Col("Lote", 1.6f), new RelatorioPdf.Col("Fabricação", 1.4f),
                    new RelatorioPdf.Col("Validade", 1.4f), new RelatorioPdf.Col("Dias", 1f, true), new RelatorioPdf.Col("Saldo", 1.2f, true) },
            lotes.Select(l => new[] { l.ProdutoNome, string.IsNullOrWhiteSpace(l.Numero) ? "—" : l.Numero, DataBr(l.Fabricacao),
                DataBr(l.Validade), Data(l.Validade) is DateTime v ? (v - hoje).Days.ToString() : "—", l.Saldo.ToString("N2", PtBr) }),
            $"{lotes.Count} lote(s)  ·  Saldo total: {lotes.Sum(l => l.Saldo).ToString("N2", PtBr)}");
    }

    /// <summary>Data gravada como yyyy-MM-dd ou dd/MM/yyyy.</summary>
    private static DateTime? Data(string s) =>
        DateTime.TryParseExact((s ?? "").Trim(), new[] { "yyyy-MM-dd", "dd/MM/yyyy" }, PtBr, DateTimeStyles.None, out var d) ? d : null;

    private static string DataBr(string s) => Data(s)?.ToString("dd/MM/yyyy") ?? (string.IsNullOrWhiteSpace(s) ? "—" : s);
}
