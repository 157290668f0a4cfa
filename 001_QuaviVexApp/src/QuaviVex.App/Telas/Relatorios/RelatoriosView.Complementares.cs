/*
 * Builds a set of PDF reports from product, carrier, salesperson, service and customer data, plus
 * a simple income statement. Each report method loads the full record list from a repository and
 * filters it through the `RelatorioFiltro` predicates. It then orders the rows according to the
 * `f.Ordenar` text and turns each row into a string array formatted with `PtBr`. Finally it passes
 * a title, a subtitle, column specs, the rows and a summary footer to `RelatorioPdf.GerarEAbrir`.
 * The methods share no state of their own beyond the `PtBr` and `Tudo` members of the class.
 */
using System.Drawing.Drawing2D;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios
{
    public sealed partial class RelatoriosView : UserControl
    {
        // ----------------------------------------------------------- Curva ABC de estoque

        // Classifica os produtos pelo valor imobilizado (saldo × custo), em ordem
        // descendente: A = os que acumulam até 80%, B = até 95%, C = o restante.
        private void RelAbcEstoque(RelatorioFiltro f)
        {
            // Every repository call here uses the same search arguments, so filtering happens in
            // memory on the full list rather than in the query.
            var todos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            // Products whose saldo × custo is zero or negative are dropped, so they never enter
            // the total or any class.
            var ordenados = todos
                .Where(p => (f.CasaTexto(p.Nome) || f.CasaTexto(p.Codigo)) && f.CasaGrupo(p.Grupo))
                .Select(p => (p, valor: p.Saldo * p.Custo))
                .Where(x => x.valor > 0)
                .OrderByDescending(x => x.valor)
                .ToList();
            // Because every kept value is positive, `total` is above zero whenever at least one
            // row exists.
            decimal total = ordenados.Sum(x => x.valor), acum = 0;
            int a = 0, b = 0, c = 0, pos = 0;
            // The class comes from the running share including the current item. With values 500,
            // 300, 150 and 50 (total 1000), the shares are 50%, 80%, 95% and 100%, giving A, A, B
            // and C. An item that pushes the sum past 80% lands in B. A single product alone
            // reaches 100% and is C.
            var linhas = ordenados.Select(x =>
            {
                acum += x.valor;
                decimal pctAcum = total > 0 ? acum / total * 100m : 0m;
                string classe = pctAcum <= 80m ? "A" : pctAcum <= 95m ? "B" : "C";
                // These counters are filled as a side effect of the lambda. The `ToList` at the
                // end of this statement runs it before the footer reads `a`, `b` and `c`; left
                // lazy, the footer would show zeros.
                if (classe == "A") a++; else if (classe == "B") b++; else c++;
                return new[]
                {
                    (++pos).ToString(),
                    x.p.Nome,
                    x.p.Saldo.ToString("N2", PtBr),
                    "R$ " + x.valor.ToString("N2", PtBr),
                    pctAcum.ToString("N1", PtBr) + "%",
                    classe,
                };
            }).ToList();

            RelatorioPdf.GerarEAbrir("Curva ABC de Estoque", SubDesc("Produtos por valor imobilizado em estoque", f),
                new[]
                {
                    new RelatorioPdf.Col("#", 0.6f), new RelatorioPdf.Col("Produto", 4.4f),
                    new RelatorioPdf.Col("Saldo", 1.2f, true), new RelatorioPdf.Col("Vlr. Estoque", 1.8f, true),
                    new RelatorioPdf.Col("% Acum.", 1.2f, true), new RelatorioPdf.Col("Classe", 0.8f),
                }, linhas,
                $"A: {a}  ·  B: {b}  ·  C: {c}  ·  Total: R$ {total.ToString("N2", PtBr)}");
        }

        // ------------------- Estoque abaixo do mínimo

        private void RelEstoqueMinimo(RelatorioFiltro f)
        {
            // Only products with a positive ideal and a saldo below it are listed.
            var todos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            // Ordering by saldo minus ideal puts the largest shortfall first. For example, saldo 2
            // with ideal 10 (−8) comes before saldo 9 with ideal 10 (−1).
            var lista = todos.Where(p => p.SaldoIdeal > 0 && p.Saldo < p.SaldoIdeal
                        && (f.CasaTexto(p.Nome) || f.CasaTexto(p.Codigo)) && f.CasaGrupo(p.Grupo))
                .OrderBy(p => p.Saldo - p.SaldoIdeal).ToList();
            // When the product code is blank, the row falls back to the numeric Id so the first
            // column is never empty.
            RelatorioPdf.GerarEAbrir("Estoque Abaixo do Mínimo", SubDesc("Produtos com saldo abaixo do ideal (a repor)", f),
                new[] {
                    new RelatorioPdf.Col("Código", 1.4f), new RelatorioPdf.Col("Nome", 4f),
                    new RelatorioPdf.Col("Saldo", 1.2f, true), new RelatorioPdf.Col("Ideal", 1.2f, true), new RelatorioPdf.Col("Repor", 1.2f, true) },
                lista.Select(p => new[]
                {
                    string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo,
                    p.Nome,
                    p.Saldo.ToString("N2", PtBr),
                    p.SaldoIdeal.ToString("N2", PtBr),
                    Math.Max(0, p.SaldoIdeal - p.Saldo).ToString("N2", PtBr)
                }),
                $"{lista.Count} produto(s) para repor");
        }

        // ------------------- DRE Simples

        private void RelDre(RelatorioFiltro f)
        {
            // All figures come from `Indicadores.Dre` for the filter's date range. This method
            // only lays them out in fixed statement order, two columns per row.
            var d = Indicadores.Dre(f.De, f.Ate);
            // Local currency formatter, so every value row gets the same "R$ " prefix and two
            // pt-BR decimals.
            static string M(decimal v) => "R$ " + v.ToString("N2", PtBr);
            var linhas = new List<string[]>
            {
                new[] { "(+) Receita de vendas (faturamento)", M(d.Receita) },
                new[] { "(−) CMV — custo das mercadorias vendidas", M(d.Cmv) },
                new[] { "(=) Lucro bruto", M(d.LucroBruto) },
                new[] { "(−) Despesas (contas a pagar, exceto compras)", M(d.Despesas) },
                new[] { "(=) Resultado do período", M(d.Resultado) },
                new[] { "Margem sobre a receita", d.MargemPct.ToString("N1", PtBr) + "%" },
            };
            RelatorioPdf.GerarEAbrir("DRE Simples", SubFiltro(f),
                new[] { new RelatorioPdf.Col("Conta", 6f), new RelatorioPdf.Col("Valor", 2f, true) },
                linhas, $"Resultado: R$ {d.Resultado.ToString("N2", PtBr)}  ·  Margem: {d.MargemPct.ToString("N1", PtBr)}%  (CMV estimado pelo custo atual)");
        }

        // ------------------- Transportadoras

        private void RelTransportadoras(RelatorioFiltro f)
        {
            // A carrier matches if the text filter hits any of razão social, document, trade name
            // or municipality, and it must also pass the active-status filter.
            var todos = TransportadoraRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            var lista = todos.Where(c => (f.CasaTexto(c.RazaoSocial) || f.CasaTexto(c.CpfCnpj) || f.CasaTexto(c.Fantasia) || f.CasaTexto(c.Municipio)) && CasaAtivo(f, c.Ativo)).ToList();
            // "Cidade" sorts by municipality and then by name, both case-insensitively. Any other
            // `Ordenar` value sorts by name only.
            lista = f.Ordenar == "Cidade" ? lista.OrderBy(c => c.Municipio, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList()
                                          : lista.OrderBy(c => c.RazaoSocial, StringComparer.OrdinalIgnoreCase).ToList();
            // The phone column shows `Telefone` and falls back to `Celular` when it is blank.
            RelatorioPdf.GerarEAbrir("Relatório de Transportadoras", SubSemPeriodo(f),
                new[] {
                    new RelatorioPdf.Col("Documento", 2f), new RelatorioPdf.Col("Nome / Razão Social", 4f),
                    new RelatorioPdf.Col("Município", 2f), new RelatorioPdf.Col("UF", 0.6f), new RelatorioPdf.Col("Telefone", 1.6f) },
                lista.Select(t => new[] { Formatadores.CpfCnpj(t.CpfCnpj), t.RazaoSocial, t.Municipio, t.Uf, Formatadores.Telefone(string.IsNullOrWhiteSpace(t.Telefone) ? t.Celular : t.Telefone) }),
                $"{lista.Count} transportadora(s)");
        }

        // ------------------- Vendedores

        private void RelVendedores(RelatorioFiltro f)
        {
            // Salespeople are filtered by name only, with no group or active-status filter.
            var todos = VendedorRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            var lista = todos.Where(v => f.CasaTexto(v.Nome)).ToList();
            // Unrecognised `Ordenar` values fall through to the case-insensitive name order.
            lista = f.Ordenar == "Maior meta" ? lista.OrderByDescending(v => v.MetaVenda).ToList()
                   : f.Ordenar == "Maior comissão" ? lista.OrderByDescending(v => v.Comissao).ToList()
                   : lista.OrderBy(v => v.Nome, StringComparer.OrdinalIgnoreCase).ToList();
            RelatorioPdf.GerarEAbrir("Relatório de Vendedores", SubSemPeriodo(f),
                new[] {
                    new RelatorioPdf.Col("Nome", 4f), new RelatorioPdf.Col("Comissão", 1.4f, true),
                    new RelatorioPdf.Col("Meta", 1.8f, true), new RelatorioPdf.Col("Município", 2f),
                    new RelatorioPdf.Col("UF", 0.6f) },
                lista.Select(v => new[] {
                    v.Nome, v.Comissao.ToString("N2", PtBr) + "%", "R$ " + v.MetaVenda.ToString("N2", PtBr), v.Municipio, v.Uf }),
                $"{lista.Count} vendedor(es)");
        }

        // ------------------- Catálogo de Produtos

        private void RelProdutosCadastro(RelatorioFiltro f)
        {
            // Unlike the other reports, this call uses the overload with three extra arguments.
            var todos = ProdutoRepositorio.Buscar("", "Todos", 1, Tudo, null, null, false).Itens;
            // A product must match the text filter on name or code, the group filter and the
            // active-status filter.
            var lista = todos.Where(p => (f.CasaTexto(p.Nome) || f.CasaTexto(p.Codigo)) && f.CasaGrupo(p.Grupo) && CasaAtivo(f, p.Ativo)).ToList();
            // Four orderings are available: code, highest price, highest margin, and name as the
            // default for any other value.
            lista = f.Ordenar == "Código" ? lista.OrderBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase).ToList()
                   : f.Ordenar == "Maior preço" ? lista.OrderByDescending(p => p.PrecoVenda).ToList()
                   : f.Ordenar == "Maior margem" ? lista.OrderByDescending(p => p.MargemLucro).ToList()
                   : lista.OrderBy(p => p.Nome, StringComparer.OrdinalIgnoreCase).ToList();
            RelatorioPdf.GerarEAbrir("Catálogo de Produtos", SubSemPeriodo(f),
                new[] {
                    new RelatorioPdf.Col("Código", 1.2f), new RelatorioPdf.Col("Nome", 3.6f), new RelatorioPdf.Col("Grupo", 1.8f),
                    new RelatorioPdf.Col("Custo", 1.4f, true), new RelatorioPdf.Col("Preço", 1.4f, true), new RelatorioPdf.Col("Margem", 1.2f, true) },
                lista.Select(p => new[] {
                    string.IsNullOrWhiteSpace(p.Codigo) ? p.Id.ToString() : p.Codigo, p.Nome, p.Grupo,
                    "R$ " + p.Custo.ToString("N2", PtBr), "R$ " + p.PrecoVenda.ToString("N2", PtBr), p.MargemLucro.ToString("N2", PtBr) + "%" }),
                $"{lista.Count} produto(s)");
        }

        // ------------------- Relatório de Serviços

        private void RelServicos(RelatorioFiltro f)
        {
            // Services are filtered by name or code and by group.
            var todos = ServicoRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            var lista = todos.Where(s => (f.CasaTexto(s.Nome) || f.CasaTexto(s.Codigo)) && f.CasaGrupo(s.Grupo)).ToList();
            // The default order is by name, case-insensitively; "Código" and "Maior preço" select
            // the other two.
            lista = f.Ordenar == "Código" ? lista.OrderBy(s => s.Codigo, StringComparer.OrdinalIgnoreCase).ToList()
                   : f.Ordenar == "Maior preço" ? lista.OrderByDescending(s => s.PrecoVenda).ToList()
                   : lista.OrderBy(s => s.Nome, StringComparer.OrdinalIgnoreCase).ToList();
            RelatorioPdf.GerarEAbrir("Relatório de Serviços", SubSemPeriodo(f),
                new[] { new RelatorioPdf.Col("Código", 1.2f), new RelatorioPdf.Col("Nome", 4f), new RelatorioPdf.Col("Grupo", 2f), new RelatorioPdf.Col("Preço", 1.6f, true) },
                lista.Select(s => new[] { s.Codigo, s.Nome, s.Grupo, "R$ " + s.PrecoVenda.ToString("N2", PtBr) }),
                $"{lista.Count} serviço(s)");
        }

        // ------------------- Clientes por cidade

        private void RelClientesPorCidade(RelatorioFiltro f)
        {
            // Here the text filter is applied to the municipality, not to the customer's name.
            var todos = ClienteRepositorio.Buscar("", "Todos", 1, Tudo).Itens;
            var lista = todos.Where(c => f.CasaTexto(c.Municipio)).ToList();
            // Customers are grouped by the (city, UF) pair, so the same city name in two states
            // forms two rows. Tuple equality on strings is case-sensitive, so "Curitiba" and
            // "CURITIBA" also stay apart. A blank municipality is grouped under "(sem município)".
            var grupos = lista.GroupBy(c => (cidade: string.IsNullOrWhiteSpace(c.Municipio) ? "(sem município)" : c.Municipio, c.Uf))
                              .Select(g => (g.Key.cidade, g.Key.Uf, q: g.Count()))
                              .OrderByDescending(g => g.q).ToList();
            // The footer counts filtered customers and distinct groups, so with two groups of 3
            // and 1 it reads 4 clients in 2 municipalities.
            RelatorioPdf.GerarEAbrir("Clientes por Cidade", SubSemPeriodo(f),
                new[] { new RelatorioPdf.Col("Município", 5f), new RelatorioPdf.Col("UF", 1f), new RelatorioPdf.Col("Clientes", 1.6f, true) },
                grupos.Select(g => new[] { g.cidade, g.Uf, g.q.ToString() }),
                $"{lista.Count} cliente(s) em {grupos.Count} município(s)");
        }
    }
}
