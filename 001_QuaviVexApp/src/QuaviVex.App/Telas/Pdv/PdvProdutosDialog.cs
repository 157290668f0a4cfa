using System.Globalization;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// Busca de produtos para lançar no cupom: busca ao vivo, Enter adiciona e mantém a busca, Esc fecha,
/// redimensionável e maximizável.
/// Pode ficar aberto enquanto o cupom é montado; cada Enter chama o callback, que devolve se adicionou (pt-BR).
/// </summary>
public sealed class PdvProdutosDialog : Form
{
    /// <summary>
    /// Callback that launches the product with the quantity. It returns false when it did not add
    /// it.
    /// </summary>
    private readonly Func<Produto, decimal, bool> _adicionar;
    private readonly TextBox _txt;
    private readonly TextBox _txtQtd;
    private readonly DataGridView _grid;
    private readonly Label _lblInfo;
    private readonly PdvCartaoProduto _card;
    private IReadOnlyList<Produto> _dados = new List<Produto>();
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly bool _ocultarZero;
    private readonly HashSet<string> _gruposOcultos;
    private int _lancamentos;

    public PdvProdutosDialog(Func<Produto, decimal, bool> adicionar)
    {
        _adicionar = adicionar;
        // Read once at construction. Configuration changes made while the dialog is open are not
        // applied.
        _ocultarZero = ConfiguracaoPdvRepositorio.Atual().OcultarEstoqueZeradoNaBusca;
        _gruposOcultos = ConfiguracaoPdvRepositorio.Atual().GruposOcultosSet();
        Text = "Produtos";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var icone = UiTheme.IconeApp();
        if (icone != null) { Icon = icone; ShowIcon = true; }
        // Sem minimizar; dá para esticar a janela toda.
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(1080, 680);
        MinimumSize = new Size(760, 520);
        // The net result is minimize off and maximize on.
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;

        var topo = new Panel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(18, 16, 18, 8), BackColor = UiTheme.Fundo };
        _txt = new TextBox { Font = new Font("Segoe UI", 13F) };
        // Every keystroke runs a new repository search and rebuilds the grid.
        _txt.TextChanged += (_, _) => Recarregar();
        _txt.KeyDown += (_, e) =>
        {
            // Down moves from the search box into the first result row.
            if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
            {
                _grid.Focus();
                _grid.CurrentCell = _grid.Rows[0].Cells[0];
                e.Handled = true;
            }
        };
        _txtQtd = new TextBox { Font = new Font("Segoe UI", 13F, FontStyle.Bold), Text = "1" };
        // Lado direito do topo: quantidade do próximo lançamento.
        var colQtd = new Panel { Dock = DockStyle.Right, Width = 162, Padding = new Padding(12, 0, 0, 0), BackColor = UiTheme.Fundo };
        colQtd.Controls.Add(PdvCampos.Quantidade(_txtQtd));
        topo.Controls.Add(PdvCampos.Busca(_txt, "Pesquisar por código, código de barras, nome ou grupo…"));
        topo.Controls.Add(colQtd);

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Código", FillWeight = 12, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cód. Barras", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 37, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Un", FillWeight = 7, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estoque", FillWeight = 12, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Preço", FillWeight = 16, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Font = UiTheme.Negrito } });
        // A coluna de estoque só aparece pra quem tem "Visualizar Qtd. Produto".
        if (!Permissoes.Pdv("Visualizar Qtd. Produto")) _grid.Columns[4].Visible = false;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Adicionar(e.RowIndex); };
        _grid.SelectionChanged += (_, _) => AtualizarPreview();

        // ---- Rodapé: ação à direita; o aviso de atalho é um rótulo à esquerda
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnAdicionar = UiTheme.BotaoPrimario("Adicionar ao Cupom (Enter)", UiTheme.Verde);
        btnAdicionar.Size = new Size(250, 40);
        // With no current row it tries row 0. Adicionar ignores the call when the grid is empty.
        btnAdicionar.Click += (_, _) => Adicionar(_grid.CurrentRow?.Index ?? 0);
        // Fecha com OK: o que entrou já foi lançado na venda (cada Enter chamou o callback na hora).
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnFechar, btnAdicionar));
        _lblInfo = new Label
        {
            AutoSize = false, AutoEllipsis = true,
            Text = "↑ ↓ escolhe   ·   Enter adiciona   ·   Qtd muda a quantidade   ·   Esc fecha",
            Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub, TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.White
        };
        rodape.Controls.Add(_lblInfo);
        _lblInfo.BringToFront();
        // Leaves 430 px on the right for the buttons, with a minimum label width of 120. A
        // 1080-wide footer gives a 650-wide label.
        void Pos() => _lblInfo.SetBounds(20, 1, Math.Max(120, rodape.Width - 430), rodape.Height - 1);
        rodape.Resize += (_, _) => Pos();
        Pos();

        // Centro: grade + coluna de preview do produto destacado.
        var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 4, 18, 12), BackColor = UiTheme.Fundo };
        var cardGrid = new PainelArredondado { Dock = DockStyle.Fill, Raio = 14, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(8) };
        cardGrid.Controls.Add(_grid);

        var preview = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(14, 0, 0, 0), BackColor = UiTheme.Fundo };
        _card = new PdvCartaoProduto { Dock = DockStyle.Fill, Modo = PdvCartaoProduto.Disposicao.Vertical };
        preview.Controls.Add(_card);
        // 27% of the client width, clamped to 220–320. At 1080 this gives 291; at 760 it gives
        // 205, raised to 220.
        void PosPreview() => preview.Width = Math.Clamp((int)(ClientSize.Width * 0.27), 220, 320);
        Resize += (_, _) => PosPreview();

        centro.Controls.Add(cardGrid);
        centro.Controls.Add(preview);

        // Fill panel first, so the top and bottom docked panels take their space before it.
        Controls.Add(centro);
        Controls.Add(rodape);
        Controls.Add(topo);
        CancelButton = btnFechar;

        PdvModal.Cabecalho(this, "Produtos", "📦", UiTheme.Primaria);
        PdvModal.LimitarATela(this);
        Recarregar();
        AtualizarPreview();
        Shown += (_, _) => _txt.Focus();
    }

    /// <summary>Mostra o produto destacado na coluna da direita (nome, preço, código, estoque).</summary>
    private void AtualizarPreview()
    {
        var i = _grid.CurrentRow?.Index ?? -1;
        // The row must exist in both the grid and _dados and carry a Produto Tag. Otherwise the
        // card shows a hint that depends on whether anything was typed.
        if (i < 0 || i >= _dados.Count || _grid.Rows[i].Tag is not Produto p)
        {
            _card.Limpar(string.IsNullOrWhiteSpace(_txt.Text) ? "Digite para buscar um produto" : "Nenhum produto encontrado.");
            return;
        }
        var chips = new List<PdvCartaoProduto.Chip>();
        var un = string.IsNullOrWhiteSpace(p.UnidadeSaida) ? "UN" : p.UnidadeSaida;
        // Quem não pode ver o estoque não vê a contagem nem no preview (mesmo critério da coluna do grid).
        if (Permissoes.Pdv("Visualizar Qtd. Produto"))
            chips.Add(new PdvCartaoProduto.Chip("Estoque", $"{p.Saldo.ToString("0.###", PtBr)} {un}",
                p.Saldo <= 0 ? UiTheme.Vermelho : UiTheme.Verde));
        if (!string.IsNullOrWhiteSpace(p.Codigo)) chips.Add(new PdvCartaoProduto.Chip("Cód.", p.Codigo));
        if (!string.IsNullOrWhiteSpace(p.Grupo)) chips.Add(new PdvCartaoProduto.Chip("Grupo", p.Grupo));
        _card.Mostrar(p.Id, string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome, p.PrecoVenda, chips);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter adiciona de qualquer campo da tela, inclusive do campo de quantidade.
        if (keyData == Keys.Enter) { Adicionar(_grid.CurrentRow?.Index ?? 0); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private decimal Qtd()
    {
        // Accepts both '.' and ',' as the decimal separator: "2.5" gives 2,5. Empty, unparsable,
        // zero or negative input falls back to 1. "1.000" becomes "1,000", which gives 1.
        return decimal.TryParse(_txtQtd.Text.Trim().Replace('.', ','), NumberStyles.Any, PtBr, out var q) && q > 0 ? q : 1m;
    }

    private void Recarregar()
    {
        try
        {
            _dados = ProdutoRepositorio.Buscar(_txt.Text.Trim(), "todos", 1, 100, null, null, true).Itens;
            // Produtos de grupos marcados como ocultos na configuração não aparecem na busca.
            if (_gruposOcultos.Count > 0)
                _dados = _dados.Where(p => !_gruposOcultos.Contains((p.Grupo ?? "").Trim())).ToList();
            // Saldo zerado some da venda (produto controlado por grade fica: o saldo dele deriva da grade).
            if (_ocultarZero) _dados = _dados.Where(p => p.ControlaGrade || p.Saldo > 0).ToList();
        }
        catch { _dados = new List<Produto>(); }
        _grid.Rows.Clear();
        foreach (var p in _dados)
        {
            var nome = string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome;
            var row = _grid.Rows.Add(p.Codigo, p.CodigoBarras, nome,
                string.IsNullOrWhiteSpace(p.UnidadeSaida) ? "UN" : p.UnidadeSaida,
                p.Saldo.ToString("0.###", PtBr), "R$ " + p.PrecoVenda.ToString("N2", PtBr));
            _grid.Rows[row].Tag = p;
            // Zero or negative stock is shown in red, matching the preview chip.
            if (p.Saldo <= 0) _grid.Rows[row].Cells[4].Style.ForeColor = UiTheme.Vermelho;
        }
        // Selecting the first row lets Enter add the top result right after typing.
        if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
        AtualizarPreview();
    }

    private void Adicionar(int index)
    {
        if (index < 0 || index >= _dados.Count || _grid.Rows[index].Tag is not Produto p) return;
        var qtd = Qtd();
        // On refusal the counter, the message and the quantity stay as they were.
        if (!_adicionar(p, qtd)) return; // callback recusou
        _lancamentos++;
        var nome = string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome;
        _lblInfo.ForeColor = UiTheme.Verde;
        _lblInfo.Font = UiTheme.Negrito;
        _lblInfo.Text = $"✔ {nome} × {qtd.ToString("0.###", PtBr)} adicionado   ·   {_lancamentos} lançamento(s)";
        // Após cada lançamento: quantidade volta a 1 e o foco vai pra busca pronta; texto antigo fica
        // selecionado.
        _txtQtd.Text = "1";
        _txt.Focus();
        _txt.SelectAll();
    }
}
