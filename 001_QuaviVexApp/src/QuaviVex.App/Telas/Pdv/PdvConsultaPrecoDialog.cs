/*
 * A price-lookup window that only reads data: every change to the search box reruns Recarregar,
 * which collects matching rows and rebuilds a read-only grid. Variations matched by barcode come
 * first, then products from ProdutoRepositorio.Buscar, where products with ControlaGrade are
 * replaced by their variations. Each grid row carries its LinhaConsulta in Tag. Selection changes
 * pass that record to AtualizarCartao, which fills the large product card. The "Visualizar Qtd.
 * Produto" permission is checked in two places: it hides the stock column and drops the stock
 * chip.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Consulta de preço do PDV: bipa/digita o produto e vê o preço sem tirar do cupom. Nada é lançado em lugar nenhum.</summary>
public sealed class PdvConsultaPrecoDialog : Form
{
    private readonly TextBox _txt;
    private readonly DataGridView _grid;
    private readonly PdvCartaoProduto _card;
    /// <summary>
    /// Holds the last list built by Recarregar, replaced whole on each reload.
    /// </summary>
    private List<LinhaConsulta> _dados = new();

    public PdvConsultaPrecoDialog()
    {
        Text = "Consulta de preço";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var icone = UiTheme.IconeApp();
        if (icone != null) { Icon = icone; ShowIcon = true; }
        // MaximizeBox is set again below, so in the end only minimize is disabled.
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(900, 660);
        MinimumSize = new Size(640, 520);
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;

        var topo = new Panel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(18, 16, 18, 8), BackColor = UiTheme.Fundo };
        _txt = new TextBox { Font = new Font("Segoe UI", 13F) };
        // The search runs synchronously on every change, so each character typed or scanned
        // triggers a full reload.
        _txt.TextChanged += (_, _) => Recarregar();
        _txt.KeyDown += (_, e) =>
        {
            // Down arrow moves focus into the grid on its first row so the arrow keys pick
            // products; Handled keeps the text box from also acting on it.
            if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); _grid.CurrentCell = _grid.Rows[0].Cells[0]; e.Handled = true; }
        };
        topo.Controls.Add(PdvCampos.Busca(_txt, "Bipe o código de barras ou digite o código / nome do produto…"));

        // o "card" do produto
        _card = new PdvCartaoProduto { Dock = DockStyle.Fill, Modo = PdvCartaoProduto.Disposicao.Horizontal };

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Código", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cód. Barras", FillWeight = 18, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 42, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estoque", FillWeight = 12, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Preço", FillWeight = 16, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Font = UiTheme.Negrito } });
        // Column index 3 is "Estoque"; AtualizarCartao repeats this permission check for the stock
        // chip.
        if (!Permissoes.Pdv("Visualizar Qtd. Produto")) _grid.Columns[3].Visible = false;
        // a seleção na grade mostra o "card" — clica, passa, o preço já aparece grande
        _grid.SelectionChanged += (_, _) => AtualizarCartao();

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(fechar));
        var dica = PdvCampos.Dica("↑ ↓  escolhe o produto    ·    só consulta, não lança no cupom    ·    Esc fecha");
        rodape.Controls.Add(dica);
        dica.BringToFront();
        // The tip spans from x=20 and leaves 200 px for the close button, with at least 100 px of
        // width; a 900-wide footer gives a 700-wide tip.
        rodape.Resize += (_, _) => dica.SetBounds(20, 1, Math.Max(100, rodape.Width - 200), rodape.Height - 1);

        var gradeHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 0, 18, 12), BackColor = UiTheme.Fundo };
        var moldura = new PainelArredondado { Dock = DockStyle.Fill, Raio = 14, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(8) };
        moldura.Controls.Add(_grid);
        gradeHost.Controls.Add(moldura);

        var cardHost = new Panel { Dock = DockStyle.Top, Height = 250, Padding = new Padding(18, 6, 18, 12), BackColor = UiTheme.Fundo };
        cardHost.Controls.Add(_card);
        // The card takes 38% of the client height, clamped to 170..250. For example, 660 gives
        // 250.8, which clamps to 250, and 520 gives 197.6, which truncates to 197.
        Resize += (_, _) => cardHost.Height = Math.Clamp((int)(ClientSize.Height * 0.38), 170, 250);

        // The Fill panel is added first, so it gets whatever space remains after the top, card and
        // footer panels dock.
        Controls.Add(gradeHost);
        Controls.Add(cardHost);
        Controls.Add(rodape);
        Controls.Add(topo);
        // Esc triggers the close button.
        CancelButton = fechar;

        PdvModal.Cabecalho(this, "Consulta de preço", "🏷️", UiTheme.Primaria);
        PdvModal.LimitarATela(this);
        // With empty text, the barcode step is skipped and the product search runs with an empty
        // term.
        Recarregar();
        Shown += (_, _) => _txt.Focus();
    }

    private void Recarregar()
    {
        var t = _txt.Text.Trim();
        var lista = new List<LinhaConsulta>();
        // The key is ProdutoId|Descricao, so a variation found by barcode and again through its
        // product's grade is listed once.
        var vistos = new HashSet<string>();

        void AddVar(ProdutoVariacaoRepositorio.VariacaoConsulta v)
        {
            if (!vistos.Add($"{v.ProdutoId}|{v.Descricao}")) return;
            // A variation price of 0 or less falls back to the product price; the unit is empty,
            // so the stock chip shows no unit.
            lista.Add(new LinhaConsulta(v.ProdutoId, $"{v.ProdutoNome} — {v.Descricao}", v.Codigo, v.CodigoBarras,
                v.Saldo, v.PrecoVenda > 0 ? v.PrecoVenda : v.PrecoProduto, ""));
        }
        try
        {
            // 1) só casa a VARIAÇÃO pelo código de barras (nunca pelo código interno)
            if (t.Length > 0)
                foreach (var v in ProdutoVariacaoRepositorio.AcharPorBarras(t))
                    AddVar(v);

            // 2) nome/ códigos dos produtos
            var res = ProdutoRepositorio.Buscar(t, "todos", 1, 100);
            List<int> comGrade = res.Itens.Where(p => p.ControlaGrade).Select(p => p.Id).ToList();
            // Variations for all grade products are fetched in one call and grouped by product;
            // when there are none, the call is skipped.
            var grades = comGrade.Count > 0
                ? ProdutoVariacaoRepositorio.DeProdutos(comGrade).GroupBy(v => v.ProdutoId).ToDictionary(g => g.Key, g => g.ToList())
                : new Dictionary<int, List<ProdutoVariacaoRepositorio.VariacaoConsulta>>();
            foreach (Produto p in res.Itens)
            {
                // A grade product with no variations falls through to a plain product row.
                if (p.ControlaGrade && grades.TryGetValue(p.Id, out List<ProdutoVariacaoRepositorio.VariacaoConsulta>? vars) && vars.Count > 0)
                {
                    foreach (ProdutoVariacaoRepositorio.VariacaoConsulta v in vars) AddVar(v);
                }
                else
                {
                    // The name falls back to Descricao and the unit to "UN"; PrecoAtacado is
                    // passed only here, so only product rows can show a wholesale chip. Product
                    // rows are not deduplicated.
                    lista.Add(new LinhaConsulta(p.Id, string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome, p.Codigo, p.CodigoBarras,
                        p.Saldo, p.PrecoVenda, string.IsNullOrWhiteSpace(p.UnidadeSaida) ? "UN" : p.UnidadeSaida, p.PrecoAtacado));
                }
            }
        }
        catch { }

        // If an exception occurred, the rows added before it are still shown.
        _dados = lista;
        _grid.Rows.Clear();
        foreach (var l in _dados)
        {
            // pt-BR formatting uses a decimal comma: a balance of 12.5 shows "12,5" and a price of
            // 1234.5 shows "R$ 1.234,50".
            int idx = _grid.Rows.Add(l.Codigo, l.Barras, l.Nome, l.Saldo.ToString("0.###", PtBr), "R$ " + l.Preco.ToString("N2", PtBr));
            // AtualizarCartao reads the record back from Tag.
            _grid.Rows[idx].Tag = l;
            // Zero or negative stock is shown in red.
            if (l.Saldo <= 0) _grid.Rows[idx].Cells[3].Style.ForeColor = UiTheme.Vermelho;
        }
        // The card is refreshed explicitly for the first row; with no rows, it is cleared with a
        // message.
        if (_grid.Rows.Count > 0) { _grid.CurrentCell = _grid.Rows[0].Cells[0]; AtualizarCartao(); }
        else LimparCartao();
    }

    private void AtualizarCartao()
    {
        // With no current row, or a row without a record, the card is cleared.
        if (_grid.CurrentRow?.Tag is not LinhaConsulta l) { LimparCartao(); return; }
        var chips = new List<PdvCartaoProduto.Chip>();
        if (Permissoes.Pdv("Visualizar Qtd. Produto"))
        {
            var uu = string.IsNullOrWhiteSpace(l.Unidade) ? "" : " " + l.Unidade;
            // For example, a balance of 3 with unit "UN" gives "3 UN"; the colour is red at 0 or
            // below, otherwise green.
            chips.Add(new PdvCartaoProduto.Chip("Estoque", l.Saldo.ToString("0.###", PtBr) + uu, l.Saldo <= 0 ? UiTheme.Vermelho : UiTheme.Verde));
        }
        if (!string.IsNullOrWhiteSpace(l.Codigo)) chips.Add(new PdvCartaoProduto.Chip("Código", l.Codigo));
        if (!string.IsNullOrWhiteSpace(l.Barras)) chips.Add(new PdvCartaoProduto.Chip("Barras", l.Barras));
        // Variation rows use the default Atacado of 0, so they never get this chip.
        if (l.Atacado > 0) chips.Add(new PdvCartaoProduto.Chip("Atacado", "R$ " + l.Atacado.ToString("N2", PtBr), UiTheme.Laranja));
        _card.Mostrar(l.ProdutoId, l.Nome, l.Preco, chips);
    }

    /// <summary>
    /// An empty box shows the prompt; otherwise the card says nothing was found.
    /// </summary>
    private void LimparCartao() => _card.Limpar(string.IsNullOrWhiteSpace(_txt.Text) ? "Bipe ou digite um produto para ver o preço" : "Nenhum produto encontrado.");

    /// <summary>Linha pronta pra mostrar na grade. <c>Codigo/Barras</c> vão em colunas à parte (jeito PDV).</summary>
    private sealed record LinhaConsulta(int ProdutoId, string Nome, string Codigo, string Barras, decimal Saldo,
        decimal Preco, string Unidade, decimal Atacado = 0);

    /// <summary>
    /// Shared culture for the comma decimal formats used in the grid and the card.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
