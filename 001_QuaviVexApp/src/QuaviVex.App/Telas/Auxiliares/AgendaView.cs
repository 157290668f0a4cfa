/*
 * Shows the store's appointments in a grid filtered by the search box, with buttons to create,
 * edit, toggle completion and delete. Each action ends in Recarregar, which rebuilds every row
 * from CompromissoRepositorio and refreshes the pending/completed counts. Rows carry the record id
 * in a hidden column, and IdSelecionado reads it back for every action that needs a selection.
 * CompromissoDialog edits the Compromisso it is given in place, stores the date as yyyy-MM-dd text
 * and keeps the id returned by the repository.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Agenda da loja: compromissos (data, hora, título, descrição) pendentes e concluídos.</summary>
public sealed class AgendaView : UserControl
{
    private readonly DataGridView _grid = new();
    private readonly TextBox _txtBusca = new() { Font = UiTheme.CampoFonte, Width = 320 };
    /// <summary>
    /// Assigned through the out argument of the header helper in the constructor, then rewritten by
    /// each Recarregar with the counts.
    /// </summary>
    private Label _lblContagem = null!;

    public AgendaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = UiTheme.CabecalhoComInfo("auxiliares", "📅", "Agenda", out _lblContagem);
        var barra = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _txtBusca.PlaceholderText = "Pesquisar compromisso...";
        _txtBusca.Location = new Point(24, 18);
        // The filter only runs on Enter, not as the user types.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo compromisso");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnConcluir = UiTheme.BotaoSecundario("Concluir");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNovo.Click += (_, _) => Abrir(null);
        // Edit loads the record fresh from the repository by id rather than using the values shown
        // in the grid.
        btnEditar.Click += (_, _) => { if (IdSelecionado() is int id) Abrir(CompromissoRepositorio.Obter(id)); };
        // After AlternarConcluido the list is reloaded so the Situação column, the grey styling
        // and the counts reflect the stored state.
        btnConcluir.Click += (_, _) => { if (IdSelecionado() is int id) { CompromissoRepositorio.AlternarConcluido(id); Recarregar(); } };
        btnExcluir.Click += (_, _) => Excluir();
        barra.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, btnConcluir, btnExcluir));
        barra.Controls.Add(_txtBusca);
        _txtBusca.BringToFront();   // a barra de botões (Fill) fica atrás da busca

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden key column that IdSelecionado reads. Every other column is display-only.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 12, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Hora", HeaderText = "Hora", FillWeight = 8, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Titulo", HeaderText = "Compromisso", FillWeight = 30, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 38, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Situacao", HeaderText = "Situação", FillWeight = 12, ReadOnly = true });
        // RowIndex >= 0 ignores double-clicks on the column header.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && IdSelecionado() is int id) Abrir(CompromissoRepositorio.Obter(id)); };
        area.Controls.Add(_grid);

        // Fill is added first and the header last, so the header docks topmost, the button bar
        // below it, and the grid takes the remaining space.
        Controls.Add(area);
        Controls.Add(barra);
        Controls.Add(topo);
        Recarregar();
    }

    private void Recarregar()
    {
        var itens = CompromissoRepositorio.Listar(_txtBusca.Text);
        _grid.Rows.Clear();
        foreach (var c in itens)
        {
            // Data is stored as text. When it parses, it is shown as dd/MM/yyyy; otherwise the raw
            // text is shown unchanged.
            int i = _grid.Rows.Add(c.Id, DateTime.TryParse(c.Data, out var d) ? d.ToString("dd/MM/yyyy") : c.Data, c.Hora,
                c.Titulo, c.Descricao, c.Concluido ? "Concluído" : "Pendente");
            // Completed rows are drawn in the muted text colour.
            if (c.Concluido) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
        }
        // Both counts come from the same filtered list, e.g. 3 open and 2 done give "3 pendente(s)
        // · 2 concluído(s)".
        _lblContagem.Text = $"{itens.Count(c => !c.Concluido)} pendente(s) · {itens.Count(c => c.Concluido)} concluído(s)";
    }

    private int? IdSelecionado()
    {
        // A missing current row or a null Id falls through to the message and returns null, so
        // callers do nothing.
        if (_grid.CurrentRow?.Cells["Id"].Value is object v) return Convert.ToInt32(v);
        MessageBox.Show(this, "Selecione um compromisso na lista.", "Agenda", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    private void Abrir(Compromisso? c)
    {
        // A new appointment starts on today's date at the current hour rounded down, e.g. 14:37
        // becomes "14:00".
        using var dlg = new CompromissoDialog(c ?? new Compromisso { Data = DateTime.Today.ToString("yyyy-MM-dd"), Hora = DateTime.Now.ToString("HH:00") });
        // The list is reloaded only when the dialog was confirmed.
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        // Requires a selection and then a Yes confirmation before anything is deleted.
        if (IdSelecionado() is not int id) return;
        if (MessageBox.Show(this, "Excluir este compromisso?", "Agenda", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        CompromissoRepositorio.Excluir(id);
        Recarregar();
    }
}

/// <summary>Novo/editar compromisso.</summary>
public sealed class CompromissoDialog : CartaoForm
{
    /// <summary>
    /// The caller's instance. Salvar writes the edited fields straight into it.
    /// </summary>
    private readonly Compromisso _c;
    private readonly DateTimePicker _data = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Font = UiTheme.CampoFonte };
    private readonly CaixaArredondada _hora = new(), _titulo = new(), _desc = new();

    /// <summary>
    /// An Id of 0 means the appointment has not been saved yet, which picks the "Novo" title.
    /// </summary>
    public CompromissoDialog(Compromisso c) : base(c.Id == 0 ? "Novo compromisso" : "Editar compromisso", 520, 400, 440, 360)
    {
        _c = c;
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 12, 22, 8) };
        Campo(corpo, "Data", _data, 0, 4, 180);
        Campo(corpo, "Hora", _hora, 200, 4, 120);
        Campo(corpo, "Compromisso", _titulo, 0, 66, 452);
        Campo(corpo, "Descrição", _desc, 0, 128, 452);
        // If the stored date does not parse, the picker keeps its own current value, and that date
        // is what Salvar would write.
        if (DateTime.TryParse(c.Data, out var d)) _data.Value = d;
        _hora.Text = c.Hora; _titulo.Text = c.Titulo; _desc.Text = c.Descricao;

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        bSalvar.Click += (_, _) => Salvar();
        bCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.Add(UiTheme.BarraDireita(bSalvar, bCancelar));

        Controls.Add(corpo);
        Controls.Add(Cabecalho);
        Controls.Add(barra);
        AcceptButton = bSalvar; CancelButton = bCancelar;
    }

    private void Salvar()
    {
        // Only the title is required. Time and description may be left empty.
        if (_titulo.Text.Trim().Length == 0) { MessageBox.Show(this, "Informe o compromisso.", "Agenda", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Written back as yyyy-MM-dd, the text form that Recarregar parses for display.
        _c.Data = _data.Value.ToString("yyyy-MM-dd");
        _c.Hora = _hora.Text.Trim();
        _c.Titulo = _titulo.Text.Trim();
        _c.Descricao = _desc.Text.Trim();
        // The id returned by the repository is kept, so a new appointment gets its id here.
        _c.Id = CompromissoRepositorio.Salvar(_c);
        DialogResult = DialogResult.OK; Close();
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w)
    {
        // Offsets are relative to the host's padding. The label sits at y, and the control is 20
        // px below it, 36 px tall.
        x += host.Padding.Left; y += host.Padding.Top;
        var lbl = UiTheme.RotuloCampo(rotulo); lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 20); ctrl.Size = new Size(w, 36);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }
}
