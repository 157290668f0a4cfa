/*
 * A WinForms screen for registering recurring monthly bills and turning them into payable titles,
 * with a list panel and an editor panel that share the same space and swap visibility. The
 * constructor builds both panels and then fills the grid from ContaRecorrenteRepositorio. From the
 * list, the selected row's hidden Id opens the editor or drives a delete, and "Gerar agora" asks
 * the repository to create titles and reports how many it made. The editor keeps the record being
 * edited in _id. On save it parses the text fields leniently into a ContaRecorrente, then returns
 * to the list and reloads it.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Contas Recorrentes (contas que se repetem todo mês) — cadastro + geração de títulos
/// no Contas a Pagar. Fica na área de Contas a Pagar. Padrão QuaviVex UI.
/// </summary>
public sealed class ContasRecorrentesView : UserControl
{
    /// <summary>
    /// Every permission check on this screen uses this module name, so recurring bills follow the
    /// same access rules as the payable screen.
    /// </summary>
    private const string Modulo = "Contas a Pagar"; // mesma tela de Contas a Pagar

    /// <summary>
    /// Both panels fill the same area; which one shows is decided only by their Visible flags,
    /// which AbrirEditor, Salvar and the Voltar button flip together.
    /// </summary>
    private readonly Panel _pnlLista, _pnlEdit;
    private readonly DataGridView _grid;

    // ---------- editor ----------
    private int _id;
    private readonly CaixaArredondada _txtDescricao, _txtFornecedor, _txtCategoria, _txtValor,
        _txtDia, _txtProximo, _txtFim, _txtAntecedencia;
    private readonly CheckBox _chAtivo;
    private readonly CaixaArredondada _txtObs;

    public ContasRecorrentesView()
    {
        _pnlLista = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _pnlEdit  = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Visible = false };
        _grid     = new DataGridView();

        _txtDescricao = new CaixaArredondada(false);
        _txtFornecedor = new CaixaArredondada(false);
        _txtCategoria = new CaixaArredondada(false);
        _txtValor = new CaixaArredondada(false);
        _txtDia = new CaixaArredondada(false);
        _txtProximo = new CaixaArredondada(false);
        _txtFim = new CaixaArredondada(false);
        _txtAntecedencia = new CaixaArredondada(false);
        _chAtivo = UiTheme.Checkbox("Ativa");
        _txtObs = new CaixaArredondada(true);

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🔁", "Contas Recorrentes"));

        MontarLista();
        MontarEditor();

        // WinForms docks controls in reverse order of addition, so the header added last claims
        // the top strip first and the two fill panels overlap in what remains.
        Controls.Add(_pnlEdit);
        Controls.Add(_pnlLista);
        Controls.Add(header);
        // Load the grid once at construction; after that it is reloaded after every generate,
        // delete, save or return from the editor.
        Recarregar();
    }

    // ========================================================================
    //  LISTA
    // ========================================================================
    private void MontarLista()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 8) };

        var btnNova = UiTheme.BotaoPrimario("+ Nova conta", null);
        btnNova.Height = 36; btnNova.Width = 150;
        var btnGerarAgora = UiTheme.BotaoSecundario("Gerar agora"); btnGerarAgora.Height = 36; btnGerarAgora.Width = 140;
        var btnEditar = UiTheme.BotaoSecundario("Editar"); btnEditar.Height = 36; btnEditar.Width = 110;
        var btnExcluir = UiTheme.BotaoSecundario("Excluir"); btnExcluir.Height = 36; btnExcluir.Width = 110;

        btnNova.Click += (_, _) => AbrirEditor(0);
        btnGerarAgora.Click += (_, _) => GerarAgora();
        btnEditar.Click += (_, _) => { if (SelId() is int id) AbrirEditor(id); };
        btnExcluir.Click += (_, _) => ExcluirSel();
        bar.Controls.AddRange(new Control[] { btnNova, btnGerarAgora, btnEditar, btnExcluir });
        // Buttons are laid out left to right with a 14-pixel gap: x = 24, 188, 342 and 466 for the
        // widths 150, 140, 110 and 110.
        int bx = 24; foreach (var b in new[] { btnNova, btnGerarAgora, btnEditar, btnExcluir }) { b.Location = new Point(bx, 10); bx += b.Width + 14; }

        var pnlGrid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 16) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.ReadOnly = true; _grid.MultiSelect = false;
        // The hidden Id column must stay first because Recarregar adds row values by position and
        // SelId reads this cell by name.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao",  HeaderText = "Descrição", FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fornecedor", HeaderText = "Fornecedor", FillWeight = 24 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Categoria",  HeaderText = "Categoria",  FillWeight = 16 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor",      HeaderText = "Valor",      FillWeight = 12, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Dia",        HeaderText = "Dia",        FillWeight = 7,  DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Proximo",    HeaderText = "Próx. venc.",FillWeight = 14, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativo",      HeaderText = "Ativa",      FillWeight = 8,  DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        // RowIndex >= 0 ignores double-clicks on the column header.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && SelId() is int id) AbrirEditor(id); };

        pnlGrid.Controls.Add(_grid);
        _pnlLista.Controls.Add(pnlGrid);
        // The bar is added after the grid panel so it docks to the top first and the grid fills
        // the rest.
        _pnlLista.Controls.Add(bar);
    }

    /// <summary>
    /// Returns null when no row is current or the Id cell does not parse, so callers treat both
    /// cases as "nothing selected".
    /// </summary>
    private int? SelId()
    {
        if (_grid.CurrentRow is null) return null;
        return int.TryParse(_grid.CurrentRow.Cells["Id"].Value?.ToString(), out var id) ? id : null;
    }

    private void Recarregar()
    {
        _grid.Rows.Clear();
        foreach (var c in ContaRecorrenteRepositorio.Listar(false))
        {
            // Values follow the column order exactly; the value is shown with a "R$ " prefix and
            // pt-BR grouping, for example 1234.5 becomes "R$ 1.234,50".
            int r = _grid.Rows.Add(
                c.Id, c.Descricao, c.PessoaNome, c.Categoria,
                "R$ " + c.Valor.ToString("N2", PtBr), c.DiaVencimento, c.ProximoVencimento,
                c.Ativo ? "Sim" : "Não");
            // Inactive accounts stay listed but are drawn in the muted text color.
            if (!c.Ativo) _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
    }

    private void GerarAgora()
    {
        // Generation creates new titles, so it is gated by the insert permission.
        if (!PermUi.PodeInserir(this, Modulo)) return;
        try
        {
            // The return value is the number of titles created and picks which message is shown;
            // any exception is reported as a warning instead of escaping the click handler.
            int n = ContaRecorrenteRepositorio.Gerar();
            Recarregar();
            MessageBox.Show(this, n > 0
                ? $"{n} título(s) gerado(s) em Contas a Pagar a partir das contas recorrentes."
                : "Nenhum título novo a gerar agora — tudo em dia.",
                "Contas Recorrentes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        { MessageBox.Show(this, $"Não foi possível gerar agora.\n\n{ex.Message}", "Contas Recorrentes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ExcluirSel()
    {
        // Checks run in order: a selection, then the delete permission, then the user's
        // confirmation; only the recurring rule is removed.
        if (SelId() is not int id) return;
        if (!PermUi.PodeExcluir(this, Modulo)) return;
        if (MessageBox.Show(this, "Excluir esta conta recorrente?\n\nOs títulos já gerados NÃO são afetados — só para de gerar novos.",
                "Contas Recorrentes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ContaRecorrenteRepositorio.Excluir(id);
        Recarregar();
    }

    // ========================================================================
    //  EDITOR
    // ========================================================================
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Fields use absolute positions: each label sits at its row's y and its box 18 pixels lower,
    /// with rows at 8, 70 and 132, a 62-pixel pitch.
    /// </summary>
    private void MontarEditor()
    {
        var pnlForm = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 8) };

        Campo(pnlForm, "Descrição",                _txtDescricao,    0,   8, 420);
        Campo(pnlForm, "Fornecedor / credor",      _txtFornecedor,   436, 8, 360);

        Campo(pnlForm, "Categoria",                _txtCategoria,    0,   70, 260);
        Campo(pnlForm, "Valor (R$)",               _txtValor,        276, 70, 150);
        Campo(pnlForm, "Dia do vencimento (1–31)", _txtDia,          442, 70, 180);

        Campo(pnlForm, "Primeiro / próximo vencimento", _txtProximo, 0,   132, 260);
        _txtProximo.Campo.PlaceholderText = "dd/mm/aaaa";
        Campo(pnlForm, "Encerrar em (opcional)",   _txtFim,          276, 132, 200);
        _txtFim.Campo.PlaceholderText = "dd/mm/aaaa";
        Campo(pnlForm, "Gerar com antecedência (dias)", _txtAntecedencia, 492, 132, 180);

        _chAtivo.Location = new Point(2, 200); _chAtivo.AutoSize = true; pnlForm.Controls.Add(_chAtivo);

        // At height 70 the notes box spans y 248 to 318, which leaves room for the info label
        // placed at 336.
        Campo(pnlForm, "Observações", _txtObs, 0, 230, 796, 70);

        var info = new Label
        {
            Text = "O sistema gera 1 título em Contas a Pagar por mês, no dia do vencimento, " +
                   "automaticamente ao abrir o sistema (e no botão \"Gerar agora\"). Não duplica.",
            AutoSize = false, Size = new Size(796, 40), ForeColor = UiTheme.Sub, Location = new Point(0, 336),
        };
        pnlForm.Controls.Add(info);

        // Added to _pnlEdit after the form, so this bar docks to the bottom first and the
        // scrolling form fills the rest.
        var pnlBot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        pnlBot.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento); btnSalvar.Width = 150;
        var btnVoltar = UiTheme.BotaoSecundario("Voltar");
        btnSalvar.Click += (_, _) => Salvar();
        // Going back drops any unsaved edits; the list is reloaded so it reflects the current
        // stored state.
        btnVoltar.Click += (_, _) => { _pnlEdit.Visible = false; _pnlLista.Visible = true; Recarregar(); };
        pnlBot.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnVoltar));

        _pnlEdit.Controls.Add(pnlForm);
        _pnlEdit.Controls.Add(pnlBot);
    }

    private void AbrirEditor(int id)
    {
        _id = id;
        // New records skip the lookup, and a failed lookup also falls through to the blank
        // defaults below.
        var c = id > 0 ? ContaRecorrenteRepositorio.Obter(id) : null;
        if (c is null)
        {
            _txtDescricao.Text = ""; _txtFornecedor.Text = ""; _txtCategoria.Text = "";
            // New-record defaults: value 0,00, due day 5, no lead time and active.
            _txtValor.Text = "0,00"; _txtDia.Text = "5"; _txtProximo.Text = ""; _txtFim.Text = "";
            _txtAntecedencia.Text = "0"; _chAtivo.Checked = true; _txtObs.Text = "";
        }
        else
        {
            _txtDescricao.Text = c.Descricao; _txtFornecedor.Text = c.PessoaNome; _txtCategoria.Text = c.Categoria;
            // Formatted with pt-BR N2, for example 1234.5 becomes "1.234,50", which Dec parses
            // back to the same amount.
            _txtValor.Text = c.Valor.ToString("N2", PtBr);
            _txtDia.Text = c.DiaVencimento.ToString();
            _txtProximo.Text = c.ProximoVencimento; _txtFim.Text = c.DataFim;
            _txtAntecedencia.Text = c.AntecedenciaDias.ToString();
            _chAtivo.Checked = c.Ativo; _txtObs.Text = c.Observacoes;
        }

        _pnlLista.Visible = false;
        _pnlEdit.Visible = true;
        _txtDescricao.Focus();
    }

    private void Salvar()
    {
        // Passing _id == 0 makes PermUi check insert rights for new records and edit rights
        // otherwise.
        if (!PermUi.PodeSalvar(this, Modulo, _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text))
        { MessageBox.Show(this, "Informe a descrição da conta.", "Contas Recorrentes", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtDescricao.Focus(); return; }

        // Non-numeric input falls back to 1, and the result is clamped to 1..31: "45" becomes 31,
        // "0" becomes 1 and "abc" becomes 1.
        int dia = IntOr(_txtDia.Text, 1);
        dia = Math.Min(31, Math.Max(1, dia));

        ContaRecorrenteRepositorio.Salvar(new ContaRecorrente
        {
            Id = _id,
            Descricao   = _txtDescricao.Text.Trim(),
            PessoaNome  = _txtFornecedor.Text.Trim(),
            Categoria   = _txtCategoria.Text.Trim(),
            Valor       = Dec(_txtValor.Text),
            Periodicidade = "MENSAL",
            DiaVencimento = dia,
            ProximoVencimento = DataOuVazio(_txtProximo.Text),
            DataFim     = DataOuVazio(_txtFim.Text),
            AntecedenciaDias = Math.Max(0, IntOr(_txtAntecedencia.Text, 0)),
            Ativo       = _chAtivo.Checked,
            Observacoes = _txtObs.Text.Trim(),
        });

        _pnlEdit.Visible = false;
        _pnlLista.Visible = true;
        Recarregar();
    }

    /// <summary>
    /// Uses a strict parse against the pt-BR culture and re-formats the result, so only real
    /// calendar days survive; an impossible day or free text yields "".
    /// </summary>
    private static string DataOuVazio(string s)
        => DateTime.TryParseExact((s ?? "").Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy") : "";
    /// <summary>
    /// NumberStyles.Any with pt-BR accepts grouping, a decimal comma and the currency symbol, so
    /// "R$ 1.234,50" gives 1234.50; anything unparseable gives 0.
    /// </summary>
    private static decimal Dec(string s) => decimal.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Any, PtBr, out var d) ? d : 0m;
    /// <summary>
    /// Null or unparseable text returns the caller's fallback instead of throwing.
    /// </summary>
    private static int IntOr(string s, int padrao) => int.TryParse((s ?? "").Trim(), out var n) ? n : padrao;

    // ---------- helpers ----------
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo); lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }
}
