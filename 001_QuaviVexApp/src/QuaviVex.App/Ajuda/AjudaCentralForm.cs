/*
 * Shows the help articles from AjudaConteudo in one reusable window. The left tree lists
 * categories and their articles, or the search hits while the box has text. Picking a node passes
 * its article to Mostrar, which turns the article's markup into styled runs. The inner Folha panel
 * wraps those runs word by word and paints them. The static _aberta field holds the open window:
 * Abrir creates it or reuses it, and OnFormClosed clears it.
 */
using System.Globalization;
using System.Text;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Ajuda;

/// <summary>
/// Central de Ajuda: categorias e artigos à esquerda (com busca), o artigo à direita com a marcação
/// do <see cref="AjudaConteudo"/> (## subtítulo, **negrito**, • item). As figuras (@img) não vêm com o
/// sistema: no lugar delas aparece um quadro com a legenda.
/// </summary>
public sealed class AjudaCentralForm : Form
{
    /// <summary>
    /// Holds the one open window. Abrir reuses it while it is not disposed, and OnFormClosed sets
    /// it back to null.
    /// </summary>
    private static AjudaCentralForm? _aberta;

    private readonly TextBox _busca = new() { Dock = DockStyle.Top, Font = UiTheme.CampoFonte };
    private readonly TreeView _arvore = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false, Font = UiTheme.Base,
        ShowLines = false, FullRowSelect = true, ItemHeight = 24,
    };
    private readonly Folha _texto = new() { Dock = DockStyle.Fill };

    /// <summary>Artigo mostrado agora.</summary>
    public AjudaArtigo? Atual { get; private set; }

    /// <summary>Abre a central (uma só janela) já no artigo pedido; id desconhecido abre a visão geral.</summary>
    public static void Abrir(IWin32Window? dono, string artigoId)
    {
        if (_aberta is null || _aberta.IsDisposed)
        {
            _aberta = new AjudaCentralForm();
            // With an owner, the help window stays above the window that opened it.
            if (dono is null) _aberta.Show(); else _aberta.Show(dono);
        }
        // Runs for a new window and for a reused one, so a second Abrir only switches the article
        // and brings the window forward.
        _aberta.MostrarArtigo(artigoId);
        _aberta.Activate();
    }

    public AjudaCentralForm()
    {
        Text = "Central de Ajuda";
        Icon = UiTheme.IconeApp();
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        KeyPreview = true;
        UiTheme.TornarResponsivo(this, 1060, 720, 720, 480);

        _busca.PlaceholderText = "Buscar na ajuda…";
        // Every keystroke rebuilds the tree. Clearing the box brings back the category view.
        _busca.TextChanged += (_, _) => MontarArvore(_busca.Text);
        // Category nodes and the "nothing found" node have no Tag, so selecting them leaves the
        // article as it is.
        _arvore.AfterSelect += (_, e) => { if (e.Node?.Tag is AjudaArtigo a) Mostrar(a); };

        // Later controls dock first: _busca takes the top, the 10px spacer sits under it, and the
        // tree fills the rest.
        var esquerda = new Panel { Dock = DockStyle.Left, Width = 320, BackColor = Color.White, Padding = new Padding(12) };
        esquerda.Controls.Add(_arvore);
        esquerda.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.White });
        esquerda.Controls.Add(_busca);
        var direita = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(28, 20, 28, 20) };
        direita.Controls.Add(_texto);
        // The header is added last, so it spans the full top. Next come the left panel and the 1px
        // border, and direita fills what is left.
        Controls.Add(direita);
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = UiTheme.Borda });
        Controls.Add(esquerda);
        Controls.Add(UiTheme.Cabecalho("Central de Ajuda", "Escolha um assunto ou busque por uma palavra."));
        MontarArvore("");
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc closes the window even while the search box has focus.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Artigos cujo título, palavras-chave ou texto têm todas as palavras digitadas (sem acento/caixa).</summary>
    public static List<AjudaArtigo> Pesquisar(string termo)
    {
        var palavras = SemAcento(termo).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return AjudaConteudo.Todos
            .Select(a => (a, texto: SemAcento(a.Titulo + " " + string.Join(" ", a.PalavrasChave) + " " + a.Conteudo),
                          titulo: SemAcento(a.Titulo + " " + string.Join(" ", a.PalavrasChave))))
            .Where(x => palavras.All(p => x.texto.Contains(p)))
            .OrderByDescending(x => palavras.Count(p => x.titulo.Contains(p)))
            .Select(x => x.a).ToList();
    }

    private static string SemAcento(string s)
    {
        var sb = new StringBuilder();
        // The text is lower-cased and split by FormD into base letters plus combining marks, and
        // the marks are dropped: "Ação" becomes "acao". A null string gives "".
        foreach (var c in (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    private void MontarArvore(string termo)
    {
        // BeginUpdate/EndUpdate hold off repainting while all nodes are replaced.
        _arvore.BeginUpdate();
        _arvore.Nodes.Clear();
        if (string.IsNullOrWhiteSpace(termo))
        {
            foreach (var cat in AjudaConteudo.Categorias)
            {
                var no = _arvore.Nodes.Add(cat.Icone + "  " + cat.Nome);
                no.NodeFont = UiTheme.Negrito;
                foreach (var a in cat.Artigos) no.Nodes.Add(new TreeNode(a.Titulo) { Tag = a });
            }
        }
        else
        {
            var achados = Pesquisar(termo);
            // Search results form a flat list with no category level.
            foreach (var a in achados) _arvore.Nodes.Add(new TreeNode(a.Titulo) { Tag = a });
            if (achados.Count == 0) _arvore.Nodes.Add("Nada encontrado para \"" + termo.Trim() + "\".");
        }
        _arvore.EndUpdate();
    }

    /// <summary>Mostra o artigo do id (na árvore e no texto).</summary>
    public void MostrarArtigo(string artigoId)
    {
        var a = AjudaConteudo.Buscar(artigoId) ?? AjudaConteudo.Todos.First();
        // Clearing the search fires TextChanged, which rebuilds the category tree. The loop below
        // looks only at category → article nodes, so it would find nothing in the flat search
        // list.
        if (_busca.Text.Length > 0) _busca.Text = "";
        foreach (TreeNode cat in _arvore.Nodes)
            foreach (TreeNode no in cat.Nodes)
                if (no.Tag == a) { cat.Expand(); _arvore.SelectedNode = no; }
        Mostrar(a);
    }

    private void Mostrar(AjudaArtigo a)
    {
        // This guard stops the double render from the AfterSelect path and a redraw when the same
        // article is reopened.
        if (Atual == a) return;
        Atual = a;
        var corpo = new Font("Segoe UI", 10.5f);
        _texto.Limpar();
        Escrever(a.Titulo + "\n\n", new Font("Segoe UI Semibold", 17f, FontStyle.Bold), UiTheme.Primaria);
        foreach (var linha in a.Conteudo.Split('\n'))
        {
            if (linha.StartsWith("## "))
                Escrever("\n" + linha.Substring(3) + "\n", new Font("Segoe UI Semibold", 12.5f, FontStyle.Bold), UiTheme.Texto);
            else if (linha.StartsWith("@img "))
            {
                // "@img a|Legenda" shows "[Figura] Legenda". Without a pipe, the whole rest of the
                // line is used as the caption.
                var partes = linha.Substring(5).Split('|');
                var legenda = partes.Length > 1 ? partes[1].Trim() : partes[0].Trim();
                Escrever("[Figura] " + legenda + "\n", new Font("Segoe UI", 9.5f, FontStyle.Italic), UiTheme.Sub);
            }
            else
            {
                // **negrito**: as partes ímpares do split ficam em negrito.
                var trechos = linha.Split(new[] { "**" }, StringSplitOptions.None);
                // "Total **R$ 10** hoje" splits into ["Total ", "R$ 10", " hoje"], so only index 1
                // is bold. An unmatched ** leaves the text after it in bold.
                for (int i = 0; i < trechos.Length; i++)
                    Escrever(trechos[i], i % 2 == 1 ? new Font(corpo, FontStyle.Bold) : corpo, UiTheme.Texto);
                Escrever("\n", corpo, UiTheme.Texto);
            }
        }
        // Words are placed only here. Scrolling then returns to the top of the new article.
        _texto.Reorganizar();
        _texto.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// Only adds a run. Nothing shows until Reorganizar lays the runs out.
    /// </summary>
    private void Escrever(string s, Font fonte, Color cor) => _texto.Trechos.Add((s, fonte, cor));

    /// <summary>Folha do artigo: trechos com fonte/cor próprias, quebrados por palavra na largura da área.</summary>
    private sealed class Folha : Panel
    {
        /// <summary>
        /// Trechos is the input that Mostrar fills. _palavras is the output of Reorganizar: each
        /// word with the point where OnPaint draws it.
        /// </summary>
        public readonly List<(string Texto, Font Fonte, Color Cor)> Trechos = new();
        private readonly List<(string Palavra, Font Fonte, Color Cor, Point Pos)> _palavras = new();

        /// <summary>
        /// AutoScroll works from the AutoScrollMinSize that Reorganizar sets.
        /// </summary>
        public Folha() { DoubleBuffered = true; AutoScroll = true; BackColor = Color.White; }

        public void Limpar() { Trechos.Clear(); Reorganizar(); }

        public void Reorganizar()
        {
            _palavras.Clear();
            // Keeps a 24px right margin and never wraps narrower than 200px, even in a tiny panel.
            int x = 0, y = 0, linha = 0, largura = Math.Max(200, ClientSize.Width - 24);
            foreach (var (texto, fonte, cor) in Trechos)
            {
                // The width of a space is taken as the difference between "a a" and "aa", so the
                // padding MeasureText adds to both cancels out.
                int espaco = TextRenderer.MeasureText("a a", fonte).Width - TextRenderer.MeasureText("aa", fonte).Width;
                var linhas = texto.Split('\n');
                for (int i = 0; i < linhas.Length; i++)
                {
                    // Each '\n' moves down by the tallest font used on the line. A blank line uses
                    // the current font's height.
                    if (i > 0) { y += Math.Max(linha, fonte.Height); x = 0; linha = 0; }
                    var palavras = linhas[i].Split(' ');
                    for (int j = 0; j < palavras.Length; j++)
                    {
                        var tam = TextRenderer.MeasureText(palavras[j], fonte, Size.Empty, TextFormatFlags.NoPadding);
                        // Wraps only when the line already has a word, so a word wider than the
                        // area stays alone on its own line.
                        if (x > 0 && x + tam.Width > largura) { y += linha; x = 0; linha = 0; }
                        // Empty pieces from double or edge spaces get no entry, but they still
                        // move x by one space.
                        if (palavras[j].Length > 0) _palavras.Add((palavras[j], fonte, cor, new Point(x, y)));
                        // A space follows every word except the last in the segment. The space
                        // between runs comes from the run text itself, as in "Total " + "R$ 10".
                        x += tam.Width + (j < palavras.Length - 1 ? espaco : 0);
                        linha = Math.Max(linha, fonte.Height);
                    }
                }
            }
            // The height covers the last line plus a 24px margin. A width of 0 means there is
            // never a horizontal scroll bar.
            AutoScrollMinSize = new Size(0, y + linha + 24);
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Reorganizar(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // AutoScrollPosition is negative when scrolled, so adding it moves the words up.
            var d = AutoScrollPosition;
            foreach (var (p, f, c, pos) in _palavras)
                TextRenderer.DrawText(e.Graphics, p, f, new Point(pos.X + d.X, pos.Y + d.Y), c, TextFormatFlags.NoPadding);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Clears the field only if it still points to this window.
        if (_aberta == this) _aberta = null;
        base.OnFormClosed(e);
    }
}
