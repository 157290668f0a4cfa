/*
 * Builds a window that shows one customer's record. It has a header with an initials avatar and
 * status chips, a strip of KPI cards, and three tabs: registration cards, a filterable receivables
 * grid and the sales history. The constructor loads the customer, its receivable titles and up to
 * 500 sales, and swallows repository failures so the window still opens with empty lists.
 * PreencherReceber is the one place that filters _titulos, refills the receivables grid and
 * rewrites the summary label and both KPI labels. Receber and Estornar re-read the selected title
 * by id, call TituloRepositorio, then reload through CarregarReceber.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Telas.Financeiro;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Clientes;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Janela de informações do cliente: cadastro, contas a receber e histórico de vendas.</summary>
public sealed class ClientePainelDialog : Form
{
    /// <summary>
    /// Used for every money format with "N2", so 1234.5 becomes "1.234,50", with a dot for
    /// thousands and a comma for decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Fontes usadas repetidas vezes: criar uma Font nova a cada controle é caro e desnecessário.
    private static readonly Font FonteKpiTit = new("Segoe UI", 9f);
    private static readonly Font FonteKpiVal = new("Segoe UI Semibold", 16f);
    private static readonly Font FonteSecao = new("Segoe UI Semibold", 10.5f);
    private static readonly Font FonteRotulo = new("Segoe UI", 8.5f);
    private static readonly Font FonteValor = new("Segoe UI Semibold", 10.5f);
    /// <summary>
    /// The array order is the combo box item order. PreencherReceber turns SelectedIndex into Chave
    /// by position, so reordering entries here changes which filter each item applies.
    /// </summary>
    private static readonly (string Chave, string Rotulo)[] Filtros =
    {
        ("todas", "Todas"), ("aberto", "Em aberto"), ("vencidas", "Vencidas"), ("avencer", "A vencer"), ("quitadas", "Quitadas"),
    };

    /// <summary>
    /// Never null: the constructor puts in a blank Cliente when the lookup finds nothing.
    /// </summary>
    private readonly Cliente _cliente;
    private readonly DataGridView _grdReceber = new();
    private readonly DataGridView _grdVendas = new();
    private readonly ComboBox _cboFiltro = UiTheme.Combo();
    private readonly Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };
    /// <summary>
    /// Starts empty, so a failed load leaves an empty grid and zero totals instead of a null list.
    /// CarregarReceber replaces it on each successful reload.
    /// </summary>
    private List<Titulo> _titulos = [];
    private List<Venda> _vendas = [];
    /// <summary>
    /// The two KPI value labels are created here and placed into cards by FaixaKpis. Only
    /// PreencherReceber writes their Text, so they stay empty until it runs.
    /// </summary>
    private readonly Label _kpiAberto = new();
    private readonly Label _kpiVencido = new();

    public ClientePainelDialog(int clienteId)
    {
        // An unknown id gives an empty Cliente rather than null, so the rest of the class reads
        // its properties without null checks.
        _cliente = ClienteRepositorio.Obter(clienteId) ?? new Cliente();
        // Titles are looked up by the customer's name, not by its id, unlike the sales query
        // below.
        try { _titulos = TituloRepositorio.ReceberDoCliente(_cliente.Nome).ToList(); }
        catch { /* sem resumo */ }
        // Only the first 500 sales returned are kept, and the "Total comprado" KPI sums only
        // these.
        try { _vendas = VendaRepositorio.DoCliente(_cliente.Id, 500).ToList(); }
        catch { /* sem histórico */ }

        Text = "Painel do Cliente";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.TornarResponsivo(this, 1020, 700, 780, 540);

        // Tab order here is the order shown: information, receivables, history.
        TabControl abas = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), Padding = new Point(16, 6) };
        abas.TabPages.Add(AbaInformacoes());
        abas.TabPages.Add(AbaContasReceber());
        abas.TabPages.Add(AbaHistorico());

        // Rodapé
        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnFechar.Click += (_, _) => Close();
        rodape.Controls.Add(UiTheme.BarraDireita(btnFechar));

        // The Fill control is added first so it is laid out after the docked edge panels and gets
        // only the space they leave.
        Controls.Add(abas);
        Controls.Add(rodape);
        Controls.Add(FaixaKpis());
        Controls.Add(Hero());   // por último: o Dock.Top mais recente fica por cima

        // Runs after FaixaKpis has placed the KPI labels, so their first texts are set here. It
        // queries the titles again and fills the grid.
        CarregarReceber();
        CarregarHistorico();
    }

    // ------------------------------------------------------------------
    //  Cabeçalho: identificação
    // ------------------------------------------------------------------
    /// <summary>
    /// Cabeçalho com avatar de iniciais, nome e chips de situação.
    /// </summary>
    private Control Hero()
    {
        // The header's height and the child positions below are fixed pixels; name and ID rows are
        // 820 px wide and clip with an ellipsis.
        Panel hero = new() { Dock = DockStyle.Top, Height = 108, BackColor = UiTheme.Primaria };

        // Avatar circular com as iniciais do cliente.
        PainelArredondado avatar = new()
        {
            Size = new Size(64, 64), Location = new Point(24, 22),
            Raio = 32, BackColor = Color.White, CorBorda = Color.White,
        };
        avatar.Controls.Add(new Label
        {
            Text = Iniciais(_cliente.Nome), Dock = DockStyle.Fill,
            ForeColor = UiTheme.Primaria, Font = new Font("Segoe UI Semibold", 18F),
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent,
        });
        hero.Controls.Add(avatar);

        // Nome — linha própria, de largura fixa.
        Label lblNome = new()
        {
            Text = _cliente.Nome, AutoSize = false,
            Location = new Point(104, 20), Size = new Size(820, 30),
            Font = new Font("Segoe UI Semibold", 16F), ForeColor = Color.White,
            AutoEllipsis = true, BackColor = Color.Transparent,
        };
        hero.Controls.Add(lblNome);

        // Linha de identificação: fantasia, documento e contato.
        List<string> idLinha = [];
        if (!string.IsNullOrWhiteSpace(_cliente.Fantasia)) idLinha.Add(_cliente.Fantasia);
        string doc = FmtDoc(_cliente.CpfCnpj);
        if (!string.IsNullOrWhiteSpace(doc)) idLinha.Add(doc);
        // Prefers the mobile number and falls back to the landline. FirstOrDefault gives null when
        // both are blank, which the next check drops.
        string contato = new[] { _cliente.Celular, _cliente.Telefone }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        if (!string.IsNullOrWhiteSpace(contato)) idLinha.Add(contato);
        // Only the non-blank parts are joined, so a customer with no trade name, document or phone
        // gets an empty second line.
        hero.Controls.Add(new Label
        {
            Text = string.Join("   ·   ", idLinha), AutoSize = false,
            Location = new Point(104, 52), Size = new Size(820, 20),
            Font = new Font("Segoe UI", 9.5F), ForeColor = Color.FromArgb(226, 232, 255),
            AutoEllipsis = true, BackColor = Color.Transparent,
        });

        // Chips de situação.
        FlowLayoutPanel chips = new()
        {
            Location = new Point(104, 76), Size = new Size(820, 26),
            BackColor = Color.Transparent, WrapContents = false,
            AutoSize = false,
        };
        // Any value other than "J", "E" or "I", including null, is shown as "Pessoa Física".
        // AbaInformacoes repeats the same mapping.
        string natureza = _cliente.TipoPessoa switch
        {
            "J" => "Pessoa Jurídica",
            "E" => "Estrangeiro",
            "I" => "Cadastro incompleto",
            _ => "Pessoa Física",
        };
        chips.Controls.Add(Chip(natureza, UiTheme.Primaria));
        chips.Controls.Add(Chip(_cliente.Ativo ? "Ativo" : "Inativo",
            _cliente.Ativo ? UiTheme.Verde : UiTheme.Vermelho));
        // The chips flow left to right without wrapping, so extra chips past 820 px are cut off.
        if (_cliente.Revenda) chips.Controls.Add(Chip("Revenda", UiTheme.Laranja));
        if (!string.IsNullOrWhiteSpace(_cliente.Vendedor))
            chips.Controls.Add(Chip("Vendedor: " + _cliente.Vendedor, UiTheme.Texto));
        hero.Controls.Add(chips);

        return hero;
    }

    // Chip de situação: pílula branca.
    private static Control Chip(string texto, Color corTexto)
    {
        // The height is fixed at 22 with radius 11, which gives fully rounded ends.
        PainelArredondado chip = new()
        {
            AutoSize = false, Height = 22, Raio = 11,
            BackColor = Color.White, CorBorda = Color.White,
            Margin = new Padding(0, 0, 8, 0),
        };
        Label lbl = new()
        {
            Text = texto, AutoSize = true,
            Font = new Font("Segoe UI Semibold", 8.25F), ForeColor = corTexto,
            Location = new Point(10, 3), BackColor = Color.Transparent,
        };
        chip.Controls.Add(lbl);
        // Width is the text's preferred width plus 22: 10 px left offset and 12 px right. A 60 px
        // label gives an 82 px chip.
        chip.Width = lbl.PreferredWidth + 22;
        return chip;
    }

    private Control FaixaKpis()
    {
        Panel faixa = new()
        {
            Dock = DockStyle.Top, Height = 104, BackColor = UiTheme.Fundo,
            Padding = new Padding(20, 14, 20, 8),
        };
        FlowLayoutPanel linha = new() { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent };
        // Cancelled sales are left out of the total; every other status counts.
        decimal totalVendas = _vendas.Where(v => v.Status != "CANCELADO").Sum(v => v.ValorTotal);
        linha.Controls.Add(CardKpi("A receber (em aberto)", _kpiAberto, UiTheme.Verde));
        linha.Controls.Add(CardKpi("Vencido", _kpiVencido, UiTheme.Vermelho));
        linha.Controls.Add(CardKpi("Total comprado", new Label { Text = Moeda(totalVendas) }, UiTheme.Primaria));
        // A limit of zero or less shows a dash here, while the Comercial card always shows the
        // formatted amount.
        linha.Controls.Add(CardKpi("Limite de crédito", new Label { Text = _cliente.LimiteCredito > 0 ? Moeda(_cliente.LimiteCredito) : "—" }, Color.FromArgb(13, 148, 136)));
        faixa.Controls.Add(linha);
        return faixa;
    }

    // KPI do painel do cliente: barra colorida e valor em cor.
    private static Control CardKpi(string titulo, Label valor, Color cor)
    {
        // The card takes its size, accent colour and font as fixed values; the caller supplies
        // only the value label.
        PainelArredondado card = new()
        {
            Size = new Size(226, 86), Margin = new Padding(0, 0, 12, 0),
            Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda,
            Sombra = true, SombraTam = 7,
        };
        card.Controls.Add(new Panel { Size = new Size(4, 42), Location = new Point(21, 22), BackColor = cor });
        card.Controls.Add(new Label
        {
            Text = titulo, AutoSize = false, Size = new Size(190, 18), Location = new Point(33, 21),
            ForeColor = UiTheme.Sub, Font = FonteKpiTit, BackColor = Color.Transparent, AutoEllipsis = true,
        });
        // The passed label is restyled in place rather than copied. This lets _kpiAberto and
        // _kpiVencido keep pointing at the labels shown in the cards when PreencherReceber updates
        // them.
        valor.AutoSize = false;
        valor.Size = new Size(190, 30);
        valor.Location = new Point(33, 41);
        valor.ForeColor = cor;
        valor.Font = FonteKpiVal;
        valor.BackColor = Color.Transparent;
        card.Controls.Add(valor);
        return card;
    }

    // ------------------------------------------------------------------
    //  Aba: Informações (ficha completa, campos em cartões)
    // ------------------------------------------------------------------
    private TabPage AbaInformacoes()
    {
        TabPage pag = new("  Informações  ") { BackColor = UiTheme.Fundo };
        FlowLayoutPanel grade = new()
        {
            Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 16, 20, 16),
            BackColor = UiTheme.Fundo, FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
        };

        Cliente c = _cliente;
        // Same TipoPessoa mapping as the header chip; both must change together to stay
        // consistent.
        string tipoTxt = c.TipoPessoa switch { "J" => "Pessoa Jurídica", "E" => "Estrangeiro", "I" => "Cadastro incompleto", _ => "Pessoa Física" };

        // Every card gets a list of label/value pairs, and Cartao replaces blank values with a
        // dash.
        grade.Controls.Add(Cartao("Identificação", new List<(string, string)>
        {
            ("Nome / Razão Social", c.Nome + (string.IsNullOrWhiteSpace(c.Fantasia) ? "" : "  (" + c.Fantasia + ")")),
            ("Tipo / Situação", tipoTxt + "   ·   " + (c.Ativo ? "Ativo" : "Inativo") + (c.Revenda ? "   ·   Revenda" : "")),
            ("CPF / CNPJ", FmtDoc(c.CpfCnpj)),
            ("Inscrição Estadual", c.InscricaoEstadual),
        }));
        grade.Controls.Add(Cartao("Contato", new List<(string, string)>
        {
            ("Contato", c.Contato),
            ("Telefone / Celular", string.Join("   ", new[] { c.Telefone, c.Celular }.Where(s => !string.IsNullOrWhiteSpace(s)))),
            ("E-mail", c.Email),
            ("Site", c.Site),
        }));
        grade.Controls.Add(Cartao("Endereço", new List<(string, string)>
        {
            ("Endereço", Endereco(c)),
        }));
        grade.Controls.Add(Cartao("Comercial", new List<(string, string)>
        {
            ("Limite de Crédito", "R$ " + c.LimiteCredito.ToString("N2", PtBr)),
            ("Vendedor", c.Vendedor),
            ("Nascimento / Fundação", c.DataNascimento),
        }));

        pag.Controls.Add(grade);
        return pag;
    }

    // Cartão do painel: branco, cantos arredondados, borda e sombra.
    private static Control Cartao(string titulo, List<(string Rotulo, string Valor)> campos)
    {
        // Fixed card width; two cards per row fit only when the tab is wide enough, otherwise the
        // flow panel wraps them.
        const int larg = 454;
        PainelArredondado cartao = new()
        {
            Width = larg, Margin = new Padding(0, 0, 14, 14),
            Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda,
            Sombra = true, SombraTam = 7, AutoSize = false,
        };
        cartao.Controls.Add(new Label
        {
            Text = titulo, AutoSize = true, Location = new Point(25, 21),
            Font = FonteSecao, ForeColor = UiTheme.Primaria, BackColor = Color.Transparent,
        });
        // The title sits at y 21 and the first field at 51. Each field uses 48 px: its label at y
        // and its value at y+16, 22 px tall. With four fields y ends at 243, so the card is 254 px
        // tall.
        int y = 51;
        foreach (var (rotulo, valor) in campos)
        {
            cartao.Controls.Add(new Label
            {
                Text = rotulo, AutoSize = true, Location = new Point(25, y),
                ForeColor = UiTheme.Sub, Font = FonteRotulo, BackColor = Color.Transparent,
            });
            cartao.Controls.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(valor) ? "—" : valor,
                AutoSize = false, Size = new Size(larg - 50, 22), Location = new Point(25, y + 16),
                ForeColor = UiTheme.Texto, Font = FonteValor, AutoEllipsis = true, BackColor = Color.Transparent,
            });
            y += 48;
        }
        cartao.Height = y + 7 + 4;   // entrada + recuo da sombra
        return cartao;
    }

    // ------------------------------------------------------------------
    //  Aba: Contas a Receber
    // ------------------------------------------------------------------
    private TabPage AbaContasReceber()
    {
        TabPage pag = new("  Contas a Receber  ") { BackColor = UiTheme.Fundo };

        Panel barra = new() { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo, Padding = new Padding(16, 10, 16, 6) };
        Label lblSit = new() { Text = "Situação:", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(16, 16) };
        // The index is set to 0 before the handler is attached on the next lines. That way the
        // initial selection does not call PreencherReceber while the grid has no columns yet.
        foreach (var f in Filtros) _cboFiltro.Items.Add(f.Rotulo);
        _cboFiltro.SelectedIndex = 0;
        _cboFiltro.Location = new Point(84, 10);
        _cboFiltro.Width = 200;
        _cboFiltro.SelectedIndexChanged += (_, _) => PreencherReceber();
        barra.Controls.Add(_cboFiltro);
        barra.Controls.Add(lblSit);

        Panel miolo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 4, 16, 4) };
        _grdReceber.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdReceber);
        _grdReceber.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is what SelecionadoReceber reads to reload the chosen title.
        _grdReceber.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grdReceber.Columns.Add(Col("Descricao", "Descrição", 30));
        _grdReceber.Columns.Add(Col("Emissao", "Emissão", 12));
        _grdReceber.Columns.Add(Col("Vencimento", "Vencimento", 12));
        _grdReceber.Columns.Add(ColDir("Valor", "Valor", 12));
        _grdReceber.Columns.Add(ColDir("Pago", "Pago", 12));
        _grdReceber.Columns.Add(ColDir("Saldo", "Saldo", 12));
        _grdReceber.Columns.Add(Col("Situacao", "Situação", 12));
        miolo.Controls.Add(_grdReceber);

        Panel baixo = new() { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.White };
        baixo.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button btnReceber = UiTheme.BotaoPrimario("Receber", UiTheme.Acento);
        Button btnEstornar = UiTheme.BotaoSecundario("Estornar");
        btnReceber.Click += (_, _) => Receber();
        btnEstornar.Click += (_, _) => Estornar();
        baixo.Controls.Add(UiTheme.BarraDireita(btnReceber, btnEstornar));
        _lblResumo.Location = new Point(20, 18);
        baixo.Controls.Add(_lblResumo);

        // The Fill panel is added first, then the bottom and top bars, so the grid takes the space
        // left between them.
        pag.Controls.Add(miolo);
        pag.Controls.Add(baixo);
        pag.Controls.Add(barra);
        return pag;
    }

    private TabPage AbaHistorico()
    {
        TabPage pag = new("  Histórico de Vendas  ") { BackColor = UiTheme.Fundo };
        Panel miolo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 10, 16, 10) };
        // Columns match the order of values passed to Rows.Add in CarregarHistorico.
        _grdVendas.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdVendas);
        _grdVendas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grdVendas.Columns.Add(Col("Tipo", "Documento", 24));
        _grdVendas.Columns.Add(Col("Numero", "Número", 12));
        _grdVendas.Columns.Add(Col("Data", "Data", 16));
        _grdVendas.Columns.Add(ColDir("Total", "Total", 16));
        _grdVendas.Columns.Add(Col("Situacao", "Situação", 16));
        miolo.Controls.Add(_grdVendas);
        pag.Controls.Add(miolo);
        return pag;
    }

    // ------------------------------------------------------------------
    //  Dados
    // ------------------------------------------------------------------
    private void CarregarReceber()
    {
        // On failure the previous _titulos is kept, so the grid is refilled from the last list
        // that loaded.
        try { _titulos = TituloRepositorio.ReceberDoCliente(_cliente.Nome).ToList(); }
        catch { /* sem financeiro */ }
        PreencherReceber();
    }

    private void PreencherReceber()
    {
        // Math.Max guards SelectedIndex -1, which falls back to the first filter, "todas".
        string filtro = Filtros[Math.Max(0, _cboFiltro.SelectedIndex)].Chave;
        DateTime hoje = DateTime.Today;
        // "vencidas" and "avencer" both need a parsable due date. An open title with an unreadable
        // date appears under "aberto" and "todas" but in neither date filter. "quitadas" checks
        // only the PAGO status.
        List<Titulo> visiveis = _titulos.Where(t =>
            filtro switch
            {
                "aberto" => Aberto(t),
                "vencidas" => Aberto(t) && Data(t.Vencimento) is { } v1 && v1 < hoje,
                "avencer" => Aberto(t) && Data(t.Vencimento) is { } v2 && v2 >= hoje,
                "quitadas" => t.Status == "PAGO",
                _ => true,
            }).ToList();

        _grdReceber.Rows.Clear();
        foreach (Titulo t in visiveis)
        {
            // Values follow the column order, including the hidden Id first. Rows.Add returns the
            // new row's index, used below for colouring.
            int i = _grdReceber.Rows.Add(t.Id, t.Descricao, t.Emissao, t.Vencimento,
                "R$ " + t.Valor.ToString("N2", PtBr),
                "R$ " + t.ValorPago.ToString("N2", PtBr),
                "R$ " + t.Saldo.ToString("N2", PtBr),
                RotuloTitulo(t));
            // Paid rows are greyed. Open rows whose parsed due date is before today are red; the
            // rest keep the default colour.
            bool vencido = Aberto(t) && Data(t.Vencimento) is { } v && v < hoje;
            if (t.Status == "PAGO") _grdReceber.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
            else if (vencido) _grdReceber.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
        }

        // The totals come from all loaded titles, not the filtered list, so the summary and KPIs
        // do not change with the filter. Only open titles' Saldo is summed.
        decimal totalAberto = _titulos.Where(Aberto).Sum(t => t.Saldo);
        decimal totalVencido = _titulos.Where(t => Aberto(t) && Data(t.Vencimento) is { } v && v < hoje).Sum(t => t.Saldo);
        _lblResumo.Text = "Em aberto: R$ " + totalAberto.ToString("N2", PtBr) +
                          "     ·     Vencido: R$ " + totalVencido.ToString("N2", PtBr);
        _kpiAberto.Text = Moeda(totalAberto);
        _kpiVencido.Text = Moeda(totalVencido);
    }

    /// <summary>
    /// A title counts as open only with status ABERTO or PARCIAL and a positive balance, so a
    /// PARCIAL title with zero saldo is not open.
    /// </summary>
    internal static bool Aberto(Titulo t) =>
        (t.Status == "ABERTO" || t.Status == "PARCIAL") && t.Saldo > 0;

    private void CarregarHistorico()
    {
        _grdVendas.Rows.Clear();
        // Tipo goes through TipoVenda.Singular for display; the status is mapped by RotuloVenda.
        foreach (Venda v in _vendas)
            _grdVendas.Rows.Add(TipoVenda.Singular(v.Tipo), v.Numero, v.Data, "R$ " + v.ValorTotal.ToString("N2", PtBr), RotuloVenda(v.Status));
    }

    private Titulo? SelecionadoReceber()
    {
        // No current row gives null. The title is then re-read from the repository, so the checks
        // below use stored values, not the grid's text.
        object? id = _grdReceber.CurrentRow?.Cells["Id"].Value;
        return id is null ? null : TituloRepositorio.Obter(Convert.ToInt32(id));
    }

    private void Receber()
    {
        Titulo? t = SelecionadoReceber();
        if (t is null) { MessageBox.Show(this, "Selecione um título.", "Receber", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // A zero or negative saldo stops here before the payment dialog opens.
        if (t.Saldo <= 0) { MessageBox.Show(this, "Este título já está quitado.", "Receber", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // Registra a baixa via TituloRepositorio.Baixar.
        using BaixaDialog dlg = new(true, t.Saldo, t.Vencimento);
        // The dialog is started with the current balance and due date; cancelling leaves
        // everything unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // All amounts and payment details come from the dialog. The grid is reloaded only
            // after Baixar returns, and an exception shows its message and leaves the grid as it
            // was.
            TituloRepositorio.Baixar(t.Id, dlg.Valor, dlg.Desconto, dlg.Acrescimo, dlg.Data, dlg.Especie,
                dlg.ContaBancariaId, dlg.Taxa, dlg.Operadora);
            CarregarReceber();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Receber", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Estornar()
    {
        Titulo? t = SelecionadoReceber();
        if (t is null) return;
        // Either the edit right on "Contas a Receber" or the PDV right "Estorna Recebimento" is
        // enough.
        if (!Permissoes.Editar("Contas a Receber") && !Permissoes.Pdv("Estorna Recebimento"))
        { MessageBox.Show(this, "Você não tem permissão para estornar recebimentos.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Only titles with some amount paid can be reversed.
        if (t.ValorPago <= 0) { MessageBox.Show(this, "Este título não tem baixa para estornar.", "Estornar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The confirmation text adds whatever AvisoCaixaFechado returns for this title id. Any
        // answer but Yes aborts.
        if (MessageBox.Show(this, "Estornar a baixa deste título?\n\nO valor volta a ficar em aberto e o lançamento no caixa será removido." + CaixaSessaoRepositorio.AvisoCaixaFechado(new[] { t.Id }), "Estornar Baixa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The reload runs only if EstornarBaixa succeeds; a failure shows the exception message
        // instead.
        try { TituloRepositorio.EstornarBaixa(t.Id); CarregarReceber(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Estornar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------
    private static string Moeda(decimal v) => "R$ " + v.ToString("N2", PtBr);

    /// <summary>Iniciais do nome — até duas letras (primeira + última palavra).</summary>
    private static string Iniciais(string nome)
    {
        // Splits on spaces and drops empties. "Maria da Silva" gives "MS", a single word "Ana"
        // gives "AN", "X" gives "X", and a null or blank name gives "?".
        string[] partes = (nome ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return "?";
        if (partes.Length == 1) return partes[0][..Math.Min(2, partes[0].Length)].ToUpperInvariant();
        return (partes[0][0] + "" + partes[^1][0]).ToUpperInvariant();
    }

    /// <summary>
    /// FillWeight is relative: with AutoSizeColumnsMode.Fill each column gets its weight's share of
    /// the grid width.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
    };

    /// <summary>
    /// Same as Col, but cells are right-aligned for money values.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
    {
        DataGridViewTextBoxColumn c = Col(nome, titulo, peso);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    /// <summary>
    /// Any status not listed, including ABERTO and null, shows as "Em aberto".
    /// </summary>
    private static string RotuloTitulo(Titulo t) => t.Status switch
    {
        "PAGO" => "Quitado", "PARCIAL" => "Parcial", "CANCELADO" => "Cancelado", _ => "Em aberto",
    };

    /// <summary>
    /// Unlisted statuses, including null, show as "Aberto".
    /// </summary>
    private static string RotuloVenda(string s) => s switch
    {
        "CONVERTIDO" => "Convertido", "FATURADO" => "Faturado", "CANCELADO" => "Cancelado", _ => "Aberto",
    };

    /// <summary>
    /// Only the first ten characters are parsed as dd/MM/yyyy, so text with a trailing time still
    /// parses. Any other layout, or an empty or null string, gives null.
    /// </summary>
    private static DateTime? Data(string texto)
        => DateTime.TryParseExact((texto ?? "").Trim().Length >= 10 ? (texto ?? "").Trim()[..10] : (texto ?? "").Trim(),
            "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;

    private static string FmtDoc(string doc) => Formatadores.CpfCnpj(doc);

    /// <summary>
    /// Blank parts are skipped together with their separators. Logradouro "Rua A", Numero "10",
    /// Bairro "Centro", Municipio "Campinas", Uf "SP" give "Rua A, 10 — Centro — Campinas/SP"; all
    /// blank gives an empty string, which Cartao shows as a dash.
    /// </summary>
    private static string Endereco(Cliente c)
    {
        List<string> p = [];
        string rua = string.Join(", ", new[] { c.Logradouro, c.Numero }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (rua.Length > 0) p.Add(rua);
        if (!string.IsNullOrWhiteSpace(c.Bairro)) p.Add(c.Bairro);
        string cidade = string.Join("/", new[] { c.Municipio, c.Uf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (cidade.Length > 0) p.Add(cidade);
        return string.Join(" — ", p);
    }
}
