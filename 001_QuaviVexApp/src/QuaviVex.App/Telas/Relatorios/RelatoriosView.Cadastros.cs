/*
 * Builds the registry and stock reports of the report screen. Each method loads every record from
 * its repository, keeps the rows that pass the filter, sorts them by the filter's order choice,
 * and passes a title, a subtitle, weighted column widths, formatted cells and a footer to
 * RelatorioPdf.GerarEAbrir. The client and supplier reports share one shape. The two stock reports
 * also total quantity and value. The billing report can hand its rows to GerarResumo for a
 * per-client summary instead.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>
/// Central de relatórios com filtros (período, pessoa, vendedor, situação, ordenação) e
/// impressão direta em PDF.
/// </summary>
public sealed partial class RelatoriosView : UserControl
{
    private void RelClientes(RelatorioFiltro f)
    {
        // Fetches all clients as a single page (page 1, size Tudo) and filters in memory. A row
        // passes when any of name, document, trade name or city matches the text filter and its
        // active flag matches the filter.
        var lista = ClienteRepositorio
            .Buscar("", "Todos", 1, Tudo).Itens
            .Where(c => (f.CasaTexto(c.RazaoSocial) || f.CasaTexto(c.CpfCnpj) || f.CasaTexto(c.Fantasia) || f.CasaTexto(c.Municipio)) && CasaAtivo(f, c.Ativo))
            .ToList();
        // Any order other than "Cidade" falls back to name. Within a city, names break the tie,
        // compared ordinal and case-insensitively.
        lista = f.Ordenar == "Cidade"
            ? lista.OrderBy(c => c.Municipio, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList()
            : lista.OrderBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList();
        // The phone column shows the landline number, or the mobile number when the landline is
        // blank or whitespace.
        RelatorioPdf.GerarEAbrir("Relatório de Clientes", SubSemPeriodo(f),
            new[] { new RelatorioPdf.Col("Documento", 2f), new RelatorioPdf.Col("Nome / Razão Social", 4), new RelatorioPdf.Col("Município", 2), new RelatorioPdf.Col("UF", 0.6f), new RelatorioPdf.Col("Telefone", 1.6f) },
            lista.Select(c => new[] { Formatadores.CpfCnpj(c.CpfCnpj), c.RazaoSocial, c.Municipio, c.Uf, Formatadores.Telefone(string.IsNullOrWhiteSpace(c.Telefone) ? c.Celular : c.Telefone) }),
            $"{lista.Count} cliente(s)");
    }

    private void RelFornecedores(RelatorioFiltro f)
    {
        // Uses the same matching, ordering and columns as the client report, applied to suppliers.
        var lista = FornecedorRepositorio
            .Buscar("", "Todos", 1, Tudo).Itens
            .Where(c => (f.CasaTexto(c.RazaoSocial) || f.CasaTexto(c.CpfCnpj) || f.CasaTexto(c.Fantasia) || f.CasaTexto(c.Municipio)) && CasaAtivo(f, c.Ativo))
            .ToList();
        lista = f.Ordenar == "Cidade"
            ? lista.OrderBy(c => c.Municipio, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList()
            : lista.OrderBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList();
        RelatorioPdf.GerarEAbrir("Relatório de Fornecedores", SubSemPeriodo(f),
            new[] { new RelatorioPdf.Col("Documento", 2f), new RelatorioPdf.Col("Nome / Razão Social", 4), new RelatorioPdf.Col("Município", 2), new RelatorioPdf.Col("UF", 0.6f), new RelatorioPdf.Col("Telefone", 1.6f) },
            lista.Select(c => new[] { Formatadores.CpfCnpj(c.CpfCnpj), c.RazaoSocial, c.Municipio, c.Uf, Formatadores.Telefone(string.IsNullOrWhiteSpace(c.Telefone) ? c.Celular : c.Telefone) }),
            $"{lista.Count} fornecedor(es)");
    }

    private void RelProdutos(RelatorioFiltro f)
    {
        // Products must also match the group filter. The text filter here checks only name and
        // code.
        var lista = ProdutoRepositorio
            .Buscar("", "Todos", 1, Tudo, null, null, false).Itens
            .Where(p => (f.CasaTexto(p.Nome) || f.CasaTexto(p.Codigo)) && f.CasaGrupo(p.Grupo) && CasaAtivo(f, p.Ativo))
            .ToList();
        // "Maior valor" ranks by stock value Saldo × Custo, so 10 units at R$ 2,50 (25,00) come
        // before 3 units at R$ 8,00 (24,00). Any unrecognised order falls back to name.
        lista = f.Ordenar switch
        {
            "Maior saldo" => lista.OrderByDescending(p => p.Saldo).ToList(),
            "Maior valor" => lista.OrderByDescending(p => p.Saldo * p.Custo).ToList(),
            "Código" => lista.OrderBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => lista.OrderBy(p => p.Nome, StringComparer.OrdinalIgnoreCase).ToList()
        };
        // Both totals are summed over the filtered list, so the footer matches the printed rows.
        var total = lista.Sum(p => p.Saldo * p.Custo);
        var totalUn = lista.Sum(p => p.Saldo);
        RelatorioPdf.GerarEAbrir("Relatório de Produtos / Estoque", SubSemPeriodo(f),
            new[]
            {
                new RelatorioPdf.Col("Código", 1.4f), new RelatorioPdf.Col("Nome", 4), new RelatorioPdf.Col("Unid.", 0.8f),
                new RelatorioPdf.Col("Saldo", 1.2f, true), new RelatorioPdf.Col("Custo", 1.4f, true), new RelatorioPdf.Col("Vlr. Estoque", 1.6f, true)
            },
            lista.Select(p => new[]
            {
                string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo, p.Nome, p.UnidadeSaida,
                p.Saldo.ToString("N2", PtBr), "R$ " + p.Custo.ToString("N2", PtBr), "R$ " + (p.Saldo * p.Custo).ToString("N2", PtBr)
            }),
            "Total de unidades em estoque: " + totalUn.ToString("N2", PtBr) + "      ·      Valor total em estoque: R$ " + total.ToString("N2", PtBr));
    }

    /// <summary>Saldo por SKU das variações de produtos com grade.</summary>
    private void RelGradeEstoque(RelatorioFiltro f)
    {
        // Variations are matched only on product, variation and barcode text. The group and active
        // filters are not applied here.
        var lista = ProdutoVariacaoRepositorio.TodasParaRelatorio()
            .Where(i => f.CasaTexto(i.Produto) || f.CasaTexto(i.Variacao) || f.CasaTexto(i.CodigoBarras))
            .ToList();
        // The default order groups rows by product name, then by variation, both
        // case-insensitively.
        lista = f.Ordenar switch
        {
            "Maior saldo" => lista.OrderByDescending(i => i.Saldo).ToList(),
            "Maior valor" => lista.OrderByDescending(i => i.Saldo * i.Custo).ToList(),
            _ => lista.OrderBy(i => i.Produto, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Variacao, StringComparer.OrdinalIgnoreCase).ToList()
        };
        var totUn = lista.Sum(i => i.Saldo);
        var totRs = lista.Sum(i => i.Saldo * i.Custo);
        // The footer counts SKUs, which are rows, and also shows the summed units and stock value.
        RelatorioPdf.GerarEAbrir("Estoque por Grade / Variação", SubDesc("Produtos com grade — saldo por SKU", f),
            new[]
            {
                new RelatorioPdf.Col("Produto", 3.4f), new RelatorioPdf.Col("Variação", 2.4f), new RelatorioPdf.Col("Cód. Barras", 2f),
                new RelatorioPdf.Col("Saldo", 1.2f, true), new RelatorioPdf.Col("Vlr. Estoque", 1.6f, true)
            },
            lista.Select(i => new[] { i.Produto, i.Variacao, i.CodigoBarras, i.Saldo.ToString("N2", PtBr), "R$ " + (i.Saldo * i.Custo).ToString("N2", PtBr) }),
            $"{lista.Count} SKU(s)  ·  {totUn.ToString("N2", PtBr)} un  ·  Valor: R$ {totRs.ToString("N2", PtBr)}");
    }

    private void RelFaturamentos(RelatorioFiltro f)
    {
        // Situacao selects the status: "Canceladas" keeps only CANCELADO sales, "Todas" keeps
        // every sale, and any other value excludes cancelled ones. Period, client, seller and
        // value filters must all pass as well.
        var lista = VendaRepositorio
            .Buscar("FATURAMENTO", "", "Todos", 1, Tudo, null, false, null).Itens
            .Where(v => f.NoPeriodo(v.Data) && f.CasaPessoa(v.ClienteNome) && f.CasaVendedor(v.VendedorNome) && f.CasaValor(v.ValorTotal)
                        && (f.Situacao switch
                        {
                            "Canceladas" => v.Status == "CANCELADO",
                            "Todas" => true,
                            _ => v.Status != "CANCELADO"
                        }))
            .ToList();
        lista = OrdenarVendas(lista, f.Ordenar);
        // In synthetic mode, the method passes (client, total) pairs to GerarResumo and returns
        // before the detailed PDF is built.
        if (f.Sintetico)
        {
            GerarResumo("Relatório de Faturamentos", f, "Cliente", "Vendas", lista.Select(v => (v.ClienteNome, v.ValorTotal)));
            return;
        }
        // The total is summed after filtering, so it covers only the listed billings.
        var total = lista.Sum(v => v.ValorTotal);
        RelatorioPdf.GerarEAbrir("Relatório de Faturamentos", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Número", 1f), new RelatorioPdf.Col("Data", 1.6f), new RelatorioPdf.Col("Cliente", 4), new RelatorioPdf.Col("Total", 1.8f, true) },
            lista.Select(v => new[] { v.Numero.ToString(), v.Data, v.ClienteNome, "R$ " + v.ValorTotal.ToString("N2", PtBr) }),
            $"{lista.Count} faturamento(s)  ·  Total faturado: R$ {total.ToString("N2", PtBr)}");
    }
}
