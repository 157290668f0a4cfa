/*
 * Dialog for returning items from a sale: the operator picks a sale, types how many units of each
 * product to return, and registers the return. When the dialog is shown it opens the sale picker.
 * SelecionarVenda then fills the grid with each product's available quantity, which is the
 * quantity sold minus the quantity already returned. Each finished cell edit goes through
 * RecalcularLinha, which caps the quantity and refreshes the total. Registrar reads the rows back
 * into DevolucaoItem objects, asks for confirmation and passes a Devolucao with those items to
 * DevolucaoRepositorio. Every grid value is stored as a pt-BR formatted string and parsed back
 * with Dec.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using WForms = global::System.Windows.Forms;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>
    /// Most of the dialog's state lives in the grid cells. _venda stays null until a sale is
    /// picked, and Registrar refuses to continue until then.
    /// </summary>
    public sealed class PdvDevolucaoDialog : WForms.Form
    {
        private readonly WForms.DataGridView _grid = new();
        private readonly CaixaArredondada _txtVenda = new(false);
        /// <summary>
        /// This box is editable only when the chosen sale has no identified customer (ClienteId not
        /// above zero), so a name can be typed for the credit.
        /// </summary>
        private readonly CaixaArredondada _txtCliente = new(false);
        private readonly CaixaArredondada _txtTelefone = new(false);
        /// <summary>
        /// Starts hidden and shares its x = 640 position with _txtTelefone. SelecionarVenda shows
        /// both only for unidentified customers.
        /// </summary>
        private readonly WForms.Label _lblTelefone = new() { Text = "Telefone", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(640, 0), Visible = false };
        private readonly CaixaArredondada _txtMotivo = new(false);
        private readonly ComboArredondado _cboDepDev = new();
        /// <summary>
        /// Holds the deposits in the same order as the combo items, so combo index i maps to
        /// _depsDev[i].id in DepDevSel.
        /// </summary>
        private readonly List<(int id, string nome)> _depsDev = new();
        private readonly WForms.Label _lblTotal = new();
        private Venda _venda;

        public PdvDevolucaoDialog()
        {
            Text = "Devolução de Venda";
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            StartPosition = WForms.FormStartPosition.CenterParent;
            FormBorderStyle = WForms.FormBorderStyle.Sizable;
            MinimizeBox = false; ShowInTaskbar = false;
            BackColor = UiTheme.Cartao; Font = UiTheme.Base;
            ClientSize = new Size(820, 600); MinimumSize = new Size(680, 500);
            // An icon is applied only when IconeApp returns one; otherwise the form keeps its
            // default.
            var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; }

            var header = new WForms.Panel { Dock = WForms.DockStyle.Top, Height = 64 };
            // The header draws its gradient and title on every paint, and the using statements
            // dispose the brush and font each time.
            header.Paint += (_, e) =>
            {
                using var br = new global::System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 90f);
                e.Graphics.FillRectangle(br, header.ClientRectangle);
                using var f = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
                e.Graphics.DrawString("↩  Devolução de Venda", f, Brushes.White, 20, 18);
            };

            // Holds the sale selection row at its top and the reason/deposit row at its bottom.
            var top = new WForms.Panel { Dock = WForms.DockStyle.Top, Height = 146, BackColor = UiTheme.Cartao, Padding = new WForms.Padding(20, 12, 20, 8) };
            var selRow = new WForms.Panel { Dock = WForms.DockStyle.Top, Height = 62, BackColor = UiTheme.Cartao };
            var btnSel = UiTheme.BotaoPrimario("Selecionar venda…");
            btnSel.Height = 34; btnSel.Width = 170; btnSel.Location = new Point(0, 20);
            btnSel.Click += (_, _) => SelecionarVenda();
            var lv = Rot("Venda", 184);
            // The sale number is display-only; the only way to change the sale is the picker
            // button.
            _txtVenda.SetBounds(184, 20, 150, 34); _txtVenda.Campo.ReadOnly = true;
            var lc = Rot("Cliente", 348);
            _txtCliente.SetBounds(348, 20, 400, 34); _txtCliente.Campo.ReadOnly = true;

            // telefone — só para clientes não identificados
            _txtTelefone.SetBounds(640, 20, 150, 34); _txtTelefone.Visible = false;
            selRow.Controls.AddRange(new WForms.Control[] { btnSel, lv, _txtVenda, lc, _txtCliente, _lblTelefone, _txtTelefone });

            var bottom = new WForms.Panel { Dock = WForms.DockStyle.Bottom, Height = 58, BackColor = UiTheme.Cartao };
            var lm = Rot("Motivo da devolução", 0);
            _txtMotivo.SetBounds(0, 20, 560, 34);
            bottom.Controls.AddRange(new WForms.Control[] { lm, _txtMotivo });

            // depósito de retorno do estoque — só aparece se houver mais de 1
            _depsDev.Clear();
            // The combo is built only when there is more than one deposit. With one or none it
            // stays empty and DepDevSel falls back to 0.
            foreach (var d in DepositoRepositorio.Listar(true)) _depsDev.Add((d.Id, d.Nome));
            if (_depsDev.Count > 1)
            {
                var lblDepDev = Rot("Depósito (retorno)", 580);
                _cboDepDev.Combo.DropDownStyle = WForms.ComboBoxStyle.DropDownList;
                _cboDepDev.SetBounds(580, 20, 280, 34);
                _cboDepDev.Items.Clear();
                foreach (var op in _depsDev) _cboDepDev.Items.Add(op.nome);
                // The first deposit is preselected, so a return always has a deposit once the
                // combo is shown.
                _cboDepDev.SelectedIndex = 0;
                bottom.Controls.AddRange(new WForms.Control[] { lblDepDev, _cboDepDev });
            }
            top.Controls.Add(bottom);
            top.Controls.Add(selRow);

            // ---- grade de itens
            var mid = new WForms.Panel { Dock = WForms.DockStyle.Fill, BackColor = UiTheme.Cartao, Padding = new WForms.Padding(20, 0, 20, 8) };
            _grid.Dock = WForms.DockStyle.Fill;
            UiTheme.EstilizarGrade(_grid);
            _grid.AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
            _grid.EditMode = global::System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            // ProdutoId and VariacaoId are hidden columns that carry ids for Registrar, which
            // reads them back with Int.
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "ProdutoId", Visible = false });
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "VariacaoId", Visible = false });
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 12, ReadOnly = true });
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "Produto", HeaderText = "Produto", FillWeight = 40, ReadOnly = true });
            // Despite the name "Vendida", this column holds the quantity still available to
            // return, and RecalcularLinha caps the typed quantity against it.
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "Vendida", HeaderText = "Disponível", FillWeight = 12, ReadOnly = true, DefaultCellStyle = new WForms.DataGridViewCellStyle { Alignment = WForms.DataGridViewContentAlignment.MiddleCenter, ForeColor = UiTheme.Sub } });
            // Devolver is the only editable column, tinted so the operator sees where to type.
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "Devolver", HeaderText = "Devolver", FillWeight = 12, DefaultCellStyle = new WForms.DataGridViewCellStyle { Alignment = WForms.DataGridViewContentAlignment.MiddleCenter, BackColor = Color.FromArgb(255, 252, 235) } });
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "VlrUnit", HeaderText = "Vlr Unit", FillWeight = 12, ReadOnly = true, DefaultCellStyle = new WForms.DataGridViewCellStyle { Alignment = WForms.DataGridViewContentAlignment.MiddleCenter } });
            _grid.Columns.Add(new WForms.DataGridViewTextBoxColumn { Name = "VlrDev", HeaderText = "Vlr Devolução", FillWeight = 14, ReadOnly = true, DefaultCellStyle = new WForms.DataGridViewCellStyle { Alignment = WForms.DataGridViewContentAlignment.MiddleCenter } });
            _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) RecalcularLinha(_grid.Rows[e.RowIndex]); };
            // The grid reuses the same editing TextBox across edits, so the handler is removed
            // before it is added to keep SoNumero from being attached several times.
            _grid.EditingControlShowing += (_, e) => { if (e.Control is WForms.TextBox tb) { tb.KeyPress -= SoNumero; tb.KeyPress += SoNumero; } };
            // Enter in the Devolver column commits the edit and jumps to the next row's Devolver
            // cell. On the last row it only commits. Suppressing the key stops the grid's own
            // Enter handling from also moving the selection.
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == global::System.Windows.Forms.Keys.Enter)
                {
                    var cc = _grid.CurrentCell;
                    if (cc == null) return;
                    if (_grid.Columns[cc.ColumnIndex].Name == "Devolver")
                    {
                        _grid.EndEdit();
                        if (cc.RowIndex + 1 < _grid.Rows.Count) Focar(cc.RowIndex + 1);
                        e.Handled = e.SuppressKeyPress = true;
                    }
                }
            };
            mid.Controls.Add(_grid);

            var foot = new WForms.Panel { Dock = WForms.DockStyle.Bottom, Height = 60, BackColor = UiTheme.Fundo };
            foot.Controls.Add(new WForms.Panel { Dock = WForms.DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            _lblTotal.AutoSize = true; _lblTotal.Font = new Font("Segoe UI Semibold", 12f); _lblTotal.ForeColor = UiTheme.Texto;
            _lblTotal.Location = new Point(20, 20);
            var btnReg = UiTheme.BotaoPrimario("Registrar devolução", UiTheme.Acento); btnReg.Width = 210;
            var btnCan = UiTheme.BotaoSecundario("Cancelar");
            btnReg.Click += (_, _) => Registrar();
            btnCan.Click += (_, _) => { DialogResult = WForms.DialogResult.Cancel; Close(); };
            foot.Controls.Add(UiTheme.BarraDireita(btnReg, btnCan));
            foot.Controls.Add(_lblTotal);

            // Docking is applied from the last-added control backward. The header takes the top
            // edge first, top sits under it, foot takes the bottom and mid fills the rest, so
            // changing the order of these adds changes the layout.
            Controls.Add(mid);
            Controls.Add(foot);
            Controls.Add(top);
            Controls.Add(header);
            // Escape acts as the Cancelar button.
            CancelButton = btnCan;

            _lblTotal.Text = "Total da devolução: R$ 0,00";
            // The sale picker opens as soon as the dialog appears, rather than waiting for a
            // click.
            Shown += (_, _) => SelecionarVenda();
        }

        /// <summary>
        /// Builds a caption label at y = 0 that sits above a field placed at y = 20, at the same x.
        /// </summary>
        private WForms.Label Rot(string t, int x) =>
            new() { Text = t, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(x, 0) };

        // ---------------- seleção da venda
        private void SelecionarVenda()
        {
            // If the picker returns null, the previous sale and grid stay as they were.
            var v = SeletorVenda.Escolher(this, "FATURAMENTO", true);
            if (v == null) return;
            _venda = v;
            _txtVenda.Text = "nº " + v.Numero;
            bool identificado = v.ClienteId > 0;
            _txtCliente.Campo.ReadOnly = identificado;
            // For unidentified customers the name box narrows to 280, so it ends at 628 (348 +
            // 280) and leaves room for the phone field at 640.
            _txtCliente.Width = identificado ? 400 : 280;
            _lblTelefone.Visible = _txtTelefone.Visible = !identificado;
            if (!identificado)
            {
                _txtCliente.Text = "";
                _txtCliente.Campo.PlaceholderText = "Nome do cliente (p/ o crédito)";
                _txtTelefone.Text = "";
                _txtTelefone.Campo.PlaceholderText = "(opcional)";
            }
            else _txtCliente.Text = v.ClienteNome;

            _grid.Rows.Clear();
            // Maps (product id, variation id) to the quantity already returned for this sale, so
            // repeated returns cannot exceed what was sold.
            var jaDev = DevolucaoRepositorio.DevolvidoPorVenda(v.Id);
            // Only rows of type "P" with a positive RefId are listed; other item types never reach
            // the grid.
            foreach (var it in VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "P" && i.RefId > 0))
            {
                // Example: sold 5 and already returned 2, so 3 are available. Items with 0 left
                // are skipped.
                decimal disp = it.Quantidade - (jaDev.TryGetValue((it.RefId, it.VariacaoId), out var d) ? d : 0);
                if (disp <= 0) continue;
                string desc = string.IsNullOrWhiteSpace(it.VariacaoDescricao) ? it.Descricao : it.Descricao + " — " + it.VariacaoDescricao;
                // Cells are filled in column order. Devolver and VlrDev start blank, so the row
                // adds nothing to the total until a quantity is typed.
                _grid.Rows.Add(it.RefId, it.VariacaoId, it.Codigo, desc, disp.ToString("N2", PtBr), "", it.ValorUnitario.ToString("N2", PtBr), "");
            }
            AtualizarTotal();
            // If every item has been fully returned, the sale stays selected with an empty grid,
            // and Registrar will then complain that no quantity was given.
            if (_grid.Rows.Count == 0)
            {
                WForms.MessageBox.Show(this, $"A venda nº {v.Numero} já foi totalmente devolvida — não há itens disponíveis para devolver.",
                    "Devolução", WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Information);
                return;
            }
            // Focusing is deferred until the picker has closed and pending messages have run;
            // otherwise the edit could start before the dialog has focus.
            BeginInvoke(new global::System.Action(() => Focar(0)));
        }

        // ---------------- totais
        private void RecalcularLinha(global::System.Windows.Forms.DataGridViewRow r)
        {
            decimal disp = Dec(r.Cells["Vendida"].Value?.ToString());
            decimal q = Dec(r.Cells["Devolver"].Value?.ToString());
            if (q < 0) q = 0;
            // Example: 3 available and 5 typed, so the cell is rewritten as "3,00" and 3 is used.
            if (q > disp) { q = disp; r.Cells["Devolver"].Value = q.ToString("N2", PtBr); }
            decimal vu = Dec(r.Cells["VlrUnit"].Value?.ToString());
            // Example: 3 × 12,50 gives "R$ 37,50". The cell stays blank when the quantity is 0.
            r.Cells["VlrDev"].Value = q > 0 ? "R$ " + (q * vu).ToString("N2", PtBr) : "";
            AtualizarTotal();
        }
        /// <summary>
        /// Recomputes the total from every row's Devolver and VlrUnit cells, so it reflects the
        /// grid as a whole rather than a running sum.
        /// </summary>
        private void AtualizarTotal()
        {
            decimal t = 0m;
            foreach (global::System.Windows.Forms.DataGridViewRow r in _grid.Rows)
                t += Dec(r.Cells["Devolver"].Value?.ToString()) * Dec(r.Cells["VlrUnit"].Value?.ToString());
            _lblTotal.Text = "Total da devolução: R$ " + t.ToString("N2", PtBr);
        }

        // ---------------- registrar
        private void Registrar()
        {
            if (_venda == null) { WForms.MessageBox.Show(this, "Selecione a venda de origem.", "Devolução", WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning); return; }
            // Commits a quantity still being typed. EndEdit raises CellEndEdit, so the cap in
            // RecalcularLinha applies before the rows are read.
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();

            var itens = new List<DevolucaoItem>();
            foreach (global::System.Windows.Forms.DataGridViewRow r in _grid.Rows)
            {
                decimal q = Dec(r.Cells["Devolver"].Value?.ToString());
                // Rows that are blank, zero or unparsable are left out of the return.
                if (q <= 0) continue;
                decimal vu = Dec(r.Cells["VlrUnit"].Value?.ToString());
                itens.Add(new DevolucaoItem
                {
                    ProdutoId = Int(r, "ProdutoId"), VariacaoId = Int(r, "VariacaoId"),
                    Codigo = r.Cells["Codigo"].Value?.ToString() ?? "", Descricao = r.Cells["Produto"].Value?.ToString() ?? "",
                    Quantidade = q, ValorUnitario = vu, ValorTotal = System.Math.Round(q * vu, 2)
                });
            }
            if (itens.Count == 0) { WForms.MessageBox.Show(this, "Informe a quantidade a devolver em ao menos um item.", "Devolução", WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning); return; }

            decimal total = itens.Sum(i => i.ValorTotal);
            // Any answer other than Yes aborts with nothing saved.
            if (WForms.MessageBox.Show(this, $"Registrar a devolução de {itens.Count} item(ns) — R$ {total.ToString("N2", PtBr)}?\n\nEstoque volta ao saldo e é gerado um crédito ao cliente.",
                    "Confirmar devolução", WForms.MessageBoxButtons.YesNo, WForms.MessageBoxIcon.Question) != WForms.DialogResult.Yes) return;

            bool ident = _venda.ClienteId > 0;
            // An unidentified customer with a blank name is recorded as "Consumidor".
            string nomeCli = ident ? _venda.ClienteNome : (string.IsNullOrWhiteSpace(_txtCliente.Text) ? "Consumidor" : _txtCliente.Text.Trim());
            var dev = new Devolucao
            {
                Data = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                VendaOrigemId = _venda.Id, VendaTipo = _venda.Tipo, VendaNumero = _venda.Numero,
                ClienteId = _venda.ClienteId, ClienteNome = nomeCli,
                Telefone = ident ? "" : _txtTelefone.Text.Trim(),
                Motivo = _txtMotivo.Text.Trim(), Usuario = Sessao.Usuario, DepositoId = DepDevSel()
            };
            // The record is saved before the print prompt, so declining to print does not undo the
            // return. The dialog closes with OK either way.
            DevolucaoRepositorio.Registrar(dev, itens);

            if (WForms.MessageBox.Show(this, "Devolução registrada. Crédito de R$ " + total.ToString("N2", PtBr) + " gerado.\n\nImprimir o comprovante de crédito para o cliente?", "Devolução",
                    WForms.MessageBoxButtons.YesNo, WForms.MessageBoxIcon.Information) == WForms.DialogResult.Yes)
                ComprovanteCreditoImpressao.MostrarComEscolha(this, dev, itens);
            DialogResult = WForms.DialogResult.OK;
            Close();
        }

        private int DepDevSel()
        {
            int i = _cboDepDev.SelectedIndex;
            // Returns 0 whenever the combo index does not match a loaded deposit, for example when
            // the combo was never filled.
            return i >= 0 && i < _depsDev.Count ? _depsDev[i].id : 0;
        }

        // ---------------- utilitários
        private void Focar(int row)
        {
            // Rows outside the grid are ignored, which also covers an empty grid when Focar(0) is
            // queued.
            if (row < 0 || row >= _grid.Rows.Count) return;
            _grid.ClearSelection();
            _grid.Rows[row].Selected = true;
            // If the cell cannot become current, the method returns without starting an edit.
            try { _grid.CurrentCell = _grid.Rows[row].Cells["Devolver"]; } catch { return; }
            if (!_grid.Focused) _grid.Focus();
            _grid.BeginEdit(true);
            // Selecting the text means typing replaces the previous quantity instead of appending
            // to it.
            if (_grid.EditingControl is WForms.TextBox tb) tb.SelectAll();
        }
        /// <summary>
        /// Returns 0 for a null, empty or non-integer cell value.
        /// </summary>
        private static int Int(global::System.Windows.Forms.DataGridViewRow r, string col) => int.TryParse(r.Cells[col].Value?.ToString(), out var v) ? v : 0;
        private static decimal Dec(string s)
        {
            var t = s ?? "";
            // A value with no comma has its dots turned into commas, so "12.5" parses as 12,5 and
            // "1.234" parses as 1,234. A value that contains a comma, such as "1.234,56", is
            // parsed as pt-BR and gives 1234,56.
            if (!t.Contains(',')) t = t.Replace('.', ',');
            // A null, empty or unparsable value gives 0.
            return decimal.TryParse(t, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;
        }
        private static void SoNumero(object sender, global::System.Windows.Forms.KeyPressEventArgs e)
        { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ',' && e.KeyChar != '.') e.Handled = true; }
        /// <summary>
        /// The pt-BR culture is shared by all formatting and parsing, with a comma as the decimal
        /// separator and a dot for thousands.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    }
}
