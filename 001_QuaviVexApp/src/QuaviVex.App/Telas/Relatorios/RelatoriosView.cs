/*
 * Builds the reports screen: a title header for the chosen category, a bar holding a date range
 * and a quick-period selector, and a scrollable, wrapping grid of report cards. Each card goes
 * through Grupo with a section key, a second key, an icon, a title, a description and an action.
 * Most actions are report methods wrapped by ComFiltro together with a FiltroSpec, whose Campos
 * flags say which filter fields that report offers, and a few are passed bare. Vendas Retroativas
 * is the only card added conditionally here. The panels are attached at the very end, and their
 * order drives the docking layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Formularios;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Relatorios;

namespace QuaviVex.App.Telas.Relatorios
{
    public sealed partial class RelatoriosView : UserControl
    {
        private const int Tudo = 1000000;
        private readonly string _categoria;
        /// <summary>
        /// Receives the report cards. It is created before any Grupo call, and those calls take no
        /// container argument.
        /// </summary>
        private readonly FlowLayoutPanel grade;

        // período comum aos relatórios com data
        private readonly CaixaArredondada _txtDe = new(false);
        private readonly CaixaArredondada _txtAte = new(false);
        /// <summary>
        /// Quick-period choice; picking an entry runs AplicarPeriodoRapido through the handler
        /// attached below.
        /// </summary>
        private readonly ComboArredondado _cboRapido = new();

        public RelatoriosView(string categoria = "todos")
        {
            _categoria = categoria;
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Fundo;

            // Keys are compared exactly, so "Saidas" or "saídas" fall to the default title; only
            // "saidas" without accent or capital gets the Saídas heading.
            var titulo = categoria switch
            {
                "cadastros" => "Relatórios · Cadastros",
                "estoque" => "Relatórios · Estoque",
                "entradas" => "Relatórios · Entradas",
                "saidas" => "Relatórios · Saídas",
                "financeiro" => "Relatórios · Financeiro",
                _ => "Relatórios"
            };

            // Fixed 56 px header strip whose left and right padding of 24 matches the bar and the
            // grid, so their contents line up on the same margin.
            var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
            topo.Controls.Add(UiTheme.CabecalhoTitulo("relatorios", "🖨️", titulo));

            // The 70 px bar lays its children out by absolute coordinates passed to Campo and to
            // the hint label, not by docking inside it.
            var barra = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
            // Horizontal slots are 160 px wide with a 16 px gap: "De" at 0, "Até" at 0+160+16=176,
            // and the quick-period combo at 176+160+16=352, 210 px wide, so it ends at 562.
            Campo(barra, "Período — De", _txtDe, left: 0, width: 160);
            Campo(barra, "Até", _txtAte, left: 176, width: 160);
            // Defaults cover the current month: the first day of this month through today, in the
            // dd/MM/yyyy format. This agrees with "Este mês", which is selected just below.
            _txtDe.Text = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("dd/MM/yyyy");
            _txtAte.Text = DateTime.Now.ToString("dd/MM/yyyy");
            Campo(barra, "Período rápido", _cboRapido, left: 352, width: 210);
            // DropDownList stops free typing, so the combo's index always points to one of the
            // seven fixed entries.
            _cboRapido.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboRapido.Items.AddRange(new object[] { "Personalizado", "Este mês", "Mês passado", "Últimos 3 meses", "Últimos 6 meses", "Últimos 12 meses", "Este ano" });
            _cboRapido.SelectedIndex = 1; // este mês
            // The handler is attached after SelectedIndex is set, so that initial assignment does
            // not run AplicarPeriodoRapido and the dates keep the values set above.
            _cboRapido.Combo.SelectedIndexChanged += (_, _) => AplicarPeriodoRapido();
            // Placed at x=580, 18 px past the right edge of the quick-period combo (352+210=562),
            // and at y=30 so it sits level with the input row rather than the field labels.
            var dica = new Label
            {
                Text = "O período aplica-se aos relatórios com data (Faturamentos, Compras, Vendas, DRE…).",
                AutoSize = true,
                Font = UiTheme.Rotulo,
                ForeColor = UiTheme.Sub,
                Location = new Point(580, 30),
                BackColor = Color.Transparent
            };
            barra.Controls.Add(dica);

            // área com rolagem
            var rolavel = new PainelRolavel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
            // Docked to the top with GrowAndShrink auto-sizing, the panel's height follows its
            // cards, so the scroll host gets a content height to scroll. WrapContents moves cards
            // to a new row when a row is full.
            grade = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = UiTheme.Fundo,
                Padding = new Padding(24, 8, 8, 16)
            };

            // ===== FILTROS POR SEÇÃO (opções diferentes de cada grupo) =====
            // filtro de cadastro de pessoas: texto, situação e ordenação
            var fPessoa = new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Situacao | CampoFiltro.Ordenar, Situacoes = new[] { "Todos", "Ativos", "Inativos" }, Ordenacoes = new[] { "Nome", "Cidade" } };

            // ===== CADASTROS (+ todos) =====
            Grupo("cadastros", "clientes", "👥", "Clientes", "Lista completa de clientes", ComFiltro("Clientes", fPessoa, RelClientes));
            // Reuses the fPessoa instance declared for Clientes, as Transportadoras does on the
            // next line, so all three people lists offer the same text, status and ordering
            // options.
            Grupo("cadastros", "fornecedores", "🏭", "Fornecedores", "Lista completa de fornecedores", ComFiltro("Fornecedores", fPessoa, RelFornecedores));
            Grupo("cadastros", "transportadoras", "🚚", "Transportadoras", "Lista de transportadoras", ComFiltro("Transportadoras", fPessoa, RelTransportadoras));
            // Vendedores has no status filter, so this spec sets Ordenacoes but leaves Situacoes
            // unset.
            Grupo("cadastros", "vendedores", "🧑‍💼", "Vendedores", "Comissão e meta por vendedor", ComFiltro("Vendedores", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Ordenar, Ordenacoes = new[] { "Nome", "Maior meta", "Maior comissão" } }, RelVendedores));
            // Produto cards in cadastros and estoque (the Produtos / Estoque spec further down)
            // have similar specs but are built separately: the catalog orders by price and margin,
            // the stock one by balance and value.
            Grupo("cadastros", "produtos", "📦", "Catálogo de Produtos", "Preços, custo e margem", ComFiltro("Catálogo de Produtos", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Grupo | CampoFiltro.Situacao | CampoFiltro.Ordenar, Situacoes = new[] { "Todos", "Ativos", "Inativos" }, Ordenacoes = new[] { "Nome", "Código", "Maior preço", "Maior margem" } }, RelProdutosCadastro));
            Grupo("cadastros", "servicos", "🛠️", "Serviços", "Lista de serviços e preços", ComFiltro("Serviços", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Grupo | CampoFiltro.Ordenar, Ordenacoes = new[] { "Nome", "Maior preço", "Código" } }, RelServicos));
            // Shares the "clientes" second key with the Clientes card and offers only a text
            // filter.
            Grupo("cadastros", "clientes", "🗺️", "Clientes por Cidade", "Quantidade por município/UF", ComFiltro("Clientes por Cidade", new FiltroSpec { Campos = CampoFiltro.Texto }, RelClientesPorCidade));

            // ===== ESTOQUE (+ todos) =====
            var fGrupo = new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Grupo };
            // Same second key, "produtos", as most stock cards; the spec adds Grupo, which fGrupo
            // also offers.
            Grupo("estoque", "produtos", "📦", "Produtos / Estoque", "Saldo e valor em estoque", ComFiltro("Produtos / Estoque", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Grupo | CampoFiltro.Situacao | CampoFiltro.Ordenar, Situacoes = new[] { "Todos", "Ativos", "Inativos" }, Ordenacoes = new[] { "Nome", "Maior saldo", "Maior valor", "Código" } }, RelProdutos));
            Grupo("estoque", "produtos", "🎽", "Estoque por Grade", "Saldo por variação (SKU)", ComFiltro("Estoque por Grade", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Ordenar, Ordenacoes = new[] { "Produto", "Maior saldo", "Maior valor" } }, RelGradeEstoque));
            // fGrupo is one instance shared by Estoque Mínimo, Curva ABC de Estoque and Zerados /
            // Negativos.
            Grupo("estoque", "produtos", "⚠️", "Estoque Mínimo", "Produtos abaixo do saldo ideal", ComFiltro("Estoque Mínimo", fGrupo, RelEstoqueMinimo));
            // Passed to Grupo directly, without ComFiltro, so no FiltroSpec goes with this card.
            Grupo("estoque", "produtos", "🧾", "Necessidade de Compra/Produção", "O que falta produzir e comprar p/ atingir o ideal", RelNecessidadeCompraProducao);
            Grupo("estoque", "produtos", "📊", "Curva ABC de Estoque", "Produtos por valor em estoque", ComFiltro("Curva ABC de Estoque", fGrupo, RelAbcEstoque));
            Grupo("estoque", "produtos", "🗂️", "Estoque por Grupo", "Valor em estoque por grupo", ComFiltro("Estoque por Grupo", new FiltroSpec { Campos = CampoFiltro.Grupo }, RelEstoquePorGrupo));
            Grupo("estoque", "produtos", "🚫", "Zerados / Negativos", "Produtos sem saldo", ComFiltro("Zerados / Negativos", fGrupo, RelEstoqueZerado));
            Grupo("estoque", "produtos", "🏷️", "Estoque por Lote", "Saldo por lote / validade", ComFiltro("Estoque por Lote", new FiltroSpec { Campos = CampoFiltro.Texto }, RelEstoquePorLote));
            // Here the Situacao field carries the look-ahead window, from "30 dias" to "180 dias",
            // instead of an active/inactive status.
            Grupo("estoque", "produtos", "⏳", "Validade — A Vencer", "Lotes que vencem em breve", ComFiltro("Validade — A Vencer", new FiltroSpec { Campos = CampoFiltro.Situacao, Situacoes = new[] { "30 dias", "60 dias", "90 dias", "180 dias" } }, RelAVencer));
            Grupo("estoque", "produtos", "⛔", "Validade — Vencidos", "Lotes vencidos com saldo", ComFiltro("Validade — Vencidos", new FiltroSpec { Campos = CampoFiltro.Texto }, RelVencidos));
            Grupo("estoque", "produtos", "🏬", "Estoque por Depósito", "Saldo por local (multi-depósito)", ComFiltro("Estoque por Depósito", new FiltroSpec { Campos = CampoFiltro.Texto | CampoFiltro.Deposito }, RelEstoquePorDeposito));
            // The only estoque card with Periodo, and its second key is "entradas" rather than
            // "produtos".
            Grupo("estoque", "entradas", "📋", "Inventários", "Contagens realizadas", ComFiltro("Inventários", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto }, RelInventarios));

            // ===== ENTRADAS (+ todos) =====
            Grupo("entradas", "entradas", "🧺", "Notas de Entrada", "Compras no período", ComFiltro("Notas de Entrada", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Modo, RotuloPessoa = "Fornecedor", AgrupaPor = "fornecedor" }, RelCompras));
            // Supplier reports combine RotuloPessoa "Fornecedor" with AgrupaPor "fornecedor"; this
            // one has no Valor field, unlike Notas de Entrada and Pedidos de Compra.
            Grupo("entradas", "fornecedores", "🏭", "Compras por Fornecedor", "Total por fornecedor no período", ComFiltro("Compras por Fornecedor", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Modo, RotuloPessoa = "Fornecedor", AgrupaPor = "fornecedor" }, RelComprasPorFornecedor));
            Grupo("entradas", "produtos", "🏆", "Produtos mais Comprados", "Ranking de compras no período", ComFiltro("Produtos mais Comprados", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Ordenar, Ordenacoes = new[] { "Valor comprado", "Quantidade", "Produto" } }, RelMaisComprados));
            Grupo("entradas", "entradas", "🛒", "Pedidos de Compra", "Pedidos no período", ComFiltro("Pedidos de Compra", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Modo, RotuloPessoa = "Fornecedor", AgrupaPor = "fornecedor" }, RelPedidosCompra));

            // ===== SAÍDAS (+ todos) =====
            Grupo("saidas", "faturamento", "🧾", "Faturamentos", "Vendas faturadas no período", ComFiltro("Faturamentos", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Vendedor | CampoFiltro.Situacao | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente", Situacoes = new[] { "Ativas", "Canceladas", "Todas" }, Ordenacoes = new[] { "Data", "Cliente", "Maior valor", "Número" } }, RelFaturamentos));
            // The card text ("Produtos + Vendidos") and the title given to ComFiltro ("Produtos
            // Mais Vendidos") differ; the two strings are separate arguments, as on several other
            // lines.
            Grupo("saidas", "produtos", "🏆", "Produtos + Vendidos", "Ranking de vendas no período", ComFiltro("Produtos Mais Vendidos", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Valor | CampoFiltro.Ordenar, Ordenacoes = new[] { "Valor vendido", "Quantidade", "Produto" } }, RelMaisVendidos));
            // The person field is labelled "Cliente" but AgrupaPor is "produto"; the two settings
            // are independent.
            Grupo("saidas", "produtos", "📋", "Itens Vendidos (detalhado)", "Cada item de cada venda no período", ComFiltro("Itens Vendidos (detalhado)", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "produto", Ordenacoes = new[] { "Data", "Produto", "Cliente", "Maior valor" } }, RelItensVendidos));
            Grupo("saidas", "produtos", "💰", "Lucratividade", "Lucro por produto no período", ComFiltro("Lucratividade por Produto", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Ordenar, Ordenacoes = new[] { "Maior lucro", "Maior receita", "Maior margem", "Produto" } }, RelLucratividade));
            Grupo("saidas", "produtos", "📦", "Consumo de Matéria-Prima", "Insumos consumidos pelas vendas", ComFiltro("Consumo de Matéria-Prima", new FiltroSpec { Campos = CampoFiltro.Periodo }, RelConsumoInsumos));
            Grupo("saidas", "produtos", "💎", "Curva ABC de Lucro", "Produtos que concentram o lucro", ComFiltro("Curva ABC de Lucro", new FiltroSpec { Campos = CampoFiltro.Periodo }, RelAbcLucro));
            Grupo("saidas", "produtos", "📊", "Curva ABC", "Produtos por relevância (A/B/C)", ComFiltro("Curva ABC", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto }, RelCurvaAbc));
            Grupo("saidas", "produtos", "🗂️", "Vendas por Grupo", "Faturamento por grupo de produto", ComFiltro("Vendas por Grupo", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Grupo | CampoFiltro.Modo, AgrupaPor = "grupo" }, RelVendasPorGrupo));
            Grupo("saidas", "vendedores", "🧑‍💼", "Vendas por Vendedor", "Faturamento por vendedor no período", ComFiltro("Vendas por Vendedor", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Vendedor | CampoFiltro.Modo, AgrupaPor = "vendedor" }, RelVendasVendedor));
            Grupo("saidas", "clientes", "👥", "Vendas por Cliente", "Faturamento por cliente no período", ComFiltro("Vendas por Cliente", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente" }, RelVendasCliente));
            Grupo("saidas", "financeiro", "💳", "Vendas por Pagamento", "Total por forma no período", ComFiltro("Vendas por Forma de Pagamento", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.FormaPagamento | CampoFiltro.Modo, AgrupaPor = "forma" }, RelPorFormaPagamento));
            Grupo("saidas", "faturamento", "📅", "Vendas por Dia", "Faturamento diário no período", ComFiltro("Vendas por Dia", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Modo, AgrupaPor = "dia" }, RelVendasPorDia));
            // Defaults to false so that the card stays out when the check cannot run.
            bool temRetroativas = false;
            // Any exception from the repository check is swallowed, leaving temRetroativas false
            // and the card absent; the screen still builds.
            try { temRetroativas = VendaRepositorio.TemRetroativas(); } catch { }
            // Checked once while the view is built, so the card's presence reflects the data at
            // that moment and not later changes.
            if (temRetroativas)
                Grupo("saidas", "faturamento", "⏪", "Vendas Retroativas", "Lançadas depois, com data antiga — e o que ficou fora do caixa", ComFiltro("Vendas Retroativas", new FiltroSpec { Campos = CampoFiltro.Periodo }, RelVendasRetroativas));
            Grupo("saidas", "orcamento", "📝", "Orçamentos", "Orçamentos do período", ComFiltro("Orçamentos", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente", Ordenacoes = new[] { "Data", "Cliente", "Maior valor", "Número" } }, RelOrcamentos));
            Grupo("saidas", "saidas", "🛒", "Pedidos de Venda", "Pedidos do período", ComFiltro("Pedidos de Venda", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente", Ordenacoes = new[] { "Data", "Cliente", "Maior valor", "Número" } }, RelPedidosVenda));
            Grupo("saidas", "receber", "↩️", "Devoluções", "Devoluções de venda no período", ComFiltro("Devoluções de Venda", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente" }, RelDevolucoes));
            // Delivery statuses run from "Entregues" to "Todas"; the list order defines the option
            // order passed in the spec.
            Grupo("saidas", "transportadoras", "🚚", "Entregas", "O que foi entregue, com hora da venda e da entrega", ComFiltro("Relatório de Entregas", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Situacao, Situacoes = new[] { "Entregues", "Em aberto", "Pendente", "Separado", "Em rota", "Todas" } }, RelEntregas));
            // Comissões filters by period and seller only, with no Modo, AgrupaPor or ordering.
            Grupo("saidas", "vendedores", "💵", "Comissões", "Comissão apurada no período", ComFiltro("Comissões", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Vendedor }, RelComissoes));

            // ===== FINANCEIRO (+ todos) =====
            var situacoesTit = new[] { "Abertos", "Vencidos", "A vencer", "Pagos", "Todos" };
            // situacoesTit is one array instance, also used by Contas a Pagar and the two
            // per-person title cards, so changing its contents changes the status options of all
            // four.
            Grupo("financeiro", "receber", "💰", "Contas a Receber", "Títulos em aberto", ComFiltro("Contas a Receber", new FiltroSpec { Campos = CampoFiltro.Pessoa | CampoFiltro.Situacao | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", Situacoes = situacoesTit, AgrupaPor = "cliente", Ordenacoes = new[] { "Vencimento", "Maior valor", "Maior saldo", "Nome" } }, RelReceber));
            Grupo("financeiro", "financeiro", "💸", "Contas a Pagar", "Títulos em aberto", ComFiltro("Contas a Pagar", new FiltroSpec { Campos = CampoFiltro.Pessoa | CampoFiltro.Situacao | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Fornecedor", Situacoes = situacoesTit, AgrupaPor = "fornecedor", Ordenacoes = new[] { "Vencimento", "Maior valor", "Maior saldo", "Nome" } }, RelPagar));
            Grupo("financeiro", "receber", "📥", "Recebimentos", "Baixados no período", ComFiltro("Recebimentos", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente", Ordenacoes = new[] { "Data", "Maior valor", "Nome" } }, RelRecebimentos));
            Grupo("financeiro", "financeiro", "📤", "Pagamentos", "Baixados no período", ComFiltro("Pagamentos", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Fornecedor", AgrupaPor = "fornecedor", Ordenacoes = new[] { "Data", "Maior valor", "Nome" } }, RelPagamentos));
            Grupo("financeiro", "receber", "⏰", "Inadimplência", "Contas a receber vencidas", ComFiltro("Inadimplência", new FiltroSpec { Campos = CampoFiltro.Pessoa | CampoFiltro.Valor | CampoFiltro.Ordenar | CampoFiltro.Modo, RotuloPessoa = "Cliente", AgrupaPor = "cliente", Ordenacoes = new[] { "Mais vencido", "Maior saldo", "Cliente" } }, RelInadimplencia));
            // Fluxo de Caixa offers only a person filter, labelled "Cliente/Fornecedor", with no
            // period field.
            Grupo("financeiro", "financeiro", "🌊", "Fluxo de Caixa", "Previsto por vencimento", ComFiltro("Fluxo de Caixa", new FiltroSpec { Campos = CampoFiltro.Pessoa, RotuloPessoa = "Cliente/Fornecedor" }, RelFluxoCaixa));
            Grupo("financeiro", "financeiro", "🧮", "Fechamentos de Caixa", "Sessões no período", ComFiltro("Fechamentos de Caixa", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Modo }, RelFechamentosCaixa));
            Grupo("financeiro", "financeiro", "🏦", "Mov. Bancária", "Extrato do período", ComFiltro("Movimentação Bancária", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Modo, AgrupaPor = "conta" }, RelMovBancaria));
            Grupo("financeiro", "financeiro", "📈", "DRE Simples", "Resultado do período", ComFiltro("DRE Simples", new FiltroSpec { Campos = CampoFiltro.Periodo }, RelDre));
            // Like Análise de Vencimentos and Saldo de Caixa e Bancos below, this card receives
            // the report method directly, with no filter spec.
            Grupo("financeiro", "financeiro", "📊", "Posição Financeira", "Resumo consolidado", RelPosicaoFinanceira);
            Grupo("financeiro", "financeiro", "🩺", "Raio-X do Negócio", "Resumo do período numa página", ComFiltro("Raio-X do Negócio", new FiltroSpec { Campos = CampoFiltro.Periodo }, RelRaioX));
            Grupo("financeiro", "financeiro", "⏳", "Análise de Vencimentos", "Aging a receber e a pagar", RelAging);
            // Per-client and per-supplier title cards set Situacoes but no Ordenar or AgrupaPor.
            Grupo("financeiro", "receber", "👤", "A Receber por Cliente", "Agrupado por cliente", ComFiltro("Contas a Receber por Cliente", new FiltroSpec { Campos = CampoFiltro.Pessoa | CampoFiltro.Situacao | CampoFiltro.Valor, RotuloPessoa = "Cliente", Situacoes = situacoesTit }, RelReceberPorCliente));
            Grupo("financeiro", "financeiro", "🏭", "A Pagar por Fornecedor", "Agrupado por fornecedor", ComFiltro("Contas a Pagar por Fornecedor", new FiltroSpec { Campos = CampoFiltro.Pessoa | CampoFiltro.Situacao | CampoFiltro.Valor, RotuloPessoa = "Fornecedor", Situacoes = situacoesTit }, RelPagarPorFornecedor));
            Grupo("financeiro", "financeiro", "💼", "Saldo de Caixa e Bancos", "Posição das contas", RelSaldoContas);
            Grupo("financeiro", "financeiro", "🧑‍🔧", "Produção por Colaborador", "O que cada um produziu no período", ComFiltro("Produção por Colaborador", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Texto | CampoFiltro.Modo, AgrupaPor = "colaborador" }, RelProducaoColaborador));
            // The Folha statuses are its own three-entry list, not situacoesTit, and the person
            // field is labelled "Colaborador".
            Grupo("financeiro", "financeiro", "📑", "Folha de Pagamento", "Folha gerada no período (produção + fixa)", ComFiltro("Folha de Pagamento", new FiltroSpec { Campos = CampoFiltro.Periodo | CampoFiltro.Pessoa | CampoFiltro.Situacao | CampoFiltro.Modo, RotuloPessoa = "Colaborador", Situacoes = new[] { "Todos", "Pagos", "Em aberto" }, AgrupaPor = "colaborador" }, RelFolhaPeriodo));

            // The grid goes into the scroll host's Conteudo, not the host itself, after all cards
            // are registered.
            rolavel.Conteudo.Controls.Add(grade);
            // WinForms docks controls in reverse order of addition: topo, added last, takes the
            // top edge first, barra docks below it, and rolavel, added first with Fill, gets the
            // remaining space. Adding them in another order would change the stacking.
            Controls.Add(rolavel);
            Controls.Add(barra);
            Controls.Add(topo);
        }
    }
}
