/*
 * Shows a modal WinForms dialog that lists one row per product variation and lets the user edit
 * each row's barcode, price and active flag, while the stock column stays read-only and changes
 * only through stock movements. The constructor loads the saved variations; if there are none, it
 * records the product's current balance and builds rows from the product's characteristics. Gerar
 * and Salvar both copy grid edits back into _variacoes through ColetarDoGrid first, which relies
 * on grid row i and list item i staying in the same order. Salvar persists the list and, when a
 * legacy balance was recorded, passes it to MigrarSaldoLegado to be split across the active
 * variations before the dialog closes with OK. The "Editar produto…" button also closes with OK,
 * but it sets AbrirProduto so the caller can tell the two cases apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos
{
    /// <summary>
    /// Grade de variações do produto saindo das características marcadas na aba Outras.
    /// O usuário edita código de barras e preço por variação — nenhum campo obriga preenchimento
    /// no cadastro (vazio herda o preço base). O estoque de cada variação sai com zero e é
    /// movimentado aqui (entrada) — nunca é digitado no preenchimento.
    /// </summary>
    public sealed class GradeVariacoesDialog : Form
    {
        private readonly int _produtoId;
        private readonly string _produtoNome;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _lblTotal = new Label();
        /// <summary>
        /// Working list that the grid mirrors by position: Bind rebuilds the rows from it in order,
        /// and ColetarDoGrid writes each row back to the item at the same index.
        /// </summary>
        private List<ProdutoVariacao> _variacoes;
        /// <summary>
        /// Set only when the product had no variations at open. Salvar resets it to zero after the
        /// migration runs.
        /// </summary>
        private decimal _saldoLegado;   // estoque do produto antes de virar grade (distribuído no salvar)

        /// <summary>True se o usuário pediu para abrir a aba Outras do produto (para criar as características).</summary>
        public bool AbrirProduto { get; private set; }

        /// <summary>
        /// The same culture formats values with N2 and parses them in Dec, so text such as
        /// "1.234,50" round-trips to 1234.50.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        public GradeVariacoesDialog(int produtoId, string produtoNome)
        {
            _produtoId = produtoId;
            _produtoNome = produtoNome;
            // When nothing is stored yet, the simple-product balance is kept for later migration.
            // A product that cannot be found yields 0, which turns the migration off.
            _variacoes = ProdutoVariacaoRepositorio.DoProduto(produtoId);
            if (_variacoes.Count == 0)
                _saldoLegado = ProdutoRepositorio.Obter(produtoId)?.Saldo ?? 0;

            Text = "Grade / Variações";
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = UiTheme.Cartao;
            Font = UiTheme.Base;
            ClientSize = new Size(920, 580);

            var icone = UiTheme.IconeApp();
            if (icone != null) { Icon = icone; ShowIcon = true; }

            // Header.
            var header = new Panel { Dock = DockStyle.Top, Height = 84 };
            // Runs on every repaint: it fills the gradient and redraws both text lines. The fonts
            // and the brush are created and disposed inside each paint, and the product name is
            // cut at 70 characters.
            header.Paint += (_, e) =>
            {
                using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle,
                          UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 90f))
                    e.Graphics.FillRectangle(fill, header.ClientRectangle);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var f1 = new Font("Segoe UI Semibold", 15f, FontStyle.Bold))
                using (var f2 = new Font("Segoe UI", 9.5f))
                using (var b2 = new SolidBrush(Color.FromArgb(223, 227, 255)))
                {
                    e.Graphics.DrawString("Grade / Variações", f1, Brushes.White, 24, 18);
                    e.Graphics.DrawString(Truncar(_produtoNome, 70), f2, b2, 25, 50);
                }
            };

            // Rodapé antes do grid (Dock=Fill por último).
            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = UiTheme.Fundo };
            // One-pixel line along the top edge that separates the footer from the grid.
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            _lblTotal.AutoSize = true; _lblTotal.Font = UiTheme.Negrito; _lblTotal.ForeColor = UiTheme.Texto;
            _lblTotal.Location = new Point(24, 22);

            var btnSalvar    = new BotaoArredondado { Text = "Salvar Grade", Raio = 12, Width = 150, Height = 40,
                                   FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10f),
                                   ForeColor = Color.White, BackColor = UiTheme.Acento };
            btnSalvar.Click += (_, _) => Salvar();
            var btnCancelar  = new BotaoArredondado { Text = "Cancelar", Raio = 12, Width = 120, Height = 40,
                                   FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75f),
                                   ForeColor = UiTheme.Texto, BackColor = UiTheme.Cartao,
                                   CorBorda = UiTheme.BordaForte, DialogResult = DialogResult.Cancel };
            // Atalho para a aba Outras (onde ficam as características que formam a grade).
            var btnEditarProduto = new BotaoArredondado { Text = "Editar produto…", Raio = 12, Width = 150,
                                       Height = 40, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75f),
                                       ForeColor = UiTheme.Primaria, BackColor = UiTheme.Cartao,
                                       CorBorda = UiTheme.Primaria };
            // Leaves without saving grid edits. The caller reads AbrirProduto to open the
            // product's Outras tab instead of treating OK as a save.
            btnEditarProduto.Click += (_, _) =>
            {
                AbrirProduto = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            // Keeps the buttons right-aligned. With a 920-pixel footer, Salvar sits at
            // 920-24-150=746, Cancelar at 746-8-120=618 and Editar produto at 618-8-150=460.
            rodape.Resize += (_, _) =>
            {
                btnSalvar.Location = new Point(rodape.Width - 24 - btnSalvar.Width, 11);
                btnCancelar.Location = new Point(btnSalvar.Left - 8 - btnCancelar.Width, 11);
                btnEditarProduto.Location = new Point(btnCancelar.Left - 8 - btnEditarProduto.Width, 11);
            };
            rodape.Controls.Add(_lblTotal);
            rodape.Controls.Add(btnSalvar);
            rodape.Controls.Add(btnCancelar);
            rodape.Controls.Add(btnEditarProduto);
            // Same layout as the Resize handler, called once at once so the buttons have a
            // position before any resize event fires.
            void Position()
            {
                btnSalvar.Location = new Point(rodape.Width - 24 - btnSalvar.Width, 11);
                btnCancelar.Location = new Point(btnSalvar.Left - 8 - btnCancelar.Width, 11);
                btnEditarProduto.Location = new Point(btnCancelar.Left - 8 - btnEditarProduto.Width, 11);
            }
            Position();

            // Área do grid.
            var centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao,
                                     Padding = new Padding(24, 12, 24, 8) };

            var barra = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.Cartao };
            var btnGerar     = new BotaoArredondado { Text = "Gerar / Atualizar da grade", Raio = 10, Width = 240,
                                   Height = 34, Location = new Point(0, 4), BackColor = UiTheme.Fundo,
                                   ForeColor = UiTheme.Primaria, CorBorda = UiTheme.Primaria,
                                   FlatStyle = FlatStyle.Flat };
            btnGerar.Click += (_, _) => Gerar();
            // The x position 920-48-200=672 removes the centre panel's left and right padding
            // (24+24) and the button width. The right anchor then keeps it flush as the width
            // changes.
            var btnMov       = new BotaoArredondado { Text = "Movimentar estoque…", Raio = 10, Width = 200,
                                   Height = 34, Location = new Point(ClientSize.Width - 48 - 200, 4),
                                   Anchor = AnchorStyles.Top | AnchorStyles.Right,
                                   BackColor = UiTheme.Fundo, ForeColor = UiTheme.Acento,
                                   CorBorda = UiTheme.Acento, FlatStyle = FlatStyle.Flat };
            btnMov.Click += (_, _) => MovimentarSelecionada();
            var lblMov = new Label { Text = "Estoque muda só por movimentação. Selecione a variação e "
                                          + "clique em Movimentar estoque.",
                                     AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base,
                                     Location = new Point(btnGerar.Right + 12, 12) };
            barra.Controls.Add(btnGerar);
            barra.Controls.Add(lblMov);
            barra.Controls.Add(btnMov);

            // RowIndex is -1 on the header row, so a double-click there does not open a movement.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) MovimentarSelecionada(); };

            _grid.Dock = DockStyle.Fill;
            UiTheme.EstilizarGrade(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.RowHeadersVisible = false;
            // Only the description and stock columns are read-only. The Name values are the keys
            // that ColetarDoGrid and AtualizarTotal use to read cells.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Variação",
                FillWeight = 30, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CodigoBarras", HeaderText = "Cód. Barras",
                FillWeight = 22 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saldo", HeaderText = "Estoque", FillWeight = 15,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight,
                    ForeColor = UiTheme.Sub } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Preco", HeaderText = "Preço (0 = herda)", FillWeight = 20,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Ativo", HeaderText = "Ativo", FillWeight = 10 });
            // Sorting would reorder the rows and break the index match between the grid and
            // _variacoes.
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Keeps the footer total current after each cell edit.
            _grid.CellEndEdit += (_, _) => AtualizarTotal();

            // Fill controls are added before the docked ones so the toolbar and the outer header
            // and footer take their edges first and the fill gets the rest.
            centro.Controls.Add(_grid);
            centro.Controls.Add(barra);

            Controls.Add(centro);
            Controls.Add(rodape);
            Controls.Add(header);
            // Enter triggers Salvar and Esc triggers Cancelar, which closes with Cancel through
            // its DialogResult.
            AcceptButton = btnSalvar;
            CancelButton = btnCancelar;

            // On first open, rows are built from the characteristics without a warning. Otherwise
            // the stored variations are shown as they are.
            if (_variacoes.Count == 0)
                Gerar(silencioso: true);   // primeira vez: gera da grade sem avisar se não houver características
            else
                Bind();
            UiTheme.Blindar(this);
        }

        /// <summary>
        /// Regenerates rows from the product's characteristic definitions. With no definitions, it
        /// warns only when not silent and rebinds the current list unchanged.
        /// </summary>
        private void Gerar(bool silencioso = false)
        {
            var defs = ProdutoCaracteristicaRepositorio.Obter(_produtoId);
            if (defs.Count == 0)
            {
                if (!silencioso)
                    MessageBox.Show(this, "Este produto ainda não tem Características marcadas (Cor, Tamanho…).\n\n"
                        + "Vá na aba Outras, marque os valores da grade e salve o produto; depois volte aqui.",
                        "Grade", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Bind();
                return;
            }
            // Preserva o que o usuário já digitou no grid antes de regerar.
            ColetarDoGrid();
            // Receives the current list, including the edits just collected, along with the
            // definitions. The returned list replaces _variacoes.
            _variacoes = ProdutoVariacaoRepositorio.GerarCombinacoes(_produtoId, defs, _variacoes);
            Bind();
        }

        /// <summary>
        /// Rebuilds every row from _variacoes. A price of zero or less is shown blank, meaning the
        /// base price is inherited, and the stock is formatted with N2 in pt-BR.
        /// </summary>
        private void Bind()
        {
            _grid.Rows.Clear();
            foreach (var v in _variacoes)
                _grid.Rows.Add(v.Descricao, v.CodigoBarras, v.Saldo.ToString("N2", PtBr),
                    v.PrecoVenda > 0 ? v.PrecoVenda.ToString("N2", PtBr) : "", v.Ativo);
            AtualizarTotal();
        }

        /// <summary>
        /// Tira o estoque do produto (que virou grade) e distribui entre as variações —
        /// registrando as entradas no kardex. Nenhuma unidade se perde.
        /// </summary>
        private void MigrarSaldoLegado()
        {
            // Reads back from the repository because it runs after the save, so the rows carry
            // their persisted Ids. Inactive variations receive no stock.
            var ativas = ProdutoVariacaoRepositorio.DoProduto(_produtoId).Where(v => v.Ativo).ToList();
            if (ativas.Count == 0) return;   // sem variação ativa, o estoque fica onde está

            MessageBox.Show(this, $"Este produto tinha {_saldoLegado.ToString("N2", PtBr)} em estoque como "
                + "produto simples.\n\nNa próxima tela, distribua esse estoque entre as variações. "
                + "A entrada fica registrada no histórico (kardex).", "Migrar estoque para a grade",
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            List<(int, string, decimal)> distrib;
            // If the user cancels or returns an empty split, the whole balance goes to the first
            // active variation. For example, a legacy balance of 10 becomes one entry of 10 for
            // ativas[0].
            using (var dlg = new DistribuirGradeDialog($"{_produtoNome} — migrar estoque", ativas, _saldoLegado))
            {
                distrib = dlg.ShowDialog(this) == DialogResult.OK && dlg.Resultado.Count > 0
                    ? dlg.Resultado
                    : new List<(int, string, decimal)> { (ativas[0].Id, ativas[0].Descricao, _saldoLegado) };
            }

            foreach (var (varId, _, qtd) in distrib)
            {
                // Quantities of zero are skipped, so no empty kardex entries are written.
                if (qtd == 0) continue;
                MovimentacaoEstoqueRepositorio.EntradaVariacao(_produtoId, varId, qtd,
                    "Conversão para grade — estoque migrado");
            }
            // Reloaded so the grid shows the balances after the entries.
            _variacoes = ProdutoVariacaoRepositorio.DoProduto(_produtoId);
            Bind();
        }

        /// <summary>Abre a entrada de estoque (kardex) para a variação selecionada.</summary>
        private void MovimentarSelecionada()
        {
            // No current row gives -1, and the bounds check then returns without doing anything.
            int i = _grid.CurrentRow?.Index ?? -1;
            if (i < 0 || i >= _variacoes.Count) return;
            var v = _variacoes[i];
            // Rows built by Gerar that have not been saved have no positive Id, so no movement can
            // be tied to them yet.
            if (v.Id <= 0)
            {
                MessageBox.Show(this, "Salve a grade primeiro para poder movimentar o estoque desta variação.",
                    "Movimentar estoque", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The starting balance comes from the repository, not from the grid's text.
            decimal saldoAtual = ProdutoVariacaoRepositorio.SaldoDaVariacao(v.Id);
            using var dlg = new MovimentacaoEstoqueDialog(_produtoId, $"{_produtoNome} — {v.Descricao}",
                saldoAtual, "UN", "E", v.Id);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Only this row and its list item are updated from the dialog's NovoSaldo. The
                // list is not reloaded.
                v.Saldo = dlg.NovoSaldo;
                _grid.Rows[i].Cells["Saldo"].Value = v.Saldo.ToString("N2", PtBr);
                AtualizarTotal();
            }
        }

        private void ColetarDoGrid()
        {
            // Bounded by both counts, so a mismatch between rows and list never indexes past
            // either one.
            for (int i = 0; i < _grid.Rows.Count && i < _variacoes.Count; i++)
            {
                var row = _grid.Rows[i];
                // An empty cell becomes an empty string, and whitespace is trimmed.
                _variacoes[i].CodigoBarras = row.Cells["CodigoBarras"].Value?.ToString()?.Trim() ?? "";
                // A blank or unreadable price parses to 0, which means the base price is
                // inherited.
                _variacoes[i].PrecoVenda   = Dec(row.Cells["Preco"].Value?.ToString());
                // A cell that holds no bool counts as active.
                _variacoes[i].Ativo        = row.Cells["Ativo"].Value is bool b ? b : true;
            }
        }

        private void AtualizarTotal()
        {
            // O estoque das variações é informativo — muda apenas por meio de movimentação
            // e aparece aqui em modo leitura.
            decimal total = 0;
            // Sums the formatted stock text parsed back with the same culture. For example, rows
            // "1.234,50" and "10,00" give 1244.50.
            foreach (DataGridViewRow row in _grid.Rows)
                total += Dec(row.Cells["Saldo"].Value?.ToString());
            _lblTotal.Text = $"{_grid.Rows.Count} variação(ões)   ·   Estoque total: {total.ToString("N2", PtBr)}";
        }

        /// <summary>
        /// Salva a grade. Se o produto tinha estoque como produto simples, esse estoque é
        /// distribuído entre as variações, com as entradas registradas em movimentação (aba Kardex).
        /// </summary>
        private void Salvar()
        {
            // Pulls pending grid edits into the list before it is persisted.
            ColetarDoGrid();
            try
            {
                ProdutoVariacaoRepositorio.Salvar(_produtoId, _variacoes);

                // Migration runs only after the variations are stored, so MigrarSaldoLegado can
                // find them with Ids.
                if (_saldoLegado > 0)
                {
                    MigrarSaldoLegado();
                    _saldoLegado = 0;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure keeps the dialog open with the user's edits so the save can be
                // retried.
                MessageBox.Show(this, "Não foi possível salvar a grade:\n\n" + ex.Message, "Grade",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Parses with pt-BR and NumberStyles.Any. Null, blank or invalid text gives 0, and "12,5"
        /// gives 12.5.
        /// </summary>
        private static decimal Dec(string? s)
            => decimal.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Any, PtBr, out var d) ? d : 0m;

        /// <summary>
        /// Text longer than max keeps its first max characters and gains an ellipsis. For example,
        /// an 80-character name becomes 70 characters plus "…".
        /// </summary>
        private static string Truncar(string s, int max) => s.Length > max ? s[..max] + "…" : s;
    }
}
