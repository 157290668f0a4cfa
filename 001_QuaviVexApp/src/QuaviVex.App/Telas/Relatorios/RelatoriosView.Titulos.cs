/*
 * Builds the financial PDF reports: bank movements, the consolidated financial position, aging of
 * open items, receivables and payables listed or grouped by person, and account balances. Each
 * method reads data from the repositories, filters and totals it in memory with LINQ, and turns it
 * into string rows for RelatorioPdf. Detailed views emit one row per item; summary views group
 * first. The date helpers parse with PtBr so "dd/MM/yyyy" strings compare as real dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Relatórios em PDF, com a seleção de cliente/fornecedor, período e
/// "analítico/resumido". Cada um gera um PDF e o abre.</summary>
public sealed partial class RelatoriosView : UserControl
{
    private void RelMovBancaria(RelatorioFiltro f)
    {
        // Only the movement list and the fifth tuple item are used; that balance goes into the
        // footer as "Saldo atual", while the entry and exit totals cover only the rows kept below.
        var (itens, _, _, _, saldo) = BancoRepositorio.Listar(0, null, f.De, f.Ate, Tudo);
        // The text filter runs here in memory, after the query: a movement is kept when either its
        // description or its bank name matches.
        var rows = itens.Where(m => f.CasaTexto(m.Descricao) || f.CasaTexto(m.Banco)).ToList();
        var entradas = rows.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Valor);
        // Any Tipo other than "ENTRADA" counts as an exit, so an unexpected type value still
        // lowers the balance.
        var saidas = rows.Where(m => m.Tipo != "ENTRADA").Sum(m => m.Valor);

        // Accounts with a blank bank name share one "(sem conta)" row, and rows are sorted by the
        // period's net result: 500 in and 200 out gives 300, ahead of an account with 100.
        if (f.Sintetico)
        {
            // Resumido: uma linha por conta/caixa, com entradas, saídas e o saldo do período
            var porConta = rows.GroupBy(m => string.IsNullOrWhiteSpace(m.Banco) ? "(sem conta)" : m.Banco)
                .Select(g => new
                {
                    Conta = g.Key,
                    Entradas = g.Where(x => x.Tipo == "ENTRADA").Sum(x => x.Valor),
                    Saidas = g.Where(x => x.Tipo != "ENTRADA").Sum(x => x.Valor)
                })
                .OrderByDescending(x => x.Entradas - x.Saidas)
                .ToList();
            RelatorioPdf.GerarEAbrir("Movimentação Bancária — Resumido", SubFiltro(f),
                new[] { new RelatorioPdf.Col("Conta", 3f), new RelatorioPdf.Col("Entradas", 2f, true),
                        new RelatorioPdf.Col("Saídas", 2f, true), new RelatorioPdf.Col("Saldo do período", 2f, true) },
                porConta.Select(x => new[] { x.Conta, Moeda(x.Entradas), Moeda(x.Saidas), Moeda(x.Entradas - x.Saidas) }),
                $"Entradas: R$ {entradas.ToString("N2", PtBr)}  ·  Saídas: R$ {saidas.ToString("N2", PtBr)}  ·  Saldo atual: R$ {saldo.ToString("N2", PtBr)}");
        }
        else
        {
            // Each detail row signs its value by type ("+ R$" or "− R$"), and the footer is the
            // same one the summary view uses.
            RelatorioPdf.GerarEAbrir("Movimentação Bancária", SubFiltro(f),
            new[] { new RelatorioPdf.Col("Data", 1.8f), new RelatorioPdf.Col("Conta", 2.4f), new RelatorioPdf.Col("Tipo", 1.2f),
                    new RelatorioPdf.Col("Descrição", 3.6f), new RelatorioPdf.Col("Valor", 1.8f, true) },
            rows.Select(m => new[] { m.Data, m.Banco, m.Tipo == "ENTRADA" ? "Entrada" : "Saída",
                m.Descricao, (m.Tipo == "ENTRADA" ? "+ R$ " : "− R$ ") + m.Valor.ToString("N2", PtBr) }),
            $"Entradas: R$ {entradas.ToString("N2", PtBr)}  ·  Saídas: R$ {saidas.ToString("N2", PtBr)}  ·  Saldo atual: R$ {saldo.ToString("N2", PtBr)}");
        }
    }

    // Visão consolidada: saldo das contas + o que há a receber e a pagar. PDF agrupado/colorido.
    private void RelPosicaoFinanceira()
    {
        var hoje = DateTime.Now.Date;
        // A date that does not parse is never overdue, and a title due today is not overdue
        // either, because the comparison is strict.
        bool Atrasado(Titulo t) => DateTime.TryParse(t.Vencimento, PtBr, DateTimeStyles.None, out var d) && d < hoje;
        // A title listed as open but with a zero or negative balance is dropped, so it counts in
        // neither total.
        var receber = TituloRepositorio.Buscar("RECEBER", "", "Abertos", 1, Tudo).Itens.Where(t => t.Saldo > 0).ToList();
        var pagar = TituloRepositorio.Buscar("PAGAR", "", "Abertos", 1, Tudo).Itens.Where(t => t.Saldo > 0).ToList();
        var aReceber = receber.Sum(t => t.Saldo);
        var receberAtraso = receber.Where(Atrasado).Sum(t => t.Saldo);   // parcela em atraso não é "a vencer"
        // The on-time share is found by subtraction, so titles with unparsable dates land in "A
        // vencer": 1000 open with 300 overdue gives 700.
        var receberEmDia = aReceber - receberAtraso;
        var aPagar = pagar.Sum(t => t.Saldo);
        var pagarAtraso = pagar.Where(Atrasado).Sum(t => t.Saldo);
        var pagarEmDia = aPagar - pagarAtraso;
        // SaldoAtual is queried once per listed account.
        var contas = ContaBancariaRepositorio.Listar(true)
            .Select(c => (Rotulo: c.Rotulo, Saldo: ContaBancariaRepositorio.SaldoAtual(c.Id))).ToList();
        var saldoContas = contas.Sum(s => s.Saldo);
        // Worked example: 5000 in accounts plus 1000 receivable minus 800 payable projects 5200.
        var liquido = saldoContas + aReceber - aPagar;

        var blocos = new List<RelatorioPdf.Grupo>
        {
            new("CONTAS A RECEBER (em aberto)", Moeda(aReceber), new List<string[]>
            {
                new[] { "A vencer", Moeda(receberEmDia) },
                new[] { "Vencido", Moeda(receberAtraso) },
            }),
            new("CONTAS A PAGAR (em aberto)", Moeda(aPagar), new List<string[]>
            {
                new[] { "A vencer", Moeda(pagarEmDia) },
                new[] { "Vencido", Moeda(pagarAtraso) },
            }),
            new("CAIXA E BANCOS", Moeda(saldoContas), contas.Count == 0
                ? new List<string[]> { new[] { "(nenhuma conta ativa cadastrada)", Moeda(0m) } }
                : contas.Select(s => new[] { s.Rotulo, Moeda(s.Saldo) }).ToList()),
        };

        RelatorioPdf.GerarAgrupadoEAbrir("Posição Financeira", $"Posição em {DateTime.Now:dd/MM/yyyy}  ·  Visão consolidada",
            new[] { new RelatorioPdf.Col("Descrição", 5f), new RelatorioPdf.Col("Valor", 2f, true) },
            blocos, "Saldo líquido projetado (bancos + a receber − a pagar): " + Moeda(liquido));
    }

    // Análise de Vencimentos (Aging): contas em aberto agrupadas por faixa de atraso
    private void RelAging()
    {
        var hoje = DateTime.Now.Date;
        string Faixa(Titulo t)
        {
            // Sem data válida cai em "A vencer"
            if (!DateTime.TryParse(t.Vencimento, PtBr, DateTimeStyles.None, out var d)) return "A vencer";
            // A title due 10 days ago gives 10, which falls in "1 a 30 dias"; one due today gives
            // 0 and one due in the future gives a negative number, and both stay in "A vencer".
            var dias = (hoje - d).Days;
            return dias <= 0 ? "A vencer" : dias <= 30 ? "1 a 30 dias" : dias <= 60 ? "31 a 60 dias"
                : dias <= 90 ? "61 a 90 dias" : "Mais de 90 dias";
        }
        // Sets the row order, and makes every band print even when it holds no titles; the labels
        // must match Faixa's return values exactly, or a band would always show zero.
        var ordem = new[] { "A vencer", "1 a 30 dias", "31 a 60 dias", "61 a 90 dias", "Mais de 90 dias" };

        RelatorioPdf.Grupo Bloco(string tipo, string rotulo)
        {
            // Queries the repository once per type; each band then rescans the whole list and
            // parses every due date again.
            var aberto = TituloRepositorio.Buscar(tipo, "", "Abertos", 1, Tudo).Itens
                .Where(t => t.Saldo > 0).ToList();
            var linhas = ordem.Select(faixa =>
            {
                var daFaixa = aberto.Where(t => Faixa(t) == faixa).ToList();
                // Each band row holds its title count and the sum of their open balances.
                return new[] { faixa, daFaixa.Count.ToString(PtBr), Moeda(daFaixa.Sum(t => t.Saldo)) };
            }).ToList();
            return new RelatorioPdf.Grupo(rotulo, Moeda(aberto.Sum(t => t.Saldo)), linhas);
        }
        // Receivables come first, then payables, each with its own total in the group header.
        var blocos = new List<RelatorioPdf.Grupo> { Bloco("RECEBER", "A RECEBER"), Bloco("PAGAR", "A PAGAR") };
        RelatorioPdf.GerarAgrupadoEAbrir("Análise de Vencimentos (Aging)", $"Posição em {DateTime.Now:dd/MM/yyyy}  ·  Contas em aberto por faixa de atraso",
            new[] { new RelatorioPdf.Col("Faixa", 4f), new RelatorioPdf.Col("Qtd", 1.5f, true), new RelatorioPdf.Col("Saldo", 2f, true) },
            blocos);
    }

    private void RelReceberPorCliente(RelatorioFiltro f) => RelPorPessoa("RECEBER", "Contas a Receber por Cliente", "cliente", f);
    private void RelPagarPorFornecedor(RelatorioFiltro f) => RelPorPessoa("PAGAR", "Contas a Pagar por Fornecedor", "fornecedor", f);

    private void RelPorPessoa(string tipo, string titulo, string rotuloGrupo, RelatorioFiltro f)
    {
        // With no situation chosen, only open titles are listed.
        var situacao = string.IsNullOrWhiteSpace(f.Situacao) ? "Abertos" : f.Situacao;
        // Agrupa o mesmo cliente/fornecedor escrito de formas diferentes (maiúsculas, espaços).
        // Ordena as parcelas pela data de verdade: ordenar a string "dd/MM/yyyy" não sai cronológico.
        var grupos = TituloRepositorio.Buscar(tipo, f.Pessoa, situacao, 1, Tudo).Itens
            .Where(t => f.CasaValor(t.Saldo)).ToList()
            .GroupBy(t => string.IsNullOrWhiteSpace(t.PessoaNome) ? "(não informado)" : t.PessoaNome.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Sum(t => t.Saldo), g.OrderBy(t => DataOrd(t.Vencimento))
                .Select(t => new[] { t.Vencimento, t.Descricao, Moeda(t.Valor), Moeda(t.Saldo) }).ToList()))
            .ToList();
        // Each group is a name, its summed balance, and its installment rows sorted by due date.
        GerarAnalitico(titulo, f,
            new[] { new RelatorioPdf.Col("Vencimento", 1.4f), new RelatorioPdf.Col("Descrição", 3.4f),
                    new RelatorioPdf.Col("Valor", 1.6f, true), new RelatorioPdf.Col("Saldo", 1.6f, true) },
            rotuloGrupo, grupos, true, "");
    }

    // Saldo atual de cada conta (Caixa, bancos, cartão) na data da emissão
    private void RelSaldoContas()
    {
        // Every account this call returns is listed, and its Ativo flag fills the Situação column.
        var contas = ContaBancariaRepositorio.Listar(false);
        // Item2 holds the current balance, and it feeds both the last column and the footer total.
        var rows = contas.Select(c => (c, ContaBancariaRepositorio.SaldoAtual(c.Id))).ToList();
        var total = rows.Sum(x => x.Item2);
        RelatorioPdf.GerarEAbrir("Saldo de Caixa e Bancos", $"Posição em {DateTime.Now:dd/MM/yyyy}",
            new[] { new RelatorioPdf.Col("Conta", 3.4f), new RelatorioPdf.Col("Tipo", 1.4f), new RelatorioPdf.Col("Situação", 1.2f),
                    new RelatorioPdf.Col("Saldo inicial", 1.8f, true), new RelatorioPdf.Col("Saldo atual", 1.8f, true) },
            rows.Select(x => new[] { x.c.Rotulo, TipoDeConta(x.c.Tipo), x.c.Ativo ? "Ativa" : "Inativa",
                Moeda(x.c.SaldoInicial), Moeda(x.Item2) }),
            $"{contas.Count} conta(s)  ·  Saldo total atual: {Moeda(total)}");
    }

    /// <summary>Data em ordem cronológica de verdade, para ordenar títulos antes de imprimir:
    /// 0 quando a data não vale (o título vai para o início, em vez de quebrar a ordenação).</summary>
    private static long DataOrd(string dia) =>
        DateTime.TryParse(dia, PtBr, DateTimeStyles.None, out var d) ? d.Ticks : 0;

    private void RelReceber(RelatorioFiltro f) => RelTitulos("RECEBER", "Relatório de Contas a Receber", "Cliente", f);
    private void RelPagar(RelatorioFiltro f) => RelTitulos("PAGAR", "Relatório de Contas a Pagar", "Fornecedor", f);

    private void RelTitulos(string tipo, string titulo, string pessoa, RelatorioFiltro f)
    {
        // Same default as RelPorPessoa: open titles when no situation is chosen.
        var situacao = string.IsNullOrWhiteSpace(f.Situacao) ? "Abertos" : f.Situacao;
        var itens = TituloRepositorio.Buscar(tipo, f.Pessoa, situacao, 1, Tudo).Itens
            .Where(t => f.CasaValor(t.Valor)).ToList();

        if (f.Sintetico)
        {
            // The summary receives name and balance pairs only; the chosen sort order is used only
            // by the detailed view.
            GerarResumo(titulo, f, pessoa, "Títulos", itens.Select(t => (t.PessoaNome, t.Saldo)));
        }
        else
        {
            // Any Ordenar value not matched here, null included, sorts by real due date, with
            // invalid dates first.
            itens = (f.Ordenar switch
            {
                "Maior valor" => itens.OrderByDescending(t => t.Valor),
                "Maior saldo" => itens.OrderByDescending(t => t.Saldo),
                "Nome" => (IEnumerable<Titulo>)itens.OrderBy(t => t.PessoaNome, StringComparer.OrdinalIgnoreCase),
                _ => itens.OrderBy(t => DataOrd(t.Vencimento)),
            }).ToList();
            // The footer shows the title count, the sum of the original values and the sum of the
            // open balances, taken from the same filtered list.
            RelatorioPdf.GerarEAbrir(titulo, SubSemPeriodo(f),
                new[] { new RelatorioPdf.Col("Vencimento", 1.4f), new RelatorioPdf.Col(pessoa, 3f), new RelatorioPdf.Col("Descrição", 3f),
                        new RelatorioPdf.Col("Valor", 1.6f, true), new RelatorioPdf.Col("Saldo", 1.6f, true) },
                itens.Select(t => new[] { t.Vencimento, t.PessoaNome, t.Descricao, "R$ " + t.Valor.ToString("N2", PtBr), "R$ " + t.Saldo.ToString("N2", PtBr) }),
                $"{itens.Count} título(s)  ·  Total: R$ {itens.Sum(t => t.Valor).ToString("N2", PtBr)}  ·  Em aberto: R$ {itens.Sum(t => t.Saldo).ToString("N2", PtBr)}");
        }
    }
}
