using QuaviVex.App.Telas;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;

namespace QuaviVex.App;

/// <summary>Janela principal: menu lateral (MenuDefinicao), área de abas com o Início (HomeView)
/// e o mapa único de id do menu → tela, usado pelo menu, pelos atalhos do Início e pelo teclado.</summary>
public sealed class MainForm : Form
{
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

    /// <summary>O mapa id → tela. Um Form abre como janela própria; null = tela ainda fora do build.</summary>
    private static Control? CriarTela(string chave) => chave switch
    {
        _ => null,
    };

    public MainForm()
    {
        Text = "QuaviVex";
        Icon = UiTheme.IconeApp();
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 760);
        WindowState = FormWindowState.Maximized;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        KeyPreview = true;
        AtualizarTitulo();

        var home = new HomeView { Dock = DockStyle.Fill };
        home.AbrirModulo += (chave, titulo) => Abrir(chave, titulo);
        var abaHome = new TabPage("Início") { Name = "home", BackColor = UiTheme.Fundo };
        abaHome.Controls.Add(home);
        _abas.TabPages.Add(abaHome);

        MontarMenu();
        Controls.Add(_abas);
        Controls.Add(_menu);
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = UiTheme.Borda });
    }

    private void AtualizarTitulo()
    {
        string empresa = "";
        try { empresa = EmpresaRepositorio.Atual()?.NomeFantasia ?? ""; } catch { }
        Text = $"QuaviVex - {(string.IsNullOrWhiteSpace(empresa) ? "" : empresa + " - ")}{Sessao.Usuario}";
    }

    private void MontarMenu()
    {
        _menu.SuspendLayout();
        _menu.Controls.Clear();
        foreach (var topo in MenuDefinicao.Menus)
        {
            var itens = topo.Itens.Where(i => PodeAbrir(i.Chave)).ToList();
            if (itens.Count == 0) continue;
            var cab = BotaoMenu(topo.Titulo, topo.Slug, topo.Emoji, true);
            _menu.Controls.Add(cab);
            var filhos = new List<Control>();
            foreach (var item in itens)
            {
                var b = BotaoMenu(item.Titulo, item.Chave.Split('.').Last(), item.Emoji, false);
                b.Visible = false;
                var chave = item.Chave; var titulo = item.Titulo;
                b.Click += (_, _) => Abrir(chave, titulo);
                filhos.Add(b);
                _menu.Controls.Add(b);
            }
            cab.Click += (_, _) => { var v = !filhos[0].Visible; foreach (var f in filhos) f.Visible = v; };
        }
        _menu.ResumeLayout();
    }

    private static Button BotaoMenu(string texto, string slug, string emoji, bool topo) => new()
    {
        Text = "  " + texto, Image = Icones.Obter(slug, emoji, topo ? 22 : 18), ImageAlign = ContentAlignment.MiddleLeft,
        TextImageRelation = TextImageRelation.ImageBeforeText, TextAlign = ContentAlignment.MiddleLeft,
        Size = new Size(226, topo ? 38 : 32), Margin = new Padding(topo ? 0 : 14, 1, 0, 1),
        FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, Cursor = Cursors.Hand,
        Font = topo ? UiTheme.Negrito : UiTheme.Base, ForeColor = UiTheme.Texto, BackColor = Color.White,
    };

    /// <summary>Abre (ou traz à frente) a tela do id do menu.</summary>
    public void Abrir(string chave, string titulo)
    {
        if (!PodeAbrir(chave))
        {
            MessageBox.Show(this, "Seu usuário não tem permissão para abrir esta tela.", titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        foreach (TabPage p in _abas.TabPages)
            if (p.Name == chave) { _abas.SelectedTab = p; return; }

        var tela = CriarTela(chave);
        if (tela is Form janela)
        {
            janela.StartPosition = FormStartPosition.CenterScreen;
            janela.Show(this);
            return;
        }
        tela ??= new AvisoFaseView(chave.Split('.').Last(), Emoji(chave), titulo,
            "Esta tela ainda não está disponível nesta versão.");
        tela.Dock = DockStyle.Fill;
        var aba = new TabPage(titulo) { Name = chave, BackColor = UiTheme.Fundo };
        aba.Controls.Add(tela);
        _abas.TabPages.Add(aba);
        _abas.SelectedTab = aba;
    }

    private static string Emoji(string chave)
        => MenuDefinicao.Menus.SelectMany(m => m.Itens).FirstOrDefault(i => i.Chave == chave)?.Emoji ?? "";

    /// <summary>Teclado: Alt+letra dos atalhos do Início, F5 abre o PDV, Esc fecha a aba, Ctrl+Tab troca de aba.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5) { Abrir("pdv.abrir", "Abrir PDV"); return true; }
        if (keyData == Keys.Escape && _abas.SelectedIndex > 0)
        {
            FecharAba(_abas.SelectedTab!);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Tab) && _abas.TabCount > 1)
        {
            _abas.SelectedIndex = (_abas.SelectedIndex + 1) % _abas.TabCount;
            return true;
        }
        if ((keyData & Keys.Modifiers) == Keys.Alt)
        {
            var letra = (char)(keyData & Keys.KeyCode);
            foreach (var a in HomeView.ItensAtalhos())
                if (a.Tecla == letra && PodeAbrir(a.Chave)) { Abrir(a.Chave, a.Titulo); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void FecharAba(TabPage aba)
    {
        _abas.TabPages.Remove(aba);
        aba.Dispose();
    }
}
