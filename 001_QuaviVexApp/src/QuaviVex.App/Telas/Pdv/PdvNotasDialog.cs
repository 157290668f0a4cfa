/*
 * Lists NFC-e fiscal notes issued at the point of sale and lets the user view, reprint or cancel
 * them. The dialog queries NotaFiscalRepositorio with the search text, the cash-register scope and
 * a period, then fills a grid whose rows each carry their NotaFiscal in Tag. Every filter change
 * re-runs that query through Recarregar. The actions work on the checked rows, or on the current
 * row when none is checked. Cancelling sends each note to the fiscal service with one shared
 * justification and reloads the grid afterwards so the new statuses show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv
{
using Permissoes = QuaviVex.Core.Permissoes;
    /// <summary>NFC-e já emitidas no PDV — Reimprimir ou Cancelar (SEFAZ).</summary>
    public sealed class PdvNotasDialog : Form
    {
        /// <summary>
        /// Fixed pt-BR culture, so values in the grid and footer use comma decimals whatever the
        /// machine's culture is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        private readonly TextBox _txt;
        private readonly CheckBox _chkTodosCaixas;
        private readonly ComboBox _cboPeriodo;
        private readonly DataGridView _grid;
        private readonly Label _lblRodape;
        /// <summary>
        /// Notes from the last query, in the same order as the grid rows.
        /// </summary>
        private List<NotaFiscal> _dados = new();
        private bool _todosMarcados;

        public PdvNotasDialog()
        {
            _txt = new TextBox { Font = new System.Drawing.Font("Segoe UI", 11f) };
            _txt.BorderStyle = BorderStyle.FixedSingle;
            _chkTodosCaixas = UiTheme.Checkbox("Todos os caixas");
            _cboPeriodo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 10f), FlatStyle = FlatStyle.Flat };
            _grid = new DataGridView();
            _lblRodape = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };

            Text = "NFC-e emitidas";
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; }
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(1020, 584);
            PdvModal.LimitarATela(this);

            // ---- cabeçalho: busca + filtros ----
            var topo = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo };
            _txt.SetBounds(16, 13, 320, 28);
            _txt.PlaceholderText = "Filtrar por número, chave ou cliente…";
            _txt.TextChanged += (_, _) => Recarregar();
            _chkTodosCaixas.SetBounds(352, 15, 150, 24);
            // Set before the CheckedChanged handler exists (and likewise SelectedIndex below), so
            // no reload runs while the grid is still unbuilt. The constructor loads the data once
            // at the end.
            _chkTodosCaixas.Checked = true;
            _chkTodosCaixas.CheckedChanged += (_, _) => Recarregar();
            var lblPer = new Label { Text = "Período:", AutoSize = true, ForeColor = UiTheme.Sub, Location = new System.Drawing.Point(516, 18) };
            _cboPeriodo.Items.AddRange(new object[] { "Hoje", "Últimos 7 dias", "Este mês", "Tudo" });
            _cboPeriodo.SelectedIndex = 0;
            _cboPeriodo.SetBounds(576, 13, 160, 28);
            _cboPeriodo.SelectedIndexChanged += (_, _) => Recarregar();
            topo.Controls.AddRange(new Control[] { _txt, _chkTodosCaixas, lblPer, _cboPeriodo });

            // ---- grade ----
            _grid.Dock = DockStyle.Fill;
            UiTheme.EstilizarGrade(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Column 0 is the only editable column. Marcadas and MarcarTodos reach it by index, so
            // it must stay first.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                HeaderText = "✓",
                FillWeight = 4f,
                ReadOnly = false,
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Caixa", FillWeight = 8f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Número", FillWeight = 10f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Série", FillWeight = 7f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emissão", FillWeight = 18f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", FillWeight = 15f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor", FillWeight = 13f, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Chave", FillWeight = 37f, ReadOnly = true });
            _grid.ReadOnly = false;

            // Commits a checkbox toggle at once, so the cell's Value already holds the new bool
            // when Marcadas reads it. This matters even if the cell is still in edit mode and a
            // keyboard shortcut fires.
            _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalhes(); };

            // ---- rodapé ----
            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = System.Drawing.Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnVerDetalhes = UiTheme.BotaoSecundario("Ver Detalhes");
            var btnReimprimir = UiTheme.BotaoPrimario("Reimprimir", UiTheme.Primaria);
            var btnTodos = UiTheme.BotaoSecundario("Marcar todos");
            var btnCancelar = UiTheme.BotaoPrimario("Cancelar", UiTheme.Vermelho);
            var btnFechar = UiTheme.BotaoSecundario("Fechar");
            btnVerDetalhes.Size = new System.Drawing.Size(130, 40);
            btnReimprimir.Size = new System.Drawing.Size(130, 40);
            btnTodos.Size = new System.Drawing.Size(130, 40);
            btnCancelar.Size = new System.Drawing.Size(140, 40);
            btnFechar.Size = new System.Drawing.Size(100, 40);
            btnVerDetalhes.Click += (_, _) => VerDetalhes();
            btnReimprimir.Click += (_, _) => Reimprimir();
            btnTodos.Click += (_, _) => MarcarTodos();
            btnCancelar.Click += (_, _) => Cancelar();
            btnFechar.Click += (_, _) => Close();
            rodape.Controls.Add(UiTheme.BarraDireita(btnFechar, btnCancelar, btnTodos, btnReimprimir, btnVerDetalhes));
            _lblRodape.Location = new System.Drawing.Point(16, 20);
            rodape.Controls.Add(_lblRodape);

            // Added before the footer and header, so the Fill panel takes only the space the
            // docked top and bottom panels leave.
            var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 4), BackColor = UiTheme.Fundo };
            corpo.Controls.Add(_grid);
            Controls.Add(corpo);
            Controls.Add(rodape);
            Controls.Add(topo);
            CancelButton = btnFechar;
            PdvModal.Cabecalho(this, "NFC-e emitidas", "🧾", UiTheme.Primaria);

            Recarregar();
            // Focusing the grid makes the Enter, F7 and Delete shortcuts work at once, since they
            // require grid focus.
            Shown += (_, _) => { if (_grid.Rows.Count > 0) _grid.Focus(); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter, F7 and Delete act only while the grid has focus, so typing in the filter box
            // is not intercepted. F3 works from anywhere and selects the filter text for
            // overwriting.
            switch (keyData)
            {
                case Keys.Enter when _grid.Focused: VerDetalhes(); return true;
                case Keys.F7 when _grid.Focused: Reimprimir(); return true;
                case Keys.Delete when _grid.Focused: Cancelar(); return true;
                case Keys.F3: _txt.Focus(); _txt.SelectAll(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Null when there is no current row or its Tag is not a NotaFiscal.
        /// </summary>
        private NotaFiscal? Selecionada => _grid.CurrentRow is { Index: >= 0 } r ? r.Tag as NotaFiscal : null;

        private void Recarregar()
        {
            // Station 0 stands for every register. Otherwise only the local register's notes are
            // listed.
            var estacao = _chkTodosCaixas.Checked ? 0 : EstacaoLocal.Atual.NumeroCaixa;
            DateTime hoje = DateTime.Today;
            // Both bounds are yyyy-MM-dd strings. "Últimos 7 dias" starts six days back, so today
            // counts as one of the seven days. "Este mês" starts on day 1. "Tudo" (index 3) leaves
            // both bounds null.
            string? desde = _cboPeriodo.SelectedIndex switch
            {
                0 => hoje.ToString("yyyy-MM-dd"),
                1 => hoje.AddDays(-6).ToString("yyyy-MM-dd"),
                2 => new DateTime(hoje.Year, hoje.Month, 1).ToString("yyyy-MM-dd"),
                _ => null,
            };
            string? ate = _cboPeriodo.SelectedIndex == 3 ? null : hoje.ToString("yyyy-MM-dd");

            // At most 500 notes are fetched per query. The grid is rebuilt from scratch each time.
            _dados = NotaFiscalRepositorio.ListarNfceDoPdv(_txt.Text, estacao, desde, ate, 500).ToList();
            _grid.Rows.Clear();
            decimal total = 0;
            int autorizadas = 0;
            foreach (var n in _dados)
            {
                // Only AUTORIZADA notes count toward the footer's count and total. Every other
                // status is still listed, in red.
                bool autorizada = n.Status == "AUTORIZADA";
                if (autorizada) { total += n.ValorTotal; autorizadas++; }
                string estLabel = n.Estacao > 0 ? $"Caixa {n.Estacao}" : "—";
                // The values follow the column order, with false for the checkbox. Every reload
                // starts with all rows unchecked.
                int idx = _grid.Rows.Add(false, estLabel, n.Numero, n.Serie, n.DataEmissao, n.Status, "R$ " + n.ValorTotal.ToString("N2", PtBr), n.Chave);
                // The note travels with its row, so selection and marking never depend on row
                // positions in _dados.
                _grid.Rows[idx].Tag = n;
                if (!autorizada) _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            }
            string origem = (_chkTodosCaixas.Checked ? "Todos os caixas" : EstacaoLocal.Atual.Rotulo) + " · " + _cboPeriodo.Text;
            // The money total appears only when the user has the "Visualizar Totais" PDV
            // permission. The authorized count is always shown.
            _lblRodape.Text = Permissoes.Pdv("Visualizar Totais")
                ? $"{origem}  —  {autorizadas} autorizada(s)  ·  Total: R$ {total.ToString("N2", PtBr)}"
                : $"{origem}  —  {autorizadas} autorizada(s)";
        }

        private void VerDetalhes()
        {
            var n = Selecionada; if (n == null) return;
            // The detail view needs the originating sale. If it cannot be loaded, a message is
            // shown instead.
            var venda = VendaRepositorio.Obter(n.VendaId);
            if (venda == null) { MessageBox.Show(this, "Venda de origem não encontrada.", "PDV"); return; }
            using var dlg = new PdvVendaDetalheDialog(venda, n);
            dlg.ShowDialog(this);
        }

        private void MarcarTodos()
        {
            // The same value goes to every row. A second click therefore clears the marks the
            // first one set.
            _todosMarcados = !_todosMarcados;
            foreach (DataGridViewRow r in _grid.Rows) r.Cells[0].Value = _todosMarcados;
        }

        /// <summary>
        /// Yields the notes of rows whose checkbox holds true. Rows never toggled also hold false
        /// from the initial Rows.Add.
        /// </summary>
        private IEnumerable<NotaFiscal> Marcadas()
        {
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.Cells[0].Value is bool b && b && r.Tag is NotaFiscal n) yield return n;
        }

        /// <summary>
        /// Checked rows take priority. The current row is used only when nothing is checked, and
        /// the result is empty when neither exists.
        /// </summary>
        private List<NotaFiscal> Alvos()
        {
            var marcadas = Marcadas().ToList();
            if (marcadas.Count > 0) return marcadas;
            var sel = Selecionada; return sel == null ? new List<NotaFiscal>() : new List<NotaFiscal> { sel };
        }

        private void Reimprimir()
        {
            var alvos = Alvos();
            if (alvos.Count == 0) { MessageBox.Show(this, "Marque (✓) ou selecione ao menos uma NFC-e.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // A null format means the user dismissed the chooser, so nothing is printed.
            var formato = NfceImpressaoUi.Escolher(this);
            if (formato == null) return;

            int okQtd = 0;
            Cursor = Cursors.WaitCursor;
            foreach (var n in alvos)
            {
                var venda = VendaRepositorio.Obter(n.VendaId);
                // A note whose sale cannot be loaded is skipped silently and not counted as
                // reprinted.
                if (venda == null) continue;
                try
                {
                    // A4 goes through NfceImpressaoUi.AbrirA4. The other format prints the receipt
                    // from the note, the sale and its payments.
                    if (formato == NfceImpressaoUi.Formato.A4)
                        NfceImpressaoUi.AbrirA4(this, n);
                    else
                        CupomNfcePrinter.Imprimir(n, venda, VendaRepositorio.Pagamentos(venda.Id), 0m, false, false);
                    // Counted only when printing did not throw. A failure moves straight on to the
                    // next note.
                    okQtd++;
                }
                catch { /* segue para a próxima */ }
            }
            Cursor = Cursors.Default;
            // The summary appears only for batches. A single reprint gives no confirmation
            // message.
            if (alvos.Count > 1)
                MessageBox.Show(this, $"{okQtd} de {alvos.Count} NFC-e reimpressa(s).", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void Cancelar()
        {
            // Only authorized notes can be cancelled. Others among the targets are dropped here,
            // without a message, before the count is shown.
            var alvos = Alvos().Where(n => n.Status == "AUTORIZADA").ToList();
            if (alvos.Count == 0)
            {
                MessageBox.Show(this, "Marque (✓) ou selecione ao menos uma NFC-e AUTORIZADA para cancelar.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, $"Cancelar {alvos.Count} NFC-e na SEFAZ?\n\nEsta ação é definitiva e será enviada à SEFAZ para cada nota.",
                    "Cancelamento NFC-e", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // One justification applies to every note in the batch.
            using var dlg = new PdvTextoDialog($"Justificativa do cancelamento (mín. 15 caracteres) — vale para as {alvos.Count} nota(s)", "", required: true);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The 15-character minimum is checked on the trimmed text, so surrounding spaces do
            // not count toward it.
            if (dlg.Texto.Trim().Length < 15)
            {
                MessageBox.Show(this, "A justificativa do cancelamento deve ter no mínimo 15 caracteres.", "Cancelamento NFC-e",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int okQtd = 0;
            var erros = new List<string>();
            Cursor = Cursors.WaitCursor;
            foreach (var n in alvos)
            {
                try
                {
                    var ev = Core.Fiscal.NotaFiscalService.CancelarNota(n.Id, dlg.Texto);
                    // Status codes 128, 135 and 155 count as cancelled. Any other code is listed
                    // with its reason.
                    if (ev.CStat is 128 or 135 or 155) okQtd++;
                    else erros.Add($"Nº {n.Numero}: {ev.CStat} — {ev.Motivo}");
                }
                catch (Exception ex) { erros.Add($"Nº {n.Numero}: {ex.Message}"); }
            }
            Cursor = Cursors.Default;
            // Reloads before the summary, so the grid already shows the updated statuses when the
            // user reads the result.
            Recarregar();
            string msg = $"{okQtd} de {alvos.Count} NFC-e cancelada(s).";
            // At most ten failures are listed, so a large batch keeps the message box readable.
            // The count still covers all of them.
            if (erros.Count > 0) msg += "\n\nNão canceladas:\n" + string.Join("\n", erros.Take(10));
            MessageBox.Show(this, msg, "Cancelamento NFC-e", MessageBoxButtons.OK, erros.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
