/*
 * Embedded screen for creating, editing and deleting one group, reading and writing through
 * GrupoRepositorio. The constructor builds a scrollable form inside _pnl, then either loads the
 * given id or resets to a blank group. _id tracks the record being edited: 0 means new, and
 * Guardar stores the id the repository returns so that later saves target that record. Hosts
 * listen to Salvo after a save or delete, and to Cancelado when the user returns to the list or
 * deletes an unsaved group. Writes go through PermUi checks first.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>Cadastro de Grupo — painel embutido na Janela Principal.</summary>
public sealed class GrupoEditView : UserControl
{
    /// <summary>
    /// 0 means the group has not been stored yet.
    /// </summary>
    private int _id;
    private readonly CaixaArredondada _txtDescricao = new();
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    private readonly DataGridView _grid = new();
    private readonly List<CheckBox> _pdvChecks = [];
    private readonly CaixaArredondada _txtDescontoMax = new();
    private readonly CheckBox _chNaoAlterarPreco = UiTheme.Checkbox("Não permitir alterar preço de venda");
    private readonly CheckBox _chVerTodosPedidos = UiTheme.Checkbox("Ver todos os pedidos de venda");
    private readonly CheckBox _chAlterarLimite = UiTheme.Checkbox("Pode alterar limite de crédito do cliente");
    private readonly Panel _pnl;

    public event Action? Salvo;
    public event Action? Cancelado;

    public GrupoEditView(int? grupoId)
    {
        // Created before MontarForm runs, because every form control is added into this panel.
        _pnl = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("permissoes", "🔒", "Cadastro de Grupo"));

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar");
        var bExcluir = UiTheme.BotaoSecundario("Excluir");
        var bNovo = UiTheme.BotaoSecundario("Novo");
        var bLista = UiTheme.BotaoSecundario("Listagem");
        bSalvar.Click += (_, _) => Guardar();
        bLista.Click += (_, _) => Cancelado?.Invoke();
        bNovo.Click += (_, _) => CarregarNovo();
        bExcluir.Click += (_, _) => ExcluirAtual();
        barra.Controls.Add(UiTheme.BarraDireita(bSalvar, bExcluir, bNovo, bLista));

        MontarForm();

        // WinForms docks controls in reverse z-order. The bar and header, added after the Fill
        // panel, therefore claim their edges first, and _pnl takes only the space that remains.
        Controls.Add(_pnl);
        Controls.Add(header);
        Controls.Add(barra);

        // A null, zero or negative id opens a blank group.
        if (grupoId is > 0) Carregar(grupoId.Value);
        else CarregarNovo();
    }

    private void MontarForm()
    {
        var host = _pnl;

        // ---- Identificação ----
        Campo(host, "Descrição", _txtDescricao, 24, 12, 640);
        // Sits beside the description box, which Campo places at y 30 (12 plus the 18 px label
        // offset).
        _chAtivo.Location = new Point(690, 30);
        host.Controls.Add(_chAtivo);

        // ---- Permissões por módulo (4 checkboxes por linha) ----
        Secao(host, "Permissões por Módulo", 70);
        _grid.SetBounds(24, 100, 1180, 360);
        UiTheme.EstilizarGrade(_grid);
        _grid.AllowUserToAddRows = false;
        _grid.RowTemplate.Height = 34;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Modulo", HeaderText = "Descrição", Width = 520, ReadOnly = true });
        _grid.Columns.Add(ColCheck("Visualizar"));
        _grid.Columns.Add(ColCheck("Inserir"));
        _grid.Columns.Add(ColCheck("Editar"));
        _grid.Columns.Add(ColCheck("Excluir"));
        foreach (var m in PermissoesCatalogo.Modulos)
            _grid.Rows.Add(m, false, false, false, false);
        host.Controls.Add(_grid);

        // ---- PDV ----
        Secao(host, "Permissões PDV", 476);
        // Same four-per-row flow as the module grid area, stepping 300 px across from x 24 and 30
        // px down.
        int y = 506, cx = 0, cy = 0;
        foreach (var p in PermissoesCatalogo.Pdv)
        {
            var c = UiTheme.Checkbox(p);
            c.Location = new Point(24 + cx * 300, y + cy * 30);
            c.Tag = p;
            _pdvChecks.Add(c);
            host.Controls.Add(c);
            if (++cx == 4) { cx = 0; cy++; }
        }

        // ---- Especiais ----
        int y2 = y + (cy + 2) * 30;
        Secao(host, "Permissões Especiais", y2);
        int ySp = y2 + 30;
        Campo(host, "Desconto máximo (%) — 0 = sem limite", _txtDescontoMax, 24, ySp, 220);
        _chNaoAlterarPreco.Location = new Point(300, ySp + 24);
        host.Controls.Add(_chNaoAlterarPreco);
        _chVerTodosPedidos.Location = new Point(640, ySp + 24);
        host.Controls.Add(_chVerTodosPedidos);
        _chAlterarLimite.Location = new Point(300, ySp + 52);
        host.Controls.Add(_chAlterarLimite);

        // posiciona no final do conteúdo para o auto-scroll considerar a área
        host.Controls.Add(new Panel { Location = new Point(24, ySp + 108), Size = new Size(10, 10), BackColor = Color.Transparent });
    }

    /// <summary>
    /// Resets every field to the defaults of a new, active group. The Novo button, the constructor,
    /// and Carregar when the id is not found all use it.
    /// </summary>
    private void CarregarNovo()
    {
        _id = 0;
        _txtDescricao.Text = "";
        _chAtivo.Checked = true;
        foreach (DataGridViewRow r in _grid.Rows)
            for (int i = 1; i <= 4; i++) r.Cells[i].Value = false;
        foreach (var c in _pdvChecks) c.Checked = false;
        _txtDescontoMax.Text = "0";
        _chNaoAlterarPreco.Checked = false;
        _chVerTodosPedidos.Checked = false;
        _chAlterarLimite.Checked = false;
        // Scrolls the panel back to the top so the description field is visible.
        _pnl.AutoScrollPosition = new Point(0, 0);
    }

    private void Carregar(int id)
    {
        var g = GrupoRepositorio.Obter(id);
        // If the group no longer exists, the form falls back to a blank one, so _id is 0 and
        // saving creates a new group.
        if (g is null) { CarregarNovo(); return; }
        _id = g.Id;
        _txtDescricao.Text = g.Descricao;
        _chAtivo.Checked = g.Ativo;
        // ToDictionary throws if the repository returns the same module twice.
        var perms = GrupoRepositorio.Permissoes(id).ToDictionary(x => x.Modulo, x => x);
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var m = r.Cells["Modulo"].Value?.ToString() ?? "";
            if (perms.TryGetValue(m, out var gp))
            {
                r.Cells["Visualizar"].Value = gp.Visualizar;
                r.Cells["Inserir"].Value = gp.Inserir;
                r.Cells["Editar"].Value = gp.Editar;
                r.Cells["Excluir"].Value = gp.Excluir;
            }
            else
                for (int i = 1; i <= 4; i++) r.Cells[i].Value = false;
        }
        // Entries are split on ';' without trimming, so a stored "A; B" checks A but not the item
        // named "B".
        var marcados = (g.PdvPermissoes ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        foreach (var c in _pdvChecks)
            c.Checked = marcados.Contains(c.Tag?.ToString() ?? "");
        _txtDescontoMax.Text = g.DescontoMaximo.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        _chNaoAlterarPreco.Checked = g.NaoAlterarPreco;
        _chVerTodosPedidos.Checked = g.VerTodosPedidos;
        _chAlterarLimite.Checked = g.AlterarLimiteCredito;
    }

    private void Guardar()
    {
        // Returns without saving when PermUi.PodeSalvar refuses. The novo flag tells it whether
        // this is an insert.
        if (!PermUi.PodeSalvar(this, "Grupos", novo: _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text))
        {
            MessageBox.Show(this, "Informe a descrição do grupo.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtDescricao.Focus();
            return;
        }
        // Commits an in-progress checkbox edit so the last click is read.
        _grid.EndEdit();
        var lista = new List<GrupoPermissao>();
        foreach (DataGridViewRow r in _grid.Rows)
            lista.Add(new GrupoPermissao
            {
                Modulo = r.Cells["Modulo"].Value?.ToString() ?? "",
                Visualizar = Bool(r.Cells["Visualizar"].Value),
                Inserir = Bool(r.Cells["Inserir"].Value),
                Editar = Bool(r.Cells["Editar"].Value),
                Excluir = Bool(r.Cells["Excluir"].Value),
            });
        var pdvMarcado = string.Join(';', _pdvChecks.Where(c => c.Checked).Select(c => c.Tag?.ToString() ?? ""));
        // Unlike the reusable editor, text that does not parse stops the save with a warning. This
        // happens before anything is written.
        if (!decimal.TryParse(_txtDescontoMax.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var descMax))
        {
            MessageBox.Show(this, "Informe um desconto máximo válido.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtDescontoMax.Focus();
            return;
        }
        // A negative discount is clamped to 0, which the label defines as no limit.
        var g = new Grupo
        {
            Id = _id,
            Descricao = _txtDescricao.Text.Trim(),
            Ativo = _chAtivo.Checked,
            PdvPermissoes = pdvMarcado,
            DescontoMaximo = Math.Max(0, descMax),
            NaoAlterarPreco = _chNaoAlterarPreco.Checked,
            VerTodosPedidos = _chVerTodosPedidos.Checked,
            AlterarLimiteCredito = _chAlterarLimite.Checked,
        };
        // Keeps the id returned by the repository, so a new group becomes an existing one and
        // later saves update it instead of inserting again.
        _id = GrupoRepositorio.Salvar(g, lista);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // Nothing is stored yet, so Excluir simply leaves the screen, like Listagem.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, "Grupos")) return;
        if (MessageBox.Show(this, "Excluir este grupo?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        GrupoRepositorio.Excluir(_id);
        // Salvo is raised after a delete too, letting the host refresh. _id is not reset here.
        Salvo?.Invoke();
    }

    private static bool Bool(object? v) => v is bool b && b;

    private static DataGridViewCheckBoxColumn ColCheck(string nome) => new()
    {
        Name = nome,
        HeaderText = nome,
        Width = 150,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
    };

    /// <summary>
    /// Titles start at x 24 to line up with the fields.
    /// </summary>
    private static void Secao(Panel host, string titulo, int y) => host.Controls.Add(new Label
    {
        Text = titulo,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
        ForeColor = UiTheme.Primaria,
        Location = new Point(24, y),
        BackColor = Color.Transparent,
    });

    /// <summary>
    /// Puts the label at y and the control 18 px below it. For example, Descrição at y 12 puts its
    /// box at y 30, with a default height of 34.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}
