namespace QuaviVex.Core.Data;

/// <summary>Totais exibidos no resumo da tela inicial.</summary>
public sealed record IndicadoresHome(
    int Clientes, int Produtos, decimal ValorEstoque,
    int OrcamentosAbertos, int PedidosAbertos,
    decimal FaturamentoMes, int VendasMes, decimal TicketMedio, decimal ComprasMes);
