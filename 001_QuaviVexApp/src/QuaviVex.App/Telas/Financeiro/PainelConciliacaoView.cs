/*
 * A WinForms panel that reconciles card receivables with the credits in a bank statement, for the
 * bank account chosen at the top. The constructor builds the layout, loads the accounts and calls
 * Recarregar, which refreshes the summary line, the list of free bank credits and the grid.
 * Changing the account reloads all three, while changing the filter reloads only the grid. The
 * combos for account and credit are filled in step with the _contas and _creditos lists, so a
 * combo index is also a list index. Each action (import, automatic match, manual match, undo)
 * calls RecebivelCartaoRepositorio and then Recarregar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Painel do financeiro que faz as TRÊS PONTAS se conversarem:
///
///   Venda (Caixa) ─┐
///   Recebível ─────┼──►  casados  ──►  extrato do banco
///
/// Mostra quanto ainda "tem direito a receber", o que entrou no banco, o que casou e o que
/// ficou pendurado (venda sem repasse / repasse sem venda — candidato a erro ou a fraude).
/// </summary>
public sealed class PainelConciliacaoView : UserControl
{
    /// <summary>
    /// Every amount is formatted with "N2" in this culture, so 1234.5 shows as 1.234,50 whatever
    /// the machine's culture is.
    /// </summary>
    static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    readonly Panel _barraManual;
    readonly ComboArredondado _cboConta = new(), _cboFiltro = new(), _cboCredito = new();
    readonly DataGridView _grid = new();
    readonly Label _lblResumo = new() { AutoSize = false, Dock = DockStyle.Fill, Font = UiTheme.Base, ForeColor = UiTheme.Texto, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };

    /// <summary>
    /// Kept parallel to the items of _cboConta, so ContaSel and ImportarBanco can turn the combo's
    /// selected index into an account.
    /// </summary>
    readonly List<ContaBancaria> _contas = new();
    /// <summary>
    /// Parallel to the items of _cboCredito. ConciliarManual reads the chosen credit by the combo's
    /// index.
    /// </summary>
    readonly List<MovimentoBancario> _creditos = new();
    /// <summary>
    /// Replaced on every CarregarGrade and filled only for the PREVISTO and RECEBIDO filters.
    /// ConciliarManual sums the selected amounts from this list.
    /// </summary>
    List<RecebivelCartao> _recebiveis = new();

    /// <summary>
    /// The order here is the order of the filter combo's items, because FiltroSel indexes this
    /// array by the selected index. Codigo is compared in CarregarGrade and passed to the
    /// repository.
    /// </summary>
    static readonly (string Codigo, string Rotulo)[] Filtros =
    {
        ("PREVISTO",   "Previstos (a receber)"),
        ("RECEBIDO",   "Recebidos (confirmados)"),
        ("SEM_REPASSE","Vendas sem repasse"),
        ("SEM_VENDA",  "Repasses sem venda"),
    };

    public PainelConciliacaoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var head = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🔗", "Painel de Conciliação (3 pontas)"));

        var acoes = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = UiTheme.Fundo };

        _cboConta.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        Campo(acoes, "Conta bancária", _cboConta, 24, 6, 300);
        // A new account changes the summary, the free credits and the grid, so all three are
        // reloaded.
        _cboConta.Combo.SelectedIndexChanged += (_, _) => Recarregar();

        var btnImp = UiTheme.BotaoPrimario("Importar extrato bancário");
        btnImp.SetBounds(340, 30, 250, 40);
        btnImp.Click += (_, _) => ImportarBanco();

        var btnCruzar = UiTheme.BotaoPrimario("Cruzar automático", UiTheme.Acento);
        btnCruzar.SetBounds(602, 30, 200, 40);
        btnCruzar.Click += (_, _) => Cruzar();

        acoes.Controls.Add(btnImp);
        acoes.Controls.Add(btnCruzar);

        var cards = new PainelArredondado { Dock = DockStyle.Top, Height = 56, Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(16, 6, 16, 6) };
        cards.Controls.Add(_lblResumo);
        var faixaCards = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        faixaCards.Controls.Add(cards);

        var filtro = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Fundo };
        _cboFiltro.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var f in Filtros) _cboFiltro.Items.Add(f.Rotulo);
        _cboFiltro.SelectedIndex = 0;
        // The filter affects only the grid, so the summary and the credit list are not reloaded.
        _cboFiltro.Combo.SelectedIndexChanged += (_, _) => CarregarGrade();
        Campo(filtro, "Mostrar", _cboFiltro, 24, 6, 260);

        // ----- Barra da conciliação manual (visível nos filtros PREVISTO e RECEBIDO) -----
        _barraManual = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.White };
        _barraManual.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _cboCredito.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        Campo(_barraManual, "Crédito do banco (para casar na mão)", _cboCredito, 24, 8, 420);

        var btnManual = UiTheme.BotaoPrimario("Conciliar selecionadas", UiTheme.Acento);
        var btnDesfazer = UiTheme.BotaoSecundario("Desfazer conciliação");
        // Right-aligns the two buttons from the bar's current width. With a width of 1000, the
        // manual button starts at 1000 - 24 - 240 = 736 and the undo button at 736 - 12 - 200 =
        // 524.
        void PosicionarBotoes(object? s, EventArgs e)
        {
            btnManual.SetBounds(_barraManual.Width - 24 - 240, 16, 240, 42);
            btnDesfazer.SetBounds(btnManual.Left - 12 - 200, 16, 200, 42);
        }
        _barraManual.Resize += PosicionarBotoes;
        btnManual.Click += (_, _) => ConciliarManual();
        btnDesfazer.Click += (_, _) => Desfazer();
        _barraManual.Controls.Add(btnManual);
        _barraManual.Controls.Add(btnDesfazer);

        var miolo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "", FillWeight = 4 });
        // A hidden column that holds the receivable id read by Selecionados and Desfazer. Rows for
        // sales without a transfer carry 0, so they can never be selected or undone.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RecId", Visible = false });
        _grid.Columns.Add(Col("C1", "Data venda", 11));
        _grid.Columns.Add(Col("C2", "Prevista/Depósito", 12));
        _grid.Columns.Add(Col("C3", "Operadora", 13));
        _grid.Columns.Add(ColDir("C4", "Bruto", 11));
        _grid.Columns.Add(ColDir("C5", "Taxa", 9));
        _grid.Columns.Add(ColDir("C6", "Líquido", 11));
        _grid.Columns.Add(Col("C7", "Venda", 9));
        _grid.Columns.Add(Col("C8", "Status", 14));
        // Commits a checkbox click at once, so Selecionados sees the new value even while the cell
        // still has focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        miolo.Controls.Add(_grid);

        // The order of these Add calls sets the docking layout: the header ends on top, the other
        // top panels stack beneath it, the action bar takes the bottom, and the Fill panel with
        // the grid gets the space that is left.
        Controls.Add(miolo);
        Controls.Add(filtro);
        Controls.Add(faixaCards);
        Controls.Add(acoes);
        Controls.Add(head);
        Controls.Add(_barraManual);

        // The accounts must be loaded before Recarregar, because ContaSel reads _contas. The first
        // PosicionarBotoes call places the buttons before any Resize happens.
        CarregarContas();
        PosicionarBotoes(null, EventArgs.Empty);
        Recarregar();
    }

    /// <summary>
    /// Returns 0 when there is no valid selection, and every guard below treats 0 as "no account
    /// chosen".
    /// </summary>
    int ContaSel => _cboConta.SelectedIndex >= 0 && _cboConta.SelectedIndex < _contas.Count
        ? _contas[_cboConta.SelectedIndex].Id : 0;

    /// <summary>
    /// Math.Max keeps an index of -1 (nothing selected) from throwing and falls back to the first
    /// filter.
    /// </summary>
    string FiltroSel => Filtros[Math.Max(0, _cboFiltro.SelectedIndex)].Codigo;

    void CarregarContas()
    {
        _cboConta.Items.Clear();
        _contas.Clear();
        foreach (var b in ContaBancariaRepositorio.Listar(true))
        {
            _contas.Add(b);
            _cboConta.Items.Add(b.Rotulo);
        }
        // With no accounts, nothing is selected and ContaSel stays 0.
        if (_contas.Count > 0) _cboConta.SelectedIndex = 0;
    }

    void Recarregar()
    {
        // Builds the summary for the selected account as of today. With no account, ContaSel
        // passes 0 through.
        AtualizarResumo();
        CarregarCreditos();
        CarregarGrade();
    }

    void AtualizarResumo()
    {
        var p = RecebivelCartaoRepositorio.Painel(ContaSel, DateTime.Today);
        _lblResumo.Text =
            $"Previsto a receber: {p.Recebiveis}  (R$ {p.LiquidoPrevisto.ToString("N2", PtBr)})       " +
            $"Recebido: {p.Recebidos}  (R$ {p.LiquidoRecebido.ToString("N2", PtBr)})       " +
            $"Venda sem repasse: {p.VendasSemRepasse}       Repasse sem venda: {p.RepassesSemVenda}       " +
            $"Previsto vencido: {p.PrevistoVencido}       " +
            $"Créditos do banco livres: R$ {p.CreditosBancoNaoUsados.ToString("N2", PtBr)}";
    }

    /// <summary>Créditos do banco ainda livres (ainda não conciliados).</summary>
    void CarregarCreditos()
    {
        _cboCredito.Items.Clear();
        _creditos.Clear();
        // With no account, the credit list stays empty, and ConciliarManual then refuses to run.
        if (ContaSel > 0)
        {
            foreach (var m in RecebivelCartaoRepositorio.CreditosLivres(ContaSel))
            {
                _creditos.Add(m);
                _cboCredito.Items.Add($"{m.Data}  ·  R$ {m.Valor.ToString("N2", PtBr)}  ·  {m.Descricao}");
            }
        }
        // Selects the first free credit, so the manual bar always starts with a choice when
        // credits exist.
        if (_creditos.Count > 0) _cboCredito.SelectedIndex = 0;
    }

    void CarregarGrade()
    {
        _grid.Rows.Clear();
        _recebiveis = new List<RecebivelCartao>();
        // Only PREVISTO rows can be ticked. The bar also shows for RECEBIDO so that Desfazer can
        // be reached there.
        var editavel = FiltroSel == "PREVISTO";
        _barraManual.Visible = editavel || FiltroSel == "RECEBIDO";
        _grid.Columns["Sel"].Visible = editavel;

        // Sales with no transfer have no receivable, so each row gets id 0, a fee of 0 and a net
        // value equal to the sale value.
        if (FiltroSel == "SEM_REPASSE")
        {
            foreach (var v in RecebivelCartaoRepositorio.VendasSemRepasse())
                Linha(0, false, v.DataVenda, "—", v.Operadora.Length > 0 ? v.Operadora : "(não capturada)", v.Valor, 0, v.Valor, $"Venda {v.Numero}", "SEM REPASSE", UiTheme.Vermelho);
            return;
        }

        // Transfers without a sale keep their receivable id but are shown without a checkbox.
        if (FiltroSel == "SEM_VENDA")
        {
            foreach (var r in RecebivelCartaoRepositorio.RepassesSemVenda())
                Linha(r.Id, false, r.DataVenda, r.DataPrevista, r.Operadora, r.Bruto, r.Taxa, r.Liquido, "—", "SEM VENDA", UiTheme.Vermelho);
            return;
        }

        // The rows listed here are kept in _recebiveis, so the manual sum matches what the user
        // sees.
        _recebiveis = RecebivelCartaoRepositorio.Listar(FiltroSel, null).ToList();
        foreach (var r in _recebiveis)
            Linha(r.Id, editavel, r.DataVenda, r.DataPrevista, r.Operadora, r.Bruto, r.Taxa, r.Liquido,
                r.PagamentoId > 0 ? "casada" : "—",
                r.Status == "RECEBIDO" ? "RECEBIDO ✓" : "PREVISTO",
                r.Status == "RECEBIDO" ? UiTheme.Verde : UiTheme.Laranja);
    }

    void Linha(int recId, bool sel, string dv, string dp, string op, decimal bruto, decimal taxa, decimal liq, string venda, string status, Color corStatus)
    {
        // The values follow the column order: Sel, RecId, then C1 through C8. The amounts are
        // stored as formatted text, not as decimals.
        var i = _grid.Rows.Add(sel, recId, dv, dp, op,
            bruto.ToString("N2", PtBr), taxa.ToString("N2", PtBr), liq.ToString("N2", PtBr), venda, status);
        // Colours only the status cell: red for rows with a missing side, green for received,
        // orange for expected.
        _grid.Rows[i].Cells["C8"].Style.ForeColor = corStatus;
    }

    /// <summary>Ids dos recebíveis marcados na grade.</summary>
    List<int> Selecionados()
    {
        var ids = new List<int>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            // A row counts only when its box is ticked and its id parses to a positive number, so
            // the id-0 sale rows are skipped.
            if (r.Cells["Sel"].Value is bool b && b
                && int.TryParse(r.Cells["RecId"].Value?.ToString(), out var id) && id > 0)
                ids.Add(id);
        }
        return ids;
    }

    void ImportarBanco()
    {
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        // ContaSel is positive here, so _contas[_cboConta.SelectedIndex] on the next lines is in
        // range.
        if (ContaSel == 0) { MessageBox.Show(this, "Escolha a conta bancária.", "Extrato", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        using var dlg = new OpenFileDialog
        {
            Title = "Importar extrato bancário",
            Filter = "Extrato (*.ofx;*.csv;*.txt)|*.ofx;*.csv;*.txt|Todos (*.*)|*.*",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            var linhas = ExtratoBancarioImportador.Ler(dlg.FileName);
            // Returns how many entries were really new. The message below reports them next to the
            // count of lines read.
            var novos = RecebivelCartaoRepositorio.ImportarExtratoBanco(ContaSel, _contas[_cboConta.SelectedIndex].Rotulo, linhas);
            MessageBox.Show(this,
                $"{novos} lançamento(s) importado(s) do extrato ({linhas.Count} lido[s], duplicados ignorados).\n\n" +
                "Agora use \"Cruzar automático\" ou concilie na mão pelo crédito.",
                "Extrato bancário", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads after a successful import so the new credits show in the summary and in the
            // credit combo.
            Recarregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Extrato bancário", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void Cruzar()
    {
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        if (ContaSel == 0) { MessageBox.Show(this, "Escolha a conta bancária.", "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            // Passes a tolerance of 0.05, the same as the manual check below. It returns the
            // number of deposits matched, the receivables covered and the confirmed total.
            var (lotes, recebiveis, total) = RecebivelCartaoRepositorio.AutoConciliarComBanco(ContaSel, 0.05m);
            MessageBox.Show(this,
                lotes == 0
                    ? "Nenhum lote casou automaticamente.\nSe a operadora dividiu o depósito, use a conciliação manual: selecione os recebíveis e o crédito do banco."
                    : $"{lotes} depósito(s) conciliado(s), cobrindo {recebiveis} recebível(is).\nTotal confirmado: R$ {total.ToString("N2", PtBr)}",
                "Cruzamento automático", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Recarregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Conciliação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void ConciliarManual()
    {
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;

        var ids = Selecionados();
        if (ids.Count == 0) { MessageBox.Show(this, "Marque os recebíveis que entraram nesse depósito.", "Conciliação manual", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (_cboCredito.SelectedIndex < 0 || _cboCredito.SelectedIndex >= _creditos.Count)
        { MessageBox.Show(this, "Escolha o crédito do banco que corresponde a essas vendas.", "Conciliação manual", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        var credito = _creditos[_cboCredito.SelectedIndex];
        // Confere antes de gravar, porque a soma tem que fechar com o crédito (senão o dinheiro
        // some em aberto e o extrato não bate).
        var soma = _recebiveis.Where(r => ids.Contains(r.Id)).Sum(r => r.Liquido);
        if (Math.Abs(soma - credito.Valor) > 0.05m)
        {
            if (MessageBox.Show(this,
                    $"A soma das selecionadas (R$ {soma.ToString("N2", PtBr)}) é diferente do crédito (R$ {credito.Valor.ToString("N2", PtBr)}).\nConciliar mesmo assim?",
                    "Valores diferentes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
        }

        try
        {
            // Runs only after the user has confirmed any mismatch. Repository errors are shown as
            // a warning instead of ending the screen.
            var (vendas, liquido) = RecebivelCartaoRepositorio.ConciliarManual(ids, credito.Id);
            MessageBox.Show(this,
                $"{vendas} recebível(is) conciliado(s) manualmente com o crédito de R$ {credito.Valor.ToString("N2", PtBr)}.\nLíquido: R$ {liquido.ToString("N2", PtBr)}",
                "Conciliação manual", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Recarregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Conciliação manual", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void Desfazer()
    {
        // Works on the current row, not on the ticked boxes, so it undoes one receivable at a
        // time, under any filter that shows a positive id.
        var recId = _grid.CurrentRow?.Cells["RecId"].Value;
        if (recId == null || !int.TryParse(recId.ToString(), out var id) || id <= 0)
        { MessageBox.Show(this, "Selecione uma linha para desfazer.", "Desfazer", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Unlike the other actions, the delete permission is checked only after a valid row has
        // been found.
        if (!PermUi.PodeExcluir(this, "Movimentação Bancária")) return;
        RecebivelCartaoRepositorio.Desconciliar(id);
        Recarregar();
    }

    /// <summary>
    /// Puts the caption at (x, y) and the control 18 pixels lower, with a default height of 40.
    /// </summary>
    static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Used for the amount columns so the values line up on the right.
    /// </summary>
    static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };
}
