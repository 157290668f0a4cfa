/*
 * Loads, edits and saves the company record together with its fiscal settings (NF-e/NFC-e
 * numbering, certificate, CSC, coupon printing, IBS/CBS rates) and general settings
 * (product/service defaults, billing, preferences). The constructor builds six tab panels through
 * the Montar* methods, and each one registers itself with AddAba. Carregar then fills every
 * control from three repositories: the company, the fiscal configuration and the general
 * configuration. Guardar reads the controls back and writes them to the same repositories in a
 * fixed order. The logo, the certificate contents and the coupon-header choices are not kept in
 * visible controls; they live in fields and reach storage only when Guardar runs.
 */
using System.Drawing.Printing;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Configuracoes;

public sealed class EmpresaView : UserControl
{
    /// <summary>
    /// Id of the loaded company row; Guardar replaces it with the value returned by
    /// EmpresaRepositorio.Salvar, so a second save updates the same record.
    /// </summary>
    private int _id;
    /// <summary>
    /// Last cleaned CNPJ sent to the online lookup (or loaded from storage), used by
    /// TalvezConsultarCnpj to skip repeated queries for the same number.
    /// </summary>
    private string _cnpjConsultado = "";
    private readonly CaixaArredondada _txtCnpj = new(), _txtRazao = new(), _txtFantasia = new(), _txtIe = new(),
        _txtIm = new(), _txtCep = new(), _txtLogr = new(), _txtNum = new(), _txtCompl = new(), _txtBairro = new(),
        _txtMunic = new(), _txtTel = new(), _txtEmail = new(), _txtCodMun = new(),
        _txtContadorNome = new(), _txtContadorCpf = new(), _txtContadorCrc = new(), _txtContadorEmail = new();
    private readonly ComboArredondado _cboRegime = new(), _cboUf = new();
    private readonly CheckBox _chMatriz = UiTheme.Checkbox("Matriz");
    /// <summary>
    /// Logo file path and its Base64 content, set by the logo picker or by Carregar and written
    /// only in Guardar.
    /// </summary>
    private string _logoPath = "";
    private string _logoImagem = "";
    private static readonly string[] Regimes = { "Simples Nacional", "Simples Nacional - Excesso", "Regime Normal", "MEI" };
    private readonly ComboArredondado _cboAmbiente = new();
    private static readonly string[] Ambientes = { "Homologação (teste)", "Produção" };
    private readonly CaixaArredondada _txtSerie = new(), _txtProxNum = new();
    private readonly CaixaArredondada _txtSerieNfce = new(), _txtProxNumNfce = new();
    /// <summary>
    /// Series and next NFC-e number as they were when loaded or last saved; Guardar compares the
    /// form against these to decide whether the NFC-e numbering must be rewritten.
    /// </summary>
    private int _serieNfceCarregada = 1, _proxNfceCarregado = 1;
    private readonly CaixaArredondada _txtCsc = new(), _txtCscId = new();
    private readonly CaixaArredondada _txtCscProd = new(), _txtRespCnpj = new(), _txtRespContato = new(), _txtRespEmail = new(),
        _txtRespFone = new(), _txtCscIdProd = new();
    private readonly ComboArredondado _cboImpressora = new(), _cboLarguraCupom = new();
    private readonly CheckBox _chkCupomAuto = UiTheme.Checkbox("Imprimir o cupom automaticamente ao autorizar (senão mostra a pré-visualização)");
    /// <summary>
    /// Coupon-header choices made in CupomCabecalhoDialog. They have no control of their own, so
    /// they are kept here between loading and saving.
    /// </summary>
    private bool _cupomImprimirLogo = false;
    private string _cupomOcultarCabecalho = "";
    private readonly Label _lblCabecalhoResumo = new() { AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = UiTheme.Sub, BackColor = Color.Transparent };
    private readonly CheckBox _chkPedidoMovimenta = UiTheme.Checkbox("Pedido de Venda movimenta estoque e contas a receber");
    private readonly CheckBox _chkReforma = UiTheme.Checkbox("Emitir os grupos IBS/CBS (Reforma Tributária) na NF-e e NFC-e");
    private readonly CaixaArredondada _txtAliqCbs = new(), _txtAliqIbsUf = new(), _txtAliqIbsMun = new();
    private readonly ComboArredondado _cboCertTipo = new();
    private readonly CaixaArredondada _txtCertArquivo = new(), _txtCertSenha = new();
    /// <summary>
    /// Base64 of the selected A1 certificate file; emptied if the file cannot be read, while the
    /// path text box keeps the chosen name.
    /// </summary>
    private string _certConteudo = "";
    private readonly ComboArredondado _cboCertInstalado = new();
    private static readonly string[] TiposCert = { "A1 (arquivo .pfx)", "A3 (token/instalado)" };
    private readonly CaixaArredondada _txtCfopPadrao = new(), _txtUnidadePadrao = new(), _txtSvcLc116Padrao = new(), _txtSvcAliqPadrao = new(), _txtSvcCodMunPadrao = new();
    private readonly ComboArredondado _cboCstPadrao = new(), _cboClassPadrao = new();
    private readonly CheckBox _chkNfseAuto = UiTheme.Checkbox("Emitir a NFS-e dos serviços automaticamente ao faturar (NF-e)");
    private readonly CaixaArredondada _txtJuros = new(), _txtMulta = new(), _txtDiasVenc = new(),
        _txtOrcValidade = new(), _txtMsgRodape = new();
    private readonly CheckBox _chkConfirmarSaida = UiTheme.Checkbox("Confirmar antes de sair do sistema"),
        _chkExigirColab = UiTheme.Checkbox("Exigir colaborador na produção");
    private readonly CheckBox _chkLocacao = UiTheme.Checkbox("Esta empresa trabalha com LOCAÇÃO (ativa o módulo opcional)");
    private readonly CaixaArredondada _txtPix = new(), _txtDadosBanc = new(true);
    /// <summary>
    /// Tab buttons and their panels, in the order the Montar* methods register them; MostrarAba
    /// indexes into this list, and index 0 is the "Emitente" tab.
    /// </summary>
    private readonly List<(BotaoArredondado Tab, Panel Panel)> _abas = new();
    private readonly Panel _corpo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };

    public EmpresaView()
    {
        // The body is added to Controls first and the bars after it, so the docked bars claim
        // their edges and the Fill body takes the space left between the tab strip and the footer.
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;
        var top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        top.Controls.Add(UiTheme.CabecalhoTitulo("empresa", "🏢", "Empresa / Filial"));
        var abasHost = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var salvar = UiTheme.BotaoPrimario("Salvar"); salvar.Click += (_, _) => Guardar();
        rodape.Controls.Add(UiTheme.BarraDireita(salvar));

        // Each Montar* call ends in AddAba, so the order of these calls is the order of the tabs
        // and of _abas.
        MontarEmitente();
        MontarDocumentoFiscal();
        MontarCadastros();
        MontarFinanceiro();
        MontarPdvAba();
        MontarOutros();

        // Lays the tab pills out left to right: the first starts at x 24 and each later one at the
        // previous pill's Right plus 8 pixels.
        int x = 24;
        for (int i = 0; i < _abas.Count; i++)
        {
            var (tab, painel) = _abas[i];
            tab.Left = x;
            // The loop variable is copied because a plain for-loop variable is shared by every
            // lambda; without the copy, every tab would open index _abas.Count.
            int idx = i;
            tab.Click += (_, _) => MostrarAba(idx);
            abasHost.Controls.Add(tab);
            x = tab.Right + 8;
        }
        Controls.Add(_corpo); Controls.Add(abasHost); Controls.Add(top); Controls.Add(rodape);
        // Carregar runs only after all panels exist, because loading the certificate type raises
        // AtualizarVisibilidadeCert, which walks every registered panel.
        Carregar();
        MostrarAba(0);
    }

    /// <summary>
    /// Builds an unselected tab pill whose width is the measured text width plus 34 pixels of
    /// padding. EstiloTab later switches its colours when it becomes active.
    /// </summary>
    private BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 34, AutoSize = false, Top = 6, Font = new Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand, BackColor = Color.White, ForeColor = UiTheme.Sub, CorBorda = UiTheme.Borda,
            Padding = new Padding(16, 0, 16, 0)
        };
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    /// <summary>
    /// Builds the "Emitente" tab: identification, tax regime, address with the IBGE city code, logo
    /// and accountant data. Leaving the CNPJ field triggers the online lookup.
    /// </summary>
    private void MontarEmitente()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        // Attached before Carregar fills the field, but Carregar seeds _cnpjConsultado with the
        // stored CNPJ, so leaving an unchanged field does not query again.
        _txtCnpj.Campo.Leave += (_, _) => TalvezConsultarCnpj();
        Campo(p, "CNPJ", _txtCnpj, 0, 6, 260);
        Campo(p, "Razão Social", _txtRazao, 276, 6, 500);
        _chMatriz.Location = new Point(800, 24);
        p.Controls.Add(_chMatriz);

        Campo(p, "Nome Fantasia", _txtFantasia, 0, 66, 400);
        Campo(p, "Inscrição Estadual", _txtIe, 416, 66, 240);
        Campo(p, "Inscrição Municipal", _txtIm, 672, 66, 240);
        _cboRegime.Items.AddRange(Regimes.Cast<object>().ToArray());
        Campo(p, "Regime Tributário", _cboRegime, 0, 126, 300);
        Campo(p, "E-mail", _txtEmail, 316, 126, 360);
        Campo(p, "Telefone", _txtTel, 692, 126, 220);

        Campo(p, "CEP", _txtCep, 0, 186, 150);
        Campo(p, "Logradouro", _txtLogr, 166, 186, 430);
        Campo(p, "Número", _txtNum, 612, 186, 120);
        Campo(p, "Complemento", _txtCompl, 748, 186, 164);
        Campo(p, "Bairro", _txtBairro, 0, 246, 200);
        Campo(p, "Município", _txtMunic, 216, 246, 180);
        var btnBuscarCid = UiTheme.BotaoSecundario("Buscar cidade");
        btnBuscarCid.Image = null;
        btnBuscarCid.RecalcularLargura();
        btnBuscarCid.AutoSize = false;
        btnBuscarCid.MinimumSize = new Size(130, 34);
        btnBuscarCid.MaximumSize = new Size(130, 34);
        // Fixed 130×34 bounds, with the image removed and min/max size pinned, so the button fits
        // the gap between the Município and Cód. Município fields.
        btnBuscarCid.SetBounds(408, 264, 130, 34);
        btnBuscarCid.Click += (_, _) => BuscarMunicipio();
        p.Controls.Add(btnBuscarCid);
        Campo(p, "Cód. Município (IBGE)", _txtCodMun, 550, 246, 150);
        // A blank first item lets Carregar fall back to "no UF" when the stored value is not in
        // the list.
        _cboUf.Items.Add(""); _cboUf.Items.AddRange(QuaviVex.Core.Constantes.Ufs);
        Campo(p, "UF", _cboUf, 712, 246, 90);
        // Read-only: the IBGE code can be filled only by BuscarMunicipio, by the CNPJ lookup or by
        // Carregar, never typed by hand.
        _txtCodMun.Campo.ReadOnly = true;

        var lblLogo = UiTheme.RotuloCampo("Logo");
        lblLogo.Location = new Point(0, 306);
        var txtLogo = new CaixaArredondada(false) { Tag = "logo" };
        txtLogo.Campo.ReadOnly = true;
        txtLogo.SetBounds(0, 324, 500, 34);
        var btnLogo = UiTheme.BotaoSecundario("Selecionar...");
        btnLogo.MinimumSize = new Size(0, 0);
        btnLogo.Height = 34;
        btnLogo.Width = 150;
        btnLogo.Location = new Point(510, 324);
        btnLogo.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Selecionar logo",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*"
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // The file is first test-loaded as an image; if that returns null, a warning is
                // shown and the earlier logo path and content stay unchanged.
                using var bmp = Infra.ImagemUtil.TentarCarregarArquivo(dlg.FileName);
                if (bmp == null) { MessageBox.Show(this, "Não foi possível ler essa imagem. Use PNG, JPG, BMP ou WebP.", "Logo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                _logoPath = dlg.FileName;
                txtLogo.Text = _logoPath;
                // The image is stored as Base64 in _logoImagem; nothing is persisted until
                // Guardar.
                _logoImagem = Infra.ImagemUtil.ArquivoParaBase64(dlg.FileName);
            }
        };
        // Kept in a field so that Carregar, which runs after the tabs are built, can show the
        // stored logo path in this box.
        _txtLogoDisplay = txtLogo;
        p.Controls.Add(lblLogo); p.Controls.Add(txtLogo); p.Controls.Add(btnLogo);

        var lblC = new Label
        {
            Text = "Contador (obrigatório para o SPED Fiscal / Contribuições)", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.Primaria, Location = new Point(0, 380), BackColor = Color.Transparent
        };
        p.Controls.Add(lblC);
        Campo(p, "Nome do Contador", _txtContadorNome, 0, 412, 400);
        Campo(p, "CPF do Contador", _txtContadorCpf, 416, 412, 200);
        Campo(p, "CRC", _txtContadorCrc, 632, 412, 180);
        Campo(p, "E-mail do Contador", _txtContadorEmail, 0, 472, 400);

        AddAba("Emitente", p);
    }

    /// <summary>
    /// Builds the "Documento Fiscal" tab: environment and NF-e numbering, A1/A3 certificate, SEFAZ
    /// test, NFC-e numbering and CSC, coupon printing and header, IBS/CBS rates and
    /// technical-responsible data.
    /// </summary>
    private void MontarDocumentoFiscal()
    {
        var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        _cboAmbiente.Items.AddRange(Ambientes.Cast<object>().ToArray());
        Campo(p, "Ambiente", _cboAmbiente, 0, 6, 240);
        Campo(p, "Série", _txtSerie, 256, 6, 110);
        Campo(p, "Próximo nº NF-e", _txtProxNum, 382, 6, 150);
        _cboCertTipo.Items.AddRange(TiposCert.Cast<object>().ToArray());
        // Switching between A1 and A3 toggles the controls tagged "a1" and "a3", which share the
        // same screen positions.
        _cboCertTipo.Combo.SelectedIndexChanged += (_, _) => AtualizarVisibilidadeCert();
        Campo(p, "Certificado Digital", _cboCertTipo, 0, 66, 240);

        // A1 — arquivo + senha
        var lblArq = UiTheme.RotuloCampo("Arquivo do certificado (.pfx)");
        // Controls tagged "a1" are shown only when the certificate type is A1;
        // AtualizarVisibilidadeCert reads this tag.
        lblArq.Location = new Point(0, 126); lblArq.Tag = "a1";
        _txtCertArquivo.Campo.ReadOnly = true;
        _txtCertArquivo.SetBounds(0, 144, 500, 34); _txtCertArquivo.Tag = "a1";
        var btnArq = UiTheme.BotaoSecundario("Selecionar...");
        btnArq.MinimumSize = new Size(0, 0); btnArq.Height = 34; btnArq.Width = 150;
        btnArq.Location = new Point(510, 144); btnArq.Tag = "a1";
        btnArq.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Selecionar certificado A1", Filter = "Certificado A1|*.pfx;*.p12" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _txtCertArquivo.Text = dlg.FileName;
                // The whole .pfx/.p12 file is read into _certConteudo as Base64; if reading fails,
                // the content is emptied but the path text still shows the selected file.
                try { _certConteudo = Convert.ToBase64String(File.ReadAllBytes(dlg.FileName)); } catch { _certConteudo = ""; }
            }
        };
        var lblSenha = UiTheme.RotuloCampo("Senha do certificado");
        lblSenha.Location = new Point(0, 186); lblSenha.Tag = "a1";
        _txtCertSenha.Campo.UseSystemPasswordChar = true;
        _txtCertSenha.SetBounds(0, 204, 300, 34); _txtCertSenha.Tag = "a1";
        p.Controls.Add(lblArq); p.Controls.Add(_txtCertArquivo); p.Controls.Add(btnArq);
        p.Controls.Add(lblSenha); p.Controls.Add(_txtCertSenha);

        // A3 — certificado instalado no token
        var lblA3 = UiTheme.RotuloCampo("Certificado instalado (A3/token)");
        // The A3 controls reuse the A1 positions; only one group is visible at a time.
        lblA3.Location = new Point(0, 126); lblA3.Tag = "a3";
        _cboCertInstalado.SetBounds(0, 144, 660, 34); _cboCertInstalado.Tag = "a3";
        var btnListar = UiTheme.BotaoSecundario("Atualizar lista");
        btnListar.MinimumSize = new Size(0, 0); btnListar.Height = 34; btnListar.Width = 150;
        btnListar.Location = new Point(510, 186); btnListar.Tag = "a3";
        btnListar.Click += (_, _) => CarregarCertificadosInstalados();
        p.Controls.Add(lblA3); p.Controls.Add(_cboCertInstalado); p.Controls.Add(btnListar);

        // Teste de comunicação com a SEFAZ
        var btnTest = UiTheme.BotaoPrimario("Testar conexão SEFAZ");
        btnTest.SetBounds(0, 262, 230, 40);
        btnTest.Click += (_, _) => TestarSefaz();
        p.Controls.Add(btnTest);

        var sep = new Panel { Location = new Point(0, 318), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        _chkPedidoMovimenta.Location = new Point(0, 334); _chkPedidoMovimenta.AutoSize = true;
        p.Controls.Add(sep); p.Controls.Add(_chkPedidoMovimenta);

        var sep2 = new Panel { Location = new Point(0, 374), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        var lblNfce = new Label { Text = "NFC-e (Cupom / PDV)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 390), BackColor = Color.Transparent };
        p.Controls.Add(sep2); p.Controls.Add(lblNfce);
        Campo(p, "Série NFC-e", _txtSerieNfce, 0, 422, 110);
        Campo(p, "Próximo nº NFC-e", _txtProxNumNfce, 126, 422, 150);
        Campo(p, "idCSC Homologação", _txtCscId, 292, 422, 130);
        Campo(p, "idCSC Produção", _txtCscIdProd, 438, 422, 130);
        Campo(p, "CSC de Homologação", _txtCsc, 0, 482, 560);
        Campo(p, "CSC de Produção", _txtCscProd, 0, 542, 560);
        var lblCscAmb = new Label
        {
            Text = "O sistema usa automaticamente o CSC do ambiente escolhido acima (Homologação ou Produção).",
            AutoSize = false, Size = new Size(660, 20), ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 596), BackColor = Color.Transparent
        };
        p.Controls.Add(lblCscAmb);

        var sep3 = new Panel { Location = new Point(0, 626), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        var lblImp = new Label { Text = "Impressão do cupom (PDV)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 642), BackColor = Color.Transparent };
        p.Controls.Add(sep3); p.Controls.Add(lblImp);
        _cboImpressora.Items.Add("(Padrão do Windows)");
        // Lists the installed Windows printers after the default entry; if enumeration throws,
        // only "(Padrão do Windows)" remains.
        try { foreach (string impr in PrinterSettings.InstalledPrinters) _cboImpressora.Items.Add(impr); } catch { }
        _cboImpressora.SelectedIndex = 0;
        Campo(p, "Impressora do cupom", _cboImpressora, 0, 674, 400);
        // Index meaning used by the read and load code: 0 = 80 mm roll, 1 = 58 mm roll, 2 = A4
        // sheet.
        _cboLarguraCupom.Items.AddRange(new object[] { "Bobina 80 mm", "Bobina 58 mm", "Folha A4" });
        _cboLarguraCupom.SelectedIndex = 0;
        Campo(p, "Formato do papel", _cboLarguraCupom, 416, 674, 190);
        _chkCupomAuto.Location = new Point(0, 734); _chkCupomAuto.AutoSize = true;
        var lblCupomDica = new Label { Text = "Marcado = imprime direto na impressora.  Desmarcado = abre a pré-visualização para conferir/imprimir.", AutoSize = false, Size = new Size(640, 32), ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 760), BackColor = Color.Transparent };
        p.Controls.Add(_chkCupomAuto); p.Controls.Add(lblCupomDica);

        var sep4 = new Panel { Location = new Point(0, 802), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        var lblCabHead = new Label { Text = "Cabeçalho do cupom", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 818), BackColor = Color.Transparent };
        p.Controls.Add(sep4); p.Controls.Add(lblCabHead);
        _lblCabecalhoResumo.Location = new Point(0, 848);
        p.Controls.Add(_lblCabecalhoResumo);
        var btnCabecalho = UiTheme.BotaoSecundario("Personalizar cabeçalho");
        btnCabecalho.Location = new Point(0, 872);
        btnCabecalho.Width = 220;
        btnCabecalho.Click += (_, _) => AbrirCabecalhoDialog();
        p.Controls.Add(btnCabecalho);
        // Shows the summary at once, before Carregar replaces the header fields with stored
        // values.
        AtualizarResumoCabecalho();

        var sep5 = new Panel { Location = new Point(0, 918), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        var lblReforma = new Label { Text = "Reforma Tributária (IBS/CBS)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 934), BackColor = Color.Transparent };
        p.Controls.Add(sep5); p.Controls.Add(lblReforma);
        _chkReforma.Location = new Point(0, 964); _chkReforma.AutoSize = true;
        p.Controls.Add(_chkReforma);
        Campo(p, "Alíquota CBS (%)", _txtAliqCbs, 0, 1004, 150);
        Campo(p, "Alíquota IBS Estadual (%)", _txtAliqIbsUf, 166, 1004, 170);
        Campo(p, "Alíquota IBS Municipal (%)", _txtAliqIbsMun, 352, 1004, 170);
        var lblRef = new Label
        {
            Text = "Fase de transição 2026: CBS ~0,9% e IBS ~0,1%. Ajuste conforme a legislação vigente. O CST e o cClassTrib vêm do cadastro do produto.",
            AutoSize = false, Size = new Size(660, 34), ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 1064), BackColor = Color.Transparent
        };
        p.Controls.Add(lblRef);

        // Responsável Técnico (cStat 972 se faltar)
        var sep6 = new Panel { Location = new Point(0, 1116), Size = new Size(720, 1), BackColor = UiTheme.Borda };
        var lblResp = new Label { Text = "Responsável Técnico (obrigatório em produção)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(0, 1132), BackColor = Color.Transparent };
        p.Controls.Add(sep6); p.Controls.Add(lblResp);
        Campo(p, "CNPJ do responsável técnico", _txtRespCnpj, 0, 1162, 300);
        Campo(p, "Contato", _txtRespContato, 316, 1162, 350);
        Campo(p, "E-mail", _txtRespEmail, 0, 1222, 400);
        Campo(p, "Telefone", _txtRespFone, 416, 1222, 190);
        var lblRespDica = new Label
        {
            Text = "São os dados de quem desenvolve/mantém o sistema (a Vértice). Vazio no CNPJ = usa o CNPJ da empresa. Sem esses dados, a SEFAZ rejeita a NFC-e/NF-e em produção com o código 972.",
            AutoSize = false, Size = new Size(680, 40), ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(0, 1282), BackColor = Color.Transparent
        };
        p.Controls.Add(lblRespDica);
        AddAba("Documento Fiscal", p);
    }

    /// <summary>
    /// Opens the header editor with a temporary configuration that holds only the paper width and
    /// the current header choices. On OK with Salvou set, the results go into the fields and the
    /// summary label, and they are saved later by Guardar.
    /// </summary>
    private void AbrirCabecalhoDialog()
    {
        var cfg = new ConfiguracaoFiscal
        {
            CupomLarguraMm = _cboLarguraCupom.SelectedIndex == 1 ? 58 : 80,
            CupomImprimirLogo = _cupomImprimirLogo,
            CupomOcultarCabecalho = _cupomOcultarCabecalho,
        };
        using var dlg = new CupomCabecalhoDialog(cfg);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Salvou)
        {
            _cupomImprimirLogo = dlg.ResultLogo;
            _cupomOcultarCabecalho = dlg.ResultOcultar;
            AtualizarResumoCabecalho();
        }
    }

    /// <summary>
    /// Shows whether the logo is printed and how many header items are hidden. The hidden list is
    /// split on commas, ignoring blank entries, so "a, b,," counts 2, while "" or null shows every
    /// item as visible.
    /// </summary>
    private void AtualizarResumoCabecalho()
    {
        var ocultos = (_cupomOcultarCabecalho ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        _lblCabecalhoResumo.Text = "Hoje: " + (_cupomImprimirLogo ? "com logo" : "sem logo")
                                 + " · " + (ocultos == 0 ? "todos os dados visíveis" : $"{ocultos} dado(s) escondido(s)");
    }

    /// <summary>
    /// Shows the "a1" controls and hides the "a3" ones when index 0 is selected, and does the
    /// reverse for index 1. Controls with other tags or no tag are left untouched. It walks every
    /// tab panel, although only the fiscal tab uses these tags.
    /// </summary>
    private void AtualizarVisibilidadeCert()
    {
        bool a3 = _cboCertTipo.SelectedIndex == 1;
        foreach (var a in _abas.Select(x => x.Panel))
            foreach (Control c in a.Controls)
            {
                if (c.Tag is string t && t == "a1") c.Visible = !a3;
                else if (c.Tag is string t2 && t2 == "a3") c.Visible = a3;
            }
    }

    /// <summary>
    /// Rebuilds the A3 combo from the certificates installed on the machine, each wrapped as an
    /// ItemCert so the thumbprint travels with the item. If nothing is selected afterwards, the
    /// first one is chosen. A listing error is shown as a warning and the list stays as far as it
    /// got.
    /// </summary>
    private void CarregarCertificadosInstalados()
    {
        _cboCertInstalado.Items.Clear();
        try
        {
            foreach (var (Titular, _, Thumbprint, Validade) in SefazService.ListarCertificadosInstalados())
                _cboCertInstalado.Combo.Items.Add(new ItemCert(Titular, Thumbprint, Validade));
            if (_cboCertInstalado.Items.Count > 0 && _cboCertInstalado.SelectedIndex < 0)
                _cboCertInstalado.SelectedIndex = 0;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Certificados", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Combo item for an installed certificate; ToString gives the combo text, and Thumbprint is
    /// what gets saved as CertificadoSerial.
    /// </summary>
    private sealed record ItemCert(string Titular, string Thumbprint, DateTime Validade)
    {
        public override string ToString() => $"{Titular}  ·  val. {Validade:dd/MM/yyyy}";
    }

    /// <summary>
    /// Queries SEFAZ status using the unsaved values currently on the form, not the stored
    /// configuration. The call runs through Task.Run so the UI thread stays free, and any
    /// exception, including one from reading the form, becomes an error box. The cursor is restored
    /// in finally.
    /// </summary>
    private async void TestarSefaz()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            var cfg = LerConfigFiscalDoFormulario();
            // Without a selected UF (the blank item selected still counts as selected), the
            // literal "PA" is passed to the engine configuration.
            string uf = _cboUf.SelectedItem?.ToString() ?? "PA";
            var res = await Task.Run(() => new SefazService(cfg.ParaMotor(uf)).ConsultarStatus());
            var icone = res.Online ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
            MessageBox.Show(this,
                $"Status SEFAZ ({(cfg.Producao ? "Produção" : "Homologação")}):\n\n" +
                $"cStat {res.CStat} — {res.Motivo}\nAplicação: {res.VersaoAplicacao}\nTempo médio: {res.TempoMedio}s",
                "Testar conexão SEFAZ", MessageBoxButtons.OK, icone);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível comunicar com a SEFAZ.\n\n" + ex.Message +
                "\n\nVerifique o certificado (arquivo/senha ou token) e a conexão.",
                "Testar conexão SEFAZ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Turns the fiscal controls into a ConfiguracaoFiscal, used both for the SEFAZ test and by
    /// Guardar. Numeric boxes keep only their digits before parsing: " 007a" gives 7. Series and
    /// next numbers that are empty, zero or too long to parse become 1, and CSC ids fall back to 0.
    /// </summary>
    private ConfiguracaoFiscal LerConfigFiscalDoFormulario()
    {
        var c = new ConfiguracaoFiscal
        {
            Ambiente = _cboAmbiente.SelectedIndex == 1 ? 1 : 2,
            Serie = int.TryParse(new string(_txtSerie.Text.Where(char.IsDigit).ToArray()), out int se) ? Math.Max(1, se) : 1,
            ProximoNumero = int.TryParse(new string(_txtProxNum.Text.Where(char.IsDigit).ToArray()), out int pn) ? Math.Max(1, pn) : 1,
            CertificadoTipo = _cboCertTipo.SelectedIndex == 1 ? "A3" : "A1",
            CertificadoArquivo = _txtCertArquivo.Text.Trim(),
            CertificadoConteudo = _certConteudo,
            CertificadoSenha = _txtCertSenha.Text,
            PedidoMovimentaEstoqueFinanceiro = _chkPedidoMovimenta.Checked,
            SerieNfce = int.TryParse(new string(_txtSerieNfce.Text.Where(char.IsDigit).ToArray()), out int sn) ? Math.Max(1, sn) : 1,
            ProximoNumeroNfce = int.TryParse(new string(_txtProxNumNfce.Text.Where(char.IsDigit).ToArray()), out int pn2) ? Math.Max(1, pn2) : 1,
            CscToken = _txtCsc.Text.Trim(),
            CscId = int.TryParse(new string(_txtCscId.Text.Where(char.IsDigit).ToArray()), out int cid) ? cid : 0,
            CscTokenProd = _txtCscProd.Text.Trim(),
            CscIdProd = int.TryParse(new string(_txtCscIdProd.Text.Where(char.IsDigit).ToArray()), out int cipr) ? cipr : 0,
            // Responsável técnico (cStat 972 se ausente em produção)
            RespTecCnpj = _txtRespCnpj.Text.Trim(),
            RespTecContato = _txtRespContato.Text.Trim(),
            RespTecEmail = _txtRespEmail.Text.Trim(),
            RespTecFone = _txtRespFone.Text.Trim(),
            CupomImpressora = _cboImpressora.SelectedIndex <= 0 ? "" : _cboImpressora.SelectedItem?.ToString() ?? "",
            CupomLarguraMm = _cboLarguraCupom.SelectedIndex == 1 ? 58 : 80,
            CupomPapelA4 = _cboLarguraCupom.SelectedIndex == 2,
            CupomImprimirAuto = _chkCupomAuto.Checked,
            CupomImprimirLogo = _cupomImprimirLogo,
            CupomOcultarCabecalho = _cupomOcultarCabecalho,
            // Reforma Tributária
            ReformaTributaria = _chkReforma.Checked,
            AliqCbs = Pct(_txtAliqCbs.Text),
            AliqIbsUf = Pct(_txtAliqIbsUf.Text),
            AliqIbsMun = Pct(_txtAliqIbsMun.Text),
        };
        // The thumbprint is set only when an installed certificate is selected in the A3 combo,
        // even if the type is A1.
        if (_cboCertInstalado.SelectedItem is ItemCert it)
            c.CertificadoSerial = it.Thumbprint;
        return c;
    }

    /// <summary>
    /// Parses a percentage in pt-BR culture after turning '.' into ',', so "1.5" and "1,5" both
    /// give 1.5. Text that cannot be parsed, and negative results such as "-2", return 0.
    /// </summary>
    private static decimal Pct(string texto)
    {
        return decimal.TryParse((texto ?? "").Trim().Replace('.', ','),
                   System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var d) && d >= 0 ? d : 0m;
    }

    /// <summary>
    /// Bold section title at a given position, used by the simpler tabs.
    /// </summary>
    private static Label Cabecalho(string texto, int x, int y) => new()
    {
        Text = texto, AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto,
        Location = new Point(x, y), BackColor = Color.Transparent
    };

    /// <summary>
    /// Builds the "Cadastros" tab with the defaults that new products and new services (NFS-e)
    /// start with.
    /// </summary>
    private void MontarCadastros()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 24, 24, 8) };
        p.Controls.Add(Cabecalho("Padrões para um novo produto", 0, 8));
        p.Controls.Add(new Label { Text = "Preenchem automaticamente cada produto novo no cadastro (podem ser alterados por produto).", AutoSize = false, Size = new Size(720, 20), ForeColor = UiTheme.Sub, Location = new Point(0, 32), BackColor = Color.Transparent });
        Campo(p, "CFOP padrão", _txtCfopPadrao, 0, 64, 200);
        Campo(p, "Unidade padrão", _txtUnidadePadrao, 216, 64, 160);
        Campo(p, "CST IBS/CBS padrão", _cboCstPadrao, 0, 126, 320);
        Campo(p, "cClassTrib padrão", _cboClassPadrao, 336, 126, 320);
        // DropDown style lets the user type a code that is not in the list; SalvarGeral keeps only
        // the code part of whatever text is present.
        _cboCstPadrao.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _cboCstPadrao.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.CstIbsCbs));
        _cboClassPadrao.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _cboClassPadrao.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.ClassTribIbsCbs));

        p.Controls.Add(Cabecalho("Padrões para um novo serviço (NFS-e)", 0, 196));
        p.Controls.Add(new Label { Text = "Já vêm preenchidos em cada serviço novo e na emissão de NFS-e (podem ser trocados caso a caso).", AutoSize = false, Size = new Size(760, 20), ForeColor = UiTheme.Sub, Location = new Point(0, 220), BackColor = Color.Transparent });
        Campo(p, "Código LC 116 padrão (item de serviço)", _txtSvcLc116Padrao, 0, 252, 300);
        var btnBuscaLc = UiTheme.BotaoSecundario("Buscar…");
        btnBuscaLc.MinimumSize = new Size(0, 0);
        btnBuscaLc.SetBounds(312, 270, 110, 34);
        btnBuscaLc.Click += (_, _) =>
        {
            using var dlg = new Telas.Fiscal.ServicoLC116SeletorDialog();
            // Only a confirmed selection with a non-null item copies its code into the field;
            // cancelling keeps the current value.
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.Selecionado is { } s)
                _txtSvcLc116Padrao.Text = s.Codigo;
        };
        p.Controls.Add(btnBuscaLc);
        Campo(p, "Alíquota ISS padrão (%)", _txtSvcAliqPadrao, 444, 252, 160);
        Campo(p, "Cód. tributação municipal padrão (opcional)", _txtSvcCodMunPadrao, 0, 314, 360);
        _chkNfseAuto.Location = new Point(0, 384); _chkNfseAuto.AutoSize = true;
        p.Controls.Add(_chkNfseAuto);
        p.Controls.Add(new Label { Text = "Ligado: ao emitir a NF-e de uma venda com serviços, a NFS-e deles sai sozinha (uma por código LC 116). Desligado: o sistema pergunta e abre a NFS-e para você conferir.", AutoSize = false, Size = new Size(760, 34), ForeColor = UiTheme.Sub, Location = new Point(0, 412), BackColor = Color.Transparent });
        AddAba("Cadastros", p);
    }

    /// <summary>
    /// Builds the "Financeiro" tab: interest, fine and default due days for receivables, plus the
    /// quote validity period.
    /// </summary>
    private void MontarFinanceiro()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 24, 24, 8) };
        p.Controls.Add(Cabecalho("Padrões de cobrança", 0, 8));
        p.Controls.Add(new Label { Text = "Aplicados na baixa de títulos vencidos e na geração de novas contas a receber.", AutoSize = false, Size = new Size(720, 20), ForeColor = UiTheme.Sub, Location = new Point(0, 32), BackColor = Color.Transparent });
        Campo(p, "Juros de mora ao mês (%)", _txtJuros, 0, 64, 200);
        Campo(p, "Multa por atraso (%)", _txtMulta, 216, 64, 200);
        Campo(p, "Prazo de vencimento padrão (dias)", _txtDiasVenc, 432, 64, 220);
        p.Controls.Add(Cabecalho("Orçamento", 0, 120));
        Campo(p, "Validade do orçamento (dias)", _txtOrcValidade, 0, 152, 220);
        p.Controls.Add(new Label { Text = "0 = sem validade. Orçamento vencido só é faturado no caixa com autorização de supervisor.", AutoSize = false, Size = new Size(720, 20), ForeColor = UiTheme.Sub, Location = new Point(0, 216), BackColor = Color.Transparent });
        AddAba("Financeiro", p);
    }

    /// <summary>
    /// The PDV tab holds no settings of its own; its button opens the separate PDV configuration
    /// dialog, which is independent of Guardar.
    /// </summary>
    private void MontarPdvAba()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 24, 24, 8) };
        p.Controls.Add(Cabecalho("Configurações do PDV (Frente de Caixa)", 0, 8));
        p.Controls.Add(new Label
        {
            Text = "As opções do ponto de venda — mensagens, cupom, periféricos, balança e modo fiscal —\n" +
                   "ficam na tela dedicada do PDV. Abra por aqui ou pelo próprio PDV (Supervisor → Configurações).",
            AutoSize = false, Size = new Size(760, 44), ForeColor = UiTheme.Sub,
            Location = new Point(0, 32), BackColor = Color.Transparent
        });
        var btn = UiTheme.BotaoPrimario("Abrir configurações do PDV");
        btn.SetBounds(0, 96, 260, 42);
        btn.Click += (_, _) => { using var dlg = new Telas.Pdv.PdvConfigDialog(); dlg.ShowDialog(FindForm()); };
        p.Controls.Add(btn);
        AddAba("PDV", p);
    }

    /// <summary>
    /// Builds the "Outros" tab: report footer message, exit confirmation, colaborador requirement,
    /// the optional rental module and the PIX/bank data printed on rental invoices.
    /// </summary>
    private void MontarOutros()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 24, 24, 8) };
        p.Controls.Add(Cabecalho("Preferências gerais", 0, 8));
        Campo(p, "Mensagem no rodapé de relatórios e documentos", _txtMsgRodape, 0, 40, 680);
        _chkConfirmarSaida.Location = new Point(0, 104); _chkConfirmarSaida.AutoSize = true;
        p.Controls.Add(_chkConfirmarSaida);
        _chkExigirColab.Location = new Point(320, 104); _chkExigirColab.AutoSize = true;
        p.Controls.Add(_chkExigirColab);

        p.Controls.Add(Cabecalho("Módulo de Locação (opcional)", 0, 148));
        _chkLocacao.Location = new Point(0, 184); _chkLocacao.AutoSize = true;
        p.Controls.Add(_chkLocacao);
        p.Controls.Add(new Label
        {
            Text = "Ative se a empresa aluga equipamentos/máquinas. Adiciona o menu \"Locação\" (contratos, faturas e faturamento). As faturas emitidas lançam Título a Receber no financeiro.",
            AutoSize = false, Size = new Size(760, 36), Location = new Point(0, 210),
            Font = UiTheme.Base, ForeColor = UiTheme.Sub, BackColor = Color.Transparent
        });
        Campo(p, "Chave PIX (impressa na fatura de locação)", _txtPix, 0, 256, 440);
        // The bank-data box is created multiline and gets a 64-pixel height instead of the default
        // 34.
        Campo(p, "Dados bancários (banco/agência/conta/titular)", _txtDadosBanc, 0, 316, 680, 64);
        AddAba("Outros", p);
    }

    private void MontarNota(string titulo, string texto)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 24, 24, 8) };
        p.Controls.Add(new Label { Text = texto, AutoSize = false, Size = new Size(760, 60), Location = new Point(24, 24), Font = UiTheme.Base, ForeColor = UiTheme.Sub, BackColor = Color.Transparent });
        AddAba(titulo, p);
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Registers a panel as a hidden tab page and creates its pill. Every control already in the
    /// panel is shifted 56 pixels right, so each Montar* method must add all its controls before
    /// calling this; anything added later keeps its original X.
    /// </summary>
    private void AddAba(string titulo, Panel painel)
    {
        painel.Visible = false;
        foreach (var c in painel.Controls.Cast<Control>()) c.Left += 56;
        _corpo.Controls.Add(painel);
        _abas.Add((TabPill(titulo), painel));
    }

    /// <summary>
    /// Shows only the panel at idx, styles its pill as active and every other pill as inactive, and
    /// brings the active panel to the front of the shared body.
    /// </summary>
    private void MostrarAba(int idx)
    {
        for (int i = 0; i < _abas.Count; i++)
        {
            bool ativo = i == idx;
            _abas[i].Panel.Visible = ativo;
            EstiloTab(_abas[i].Tab, ativo);
            if (ativo) _abas[i].Panel.BringToFront();
        }
    }

    /// <summary>
    /// Active pills get the primary colour with white text, and inactive ones white with the
    /// secondary text colour; Invalidate forces the custom button to repaint.
    /// </summary>
    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        b.Invalidate();
    }

    /// <summary>
    /// Opens the shared search dialog over the IBGE city table, filtered by the selected UF. Each
    /// hit's code is parsed to int to serve as the dialog Id, and only a confirmed Id above 0 fills
    /// the code and city name.
    /// </summary>
    private void BuscarMunicipio()
    {
        using var dlg = new Telas.Pdv.PdvBuscaDialog("Buscar Município (IBGE)",
            termo => MunicipioIbge.Buscar(termo, _cboUf.SelectedItem?.ToString(), 80)
                .Select(m => (int.Parse(m.Codigo), m.Nome, m.Uf)).ToList(), "UF", null, "+ Cadastrar");
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.Id > 0)
        {
            _txtCodMun.Text = dlg.Id.ToString();
            _txtMunic.Text = dlg.Nome;
        }
    }

    /// <summary>
    /// Looks up company data online when the CNPJ field is left. It runs only for a 14-character
    /// cleaned number that differs from the last one queried. The number is recorded before
    /// awaiting, so a failed or repeated lookup for the same CNPJ is not retried on the next Leave.
    /// </summary>
    private async void TalvezConsultarCnpj()
    {
        string cnpj = Formatadores.LimparDocumento(_txtCnpj.Text);
        if (cnpj.Length != 14 || cnpj == _cnpjConsultado) return;
        _cnpjConsultado = cnpj;
        try
        {
            Cursor = Cursors.WaitCursor;
            var d = await ConsultaCnpj.BuscarAsync(cnpj);
            // Name, trade name, phone and e-mail are filled only when empty, so manual entries
            // survive. The address fields are always overwritten with the lookup result.
            if (string.IsNullOrWhiteSpace(_txtRazao.Text)) _txtRazao.Text = d.RazaoSocial;
            if (string.IsNullOrWhiteSpace(_txtFantasia.Text)) _txtFantasia.Text = d.NomeFantasia;
            _txtCep.Text = d.Cep; _txtLogr.Text = d.Logradouro; _txtNum.Text = d.Numero;
            _txtCompl.Text = d.Complemento; _txtBairro.Text = d.Bairro; _txtMunic.Text = d.Municipio;
            if (!string.IsNullOrWhiteSpace(d.Uf)) _cboUf.SelectedItem = d.Uf;
            // The IBGE code is looked up by city name and UF; if that returns blank, the existing
            // code is kept.
            string ibge = QuaviVex.Core.Fiscal.MunicipioIbge.CodigoPorNome(d.Municipio, d.Uf);
            if (!string.IsNullOrWhiteSpace(ibge)) _txtCodMun.Text = ibge;
            if (string.IsNullOrWhiteSpace(_txtTel.Text)) _txtTel.Text = d.Telefone;
            if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Text = d.Email;
        }
        catch (Exception ex)
        { MessageBox.Show(this, ex.Message, "Consulta de CNPJ", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Fills the Emitente and Outros controls from the current company record. It then calls
    /// CarregarFiscal and CarregarGeral, so one call loads every tab.
    /// </summary>
    private void Carregar()
    {
        var e = EmpresaRepositorio.Atual();
        _id = e.Id; _logoPath = e.LogoPath; _logoImagem = e.LogoImagem;
        _cnpjConsultado = Formatadores.LimparDocumento(e.Cnpj);
        _txtCnpj.Text = e.Cnpj; _txtRazao.Text = e.RazaoSocial; _txtFantasia.Text = e.NomeFantasia;
        _txtIe.Text = e.InscricaoEstadual; _txtIm.Text = e.InscricaoMunicipal;
        // If the stored regime is not in the list, the first regime is selected.
        _cboRegime.SelectedItem = e.RegimeTributario; if (_cboRegime.SelectedIndex < 0) _cboRegime.SelectedIndex = 0;
        _txtCep.Text = e.Cep; _txtLogr.Text = e.Logradouro; _txtNum.Text = e.Numero; _txtCompl.Text = e.Complemento;
        _txtBairro.Text = e.Bairro; _txtMunic.Text = e.Municipio;
        // An unknown or empty UF selects the blank first item.
        _cboUf.SelectedItem = e.Uf; if (_cboUf.SelectedIndex < 0) _cboUf.SelectedIndex = 0;
        _txtTel.Text = e.Telefone; _txtEmail.Text = e.Email;
        _chMatriz.Checked = e.Matriz; _txtCodMun.Text = e.CodMunicipio;
        _txtContadorNome.Text = e.ContadorNome; _txtContadorCpf.Text = e.ContadorCpf;
        _txtContadorCrc.Text = e.ContadorCrc; _txtContadorEmail.Text = e.ContadorEmail;
        if (_txtLogoDisplay != null) _txtLogoDisplay.Text = e.LogoPath;
        _txtPix.Text = e.ChavePix; _txtDadosBanc.Text = e.DadosBancarios;
        // The rental flag is read from the module setting, not from the company record, and
        // Guardar writes it back there.
        _chkLocacao.Checked = QuaviVex.Core.ModulosConfig.LocacaoAtivo;
        CarregarFiscal();
        CarregarGeral();
    }

    /// <summary>
    /// Copies the general configuration into the Cadastros, Financeiro and Outros tabs. Stored CST
    /// and cClassTrib codes are shown as their list labels.
    /// </summary>
    private void CarregarGeral()
    {
        var g = ConfiguracaoGeralRepositorio.Atual();
        _txtCfopPadrao.Text = g.ProdutoCfopPadrao;
        _txtUnidadePadrao.Text = g.ProdutoUnidadePadrao;
        _cboCstPadrao.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIbsCbs, g.ProdutoCstIbsPadrao);
        _cboClassPadrao.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.ClassTribIbsCbs, g.ProdutoClassTribPadrao);
        _txtSvcLc116Padrao.Text = g.ServicoLc116Padrao;
        // An ISS rate of 0 shows as an empty box; otherwise, for example, 2.5 shows as "2,5".
        _txtSvcAliqPadrao.Text = g.ServicoAliquotaIssPadrao > 0 ? g.ServicoAliquotaIssPadrao.ToString("0.##", PtBr) : "";
        _txtSvcCodMunPadrao.Text = g.ServicoCodTribMunPadrao;
        _chkNfseAuto.Checked = g.NfseAutoFaturamento;
        _txtJuros.Text = g.JurosMoraMensal.ToString("N2", PtBr);
        _txtMulta.Text = g.MultaAtraso.ToString("N2", PtBr);
        _txtDiasVenc.Text = g.DiasVencimentoPadrao.ToString();
        _txtOrcValidade.Text = g.OrcamentoValidadeDias.ToString();
        _txtMsgRodape.Text = g.MensagemRodape;
        _chkConfirmarSaida.Checked = g.ConfirmarSaida;
        _chkExigirColab.Checked = g.ExigirColaboradorProducao;
    }

    /// <summary>
    /// Builds the general configuration from the form and saves it. Empty unit becomes "UN" and
    /// other units are upper-cased. CFOP and LC 116 codes keep only digits. Due days and quote
    /// validity fall back to 30 and 15 when the box has no parsable digits, while "0" stays 0 (the
    /// Financeiro tab explains 0 as no validity).
    /// </summary>
    private void SalvarGeral()
    {
        var g = new ConfiguracaoGeral
        {
            ProdutoCfopPadrao = new string(_txtCfopPadrao.Text.Where(char.IsDigit).ToArray()),
            ProdutoUnidadePadrao = string.IsNullOrWhiteSpace(_txtUnidadePadrao.Text) ? "UN" : _txtUnidadePadrao.Text.Trim().ToUpperInvariant(),
            ProdutoCstIbsPadrao = ReformaTributariaRef.SoCodigo(_cboCstPadrao.Combo.Text),
            ProdutoClassTribPadrao = ReformaTributariaRef.SoCodigo(_cboClassPadrao.Combo.Text),
            ServicoLc116Padrao = new string(_txtSvcLc116Padrao.Text.Where(char.IsDigit).ToArray()),
            ServicoAliquotaIssPadrao = Pct(_txtSvcAliqPadrao.Text),
            ServicoCodTribMunPadrao = _txtSvcCodMunPadrao.Text.Trim(),
            NfseAutoFaturamento = _chkNfseAuto.Checked,
            JurosMoraMensal = Pct(_txtJuros.Text),
            MultaAtraso = Pct(_txtMulta.Text),
            DiasVencimentoPadrao = int.TryParse(new string(_txtDiasVenc.Text.Where(char.IsDigit).ToArray()), out int dv) ? dv : 30,
            OrcamentoValidadeDias = int.TryParse(new string(_txtOrcValidade.Text.Where(char.IsDigit).ToArray()), out int ov) ? ov : 15,
            MensagemRodape = _txtMsgRodape.Text.Trim(),
            ConfirmarSaida = _chkConfirmarSaida.Checked,
            ExigirColaboradorProducao = _chkExigirColab.Checked,
        };
        ConfiguracaoGeralRepositorio.Salvar(g);
    }

    /// <summary>
    /// Copies the fiscal configuration into the controls. The next NFC-e number comes from the
    /// NFC-e numbering repository for the stored series, not from the configuration. Both values
    /// are kept as the baseline that Guardar compares against.
    /// </summary>
    private void CarregarFiscal()
    {
        var c = ConfiguracaoFiscalRepositorio.Atual();
        _cboAmbiente.SelectedIndex = c.Ambiente == 1 ? 1 : 0;
        _txtSerie.Text = c.Serie.ToString(); _txtProxNum.Text = c.ProximoNumero.ToString();
        _txtSerieNfce.Text = c.SerieNfce.ToString();
        _serieNfceCarregada = c.SerieNfce;
        _proxNfceCarregado = NfceNumeracaoRepositorio.Proximo(c.SerieNfce);
        _txtProxNumNfce.Text = _proxNfceCarregado.ToString();
        _txtCsc.Text = c.CscToken; _txtCscId.Text = c.CscId > 0 ? c.CscId.ToString() : "";
        _txtCscProd.Text = c.CscTokenProd; _txtCscIdProd.Text = c.CscIdProd > 0 ? c.CscIdProd.ToString() : "";
        _txtRespCnpj.Text = c.RespTecCnpj; _txtRespContato.Text = c.RespTecContato;
        _txtRespEmail.Text = c.RespTecEmail; _txtRespFone.Text = c.RespTecFone;
        // A4 takes precedence; otherwise 58 mm selects index 1 and any other width selects 80 mm
        // (index 0).
        _cboLarguraCupom.SelectedIndex = c.CupomPapelA4 ? 2 : (c.CupomLarguraMm == 58 ? 1 : 0);
        _chkCupomAuto.Checked = c.CupomImprimirAuto;
        _cupomImprimirLogo = c.CupomImprimirLogo;
        _cupomOcultarCabecalho = c.CupomOcultarCabecalho ?? "";
        AtualizarResumoCabecalho();
        if (!string.IsNullOrWhiteSpace(c.CupomImpressora))
        {
            // A stored printer that is no longer installed falls back to the Windows default
            // entry.
            int i = _cboImpressora.Items.IndexOf(c.CupomImpressora);
            _cboImpressora.SelectedIndex = i >= 0 ? i : 0;
        }
        else _cboImpressora.SelectedIndex = 0;
        _chkPedidoMovimenta.Checked = c.PedidoMovimentaEstoqueFinanceiro;
        // Reforma
        _chkReforma.Checked = c.ReformaTributaria;
        var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        _txtAliqCbs.Text = c.AliqCbs.ToString("0.####", pt);
        _txtAliqIbsUf.Text = c.AliqIbsUf.ToString("0.####", pt);
        _txtAliqIbsMun.Text = c.AliqIbsMun.ToString("0.####", pt);
        _cboCertTipo.SelectedIndex = string.Equals(c.CertificadoTipo, "A3", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _certConteudo = c.CertificadoConteudo;
        _txtCertArquivo.Text = c.CertificadoArquivo;
        _txtCertSenha.Text = c.CertificadoSenha;
        // With a stored thumbprint, the installed list is rebuilt and the certificate whose
        // thumbprint matches, ignoring case, is selected; if none matches, the selection made by
        // CarregarCertificadosInstalados stays.
        if (!string.IsNullOrWhiteSpace(c.CertificadoSerial))
        {
            CarregarCertificadosInstalados();
            for (int i = 0; i < _cboCertInstalado.Items.Count; i++)
                if (_cboCertInstalado.Items[i] is ItemCert it && it.Thumbprint.Equals(c.CertificadoSerial, StringComparison.OrdinalIgnoreCase)) { _cboCertInstalado.SelectedIndex = i; break; }
        }
        // Applied explicitly because setting SelectedIndex to the value it already has does not
        // raise the change event.
        AtualizarVisibilidadeCert();
    }

    /// <summary>
    /// Saves everything after a permission check and a required Razão Social; a missing name
    /// switches to the first tab and focuses that field. The company goes first, then the rental
    /// flag, the fiscal configuration, the NFC-e numbering (only if the series or next number
    /// changed), and finally the general configuration. The EmpresaSalva event and the confirmation
    /// follow.
    /// </summary>
    private void Guardar()
    {
        if (!PermUi.PodeEditar(this, "Configurações")) return;
        if (string.IsNullOrWhiteSpace(_txtRazao.Text))
        { MessageBox.Show(this, "Informe a Razão Social.", "Vértice ERP", MessageBoxButtons.OK, MessageBoxIcon.Warning); MostrarAba(0); _txtRazao.Focus(); return; }
        var item = new Empresa
        {
            Id = _id, Cnpj = _txtCnpj.Text.Trim(), RazaoSocial = _txtRazao.Text.Trim(), NomeFantasia = _txtFantasia.Text.Trim(),
            InscricaoEstadual = _txtIe.Text.Trim(), InscricaoMunicipal = _txtIm.Text.Trim(),
            RegimeTributario = _cboRegime.SelectedItem?.ToString() ?? "Simples Nacional",
            Cep = _txtCep.Text.Trim(), Logradouro = _txtLogr.Text.Trim(), Numero = _txtNum.Text.Trim(), Complemento = _txtCompl.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(), Municipio = _txtMunic.Text.Trim(), Uf = _cboUf.SelectedItem?.ToString() ?? "PA",
            Telefone = _txtTel.Text.Trim(), Email = _txtEmail.Text.Trim(),
            CodMunicipio = new string(_txtCodMun.Text.Where(char.IsDigit).ToArray()),
            ContadorNome = _txtContadorNome.Text.Trim(),
            ContadorCpf = _txtContadorCpf.Text.Trim(),
            ContadorCrc = _txtContadorCrc.Text.Trim(),
            ContadorEmail = _txtContadorEmail.Text.Trim(),
            LogoPath = _logoPath,
            LogoImagem = _logoImagem,
            Matriz = _chMatriz.Checked,
            ChavePix = _txtPix.Text.Trim(),
            DadosBancarios = _txtDadosBanc.Text.Trim()
        };
        _id = EmpresaRepositorio.Salvar(item);
        QuaviVex.Core.ModulosConfig.LocacaoAtivo = _chkLocacao.Checked;
        var fiscal = LerConfigFiscalDoFormulario();
        ConfiguracaoFiscalRepositorio.Salvar(fiscal);
        // Rewrites the NFC-e counter only when the user changed it. An unchanged form leaves the
        // repository's number alone even if emissions have moved it since loading.
        if (fiscal.SerieNfce != _serieNfceCarregada || fiscal.ProximoNumeroNfce != _proxNfceCarregado)
            NfceNumeracaoRepositorio.DefinirProximo(fiscal.SerieNfce, fiscal.ProximoNumeroNfce);
        // Updates the baseline so a second save without changes does not reset the counter again.
        _serieNfceCarregada = fiscal.SerieNfce; _proxNfceCarregado = fiscal.ProximoNumeroNfce;
        SalvarGeral();
        // Raised after all repositories are written, so subscribers read the new data.
        EmpresaSalva?.Invoke();
        MessageBox.Show(this, "Dados da empresa salvos com sucesso.", "Vértice ERP", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public event Action? EmpresaSalva;

    /// <summary>
    /// Places a caption at (x, y) and the control 18 pixels below it with the given size; the
    /// height defaults to 34, the standard field height.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    private void BtnSalvar_Click(object? sender, EventArgs e) { Guardar(); }
    private CaixaArredondada? _txtLogoDisplay;
}
