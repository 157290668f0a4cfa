/*
 * Lists stock locations and edits them through a small modal dialog. Novo, Editar and double-click
 * all go through Editar, which checks the "Produtos" permission, loads or creates a Deposito, and
 * lets DepositoDialog change it in place via the static Aplicar validation. After a confirmed
 * dialog, the view saves the object and reloads the grid. Excluir checks permission and asks for
 * confirmation, and any exception from the repository is shown as a warning instead of
 * propagating.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Cadastros;

/// <summary>Depósitos (locais de estoque): lista e edição, sobre o DepositoRepositorio.</summary>
public sealed class DepositosView : UserControl
{
    private readonly DataGridView _grd = new();

    public DepositosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        var titulo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        titulo.Controls.Add(UiTheme.CabecalhoTitulo("estoque", "🏬", "Depósitos"));

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var novo = UiTheme.BotaoPrimario("+ Novo");
        var editar = UiTheme.BotaoSecundario("Editar");
        var excluir = UiTheme.BotaoSecundario("Excluir");
        barra.Controls.Add(UiTheme.BarraDireita(novo, editar, excluir));
        novo.Click += (_, _) => Editar(null);
        editar.Click += (_, _) => { if (IdAtual() is int id) Editar(id); };
        excluir.Click += (_, _) => Excluir();

        UiTheme.EstilizarGrade(_grd);
        _grd.Dock = DockStyle.Fill;
        _grd.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Nome", FillWeight = 60, ReadOnly = true });
        _grd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Padrao", HeaderText = "Padrão", FillWeight = 20, ReadOnly = true });
        _grd.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativo", HeaderText = "Situação", FillWeight = 20, ReadOnly = true });
        _grd.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && IdAtual() is int id) Editar(id); };
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        corpo.Controls.Add(_grd);

        Controls.Add(corpo);
        Controls.Add(barra);
        Controls.Add(titulo);
        Recarregar();
    }

    public void Recarregar()
    {
        _grd.Rows.Clear();
        foreach (var d in DepositoRepositorio.Listar())
            _grd.Rows.Add(d.Id, d.Nome, d.Padrao ? "Sim" : "", d.Ativo ? "Ativo" : "Inativo");
    }

    /// <summary>
    /// Returns null when no row is current. The Editar button then does nothing, without showing a
    /// message.
    /// </summary>
    private int? IdAtual() => _grd.CurrentRow?.Cells["Id"].Value is object v ? Convert.ToInt32(v) : null;

    private void Editar(int? id)
    {
        // The third argument is true only when creating, so new and existing deposits are checked
        // separately.
        if (!PermUi.PodeSalvar(this, "Produtos", id == null)) return;
        // If Obter finds nothing for the id, a blank Deposito is edited in its place.
        var d = id == null ? new Deposito() : DepositoRepositorio.Obter(id.Value) ?? new Deposito();
        using var dlg = new DepositoDialog(d);
        // The dialog only changes the object in memory. It is saved here, and only after OK.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        DepositoRepositorio.Salvar(d);
        Recarregar();
    }

    private void Excluir()
    {
        if (IdAtual() is not int id || !PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(this, "Excluir este depósito?", "Depósitos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // If deletion throws, the message is shown and the grid is left as it was.
        try { DepositoRepositorio.Excluir(id); Recarregar(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Depósitos", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Valida e copia o nome para o depósito; devolve a mensagem de erro (null = ok).</summary>
    public static string? Aplicar(Deposito d, string nome, bool ativo, bool padrao)
    {
        // A blank or whitespace-only name is rejected before any field of the deposit is changed.
        if (string.IsNullOrWhiteSpace(nome)) return "Informe o nome do depósito.";
        // The name is trimmed, and all three values are copied together only after validation
        // passes.
        d.Nome = nome.Trim(); d.Ativo = ativo; d.Padrao = padrao;
        return null;
    }

    // ---------------------- Editor de depósito ------------------
    private sealed class DepositoDialog : Form
    {
        /// <summary>
        /// The same instance Editar passes in, which Editar then saves.
        /// </summary>
        private readonly Deposito _d;
        private readonly CaixaArredondada _nome = new();
        private readonly CheckBox _ativo = new() { Text = "Ativo", AutoSize = true };
        private readonly CheckBox _padrao = new() { Text = "Depósito padrão", AutoSize = true };

        public DepositoDialog(Deposito d)
        {
            _d = d; Text = d.Id == 0 ? "Novo Depósito" : "Editar Depósito";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Font = UiTheme.Base; StartPosition = FormStartPosition.CenterParent; BackColor = UiTheme.Fundo;
            ClientSize = new Size(520, 250);
            var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Primaria, Padding = new Padding(24, 0, 0, 0) };
            // The header label copies the form's Text, so it shows the "Novo"/"Editar" title
            // chosen above.
            topo.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12.5F), TextAlign = ContentAlignment.MiddleLeft });
            var barra = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            var ok = UiTheme.BotaoPrimario("Salvar"); ok.Width = 140;
            var no = UiTheme.BotaoSecundario("Cancelar"); no.Width = 120;
            ok.Click += (_, _) => Salvar();
            no.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(ok, no));

            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
            p.Controls.Add(new Label { Text = "Nome", AutoSize = true, Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub, Location = new Point(24, 14) });
            _nome.SetBounds(24, 36, 470, 40); p.Controls.Add(_nome);
            _ativo.Location = new Point(24, 92); _padrao.Location = new Point(140, 92);
            p.Controls.Add(_ativo); p.Controls.Add(_padrao);
            // The fields start from the deposit's current values, so Cancel leaves the object
            // untouched.
            _nome.Text = d.Nome; _ativo.Checked = d.Ativo; _padrao.Checked = d.Padrao;
            Controls.Add(p); Controls.Add(barra); Controls.Add(topo);
            AcceptButton = ok; CancelButton = no;
            UiTheme.Blindar(this);
        }

        private void Salvar()
        {
            // On a validation error, the warning is shown and the dialog stays open with the
            // user's input.
            var erro = Aplicar(_d, _nome.Text, _ativo.Checked, _padrao.Checked);
            if (erro != null) { MessageBox.Show(this, erro, "Depósito", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            DialogResult = DialogResult.OK; Close();
        }
    }
}
