/*
 * Builds a read-only salesperson dashboard from one seller record, that seller's sales and their
 * commission rows. The constructor loads the data once into three fields, computes the month and
 * twelve-month figures for the header and KPI strip, then calls the tab builders and hands
 * everything to MontarPainel. Sales whose Status is "CANCELADO" are dropped from every figure and
 * ranking, and appear only in the sales grid. A failed sales or commission query yields an empty
 * tab, not an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;
using QuaviVex.App.Infra;

namespace QuaviVex.App.Telas.Vendedores
{
    /// <summary>Painel 360° de um vendedor: dados completos e desempenho comercial.</summary>
    public sealed class VendedorPainelDialog : PainelBaseDialog
    {
        private readonly Vendedor _v;
        private readonly List<Venda> _vendas;
        private readonly List<Venda> _validas;

        public VendedorPainelDialog(int vendedorId) : base("Painel do Vendedor")
        {
            // An unknown id falls back to a blank Vendedor, so the panel still opens; the queries
            // below then run with that blank record's Id.
            _v = VendedorRepositorio.Obter(vendedorId) ?? new Vendedor();
            // Any exception from the sales query leaves an empty list, so every KPI resolves to
            // zero and the grids show their empty notices.
            try { _vendas = PainelRepositorio.VendasDoVendedor(_v.Id, 2000).ToList(); }
            catch { _vendas = new List<Venda>(); }
            // Only this filtered list feeds the KPIs, the chart, the Informações totals and the
            // client ranking.
            _validas = _vendas.Where(x => x.Status != "CANCELADO").ToList();

            // ========== KPIs ==========
            var mesHoje = DateTime.Today;
            var iniMes = new DateTime(mesHoje.Year, mesHoje.Month, 1);
            // Sales whose date Data cannot read are skipped; there is no upper bound, so a sale
            // dated later in the month still counts.
            var doMes = _validas.Where(x => { var d = Data(x.Data); return d.HasValue && d.Value >= iniMes; }).ToList();
            decimal faturadoMes = doMes.Sum(x => x.ValorTotal);
            // The commission base is goods value minus discount, not ValorTotal, so it can differ
            // from the amount shown as sold.
            decimal baseMes = doMes.Sum(x => x.ValorProdutos - x.DescontoValor);

            // Covers the current month plus the eleven before it: in March, the window starts on
            // the first of April of the previous year.
            var ini12 = iniMes.AddMonths(-11);
            var ult12 = _validas.Where(x => { var d = Data(x.Data); return d.HasValue && d.Value >= ini12; }).ToList();
            // Average of ValorTotal, e.g. 3 sales totalling 900 give 300; with no sales it stays 0
            // rather than dividing by zero.
            decimal ticket = ult12.Count > 0 ? ult12.Sum(x => x.ValorTotal) / ult12.Count : 0m;

            // ========== Hero ==========
            Bitmap? foto = null;
            // A missing or unreadable photo leaves foto null and the header is built without it.
            try { foto = ImagemUtil.TentarCarregarArquivo(_v.FotoPath); } catch { }
            // Subtitle lines are nickname, formatted CPF, the first non-blank of mobile then
            // phone, and email; badges always include the active state, while commission, monthly
            // target and admission only appear when set or parseable.
            var hero = Hero(_v.Nome, new[]
            {
                _v.Apelido,
                Formatadores.CpfCnpj(_v.Cpf),
                new[] { _v.Celular, _v.Telefone }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)),
                _v.Email
            }, new List<(string Texto, Color Cor)>
            {
                (_v.Ativo ? "Ativo" : "Inativo", _v.Ativo ? UiTheme.Verde : UiTheme.Vermelho)
            }.Concat(_v.Comissao > 0 ? new[] { ("Comissão " + _v.Comissao.ToString("0.##", PtBr) + "%", UiTheme.Primaria) } : Array.Empty<(string, Color)>())
             .Concat(_v.MetaVenda > 0 ? new[] { ("Meta mensal " + Moeda(_v.MetaVenda), UiTheme.Laranja) } : Array.Empty<(string, Color)>())
             .Concat(Data(_v.DataAdmissao) is DateTime ad ? new[] { ($"Desde {ad:MM/yyyy}", UiTheme.Texto) } : Array.Empty<(string, Color)>())
             .ToList(), null, foto);
            foto?.Dispose();

            // The MetaVenda > 0 guard avoids dividing by zero; the percentage here is not capped,
            // e.g. 4500 sold on a 3000 target reads 150%.
            string sub = _v.MetaVenda > 0 ? $"{faturadoMes / _v.MetaVenda * 100:0}% da meta ({Moeda(_v.MetaVenda)})" : "sem meta cadastrada";
            // The target card caps its figure at 999% and turns green only once sales reach the
            // target. The commission estimate rounds to cents, e.g. base 10000 at 2.5% gives
            // 250.00.
            var faixa = FaixaKpis(
                CardKpi("Vendido em " + mesHoje.ToString("MMMM", PtBr), Kpi(Moeda(faturadoMes)), UiTheme.Verde, sub),
                CardKpi("Meta do mês", Kpi(_v.MetaVenda > 0 ? $"{Math.Min(999, faturadoMes / _v.MetaVenda * 100):0}%" : "—"), _v.MetaVenda > 0 && faturadoMes >= _v.MetaVenda ? UiTheme.Verde : UiTheme.Laranja, sub),
                CardKpi("Ticket médio (12 meses)", Kpi(Moeda(ticket)), UiTheme.Primaria, $"{ult12.Count} venda(s) nos últimos 12 meses"),
                CardKpi("Comissão estimada do mês", Kpi(Moeda(Math.Round(baseMes * _v.Comissao / 100m, 2))), Color.FromArgb(13, 148, 136), "Base (mercadoria − desconto) × % do cadastro. A comissão oficial é gerada em Financeiro → Comissões."));

            // Tabs are added in this order.
            MontarPainel(hero, faixa, AbaInformacoes(), AbaDesempenho(), AbaVendas(), AbaComissoes(), AbaClientes());
        }

        // ================= ABA INFORMACOES =================
        private TabPage AbaInformacoes()
        {
            // Min over nullable dates yields null when no sale has a readable date, and the card
            // then shows nothing for first sale.
            var primeira = _validas.Select(x => Data(x.Data)).Where(d => d.HasValue).Min();
            var cartoes = new[]
            {
                Cartao("Identificação", new()
                {
                    ("Nome", _v.Nome + (string.IsNullOrWhiteSpace(_v.Apelido) ? "" : $"  ({_v.Apelido})")),
                    ("CPF / RG", string.Join("   ·   ", new[] { Formatadores.CpfCnpj(_v.Cpf), _v.Rg }.Where(s => !string.IsNullOrWhiteSpace(s)))),
                    ("Admissão", _v.DataAdmissao),
                    ("Situação", _v.Ativo ? "Ativo" : "Inativo")
                }),
                Cartao("Contato", new()
                {
                    ("Contato", _v.Contato),
                    ("Telefone / Celular", string.Join("   ", new[] { _v.Telefone, _v.Celular }.Where(s => !string.IsNullOrWhiteSpace(s)))),
                    ("E-mail", _v.Email),
                    ("Endereço", Endereco(_v.Logradouro, _v.Numero, _v.Bairro, _v.Municipio, _v.Uf))
                }),
                Cartao("Comercial", new()
                {
                    ("Comissão", _v.Comissao > 0 ? _v.Comissao.ToString("0.##", PtBr) + "%" : null),
                    ("Meta mensal de vendas", _v.MetaVenda > 0 ? Moeda(_v.MetaVenda) : null),
                    ("Primeira venda", primeira?.ToString("dd/MM/yyyy")),
                    ("Total vendido (histórico)", Moeda(_validas.Sum(x => x.ValorTotal)) + $"   ·   {_validas.Count} venda(s)")
                }),
                Cartao("Observações", new() { ("", _v.Observacoes) })
            };
            return AbaCartoes("Informações", cartoes);
        }

        // ================= ABA DESEMPENHO =================
        private TabPage AbaDesempenho()
        {
            var hoje = DateTime.Today;
            // Oldest month first: i = 0 is eleven months back, i = 11 is the current month.
            var meses = Enumerable.Range(0, 12).Select(i => new DateTime(hoje.Year, hoje.Month, 1).AddMonths(i - 11)).ToList();

            // Both lists line up index by index with meses; each month rescans every valid sale.
            var valoresVenda = meses.Select(m => _validas.Where(x => { var d = Data(x.Data); return d.HasValue && d.Value.Year == m.Year && d.Value.Month == m.Month; }).Sum(x => x.ValorTotal)).ToList();
            var valoresQtd = meses.Select(m => _validas.Count(x => { var d = Data(x.Data); return d.HasValue && d.Value.Year == m.Year && d.Value.Month == m.Month; })).ToList();

            var tab = new TabPage("  Desempenho  ") { BackColor = UiTheme.Fundo };
            var sc = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16), BackColor = UiTheme.Fundo };
            var card = new PainelArredondado { Dock = DockStyle.Fill, Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(18, 14, 18, 12) };
            card.Controls.Add(new GraficoMensal(meses, valoresVenda, valoresQtd, _v.MetaVenda) { Dock = DockStyle.Fill });
            sc.Controls.Add(card);
            tab.Controls.Add(sc);
            return tab;
        }

        // ================= ABA VENDAS =================
        private TabPage AbaVendas()
        {
            var g = new DataGridView();
            g.Columns.Add(Col("Tipo", "Documento", 16));
            g.Columns.Add(Col("Numero", "Nº", 8));
            g.Columns.Add(Col("Data", "Data", 12));
            g.Columns.Add(Col("Cliente", "Cliente", 30));
            g.Columns.Add(ColDir("Total", "Total", 13));
            g.Columns.Add(Col("Situacao", "Situação", 12));
            AvisoVazio(g, "Nenhuma venda registrada para este vendedor.");
            // Uses the unfiltered list so cancelled sales are listed too, in a muted colour.
            foreach (var v in _vendas)
            {
                // Any Tipo other than "PDV" is labelled as NF-e billing, a blank client shows as
                // Consumidor, and the date is shown as stored.
                int i = g.Rows.Add(v.Tipo == "PDV" ? "PDV" : "Faturamento (NF-e)", v.Numero, v.Data,
                    string.IsNullOrWhiteSpace(v.ClienteNome) ? "Consumidor" : v.ClienteNome, Moeda(v.ValorTotal),
                    v.Status == "CANCELADO" ? "Cancelada" : "Concluída");
                if (v.Status == "CANCELADO") g.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
            }
            return AbaGrade("Vendas", g);
        }

        // ================= ABA COMISSOES =================
        private TabPage AbaComissoes()
        {
            var g = new DataGridView();
            g.Columns.Add(Col("Periodo", "Período", 18));
            g.Columns.Add(ColDir("Qtd", "Vendas", 8));
            g.Columns.Add(ColDir("Base", "Base", 13));
            g.Columns.Add(ColDir("Pct", "%", 7));
            g.Columns.Add(ColDir("Valor", "Comissão", 13));
            g.Columns.Add(Col("Situacao", "Situação", 12));
            AvisoVazio(g, "Nenhuma comissão gerada ainda (Financeiro → Comissões).");
            IEnumerable<(Core.Models.Comissao C, string Status)> rows;
            // A failing query is treated as having no commissions.
            try { rows = PainelRepositorio.ComissoesDoVendedor(_v.Id); }
            catch { rows = Array.Empty<(Core.Models.Comissao, string)>(); }
            foreach (var r in rows)
            {
                var c = r.C;
                var s = r.Status;
                string periodo;
                // Both bounds must parse, with current-culture rules, to show a date range;
                // otherwise the competence label is used.
                if (DateTime.TryParse(c.De, out var a) && DateTime.TryParse(c.Ate, out var b))
                    periodo = $"{a:dd/MM/yyyy} a {b:dd/MM/yyyy}";
                else periodo = c.Competencia;

                // The commission's own cancelled status overrides the payment status; any payment
                // status other than PAGO or PARCIAL reads as A pagar.
                string situ = c.Status == "CANCELADO" ? "Cancelada" : s == "PAGO" ? "Paga" : s == "PARCIAL" ? "Parcial" : "A pagar";
                int i = g.Rows.Add(periodo, c.QtdVendas, Moeda(c.BaseValor), c.Percentual.ToString("0.##", PtBr),
                    Moeda(c.Valor), situ);
                g.Rows[i].DefaultCellStyle.ForeColor = situ == "Cancelada" ? UiTheme.Sub : situ == "Paga" ? UiTheme.Verde : UiTheme.Texto;
            }
            return AbaGrade("Comissões", g);
        }

        // ================= ABA CLIENTES =================
        private TabPage AbaClientes()
        {
            var g = new DataGridView();
            g.Columns.Add(Col("Pos", "#", 5));
            g.Columns.Add(Col("Cliente", "Cliente", 40));
            g.Columns.Add(ColDir("Qtd", "Compras", 10));
            g.Columns.Add(ColDir("Total", "Total comprado", 15));
            g.Columns.Add(Col("Ultima", "Última compra", 13));
            AvisoVazio(g, "Sem vendas para clientes identificados.");
            // Names are grouped trimmed and upper-cased, so "Ana " and "ana" merge; the displayed
            // name is the group's first spelling, and only the top 50 by total are kept.
            var ranking = _validas.Where(x => !string.IsNullOrWhiteSpace(x.ClienteNome))
                .GroupBy(x => x.ClienteNome.Trim().ToUpperInvariant())
                .Select(gr => (Nome: gr.First().ClienteNome, Qtd: gr.Count(), Total: gr.Sum(x => x.ValorTotal), Ultima: gr.Max(x => Data(x.Data))))
                .OrderByDescending(t => t.Total).Take(50).ToList();
            // Positions start at 1 and follow the descending total order.
            int pos = 1;
            foreach (var t in ranking) g.Rows.Add(pos++, t.Nome, t.Qtd, Moeda(t.Total), t.Ultima?.ToString("dd/MM/yyyy"));
            return AbaGrade("Melhores clientes", g);
        }
    }
}
