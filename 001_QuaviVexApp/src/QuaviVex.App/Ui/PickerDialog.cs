/*
 * Builds a modal search-and-pick dialog. A search box and an optional filter checkbox feed a
 * search function supplied by the caller, and its rows fill a grid whose hidden first column holds
 * each row's id. Every reload clears the grid, refills it and then reapplies the preselection. A
 * reload happens on Enter in the box, on the Buscar button, when the checkbox is toggled, and once
 * during construction. Confirming by button, double click or Enter in the grid copies the current
 * row's id into SelectedId and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>
/// Diálogo de pesquisa e seleção: busca por termo (Enter ou botão "Buscar"), filtro opcional por caixa de seleção,
/// grade com colunas configuráveis e confirmação por duplo clique ou Enter.
/// </summary>
public class PickerDialog : CartaoForm
{
    /// <summary>
    /// Set only by Confirmar, so it stays 0 after a cancel and has meaning only when DialogResult
    /// is OK.
    /// </summary>
    public int SelectedId { get; private set; }

    /// <summary>
    /// Overload without a filter: it wraps the one-argument search so the search ignores the flag,
    /// and passes null filter text so no checkbox is created.
    /// </summary>
    public PickerDialog(string titulo, (string nome, int peso)[] colunas,
        Func<string, IReadOnlyList<(int id, string[] valores)>> buscar, int? preSelecionado = null)
        : this(titulo, colunas, (termo, _) => buscar(termo), null, preSelecionado)
    {
    }

    // - STATE -

    private readonly Func<string, bool, IReadOnlyList<(int id, string[] valores)>> _buscar;
    private readonly CaixaArredondada _txtBusca = new(false);
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Null when no filter text was given; Recarregar then passes false as the filter flag.
    /// </summary>
    private readonly CheckBox? _chkFiltro;
    /// <summary>
    /// Preselection rule used by AplicarSelecao: null selects the first row, a positive id selects
    /// the matching row, and zero, a negative id or an id not found clears the selection.
    /// </summary>
    private readonly int? _pre;

    public PickerDialog(string titulo, (string nome, int peso)[] colunas,
        Func<string, bool, IReadOnlyList<(int id, string[] valores)>> buscar, string? filtroTexto,
        int? preSelecionado = null)
        : base(titulo, 760, 520, 480, 400)
    {
        _buscar = buscar; _pre = preSelecionado;

        var topBar = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(18, 14, 18, 10) };
        _txtBusca.Dock = DockStyle.Fill;
        _txtBusca.Campo.Font = new Font("Segoe UI", 11f);
        _txtBusca.Campo.PlaceholderText = "Digite para pesquisar e tecle Enter...";
        _txtBusca.Campo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Recarregar(); e.SuppressKeyPress = true; } };

        // With RightToLeft flow the first control added (Buscar) sits at the right edge, and the
        // checkbox added later sits to its left.
        var btnsPanel = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = UiTheme.Fundo };
        btnsPanel.Margin = new Padding(0);
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.Width = 120; btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Margin = new Padding(8, 0, 0, 0);
        btnBuscar.Click += (_, _) => Recarregar();
        btnsPanel.Controls.Add(btnBuscar);

        if (filtroTexto != null)
        {
            _chkFiltro = UiTheme.Checkbox(filtroTexto);
            _chkFiltro.Margin = new Padding(8, 9, 2, 0);
            _chkFiltro.CheckedChanged += (_, _) => Recarregar();
            btnsPanel.Controls.Add(_chkFiltro);
        }

        // The Fill text box is added before the right-docked panel so that docking lays out the
        // panel first and the box takes the remaining width.
        topBar.Controls.Add(_txtBusca);
        topBar.Controls.Add(btnsPanel);

        var bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        bottomBar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnOk = UiTheme.BotaoPrimario("Selecionar");
        var btnCancel = UiTheme.BotaoSecundario("Cancelar");
        btnOk.Click += (_, _) => Confirmar();
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bottomBar.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancel));

        var gridPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 0, 16, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ReadOnly = true;
        // The hidden Id column sits at index 0, so every row's first cell is its id; the visible
        // columns follow in the order of colunas, sized by their weights.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        foreach (var c in colunas) _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.nome, FillWeight = c.peso });
        // RowIndex is -1 for the header row, so double-clicking a column header does not confirm.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Confirmar(); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Confirmar(); e.SuppressKeyPress = true; } };
        gridPanel.Controls.Add(_grid);

        // The Fill grid panel is added first so it gets whatever space the top bar, header and
        // bottom bar leave.
        Controls.Add(gridPanel);
        Controls.Add(topBar);
        Controls.Add(Cabecalho);
        Controls.Add(bottomBar);
        AcceptButton = btnOk; CancelButton = btnCancel;
        Recarregar();
        // Focus is deferred to Shown because a control cannot take focus before the form is
        // visible.
        Shown += (_, _) => { _txtBusca.Campo.Focus(); _txtBusca.Campo.SelectAll(); };
    }

    // - METHODS -

    private void Recarregar()
    {
        _grid.Rows.Clear();
        foreach (var (id, vals) in _buscar(_txtBusca.Text, _chkFiltro?.Checked ?? false))
        {
            // Builds one value per grid column with the id first. For example, id 7 with values
            // ["A","B"] becomes [7,"A","B"].
            var obj = new object[vals.Length + 1];
            obj[0] = id;
            Array.Copy(vals, 0, obj, 1, vals.Length);
            _grid.Rows.Add(obj);
        }
        // Selection is reapplied after every reload because Rows.Clear discards the previous one.
        AplicarSelecao();
    }

    // PRIVATE
    private void AplicarSelecao()
    {
        if (_grid.Rows.Count == 0) return;
        if (_pre == null)
        {
            _grid.Rows[0].Selected = true;
            return;
        }

        if (_pre > 0)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (Convert.ToInt32(row.Cells["Id"].Value) == _pre.Value)
                {
                    row.Selected = true;
                    // Column 0 is hidden and cannot be the current cell, so column 1 is used. This
                    // makes CurrentRow, which Confirmar reads, point at the preselected row. A
                    // failure to set it is ignored.
                    try { _grid.CurrentCell = row.Cells[1]; } catch { }
                    return;
                }
            }
        }
        // CurrentCell set to null leaves CurrentRow null, so confirming does nothing until the
        // user picks a row.
        _grid.ClearSelection();
        try { _grid.CurrentCell = null; } catch { }
    }

    // PRIVATE
    private void Confirmar()
    {
        // Reads the row holding the current cell, not the set of selected rows, and returns
        // without closing when there is none.
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        if (id == null) return;
        SelectedId = Convert.ToInt32(id);
        DialogResult = DialogResult.OK;
        Close();
    }
}
