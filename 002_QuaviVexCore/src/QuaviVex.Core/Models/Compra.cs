namespace QuaviVex.Core.Models;

/// <summary>
/// Tipo do registro de compras — mesma ideia do <c>TipoVenda</c> de vendas: "Pedido de Compra"
/// e, ao importar a nota definitiva naquele pedido, "Nota de Compra".
/// </summary>
public static class TipoCompra
{
    /// <summary>
    /// These strings are stored in Tipo and compared literally by the helpers below.
    /// </summary>
    public const string PedidoCompra = "PEDIDO_COMPRA";
    public const string NotaEntrada = "NOTA_ENTRADA";

    /// <summary>Nome amigável (catálogo, sempre no singular): "Pedido de Compra" / "Nota de Compra".</summary>
    public static string Singular(string tipo) => tipo == NotaEntrada ? "Nota de Compra" : "Pedido de Compra";

    /// <summary>Idem, no plural — "Pedidos de Compra" / "Compras".</summary>
    public static string Plural(string tipo) => tipo == NotaEntrada ? "Compras" : "Pedidos de Compra";

    /// <summary>
    /// O tipo para o qual este pedido evolui quando a nota definitiva chega; <c>null</c> quando o tipo
    /// não evolui (nota de entrada).
    /// </summary>
    public static string? Proximo(string tipo) => tipo == PedidoCompra ? NotaEntrada : null;
}

/// <summary>
/// Cabeçalho da compra — tributos da nota de entrada (base+valor por tributo),
/// frete/seguro/outras despesas e totais. O detalhado por item continua em <see cref="CompraItem"/>.
/// </summary>
public sealed class Compra
{
    public int Id { get; set; }
    public int Numero { get; set; }
    /// <summary>
    /// New records start as purchase orders.
    /// </summary>
    public string Tipo { get; set; } = TipoCompra.PedidoCompra;

    // ---- Cabeçalho (espelha a compra do Repique) ----
    public string Emissao { get; set; } = "";          // emissão da NOTA (dd/MM/yyyy) — vazia para um pedido sem nota
    public string PrevisaoEntrega { get; set; } = "";  // previsão de entrega do PEDIDO (dd/MM/yyyy)
    public string DataEntrada { get; set; } = "";      // data da importação no sistema (dd/MM/yyyy)
    public int FornecedorId { get; set; }
    public string FornecedorNome { get; set; } = "";   // denormalizado do fornecedor
    public string FornecedorDoc { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";

    /// <summary>
    /// Finalidade da NF-e: "NF-e normal" | "NF-e complementar" | "NF-e de ajuste" | "Devolução de mercadoria".
    /// </summary>
    public string Finalidade { get; set; } = "NF-e normal";
    public string Serie { get; set; } = "1";
    public string NumeroNota { get; set; } = "";
    public string Modelo { get; set; } = "55";
    public string ChaveAcesso { get; set; } = "";

    // Dados do fornecedor — endereço do emitente (texto livre)
    public string Endereco { get; set; } = "";
    public string NumeroEnd { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Cep { get; set; } = "";

    // Dados do transporte (4ª aba)
    public int TransportadoraId { get; set; }
    public string TransportadoraNome { get; set; } = "";
    public string Placa { get; set; } = "";
    public string UfPlaca { get; set; } = "";
    public string Antt { get; set; } = "";
    public string QuantVolumes { get; set; } = "";
    public string EspecieVolumes { get; set; } = "";
    public string MarcaVolumes { get; set; } = "";
    public decimal PesoBruto { get; set; }
    public decimal PesoLiquido { get; set; }
    public string FretePorConta { get; set; } = "Sem Frete";

    public string IndicadorOperacao { get; set; } = "Normal";

    public string PresencaComprador { get; set; } = "Operação presencial";
    public string CondicaoPagamento { get; set; } = "";
    public string Observacoes { get; set; } = "";

    // Resumo de valores (edição da importação, espelha o XML)
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal BaseIpi { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal BaseFcp { get; set; }
    public decimal ValorFcp { get; set; }
    public decimal BaseFcpSt { get; set; }
    public decimal ValorFcpSt { get; set; }
    public decimal Frete { get; set; }
    public decimal Seguro { get; set; }
    public decimal OutrasDespesas { get; set; }
    public decimal ValorProdutos { get; set; }
    public decimal Descontos { get; set; }
    public decimal ValorTotal { get; set; }
    public bool SomaTributosCusto { get; set; }

    public string Status { get; set; } = "ABERTO";
    public int OrigemId { get; set; }
    public string OrigemTipo { get; set; } = "";   // PEDIDO_COMPRA | (vazio) — origem do pedido/compra
    /// <summary>Depósito do estoque que a entrada usa.</summary>
    public int DepositoId { get; set; }
    public string Usuario { get; set; } = "";
    public string CriadoEm { get; set; } = "";

    /// <summary>Recalcula os totais a partir dos itens (produtos − descontos + frete/seguro/despesas + tributos).</summary>
    public void Recalcular(IEnumerable<CompraItem> itens)
    {
        ValorProdutos = itens.Sum(i => i.ValorTotal);
        // Descontos, Frete, Seguro, OutrasDespesas and the IPI, ICMS-ST and FCP-ST values must be
        // set before calling. Bases, ICMS and FCP are not added. Example: products 100, discount
        // 10, freight 5, IPI 3, ICMS-ST 2 gives a total of 100.
        ValorTotal = ValorProdutos - Descontos + Frete + Seguro + OutrasDespesas + ValorIpi + ValorIcmsSt + ValorFcpSt;
        // A discount larger than the rest is clamped so the total never goes negative.
        if (ValorTotal < 0) ValorTotal = 0;
    }
}
