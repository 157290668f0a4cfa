/*
 * Builds the shared frame for the read-only information dialogs. A subclass passes a title to the
 * constructor, builds a dark header with Hero, a strip of KPI cards and tab pages made of cards or
 * read-only grids, and hands them to MontarPainel, which docks them into Hero, KPIs, tabs and a
 * footer with "Fechar". The static helpers Moeda, Data, Iniciais and Endereco turn raw record text
 * into display text for those cards and grids. The avatar bitmap made in Hero is the only
 * per-instance resource, and Dispose releases it.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>
/// Base para os "painéis" informativos.
/// Todos compartilham o mesmo esqueleto: cabeçalho, faixa de KPIs e abas.
///
/// Layout: Hero → KPIs → Conteúdo → Rodapé (barra inferior com "Fechar").
/// </summary>
public abstract class PainelBaseDialog : Form
{
    /// <summary>
    /// Used by Moeda, so amounts get "." for thousands and "," for decimals, e.g. 1234.5m gives "R$
    /// 1.234,50".
    /// </summary>
    protected static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Fontes do PAINEL, centralizadas (Segoe UI no tamanho certo)
    static readonly Font FonteKpiTit = new("Segoe UI", 9f);
    static readonly Font FonteKpiVal = new("Segoe UI Semibold", 16f);
    static readonly Font FonteSecao = new("Segoe UI Semibold", 10.5f);
    static readonly Font FonteRotulo = new("Segoe UI", 8.5f);
    static readonly Font FonteValor = new("Segoe UI Semibold", 10.5f);

    /// <summary>
    /// Avatar bitmap built in Hero; the form owns it and frees it in Dispose, because the
    /// PictureBox only points at it.
    /// </summary>
    Bitmap? _fotoAvatar;

    /// <summary>
    /// Only the window shell is set up here; the content arrives later through MontarPainel, which
    /// subclasses must call.
    /// </summary>
    protected PainelBaseDialog(string titulo)
    {
        Text = titulo;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.TornarResponsivo(this, 1060, 720, 780, 540);
    }

    /// <summary>Monta a casca do painel: hero em cima, KPIs, abas e rodapé com "Fechar".</summary>
    protected void MontarPainel(Control hero, Control kpis, params TabPage[] abas)
    {
        // TabControl.Padding is a Point that sets the horizontal and vertical space around each
        // tab caption.
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), Padding = new Point(16, 6) };
        foreach (var a in abas) tabs.TabPages.Add(a);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        // A 1 px strip docked at the top of the footer acts as the dividing line above the
        // "Fechar" bar.
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnFechar.Click += (_, _) => Close();
        rodape.Controls.Add(UiTheme.BarraDireita(btnFechar));
        // Setting CancelButton lets Esc close the dialog through the same button.
        CancelButton = btnFechar;

        // Dock: adiciona o preenchimento primeiro, depois os acoplados por ultimo.
        Controls.Add(tabs);
        Controls.Add(rodape);
        Controls.Add(kpis);
        // Docking follows reverse order of addition: the hero takes the top edge first, the KPI
        // strip sits below it, the footer takes the bottom, and the tabs fill what is left.
        Controls.Add(hero);
    }

    /// <summary>"Hero" escuro com a foto/iniciais do registro, nome e linha de subinformação.</summary>
    protected Control Hero(string nome, IEnumerable<string> subtitulo,
        IEnumerable<(string texto, Color cor)> chips, string? fotoBase64 = null, Image? foto = null)
    {
        var hero = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = UiTheme.Primaria };

        var avatar = new PainelArredondado
        {
            Size = new Size(64, 64),
            Location = new Point(24, 22),
            Raio = 32,
            BackColor = Color.White,
            CorBorda = Color.White
        };
        // An explicit Image takes priority; otherwise the Base64 text is decoded when it is not
        // blank. A null result falls through to the initials label.
        Image? origem = foto ?? (string.IsNullOrWhiteSpace(fotoBase64) ? null : QuaviVex.App.Infra.ImagemUtil.BitmapDeBase64(fotoBase64));
        if (origem != null)
        {
            _fotoAvatar = PainelFoto(origem);
            // The round avatar is a copy, so the source is disposed only when it was decoded here.
            // A caller-supplied Image stays the caller's to dispose.
            if (!ReferenceEquals(origem, foto)) origem.Dispose();
            avatar.Controls.Add(new PictureBox
            {
                Dock = DockStyle.Fill,
                Image = _fotoAvatar,
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.Transparent
            });
        }
        else
        {
            // No photo: the frame shows up to two letters from Iniciais, e.g. "alfa beta gama"
            // shows "AG".
            avatar.Controls.Add(new Label
            {
                Text = Iniciais(nome),
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.Primaria,
                Font = new Font("Segoe UI Semibold", 18f),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            });
        }
        hero.Controls.Add(avatar);

        var lblNome = new Label
        {
            Text = nome,
            AutoSize = false,
            Location = new Point(104, 20),
            Size = new Size(820, 30),
            Font = new Font("Segoe UI Semibold", 16f),
            ForeColor = Color.White,
            AutoEllipsis = true,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
        };
        hero.Controls.Add(lblNome);

        // Blank entries are dropped before joining, so {"A", "", "B"} shows "A   ·   B" with no
        // empty separator.
        hero.Controls.Add(new Label
        {
            Text = string.Join("   ·   ", subtitulo.Where(s => !string.IsNullOrWhiteSpace(s))),
            AutoSize = false,
            Location = new Point(104, 52),
            Size = new Size(820, 20),
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(226, 232, 255),
            AutoEllipsis = true,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
        });

        var flow = new FlowLayoutPanel
        {
            Location = new Point(104, 76),
            Size = new Size(820, 26),
            BackColor = Color.Transparent,
            WrapContents = false
        };
        foreach (var (texto, cor) in chips)
            flow.Controls.Add(Chip(texto, cor));
        hero.Controls.Add(flow);

        // The name and chip rows keep 128 px free (104 left offset plus 24 margin), with a minimum
        // of 200. For a hero 1000 px wide they become 872 px.
        hero.Resize += (_, _) =>
        {
            lblNome.Width = Math.Max(200, hero.Width - 128);
            flow.Width = lblNome.Width;
        };
        return hero;
    }

    private static Bitmap PainelFoto(Image origem) => FotoCadastroBox.Avatar(origem, 60);

    static Control Chip(string texto, Color corTexto)
    {
        var chip = new PainelArredondado
        {
            Height = 22,
            Raio = 11,
            BackColor = Color.White,
            CorBorda = Color.White,
            Margin = new Padding(0, 0, 8, 0)
        };
        var lbl = new Label
        {
            Text = texto,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 8.25f),
            ForeColor = corTexto,
            Location = new Point(10, 3),
            BackColor = Color.Transparent
        };
        chip.Controls.Add(lbl);
        // The chip width is the label text width plus 22 (10 px left inset and 12 px right). A 50
        // px label gives a 72 px chip.
        chip.Width = lbl.PreferredWidth + 22;
        return chip;
    }

    /// <summary>Faixa de cartões de KPI. Os cartões ficam numa linha única.</summary>
    protected static Control FaixaKpis(params Control[] cards)
    {
        var faixa = new Panel
        {
            Dock = DockStyle.Top,
            Height = 104,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(20, 14, 20, 8)
        };
        // With wrapping and scrolling both off, the cards stay in one row, and any card past the
        // right edge is cut off.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = Color.Transparent,
            AutoScroll = false
        };
        flow.Controls.AddRange(cards);
        faixa.Controls.Add(flow);
        return faixa;
    }

    /// <summary>Cartão de KPI. O rótulo de valor recebido é estilizado e colocado no cartão.</summary>
    protected static Control CardKpi(string titulo, Label valor, Color cor, string? dica = null)
    {
        var card = new PainelArredondado
        {
            Size = new Size(226, 86),
            Margin = new Padding(0, 0, 12, 0),
            Raio = 14,
            BackColor = Color.White,
            CorBorda = UiTheme.Borda,
            Sombra = true,
            SombraTam = 7
        };
        // A 4 px bar in the KPI colour sits on the left, and the title (y 21) and value (y 41) are
        // placed to its right at x 33.
        card.Controls.Add(new Panel { Size = new Size(4, 42), Location = new Point(21, 22), BackColor = cor });
        card.Controls.Add(new Label
        {
            Text = titulo,
            AutoSize = false,
            Size = new Size(190, 18),
            Location = new Point(33, 21),
            ForeColor = UiTheme.Sub,
            Font = FonteKpiTit,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        });
        // The caller keeps the Label it passed in and can change its Text after the card is built.
        // All styling set on it before is overwritten here.
        valor.AutoSize = false;
        valor.Size = new Size(190, 30);
        valor.Location = new Point(33, 41);
        valor.ForeColor = cor;
        valor.Font = FonteKpiVal;
        valor.BackColor = Color.Transparent;
        valor.AutoEllipsis = true;
        card.Controls.Add(valor);

        // Tudo que não cabe é cortado por reticências no próprio cartão;
        // a dica mostra o valor completo ao passar o mouse por cima.
        if (dica != null)
            new ToolTip().SetToolTip(valor, dica);
        return card;
    }

    /// <summary>
    /// Bare label; CardKpi gives it its size, colour and font.
    /// </summary>
    protected static Label Kpi(string texto) => new() { Text = texto };

    /// <summary>Aba cheia de cartões (telas informativas sem grade de dados).</summary>
    protected static TabPage AbaCartoes(string titulo, params Control[] cartoes)
    {
        // The caption is padded with two spaces on each side to widen the tab.
        var aba = new TabPage("  " + titulo + "  ") { BackColor = UiTheme.Fundo };
        // Cards wrap into as many columns as the width allows, and the area scrolls when they
        // overflow vertically.
        var area = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(20, 16, 20, 16),
            BackColor = UiTheme.Fundo,
            WrapContents = true
        };
        area.Controls.AddRange(cartoes);
        aba.Controls.Add(area);
        return aba;
    }

    /// <summary>Cartão de seção com título e pares rótulo/valor (texto longo é cortado por reticências).</summary>
    protected static Control Cartao(string titulo, List<(string rotulo, string valor)> campos)
    {
        var card = new PainelArredondado
        {
            Width = 454,
            Margin = new Padding(0, 0, 14, 14),
            Raio = 14,
            BackColor = Color.White,
            CorBorda = UiTheme.Borda,
            Sombra = true,
            SombraTam = 7
        };
        card.Controls.Add(new Label { Text = titulo, AutoSize = true, Location = new Point(25, 21), Font = FonteSecao, ForeColor = UiTheme.Primaria, BackColor = Color.Transparent });

        // The first field starts at y 51, and each field takes 48 px: the caption at y and the 22
        // px value line at y+16.
        var y = 51;
        foreach (var (rotulo, valor) in campos)
        {
            card.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(25, y), ForeColor = UiTheme.Sub, Font = FonteRotulo, BackColor = Color.Transparent });
            card.Controls.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(valor) ? "—" : valor,
                AutoSize = false,
                Size = new Size(404, 22),
                Location = new Point(25, y + 16),
                ForeColor = UiTheme.Texto,
                Font = FonteValor,
                AutoEllipsis = true,
                BackColor = Color.Transparent
            });
            y += 48;
        }
        // After the loop y = 51 + 48·n. With 3 fields y is 195 and the card is 206 tall; with no
        // fields it is 62.
        card.Height = y + 7 + 4;            // 4 = colchão pro arredondamento
        return card;
    }

    /// <summary>
    /// Monta uma aba só com a grade (já estilizada) mais faixa superior e inferior opcionais.
    /// </summary>
    protected static TabPage AbaGrade(string titulo, DataGridView grade, Control? topo = null, Control? rodape = null)
    {
        var aba = new TabPage("  " + titulo + "  ") { BackColor = UiTheme.Fundo };

        // Faixa com margens iguais em volta da grade.
        var faixGr = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 10, 16, 10) };

        // Whatever the caller set before is overridden: the grid fills the padded strip, columns
        // share the width by FillWeight, and editing is off.
        grade.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(grade);
        grade.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grade.ReadOnly = true;
        faixGr.Controls.Add(grade);

        aba.Controls.Add(faixGr);
        // The footer is added after the fill strip, so whatever Dock the caller gave it is applied
        // before the grid takes the remaining space.
        if (rodape != null) aba.Controls.Add(rodape);
        // O topo vai por último: acopla antes do preenchimento e ocupa a largura de toda a aba.
        if (topo != null) aba.Controls.Add(topo);
        return aba;
    }

    /// <summary>
    /// Under Fill sizing, FillWeight is a proportion: weights 2 and 1 split the width 2/3 and 1/3.
    /// Sorting is turned off for every column.
    /// </summary>
    protected static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable
    };

    /// <summary>Coluna alinhada à direita (datas e totais).</summary>
    protected static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
    {
        var col = Col(nome, titulo, peso);
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return col;
    }

    /// <summary>Mensagem centralizada quando a grade está sem linhas.</summary>
    protected static void AvisoVazio(DataGridView g, string msg) => g.Paint += (_, e) =>
    {
        // The message is drawn only while there are no rows. Its area starts under the header row
        // and is at least 40 px tall, even on a very short grid.
        if (g.Rows.Count > 0) return;
        var area = new Rectangle(0, g.ColumnHeadersHeight, g.Width, Math.Max(40, g.Height - g.ColumnHeadersHeight));
        TextRenderer.DrawText(e.Graphics, msg, UiTheme.Base, area, UiTheme.Sub, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    };

    /// <summary>
    /// Example: 1234.5m gives "R$ 1.234,50".
    /// </summary>
    protected static string Moeda(decimal v) => "R$ " + v.ToString("N2", PtBr);

    protected static DateTime? Data(string texto)
    {
        var dia = (texto ?? "").Trim();
        // Text with a time after the day keeps only its first 10 characters, the dd/MM/yyyy part.
        // Null becomes empty and returns null.
        if (dia.Length >= 10) dia = dia[..10];
        // The match is exact under the invariant culture, so single-digit days or months, or other
        // separators, give null rather than a guess.
        return DateTime.TryParseExact(dia, "dd/MM/yyyy",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var d)
            ? d : null;
    }

    protected static string Iniciais(string nome)
    {
        string[] p = (nome ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Empty or blank gives "?", a single word gives its first two letters ("x" gives "X",
        // "alfa" gives "AL"), and several words give the first letter of the first and last words
        // ("alfa beta gama" gives "AG").
        return p.Length == 0 ? "?" : p.Length == 1 ? p[0][..Math.Min(2, p[0].Length)].ToUpperInvariant() : $"{p[0][0]}{p[^1][0]}".ToUpperInvariant();
    }

    protected static string Endereco(string logr, string num, string bairro, string munic, string uf)
    {
        var partes = new List<string>();
        // Blank parts are skipped at each level: ("L","N","B","M","U") gives "L, N — B — M/U",
        // ("L","","","M","") gives "L — M", and all blank gives "".
        var rua = string.Join(", ", new[] { logr, num }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (rua.Length > 0) partes.Add(rua);
        if (!string.IsNullOrWhiteSpace(bairro)) partes.Add(bairro);
        var cidade = string.Join("/", new[] { munic, uf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (cidade.Length > 0) partes.Add(cidade);
        return string.Join(" — ", partes);
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap is freed only on an explicit dispose and then cleared, so the form's base
        // dispose never sees a stale reference.
        if (disposing) { _fotoAvatar?.Dispose(); _fotoAvatar = null; }
        base.Dispose(disposing);
    }
}
