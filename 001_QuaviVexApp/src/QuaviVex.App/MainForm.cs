/*
 * Holds the main window: a side menu, a tab area, and the one path that opens screens. The license
 * is read at startup. If it blocks, only the assinatura screen opens; otherwise the Início tab
 * opens. The menu is rebuilt from MenuDefinicao, filtered by permissions and license state. Abrir
 * is the entry point for the menu, the Início shortcuts, the keyboard and the financial alert. In
 * order, it checks permission, then license, then handles direct actions, then reuses an open tab
 * or owned window, and only then creates the screen with CriarTela. Tabs and windows are named by
 * the menu id so they can be found again.
 */
using QuaviVex.App.Telas;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;

namespace QuaviVex.App;

/// <summary>Janela principal: menu lateral (MenuDefinicao), área de abas com o Início (HomeView)
/// e o mapa único de id do menu → tela, usado pelo menu, pelos atalhos do Início e pelo teclado.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Each TabPage.Name is the menu id, and Início is named "home". Esc and FecharAba assume index
    /// 0 is the first tab and never close it.
    /// </summary>
    private readonly TabControl _abas = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel _menu = new()
    {
        Dock = DockStyle.Left, Width = 250, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
        WrapContents = false, BackColor = Color.White, Padding = new Padding(8, 10, 8, 10),
    };

    /// <summary>Módulo de PermissoesCatalogo que cada id exige para abrir (o que não está aqui fica livre).</summary>
    private static readonly Dictionary<string, string> ModuloDoId = new()
    {
        ["cad.clientes"] = "Clientes", ["cad.fornecedores"] = "Fornecedores", ["cad.transportadoras"] = "Transportadoras",
        ["cad.veiculos"] = "Configurações", ["cad.vendedores"] = "Vendedores", ["cad.colaboradores"] = "Colaboradores",
        ["cad.produtos"] = "Produtos", ["cad.vencimentos"] = "Produtos", ["cad.etiquetas"] = "Produtos",
        ["cad.categorias"] = "Produtos", ["cad.depositos"] = "Produtos", ["cad.tabelaspreco"] = "Produtos",
        ["cad.servicos"] = "Serviços", ["cad.formaspagto"] = "Configurações",
        ["ent.pedidocompra"] = "Pedidos de Compra", ["ent.notaentrada"] = "Notas de Entrada", ["ent.comprarapida"] = "Notas de Entrada",
        ["ent.composicao"] = "Montagem Composição", ["ent.inventario"] = "Produtos", ["ent.transferencia"] = "Produtos",
        ["ent.mde"] = "Notas de Entrada",
        ["sai.orcamentos"] = "Orçamentos", ["sai.pedidovenda"] = "Pedidos de Venda", ["sai.prevenda"] = "Pedidos de Venda",
        ["sai.os"] = "Nota de Serviço", ["sai.faturamento"] = "Faturamento", ["sai.devolucao"] = "Faturamento",
        ["sai.expedicao"] = "Expedição", ["sai.notaservico"] = "Nota de Serviço", ["sai.nfse"] = "Nota de Serviço",
        ["sai.promocoes"] = "Produtos", ["sai.mdfe"] = "Faturamento", ["sai.cupomfiscal"] = "Faturamento",
        ["fin.receber"] = "Contas a Receber", ["fin.pagar"] = "Contas a Pagar", ["fin.recorrentes"] = "Contas a Pagar",
        ["fin.comissoes"] = "Contas a Pagar", ["fin.folha"] = "Folha de Pagamento", ["fin.caixa"] = "Caixa",
        ["fin.comparativos"] = "Caixa", ["fin.volumevendas"] = "Caixa", ["fin.contas"] = "Movimentação Bancária",
        ["fin.bancaria"] = "Movimentação Bancária", ["fin.conciliacao"] = "Movimentação Bancária",
        ["aux.tributacoes"] = "Configurações", ["aux.naturezas"] = "Configurações", ["aux.boletos"] = "Configurações",
        ["aux.spedfiscal"] = "Configurações", ["aux.spedcontrib"] = "Configurações",
        ["rel.cadastros"] = "Relatórios", ["rel.estoque"] = "Relatórios", ["rel.entradas"] = "Relatórios",
        ["rel.saidas"] = "Relatórios", ["rel.financeiro"] = "Relatórios",
        ["per.usuarios"] = "Usuários", ["per.grupos"] = "Grupos",
        ["cfg.empresa"] = "Configurações", ["cfg.importar"] = "Configurações", ["cfg.loja"] = "Configurações",
        ["cfg.auditoria"] = "Auditoria", ["cfg.bancodados"] = "Configurações",
    };

    /// <summary>Se o usuário logado pode abrir o id do menu (o Início esconde os atalhos que não pode).</summary>
    public static bool PodeAbrir(string chave)
        => !ModuloDoId.TryGetValue(chave, out var modulo) || Permissoes.Ver(modulo);

    /// <summary>O mapa id → tela. Um Form abre como janela própria; null = id sem tela (as ações diretas ficam em Abrir).</summary>
    private static Control? CriarTela(string chave) => chave switch
    {
        // Cadastros
        "cad.clientes" => new Telas.Clientes.ClientesView(),
        "cad.fornecedores" => new Telas.Fornecedores.FornecedoresView(),
        "cad.transportadoras" => new Telas.Transportadoras.TransportadorasView(),
        "cad.veiculos" => new Telas.Cadastros.VeiculosCondutoresView(),
        "cad.vendedores" => new Telas.Vendedores.VendedoresView(),
        "cad.colaboradores" => new Telas.Colaboradores.ColaboradoresView(),
        "cad.produtos" => new Telas.Produtos.ProdutosView(),
        "cad.vencimentos" => new Telas.Produtos.VencimentosView(),
        "cad.etiquetas" => new Telas.Produtos.EtiquetasView(),
        "cad.categorias" => new Telas.Produtos.CategoriasProdutoView(),
        "cad.depositos" => new Telas.Cadastros.DepositosView(),
        "cad.tabelaspreco" => new Telas.Precos.TabelasPrecoView(),
        "cad.servicos" => new Telas.Servicos.ServicosView(),
        "cad.formaspagto" => new Telas.Auxiliares.FormasPagamentoView(),
        // Entradas
        "ent.pedidocompra" => new Telas.Compras.ComprasView("PEDIDO_COMPRA"),
        "ent.notaentrada" => new Telas.Compras.ComprasView("NOTA_ENTRADA"),
        "ent.comprarapida" => new Telas.Compras.CompraRapidaView(),
        "ent.composicao" => new Telas.Composicao.MontagensView(),
        "ent.inventario" => new Telas.Precos.InventariosView(),
        "ent.transferencia" => new Telas.Produtos.TransferenciaEstoqueView(),
        "ent.mde" => new Telas.Compras.MdeView(),
        // Saídas
        "sai.orcamentos" => new Telas.Vendas.VendasView("ORCAMENTO"),
        "sai.pedidovenda" => new Telas.Vendas.VendasView("PEDIDO"),
        "sai.prevenda" => new Telas.Vendas.VendasView("PRE_VENDA"),
        "sai.os" => new Telas.Vendas.VendasView("ORDEM_SERVICO"),
        "sai.faturamento" => new Telas.Vendas.VendasView("FATURAMENTO"),
        "sai.devolucao" => new Telas.Vendas.DevolucoesView(),
        "sai.expedicao" => new Telas.Vendas.ExpedicaoView(),
        "sai.notaservico" => new Telas.Vendas.VendasView("NOTA_SERVICO"),
        "sai.nfse" => new Telas.Fiscal.NfseView(),
        "sai.promocoes" => new Telas.Precos.PromocoesView(),
        "sai.mdfe" => new Telas.Vendas.MdfeListaView(),
        "sai.cupomfiscal" => new Telas.Vendas.NfceGestaoView(),
        // PDV (janela própria)
        "pdv.abrir" => new Telas.Pdv.PdvForm(Sessao.Usuario),
        // Locação
        "loc.painel" => new Telas.Locacao.PainelView(),
        "loc.equipamentos" => new Telas.Locacao.EquipamentosView(),
        "loc.contratos" => new Telas.Locacao.ContratosView(),
        "loc.faturas" => new Telas.Locacao.FaturasView(),
        "loc.faturamento" => new Telas.Locacao.FaturamentoLoteDialog(),
        "loc.relatorios" => new Telas.Locacao.RelatorioView(),
        // Financeiro
        "fin.receber" => new Telas.Financeiro.TitulosView("RECEBER"),
        "fin.pagar" => new Telas.Financeiro.TitulosView("PAGAR"),
        "fin.recorrentes" => new Telas.Financeiro.ContasRecorrentesView(),
        "fin.comissoes" => new Telas.Financeiro.ComissoesView(),
        "fin.folha" => new Telas.Financeiro.FolhaPagamentoView(),
        "fin.caixa" => new Telas.Financeiro.CaixaView(),
        "fin.comparativos" => new Telas.Financeiro.ComparativosView(),
        "fin.volumevendas" => new Telas.Financeiro.VolumeVendasView(),
        "fin.contas" => new Telas.Financeiro.ContasBancariasView(),
        "fin.bancaria" => new Telas.Financeiro.MovimentacaoBancariaView(),
        "fin.conciliacao" => new Telas.Financeiro.CentralConciliacaoView(),
        // Auxiliares
        "aux.agenda" => new Telas.Auxiliares.AgendaView(),
        "aux.tributacoes" => new Telas.Auxiliares.TributacoesView(),
        "aux.naturezas" => new Telas.Auxiliares.NaturezasView(),
        "aux.cfop" => new Telas.Auxiliares.CfopView(),
        "aux.ncm" => new Telas.Auxiliares.NcmsView(),
        "aux.cest" => new Telas.Auxiliares.CestsView(),
        "aux.spedfiscal" => new Telas.Auxiliares.SpedFiscalView(),
        "aux.spedcontrib" => new Telas.Auxiliares.SpedContribuicoesView(),
        "aux.boletos" => new Telas.Cobranca.CobrancasView(),
        "aux.xmls" => new Telas.Auxiliares.XmlsView(),
        // Relatórios
        "rel.cadastros" => new Telas.Relatorios.RelatoriosView("cadastros"),
        "rel.estoque" => new Telas.Relatorios.RelatoriosView("estoque"),
        "rel.entradas" => new Telas.Relatorios.RelatoriosView("entradas"),
        "rel.saidas" => new Telas.Relatorios.RelatoriosView("saidas"),
        "rel.financeiro" => new Telas.Relatorios.RelatoriosView("financeiro"),
        // Permissões e Configurações
        "per.usuarios" => new Telas.Permissoes.UsuariosView(),
        "per.grupos" => new Telas.Permissoes.GruposView(),
        "cfg.empresa" => new Telas.Configuracoes.EmpresaView(),
        "cfg.importar" => new Telas.Configuracoes.ImportadorView(),
        "cfg.loja" => new Telas.Configuracoes.LojaVirtualView(),
        "cfg.assinatura" => new Telas.Configuracoes.AssinaturaView(),
        "cfg.auditoria" => new Telas.Configuracoes.AuditoriaView(),
        "cfg.contrato" => new Telas.Configuracoes.ContratoView(),
        "cfg.bancodados" => new Telas.Configuracoes.BancoDadosView(),
        _ => null,
    };

    public MainForm()
    {
        Text = "QuaviVex";
        Icon = UiTheme.IconeApp();
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 760);
        // The size and center position apply only when the user restores the maximized window.
        WindowState = FormWindowState.Maximized;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        KeyPreview = true;
        // The license is read before the title and before the first tab is chosen. Both depend on
        // it.
        _licenca = LerLicenca();
        AtualizarTitulo();

        // Licença expirada, vencida ou adulterada: a janela abre só a tela de licença.
        if (_licenca.Bloqueia) Abrir("cfg.assinatura", "Assinatura / Ativação");
        else AbrirInicio();

        // Built after _licenca is set, because MontarMenu filters items by it.
        MontarMenu();
        // The last control added docks first. So the 1px border sits at the far left, the menu is
        // to its right, and the tabs fill the rest.
        Controls.Add(_abas);
        Controls.Add(_menu);
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = UiTheme.Borda });
        // Shown handlers run in subscription order. The financial summary appears before backup,
        // certificate check and store sync start.
        Shown += (_, _) => AlertaFinanceiro();
        Shown += (_, _) => AposLogin();
        // Logout is audited with entity id 0, unlike the login entry, which uses the user's id.
        FormClosed += (_, _) => AuditoriaRepositorio.Registrar("Sistema", AuditoriaRepositorio.Acoes.Logout, "Usuário", 0, "Saiu do sistema");
    }

    private Licenca.SituacaoLicenca _licenca;

    /// <summary>
    /// Any error while reading the license counts as Adulterado. A database failure therefore also
    /// blocks the system.
    /// </summary>
    private static Licenca.SituacaoLicenca LerLicenca()
    {
        try { return Licenca.LicencaServico.Atual(); }
        catch { return new(Licenca.EstadoLicenca.Adulterado, 0, null, ""); }
    }

    private void AbrirInicio()
    {
        // Shortcuts on Início go through Abrir, so they pass the same permission and license
        // checks.
        var home = new HomeView { Dock = DockStyle.Fill };
        home.AbrirModulo += (chave, titulo) => Abrir(chave, titulo);
        var abaHome = new TabPage("Início") { Name = "home", BackColor = UiTheme.Fundo };
        abaHome.Controls.Add(home);
        // Inserted at index 0, so Início stays first even when the license unlocks after the
        // assinatura tab is already open.
        _abas.TabPages.Insert(0, abaHome);
        _abas.SelectedTab = abaHome;
    }

    /// <summary>Depois do login (janela já visível): backup do dia, aviso do certificado e o ciclo da Loja Virtual.</summary>
    private void AposLogin()
    {
        // While blocked, background work does not start. LicencaAlterada calls this again once the
        // license unlocks.
        if (_licenca.Bloqueia) return;
        Infra.BackupService.RodarSeNecessario();
        Infra.CertificadoAviso.VerificarEAvisar(this);
        // Iniciar returns at once if its timer already exists, so a second AposLogin does not
        // start a second cycle.
        Infra.LojaSincronizacao.Iniciar();
    }

    /// <summary>A licença mudou (ativação): recalcula título e menu e libera o Início.</summary>
    private void LicencaAlterada()
    {
        // The old state is kept so Início and the background work start only on the change from
        // blocked to unblocked. The reverse change only rebuilds the menu and title and leaves
        // open tabs alone.
        var antes = _licenca.Bloqueia;
        _licenca = LerLicenca();
        AtualizarTitulo();
        MontarMenu();
        if (antes && !_licenca.Bloqueia) { AbrirInicio(); AposLogin(); }
    }

    /// <summary>Depois do login: o resumo do dia (contas vencidas/de hoje) e, se o usuário quiser, a tela delas.</summary>
    private void AlertaFinanceiro()
    {
        // The two flags tell the dialog which sides the user may open.
        var acao = Telas.Financeiro.AlertaFinanceiroDialog.MostrarSePreciso(this, PodeAbrir("fin.pagar"), PodeAbrir("fin.receber"));
        if (acao == Telas.Financeiro.AlertaAcao.Pagar) Abrir("fin.pagar", "Contas a Pagar");
        else if (acao == Telas.Financeiro.AlertaAcao.Receber) Abrir("fin.receber", "Contas a Receber");
    }

    private void AtualizarTitulo()
    {
        string empresa = "";
        // If the company cannot be read, the name part is left out, giving for example "QuaviVex -
        // admin - Avaliação: 5 dia(s) restante(s)".
        try { empresa = EmpresaRepositorio.Atual()?.NomeFantasia ?? ""; } catch { }
        Text = $"QuaviVex - {(string.IsNullOrWhiteSpace(empresa) ? "" : empresa + " - ")}{Sessao.Usuario} - {_licenca.Titulo}";
    }

    private void MontarMenu()
    {
        _menu.SuspendLayout();
        _menu.Controls.Clear();
        // Reloaded each time so a logo changed in EmpresaView shows up when the menu is rebuilt.
        Infra.LogoEmpresa.Recarregar();
        if (Infra.LogoEmpresa.Obter() is { } logo) // logo da empresa (Empresa / Filial) no topo do menu
            _menu.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(214, 56) });
        bool locacao = true;
        // If the module config cannot be read, Locação stays visible.
        try { locacao = ModulosConfig.LocacaoAtivo; } catch { }
        foreach (var topo in MenuDefinicao.Menus)
        {
            if (topo.Slug == "locacao" && !locacao) continue; // módulo opcional (Empresa → Outros)
            // Keeps the items the user may open. While blocked, only cfg.assinatura remains. A
            // group with no items gets no header.
            var itens = topo.Itens.Where(i => PodeAbrir(i.Chave) && (!_licenca.Bloqueia || i.Chave == "cfg.assinatura")).ToList();
            if (itens.Count == 0) continue;
            var cab = BotaoMenu(topo.Titulo, topo.Slug, topo.Emoji, true);
            _menu.Controls.Add(cab);
            var filhos = new List<Control>();
            foreach (var item in itens)
            {
                // The icon key is the part after the last dot: "cad.clientes" uses "clientes".
                var b = BotaoMenu(item.Titulo, item.Chave.Split('.').Last(), item.Emoji, false);
                // Children start hidden, and clicking the group header shows or hides them.
                b.Visible = false;
                var chave = item.Chave; var titulo = item.Titulo;
                b.Click += (_, _) => Abrir(chave, titulo);
                filhos.Add(b);
                _menu.Controls.Add(b);
            }
            // The first child's visibility decides the toggle for the whole group. filhos always
            // has at least one child, because empty groups were skipped.
            cab.Click += (_, _) => { var v = !filhos[0].Visible; foreach (var f in filhos) f.Visible = v; };
        }
        _menu.ResumeLayout();
    }

    /// <summary>
    /// Group headers are bigger and bold. Children are indented 14px and smaller.
    /// </summary>
    private static Button BotaoMenu(string texto, string slug, string emoji, bool topo) => new()
    {
        Text = "  " + texto, Image = Icones.Obter(slug, emoji, topo ? 22 : 18), ImageAlign = ContentAlignment.MiddleLeft,
        TextImageRelation = TextImageRelation.ImageBeforeText, TextAlign = ContentAlignment.MiddleLeft,
        Size = new Size(topo ? 214 : 200, topo ? 38 : 32), Margin = new Padding(topo ? 0 : 14, 1, 0, 1),
        FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, Cursor = Cursors.Hand,
        Font = topo ? UiTheme.Negrito : UiTheme.Base, ForeColor = UiTheme.Texto, BackColor = Color.White,
    };

    /// <summary>Abre (ou traz à frente) a tela do id do menu.</summary>
    public void Abrir(string chave, string titulo)
    {
        // Permission is checked first for every entry path. Ids missing from ModuloDoId, such as
        // pdv.abrir, are always allowed.
        if (!PodeAbrir(chave))
        {
            MessageBox.Show(this, "Seu usuário não tem permissão para abrir esta tela.", titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // While blocked, every id except cfg.assinatura stops here, and that includes help and
        // update check.
        if (_licenca.Bloqueia && chave != "cfg.assinatura")
        {
            AvisoDialog.Bloqueio(this, "Licença", _licenca.Titulo + ".\n\nAtive a assinatura em Configurações → Assinatura / Ativação.");
            return;
        }
        switch (chave) // ações diretas do menu (sem aba)
        {
            // These open no tab and do not return a screen from CriarTela.
            case "cfg.ajuda": Ajuda.AjudaCentralForm.Abrir(this, "inicio-visao-geral"); return;
            case "loc.ajuda": Ajuda.AjudaCentralForm.Abrir(this, "loc-visao-geral"); return;
            case "cfg.atualizacao": Infra.VerificacaoAtualizacao.Executar(this); return;
        }
        // A tab already open for this id is selected rather than opened twice.
        foreach (TabPage p in _abas.TabPages)
            if (p.Name == chave) { _abas.SelectedTab = p; return; }
        // Screens that are Forms are shown owned by this window and named by id, so only one of
        // each, such as the PDV, can be open at a time.
        foreach (Form f in OwnedForms)
            if (f.Name == chave && !f.IsDisposed) { f.Activate(); return; }

        var tela = CriarTela(chave);
        // Subscribed before the screen is shown, so an activation made there rebuilds title and
        // menu and unlocks Início.
        if (tela is Telas.Configuracoes.AssinaturaView assinatura) assinatura.LicencaAlterada += LicencaAlterada;
        if (tela is Telas.Configuracoes.EmpresaView empresa) empresa.EmpresaSalva += () => { AtualizarTitulo(); MontarMenu(); }; // título, logo e Locação
        if (tela is Form janela)
        {
            janela.StartPosition = FormStartPosition.CenterScreen;
            janela.Name = chave;
            janela.Show(this);
            return;
        }
        // Ids with no screen in CriarTela do nothing.
        if (tela is null) return;
        tela.Dock = DockStyle.Fill;
        var aba = new TabPage(titulo) { Name = chave, BackColor = UiTheme.Fundo };
        aba.Controls.Add(tela);
        _abas.TabPages.Add(aba);
        _abas.SelectedTab = aba;
    }

    /// <summary>Teclado: Alt+letra dos atalhos do Início, F5 abre o PDV, Esc fecha a aba, Ctrl+Tab troca de aba.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F5 is caught here before any child control sees it. It still goes through Abrir's
        // checks.
        if (keyData == Keys.F5) { Abrir("pdv.abrir", "Abrir PDV"); return true; }
        if (keyData == Keys.F1) // ajuda do assunto da aba atual
        {
            // Uses the selected tab's id to pick an article. With no tab it looks up "home", and
            // an unmapped id falls back to the general overview.
            Ajuda.AjudaCentralForm.Abrir(this, Ajuda.AjudaConteudo.TelaParaArtigo.TryGetValue(_abas.SelectedTab?.Name ?? "home", out var artigo) ? artigo : "inicio-visao-geral");
            return true;
        }
        // Index 0 is never closed by Esc. EditandoGrade lets a grid in edit mode take the Esc to
        // cancel the edit.
        if (keyData == Keys.Escape && _abas.SelectedIndex > 0 && !EditandoGrade(this))
        {
            FecharAba(_abas.SelectedTab!);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Tab) && _abas.TabCount > 1)
        {
            // Wraps around: with 3 tabs, index 2 goes back to 0.
            _abas.SelectedIndex = (_abas.SelectedIndex + 1) % _abas.TabCount;
            return true;
        }
        // Only Alt with no other modifier counts. For letter keys the KeyCode equals the
        // upper-case character, so Alt+C gives 'C', and it matches only a Tecla stored in upper
        // case.
        if ((keyData & Keys.Modifiers) == Keys.Alt)
        {
            var letra = (char)(keyData & Keys.KeyCode);
            foreach (var a in HomeView.ItensAtalhos())
                if (a.Tecla == letra && PodeAbrir(a.Chave)) { Abrir(a.Chave, a.Titulo); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Esc numa célula em edição cancela a edição, não fecha a aba.</summary>
    private static bool EditandoGrade(Control c)
    {
        while (c is ContainerControl { ActiveControl: { } a }) c = a;
        // Follows ActiveControl down to the focused control, then walks up its parents. A cell
        // editor lives inside the DataGridView, so the grid is found this way.
        for (Control? p = c; p != null; p = p.Parent)
            if (p is DataGridView { IsCurrentCellInEditMode: true }) return true;
        return false;
    }

    private void FecharAba(TabPage aba)
    {
        // The tab to the left is selected before removal. Esc only calls this for index > 0, so
        // the new index is never below 0.
        _abas.SelectedIndex = _abas.TabPages.IndexOf(aba) - 1;
        _abas.TabPages.Remove(aba);
        // Removing a TabPage does not dispose it, so Dispose here frees the screen it holds.
        aba.Dispose();
    }
}
