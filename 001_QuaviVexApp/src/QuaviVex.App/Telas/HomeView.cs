/*
 * Builds the main screen shown after login: a top band with two pill buttons that switch between a
 * hand-painted grid of shortcut cards and a dashboard for the current month. The dashboard is
 * rebuilt from the data layer every time it is selected. The shortcut grid scales to fit the space
 * under the pills and is rebuilt only when that scale changes. Resize events and a one-second
 * clock timer both lead to the same centring routine, which also places or hides the clock.
 * Clicking a card raises the nested grid's event, and the view passes it on as its own event with
 * the module key and title. The dashboard stacks KPI cards, a six-month bar chart and three
 * top-five lists, and adds them in reverse so that WinForms docking puts them in reading order.
 */
using System.Drawing;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas;

/// <summary>Área principal (após o login): barra de pills "Atalhos | Dashboard" e o
/// conteúdo do pill escolhido — atalhos (fundo com a logo) ou o dashboard do mês.</summary>
public sealed class HomeView : UserControl
{
    /// <summary>
    /// Height of the pill band at the top of the content panel. It is the panel's top padding and
    /// also the vertical offset used for button placement, grid centring and the scale calculation.
    /// </summary>
    private const int TopoPills = 66;

    private readonly Panel _conteudo;
    private readonly BotaoArredondado _btnAtalhos;
    private readonly BotaoArredondado _btnDashboard;
    private readonly PainelAtalhos _gridAtalhos;
    private readonly Panel _painelDash;
    private readonly Label _relogio;
    /// <summary>
    /// Drives the clock. Each tick rewrites the time and runs the centring again, so layout is also
    /// refreshed once per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Starts at -1, which no computed scale can equal, so the first AjustarEscalaAtalhos call
    /// always builds the grid.
    /// </summary>
    private double _escAtalhos = -1;   // escala em que o pill Atalhos foi montado (evita refazer a cada Resize)

    /// <summary>
    /// Raised with the module key and title when a shortcut card is clicked. This view only passes
    /// the event on and opens nothing itself.
    /// </summary>
    public event Action<string, string>? AbrirModulo;

    public HomeView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        DoubleBuffered = true;

        // Conteúdo: os pills ficam sobre o topo DESTE painel.
        _conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(0, TopoPills, 0, 0) };

        // Barra de opções centralizada no topo do painel do conteúdo.
        _btnAtalhos = Pill("Atalhos", true);
        _btnDashboard = Pill("Dashboard", false);
        _btnAtalhos.Size = new Size(126, 40);
        _btnDashboard.Size = new Size(126, 40);
        _btnAtalhos.Click += (_, _) => MostrarAtalhos(true);
        _btnDashboard.Click += (_, _) => MostrarAtalhos(false);

        // Grade de atalhos com cards; o dashboard aparece no lugar dela pelo outro pill.
        _gridAtalhos = new PainelAtalhos();
        // AbrirModulo is read when the click happens, so subscribers added after construction
        // still receive it.
        _gridAtalhos.Aberto += (chave, titulo) => AbrirModulo?.Invoke(chave, titulo);
        // Runs while the content panel still has its small default size. The 300 and 240 floors
        // then win, which gives the minimum scale of 0.50, and the first real Resize rebuilds the
        // grid at the proper scale.
        ConstruirAtalhos();

        _painelDash = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            AutoScroll = true,
            Padding = new Padding(24, 8, 24, 16),
            Visible = false
        };
        // Add order sets z-order: the dashboard and grid go in first and the pills afterwards. The
        // pills are brought to the front again once the background is set.
        _conteudo.Controls.Add(_painelDash);
        _conteudo.Controls.Add(_gridAtalhos);
        _conteudo.Controls.Add(_btnAtalhos);
        _conteudo.Controls.Add(_btnDashboard);
        // Any size change centres the pills first, then rescales and centres the grid and the
        // clock.
        _conteudo.Resize += (_, _) => { PosicionarBotoes(); CentralizarGrades(); };
        PosicionarBotoes();

        // Relógio (só visual), fora do fluxo dos botões.
        _relogio = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Light", 30f),
            ForeColor = UiTheme.Primaria,
            BackColor = Color.Transparent
        };
        _conteudo.Controls.Add(_relogio);
        _relogio.BringToFront();
        _timer.Tick += (_, _) => AtualizarRelogio();
        // Called once before Start so the label shows the time, and has its AutoSize dimensions,
        // before the first tick.
        AtualizarRelogio();
        _timer.Start();

        Controls.Add(_conteudo);

        // Com a imagem de fundo (logo), o relógio vira branco e a cor sólida de apoio
        // passa a ser a do centro da imagem.
        var fundo = Ui.Icones.Arquivo("home-fundo.jpg");
        // When the background image exists, the panel stretches it and uses its centre pixel as
        // the solid back colour. If the Bitmap cast or the pixel read throws, a fixed dark blue is
        // used instead.
        if (fundo != null)
        {
            _conteudo.BackgroundImage = fundo;
            _conteudo.BackgroundImageLayout = ImageLayout.Stretch;
            try { _conteudo.BackColor = ((Bitmap)fundo).GetPixel(fundo.Width / 2, fundo.Height / 2); }
            catch { _conteudo.BackColor = Color.FromArgb(12, 28, 44); }
            _relogio.ForeColor = Color.White;
        }
        // Bringing the pills to the front again keeps them above the grid and dashboard, which
        // were added earlier.
        _btnAtalhos.BringToFront();
        _btnDashboard.BringToFront();
        // Ends in the shortcuts view, which also applies the pill styles and the first centring.
        MostrarAtalhos(true);
    }

    /// <summary>Pill da barra: cápsula lisa (raio alto), ciano quando ativa e branca quando não.</summary>
    private static BotaoArredondado Pill(string texto, bool ativo)
    {
        var p = new BotaoArredondado
        {
            Text = texto,
            Raio = 20,
            AutoSize = false,
            Font = new Font("Segoe UI Semibold", 10f),
            Cursor = Cursors.Hand
        };
        EstiloPill(p, ativo);
        return p;
    }

    /// <summary>
    /// Only colours change between the two states. MostrarAtalhos invalidates both buttons after
    /// restyling them so the change is repainted.
    /// </summary>
    private static void EstiloPill(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
    }

    /// <summary>Alterna o conteúdo: grade de atalhos (fundo com logo) ou dashboard.</summary>
    private void MostrarAtalhos(bool atalhos)
    {
        // The dashboard is reloaded before it becomes visible, so every click on the Dashboard
        // pill re-queries the data, even when that pill is already active.
        if (!atalhos) AtualizarDashboard();
        _gridAtalhos.Visible = atalhos;
        _painelDash.Visible = !atalhos;
        // The null check covers calls made before the clock label exists. CentralizarGrades
        // recomputes this visibility at the end anyway and hides the clock if it overlaps the
        // grid.
        if (_relogio != null) _relogio.Visible = atalhos;     // relógio flutua só na vista de atalhos
        EstiloPill(_btnAtalhos, atalhos);
        EstiloPill(_btnDashboard, !atalhos);
        _btnAtalhos.Invalidate();
        _btnDashboard.Invalidate();
        CentralizarGrades();
    }

    /// <summary>Área útil do conteúdo: da linha dos pills (TopoPills) até a base.</summary>
    private void CentralizarGrades()
    {
        // Grade de atalhos: cabe na tela COM TODOS os atalhos (escala proporcional se faltar
        // espaço).
        AjustarEscalaAtalhos();
        // Worked example at scale 1.0 with twelve items, where the grid is 896x462, in a 1040x716
        // panel: x is (1040-896)/2 = 72 and y is 66 + (716-66-462)/2 - 18 = 142, which is above
        // the floor of 78.
        var x = Math.Max(20, (_conteudo.Width - _gridAtalhos.Width) / 2);
        var y = Math.Max(TopoPills + 12, TopoPills + (_conteudo.Height - TopoPills - _gridAtalhos.Height) / 2 - 18);
        // Location is set only when it differs, so the once-per-second timer call does not move
        // the control without need.
        if (_gridAtalhos.Left != x || _gridAtalhos.Top != y)
            _gridAtalhos.Location = new Point(x, y);

        // Relógio no canto inferior direito, FORA da área dos atalhos. Se a grade estiver
        // tão grande a ponto de sobrepor esse canto, o relógio é ocultado (não flutua
        // por cima do atalho).
        if (_relogio == null) return;
        // The clock sits 30 px from the right edge and 24 px from the bottom. Its rectangle is
        // tested against the grid area grown by 18 px on every side.
        var y2 = _conteudo.Height - _relogio.Height - 24;
        var x2 = _conteudo.Width - _relogio.Width - 30;
        var areaGrade = new Rectangle(x, y, _gridAtalhos.Width, _gridAtalhos.Height);
        areaGrade.Inflate(18, 18);
        var sobreposto = new Rectangle(x2, y2, _relogio.Width, _relogio.Height).IntersectsWith(areaGrade);
        // The grid's visibility also tells which view is active, so the clock is never shown over
        // the dashboard.
        var mostrar = _gridAtalhos.Visible && !sobreposto;
        if (_relogio.Visible != mostrar) _relogio.Visible = mostrar;
        if (mostrar && (_relogio.Left != x2 || _relogio.Top != y2))
            _relogio.Location = new Point(x2, y2);
    }

    private void PosicionarBotoes()
    {
        // Example: two 126 px pills with a 10 px gap make 262 px. In a 1040 px panel they start at
        // x 389, and y is (66-40)/2 = 13, which centres them in the band.
        var total = _btnAtalhos.Width + 10 + _btnDashboard.Width;
        var x = (_conteudo.Width - total) / 2;
        var y = (TopoPills - _btnAtalhos.Height) / 2;
        _btnAtalhos.Location = new Point(x, y);
        _btnDashboard.Location = new Point(x + _btnAtalhos.Width + 10, y);
    }

    // ------------------------------------------------------------ atalhos (cards)
    /// <summary>Catálogo completo (chave, título, nome do ícone, emoji de reserva, tecla do Alt).</summary>
    internal static (string Chave, string Titulo, string Slug, string Emoji, char Tecla)[] ItensAtalhos() => new[]
    {
        ("cad.clientes",     "Clientes",            "clientes",      "👥", 'C'),
        ("cad.produtos",     "Produtos",            "produtos",      "📦", 'P'),
        ("sai.faturamento",  "Faturamento (NF-e)",  "nfe",           "🧾", 'F'),
        ("fin.receber",      "Contas a Receber",    "receber",       "💰", 'R'),
        ("fin.pagar",        "Contas a Pagar",      "pagar",         "💸", 'G'),
        ("sai.orcamentos",   "Orçamento",           "orcamento",     "📝", 'O'),
        ("ent.notaentrada",  "Nota de Entrada",     "notaentrada",   "📥", 'E'),
        ("sai.pedidovenda",  "Pedido de Venda",     "pedidovenda",   "🛒", 'V'),
        ("rel.saidas",       "Relatórios",          "relatorios",    "🖨️", 'T'),
        ("fin.caixa",        "Caixa",               "caixa",         "💵", 'X'),
        ("cad.fornecedores", "Fornecedores",        "fornecedores",  "🏭", 'N'),
        ("sai.cupomfiscal",  "Cupom Fiscal",        "cupomfiscal",   "🧾", 'U'),
    };

    /// <summary>Cria o pill "Atalhos" com a grade, já escalada ao tamanho da janela.</summary>
    private void ConstruirAtalhos() => AjustarEscalaAtalhos();

    /// <summary>Escala dos cards: a maior que cabe certinho na área abaixo dos pills.</summary>
    private double CalcularEscalaAtalhos()
    {
        // The usable area is the panel minus 40 px of side room and minus the pill band. Floors of
        // 300 and 240 keep the ratios positive for a tiny or unsized panel.
        var larg = Math.Max(300, _conteudo.Width - 40);
        var alt = Math.Max(240, _conteudo.Height - TopoPills);
        var baseL = 980.0;
        var baseH = 650.0;
        // Taking the smaller of the two ratios against a 980x650 reference keeps the whole grid
        // inside both dimensions.
        var escala = Math.Min(larg / baseL, alt / baseH);
        escala = Math.Max(0.52, Math.Min(1.0, escala));
        // Example: an 800x500 panel gives 760/980 = 0.776 and 434/650 = 0.668. The smaller, 0.668,
        // is floored to the 5% step 0.65. The 0.52 clamp floors to 0.50, which is therefore the
        // smallest possible result.
        return Math.Floor(escala / 0.05) * 0.05;   // múltiplos de 5% → fonte/ícone sempre nítidos
    }

    /// <summary>Remonta a grade só quando a escala ideal mudou desde a última montagem
    /// (ou quando ainda não há itens).</summary>
    private void AjustarEscalaAtalhos()
    {
        var escala = CalcularEscalaAtalhos();
        // Skips the rebuild when the scale matches the last one within 0.001 and items exist. With
        // no items, for example when every entry is filtered out, it rebuilds on every call.
        if (Math.Abs(escala - _escAtalhos) < 0.001 && _gridAtalhos.TemItens) return;
        _escAtalhos = escala;
        var itens = new List<(string Chave, string Titulo, string Teclas, string Nome, string Emoji)>();
        // Only catalogue entries that MainForm.PodeAbrir accepts become cards, in catalogue order.
        // Each key letter becomes the label text Alt+letter.
        foreach (var (chave, titulo, slug, emoji, tecla) in ItensAtalhos())
            if (MainForm.PodeAbrir(chave))
                itens.Add((chave, titulo, $"Alt+{tecla}", slug, emoji));
        // Definir replaces all items and recomputes the fonts, icon size, card rectangles and the
        // grid's own size.
        _gridAtalhos.Definir(itens, escala);
    }

    // ------------------------------------------------------------ dashboard / gerencial
    // Fontes pré-carregadas, reutilizadas a cada re-render do painel.
    private static readonly Font FonteKpiTit = new("Segoe UI Semibold", 8.5f, FontStyle.Bold);
    /// <summary>
    /// These static fonts are shared by every instance and are not disposed in Dispose, unlike the
    /// grid's per-scale fonts.
    /// </summary>
    private static readonly Font FonteKpiVal = new("Segoe UI", 16f, FontStyle.Bold);
    private static readonly Font FonteKpiSub = new("Segoe UI Semibold", 8f, FontStyle.Bold);
    private static readonly Font FonteCardTit = new("Segoe UI Semibold", 10f, FontStyle.Bold);
    private static readonly Font FonteSecao = new("Segoe UI Semibold", 10.5f, FontStyle.Bold);
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Example: 1234.5 becomes R$ 1.234,50, using the pt-BR group and decimal separators.
    /// </summary>
    private static string Moeda(decimal v) => "R$ " + v.ToString("N2", PtBr);

    /// <summary>Reconstrói o painel com os indicadores do mês corrente (cada troca para o
    /// pill Dashboard recarrega os valores).</summary>
    private void AtualizarDashboard()
    {
        // All queries cover the current month. The panel figures and the six-month series take
        // year and month, while the rankings take the first of the month through today's date.
        var hoje = DateTime.Now;
        Core.Data.PainelGerencial p;
        IReadOnlyList<(string Mes, decimal Total, int NotasEmitidas)> fat;
        IReadOnlyList<(string Nome, decimal Total, int Qtd)> vend, clientes;
        IReadOnlyList<(string Desc, decimal Qtd, decimal Total)> top;
        // An exception in any query returns before the panel is touched, so the previous render
        // stays on screen. If the first load fails, the dashboard is shown empty.
        try
        {
            p = Core.Data.Indicadores.Painel(hoje.Year, hoje.Month);
            fat = Core.Data.Indicadores.FaturamentoPorMes(hoje.Year, hoje.Month, 6);
            var ini = new DateTime(hoje.Year, hoje.Month, 1);
            var fim = hoje.Date;
            vend = Core.Data.Indicadores.TopVendedores(ini, fim, 5);
            clientes = Core.Data.Indicadores.TopClientes(ini, fim, 5);
            // This repository call takes the same period as yyyy-MM-dd strings instead of DateTime
            // values.
            top = Core.Data.VendaRepositorio.MaisVendidos(ini.ToString("yyyy-MM-dd"), fim.ToString("yyyy-MM-dd"), 5);
        }
        catch { return; }                 // sem banco: mantém o que já está na tela

        var mesLbl = hoje.ToString("MMM/yyyy", PtBr);
        // Variation against the previous month, guarded against division by zero. For example,
        // 11000 this month against 10000 before gives 10, shown as an up arrow and 10 with one
        // decimal. With no previous revenue the subtitle is empty and varPct is 0, which counts as
        // positive.
        var varPct = p.FaturamentoMesAnterior > 0 ? (p.FaturamentoMes - p.FaturamentoMesAnterior) / p.FaturamentoMesAnterior * 100m : 0m;
        var subFat = p.FaturamentoMesAnterior > 0 ? $"{(varPct >= 0 ? "▲" : "▼")} {Math.Abs(varPct):N1}% vs mês ant." : "";

        // Layout is suspended while old controls are disposed and new ones added, and resumed once
        // at the end. Each disposed control leaves the collection, so the loop that always takes
        // index 0 ends when the collection is empty.
        _painelDash.SuspendLayout();
        while (_painelDash.Controls.Count > 0) _painelDash.Controls[0].Dispose();   // re-render limpo

        // Documento de cima → baixo: KPIs; barras; top produtos/vendedores/clientes.
        var blocos = new List<Control>();

        // Ten KPI cards flow left to right and wrap. GrowAndShrink autosizing lets this docked
        // block take the height of however many rows the current width allows.
        var kpis = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        kpis.Controls.Add(CardKpi("kpi-faturamento", "🧾", "Faturamento · " + mesLbl, Moeda(p.FaturamentoMes), UiTheme.Verde, subFat, varPct >= 0));
        kpis.Controls.Add(CardKpi("kpi-vendas", "🛒", "Vendas · " + mesLbl, p.VendasMes.ToString(), UiTheme.Primaria, "", true));
        kpis.Controls.Add(CardKpi("kpi-ticket", "💳", "Ticket médio", Moeda(p.TicketMedio), Color.FromArgb(13, 148, 136), "", true));
        // The receivable and payable cards pass subVermelho, so their overdue subtitle is red. The
        // subtitle appears only when the overdue amount is above zero.
        kpis.Controls.Add(CardKpi("kpi-receber", "💰", "A receber (aberto)", Moeda(p.ReceberAberto), UiTheme.Verde, p.ReceberVencido > 0 ? "Vencido: " + Moeda(p.ReceberVencido) : "", false, true));
        kpis.Controls.Add(CardKpi("kpi-pagar", "💸", "A pagar (aberto)", Moeda(p.PagarAberto), UiTheme.Vermelho, p.PagarVencido > 0 ? "Vencido: " + Moeda(p.PagarVencido) : "", false, true));
        // The cash colour follows the sign: zero or more is green, negative is red.
        kpis.Controls.Add(CardKpi("kpi-caixa", "🧮", "Caixa hoje", Moeda(p.CaixaHoje), p.CaixaHoje >= 0 ? UiTheme.Verde : UiTheme.Vermelho, "", true));
        kpis.Controls.Add(CardKpi("kpi-estoque", "📦", "Valor em estoque", Moeda(p.ValorEstoque), UiTheme.Primaria, "", true));
        kpis.Controls.Add(CardKpi("kpi-compras", "📥", "Compras · " + mesLbl, Moeda(p.ComprasMes), UiTheme.Laranja, "", true));
        kpis.Controls.Add(CardKpi("kpi-orcamentos", "📝", "Orçamentos abertos", p.OrcamentosAbertos.ToString(), UiTheme.Laranja, "", true));
        kpis.Controls.Add(CardKpi("kpi-pedidos", "📋", "Pedidos abertos", p.PedidosAbertos.ToString(), UiTheme.Primaria, "", true));
        blocos.Add(kpis);

        var painelBarras = new Panel { Dock = DockStyle.Top, Height = 250, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 6) };
        var cardBarras = new PainelArredondado { Dock = DockStyle.Fill, Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Sombra = true, SombraTam = 8, Padding = new Padding(22, 18, 22, 18) };
        var grafico = new GraficoBarras { Dock = DockStyle.Fill };
        // Only month and total go to the chart; each month's count of issued notes is dropped.
        grafico.Definir(fat.Select(s => (s.Mes, s.Total)));
        cardBarras.Controls.Add(grafico);                 // o Fill vai primeiro (nasce "atrás")
        cardBarras.Controls.Add(TituloSecao("Faturamento — últimos 6 meses"));
        painelBarras.Controls.Add(cardBarras);
        blocos.Add(painelBarras);

        // Three equal columns for the rankings in a fixed 270 px row. The last column takes 33.34%
        // so the three percentages add up to 100.
        var linha = new TableLayoutPanel { Dock = DockStyle.Top, Height = 270, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent };
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        // Each ranking shows a name and a formatted total. The quantities returned by the queries
        // are not displayed.
        linha.Controls.Add(CardLista("🏆 Produtos mais vendidos", top.Select(t => (t.Desc, Moeda(t.Total))).ToList()), 0, 0);
        linha.Controls.Add(CardLista("🧑‍💼 Top vendedores", vend.Select(t => (t.Nome, Moeda(t.Total))).ToList()), 1, 0);
        linha.Controls.Add(CardLista("👥 Top clientes", clientes.Select(t => (t.Nome, Moeda(t.Total))).ToList()), 2, 0);
        blocos.Add(linha);

        // Docking places the last-added control first. Adding the blocks in reverse therefore puts
        // the KPIs at the very top, then the chart, then the rankings.
        for (var i = blocos.Count - 1; i >= 0; i--) _painelDash.Controls.Add(blocos[i]);
        _painelDash.ResumeLayout();
    }

    /// <summary>
    /// Top-docked 24 px section title, used above the bar chart.
    /// </summary>
    private static Label TituloSecao(string texto) => new()
    {
        Text = texto, Dock = DockStyle.Top, Height = 24,
        ForeColor = UiTheme.Texto, Font = FonteSecao, BackColor = Color.Transparent
    };

    /// <summary>
    /// Builds a fixed 240x108 card with absolute positions: icon at the left, title beside it,
    /// large value below and an optional subtitle underneath. The subtitle is red when subVermelho
    /// is set, otherwise green when positivo, otherwise the secondary tone.
    /// </summary>
    private static Control CardKpi(string slug, string emoji, string titulo, string valor, Color cor, string sub, bool positivo, bool subVermelho = false)
    {
        var card = new PainelArredondado
        {
            Size = new Size(240, 108), Margin = new Padding(0, 0, 4, 4),
            Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Sombra = true, SombraTam = 8
        };

        // Ui.Icones.Obter takes the slug, the emoji and a 22 px size, the same call shape the
        // shortcut grid uses with its scaled size.
        var icone = new PictureBox
        {
            Image = Ui.Icones.Obter(slug, emoji, 22), SizeMode = PictureBoxSizeMode.CenterImage,
            AutoSize = false, Size = new Size(26, 22), Location = new Point(22, 19), BackColor = Color.Transparent
        };
        // AutoEllipsis trims long titles inside the fixed 160 px width instead of letting them run
        // past the card.
        var lblTit = new Label
        {
            Text = titulo, AutoSize = false, Size = new Size(160, 20), Location = new Point(52, 20),
            ForeColor = UiTheme.Sub, Font = FonteKpiTit,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            BackColor = Color.Transparent
        };
        var lblVal = new Label
        {
            Text = valor, AutoSize = false, Size = new Size(196, 28), Location = new Point(22, 46),
            ForeColor = cor, Font = FonteKpiVal, BackColor = Color.Transparent
        };
        card.Controls.Add(icone); card.Controls.Add(lblTit); card.Controls.Add(lblVal);

        // An empty subtitle adds no label and leaves the lower band of the card blank.
        if (!string.IsNullOrEmpty(sub))
            card.Controls.Add(new Label
            {
                Text = sub, AutoSize = false, Size = new Size(196, 16), Location = new Point(22, 76),
                ForeColor = subVermelho ? UiTheme.Vermelho : positivo ? UiTheme.Verde : UiTheme.Sub,
                Font = FonteKpiSub,
                BackColor = Color.Transparent
            });

        // Título e valor ficam na frente dos demais controles do card.
        lblTit.BringToFront();
        lblVal.BringToFront();
        return card;
    }

    /// <summary>
    /// Builds a ranking card that fills its table cell: a title at the top and a content panel with
    /// numbered rows. When the list is empty it shows a single no-data line instead.
    /// </summary>
    private static Control CardLista(string titulo, List<(string Nome, string Valor)> itens)
    {
        var card = new PainelArredondado
        {
            Dock = DockStyle.Fill, Margin = new Padding(0, 6, 4, 0),
            Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Sombra = true, SombraTam = 8,
            Padding = new Padding(20, 18, 18, 16)
        };

        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var ordem = new List<Control>();                       // top-down: a 1ª entrada vem por cima
        if (itens.Count == 0)
            ordem.Add(new Label { Dock = DockStyle.Top, Height = 24, Text = "Sem dados no mês.", ForeColor = UiTheme.Sub, Font = UiTheme.Base });
        else
            for (var i = 0; i < itens.Count; i++)
                ordem.Add(LinhaTop(i + 1, itens[i].Nome, itens[i].Valor));
        // Adding in reverse makes the first ranked row dock at the top, by the same docking rule
        // used for the dashboard blocks.
        for (var i = ordem.Count - 1; i >= 0; i--) conteudo.Controls.Add(ordem[i]);

        var titLbl = new Label
        {
            Text = titulo, Dock = DockStyle.Top, Height = 26,
            ForeColor = UiTheme.Texto, Font = FonteCardTit, BackColor = Color.Transparent
        };
        card.Controls.Add(conteudo);
        card.Controls.Add(titLbl);                              // Top, inscrito por último → encosta no topo
        return card;
    }

    // Linha do ranking: posição e nome à esquerda (AutoEllipsis), valor fixo na borda
    // direita do card e um fio separador embaixo.
    private static Control LinhaTop(int pos, string nome, string valor)
    {
        // Each row is 34 px. After the 6 px top margin, the 18 and 16 px padding and the 26 px
        // title, about 204 px remain, enough for five rows.
        var linha = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.Transparent };

        // The value sits in a fixed 96 px right-aligned column, so values line up across rows
        // while the name takes the remaining width.
        var lblValor = new Label
        {
            Text = valor, Dock = DockStyle.Right, Width = 96, TextAlign = ContentAlignment.MiddleRight,
            ForeColor = UiTheme.Texto, Font = UiTheme.Negrito, BackColor = Color.Transparent
        };
        var lblNome = new Label
        {
            Text = $"{pos}.  {nome}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, ForeColor = UiTheme.Texto, Font = UiTheme.Base, BackColor = Color.Transparent
        };
        linha.Controls.Add(lblNome);                            // Fill inscrito antes → fica com o que o valor deixa
        linha.Controls.Add(lblValor);
        // The separator is added last, so it docks first and spans the full width at the bottom,
        // under both labels.
        linha.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(242, 244, 247) });
        return linha;
    }

    private void AtualizarRelogio()
    {
        var agora = DateTime.Now;
        // Only hours and minutes are shown, so the text changes once a minute even though the tick
        // runs every second.
        _relogio.Text = agora.ToString("HH:mm", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        // Centring again on every tick keeps the clock positioned correctly after its text width
        // changes, and re-checks its overlap with the grid.
        CentralizarGrades();
    }

    protected override void Dispose(bool disposing)
    {
        // Only the timer is disposed here; the static dashboard fonts stay alive for other
        // instances.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Grade de atalhos em cards — desenhada à mão (GDI+):
    /// sombra suave, ícone grande, nome + tecla de atalho, hover com elevação.</summary>
    private sealed class PainelAtalhos : Panel
    {
        /// <summary>
        /// Data for one card: the key and title raised on click, the text drawn under the title,
        /// and the icon already sized for the current scale.
        /// </summary>
        private sealed record Item(string Chave, string Titulo, string Alt, Image Icone);

        private readonly List<Item> _itens = new();
        /// <summary>
        /// Holds one rectangle per item at the same index. Painting, hit-testing and hover
        /// invalidation all depend on that pairing.
        /// </summary>
        private readonly List<Rectangle> _rects = new();
        private double _esc = 1.0;
        /// <summary>
        /// Index of the card under the mouse, or -1 when there is none.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// These default fonts are replaced on each Definir call, which disposes the old ones
        /// first.
        /// </summary>
        private Font _fNome = new("Segoe UI Semibold", 10.5f);
        private Font _fAlt = new("Segoe UI Semibold", 7.5f);

        public event Action<string, string>? Aberto;

        public PainelAtalhos()
        {
            // The control paints everything itself with double buffering.
            // SupportsTransparentBackColor is needed before BackColor can be set to Transparent.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }
        /// <summary>
        /// Lets HomeView force a rebuild while the grid is still empty, even when the scale has not
        /// changed.
        /// </summary>
        public bool TemItens => _itens.Count > 0;

        /// <summary>
        /// Example at scale 1.0: M is 9, the card is 200x130 and the cell 224x154, that is the card
        /// plus the shadow margin on both sides plus a 6 px gap. The margin never drops below 5 px.
        /// </summary>
        private int M => Math.Max(5, (int)Math.Round(9 * _esc));     // margem do card (espaço da sombra)
        private int CardW => (int)Math.Round(200 * _esc);
        private int CardH => (int)Math.Round(130 * _esc);
        private int CelW => CardW + 2 * M + 6;
        private int CelH => CardH + 2 * M + 6;

        public void Definir(List<(string Chave, string Titulo, string Teclas, string Nome, string Emoji)> itens, double esc)
        {
            _esc = esc;
            _fNome.Dispose(); _fAlt.Dispose();
            _fNome = new Font("Segoe UI Semibold", (float)Math.Max(8f, 10.5f * esc));
            _fAlt = new Font("Segoe UI Semibold", (float)Math.Max(6.5f, 7.5f * esc));
            var tamIcone = Math.Max(16, (int)Math.Round(72 * esc));
            _itens.Clear();
            foreach (var (chave, titulo, alt, slug, emoji) in itens)
                _itens.Add(new Item(chave, titulo, alt, Ui.Icones.Obter(slug, emoji, tamIcone)));

            // At most four columns. Twelve items give 4 columns and 3 rows, and three items give 3
            // columns and one row. An empty list gives one column and zero rows, so the height is
            // 0.
            var colunas = Math.Min(4, Math.Max(1, _itens.Count));
            int linhas = (int)Math.Ceiling(_itens.Count / (double)colunas);
            _rects.Clear();
            for (int i = 0; i < _itens.Count; i++)
            {
                int lin = i / colunas, col = i % colunas;
                // Each rectangle covers the card plus its shadow margin and sits 3 px inside its
                // cell. At scale 1.0, item 5 (row 1, column 1) is at 227,157 and measures 218x148.
                _rects.Add(new Rectangle(col * CelW + 3, lin * CelH + 3, CardW + 2 * M, CardH + 2 * M));
            }
            // The control sizes itself to the grid, and HomeView then centres it.
            Size = new Size(colunas * CelW, linhas * CelH);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            UiTheme.PintarFundo(this, g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            for (int i = 0; i < _itens.Count && i < _rects.Count; i++)
                DesenharCard(g, _rects[i], _itens[i], i == _hover);
        }

        private void DesenharCard(Graphics g, Rectangle card, Item it, bool hover)
        {
            var margem = M;
            // The corner radius and hover lift scale with the grid but have floors of 10 px and 2
            // px.
            var raio = Math.Max(10, (int)Math.Round(18 * _esc));
            var up = hover ? Math.Max(2, (int)Math.Round(4 * _esc)) : 0;
            // A hovered card is drawn higher by up pixels, 4 at scale 1.0. The same shift applies
            // to the body, icon and texts.
            var corpoTop = card.Y + margem - up;
            // The half-pixel offset and one-pixel shrink put the one-pixel outline on pixel
            // centres when antialiasing.
            var corpo = new RectangleF(card.X + margem + 0.5f, corpoTop + 0.5f,
                card.Width - 2 * margem - 1f, card.Height - 2 * margem - 1f);

            // Sombra difusa (anéis suaves); no hover fica mais forte e mais baixa — elevação emula o "lift" CSS.
            int passo = Math.Max(1, margem / 4);
            float alfaMax = hover ? 34f : 20f;
            int deslocY = (hover ? 5 : 2) + up;
            // Rings go from the outermost (d = margin) inward, and alpha grows as d shrinks. At
            // margin 9 the step is 2, giving d 9, 7, 5, 3, 1 with alpha 2 up to 20 when not
            // hovered. Each ring is shifted down 2 px, or 9 px when hovered at scale 1.0.
            for (int d = margem; d >= 1; d -= passo)
            {
                int alfa = (int)(alfaMax * (margem - d + 1) / margem);
                if (alfa <= 0) continue;
                var sh = RectangleF.Inflate(corpo, d, d);
                sh.Offset(0, deslocY);
                using var pth = BotaoArredondado.CaminhoF(sh, raio + d);
                using var sb = new SolidBrush(Color.FromArgb(alfa, 0, 0, 0));
                g.FillPath(sb, pth);
            }

            using (var path = BotaoArredondado.CaminhoF(corpo, raio))
            {
                using var bg = new SolidBrush(hover ? Color.FromArgb(248, 250, 255) : Color.White);
                g.FillPath(bg, path);
            }
            using (var path = BotaoArredondado.CaminhoF(corpo, raio))
            using (var borda = new Pen(hover ? UiTheme.Primaria : UiTheme.Borda, hover ? 1.6f : 1f))
                g.DrawPath(borda, path);

            // Ícone centralizado no topo do card
            int tamIcone = it.Icone.Width;
            // The icon is drawn square at its own width, centred horizontally in the body and 8
            // scaled pixels below its top. The text bands start at 92 and 112 scaled pixels,
            // inside the 130 px body at scale 1.0.
            int larg = CardW;
            g.DrawImage(it.Icone,
                card.X + margem + (larg - tamIcone) / 2,
                corpoTop + (int)Math.Round(8 * _esc),
                tamIcone, tamIcone);

            // Nome do atalho
            TextRenderer.DrawText(g, it.Titulo, _fNome,
                new Rectangle(card.X + margem, corpoTop + (int)Math.Round(92 * _esc), larg,
                              Math.Max(16, (int)Math.Round(22 * _esc))),
                UiTheme.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Tecla do atalho, mais fraca
            TextRenderer.DrawText(g, it.Alt, _fAlt,
                new Rectangle(card.X + margem, corpoTop + (int)Math.Round(112 * _esc), larg,
                              Math.Max(12, (int)Math.Round(16 * _esc))),
                Color.FromArgb(158, 162, 170), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hit-testing uses the full rectangles, shadow margin included. The hovered index
            // changes only when the mouse moves onto another card or off all cards.
            int idx = _rects.FindIndex(r => r.Contains(e.Location));
            if (idx == _hover) return;
            // Repinta só o card anterior/novo (com a elevação que o hover desenha).
            if (_hover >= 0 && _hover < _rects.Count)
                Invalidate(Rectangle.Inflate(_rects[_hover], 10, 12));
            _hover = idx;
            if (idx >= 0)
            {
                // The invalidated area is inflated by 10 by 12 px so the shadow, pushed further
                // down by the hover lift, is repainted too.
                Invalidate(Rectangle.Inflate(_rects[idx], 10, 12));
                Cursor = Cursors.Hand;
            }
            else Cursor = Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover < 0) return;
            // Leaving the control clears the hover and repaints the previously hovered card flat.
            if (_hover < _rects.Count) Invalidate(Rectangle.Inflate(_rects[_hover], 10, 12));
            _hover = -1;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int idx = _rects.FindIndex(r => r.Contains(e.Location));
            // A click anywhere in a card's rectangle, shadow margin included, raises Aberto with
            // that card's key and title.
            if (idx >= 0) Aberto?.Invoke(_itens[idx].Chave, _itens[idx].Titulo);
        }

        protected override void Dispose(bool disposing)
        {
            // The current scaled fonts belong to this control and are disposed along with it.
            if (disposing) { _fNome.Dispose(); _fAlt.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
