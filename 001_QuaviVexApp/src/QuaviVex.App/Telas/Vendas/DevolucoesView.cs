/*
 * A WinForms control for registering returns against past sales. It switches, by toggling Visible,
 * between a list panel of recorded returns and an editor panel. AbrirEditorNova resets the editor
 * and queues SelecionarVenda, which stores the chosen sale in _venda and fills _gridItens with
 * each product's still-returnable quantity. Edits to the "Devolver" cells go through
 * RecalcularLinha, which caps the quantity and refreshes the line value and the total. Registrar
 * reads the grid back into DevolucaoItem rows and hands them to DevolucaoRepositorio. Grid cells
 * hold pt-BR formatted strings, and Dec parses them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

public sealed class DevolucoesView : UserControl
{
    private readonly Panel _pnlLista, _pnlEdit;
    private readonly DataGridView _gridLista, _gridItens;
    private readonly CaixaArredondada _txtVenda, _txtCliente, _txtTelefone, _txtMotivo;
    private readonly Label _lblTelefone, _lblTotal;
    private readonly ComboArredondado _cboDepDev;
    /// <summary>
    /// Deposit ids and names, kept in the same order as the combo items so a combo index maps
    /// straight to an id; filled in MontarEditor.
    /// </summary>
    private readonly List<(int Id, string Nome)> _depsDev = new();
    /// <summary>
    /// Null until a sale is picked; Registrar refuses to run while it is null, and anonymity is
    /// judged from its ClienteId.
    /// </summary>
    private Venda? _venda;
    /// <summary>
    /// Assigned in MontarEditor (called from the constructor), so the null-forgiving initializer is
    /// never observed.
    /// </summary>
    private Button _btnRegistrar = null!;

    /// <summary>
    /// Returns 0 when nothing is selected or the combo was never filled. With only one active
    /// deposit the combo stays empty, SelectedIndex is -1, and the result is 0.
    /// </summary>
    private int DepDevSel() {
        var i = _cboDepDev.SelectedIndex;
        return (i >= 0 && i < _depsDev.Count) ? _depsDev[i].Id : 0;
    }

    public DevolucoesView()
    {
        // The controls are created before MontarLista and MontarEditor because those methods only
        // configure and place them. The title is added last so it docks first at the top, and the
        // two Fill panels share the remaining space.
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        var titulo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        titulo.Controls.Add(UiTheme.CabecalhoTitulo("saidas", "↩️", "Devolução de Venda"));
        _pnlLista = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _pnlEdit = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Visible = false };
        _gridLista = new DataGridView(); _gridItens = new DataGridView();
        _txtVenda = new CaixaArredondada(); _txtCliente = new CaixaArredondada(); _txtTelefone = new CaixaArredondada();
        // Placed at x=700 to sit above _txtTelefone; it is shown only for sales without a
        // registered customer.
        _lblTelefone = new Label { Text = "Telefone", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(700, 0), Visible = false };
        _txtMotivo = new CaixaArredondada(); _cboDepDev = new ComboArredondado(); _lblTotal = new Label();
        MontarLista(); MontarEditor();
        Controls.Add(_pnlEdit); Controls.Add(_pnlLista); Controls.Add(titulo);
        RecarregarLista();
    }

    // ===================== LISTA =====================
    private void MontarLista()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 8) };
        var btn = UiTheme.BotaoPrimario("+ Nova devolução"); btn.Height = 36; btn.Width = 175;
        var btnImp = UiTheme.BotaoSecundario("Imprimir crédito"); btnImp.Height = 36; btnImp.Width = 150;
        var btnExc = UiTheme.BotaoSecundario("Excluir (estornar)"); btnExc.Height = 36; btnExc.Width = 160;
        btn.Click += (_, _) => AbrirEditorNova();
        btnImp.Click += (_, _) => ImprimirSelecionada();
        btnExc.Click += (_, _) => ExcluirLista();
        bar.Controls.AddRange(new Control[] { btn, btnImp, btnExc });
        // Lays the buttons out left to right with a 14 px gap: x = 24, then 24+175+14 = 213, then
        // 213+150+14 = 377.
        int x = 24; foreach (var b in new Button[] { btn, btnImp, btnExc }) { b.Location = new Point(x, 10); x += b.Width + 14; }

        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 16) };
        _gridLista.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_gridLista);
        _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridLista.AllowUserToAddRows = false; _gridLista.RowHeadersVisible = false; _gridLista.ReadOnly = true; _gridLista.MultiSelect = false;
        // The hidden Id column is what SelId reads to find the selected return.
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 20 });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Venda", HeaderText = "Venda", FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", FillWeight = 40 });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor", HeaderText = "Valor", FillWeight = 16, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _gridLista.Columns.Add(new DataGridViewTextBoxColumn { Name = "Motivo", HeaderText = "Motivo", FillWeight = 30 });
        grid.Controls.Add(_gridLista);

        _pnlLista.Controls.Add(grid); _pnlLista.Controls.Add(bar);
    }
    /// <summary>
    /// Yields null when there is no current row or its Id cell does not parse as an int.
    /// </summary>
    private int? SelId() { var r = _gridLista.CurrentRow; return r != null && int.TryParse(r.Cells["Id"].Value?.ToString(), out var i) ? i : null; }

    private void RecarregarLista()
    {
        _gridLista.Rows.Clear();
        // A VendaNumero of zero or less is shown as a dash; the value uses pt-BR grouping, e.g.
        // "R$ 1.234,50".
        foreach (var d in DevolucaoRepositorio.Listar())
            _gridLista.Rows.Add(d.Id, d.Data, d.VendaNumero > 0 ? "nº " + d.VendaNumero : "—", d.ClienteNome, "R$ " + d.ValorTotal.ToString("N2", Br), d.Motivo);
    }

    // Exclui a devolução selecionada na lista (estorna estoque e crédito).
    private void ExcluirLista()
    {
        // An id of 0 is treated the same as no selection.
        if (SelId() is not { } id || id == 0) return;
        // The permission check comes before the confirmation prompt, so a user without rights
        // never sees it.
        if (!PermUi.PodeExcluir(this, "Faturamento")) return;
        if (MessageBox.Show(this, "Excluir esta devolução? O estoque devolvido será retirado e o crédito em aberto removido.",
            "Devolução", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        DevolucaoRepositorio.Excluir(id);
        RecarregarLista();
    }

    // Reimprime o comprovante de crédito da devolução selecionada.
    private void ImprimirSelecionada()
    {
        if (SelId() is not { } id || id == 0) return;
        // Obter may return null, in which case nothing is printed; the items are fetched
        // separately by the same id.
        var d = DevolucaoRepositorio.Obter(id);
        if (d == null) return;
        ComprovanteCreditoImpressao.MostrarComEscolha(this, d, DevolucaoRepositorio.Itens(id));
    }

    // ===================== EDITOR =====================
    private void MontarEditor()
    {
        // The 140 px header holds the sale row (60 px, docked top) and the reason/deposit row (56
        // px, docked bottom).
        var head = new Panel { Dock = DockStyle.Top, Height = 140, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 8) };
        // Linha da venda de origem
        var vendaRow = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo };
        var btnBuscar = UiTheme.BotaoPrimario("Selecionar venda…"); btnBuscar.Height = 34; btnBuscar.Width = 170; btnBuscar.Location = new Point(0, 20);
        btnBuscar.Click += (_, _) => SelecionarVenda();
        // Labels from Rot sit at y=0 above fields at y=20. Sale and customer are read-only here;
        // SelecionarVenda unlocks the customer name only for anonymous sales.
        var lv = Rot("Venda", 184); _txtVenda.SetBounds(184, 20, 150, 34); _txtVenda.Campo.ReadOnly = true;
        var lc = Rot("Cliente", 348); _txtCliente.SetBounds(348, 20, 340, 34); _txtCliente.Campo.ReadOnly = true;
        _txtTelefone.SetBounds(700, 20, 160, 34); _lblTelefone.Visible = _txtTelefone.Visible = false;
        vendaRow.Controls.AddRange(new Control[] { btnBuscar, lv, _txtVenda, lc, _txtCliente, _lblTelefone, _txtTelefone });

        // Motivo + depósito de retorno
        var motivoRow = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTheme.Fundo };
        var lm = Rot("Motivo da devolução", 0); _txtMotivo.SetBounds(0, 20, 500, 34);
        motivoRow.Controls.AddRange(new Control[] { lm, _txtMotivo });
        // The deposit combo is added only when there is more than one active deposit; otherwise
        // DepDevSel returns 0.
        _depsDev.Clear();
        foreach (var d in DepositoRepositorio.Listar(somenteAtivos: true)) _depsDev.Add((d.Id, d.Nome));
        if (_depsDev.Count > 1)
        {
            var ld = Rot("Depósito (retorno)", 520);
            _cboDepDev.Combo.DropDownStyle = ComboBoxStyle.DropDownList; _cboDepDev.SetBounds(520, 20, 300, 34);
            _cboDepDev.Items.Clear();
            foreach (var d in _depsDev) _cboDepDev.Items.Add(d.Nome);
            // Preselects the first deposit so a valid id is always sent once the combo exists.
            _cboDepDev.SelectedIndex = 0;
            motivoRow.Controls.AddRange(new Control[] { ld, _cboDepDev });
        }
        head.Controls.Add(motivoRow); head.Controls.Add(vendaRow);

        // Grade de itens
        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _gridItens.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_gridItens);
        _gridItens.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridItens.AllowUserToAddRows = false; _gridItens.RowHeadersVisible = false; _gridItens.MultiSelect = false;
        // Typing starts an edit directly. "Devolver" is the only visible column not marked
        // ReadOnly, so it is the only one the user can change.
        _gridItens.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProdutoId", Visible = false });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "VariacaoId", Visible = false });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 12, ReadOnly = true });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", FillWeight = 40, ReadOnly = true });
        // Despite its name, this column holds the quantity still available to return, not the
        // quantity sold; RecalcularLinha caps "Devolver" against it.
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vendida", HeaderText = "Disponível", FillWeight = 12, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = UiTheme.Sub } });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "Devolver", HeaderText = "Devolver", FillWeight = 12,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Color.FromArgb(255, 252, 235) } });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "VlrUnit", HeaderText = "Vlr Unit", FillWeight = 12, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _gridItens.Columns.Add(new DataGridViewTextBoxColumn { Name = "VlrDev", HeaderText = "Vlr Devolução", FillWeight = 14, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        // Each finished cell edit re-validates that row and refreshes the footer total.
        _gridItens.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) RecalcularLinha(_gridItens.Rows[e.RowIndex]); };
        _gridItens.EditingControlShowing += (_, e) =>
        {
            // Detaching before attaching keeps SoNumero from being subscribed twice when the grid
            // reuses its editing TextBox.
            if (e.Control is TextBox tb) { tb.KeyPress -= SoNumero; tb.KeyPress += SoNumero; }
        };
        // Enter na coluna "Devolver" de um item desce e foca a mesma coluna do próximo.
        _gridItens.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            var cur = _gridItens.CurrentCell;
            if (cur == null || _gridItens.Columns[cur.ColumnIndex].Name != "Devolver") return;
            // Committing first raises CellEndEdit, so the row is recalculated before focus moves.
            _gridItens.EndEdit();
            int prox = cur.RowIndex + 1;
            // On the last row the value is only committed and focus stays put.
            if (prox < _gridItens.Rows.Count) FocarDevolver(prox);
            // Suppressing the key stops the grid's default Enter handling, which would move down
            // without opening the editor.
            e.Handled = e.SuppressKeyPress = true;
        };

        grid.Controls.Add(_gridItens);

        // Rodapé
        var foot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Cartao };
        // A 1 px panel drawn as the footer's top border.
        foot.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotal.AutoSize = true; _lblTotal.Font = new Font("Segoe UI Semibold", 12F); _lblTotal.ForeColor = UiTheme.Texto; _lblTotal.Location = new Point(24, 20);
        _btnRegistrar = UiTheme.BotaoPrimario("Registrar devolução", UiTheme.Acento); _btnRegistrar.Width = 210;
        var btnVoltar = UiTheme.BotaoSecundario("Voltar");
        _btnRegistrar.Click += (_, _) => Registrar();
        // Returns to the list without saving; editor contents are cleared next time by
        // AbrirEditorNova.
        btnVoltar.Click += (_, _) => { _pnlEdit.Visible = false; _pnlLista.Visible = true; RecarregarLista(); };
        foot.Controls.Add(UiTheme.BarraDireita(_btnRegistrar, btnVoltar));
        foot.Controls.Add(_lblTotal);

        _pnlEdit.Controls.Add(grid); _pnlEdit.Controls.Add(foot); _pnlEdit.Controls.Add(head);
    }

    private Label Rot(string t, int x) => new() { Text = t, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(x, 0) };

    /// <summary>
    /// Clears every editor field and the previous sale, switches panels, and then defers the sale
    /// picker. The deferral lets the click handler finish and the editor panel show before the
    /// modal selector opens.
    /// </summary>
    private void AbrirEditorNova()
    {
        _venda = null;
        _txtVenda.Text = ""; _txtCliente.Text = ""; _txtMotivo.Text = "";
        _txtCliente.Campo.ReadOnly = true; _txtTelefone.Text = "";
        _lblTelefone.Visible = _txtTelefone.Visible = false;
        _gridItens.Rows.Clear();
        _lblTotal.Text = "Total da devolução: R$ 0,00";
        _pnlLista.Visible = false; _pnlEdit.Visible = true;
        BeginInvoke(new Action(SelecionarVenda));   // já vai escolher a venda
    }

    // Escolhe a venda de origem e já carrega os itens (com saldo ainda devolvível).
    private void SelecionarVenda()
    {
        var v = EscolherVenda();
        if (v == null) return;
        _venda = v;
        _txtVenda.Text = "nº " + v.Numero;
        // A ClienteId of zero or less marks a walk-in sale. Its customer name becomes editable and
        // the phone field appears so the credit can be tied to someone.
        bool anonimo = v.ClienteId <= 0;
        _txtCliente.Campo.ReadOnly = !anonimo;
        _lblTelefone.Visible = _txtTelefone.Visible = anonimo;
        if (anonimo) { _txtCliente.Text = ""; _txtCliente.Campo.PlaceholderText = "Nome do cliente (p/ o crédito)"; _txtTelefone.Text = ""; _txtTelefone.Campo.PlaceholderText = "(opcional)"; }
        else _txtCliente.Text = v.ClienteNome;

        _gridItens.Rows.Clear();
        // Quantities already returned for this sale, keyed by (product id, variation id).
        var jaDev = DevolucaoRepositorio.DevolvidoPorVenda(v.Id);
        // Only product lines ("P") that have a positive product reference are offered for return.
        foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P" && i.RefId > 0))
        {
            // Example: 5 sold and 2 already returned gives 3 remaining; if all 5 were returned,
            // the line is skipped.
            var restante = it.Quantidade - (jaDev.TryGetValue((it.RefId, it.VariacaoId), out var d) ? d : 0m);
            if (restante <= 0) continue;   // tudo já devolvido
            var desc = string.IsNullOrWhiteSpace(it.VariacaoDescricao) ? it.Descricao : it.Descricao + " — " + it.VariacaoDescricao;
            // "Devolver" starts empty, so the AtualizarVlrDev call leaves "Vlr Devolução" blank.
            int ri = _gridItens.Rows.Add(it.RefId, it.VariacaoId, it.Codigo, desc, restante.ToString("N2", Br), "", it.ValorUnitario.ToString("N2", Br), "");
            AtualizarVlrDev(_gridItens.Rows[ri]);
        }
        AtualizarTotal();
        // When every line is already fully returned, the grid stays empty and the user is told
        // why.
        if (_gridItens.Rows.Count == 0)
        {
            MessageBox.Show(this, $"A venda nº {v.Numero} já foi totalmente devolvida — não há itens disponíveis para devolver.",
                "Devolução", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Deferred so the grid is laid out and visible before focus and edit mode are applied.
        BeginInvoke(new Action(() => FocarDevolver(0)));   // já pode digitar a quantidade a devolver do 1º item
    }

    // Seleciona a linha e abre a edição da coluna "Devolver".
    private void FocarDevolver(int row)
    {
        // Out-of-range indices are ignored; this also covers Enter on a grid with no rows.
        if (row < 0 || row >= _gridItens.Rows.Count) return;
        _gridItens.ClearSelection();
        _gridItens.Rows[row].Selected = true;
        // If the cell cannot become current, the method stops without trying to focus or edit.
        try { _gridItens.CurrentCell = _gridItens.Rows[row].Cells["Devolver"]; }
        catch { return; }
        if (!_gridItens.Focused) _gridItens.Focus();
        _gridItens.BeginEdit(true);
        // Selecting the existing text lets a typed number replace it.
        if (_gridItens.EditingControl is TextBox tb) tb.SelectAll();
    }

    /// <summary>
    /// Caps the typed quantity at the available amount and rewrites the cell when it does. Example:
    /// available "3,00", typed "5" → qtd 3 and the cell becomes "3,00".
    /// </summary>
    private void RecalcularLinha(DataGridViewRow r)
    {
        decimal disp = Dec(r.Cells["Vendida"].Value?.ToString());
        decimal qtd = Dec(r.Cells["Devolver"].Value?.ToString());
        if (qtd < 0) qtd = 0;
        if (qtd > disp) { qtd = disp; r.Cells["Devolver"].Value = qtd.ToString("N2", Br); }
        AtualizarVlrDev(r);
        AtualizarTotal();
    }

    private void AtualizarVlrDev(DataGridViewRow r)
    {
        // Reads the cell text again, so it reflects any value RecalcularLinha just rewrote.
        decimal qtd = Dec(r.Cells["Devolver"].Value?.ToString());
        decimal vu = Dec(r.Cells["VlrUnit"].Value?.ToString());
        // Example: quantity 3 × unit 12,50 → "R$ 37,50"; a zero quantity leaves the cell blank.
        r.Cells["VlrDev"].Value = qtd > 0 ? "R$ " + (qtd * vu).ToString("N2", Br) : "";
    }

    private void AtualizarTotal()
    {
        decimal t = 0;
        // Sums unrounded quantity × unit over every row; empty or unparsable cells count as 0.
        foreach (DataGridViewRow r in _gridItens.Rows)
            t += Dec(r.Cells["Devolver"].Value?.ToString()) * Dec(r.Cells["VlrUnit"].Value?.ToString());
        _lblTotal.Text = "Total da devolução: R$ " + t.ToString("N2", Br);
    }

    private void Registrar()
    {
        if (_venda == null) { MessageBox.Show(this, "Selecione a venda de origem.", "Devolução", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!PermUi.PodeInserir(this, "Faturamento")) return;
        // Commits a value still being typed so the loop below sees it; this also triggers the
        // capping in RecalcularLinha.
        if (_gridItens.IsCurrentCellInEditMode) _gridItens.EndEdit();

        var itens = new List<DevolucaoItem>();
        foreach (DataGridViewRow r in _gridItens.Rows)
        {
            decimal qtd = Dec(r.Cells["Devolver"].Value?.ToString());
            // Lines left empty or at zero are not part of the return.
            if (qtd <= 0) continue;
            decimal vu = Dec(r.Cells["VlrUnit"].Value?.ToString());
            itens.Add(new DevolucaoItem
            {
                ProdutoId = Int(r, "ProdutoId"), VariacaoId = Int(r, "VariacaoId"),
                Codigo = r.Cells["Codigo"].Value?.ToString() ?? "", Descricao = r.Cells["Produto"].Value?.ToString() ?? "",
                Quantidade = qtd, ValorUnitario = vu, ValorTotal = Math.Round(qtd * vu, 2),
            });
        }
        // At least one line with a positive quantity is required.
        if (itens.Count == 0) { MessageBox.Show(this, "Informe a quantidade a devolver em ao menos um item.", "Devolução", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // The total is the sum of per-line values rounded to cents, which can differ slightly from
        // the unrounded footer figure.
        decimal total = itens.Sum(i => i.ValorTotal);
        if (MessageBox.Show(this, $"Registrar a devolução de {itens.Count} item(ns) — R$ {total.ToString("N2", Br)}?\n\n" +
            "• O estoque devolvido volta ao saldo (com histórico).\n• É gerado um crédito ao cliente em Contas a Pagar.",
            "Confirmar devolução", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        bool anonimo = _venda.ClienteId <= 0;
        // An anonymous sale with a blank name is recorded as "Consumidor"; otherwise the sale's
        // own customer name is used.
        string nome = anonimo
            ? (string.IsNullOrWhiteSpace(_txtCliente.Text) ? "Consumidor" : _txtCliente.Text.Trim()) : _venda.ClienteNome;
        var dev = new Devolucao
        {
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            VendaOrigemId = _venda.Id, VendaTipo = _venda.Tipo, VendaNumero = _venda.Numero,
            ClienteId = _venda.ClienteId, ClienteNome = nome,
            // Telefone só é guardado quando a venda foi de consumidor (anônima).
            Telefone = anonimo ? _txtTelefone.Text.Trim() : "",
            Motivo = _txtMotivo.Text.Trim(), Usuario = Sessao.Usuario,
            DepositoId = DepDevSel(),
        };
        // The receipt offered afterwards is built from these same in-memory dev and itens objects.
        DevolucaoRepositorio.Registrar(dev, itens);
        if (MessageBox.Show(this, "Devolução registrada. Estoque devolvido e crédito de R$ " + total.ToString("N2", Br) + " gerado em Contas a Pagar.\n\nImprimir o comprovante de crédito para o cliente?",
            "Devolução", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ComprovanteCreditoImpressao.MostrarComEscolha(this, dev, itens);
        // Goes back to the list and reloads it so the new return appears.
        _pnlEdit.Visible = false; _pnlLista.Visible = true; RecarregarLista();
    }

    // ===================== AUXILIARES =====================
    private Venda? EscolherVenda() => SeletorVenda.Escolher(this, "FATURAMENTO", apenasComSaldoDevolucao: true);

    /// <summary>
    /// Used for all formatting and parsing, so comma is the decimal mark and dot groups thousands.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Returns 0 when the cell is empty or not an integer.
    /// </summary>
    private static int Int(DataGridViewRow r, string col) => int.TryParse(r.Cells[col].Value?.ToString(), out var i) ? i : 0;
    /// <summary>
    /// With no comma present, dots are read as decimal marks ("2.5" → 2,5). When a comma is
    /// present, dots stay as group separators ("1.234,50" → 1234.50). Null or unparsable text gives
    /// 0.
    /// </summary>
    private static decimal Dec(string? s)
    {
        var t = s ?? "";
        if (!t.Contains(',')) t = t.Replace('.', ',');
        return decimal.TryParse(t, NumberStyles.Any, Br, out var d) ? d : 0;
    }
    /// <summary>
    /// Lets through control keys (such as Backspace), digits, comma and dot; any other key,
    /// including '-', is swallowed, so negative quantities cannot be typed.
    /// </summary>
    private static void SoNumero(object? sender, KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.') e.Handled = true;
    }
}
