/*
 * Turns sales, payments and titles into report rows and groups, and holds the checks that decide
 * which titles enter a report. Sales have their payments summed by method. Titles are either
 * totalled by due month into an inflow/outflow table or counted by overdue band. The helpers keep
 * no shared state: callers pass in the payment dictionary, the month buckets, today's date and the
 * filter. GerarComAviso wraps a report build with a wait cursor and a warning dialog, and
 * RealcarCartao switches a card's border highlight.
 */
using System.Globalization;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using static QuaviVex.App.Ui.RelatorioPdf;
using Grupo = QuaviVex.App.Ui.RelatorioPdf.Grupo;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

public sealed partial class RelatoriosView : UserControl
{
    /// <summary>
    /// Formas de pagamento de uma venda, somadas por forma. A diferença entre o
    /// total da venda e o que foi pago entra como "Sem forma informada".
    /// </summary>
    private static List<(string Forma, decimal Valor)> FormasDaVenda(Dictionary<int, List<VendaPagamento>> pags, Venda v)
    {
        var formas = pags.TryGetValue(v.Id, out var lista)
            ? lista.GroupBy(p => NomeForma(p.Meio)).Select(g => (Forma: g.Key, Valor: g.Sum(p => p.Valor))).ToList()
            : new List<(string Forma, decimal Valor)>();
        // A gap of up to 0.004 is dropped as rounding. For example, a total of 100.00 with
        // payments of 60.00 and 39.99 leaves 0.01, which is added as an unspecified method.
        // Overpayment gives a negative gap and adds nothing.
        decimal semForma = v.ValorTotal - formas.Sum(x => x.Valor);
        if (semForma > 0.004m)
            formas.Add(("Sem forma informada", semForma));
        return formas;
    }

    /// <summary>Linha da listagem de vendas: número, cliente, vendedor, formas e total.</summary>
    private static string[] LinhaDaVenda(Dictionary<int, List<VendaPagamento>> pags, Venda v)
    {
        var formas = FormasDaVenda(pags, v);
        return
        [
            v.Numero.ToString(), v.ClienteNome, v.VendedorNome,
            string.Join(" + ", formas.Select(x => formas.Count > 1 ? x.Forma + " " + x.Valor.ToString("N2", PtBr) : x.Forma)),
            "R$ " + v.ValorTotal.ToString("N2", PtBr),
        ];
    }

    /// <summary>Grupo de vendas: chave, total e as linhas ordenadas.</summary>
    private static (string Chave, decimal Total, List<string[]> Linhas) GrupoDeVendas(
        Dictionary<int, List<VendaPagamento>> pags, IGrouping<string, Venda> g)
    {
        return (g.Key, g.Sum(v => v.ValorTotal), g.OrderBy(v => v.Numero).Select(v => LinhaDaVenda(pags, v)).ToList());
    }

    /// <summary>Soma o saldo do título no mês do vencimento, como entrada ou saída.</summary>
    private static void AcumularNoMes(SortedDictionary<string, (decimal Entradas, decimal Saidas)> buckets,
        string venc, decimal saldo, bool entrada)
    {
        var data = DateTime.TryParse(venc, PtBr, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
        // Unparseable dates, and a date that parses to DateTime.MinValue, go to the "9999-99" key,
        // which sorts after every real "yyyy-MM" key in the sorted dictionary, so that bucket
        // comes last.
        string chave = data == DateTime.MinValue ? "9999-99" : data.ToString("yyyy-MM");
        var atual = buckets.TryGetValue(chave, out var b) ? b : (Entradas: 0m, Saidas: 0m);
        // The tuple is a value, so the whole entry is replaced, adding the balance to one side
        // only.
        buckets[chave] = entrada ? (atual.Entradas + saldo, atual.Saidas) : (atual.Entradas, atual.Saidas + saldo);
    }

    private static string RotuloDoMes(string[] meses3, string chave)
    {
        if (chave == "9999-99")
            return "Sem vencimento";
        string[] partes = chave.Split('-');
        // The month number is used directly as the index, so meses3 needs at least 13 entries with
        // names at 1 to 12. For example, "2024-03" becomes meses3[3] + "/2024".
        return meses3[int.Parse(partes[1])] + "/" + partes[0];
    }

    /// <summary>Linha do fluxo mensal: mês, entradas, saídas e saldo.</summary>
    private static string[] LinhaDoMes(string[] meses3, KeyValuePair<string, (decimal Entradas, decimal Saidas)> kv)
    {
        return
        [
            RotuloDoMes(meses3, kv.Key),
            "R$ " + kv.Value.Entradas.ToString("N2", PtBr),
            "R$ " + kv.Value.Saidas.ToString("N2", PtBr),
            "R$ " + (kv.Value.Entradas - kv.Value.Saidas).ToString("N2", PtBr),
        ];
    }

    private static bool Vencido(DateTime hoje, Titulo t)
    {
        // A due date that fails to parse counts as not overdue.
        return DateTime.TryParse(t.Vencimento, PtBr, DateTimeStyles.None, out var venc) && venc.Date < hoje;
    }

    private static int DiasEmAtraso(DateTime hoje, Titulo t)
    {
        if (!DateTime.TryParse(t.Vencimento, PtBr, DateTimeStyles.None, out var venc))
            return int.MinValue;
        return (hoje - venc.Date).Days;
    }

    /// <summary>Títulos em aberto do tipo, agrupados por faixa de atraso na ordem dada.</summary>
    private static Grupo GrupoPorFaixaDeAtraso(DateTime hoje, string[] ordem, string tipo, string rotulo)
    {
        // Only titles with a positive balance are counted, even among those fetched as open.
        var abertos = TituloRepositorio.Buscar(tipo, "", "Abertos", 1, Tudo, 0).Itens.Where(t => t.Saldo > 0).ToList();
        var porFaixa = abertos
            .GroupBy(t => FaixaDeAtraso(DiasEmAtraso(hoje, t)))
            .ToDictionary(g => g.Key, g => (Quantidade: g.Count(), Saldo: g.Sum(t => t.Saldo)));
        // Rows follow the order given: a band with no titles shows 0 and a zero balance, and a
        // band missing from ordem gets no row, though its balance still enters the total below.
        var linhas = ordem.Select(fx =>
        {
            var (quantidade, saldo) = porFaixa.TryGetValue(fx, out var v) ? v : (0, 0m);
            return new[] { fx, quantidade.ToString(), Moeda(saldo) };
        }).ToList();
        return new Grupo(rotulo, Moeda(abertos.Sum(t => t.Saldo)), linhas);
    }

    /// <summary>
    /// Any other Situacao value accepts every title.
    /// </summary>
    private static bool SituacaoConfere(RelatorioFiltro f, Titulo t) => f.Situacao switch
    {
        "Pagos" => t.Status == "PAGO",
        "Em aberto" => t.Status is "ABERTO" or "PARCIAL",
        _ => true,
    };

    private static bool TituloNoFiltro(RelatorioFiltro f, Titulo t)
    {
        return f.NoPeriodo(t.Emissao) && f.CasaPessoa(t.PessoaNome) && SituacaoConfere(f, t);
    }

    /// <summary>Gera o relatório com cursor de espera e avisa se falhar.</summary>
    private void GerarComAviso(Action gerar)
    {
        try
        {
            // The cursor is reset in finally even when generation throws. The exception is shown
            // only as its message and not rethrown.
            Cursor = Cursors.WaitCursor;
            gerar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Falha ao gerar o relatório:\n\n" + ex.Message, "Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private static void RealcarCartao(PainelArredondado card, bool realce)
    {
        card.CorBorda = realce ? UiTheme.Primaria : UiTheme.Borda;
        // Without Invalidate the new border colour would not be painted until the next redraw.
        card.Invalidate();
    }
}
