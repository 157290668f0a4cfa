/*
 * Runs the frente de caixa screen: a borderless form sized to fill the working area of its screen,
 * with a header (company, environment, caixa, clock) and a cupom panel whose width can be changed.
 * The constructor builds the layout and starts a one-second timer that refreshes the clock and
 * header and re-syncs the caixa on every fourth tick. On Load the form sizes itself, applies the
 * PDV configuration, reads the open caixa session and then updates state. The cupom width is
 * clamped by LimitarLarguraCupom and saved per station as a percentage of the form width, where 0
 * means use the computed default.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// Frente de Caixa — tela operacional: estado do cupom, cabeçalho (empresa, ambiente, caixa, relógio),
/// largura ajustável do cupom e integração com o caixa.
/// </summary>
public sealed partial class PdvForm : Form
{
    private Estado _estado = Estado.Aguardando;
    /// <summary>
    /// Floor for the cupom panel width in pixels; LimitarLarguraCupom never returns less, even on
    /// narrow screens.
    /// </summary>
    private const int CupomLarguraMin = 340;
    private Venda? _ultimaVenda;
    private NotaFiscal? _ultimaNota;
    private List<VendaPagamento> _ultimosPagamentos = new();

    private readonly string _usuario;
    private CaixaSessao? _sessao;
    private readonly List<Linha> _itens = new();
    /// <summary>
    /// Each entry is a copy of the cupom lines together with the discount at that moment.
    /// </summary>
    private readonly List<(List<Linha> Itens, decimal Desconto)> _undo = new();
    private readonly List<(List<Linha> Itens, decimal Desconto)> _redo = new();
    private int _clienteId;                 // 0 = consumidor final
    private string _clienteNome = "Consumidor", _docNota = "", _nomeNota = "";
    private readonly Venda _entrega = new(); // dados de entrega do pedido (vão para a venda ao finalizar)
    private int _vendedorId;                 // 0 = o operador logado
    private string _vendedorNome = "";
    private int _depositoPdvId;              // depósito de saída de novas vendas
    private string _depositoPdvNome = "";
    private int _numeroCupom;                // número sequencial do cupom nesta estação
    private string _observacao = "";         // observação da venda (menu Outros)
    private DateTime _dataVenda = DateTime.Today; // data do cupom atual
    private bool _dataVendaNoCaixa = true;
    private decimal _qtdPendente = 1m;       // quantidade para a PRÓXIMA venda (Enter no produto)
    private decimal? _multiplicadorDigitado; // "5*" no campo vira o multiplicador da próxima venda
    private decimal _descontoCupom;          // desconto aplicado no cupom atual
    /// <summary>
    /// Assigned by CriarAlcaCupom.
    /// </summary>
    private AlcaPdv _alca = null!;
    private Label _lblInforme = null!;
    private ConfiguracaoPdv _cfgPdv = new();
    // Dica de "Descrição" (nome completo na linha do cupom em duas linhas) e da alça da coluna.
    private readonly ToolTip _tipDescricao = new() { UseAnimation = false, UseFading = false, AutoPopDelay = 8000 };
    private readonly ToolTip _tipAlca = new() { AutoPopDelay = 8000 };
    private int _tipLinhaAtual = -1;
    private readonly FlowLayoutPanel _acoes = new()
    {
        Dock = DockStyle.Fill, BackColor = PdvUi.Barra, FlowDirection = FlowDirection.TopDown,
        WrapContents = false, AutoScroll = false, Padding = new Padding(4, 8, 0, 4)
    };
    private readonly PdvPalco _lblStatus = new()
    {
        Text = "CAIXA LIVRE", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(210, 226, 245)
    };
    private readonly TextBox _txtProduto = new()
    {
        Font = new Font("Segoe UI", 15f), BorderStyle = BorderStyle.None, BackColor = Color.White,
        ForeColor = UiTheme.Texto, Multiline = true, WordWrap = false, AcceptsReturn = false
    };
    private readonly DataGridView _gridSug = new() { Visible = false };
    private readonly DataGridView _gridCupom = new();
    private readonly Label _lblEmpresa = new()
    {
        AutoSize = true, ForeColor = Txt, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
        BackColor = Color.Transparent
    };
    private readonly Label _lblCnpj = new() { AutoSize = true, ForeColor = Sub, Font = UiTheme.Base, BackColor = Color.Transparent };
    private readonly Label _lblRelogio = new() { AutoSize = true, ForeColor = Sub, Font = UiTheme.Base, BackColor = Color.Transparent };
    private readonly Label _lblRodape = new() { AutoSize = true, ForeColor = Sub, Font = UiTheme.Base, BackColor = Color.Transparent };
    private readonly Label _lblMsg = new()
    {
        AutoSize = true, ForeColor = Sub, Font = UiTheme.Base, BackColor = Color.Transparent, Anchor = AnchorStyles.Top
    };
    private readonly PdvPilula _lblAmbiente = new()
    {
        ForeColor = Color.FromArgb(255, 196, 0), Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
    };
    private readonly PdvPilula _lblCaixa = new()
    {
        ForeColor = Color.FromArgb(150, 200, 255), Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
    };
    private readonly CartaoPdv _painelCupom = new()
    {
        Dock = DockStyle.Right, Width = 460, Cor = Painel, Raio = 18, Padding = new Padding(1), Visible = false
    };
    private readonly CartaoPdv _colAcoes = new()
    {
        Dock = DockStyle.Left, Width = 228, Cor = PdvUi.Barra, Raio = 18, Padding = new Padding(6, 8, 6, 8)
    };
    private readonly Label _cupTitulo = new()
    {
        AutoSize = false, Dock = DockStyle.Top, Height = 74, ForeColor = Txt, BackColor = Barra,
        Font = UiTheme.Base, Padding = new Padding(16, 10, 16, 8)
    };
    private readonly Label _cupTotal = new()
    {
        AutoSize = false, Dock = DockStyle.Bottom, Height = 96, ForeColor = Txt, BackColor = Barra,
        TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI Semibold", 30f, FontStyle.Bold),
        Padding = new Padding(16, 0, 20, 0)
    };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Counts clock ticks so SincronizarCaixa runs about every four seconds.
    /// </summary>
    private int _tickCaixa;
    private Panel? _header;
    private readonly Empresa _emit;
    private ToolStripMenuItem _miCupSemDesc = null!;
    private PrecoContexto? _precoCtx;
    /// <summary>
    /// Starts at -1, a value distinct from 0, which stands for consumidor final in _clienteId.
    /// </summary>
    private int _precoCtxCliente = -1;
    private DateTime _precoCtxData, _precoCtxEm;
    private string _resumoSacola = ""; // espelho da loja na sacola ON (cliente + numeração)
    private string _topoTipo = "";       // Venda gerenciada / Pedido online — para identificar o cupom
    private string _topoNumero = "";     // número do pedido (venda 4403 / pedido #71)
    private string _topoLinha = "";      // linha de detalhe do pedido ou canais da venda
    private string _topoDestaque = "";   // texto em destaque (forma de recebimento do pedido)
    private readonly Label _cupInfo = new() // duas linhas (número+operador e canais), em cor fixa legível no topo
    {
        AutoSize = true, ForeColor = Color.FromArgb(210, 255, 240),
        BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f)
    };
    private readonly List<int> _origensImportadas = new(); // sacolas promovidas nesta venda
    private ToastPedido? _toastLoja;

    public PdvForm(string usuario)
    {
        // A null user becomes an empty string, so the field is never null.
        _usuario = usuario ?? "";
        // The issuing company is read once here and kept for the life of the form.
        _emit = EmpresaRepositorio.Atual();

        Text = "Horizon Gestão — PDV";
        var icone = UiTheme.IconeApp();
        if (icone != null) Icon = icone;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Fundo;
        // Lets the form receive key events before the focused control does.
        KeyPreview = true;
        DoubleBuffered = true;

        MontarLayout();

        // Refreshes the clock every second and re-lays the header, since the clock text width can
        // change; counting _tickCaixa to 4 means the caixa sync runs on every fourth tick, not
        // every second.
        _timer.Tick += (_, _) =>
        {
            _lblRelogio.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            PosicionarHeader();
            if (++_tickCaixa >= 4)
            {
                _tickCaixa = 0;
                SincronizarCaixa();
            }
        };
        _timer.Start();

        // The order matters: AjustarTela sets the real bounds first, so width calculations use the
        // final ClientSize, and the session must be loaded before AtualizarEstado and
        // GarantirCaixa read it.
        Load += (_, _) =>
        {
            AjustarTela();
            AplicarConfig();
            _sessao = CaixaSessaoRepositorio.Aberta();
            AtualizarEstado();
            GarantirCaixa();
            // BeginInvoke queues the focus call so it runs after the Load handler returns, which
            // puts the cursor in the product field and selects its text.
            BeginInvoke(new Action(() =>
            {
                _txtProduto.Focus();
                _txtProduto.SelectAll();
            }));
        };
        // Stops the timer so its ticks no longer touch the closed form.
        FormClosed += (_, _) => _timer.Stop();
    }

    private void AplicarConfig()
    {
        _cfgPdv = ConfiguracaoPdvRepositorio.Atual();
        // A deposit is looked up only when none is set yet, so a deposit that was already chosen
        // survives a reload of the configuration; "Padrão" is the name used when the lookup finds
        // nothing.
        if (_depositoPdvId <= 0)
        {
            _depositoPdvId = DepositoRepositorio.PadraoId();
            _depositoPdvNome = DepositoRepositorio.Obter(_depositoPdvId)?.Nome ?? "Padrão";
        }
        if (!string.IsNullOrWhiteSpace(_cfgPdv.MensagemRotativa))
            _lblMsg.Text = _cfgPdv.MensagemRotativa;
        // The guard skips this while the suggestion grid has five or fewer columns. Column 4 is
        // shown only when the configuration enables stock in search and the user has the quantity
        // permission.
        if (_gridSug.Columns.Count > 4)
            _gridSug.Columns[4].Visible = _cfgPdv.ExibirEstoqueNaBusca && Permissoes.Pdv("Visualizar Qtd. Produto");

        if (_cfgPdv.NaoFiscal)
        {
            _lblAmbiente.Text = "VENDA (MEI)";
            _lblAmbiente.ForeColor = Color.FromArgb(120, 230, 160);
        }
        else
        {
            var fiscal = ConfiguracaoFiscalRepositorio.Atual();
            _lblAmbiente.Text = fiscal.Producao ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
            _lblAmbiente.ForeColor = fiscal.Producao ? Color.FromArgb(120, 230, 160) : Color.FromArgb(255, 196, 0);
        }
        // The environment label text may have changed, and the header positions its labels from
        // right to left by their widths.
        PosicionarHeader();
    }

    private void AjustarTela()
    {
        // Uses the screen that holds the form's window, or the primary screen if none is found.
        // WorkingArea leaves out the taskbar.
        var area = (Screen.FromHandle(Handle) ?? Screen.PrimaryScreen)!.WorkingArea;
        MaximumSize = area.Size;
        StartPosition = FormStartPosition.Manual;
        Bounds = area;
        AjustarLarguraCupom();
    }

    private void AjustarLarguraCupom()
    {
        int pct = EstacaoLocal.Atual.PdvCupomLarguraPct;
        // With pct 25 on a 1920 px wide form the width is 480. With pct 0 the default is 30%
        // capped to between 340 and 460: 1920 gives 576, capped to 460; 1000 gives 300, raised to
        // 340.
        int largura = pct > 0
            ? ClientSize.Width * pct / 100
            : Math.Max(CupomLarguraMin, Math.Min(460, ClientSize.Width * 30 / 100));
        _painelCupom.Width = LimitarLarguraCupom(largura);
    }

    private int LimitarLarguraCupom(int w)
    {
        // Leaves room for the action column, two 28 px margins and 360 px for the rest. At 1920 px
        // the max is 1920-228-416 = 1276; at 1000 px it is 356. Because max is never below 340,
        // the result always falls in [340, max].
        int max = Math.Max(CupomLarguraMin, ClientSize.Width - _colAcoes.Width - 28 - 28 - 360);
        return Math.Max(CupomLarguraMin, Math.Min(max, w));
    }

    private void SalvarLarguraCupom(bool auto = false)
    {
        try
        {
            var estacao = EstacaoLocal.Atual;
            // A manual save stores a percentage: a 480 px panel on a 1920 px form stores 25.
            // Math.Max(1, …) keeps a tiny width from being saved as 0, which means default. An
            // auto save, or a form width of zero, stores 0.
            estacao.PdvCupomLarguraPct = !auto && ClientSize.Width > 0
                ? Math.Max(1, (int)Math.Round(_painelCupom.Width * 100d / ClientSize.Width))
                : 0;
            estacao.Salvar();
        }
        catch
        {
        }
        // After an auto reset the stored 0 makes AjustarLarguraCupom recompute the default width.
        // Any exception from reading or saving the station is discarded before this point.
        if (auto) AjustarLarguraCupom();
    }

    private void PassoLarguraCupom(int delta)
    {
        // Used for Alt+arrow steps; the new width is clamped and then saved at once.
        _painelCupom.Width = LimitarLarguraCupom(_painelCupom.Width + delta);
        SalvarLarguraCupom(false);
    }

    private AlcaPdv CriarAlcaCupom()
    {
        var alca = new AlcaPdv { Dock = DockStyle.Right, Width = 14 };
        int x0 = 0, w0 = 0;
        // A drag starts only with the left button, with the cupom visible and with the press on
        // the handle's pill. Screen coordinates are used because the handle itself moves as the
        // panel resizes. Capture keeps mouse moves coming in after the pointer leaves the handle.
        alca.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !_painelCupom.Visible || !alca.NaPilula(e.Location)) return;
            alca.Arrastando = true;
            x0 = Cursor.Position.X;
            w0 = _painelCupom.Width;
            alca.Capture = true;
            alca.Invalidate();
        };
        alca.MouseMove += (_, _) =>
        {
            if (!alca.Arrastando) return;
            // Moving the pointer 50 px left of the press point makes the panel 50 px wider, within
            // the clamp. Update() repaints at once so the drag follows the mouse.
            int nova = LimitarLarguraCupom(w0 - (Cursor.Position.X - x0));
            if (nova != _painelCupom.Width)
            {
                _painelCupom.Width = nova;
                Update();
            }
        };
        alca.MouseUp += (_, _) =>
        {
            if (!alca.Arrastando) return;
            alca.Arrastando = false;
            alca.Capture = false;
            alca.Invalidate();
            // The width is saved only once, on release, not on every move.
            SalvarLarguraCupom(false);
        };
        _alca = alca;
        alca.Ativa = false;
        alca.MouseDoubleClick += (_, e) =>
        {
            if (alca.NaPilula(e.Location)) SalvarLarguraCupom(true);
        };
        bool dicaLigada = false;
        // The tooltip is changed only when the pointer enters or leaves the pill, not on every
        // move.
        alca.MouseMove += (_, e) =>
        {
            bool naPilula = alca.NaPilula(e.Location);
            if (naPilula == dicaLigada) return;
            dicaLigada = naPilula;
            _tipAlca.SetToolTip(alca, naPilula
                ? "Arraste para aumentar ou diminuir a lista de produtos (Alt+← / Alt+→).\nDuplo clique: volta ao tamanho padrão."
                : null);
        };
        return alca;
    }

    private void PosicionarHeader()
    {
        if (_header == null) return;
        // Lays the labels out from right to left: the clock sits 20 px from the right edge, the
        // environment label 16 px to its left and the caixa label 10 px further left, each centred
        // vertically. The left edge never goes below 18, so on a narrow header the labels overlap
        // instead of moving off screen. With a 1200 px header and a 150 px clock, the clock starts
        // at 1030 and the environment label ends at 1014.
        int x = _header.ClientSize.Width - 20;
        int h = _header.ClientSize.Height;
        _lblRelogio.Location = new Point(Math.Max(18, x - _lblRelogio.Width), (h - _lblRelogio.Height) / 2);
        x = _lblRelogio.Left - 16;
        _lblAmbiente.Location = new Point(Math.Max(18, x - _lblAmbiente.Width), (h - _lblAmbiente.Height) / 2);
        x = _lblAmbiente.Left - 10;
        _lblCaixa.Location = new Point(Math.Max(18, x - _lblCaixa.Width), (h - _lblCaixa.Height) / 2);
    }
}
