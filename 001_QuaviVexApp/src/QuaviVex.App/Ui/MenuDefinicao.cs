/*
 * Defines the fixed tree that makes up the side menu as one static list, built once when the class
 * is first used. The list has ten top-level groups. Each group is a MenuTopo made from a key
 * string, an emoji icon, a display title and an array of MenuItem entries. Each entry takes an id,
 * a label and an icon. Each item id starts with a short prefix for its group, such as "cad." or
 * "fin.". That prefix keeps ids distinct across groups even where two labels match.
 */
namespace QuaviVex.App.Ui;

/// <summary>Estrutura do menu lateral.
/// Cada item (ItemId) casa com uma entrada de AcaoNavegacao.</summary>
public static class MenuDefinicao
{
    public static readonly IReadOnlyList<MenuTopo> Menus = new List<MenuTopo>
    {
        new("pdv", "🛒", "PDV - Ponto de Venda", new[]
        {
            new MenuItem("pdv.abrir", "Abrir PDV", "🛒"),
        }),
        new("cadastros", "📔", "Cadastros", new[]
        {
            new MenuItem("cad.clientes", "Clientes", "👥"),
            new MenuItem("cad.fornecedores", "Fornecedores", "🏭"),
            new MenuItem("cad.transportadoras", "Transportadoras", "🚚"),
            new MenuItem("cad.veiculos", "Veículos e Condutores", "🚗"),
            new MenuItem("cad.vendedores", "Vendedores", "🧑\u200D💼"),
            new MenuItem("cad.colaboradores", "Colaboradores", "👷"),
            new MenuItem("cad.produtos", "Produtos", "📦"),
            new MenuItem("cad.vencimentos", "Validade / Vencimentos", "📅"),
            new MenuItem("cad.etiquetas", "Etiquetas de Produto", "🏷\uFE0F"),
            new MenuItem("cad.categorias", "Grupos e Coleções", "🗂\uFE0F"),
            new MenuItem("cad.depositos", "Depósitos", "🏬"),
            new MenuItem("cad.tabelaspreco", "Tabelas de Preço", "💲"),
            new MenuItem("cad.servicos", "Serviços", "🛠\uFE0F"),
            new MenuItem("cad.formaspagto", "Formas de Pagamento", "💳"),
        }),
        new("entradas", "🧺", "Entradas", new[]
        {
            new MenuItem("ent.pedidocompra", "Pedido de Compra", "🛍\uFE0F"),
            new MenuItem("ent.notaentrada", "Nota de Entrada", "📥"),
            new MenuItem("ent.comprarapida", "Compra Rápida", "⚡"),
            new MenuItem("ent.composicao", "Montagem Composição", "🧱"),
            new MenuItem("ent.inventario", "Inventário / Balanço", "📋"),
            new MenuItem("ent.transferencia", "Transferência de Estoque", "🔄"),
            new MenuItem("ent.mde", "MD-e", "📨"),
        }),
        new("saidas", "🛒", "Saídas", new[]
        {
            new MenuItem("sai.orcamentos", "Orçamentos", "📝"),
            new MenuItem("sai.pedidovenda", "Pedido de Venda", "🛒"),
            new MenuItem("sai.prevenda", "Pré-Venda", "⏳"),
            new MenuItem("sai.os", "Ordem de Serviço", "🔧"),
            new MenuItem("sai.faturamento", "Faturamento (NF-e)", "🧾"),
            new MenuItem("sai.devolucao", "Devolução de Venda", "↩\uFE0F"),
            new MenuItem("sai.expedicao", "Expedição / Entregas", "🚚"),
            new MenuItem("sai.notaservico", "Nota de Serviço", "📃"),
            new MenuItem("sai.nfse", "NFS-e (Serviços)", "📑"),
            new MenuItem("sai.promocoes", "Promoções", "🔖"),
            new MenuItem("sai.mdfe", "MDF-e", "🚛"),
            new MenuItem("sai.cupomfiscal", "Cupom Fiscal", "🧾"),
        }),
        new("locacao", "🚜", "Locação", new[]
        {
            new MenuItem("loc.painel", "Painel de Locação", "📊"),
            new MenuItem("loc.equipamentos", "Itens Locados", "🚜"),
            new MenuItem("loc.contratos", "Contratos", "📄"),
            new MenuItem("loc.faturas", "Faturas de Locação", "🧾"),
            new MenuItem("loc.faturamento", "Gerar Faturamento", "📑"),
            new MenuItem("loc.relatorios", "Relatório de Faturamento", "📈"),
            new MenuItem("loc.ajuda", "Como usar a Locação", "❓"),
        }),
        new("financeiro", "💸", "Financeiro", new[]
        {
            new MenuItem("fin.receber", "Contas a Receber", "💰"),
            new MenuItem("fin.pagar", "Contas a Pagar", "💸"),
            new MenuItem("fin.recorrentes", "Contas Recorrentes", "🔁"),
            new MenuItem("fin.comissoes", "Comissões", "🤝"),
            new MenuItem("fin.folha", "Folha de Pagamento", "👛"),
            new MenuItem("fin.caixa", "Caixa", "💵"),
            new MenuItem("fin.comparativos", "Comparativos", "📊"),
            new MenuItem("fin.volumevendas", "Distribuição de Valores", "🧮"),
            new MenuItem("fin.contas", "Contas Bancárias", "🏦"),
            new MenuItem("fin.bancaria", "Movimentação Bancária", "💱"),
            new MenuItem("fin.conciliacao", "Conciliação de Cartões", "💳"),
        }),
        new("auxiliares", "🧩", "Auxiliares", new[]
        {
            new MenuItem("aux.agenda", "Agenda", "📅"),
            new MenuItem("aux.tributacoes", "Tributações", "🧾"),
            new MenuItem("aux.naturezas", "Naturezas de Operação", "🧭"),
            new MenuItem("aux.cfop", "Relação CFOP", "🔢"),
            new MenuItem("aux.ncm", "Relação NCM", "📒"),
            new MenuItem("aux.cest", "Relação CEST", "📘"),
            new MenuItem("aux.spedfiscal", "SPED Fiscal", "🗄\uFE0F"),
            new MenuItem("aux.spedcontrib", "SPED Contribuições", "🗃\uFE0F"),
            new MenuItem("aux.boletos", "Gerenciador de Boletos", "📜"),
            new MenuItem("aux.xmls", "Download XMLs", "💾"),
        }),
        new("relatorios", "🖨\uFE0F", "Relatórios", new[]
        {
            new MenuItem("rel.cadastros", "Cadastros", "📇"),
            new MenuItem("rel.estoque", "Estoque", "📦"),
            new MenuItem("rel.entradas", "Entradas", "📥"),
            new MenuItem("rel.saidas", "Saídas", "📤"),
            new MenuItem("rel.financeiro", "Financeiro", "💰"),
        }),
        new("permissoes", "🔒", "Permissões", new[]
        {
            new MenuItem("per.usuarios", "Usuários", "👤"),
            new MenuItem("per.grupos", "Grupos", "👥"),
        }),
        new("configuracoes", "⚙\uFE0F", "Configurações", new[]
        {
            new MenuItem("cfg.ajuda", "Central de Ajuda", "❓"),
            new MenuItem("cfg.empresa", "Empresa / Filial", "🏢"),
            new MenuItem("cfg.importar", "Importar Dados", "📥"),
            new MenuItem("cfg.loja", "Loja Virtual", "🛒"),
            new MenuItem("cfg.assinatura", "Assinatura / Ativação", "🔑"),
            new MenuItem("cfg.auditoria", "Auditoria", "🕵\uFE0F"),
            new MenuItem("cfg.contrato", "Contrato Termos de Uso", "📜"),
            new MenuItem("cfg.bancodados", "Gerenciador de Banco de Dados", "🗄\uFE0F"),
            new MenuItem("cfg.atualizacao", "Verificar Atualização", "⬆\uFE0F"),
        }),
    };
}
