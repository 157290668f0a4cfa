/*
 * A WinForms control that lists bank movements in a grid, filtered by the chosen account and the
 * search text, with the current balance at the top and a totals strip in the footer. The
 * constructor builds the header, account strip, search bar, grid and footer, and wires the combo,
 * the Enter key and the buttons to Recarregar or to dialogs. Recarregar fetches movements and
 * totals from BancoRepositorio and fees from TaxaRecebimentoRepositorio, caches the movements in
 * _movs and rebuilds the rows and summary labels. Row actions read the hidden Id column and look
 * the movement up in _movs, and each successful insert, transfer or delete reloads the view.
 */
namespace QuaviVex.App.Telas.Financeiro;

using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

/// <summary>
/// Movimentação da conta bancária. Filtro por conta e pesquisa, saldo inicial, saldo atual e
/// totais de créditos/débitos/taxas. Lançamentos manuais (+Crédito / +Débito / Transferência),
/// detalhe e exclusão pela própria tela.
/// </summary>
public sealed class MovimentacaoBancariaView : UserControl
{
    /// <summary>
    /// Culture for every "N2" amount, so 1234.5 renders as "1.234,50" with a dot for thousands and
    /// a comma for decimals.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Mirrors the combo items shifted by one: combo index 0 is "Todas as contas" and index i maps
    /// to _contas[i - 1]. ContaSelId depends on this offset.
    /// </summary>
    private readonly List<ContaBancaria> _contas = new();
    private readonly TextBox _txtBusca;
    private readonly ComboArredondado _cboConta;
    private readonly DataGridView _grid;
    private readonly FlowLayoutPanel _resumoFlow;
    private readonly Label _saldoTopo;
    private readonly Label _saldoTopoRotulo;
    /// <summary>
    /// Last list loaded by Recarregar. MovSelecionado searches it by Id, so details show the data
    /// as of the last reload.
    /// </summary>
    private IReadOnlyList<MovimentoBancario> _movs = new List<MovimentoBancario>();

    public MovimentacaoBancariaView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.None };
        _cboConta = new ComboArredondado();
        _grid = new DataGridView();
        _resumoFlow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        // Saldo em evidência no topo, ao lado da conta
        _saldoTopo = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), BackColor = Color.Transparent };
        _saldoTopoRotulo = new Label { Text = "SALDO ATUAL", AutoSize = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = UiTheme.Sub, BackColor = Color.Transparent };

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabecalho 56px com titulo
        var cab = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        cab.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🏦", "Movimentação Bancária"));

        // Barra superior: conta + saldo + ações (estilo Padrão Arredondado)
        var strip = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var lblConta = new Label { Text = "Conta:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub,
            Location = new Point(24, 18), BackColor = Color.Transparent };
        // DropDownList lets the user pick only existing entries, which keeps the index-to-account
        // mapping in ContaSelId valid.
        _cboConta.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboConta.SetBounds(80, 8, 360, 36);
        // Changing the account reloads the grid and totals immediately, with no Buscar click
        // needed.
        _cboConta.Combo.SelectedIndexChanged += (_, _) => Recarregar();
        // Botões primeiro para descobrir a largura real (auto-size) depois ancorar à direita
        var btnContas = UiTheme.BotaoSecundario("Gerenciar Contas");
        var btnTransferir = UiTheme.BotaoSecundario("Transferir");
        btnContas.Click += (_, _) => AbrirCadastroContas();
        btnTransferir.Click += (_, _) => Transferir();
        strip.Controls.Add(lblConta);
        strip.Controls.Add(_cboConta);
        // Saldo: grande e em destaque
        _saldoTopoRotulo.Location = new Point(_cboConta.Right + 32, 9);
        _saldoTopo.Location = new Point(_cboConta.Right + 32, 23);
        strip.Controls.Add(_saldoTopoRotulo);
        strip.Controls.Add(_saldoTopo);
        strip.Controls.Add(btnContas);
        strip.Controls.Add(btnTransferir);
        // Right-aligns the buttons by hand: Transferir 24px from the right edge and Gerenciar
        // Contas 12px left of it. With a 1200px strip and a 110px button, Transferir lands at
        // x=1066. It runs on resize and once after construction, because AutoSize widths are only
        // known once the buttons are added.
        EventHandler posicionarStrip = (_, _) =>
        {
            btnTransferir.Location = new Point(strip.Width - 24 - btnTransferir.Width, 8);
            btnContas.Location = new Point(btnTransferir.Left - 12 - btnContas.Width, 8);
        };
        strip.Resize += posicionarStrip;

        // Barra de pesquisa com altura fixa e card arredondado, empilhada abaixo da barra da conta.
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda,
            BackColor = Color.White };
        _txtBusca.PlaceholderText = "Pesquisar por banco ou descrição...";
        // Enter in the search box triggers the same reload as the Buscar button.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        // Clears the theme's minimum size so the fixed 34px height fits centered inside the 46px
        // card.
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // Layout manual evita sobreposição entre textbox e botão Buscar.
        EventHandler posicionarBusca = (_, _) =>
        {
            // The card takes the bar width minus 48, and never less than 400. The textbox gets the
            // card width minus 160, with a floor of 200. The button is pinned 130px from the
            // card's right edge and is 110 wide. For a 1000px bar, the card is 952 wide, the text
            // box 792 and the button starts at x=822.
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            var cyBusca = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cyBusca - _txtBusca.Height / 2, Math.Max(200, caixaBusca.Width - 160), _txtBusca.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 130, cyBusca - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += posicionarBusca;
        // Runs once up front so the controls have bounds before the first Resize arrives.
        posicionarBusca(null, EventArgs.Empty);

        // Faixa de resumo e ações no rodapé
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 90, BackColor = Color.White };
        // One-pixel strip used as the footer's top border.
        bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnCrd = UiTheme.BotaoPrimario("+ Crédito", UiTheme.Acento);
        var btnDeb = UiTheme.BotaoSecundario("+ Débito");
        var btnDet = UiTheme.BotaoSecundario("Detalhes");
        var btnExc = UiTheme.BotaoSecundario("Excluir");
        // The type string is stored on the movement as is. Recarregar treats only "ENTRADA" as a
        // credit.
        btnCrd.Click += (_, _) => Lancar("ENTRADA");
        btnDeb.Click += (_, _) => Lancar("SAIDA");
        btnDet.Click += (_, _) => VerDetalheSelecionado();
        btnExc.Click += (_, _) => ExcluirSelecionado();
        // The summary row docks at the bottom of the footer, and the action buttons fill the
        // remaining space above it.
        var segRow = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.White };
        _resumoFlow.Location = new Point(20, 5);
        segRow.Controls.Add(_resumoFlow);
        var actions = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        actions.Controls.Add(UiTheme.BarraDireita(btnCrd, btnDeb, btnDet, btnExc));
        bottom.Controls.Add(segRow);
        bottom.Controls.Add(actions);

        var gridPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // ID real do lancamento, oculto -> o Recarregar reescreve as linhas e precisa disso para
        // localizar o movimento ao pedir o detalhe ou ao excluir.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Coluna("Data", "Data", 11));
        _grid.Columns.Add(Coluna("Banco", "Conta", 18));
        _grid.Columns.Add(Coluna("Tipo", "Tipo", 9));
        _grid.Columns.Add(Coluna("Descricao", "Descrição", 28));
        _grid.Columns.Add(Coluna("Origem", "Origem", 15));
        // Amounts are right-aligned so the decimal places line up.
        _grid.Columns.Add(ColDir("Valor", "Valor", 15));
        // RowIndex is -1 for the header row, so double-clicking a header never opens details.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalheSelecionado(); };
        gridPanel.Controls.Add(_grid);

        // Ordem: grid preenche o resto; as barras do topo e o rodapé são encaixados antes dele.
        Controls.Add(gridPanel);
        Controls.Add(barraBusca);
        Controls.Add(strip);
        Controls.Add(cab);
        Controls.Add(bottom);

        // Accounts load before the first reload so ContaSelId can resolve the selection. The strip
        // is positioned only after all its buttons exist.
        CarregarContas();
        posicionarStrip(null, EventArgs.Empty);
        Recarregar();
    }

    /// <summary>
    /// Rebuilds the account list and combo from the repository and restores the previous selection
    /// by position. If that index is out of range, or nothing was selected, it falls back to index
    /// 0 ("Todas as contas").
    /// </summary>
    private void CarregarContas()
    {
        var sel = _cboConta.SelectedIndex;
        _contas.Clear();
        _cboConta.Items.Clear();
        _cboConta.Items.Add("Todas as contas");
        foreach (var c in ContaBancariaRepositorio.Listar(false))
        {
            _contas.Add(c);
            _cboConta.Items.Add(c.Rotulo);
        }
        _cboConta.SelectedIndex = sel >= 0 && sel < _cboConta.Items.Count ? sel : 0;
    }

    /// <summary>
    /// Returns 0 for "Todas as contas", for no selection (-1) or for an index beyond the list.
    /// Otherwise it returns the Id of the account one slot back, so combo index 2 gives
    /// _contas[1].Id.
    /// </summary>
    private int ContaSelId => _cboConta.SelectedIndex <= 0 || _cboConta.SelectedIndex - 1 >= _contas.Count
        ? 0 : _contas[_cboConta.SelectedIndex - 1].Id;

    // Carrega a grade, o saldo anterior, o saldo atual e os totais de crédito/débito/taxas conforme conta+pesquisa.
    private void Recarregar()
    {
        // A single call returns the movements plus the opening balance, period credits, period
        // debits and current balance for the same account and search filter.
        var (movs, saldoAnterior, credPeriodo, debPeriodo, saldoAtual) =
            BancoRepositorio.Listar(ContaSelId, _txtBusca.Text, null, null, 500);
        _movs = movs;
        _grid.Rows.Clear();
        foreach (var m in movs)
        {
            // Only "ENTRADA" counts as a credit. Any other Tipo is shown as a debit, with a minus
            // sign and red text.
            var credito = m.Tipo == "ENTRADA";
            var idx = _grid.Rows.Add(m.Id, m.Data, m.Banco, credito ? "Crédito" : "Débito", m.Descricao,
                RotuloOrigem(m), (credito ? "+ R$ " : "− R$ ") + m.Valor.ToString("N2", PtBr));
            _grid.Rows[idx].Cells["Valor"].Style.ForeColor = credito ? UiTheme.Verde : UiTheme.Vermelho;
        }
        // Fees come from a separate repository. They use the account filter but not the search
        // text.
        var taxas = TaxaRecebimentoRepositorio.TotalTaxas(ContaSelId);
        // The sign is kept apart from the absolute value, so -250.5 shows "− R$ 250,50" in red.
        // Zero counts as non-negative and shows green.
        _saldoTopo.Text = (saldoAtual < 0 ? "− R$ " : "R$ ") + Math.Abs(saldoAtual).ToString("N2", PtBr);
        _saldoTopo.ForeColor = saldoAtual >= 0 ? UiTheme.Verde : UiTheme.Vermelho;
        // Layout is suspended so the six labels are added and measured in one pass.
        _resumoFlow.SuspendLayout();
        _resumoFlow.Controls.Clear();
        // Each segment is its own zero-margin label, so colored pieces run together as one line of
        // text.
        void Seg(string texto, Color cor) => _resumoFlow.Controls.Add(new Label { Text = texto, AutoSize = true,
            Font = UiTheme.Negrito, ForeColor = cor, BackColor = Color.Transparent, Margin = new Padding(0) });
        Seg("Saldo inicial: R$ " + saldoAnterior.ToString("N2", PtBr) + "     ·     Créditos: ", UiTheme.Sub);
        Seg("R$ " + credPeriodo.ToString("N2", PtBr), UiTheme.Verde);
        Seg("     ·     Débitos: ", UiTheme.Sub);
        Seg("R$ " + debPeriodo.ToString("N2", PtBr), UiTheme.Vermelho);
        Seg("     ·     Taxas: ", UiTheme.Sub);
        Seg("R$ " + taxas.ToString("N2", PtBr), UiTheme.Vermelho);
        _resumoFlow.ResumeLayout();
    }

    private void Lancar(string tipo)
    {
        // Permission is checked before anything else. If it is refused, the method returns without
        // opening the dialog.
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        if (_contas.Count == 0) { AvisarSemConta(); return; }
        // The dialog gets the movement type, the loaded accounts and the current filter account,
        // which is 0 when "all" is selected.
        using var dlg = new MovimentoBancarioDialog(tipo, _contas, ContaSelId);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Origem "MANUAL" makes RotuloOrigem show these entries as "Manual".
        BancoRepositorio.Registrar(new MovimentoBancario
        {
            Data = dlg.Data, Banco = dlg.ContaNome, Tipo = tipo, Descricao = dlg.Descricao,
            Valor = dlg.Valor, ContaId = dlg.ContaId, Origem = "MANUAL",
        });
        Recarregar();
    }

    private void Transferir()
    {
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        // A transfer needs a source and a different destination, so fewer than two accounts stops
        // here.
        if (_contas.Count < 2)
        {
            MessageBox.Show(this, "Cadastre pelo menos duas contas bancárias para transferir.", "Transferência",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new TransferenciaBancariaDialog(_contas);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Repository errors appear as a warning with their message, and the grid is not reloaded
        // in that case.
        try
        {
            BancoRepositorio.Transferir(dlg.DeContaId, dlg.ParaContaId, dlg.Valor, dlg.Data, dlg.Descricao);
            Recarregar();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Transferência", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // Exclui o lancamento selecionado (confirma). Em uma transferencia, remove os dois lancamentos juntos.
    private void ExcluirSelecionado()
    {
        // With no current row or empty Id, the method returns before the permission check, so the
        // user sees no prompt.
        var cell = _grid.CurrentRow?.Cells["Id"].Value;
        if (cell == null) return;
        if (!PermUi.PodeExcluir(this, "Movimentação Bancária")) return;
        var id = Convert.ToInt32(cell);
        // Conciliado não dá pra excluir solto (ficaria inconsistente) — a razão vem do próprio Core.
        var motivo = BancoRepositorio.MotivoNaoExcluir(id);
        if (motivo != null)
        {
            MessageBox.Show(this, motivo, "Excluir lançamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Re-reads the movement from _movs only to check Origem. If it is not found, no extra
        // conciliation warning is added.
        var ex = MovSelecionado();
        var aviso = string.Equals(ex?.Origem, "CONCILIACAO", StringComparison.OrdinalIgnoreCase)
            ? "\n\nÉ um depósito de cartão conciliado: as vendas dele voltam para \"a conciliar\"." : "";
        // The default button is No (Button2), so pressing Enter does not delete.
        if (MessageBox.Show(this, "Excluir este lançamento?\n(Se for uma transferência, os dois lados serão removidos.)" + aviso,
            "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Only InvalidOperationException is caught and shown. Other exceptions are not handled
        // here.
        try { BancoRepositorio.Excluir(id); }
        catch (InvalidOperationException ex2)
        { MessageBox.Show(this, ex2.Message, "Excluir lançamento", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Recarregar();
    }

    // Rotula de onde o lançamento veio. Tolera linha antiga sem Origem (sai "Manual").
    private static string RotuloOrigem(MovimentoBancario m)
    {
        // A positive RefTransferencia takes priority over Origem, so both legs of a transfer read
        // "Transferência".
        if (m.RefTransferencia > 0) return "Transferência";
        // Origem is normalized first: null becomes "", then it is trimmed and upper-cased, so "
        // contas a receber " maps to "Recebimento".
        return (m.Origem ?? "").Trim().ToUpperInvariant() switch
        {
            "" or "MANUAL" => "Manual",
            "CONTAS A RECEBER" => "Recebimento",
            "CONTAS A PAGAR" => "Pagamento",
            "TRANSFERENCIA" => "Transferência",
            // CONCILIACAO (depósito de cartão) e os demais ecoam o valor cru
            _ => m.Origem,
        };
    }

    /// <summary>
    /// Returns null when no row is current or the Id is no longer in _movs.
    /// </summary>
    private MovimentoBancario? MovSelecionado()
    {
        var cell = _grid.CurrentRow?.Cells["Id"].Value;
        if (cell == null) return null;
        var id = Convert.ToInt32(cell);
        return _movs.FirstOrDefault(m => m.Id == id);
    }

    // Abre a tela de detalhe com os campos completos do lancamento pra visualizar sem alterar.
    private void VerDetalheSelecionado()
    {
        var mov = MovSelecionado();
        if (mov == null)
        {
            MessageBox.Show(this, "Selecione um lançamento.", "Detalhes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new MovimentoBancarioDetalheDialog(mov);
        // The dialog is owned by the parent form, so it stays above it.
        dlg.ShowDialog(FindForm());
    }

    private void AbrirCadastroContas()
    {
        // Modal window hosting the accounts screen. Once it closes, accounts and movements reload
        // so the combo and totals pick up any changes.
        using var janela = new Form { Text = "Contas Bancárias", StartPosition = FormStartPosition.CenterParent, Size = new Size(980, 620), BackColor = UiTheme.Fundo, Owner = FindForm(), ShowInTaskbar = false };
        janela.Controls.Add(new ContasBancariasView());
        janela.ShowDialog(this);
        CarregarContas();
        Recarregar();
    }

    // Sem conta cadastrada não tem onde lançar o movimento.
    private void AvisarSemConta() => MessageBox.Show(this, "Cadastre uma conta bancária primeiro (botão \"Gerenciar Contas\").", "Movimentação Bancária", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// With the grid in Fill mode, FillWeight is relative: the visible weights total 96, so
    /// Descrição (28) gets about 29% of the width.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };
}
