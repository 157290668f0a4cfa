/*
 * Lists permission names as plain strings. One array holds the system modules and the other the
 * PDV actions. The constant lets code name one PDV permission without retyping its label.
 */
namespace QuaviVex.Core.Models;

/// <summary>Catálogo das permissões do sistema e do módulo PDV.</summary>
public static class PermissoesCatalogo
{
    /// <summary>Módulos do sistema.</summary>
    public static readonly string[] Modulos =
    {
        "Clientes", "Fornecedores", "Transportadoras", "Vendedores", "Colaboradores",
        "Produtos", "Serviços", "Orçamentos", "Pedidos de Venda", "Faturamento", "Nota de Serviço",
        "Expedição", "Pedidos de Compra", "Notas de Entrada", "Montagem Composição",
        "Contas a Receber", "Contas a Pagar", "Folha de Pagamento", "Caixa", "Movimentação Bancária",
        "Relatórios", "Usuários", "Grupos", "Configurações", "Auditoria",
    };

    /// <summary>Permissões do PDV.</summary>
    public static readonly string[] Pdv =
    {
        "Concede Desconto/Acréscimo", "Abre Gaveta", "Venda a Prazo", "Cancela Item", "Efetuar Recebimento",
        "Estorna Recebimento", "Acessa menu Administrativo", "Reimprime Documento Fiscal", "Mudar tipo Emissão",
        "Importar Documentos", "Cancelar Cupom", "Imprimir Fechamento Caixa", "Imprimir Vendas Período",
        "Visualizar Totais Recebimento", "Alterar Quantidade", "Consulta Contas a Pagar", "Acessar Configurações",
        "Visualizar Listagem Vendas", "Visualizar Totais", "Guardar Cupom", "Visualizar Qtd. Produto", "Cadastrar Cliente",
        "Venda Retroativa Fora do Caixa"
    };

    /// <summary>
    /// Holds the same text as the last entry of Pdv. Because names are plain strings, renaming that
    /// entry without updating this constant would leave the two out of step, and anything matching
    /// on it would no longer find the permission.
    /// </summary>
    public const string PermVendaRetroativaForaCaixa = "Venda Retroativa Fora do Caixa";
}
