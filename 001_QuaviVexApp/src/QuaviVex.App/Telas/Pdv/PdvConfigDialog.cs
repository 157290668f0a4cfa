/*
 * Shows a modal settings dialog for the point-of-sale screen, reading the current PDV
 * configuration and writing it back. The constructor reads the configuration into _cfg, creates
 * every control, and places them by absolute coordinates on seven tabs. It calls Carregar last,
 * which copies _cfg into the controls. Salvar builds a brand-new ConfiguracaoPdv from the
 * controls, then separately updates the preview flag in the fiscal configuration.
 * AtualizarCamposTef is the only logic that runs while the dialog is open: it shows either the
 * SiTef or the PayGo field group, or neither.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>Configurações do PDV: mensagem rotativa, estoque na busca, impressão,
    /// balança, periféricos, fiscal, TEF, tela do cliente e grupos ocultos.</summary>
    public sealed class PdvConfigDialog : Form
    {
        /// <summary>
        /// Snapshot read once in the constructor and used only by Carregar. Salvar does not copy
        /// from it; it saves a new object filled only from the controls. A new setting therefore
        /// has to be mapped in both Carregar and Salvar, or it is not carried through a save.
        /// </summary>
        private readonly ConfiguracaoPdv _cfg;
        private readonly CaixaArredondada _txtRotativa;
        private readonly CheckBox _chSolQtd, _chPergVend, _chSom, _chEstq, _chOcZero, _chEstqNeg;
        private readonly CaixaArredondada _txtCupom;
        private readonly CheckBox _chPreview;
        private readonly CheckBox _chEndEntrega;
        private readonly CheckBox _chGaveta, _chBalanca;
        private readonly CaixaArredondada _txtBalPrefixo;
        private readonly ComboArredondado _cboBalModo;
        private readonly CheckBox _chRemoverZeroCb;
        private readonly CheckBox _chNaoFiscal, _chPergNfceDnf, _chDataRetro;
        /// <summary>
        /// A checked item means the group is hidden. Salvar persists the checked names joined with
        /// ';'.
        /// </summary>
        private readonly CheckedListBox _clbGrupos;   // grupos a OCULTAR do PDV
        private readonly CheckBox _chTef;
        private readonly ComboArredondado _cboTefProvedor;
        private readonly CaixaArredondada _txtSiEnd, _txtSiLoja, _txtSiTerm, _txtSiOper, _txtSiDll;
        /// <summary>
        /// Filled with the SiTef field labels by RotuloSiTef, then with the heading, text boxes and
        /// hint. AtualizarCamposTef flips Visible on every entry. The separator sepSi is not in
        /// this list, so it stays visible whatever the provider.
        /// </summary>
        private readonly System.Collections.Generic.List<Control> _camposSiTef;   // visíveis só com TEF + SiTef
        private readonly CaixaArredondada _txtPgEnd, _txtPgPonto, _txtPgOper, _txtPgDir;
        /// <summary>
        /// Filled the same way as _camposSiTef, with the PayGo labels, heading, text boxes and
        /// hint. These controls sit at the same coordinates as the SiTef group, so only visibility
        /// keeps the two groups from overlapping.
        /// </summary>
        private readonly System.Collections.Generic.List<Control> _camposPayGo;   // visíveis só com TEF + PayGo
        private readonly CheckBox _chTelaCliente;                 // 2º monitor voltado para o cliente
        private readonly CheckBox _chExigirCliEntrega;            // obrigar cliente cadastrado na entrega

        public PdvConfigDialog()
        {
            // Read before any control exists. Carregar, called at the end of the constructor, is
            // the only reader of this snapshot.
            _cfg = ConfiguracaoPdvRepositorio.Atual();
            _txtRotativa = new CaixaArredondada(false);
            _chSolQtd = UiTheme.Checkbox("Solicitar a quantidade ao incluir um item");
            _chPergVend = UiTheme.Checkbox("Perguntar o vendedor ao abrir cada venda");
            _chSom = UiTheme.Checkbox("Emitir um bip ao adicionar item");
            _chEstq = UiTheme.Checkbox("Mostrar o estoque na busca de produtos");
            _chOcZero = UiTheme.Checkbox("Ocultar da busca os produtos sem estoque");
            _chEstqNeg = UiTheme.Checkbox("Permitir vender com estoque zerado — vale p/ PDV, DNF e NF-e (deixa o estoque negativo)");
            _txtCupom = new CaixaArredondada(true);
            _chPreview = UiTheme.Checkbox("Pré-visualizar o cupom na tela antes de imprimir (em vez de imprimir direto)");
            _chEndEntrega = UiTheme.Checkbox("Mostrar o endereço de entrega no cupom (quando a venda é entrega)");
            _chGaveta = UiTheme.Checkbox("Abrir a gaveta ao finalizar a venda");
            _chBalanca = UiTheme.Checkbox("Reconhecer código de barras de balança (produtos pesáveis)");
            _txtBalPrefixo = new CaixaArredondada(false);
            _cboBalModo = new ComboArredondado();
            _chRemoverZeroCb = UiTheme.Checkbox("Remover o zero à esquerda do código de barras na leitura");
            _chNaoFiscal = UiTheme.Checkbox("Vender sem emitir nota fiscal (DNF — para MEI)");
            _chPergNfceDnf = UiTheme.Checkbox("No DNF, perguntar se deseja emitir NFC-e ao concluir (padrão: Não)");
            _chDataRetro = UiTheme.Checkbox("Permitir data retroativa na venda (Ctrl+T) — só DNF");
            // CheckOnClick lets a single click toggle a group instead of the default
            // select-then-click.
            _clbGrupos = new CheckedListBox { CheckOnClick = true, Font = UiTheme.Base, BorderStyle = BorderStyle.FixedSingle };
            _chTef = UiTheme.Checkbox("Ativar TEF (cartão crédito/débito passa no PinPad)");
            _cboTefProvedor = new ComboArredondado();
            _txtSiEnd = new CaixaArredondada(false);
            _txtSiLoja = new CaixaArredondada(false);
            _txtSiTerm = new CaixaArredondada(false);
            _txtSiOper = new CaixaArredondada(false);
            _txtSiDll = new CaixaArredondada(false);
            _camposSiTef = new System.Collections.Generic.List<Control>();
            _txtPgEnd = new CaixaArredondada(false);
            _txtPgPonto = new CaixaArredondada(false);
            _txtPgOper = new CaixaArredondada(false);
            _txtPgDir = new CaixaArredondada(false);
            _camposPayGo = new System.Collections.Generic.List<Control>();
            _chTelaCliente = UiTheme.Checkbox("Mostrar a tela do cliente no 2º monitor (venda ao vivo, PIX e boas-vindas)");
            _chExigirCliEntrega = UiTheme.Checkbox("Exigir identificar o cliente (F3) para definir a entrega");

            Text = "Configurações do PDV";
            // All coordinates below are written for the design DPI; Dpi scaling enlarges them on
            // high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Fundo; Font = UiTheme.Base;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Icon = UiTheme.IconeApp(); ShowIcon = Icon != null;
            MinimizeBox = MaximizeBox = false; ClientSize = new Size(580, 560);

            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };

            // ---- Geral ----
            var t1 = new TabPage("Geral") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            var l1 = new Label { Text = "Mensagem da barra de status", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(18, 16) };
            // Each checkbox on this tab sits 34 pixels below the previous one. Inserting a row
            // means shifting every Y value after it.
            _txtRotativa.SetBounds(18, 40, 500, 36);
            _chSolQtd.Location = new Point(18, 84); _chSolQtd.AutoSize = true;
            _chPergVend.Location = new Point(18, 118); _chPergVend.AutoSize = true;
            _chSom.Location = new Point(18, 152); _chSom.AutoSize = true;
            _chEstq.Location = new Point(18, 186); _chEstq.AutoSize = true;
            _chOcZero.Location = new Point(18, 220); _chOcZero.AutoSize = true;
            _chEstqNeg.Location = new Point(18, 254); _chEstqNeg.AutoSize = true;
            _chExigirCliEntrega.Location = new Point(18, 288); _chExigirCliEntrega.AutoSize = true;
            // Indented to x = 40 so it reads as the explanation of the checkbox just above it.
            var hExigirCli = new Label
            {
                Text = "Desmarcado, a entrega (F10) pode ser definida sem cliente — nome/telefone/endereço do "
                     + "destinatário são digitados só para a entrega, sem cadastrar o cliente.",
                AutoSize = false, Size = new Size(500, 46),
                ForeColor = UiTheme.Sub, Location = new Point(40, 312)
            };
            // None of these controls appears until it is added to the tab page's Controls
            // collection.
            t1.Controls.AddRange(new Control[] { l1, _txtRotativa, _chSolQtd, _chPergVend, _chSom, _chEstq, _chOcZero, _chEstqNeg, _chExigirCliEntrega, hExigirCli });

            // ---- Cupom ----
            var t2 = new TabPage("Cupom") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            var l2 = new Label { Text = "Mensagem no rodapé do cupom", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(18, 16) };
            // The footer message box is 120 pixels tall, so the checkboxes below start at Y = 174.
            _txtCupom.SetBounds(18, 40, 500, 120);
            _chPreview.Location = new Point(18, 174); _chPreview.AutoSize = true;
            _chEndEntrega.Location = new Point(18, 206); _chEndEntrega.AutoSize = true;
            var hint = new Label
            {
                Text = "Impressora e largura (58/80mm) ficam em Configurações → Empresa → Documento Fiscal. Vale para venda, DNF e orçamento.",
                AutoSize = false, Size = new Size(500, 40), ForeColor = UiTheme.Sub, Location = new Point(18, 240)
            };
            t2.Controls.AddRange(new Control[] { l2, _txtCupom, _chPreview, _chEndEntrega, hint });

            // ---- Periféricos ----
            var t3 = new TabPage("Periféricos") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            _chGaveta.Location = new Point(18, 22); _chGaveta.AutoSize = true;
            var hGav = new Label
            {
                Text = "A gaveta é acionada pela impressora do cupom (comando ESC/POS). Requer gaveta conectada à impressora térmica.",
                AutoSize = false, Size = new Size(480, 46), ForeColor = UiTheme.Sub, Location = new Point(18, 50)
            };
            // A 1-pixel-high panel painted in the border color serves as a horizontal divider
            // line.
            var sep1 = new Panel { Location = new Point(18, 104), Size = new Size(480, 1), BackColor = UiTheme.Borda };
            var lBal = new Label { Text = "Balança (produtos pesáveis)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(18, 118) };
            _chBalanca.Location = new Point(18, 146); _chBalanca.AutoSize = true;
            var rPref = UiTheme.RotuloCampo("Prefixo do código"); rPref.Location = new Point(18, 184);
            _txtBalPrefixo.SetBounds(18, 204, 90, 32);
            var rModo = UiTheme.RotuloCampo("Valor embutido no código"); rModo.Location = new Point(126, 184);
            _cboBalModo.SetBounds(126, 204, 260, 32);
            // Item order is part of the stored format. Carregar maps BalancaModoPreco true to
            // index 0 and false to index 1, and Salvar saves index 0 as true. Swapping these two
            // items would invert the saved mode.
            _cboBalModo.Items.AddRange(new object[] { "Preço total (centavos)", "Peso (gramas) × preço/kg" });
            // Provisional selection only; Carregar overwrites it from the saved configuration.
            _cboBalModo.SelectedIndex = 0;
            var hBal = new Label
            {
                Text = "Padrão Toledo/Filizola: EAN-13 com prefixo + código do produto (6 díg.) + valor (5 díg.) + dígito. O produto é achado pelo código.",
                AutoSize = false, Size = new Size(480, 46), ForeColor = UiTheme.Sub, Location = new Point(18, 244)
            };
            var sep2 = new Panel { Location = new Point(18, 300), Size = new Size(480, 1), BackColor = UiTheme.Borda };
            var lScan = new Label { Text = "Leitor de código de barras", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(18, 314) };
            _chRemoverZeroCb.Location = new Point(18, 342); _chRemoverZeroCb.AutoSize = true;
            var hZero = new Label
            {
                Text = "Alguns leitores enviam o código com um zero à esquerda (formato GTIN-14). Ex.: bipa "
                     + "\"02000000001968\" e o produto está cadastrado como \"2000000001968\". Ligado, o sistema "
                     + "TODO (PDV, vendas, compras, inventário, etiquetas…) tira o zero e acha o produto mesmo assim.",
                AutoSize = false, Size = new Size(480, 56), ForeColor = UiTheme.Sub, Location = new Point(40, 368)
            };
            t3.Controls.AddRange(new Control[] { _chGaveta, hGav, sep1, lBal, _chBalanca, rPref, _txtBalPrefixo, rModo, _cboBalModo, hBal, sep2, lScan, _chRemoverZeroCb, hZero });

            // ---- Fiscal (modelo de venda padrão) ----
            var t4 = new TabPage("Fiscal") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            _chNaoFiscal.Location = new Point(18, 22); _chNaoFiscal.AutoSize = true;
            // Sem a permissão específica "Pdv\Mudar tipo Emissão" o checkbox fica desabilitado.
            _chNaoFiscal.Enabled = Core.Permissoes.Pdv("Mudar tipo Emissão");
            var hFiscal = new Label
            {
                Text = "Quando marcado, a venda é finalizada como Documento Não Fiscal (DNF) — sem emitir NFC-e — mas ainda baixa o estoque, lança no caixa e gera as contas a receber. Indicado para MEI (dispensado de nota).",
                AutoSize = false,
                Size = new Size(490, 70),
                ForeColor = UiTheme.Sub,
                Location = new Point(18, 56)
            };
            // Visibility is computed once from the permission check above. The label shows exactly
            // when the checkbox is disabled, and is not updated later.
            var lblSemPerm = new Label
            {
                Text = "Você não tem permissão para mudar o tipo de emissão.",
                AutoSize = true,
                ForeColor = UiTheme.Vermelho,
                Font = UiTheme.Rotulo,
                Location = new Point(18, 130),
                Visible = !_chNaoFiscal.Enabled
            };
            _chDataRetro.Location = new Point(18, 150); _chDataRetro.AutoSize = true;
            var hRetro = new Label
            {
                Text = "Permite lançar vendas SEM NOTA com data de dias anteriores (atalho Ctrl+T no PDV). A NFC-e continua sempre na data atual (exigência da SEFAZ).",
                AutoSize = false, Size = new Size(490, 54), ForeColor = UiTheme.Sub, Location = new Point(18, 176)
            };
            _chPergNfceDnf.Location = new Point(18, 236); _chPergNfceDnf.AutoSize = true;
            var hPergNfce = new Label
            {
                Text = "Só no modo DNF: ao concluir a venda, pergunta \"Emitir NFC-e?\" já com a resposta em NÃO (Enter = não). Se o cliente pedir, o operador escolhe Sim e a venda sai como NFC-e. Desligado, finaliza como DNF sem perguntar.",
                AutoSize = false,
                Size = new Size(490, 66),
                ForeColor = UiTheme.Sub,
                Location = new Point(18, 262)
            };
            t4.Controls.AddRange(new Control[] { _chNaoFiscal, hFiscal, lblSemPerm, _chDataRetro, hRetro, _chPergNfceDnf, hPergNfce });

            // ---- TEF (cartão crédito/débito no PinPad) ----
            var t5 = new TabPage("TEF") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            _chTef.Location = new Point(18, 18); _chTef.AutoSize = true;
            var lProv = UiTheme.RotuloCampo("Provedor de TEF"); lProv.Location = new Point(18, 52);
            _cboTefProvedor.SetBounds(18, 72, 260, 32);
            // The combo items are the TefFactory.Provedores array itself. Carregar finds the saved
            // provider with Array.IndexOf on that array, and Salvar indexes it with SelectedIndex,
            // so combo positions must match array positions.
            _cboTefProvedor.Items.AddRange(Core.Tef.TefFactory.Provedores);
            // Index 0 is the fallback provider throughout: here, in Carregar when the saved name
            // is unknown, and in Salvar when nothing is selected.
            _cboTefProvedor.SelectedIndex = 0;
            // Both handlers are attached before Carregar runs. Setting the checkbox or combo there
            // already triggers AtualizarCamposTef whenever the value actually changes.
            _cboTefProvedor.Combo.SelectedIndexChanged += (_, _) => AtualizarCamposTef();
            _chTef.CheckedChanged += (_, _) => AtualizarCamposTef();
            var hTef = new Label
            {
                Text = "Simulado: aprova sem PinPad (para testar). SiTef: preencha abaixo com os dados que a Software Express/adquirente fornece; o CliSiTef + PinPad ficam na máquina do caixa.",
                AutoSize = false, Size = new Size(520, 44), ForeColor = UiTheme.Sub, Location = new Point(18, 108)
            };

            // ---- Parâmetros do SiTef (visíveis só com TEF + SiTef) ----
            var sepSi = new Panel { Location = new Point(18, 158), Size = new Size(520, 1), BackColor = UiTheme.Borda };
            var lSi = new Label { Text = "Parâmetros do SiTef (CliSiTef)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(18, 170) };
            // Local helper that creates a field label, places it, adds it to the TEF tab and
            // registers it in _camposSiTef so it hides with the rest of the SiTef group.
            Label RotuloSiTef(string t, int x, int y) { var l = UiTheme.RotuloCampo(t); l.Location = new Point(x, y); t5.Controls.Add(l); _camposSiTef.Add(l); return l; }
            RotuloSiTef("Endereço do servidor SiTef", 18, 198);
            _txtSiEnd.SetBounds(18, 218, 244, 34);
            RotuloSiTef("Código da Loja", 276, 198);
            _txtSiLoja.SetBounds(276, 218, 120, 34);
            RotuloSiTef("Código do Terminal", 406, 198);
            _txtSiTerm.SetBounds(406, 218, 136, 34);
            RotuloSiTef("Operador (opcional)", 18, 262);
            _txtSiOper.SetBounds(18, 282, 120, 34);
            RotuloSiTef("Pasta do CliSiTef (vazio = pasta do app)", 150, 262);
            _txtSiDll.SetBounds(150, 282, 392, 34);
            var hSi = new Label
            {
                Text = "Ex.: Endereço 127.0.0.1 · Loja e Terminal são fornecidos no credenciamento. Para PRODUÇÃO é obrigatória a homologação com a Software Express.",
                AutoSize = false, Size = new Size(524, 40), ForeColor = UiTheme.Sub, Location = new Point(18, 326)
            };
            // The text boxes and hint are registered here, and the labels earlier through
            // RotuloSiTef. Together they make up the whole SiTef group for AtualizarCamposTef.
            _camposSiTef.AddRange(new Control[] { lSi, _txtSiEnd, _txtSiLoja, _txtSiTerm, _txtSiOper, _txtSiDll, hSi });

            // ---- Parâmetros do PayGo (visíveis só com TEF + PayGo) ----
            var lPg = new Label { Text = "Parâmetros do PayGo (PGWebLib)", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(18, 170) };
            // Same pattern as RotuloSiTef, but registers the label in _camposPayGo.
            Label RotuloPayGo(string t, int x, int y) { var l = UiTheme.RotuloCampo(t); l.Location = new Point(x, y); t5.Controls.Add(l); _camposPayGo.Add(l); return l; }
            RotuloPayGo("Endereço do PayGo Integrado", 18, 198);
            _txtPgEnd.SetBounds(18, 218, 244, 34);
            RotuloPayGo("Ponto de Captura", 276, 198);
            _txtPgPonto.SetBounds(276, 218, 120, 34);
            RotuloPayGo("Operador (opcional)", 406, 198);
            _txtPgOper.SetBounds(406, 218, 136, 34);
            RotuloPayGo("Pasta do PayGo (vazio = pasta do app)", 18, 262);
            _txtPgDir.SetBounds(18, 282, 524, 34);
            var hPg = new Label
            {
                Text = "O Ponto de Captura vem do credenciamento PayGo/Elgin. O PayGo Integrado + PinPad ficam na máquina do caixa. Produção exige homologação.",
                AutoSize = false, Size = new Size(524, 40), ForeColor = UiTheme.Sub, Location = new Point(18, 326)
            };
            _camposPayGo.AddRange(new Control[] { lPg, _txtPgEnd, _txtPgPonto, _txtPgOper, _txtPgDir, hPg });

            // Adds the TEF controls not yet on the tab; the field labels were already added by the
            // RotuloSiTef and RotuloPayGo helpers. At this point every control is still visible
            // until Carregar calls AtualizarCamposTef.
            t5.Controls.AddRange(new Control[] { _chTef, lProv, _cboTefProvedor, hTef, sepSi, _txtSiEnd, _txtSiLoja, _txtSiTerm, _txtSiOper, _txtSiDll, lSi, hSi, _txtPgEnd, _txtPgPonto, _txtPgOper, _txtPgDir, lPg, hPg });

            // ---- Tela do Cliente (2º monitor) ----
            var t6 = new TabPage("Tela do Cliente") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            _chTelaCliente.Location = new Point(18, 22); _chTelaCliente.AutoSize = true;
            var hTc = new Label
            {
                Text = "Com um 2º monitor voltado para o cliente, ele acompanha a venda ao vivo (itens e total), vê o QR do PIX no pagamento e a logo/boas-vindas quando o caixa está ocioso. Sem 2º monitor, nada muda.",
                AutoSize = false, Size = new Size(500, 66), ForeColor = UiTheme.Sub, Location = new Point(18, 52)
            };
            var btnPrev = UiTheme.BotaoSecundario("Ver como fica (preview)…");
            // Minimum size is reset to zero so the bounds set on the next line are the only size
            // constraint.
            btnPrev.MinimumSize = new Size(0, 0);
            btnPrev.SetBounds(18, 128, 250, 38);
            // Opens the preview straight away, whether or not the Tela do Cliente checkbox is on
            // and without saving anything.
            btnPrev.Click += (_, _) => Telas.Cobranca.CustomerDisplay.PreviewVenda();
            var hPrev = new Label
            {
                Text = "A preview abre aqui na tela (não precisa de 2º monitor). Espaço = alternar entre as telas · Esc = fechar.",
                AutoSize = false, Size = new Size(500, 40), ForeColor = UiTheme.Sub, Location = new Point(18, 176)
            };
            t6.Controls.AddRange(new Control[] { _chTelaCliente, hTc, btnPrev, hPrev });

            // ---- Exibição (ocultar grupos de produto da busca do PDV) ----
            var t7 = new TabPage("Exibição") { BackColor = UiTheme.Fundo, Padding = new Padding(18) };
            var lblOcult = new Label { Text = "Ocultar GRUPOS de produto na busca do PDV", AutoSize = true, Font = UiTheme.Negrito, Location = new Point(18, 14) };
            var hintOcult = new Label
            {
                Text = "Marque os grupos que NÃO devem aparecer no caixa (ex.: insumos/matéria-prima que você não vende). "
                     + "Eles continuam no cadastro, nos relatórios e na produção — só somem da busca do PDV.",
                AutoSize = false, Size = new Size(520, 48), ForeColor = UiTheme.Sub, Location = new Point(18, 40)
            };
            _clbGrupos.SetBounds(18, 96, 520, 280);
            t7.Controls.AddRange(new Control[] { lblOcult, hintOcult, _clbGrupos });

            // Tabs appear in this order: Geral, Cupom, Periféricos, Fiscal, TEF, Tela do Cliente,
            // Exibição.
            tabs.TabPages.AddRange(new TabPage[] { t1, t2, t3, t4, t5, t6, t7 });
            var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 6), BackColor = UiTheme.Fundo };
            host.Controls.Add(tabs);

            // The button bar is docked Bottom and host is docked Fill. Because host was added
            // first, it takes the space left after the bottom bar is docked.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var ok = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento);
            var no = UiTheme.BotaoSecundario("Cancelar");
            ok.Click += (_, _) => Salvar();
            // Closes without writing anything. Changes made in the controls are discarded because
            // no configuration object was touched.
            no.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            bottom.Controls.Add(UiTheme.BarraDireita(ok, no));

            Controls.Add(host); Controls.Add(bottom);
            // Enter triggers Salvar and Esc triggers Cancelar from anywhere in the form.
            AcceptButton = ok; CancelButton = no;

            PdvModal.Cabecalho(this, "Configurações do PDV", "⚙️", UiTheme.Primaria);

            // Called last so every control, combo item and event handler exists before saved
            // values are assigned.
            Carregar();
        }

        /// <summary>
        /// Copies the snapshot into the controls, supplying defaults for the scale prefix, the
        /// SiTef address and the PayGo address when the stored value is blank. The preview flag is
        /// read from the fiscal configuration instead of _cfg.
        /// </summary>
        private void Carregar()
        {
            _txtRotativa.Text = _cfg.MensagemRotativa;
            _chSolQtd.Checked = _cfg.SolicitarQuantidade;
            _chPergVend.Checked = _cfg.PerguntarVendedor;
            _chSom.Checked = _cfg.SomAoAdicionar;
            _chEstq.Checked = _cfg.ExibirEstoqueNaBusca;
            _chOcZero.Checked = _cfg.OcultarEstoqueZeradoNaBusca;
            _chEstqNeg.Checked = _cfg.PermitirEstoqueNegativo;
            _txtCupom.Text = _cfg.MensagemCupom;
            // Preview na tela = negação de CupomImprimirAuto.
            _chPreview.Checked = !ConfiguracaoFiscalRepositorio.Atual().CupomImprimirAuto;
            _chGaveta.Checked = _cfg.AbrirGaveta;
            _chBalanca.Checked = _cfg.BalancaAtiva;
            // A blank or whitespace prefix shows as "2". Salvar applies the same default, so a
            // blank box is saved as "2".
            _txtBalPrefixo.Text = string.IsNullOrWhiteSpace(_cfg.BalancaPrefixo) ? "2" : _cfg.BalancaPrefixo;
            // Example: BalancaModoPreco = false selects index 1, "Peso (gramas) × preço/kg".
            _cboBalModo.SelectedIndex = _cfg.BalancaModoPreco ? 0 : 1;
            _chRemoverZeroCb.Checked = _cfg.RemoverZeroEsquerdaCodigoBarras;
            _chNaoFiscal.Checked = _cfg.NaoFiscal;
            _chPergNfceDnf.Checked = _cfg.PerguntarNfceNoDnf;
            _chDataRetro.Checked = _cfg.PermitirDataRetroativa;
            _chEndEntrega.Checked = _cfg.MostrarEnderecoEntregaCupom;
            // Grupos a ocultar do PDV
            var ocultos = _cfg.GruposOcultosSet();
            // Cleared first so the list holds only the groups loaded below.
            _clbGrupos.Items.Clear();
            // Each distinct product group is added, checked if it is in the hidden set. Any
            // exception stops the loop and is swallowed, leaving whatever groups were added so
            // far. Salvar rebuilds the hidden list from these items alone, so only groups listed
            // here can remain hidden after a save.
            try { foreach (var g in ProdutoRepositorio.GruposDistintos()) _clbGrupos.Items.Add(g, ocultos.Contains(g)); } catch { /* segue sem grupos */ }
            // TEF
            _chTef.Checked = _cfg.TefAtivo;
            // Example: a saved provider found at position 2 selects item 2. A name not in the
            // array gives IndexOf = -1 and falls back to item 0.
            var idx = System.Array.IndexOf(Core.Tef.TefFactory.Provedores, _cfg.TefProvedor); _cboTefProvedor.SelectedIndex = idx < 0 ? 0 : idx;
            // Tela do Cliente
            _chTelaCliente.Checked = _cfg.TelaClienteAtiva;
            _chExigirCliEntrega.Checked = _cfg.ExigirClienteNaEntrega;
            // Parâmetros do SiTef
            _txtSiEnd.Text = string.IsNullOrWhiteSpace(_cfg.SiTefEndereco) ? "127.0.0.1" : _cfg.SiTefEndereco;
            _txtSiLoja.Text = _cfg.SiTefLoja;
            _txtSiTerm.Text = _cfg.SiTefTerminal;
            _txtSiOper.Text = _cfg.SiTefOperador;
            _txtSiDll.Text = _cfg.CliSiTefPath;
            // Parâmetros do PayGo
            _txtPgEnd.Text = string.IsNullOrWhiteSpace(_cfg.PayGoEndereco) ? "127.0.0.1" : _cfg.PayGoEndereco;
            _txtPgPonto.Text = _cfg.PayGoPontoCaptura;
            _txtPgOper.Text = _cfg.PayGoOperador;
            _txtPgDir.Text = _cfg.PayGoDiretorio;
            // Called explicitly because the change handlers fire only when a value actually
            // changes. If TEF was saved off, the checkbox stays false, no event fires, and both
            // field groups would otherwise keep their default visibility and overlap.
            AtualizarCamposTef();
        }

        /// <summary>
        /// Shows the SiTef group only when TEF is on and the selected provider text equals "SiTef"
        /// exactly. Shows the PayGo group only for TEF on and "PayGo". Every other case, such as
        /// TEF off or any other provider, hides both. Example: TEF checked with "PayGo" selected
        /// gives si = false and pg = true.
        /// </summary>
        private void AtualizarCamposTef()
        {
            bool ativo = _chTef.Checked;
            // With no selection, SelectedItem is null and the provider becomes "", which matches
            // neither name and hides both groups.
            string prov = _cboTefProvedor.SelectedItem?.ToString() ?? "";
            bool si = ativo && prov == "SiTef";
            foreach (var c in _camposSiTef) c.Visible = si;
            bool pg = ativo && prov == "PayGo";
            foreach (var c in _camposPayGo) c.Visible = pg;
        }

        /// <summary>
        /// Builds and saves a new ConfiguracaoPdv from the controls, then loads the fiscal
        /// configuration fresh, changes only its preview flag, and saves it. Finally it closes with
        /// OK. Text fields are trimmed. SiTef and PayGo values are saved even while their group is
        /// hidden. No other validation happens here.
        /// </summary>
        private void Salvar()
        {
            // Hidden groups are the checked item names joined with ';'; for example, checked
            // "Insumos" and "Embalagens" give "Insumos;Embalagens", and none checked gives "". The
            // TEF provider is taken from the factory array at the selected index, clamped so that
            // -1 becomes 0.
            ConfiguracaoPdvRepositorio.Salvar(new ConfiguracaoPdv
            {
                MensagemRotativa = _txtRotativa.Text.Trim(),
                SolicitarQuantidade = _chSolQtd.Checked,
                PerguntarVendedor = _chPergVend.Checked,
                SomAoAdicionar = _chSom.Checked,
                ExibirEstoqueNaBusca = _chEstq.Checked,
                OcultarEstoqueZeradoNaBusca = _chOcZero.Checked,
                PermitirEstoqueNegativo = _chEstqNeg.Checked,
                MensagemCupom = _txtCupom.Text.Trim(),
                AbrirGaveta = _chGaveta.Checked,
                BalancaAtiva = _chBalanca.Checked,
                BalancaPrefixo = string.IsNullOrWhiteSpace(_txtBalPrefixo.Text) ? "2" : _txtBalPrefixo.Text.Trim(),
                BalancaModoPreco = _cboBalModo.SelectedIndex == 0,
                RemoverZeroEsquerdaCodigoBarras = _chRemoverZeroCb.Checked,
                NaoFiscal = _chNaoFiscal.Checked,
                PerguntarNfceNoDnf = _chPergNfceDnf.Checked,
                PermitirDataRetroativa = _chDataRetro.Checked,
                MostrarEnderecoEntregaCupom = _chEndEntrega.Checked,
                GruposOcultosPdv = string.Join(";", _clbGrupos.CheckedItems.Cast<object>().Select(o => o?.ToString() ?? "")),
                TefAtivo = _chTef.Checked,
                TefProvedor = Core.Tef.TefFactory.Provedores[System.Math.Max(0, _cboTefProvedor.SelectedIndex)],
                TelaClienteAtiva = _chTelaCliente.Checked,
                ExigirClienteNaEntrega = _chExigirCliEntrega.Checked,
                // Parâmetros do SiTef
                SiTefEndereco = _txtSiEnd.Text.Trim(),
                SiTefLoja = _txtSiLoja.Text.Trim(),
                SiTefTerminal = _txtSiTerm.Text.Trim(),
                SiTefOperador = _txtSiOper.Text.Trim(),
                CliSiTefPath = _txtSiDll.Text.Trim(),
                // Parâmetros do PayGo
                PayGoEndereco = _txtPgEnd.Text.Trim(),
                PayGoPontoCaptura = _txtPgPonto.Text.Trim(),
                PayGoOperador = _txtPgOper.Text.Trim(),
                PayGoDiretorio = _txtPgDir.Text.Trim()
            });

            // Preview na tela (em vez de direto na impressora) fica na ConfiguracaoFiscal.
            var f = ConfiguracaoFiscalRepositorio.Atual();
            // Inverts the checkbox back: preview checked means CupomImprimirAuto = false.
            f.CupomImprimirAuto = !_chPreview.Checked;
            // This is a second, separate save after the PDV configuration has already been
            // written. If it fails, the PDV settings stay saved and the dialog does not close.
            ConfiguracaoFiscalRepositorio.Salvar(f);

            // OK is set only after both saves return, so the caller can treat OK as "settings
            // written".
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
