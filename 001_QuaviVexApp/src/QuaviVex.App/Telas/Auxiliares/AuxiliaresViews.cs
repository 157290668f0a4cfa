/*
 * Windows Forms screens for maintaining payment methods and operation natures. FormasPagamentoView
 * loads payment methods from FormaPagamentoRepositorio into a grid and keeps that list in memory.
 * Its toolbar buttons and row double-clicks lead to create, edit and delete actions. Each action
 * checks a permission first and reloads the grid after a dialog returns OK or after a deletion.
 * FormaPagamentoEditDialog saves a newly built record. NaturezaEditDialog changes the
 * NaturezaOperacao instance it was given and exposes it through Salva.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

public sealed class FormasPagamentoView : UserControl
{
    /// <summary>
    /// Assigned through the out parameter of CabecalhoComInfo in the constructor, which is why it
    /// starts as null!.
    /// </summary>
    private Label _lblContagem = null!;
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Snapshot from the last Recarregar. Editar looks up the selected row here instead of querying
    /// again, and Nova uses its Count to compute Ordem.
    /// </summary>
    private IReadOnlyList<FormaPagamento> _itens = new List<FormaPagamento>();

    public FormasPagamentoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var head = UiTheme.CabecalhoComInfo("cadastros", "💳", "Formas de Pagamento", out _lblContagem);

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        toolbar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        var bNovo = UiTheme.BotaoPrimario("+ Nova"); var bEd = UiTheme.BotaoSecundario("Editar"); var bEx = UiTheme.BotaoSecundario("Excluir");
        bNovo.Click += (_, _) => Nova(); bEd.Click += (_, _) => Editar(); bEx.Click += (_, _) => Excluir();
        toolbar.Controls.Add(UiTheme.BarraDireita(bNovo, bEd, bEx));

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Forma", FillWeight = 42, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Meio", HeaderText = "Meio NF-e", FillWeight = 30, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "AVista", HeaderText = "Recebimento", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativo", HeaderText = "Ativo", FillWeight = 12, ReadOnly = true });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
        area.Controls.Add(_grid);

        // WinForms docks the last added control first. So toolbar takes the top edge ahead of
        // head, and area, added first, fills what is left.
        Controls.Add(area);
        Controls.Add(head);
        Controls.Add(toolbar);
        // Runs after the columns exist, because Rows.Add fills cells by position.
        Recarregar();
    }

    private void Recarregar()
    {
        _itens = FormaPagamentoRepositorio.Listar(false);
        _grid.Rows.Clear();
        // Values are positional and must match the five columns. The hidden Id column is what
        // IdSelecionado reads back.
        foreach (var f in _itens)
            _grid.Rows.Add(f.Id, f.Nome, MeiosNfe.Rotulo(f.CodigoNfe), f.AVista ? "À vista" : "A prazo", f.Ativo ? "Sim" : "Não");
        _lblContagem.Text = $"{_itens.Count} forma(s) de pagamento";
    }

    private int? IdSelecionado()
    {
        // The pattern fails both when there is no current row and when the Id cell is null. In
        // either case the user gets a prompt and the method returns null.
        if (_grid.CurrentRow?.Cells["Id"].Value is not object v) { MessageBox.Show(this, "Selecione uma forma na lista.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        // The cell holds a boxed object, so it is converted rather than cast.
        return Convert.ToInt32(v);
    }

    private void Nova()
    {
        if (!PermUi.PodeInserir(this, "Configurações")) return;
        // Id stays 0, which the dialog treats as a new record. Ordem goes after the loaded items:
        // with 3 in the list, the new one gets 4.
        var f = new FormaPagamento { Ordem = _itens.Count + 1 };
        using var dlg = new FormaPagamentoEditDialog(f);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Editar()
    {
        // The selection is checked before the permission, so with no row selected the user sees
        // the selection prompt first.
        if (IdSelecionado() is not int id) return;
        if (!PermUi.PodeEditar(this, "Configurações")) return;
        var f = _itens.FirstOrDefault(x => x.Id == id);
        // The id may no longer be in the snapshot. In that case nothing happens.
        if (f is null) return;
        using var dlg = new FormaPagamentoEditDialog(f);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        if (IdSelecionado() is not int id) return;
        if (!PermUi.PodeExcluir(this, "Configurações")) return;
        if (MessageBox.Show(this, "Excluir esta forma de pagamento?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        FormaPagamentoRepositorio.Excluir(id);
        Recarregar();
    }
}

/// <summary>
/// The dialog never changes the FormaPagamento it receives. Salvar writes a new instance, so the
/// caller's list only changes after a reload.
/// </summary>
public sealed class FormaPagamentoEditDialog : Form
{
    /// <summary>
    /// Both values are carried unchanged into the saved record. _id of 0 selects the "new" title
    /// and the checked defaults.
    /// </summary>
    private readonly int _id, _ordem;
    private readonly CaixaArredondada _txtNome = new();
    private readonly ComboArredondado _cboMeio = new();
    private readonly CheckBox _chAVista = UiTheme.Checkbox("À vista (recebimento imediato; se desmarcado, gera contas a receber)");
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativa (aparece no PDV)");

    public FormaPagamentoEditDialog(FormaPagamento f)
    {
        _id = f.Id; _ordem = f.Ordem;
        Text = _id == 0 ? "Nova Forma de Pagamento" : "Editar Forma de Pagamento";
        BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 460, 320, 420, 300);

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 18, 24, 8) };
        Campo(body, "Nome", _txtNome, 0, 6, 400);
        _txtNome.Text = f.Nome;
        _cboMeio.Items.AddRange(MeiosNfe.Todos.Select(m => (object)m.Descricao).ToArray());
        Campo(body, "Meio de pagamento (NF-e)", _cboMeio, 0, 66, 400);
        var i = Array.FindIndex(MeiosNfe.Todos, m => m.Codigo == f.CodigoNfe);
        _cboMeio.SelectedIndex = i >= 0 ? i : 0;
        _chAVista.Location = new Point(0, 126); _chAVista.AutoSize = true;
        _chAtivo.Location = new Point(0, 160); _chAtivo.AutoSize = true;
        // New records start checked, while existing ones show their stored flag. The same rule
        // applies to _chAtivo.
        _chAVista.Checked = f.Id == 0 || f.AVista;
        _chAtivo.Checked = f.Id == 0 || f.Ativo;
        body.Controls.Add(_chAVista); body.Controls.Add(_chAtivo);

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        foot.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento);
        var bCancel = UiTheme.BotaoSecundario("Cancelar");
        bSalvar.Click += (_, _) => Salvar();
        bCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        foot.Controls.Add(UiTheme.BarraDireita(bSalvar, bCancel));

        Controls.Add(body); Controls.Add(foot);
        // Enter runs Salvar and Esc runs the cancel handler.
        AcceptButton = bSalvar; CancelButton = bCancel;
    }

    private void Salvar()
    {
        if (_txtNome.Text.Trim().Length == 0) { MessageBox.Show(this, "Informe o nome da forma.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var i = Math.Max(0, _cboMeio.SelectedIndex);
        FormaPagamentoRepositorio.Salvar(new FormaPagamento
        {
            Id = _id, Nome = _txtNome.Text.Trim(), CodigoNfe = MeiosNfe.Todos[i].Codigo,
            AVista = _chAVista.Checked, Ativo = _chAtivo.Checked, Ordem = _ordem
        });
        DialogResult = DialogResult.OK; Close();
    }

    /// <summary>
    /// Puts the label at y and the control 18 px below it. The callers space fields 60 px apart (6,
    /// then 66), which leaves room for a 34 px control.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo); lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }
}

public sealed class NaturezaEditDialog : CartaoForm
{
    /// <summary>
    /// Either the caller's instance or a fresh one. Confirmar changes it in place, and callers read
    /// it after an OK result.
    /// </summary>
    public NaturezaOperacao Salva { get; }
    private readonly CaixaArredondada _txtDesc = new();
    private readonly CheckBox _chkAtivo = UiTheme.Checkbox("Ativa");

    /// <summary>
    /// A null argument selects the "new" title and a blank NaturezaOperacao.
    /// </summary>
    public NaturezaEditDialog(NaturezaOperacao? natureza = null) : base(natureza == null ? "Nova Natureza de Operação" : "Editar Natureza", 520, 260, 420, 240)
    {
        Salva = natureza ?? new NaturezaOperacao();

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 12, 22, 8) };
        var lblD = UiTheme.RotuloCampo("Descrição da natureza"); lblD.Location = new Point(0, 8);
        _txtDesc.SetBounds(0, 28, 452, 36); _txtDesc.Text = Salva.Descricao;
        _chkAtivo.Location = new Point(0, 82);
        // Same default as the payment dialog: checked for a new record, otherwise the stored
        // value.
        _chkAtivo.Checked = Salva.Id == 0 || Salva.Ativo;
        corpo.Controls.Add(lblD); corpo.Controls.Add(_txtDesc); corpo.Controls.Add(_chkAtivo);

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        bSalvar.Click += (_, _) => Confirmar();
        bCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.Add(UiTheme.BarraDireita(bSalvar, bCancelar));

        Controls.Add(corpo);
        // Added between corpo and barra, so docking puts barra and the base header at their edges
        // before corpo fills the rest.
        Controls.Add(Cabecalho);
        Controls.Add(barra);
        AcceptButton = bSalvar; CancelButton = bCancelar;
    }

    private void Confirmar()
    {
        var desc = _txtDesc.Text.Trim();
        if (desc.Length == 0) { MessageBox.Show(this, "Informe a descrição da natureza.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtDesc.Focus(); return; }
        // Stored in upper case regardless of input, so "venda" becomes "VENDA".
        Salva.Descricao = desc.ToUpperInvariant();
        Salva.Ativo = _chkAtivo.Checked;
        // Takes the id returned by the repository, so a new nature leaves Salva holding its
        // assigned key.
        Salva.Id = NaturezaOperacaoRepositorio.Salvar(Salva);
        DialogResult = DialogResult.OK; Close();
    }
}
