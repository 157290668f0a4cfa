/*
 * Builds a supplier dashboard dialog with an information tab, a payables tab, a purchases tab and
 * a supplied-products tab, using the hero, KPI strip, card and grid helpers of PainelBaseDialog.
 * The constructor loads the supplier, its purchases and its supplied products once, derives
 * purchase figures from entry notes, and builds all four tabs before the first CarregarPagar.
 * Payables are the only data that are reloaded: CarregarPagar fetches them into _titulos, and
 * PreencherPagar filters that list into the grid and refreshes the summary label and the two
 * payable KPIs. Pagar and Estornar act on the title in the selected row and reload payables only
 * after the repository call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Telas.Financeiro;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Fornecedores;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Painel completo do fornecedor: tudo dele num lugar só.</summary>
public sealed class FornecedorPainelDialog : PainelBaseDialog
{
    /// <summary>
    /// Filter options in combo order; PreencherPagar maps the combo's SelectedIndex back to Chave
    /// by position, so this order must match the items added in AbaPagar.
    /// </summary>
    private static readonly (string Chave, string Texto)[] Filtros =
    [
        ("todas", "Todas"),
        ("aberto", "Em aberto"),
        ("vencidas", "Vencidas"),
        ("avencer", "A vencer"),
        ("quitadas", "Quitadas")
    ];

    private readonly Fornecedor _f;
    private readonly List<Compra> _compras;
    private readonly IReadOnlyList<PainelRepositorio.ProdutoFornecido> _produtos;
    /// <summary>
    /// Holds the current payable titles; CarregarPagar replaces it, and each filter change reads
    /// only this list without going back to the repository.
    /// </summary>
    private List<Titulo> _titulos = new();

    private readonly DataGridView _grdPagar = new();
    private readonly DataGridView _grdCompras = new();
    private readonly DataGridView _grdProdutos = new();
    private readonly ComboBox _cboFiltro = UiTheme.Combo();
    private readonly Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };
    /// <summary>
    /// The KPI labels are created here so PreencherPagar can update their Text after every reload;
    /// they show a dash until the first fill.
    /// </summary>
    private readonly Label _kpiAberto = Kpi("—"), _kpiVencido = Kpi("—");

    public FornecedorPainelDialog(int fornecedorId) : base("Painel do Fornecedor")
    {
        // A missing supplier falls back to an empty Fornecedor, so the rest of the constructor
        // still runs against default values.
        _f = FornecedorRepositorio.Obter(fornecedorId) ?? new Fornecedor();

        // Any exception leaves the purchases list empty, so the dialog still opens.
        try { _compras = PainelRepositorio.ComprasDoFornecedor(_f.Id, 500).ToList(); }
        catch { _compras = new List<Compra>(); }

        // On failure the products tab is empty and the "Produtos diferentes comprados" count shows
        // 0.
        try { _produtos = PainelRepositorio.ProdutosDoFornecedor(_f.Id); }
        catch { _produtos = Array.Empty<PainelRepositorio.ProdutoFornecido>(); }

        // Only non-cancelled NOTA_ENTRADA documents feed the totals, the purchase-count badge and
        // the Informações tab; other document types still appear in the Compras grid.
        var notas = _compras.Where(c => c.Tipo == "NOTA_ENTRADA" && c.Status != "CANCELADO").ToList();
        decimal totalComprado = notas.Sum(c => c.ValorTotal);
        // Pairs each note with its parsed emission date, drops unparseable dates and takes the
        // newest; with no dated note the result is the default tuple, whose null date makes the
        // last KPI show a dash.
        var ultima = notas.Select(c => (c, d: Data(c.Emissao))).Where(x => x.d.HasValue)
                          .OrderByDescending(x => x.d).FirstOrDefault();

        // Any code other than F or E, null included, is shown as Pessoa Jurídica.
        string tipo = _f.TipoPessoa switch { "F" => "Pessoa Física", "E" => "Estrangeiro", _ => "Pessoa Jurídica" };
        var selos = new List<(string, Color)>
        {
            (tipo, UiTheme.Primaria),
            (_f.Ativo ? "Ativo" : "Inativo", _f.Ativo ? UiTheme.Verde : UiTheme.Vermelho)
        };
        // The city badge appears only when a municipality is filled; Uf is appended even when
        // blank, which leaves a trailing slash.
        if (!string.IsNullOrWhiteSpace(_f.Municipio)) selos.Add((_f.Municipio + "/" + _f.Uf, UiTheme.Texto));
        if (notas.Count > 0) selos.Add(($"{notas.Count} compra(s)", UiTheme.Laranja));

        // Secondary hero lines are the trade name, the formatted document, the first non-blank of
        // mobile then landline, and the e-mail.
        var hero = Hero(_f.Nome, new[] { _f.Fantasia, Formatadores.CpfCnpj(_f.CpfCnpj),
            new[] { _f.Celular, _f.Telefone }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)), _f.Email }, selos,
            FotoCadastroRepositorio.Obter("Fornecedor", _f.Id));

        // The first two cards hold the shared labels that PreencherPagar fills later; the other
        // two are computed once here from notas.
        var kpis = FaixaKpis(
            CardKpi("A pagar (em aberto)", _kpiAberto, UiTheme.Laranja),
            CardKpi("Vencido", _kpiVencido, UiTheme.Vermelho),
            CardKpi("Total comprado", Kpi(Moeda(totalComprado)), UiTheme.Primaria, "Soma das notas de compra lançadas (sem canceladas)"),
            CardKpi("Última compra", Kpi(ultima.Item2 is null ? "—" : ultima.Item2!.Value.ToString("dd/MM/yyyy") + "  ·  " + Moeda(ultima.Item1.ValorTotal)),
                    Color.FromArgb(13, 148, 136)));

        // The tabs are built before CarregarPagar because PreencherPagar reads the combo that
        // AbaPagar populates.
        MontarPainel(hero, kpis, AbaInformacoes(notas), AbaPagar(), AbaCompras(), AbaProdutos());
        CarregarPagar();
    }

    // ===== Informações =====
    private TabPage AbaInformacoes(List<Compra> notas)
    {
        var f = _f;
        // The guard is needed because Average throws on an empty sequence; with notes of 100 and
        // 250 the average is 175.
        var media = notas.Count > 0 ? notas.Average(c => c.ValorTotal) : 0m;
        // Earliest parsed emission date, or null when no note has one, which leaves "Cliente
        // desde" empty.
        var desde = notas.Select(c => Data(c.Emissao)).Where(d => d.HasValue).OrderBy(d => d).FirstOrDefault();
        return AbaCartoes("Informações",
            Cartao("Identificação", [ ("Razão Social / Nome", f.Nome + (string.IsNullOrWhiteSpace(f.Fantasia) ? "" : "  (" + f.Fantasia + ")")),
                ("CPF / CNPJ", Formatadores.CpfCnpj(f.CpfCnpj)), ("Inscrição Estadual", f.InscricaoEstadual), ("Situação", f.Ativo ? "Ativo" : "Inativo") ]),
            Cartao("Contato", [ ("Contato", f.Contato), ("Telefone / Celular", string.Join("   ", new[] { f.Telefone, f.Celular }.Where(s => !string.IsNullOrWhiteSpace(s)))),
                ("E-mail", f.Email) ]),
            Cartao("Endereço", [ ("Endereço", Endereco(f.Logradouro, f.Numero, f.Bairro, f.Municipio, f.Uf)),
                ("CEP / País", string.Join("   ·   ", new[] { f.Cep, f.Pais }.Where(s => !string.IsNullOrWhiteSpace(s)))) ]),
            Cartao("Relacionamento", [ ("Cliente desde (1ª compra)", desde?.ToString("dd/MM/yyyy")),
                ("Notas de compra", notas.Count.ToString()), ("Valor médio por compra", notas.Count > 0 ? Moeda(media) : null),
                ("Produtos diferentes comprados", _produtos.Count.ToString()) ]),
            Cartao("Observações", [ ("", f.Observacoes) ]));
    }

    // ===== Contas a pagar =====
    private TabPage AbaPagar()
    {
        var filtro = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo };
        filtro.Controls.Add(new Label { Text = "Situação:", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(16, 16) });
        // Items are added in Filtros order, so combo index i corresponds to Filtros[i].
        foreach (var (_, t) in Filtros) _cboFiltro.Items.Add(t);
        // The first index is set before the handler is attached, so no fill runs before
        // CarregarPagar.
        _cboFiltro.SelectedIndex = 0;
        _cboFiltro.SetBounds(84, 10, 200, 30);
        _cboFiltro.SelectedIndexChanged += (_, _) => PreencherPagar();
        filtro.Controls.Add(_cboFiltro);

        // Selecionado reads this hidden Id column to fetch the title again.
        _grdPagar.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grdPagar.Columns.Add(Col("Descricao", "Descrição", 30));
        _grdPagar.Columns.Add(Col("Emissao", "Emissão", 12));
        _grdPagar.Columns.Add(Col("Vencimento", "Vencimento", 12));
        _grdPagar.Columns.Add(ColDir("Valor", "Valor", 12));
        _grdPagar.Columns.Add(ColDir("Pago", "Pago", 12));
        _grdPagar.Columns.Add(ColDir("Saldo", "Saldo", 12));
        _grdPagar.Columns.Add(Col("Situacao", "Situação", 12));
        AvisoVazio(_grdPagar, "Nenhuma conta a pagar para este fornecedor.");

        var acoes = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.White };
        acoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bPagar = UiTheme.BotaoPrimario("Pagar", UiTheme.Acento);
        var bEstornar = UiTheme.BotaoSecundario("Estornar");
        bPagar.Click += (_, _) => Pagar();
        bEstornar.Click += (_, _) => Estornar();
        acoes.Controls.Add(UiTheme.BarraDireita(bPagar, bEstornar));
        _lblResumo.Location = new Point(20, 18);
        acoes.Controls.Add(_lblResumo);

        // Header double-clicks report RowIndex -1 and are ignored.
        _grdPagar.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Pagar(); };
        return AbaGrade("Contas a Pagar", _grdPagar, filtro, acoes);
    }

    /// <summary>
    /// A title counts as open only with ABERTO or PARCIAL status and a positive balance; for
    /// example, PARCIAL with a zero Saldo is not open.
    /// </summary>
    private static bool Aberto(Titulo t) => (t.Status == "ABERTO" || t.Status == "PARCIAL") && t.Saldo > 0m;

    private void CarregarPagar()
    {
        // On error the list is empty, so the grid, the summary and both KPIs show zero.
        try { _titulos = PainelRepositorio.PagarDoFornecedor(_f).ToList(); }
        catch { _titulos = new List<Titulo>(); }
        PreencherPagar();
    }

    private void PreencherPagar()
    {
        // Max guards against a SelectedIndex of -1 and falls back to "todas".
        string filtro = Filtros[Math.Max(0, _cboFiltro.SelectedIndex)].Chave;
        var hoje = DateTime.Today;
        // Open titles are split by due date: if today is the 10th, a title due on the 9th is in
        // "vencidas", while one due on the 10th, one due later, or one with an unparseable date is
        // in "avencer".
        var lista = _titulos.Where(t => filtro switch
        {
            "aberto" => Aberto(t),
            "vencidas" => Aberto(t) && Data(t.Vencimento) is { } v && v < hoje,
            "avencer" => Aberto(t) && !(Data(t.Vencimento) is { } v2 && v2 < hoje),
            "quitadas" => t.Status == "PAGO",
            _ => true
        }).ToList();

        _grdPagar.Rows.Clear();
        foreach (var t in lista)
        {
            // Explicit statuses map directly; any other status shows Vencido only when the title
            // is open and past due, and Em aberto otherwise.
            int i = _grdPagar.Rows.Add(t.Id, t.Descricao, t.Emissao, t.Vencimento, Moeda(t.Valor), Moeda(t.ValorPago), Moeda(t.Saldo),
                t.Status switch { "PAGO" => "Quitado", "PARCIAL" => "Parcial", "CANCELADO" => "Cancelado", _ => Aberto(t) && Data(t.Vencimento) is { } d && d < hoje ? "Vencido" : "Em aberto" });
            // Paid rows are greyed and overdue open rows are shown in red.
            if (t.Status == "PAGO") _grdPagar.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
            else if (Aberto(t) && Data(t.Vencimento) is { } v && v < hoje) _grdPagar.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
        }
        // Totals use every loaded title rather than the filtered list, so the summary and KPIs
        // stay the same whatever filter is selected.
        var abertos = _titulos.Where(Aberto).Sum(t => t.Saldo);
        var vencidos = _titulos.Where(t => Aberto(t) && Data(t.Vencimento) is { } d && d < hoje).Sum(t => t.Saldo);
        _lblResumo.Text = "Em aberto: " + Moeda(abertos) + "     ·     Vencido: " + Moeda(vencidos);
        _kpiAberto.Text = Moeda(abertos);
        _kpiVencido.Text = Moeda(vencidos);
    }

    private Titulo? Selecionado()
    {
        // Null when there is no current row.
        var id = _grdPagar.CurrentRow?.Cells["Id"].Value;
        // Fetches the title again so the checks in Pagar and Estornar use stored values instead of
        // grid text.
        return id is null ? null : TituloRepositorio.Obter(Convert.ToInt32(id));
    }

    private void Pagar()
    {
        // Pagar checks permission before selection; Estornar checks selection first and returns
        // silently when nothing is selected.
        if (!Permissoes.Editar("Contas a Pagar"))
        {
            MessageBox.Show(this, "Você não tem permissão para pagar contas.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var t = Selecionado();
        if (t is null) { MessageBox.Show(this, "Selecione uma conta.", "Pagar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (t.Saldo <= 0m) { MessageBox.Show(this, "Esta conta já está quitada.", "Pagar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Opens BaixaDialog in payable mode, passing the remaining balance and the due date.
        using var d = new BaixaDialog(receber: false, saldo: t.Saldo, vencimento: t.Vencimento);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The grid reloads only after Baixar succeeds; on an exception its message is shown and
        // the grid stays as it was.
        try { TituloRepositorio.Baixar(t.Id, d.Valor, d.Desconto, d.Acrescimo, d.Data, d.Especie, d.ContaBancariaId, d.Taxa, d.Operadora); CarregarPagar(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Pagar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Estornar()
    {
        var t = Selecionado();
        if (t is null) return;
        if (!Permissoes.Editar("Contas a Pagar"))
        {
            MessageBox.Show(this, "Você não tem permissão para estornar pagamentos.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only a title with some amount already paid can be reversed.
        if (t.ValorPago <= 0m) { MessageBox.Show(this, "Esta conta não tem pagamento para estornar.", "Estornar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The confirmation text appends whatever AvisoCaixaFechado returns for this title's id.
        if (MessageBox.Show(this, "Estornar o pagamento desta conta?\n\nO valor volta a ficar em aberto e o lançamento no caixa será removido." + CaixaSessaoRepositorio.AvisoCaixaFechado([t.Id]), "Estornar Pagamento",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { TituloRepositorio.EstornarBaixa(t.Id); CarregarPagar(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Estornar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // ===== Compras =====
    private TabPage AbaCompras()
    {
        _grdCompras.Columns.Add(Col("Tipo", "Documento", 18));
        _grdCompras.Columns.Add(Col("Numero", "Nº", 8));
        _grdCompras.Columns.Add(Col("Nota", "Nota fiscal", 12));
        _grdCompras.Columns.Add(Col("Emissao", "Emissão", 12));
        _grdCompras.Columns.Add(Col("Entrada", "Entrada", 12));
        _grdCompras.Columns.Add(ColDir("Total", "Total", 14));
        _grdCompras.Columns.Add(Col("Situacao", "Situação", 12));
        AvisoVazio(_grdCompras, "Nenhuma compra registrada para este fornecedor.");

        foreach (var c in _compras)
        {
            // The invoice column shows number/series, or a dash when there is no number; unlisted
            // statuses read Lançada for entry notes and Aberto for everything else.
            int i = _grdCompras.Rows.Add(TipoCompra.Singular(c.Tipo), c.Numero,
                string.IsNullOrWhiteSpace(c.NumeroNota) ? "—" : c.NumeroNota + "/" + c.Serie,
                c.Emissao, c.DataEntrada, Moeda(c.ValorTotal),
                c.Status switch { "CANCELADO" => "Cancelado", "CONVERTIDO" => "Convertido", "FATURADO" => "Lançada", _ => c.Tipo == "NOTA_ENTRADA" ? "Lançada" : "Aberto" });
            // Cancelled documents are greyed.
            if (c.Status == "CANCELADO") _grdCompras.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
        return AbaGrade("Compras", _grdCompras);
    }

    // ===== Produtos fornecidos =====
    private TabPage AbaProdutos()
    {
        _grdProdutos.Columns.Add(Col("Codigo", "Código", 10));
        _grdProdutos.Columns.Add(Col("Descricao", "Produto", 34));
        _grdProdutos.Columns.Add(ColDir("Qtd", "Qtd. comprada", 12));
        _grdProdutos.Columns.Add(ColDir("Ultimo", "Último preço", 12));
        _grdProdutos.Columns.Add(Col("UltimaData", "Última compra", 12));
        _grdProdutos.Columns.Add(ColDir("Total", "Total gasto", 13));
        _grdProdutos.Columns.Add(ColDir("Vezes", "Compras", 8));
        AvisoVazio(_grdProdutos, "Nenhum produto comprado deste fornecedor ainda.");

        // Quantity is written with up to three decimals, trailing zeros dropped, followed by the
        // unit.
        foreach (var p in _produtos)
            _grdProdutos.Rows.Add(p.Codigo, p.Descricao, p.Quantidade.ToString("0.###", PtBr) + " " + p.Unidade,
                Moeda(p.UltimoPreco), p.UltimaCompra, Moeda(p.Total), p.Compras);
        return AbaGrade("Produtos fornecidos", _grdProdutos);
    }
}
