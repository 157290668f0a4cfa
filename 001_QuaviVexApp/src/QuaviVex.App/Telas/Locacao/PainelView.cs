/*
 * Builds the rental dashboard: a title header, a row of six summary cards and a scrolling card
 * listing the most rented items as horizontal bars. The constructor assembles the layout and then
 * calls Carregar, which fetches today's summary from DashboardRepositorio and rebuilds the cards
 * and the bar list. Each bar's length is scaled against the largest quantity in the list.
 * AjustarLarguraLinhas keeps every bar row as wide as the list, running after loading and on each
 * resize of the list.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Dashboard do módulo de locação com indicadores e itens mais alugados.</summary>
public sealed class PainelView : UserControl
{
    /// <summary>
    /// Holds the six summary cards in a single row, since WrapContents is off.
    /// </summary>
    private readonly FlowLayoutPanel _cards;
    /// <summary>
    /// Vertical list of bar rows, or a single message label when there are no items.
    /// </summary>
    private readonly FlowLayoutPanel _topFlow;

    public PainelView()
    {
        _cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 128,
            AutoScroll = false,
            WrapContents = false,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(ML, 8, 24, 8)
        };
        _topFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(4, 4, 4, 8)
        };

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo };
        var titulo = UiTheme.TituloTela("Painel de Locação");
        titulo.Location = new Point(ML, 16);
        header.Controls.Add(titulo);

        var fundoBody = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(ML, 2, 24, 18)
        };
        var cardTop = new PainelArredondado
        {
            Dock = DockStyle.Fill,
            Raio = 14,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White,
            Sombra = true,
            SombraTam = 10
        };
        var lblTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White, Padding = new Padding(20, 14, 20, 0) };
        lblTop.Controls.Add(new Label
        {
            Text = "Itens mais alugados",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
            ForeColor = UiTheme.Texto,
            Location = new Point(20, 14)
        });
        lblTop.Controls.Add(new Label
        {
            Text = "· contratos ativos",
            AutoSize = true,
            Font = UiTheme.Base,
            ForeColor = UiTheme.Sub,
            Location = new Point(210, 16)
        });
        var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda, Margin = new Padding(0) };
        // Docked controls added later are laid out first, so lblTop takes the top edge, the
        // divider sits under it and _topFlow fills what remains.
        cardTop.Controls.Add(_topFlow);
        cardTop.Controls.Add(divider);
        cardTop.Controls.Add(lblTop);

        // FlowLayoutPanel does not stretch its children, so row widths are reapplied whenever the
        // list's size changes.
        _topFlow.Resize += (_, _) => AjustarLarguraLinhas();
        fundoBody.Controls.Add(cardTop);

        // Same reverse docking order: header ends up on top, the card row below it, and fundoBody
        // fills the rest.
        Controls.Add(fundoBody);
        Controls.Add(_cards);
        Controls.Add(header);

        // Carregar is private and is called only here, so the figures are read once, when the view
        // is built.
        Carregar();
    }

    private void Carregar()
    {
        // The summary is requested for today's date.
        var resumo = new DashboardRepositorio().Resumo(System.DateTime.Today);

        // Clearing first keeps cards from piling up if the load runs more than once.
        _cards.Controls.Clear();
        _cards.Controls.Add(Card("FATURAMENTO DO MÊS", Formatadores.MoedaRs(resumo.FaturamentoMes), UiTheme.Primaria));
        _cards.Controls.Add(Card("RECEBIDO NO MÊS", Formatadores.MoedaRs(resumo.RecebidoMes), UiTheme.Verde));
        _cards.Controls.Add(Card("A RECEBER", Formatadores.MoedaRs(resumo.AReceber), UiTheme.Laranja));
        _cards.Controls.Add(Card("VENCIDO", Formatadores.MoedaRs(resumo.Vencido), UiTheme.Vermelho));
        _cards.Controls.Add(Card("CONTRATOS ATIVOS", resumo.ContratosAtivos.ToString(), UiTheme.Primaria));
        _cards.Controls.Add(Card("FATURAS NO MÊS", resumo.FaturasMes.ToString(), UiTheme.Acento));

        _topFlow.Controls.Clear();
        // With no items there is nothing to scale against, so a message is shown and the width
        // pass is skipped.
        if (resumo.TopItens.Count == 0)
        {
            _topFlow.Controls.Add(new Label
            {
                Text = "Nenhum item locado no momento.",
                AutoSize = true,
                Font = UiTheme.Base,
                ForeColor = UiTheme.Sub,
                Margin = new Padding(20, 18, 0, 0)
            });
        }
        else
        {
            // The largest quantity becomes the full-length reference; with quantities 40 and 10
            // the bars fill 100% and 25% of the track.
            var maximo = resumo.TopItens.Max(i => i.Quantidade);
            int idx = 0;
            foreach (var item in resumo.TopItens)
            {
                // Colours cycle through Paleta by position, so with five colours the sixth item
                // reuses the first.
                _topFlow.Controls.Add(BarraItem(item.Descricao, item.Quantidade, maximo, Paleta[idx % Paleta.Length]));
                idx++;
            }
            AjustarLarguraLinhas();
        }
    }

    private void AjustarLarguraLinhas()
    {
        // Usable width excludes the list's own padding (4 + 4 = 8 px).
        int largura = _topFlow.ClientSize.Width - _topFlow.Padding.Horizontal;
        foreach (Control c in _topFlow.Controls)
        {
            // Only bar rows are Panels; the empty-list Label keeps its autosized width. Rows never
            // go below 300 px even in a narrow list.
            if (c is Panel)
                c.Width = System.Math.Max(300, largura);
        }
    }

    /// <summary>
    /// Builds one summary card: a 5 px coloured strip on the left, a small title at the top and the
    /// value, in the same colour, filling the rest.
    /// </summary>
    private static Control Card(string titulo, string valor, Color cor)
    {
        var card = new PainelArredondado
        {
            Width = 224,
            Height = 104,
            Raio = 14,
            BackColor = Color.White,
            CorBorda = UiTheme.Borda,
            Sombra = true,
            SombraTam = 8,
            Margin = new Padding(0, 0, 14, 0)
        };
        var barra = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = cor };
        var lblTitulo = new Label
        {
            Text = titulo,
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 32,
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = UiTheme.Sub,
            Padding = new Padding(18, 14, 10, 0)
        };
        var lblValor = new Label
        {
            Text = valor,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold),
            ForeColor = cor,
            Padding = new Padding(18, 0, 10, 12)
        };
        // Added in reverse of docking priority so the strip docks left first, then the title takes
        // the top, then the value fills.
        card.Controls.Add(lblValor);
        card.Controls.Add(lblTitulo);
        card.Controls.Add(barra);
        return card;
    }

    private static Control BarraItem(string nome, double qtd, double max, Color cor)
    {
        // A zero or negative maximum gives an empty ratio; otherwise bars show at least 5%, so a
        // quantity of 1 against 40 (2.5%) is drawn at 5%.
        double ratio = max <= 0 ? 0 : System.Math.Max(0.05, qtd / max);
        var linha = new Panel { Height = 50, BackColor = Color.White, Margin = new Padding(0) };

        var lblNome = new Label
        {
            Text = nome,
            Dock = DockStyle.Left,
            Width = 320,
            Font = new Font("Segoe UI", 10),
            ForeColor = UiTheme.Texto,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(20, 0, 12, 0)
        };
        var lblQtd = new Label
        {
            Text = Formatadores.Quantidade(qtd),
            Dock = DockStyle.Right,
            Width = 100,
            Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
            ForeColor = cor,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 24, 0)
        };

        var barArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var track = new PainelArredondado
        {
            Raio = 7,
            DesenharBorda = false,
            BackColor = Color.FromArgb(237, 240, 246)
        };
        var fill = new PainelArredondado
        {
            Raio = 7,
            DesenharBorda = false,
            BackColor = cor
        };
        barArea.Controls.Add(track);
        barArea.Controls.Add(fill);
        // The fill is brought to the front so it is drawn over the track at the same position.
        fill.BringToFront();

        barArea.Resize += (_, _) =>
        {
            // Centres the 14 px bar vertically; in a 50 px row y is (50 - 14) / 2 = 18.
            int y = (barArea.Height - 14) / 2;
            int larguraPx = System.Math.Max(0, barArea.Width - 8);
            track.SetBounds(0, y, larguraPx, 14);
            // Fill width is the ratio of the track width, at least 10 px; a 400 px area gives a
            // 392 px track, and a ratio of 0.5 gives 196 px.
            fill.SetBounds(0, y, System.Math.Max(10, (int)(larguraPx * ratio)), 14);
        };

        linha.Controls.Add(barArea);
        linha.Controls.Add(lblQtd);
        linha.Controls.Add(lblNome);
        return linha;
    }

    /// <summary>
    /// Bar colours handed out in order by item position.
    /// </summary>
    private static readonly Color[] Paleta =
    {
        UiTheme.Primaria, UiTheme.Verde, UiTheme.Laranja, UiTheme.Acento, Color.FromArgb(56, 132, 222)
    };

    /// <summary>
    /// Shared left margin for the header title, the card row and the body.
    /// </summary>
    private const int ML = 40;

}
