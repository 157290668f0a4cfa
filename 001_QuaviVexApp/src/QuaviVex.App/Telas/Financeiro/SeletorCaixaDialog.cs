/*
 * Dialog for picking one cash session from the history. `Recarregar` queries
 * `CaixaSessaoRepositorio.Buscar` with the operator search text and an optional date range, then
 * rebuilds the grid. Each row carries its `CaixaSessao` in `Tag`. Typing in the search box,
 * toggling the period checkbox, or changing a date while the filter is on all trigger a reload.
 * `Selecionar` takes the session from the current row's `Tag`, sets `Escolhida` and closes with
 * OK. Down arrow from the search box moves into the grid, and Enter or a double-click there
 * selects.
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

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>
    /// Seletor de um caixa do histórico (aberto ou fechado) — escolher, buscar por
    /// operador, filtrar por período.
    /// Menus de seletor: barra de busca no topo + tabela colorida + rodapé "Selecionar /
    /// Cancelar".
    /// </summary>
    public sealed class SeletorCaixaDialog : Form
    {
        /// <summary>
        /// These fields are readonly, so they are built at the top of the constructor before the
        /// layout code uses them.
        /// </summary>
        private readonly TextBox _txtBusca;
        private readonly CheckBox _chkPeriodo;
        private readonly DateTimePicker _dtDe, _dtAte;
        private readonly DataGridView _grid;
        /// <summary>
        /// This list is replaced on every reload. Rows read their session from `Tag`, not from an
        /// index into this list.
        /// </summary>
        private List<CaixaSessao> _dados = new();
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>Caixa escolhida; null se cancelou.</summary>
        public CaixaSessao? Escolhida { get; private set; }

        public SeletorCaixaDialog()
        {
            _txtBusca = new TextBox { Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.None };
            _chkPeriodo = UiTheme.Checkbox("Período:");
            _dtDe = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 108, Font = UiTheme.Base };
            _dtAte = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 108, Font = UiTheme.Base };
            _grid = new DataGridView();

            Text = "Histórico de Caixas";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(840, 520);
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;
            var iconX = UiTheme.IconeApp();
            if (iconX != null) { Icon = iconX; ShowIcon = true; }

            var top = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 0) };
            top.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧮", "Histórico de Caixas"));

            var filtro = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(20, 8, 20, 6) };
            var linha = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = true, BackColor = UiTheme.Fundo, Padding = new Padding(8, 6, 0, 0)
            };
            _chkPeriodo.Margin = new Padding(0, 5, 6, 0);
            // The date pickers stay disabled until the checkbox is ticked. Their default range is
            // the last 30 days through today.
            _dtDe.Enabled = _dtAte.Enabled = false;
            _dtDe.Value = DateTime.Today.AddDays(-30);
            _dtAte.Value = DateTime.Today;
            var lblAte = new Label { Text = "até", AutoSize = true, ForeColor = UiTheme.Sub, Margin = new Padding(6, 8, 6, 0) };
            _dtDe.Margin = new Padding(0, 4, 0, 0);
            _dtAte.Margin = new Padding(0, 4, 0, 0);
            linha.Controls.Add(_chkPeriodo);
            linha.Controls.Add(_dtDe);
            linha.Controls.Add(lblAte);
            linha.Controls.Add(_dtAte);
            // Unticking the box also reloads, which drops the date filter immediately.
            _chkPeriodo.CheckedChanged += (_, _) => { _dtDe.Enabled = _dtAte.Enabled = _chkPeriodo.Checked; Recarregar(); };
            // A date change only reloads when the period filter is on; otherwise it has no effect
            // on the query.
            _dtDe.ValueChanged += (_, _) => { if (_chkPeriodo.Checked) Recarregar(); };
            _dtAte.ValueChanged += (_, _) => { if (_chkPeriodo.Checked) Recarregar(); };

            // barra de busca (arredondada)
            var busca = new PainelArredondado
            {
                Dock = DockStyle.Fill, Raio = 10, CorBorda = UiTheme.Borda,
                BackColor = Color.White, Padding = new Padding(14, 0, 8, 0)
            };
            _txtBusca.Dock = DockStyle.Fill;
            _txtBusca.PlaceholderText = "Buscar por operador...";
            var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0, 13, 0, 0) };
            wrap.Controls.Add(_txtBusca);
            busca.Controls.Add(wrap);
            // The last-added control is docked first, so `linha` takes the right edge and `busca`
            // fills what is left.
            filtro.Controls.Add(busca);
            filtro.Controls.Add(linha);
            // Every keystroke queries the repository again and rebuilds the grid.
            _txtBusca.TextChanged += (_, _) => Recarregar();
            _txtBusca.KeyDown += (_, e) =>
            {
                // When the grid has no current cell, this sets it to the first row's second
                // column. Marking the key handled stops the text box from processing the Down
                // arrow.
                if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
                {
                    _grid.Focus();
                    if (_grid.CurrentCell == null) _grid.CurrentCell = _grid.Rows[0].Cells[1];
                    e.Handled = true;
                }
            };

            var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 2, 20, 6) };

            _grid.Dock = DockStyle.Fill;
            UiTheme.EstilizarGrade(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.MultiSelect = false;
            // The column order must match the argument order of `Rows.Add` in `Recarregar`.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Nº", FillWeight = 7, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Caixa", HeaderText = "Caixa", FillWeight = 9, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Situação", FillWeight = 12, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Abertura", HeaderText = "Abertura", FillWeight = 20, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fechamento", HeaderText = "Fechamento", FillWeight = 20, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Operador", HeaderText = "Operador", FillWeight = 20, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fundo", HeaderText = "Fundo", FillWeight = 10, ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Contado", HeaderText = "Contado", FillWeight = 10, ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            // A `RowIndex` of -1 is the header row, so double-clicking a header does not select.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selecionar(); };
            // Marking Enter handled keeps the grid from moving to the next row before the dialog
            // closes.
            _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Selecionar(); e.Handled = true; } };
            conteudo.Controls.Add(_grid);

            var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnSel = UiTheme.BotaoPrimario("Selecionar");
            var btnCan = UiTheme.BotaoSecundario("Cancelar");
            btnSel.Click += (_, _) => Selecionar();
            btnCan.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(btnSel, btnCan));

            // Docking runs from the last-added control, so `barra` claims the bottom, `top` the
            // top edge, `filtro` sits under it and `conteudo` fills the rest. Reordering these
            // `Add` calls changes the layout.
            Controls.Add(conteudo);
            Controls.Add(filtro);
            Controls.Add(top);
            Controls.Add(barra);
            // There is no `AcceptButton`. Enter is handled by the grid's `KeyDown` instead.
            CancelButton = btnCan;

            // The first load happens here, with empty search text and the period filter off.
            Recarregar();
            Shown += (_, _) => _txtBusca.Focus();  // busca é o foco principal
            UiTheme.Blindar(this);
        }

        private void Recarregar()
        {
            // Taking `.Date` drops the picker's time part. When the filter is off, both bounds are
            // passed as null.
            DateTime? de = _chkPeriodo.Checked ? _dtDe.Value.Date : null;
            DateTime? ate = _chkPeriodo.Checked ? _dtAte.Value.Date : null;
            // The repository receives the search text, the two optional bounds and 500 as its last
            // argument.
            _dados = CaixaSessaoRepositorio.Buscar(_txtBusca.Text, de, ate, 500).ToList();
            // Clearing the rows first means the grid holds only the current result, and any
            // previous selection is lost.
            _grid.Rows.Clear();
            foreach (var s in _dados)
            {
                // Values follow the column order. A blank closing time or operator shows "—". The
                // counted column shows "—" for open sessions, and otherwise the closing value, so
                // 150 becomes "R$ 150,00".
                int i = _grid.Rows.Add(s.Id, "Caixa " + s.Estacao,
                    s.Aberta ? "● Aberto" : "Fechado", s.AbertoEm,
                    string.IsNullOrWhiteSpace(s.FechadoEm) ? "—" : s.FechadoEm,
                    string.IsNullOrWhiteSpace(s.Operador) ? "—" : s.Operador,
                    "R$ " + s.ValorAbertura.ToString("N2", PtBr),
                    s.Aberta ? "—" : "R$ " + s.ValorFechamento.ToString("N2", PtBr));
                // Storing the session in `Tag` lets `Selecionar` work from `CurrentRow` alone,
                // whatever the row order.
                _grid.Rows[i].Tag = s;
                // Open sessions get a green status cell, so they stand out from closed ones.
                if (s.Aberta) _grid.Rows[i].Cells["Status"].Style.ForeColor = UiTheme.Verde;
            }
        }

        private void Selecionar()
        {
            // With no current row, or a `Tag` that is not a session, nothing happens and the
            // dialog stays open.
            if (_grid.CurrentRow?.Tag is not CaixaSessao s) return;
            Escolhida = s;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
