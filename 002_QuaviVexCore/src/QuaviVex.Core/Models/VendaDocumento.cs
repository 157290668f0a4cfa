namespace QuaviVex.Core.Models;

/// <summary>Tipos de crediário — mesmos do desktop (ECrediario.TT_ORCAMENTO …).</summary>
public static class TipoVenda
{
    /// <summary>
    /// The switches below compare these strings exactly and case-sensitively. Singular and Plural
    /// give the Orçamento label to any value they don't list, including Pdv and unknown strings.
    /// Proximo returns null for Faturamento, NotaServico, Pdv and unknown values, which ends the
    /// chain.
    /// </summary>
    public const string Orcamento = "ORCAMENTO";
    public const string Pedido = "PEDIDO";
    public const string Faturamento = "FATURAMENTO";
    public const string PreVenda = "PRE_VENDA";
    public const string OrdemServico = "ORDEM_SERVICO";
    public const string NotaServico = "NOTA_SERVICO";
    public const string Pdv = "PDV";

    /// <summary>Rótulo no singular ("Orçamento", "Pedido"…).</summary>
    public static string Singular(string tipo) => tipo switch
    {
        Pedido => "Pedido de Venda",
        Faturamento => "Faturamento",
        PreVenda => "Pré-Venda",
        OrdemServico => "Ordem de Serviço",
        NotaServico => "Nota de Serviço",
        _ => "Orçamento",
    };

    /// <summary>Rótulo no plural ("Orçamentos", "Pedidos de Venda"…).</summary>
    public static string Plural(string tipo) => tipo switch
    {
        Pedido => "Pedidos de Venda",
        Faturamento => "Faturamento (NF-e)",
        PreVenda => "Pré-Vendas",
        OrdemServico => "Ordens de Serviço",
        NotaServico => "Notas de Serviço",
        _ => "Orçamentos",
    };

    /// <summary>Tipo seguinte na cadeia (orçamento → pedido → faturamento); null se esgotou.</summary>
    public static string? Proximo(string tipo) => tipo switch
    {
        Orcamento => Pedido,
        Pedido => Faturamento,
        PreVenda => Faturamento,
        OrdemServico => Faturamento,
        _ => null,
    };
}

/// <summary>Status do ciclo de entrega — mesmas chaves do desktop (ENTREGA_*).</summary>
public static class EntregaStatus
{
    public const string Pendente = "PENDENTE";
    public const string Separado = "SEPARADO";
    public const string EmRota = "EM_ROTA";
    public const string Entregue = "ENTREGUE";
    public static readonly string[] Todos = { Pendente, Separado, EmRota, Entregue };

    /// <summary>
    /// Null, empty or unrecognised statuses show as "—", and both Proximo and Anterior return null
    /// for them.
    /// </summary>
    public static string Rotulo(string? s) => s switch { Pendente => "Pendente", Separado => "Separado", EmRota => "Em rota", Entregue => "Entregue", _ => "—" };
    /// <summary>Próximo status no ciclo (null se já entregue).</summary>
    public static string? Proximo(string? s) => s switch { Pendente => Separado, Separado => EmRota, EmRota => Entregue, _ => null };
    /// <summary>Desfaz um passo (null se pendente, nada a desfazer).</summary>
    public static string? Anterior(string? s) => s switch { Entregue => EmRota, EmRota => Separado, Separado => Pendente, _ => null };
}

/// <summary>Crediário (orçamento/venda) — cabeçalho. Espelho do desktop <c>Classes.Venda</c>.</summary>
public sealed class Venda
{
    public int Id { get; set; }
    public int Numero { get; set; }
    /// <summary>
    /// A new Venda starts as an orçamento, the start of the chain that TipoVenda.Proximo walks.
    /// </summary>
    public string Tipo { get; set; } = TipoVenda.Orcamento;
    public string Data { get; set; } = "";
    public int ClienteId { get; set; }
    public string ClienteNome { get; set; } = "";
    public string ClienteDoc { get; set; } = ""; // CPF/CNPJ, só dígitos
    public int VendedorId { get; set; }
    public string VendedorNome { get; set; } = "";
    public int OrigemId { get; set; }           // Ref_Id de quem gerou (orçamento→pedido→fatura)
    public string OrigemTipo { get; set; } = ""; // crediario.tipo de quem gerou
    public int Estacao { get; set; }
    public decimal ValorProdutos { get; set; }
    public decimal DescontoValor { get; set; }   // desconto em R$ (espelho do Desconto_Valor do desktop)
    public decimal Frete { get; set; }
    public decimal Outros { get; set; }
    public decimal ValorTotal { get; set; }
    public string CondicaoPagamento { get; set; } = "";
    /// <summary>Forma de pagamento em texto livre (a condição digitada na venda).</summary>
    public string FormaPagamento => CondicaoPagamento;
    public string Observacoes { get; set; } = "";
    public string Status { get; set; } = "ABERTO";
    public string Usuario { get; set; } = "";
    public int DepositoId { get; set; }
    public bool Efetivado { get; set; }
    public string CriadoEm { get; set; } = "";

    // ---- Dados da nota de serviço (espelho do desktop) ----
    /// <summary>Natureza da operação (campo "Natureza" do cabeçalho).</summary>
    public string NaturezaOperacao { get; set; } = "VENDA DE MERCADORIA";

    // ---- Responsável técnico / OS (espelham OSTecnico, OSTecnicoCpf, OSObjeto, OSTipoAtendimento,
    //      OSStatus, OSPrevisaoConclusao, OSGarantiaAte, OSProblema do desktop) ----
    public string OsTecnico { get; set; } = "";
    public string OsTecnicoCpf { get; set; } = "";
    public string OsObjeto { get; set; } = "";
    public string OsTipoAtendimento { get; set; } = "";
    public string OsStatus { get; set; } = "Em Aberto";
    public string OsPrevisaoConclusao { get; set; } = "";
    public string OsGarantiaAte { get; set; } = "";
    public string OsProblema { get; set; } = "";

    // ---- Dados de preenchimento da NF-e (espelho do desktop) ----
    /// <summary>Finalidade da NF-e: 1-normal, 2-complementar, 3-ajuste, 4-devolução.</summary>
    public int Finalidade { get; set; } = 1;
    /// <summary>Indicador de presença do comprador: 0-N/D, 1-presencial, 2-internet, …</summary>
    public int IndicadorPresenca { get; set; } = 1;
    /// <summary>Consumidor final (único destinatário) — S/N no desktop, default "S".</summary>
    public bool ConsumidorFinal { get; set; } = true;

    // ---- Transporte (espelha ModalidadeFrete/Transportadora_Nome/Placa/UF_Placa/ANTT/
    //      Quant_Volumes/Especie_Volumes/Marca_Volumes do desktop — entram no bloco <transp> da NF-e) ----
    /// <summary>Modalidade de frete. 0-Emitente, 1-Destinatário, 9-Sem ocorrência (o desktop usa 9 no insert do crediário).</summary>
    public int ModalidadeFrete { get; set; } = 9;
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

    // ---- Entrega (preenchido no faturamento — espelho dos campos Entrega_*/Status_Entrega do desktop) ----
    public bool Entrega { get; set; }
    public int EnderecoEntregaId { get; set; }
    public decimal TaxaEntrega { get; set; }
    public int EntregadorId { get; set; }
    public string EntregadorNome { get; set; } = "";
    public string EntregueEm { get; set; } = "";
    public string EntregaNome { get; set; } = "";
    public string EntregaTelefone { get; set; } = "";
    public string EntregaDescricao { get; set; } = "";
    public string EntregaCep { get; set; } = "";
    public string EntregaLogradouro { get; set; } = "";
    public string EntregaNumero { get; set; } = "";
    public string EntregaComplemento { get; set; } = "";
    public string EntregaBairro { get; set; } = "";
    public string EntregaMunicipio { get; set; } = "";
    public string EntregaUf { get; set; } = "";
    public string DataEntregaPrevista { get; set; } = "";
    /// <summary>
    /// Starts empty rather than EntregaStatus.Pendente, so EntregaStatus.Proximo returns null until
    /// a status is set.
    /// </summary>
    public string StatusEntrega { get; set; } = "";

    /// <summary>Endereço de entrega resumido numa linha (logradouro, número — complemento  bairro · município/UF).</summary>
    public string EntregaResumo()
    {
        // Each part is added only when it is not blank. For example, "Rua A", "10", no
        // complemento, "Centro", "Campinas" and "SP" give "Rua A, 10  Centro · Campinas/SP". A
        // blank logradouro with a number still yields ", 10".
        var rua = EntregaLogradouro
            + (string.IsNullOrWhiteSpace(EntregaNumero) ? "" : ", " + EntregaNumero)
            + (string.IsNullOrWhiteSpace(EntregaComplemento) ? "" : " — " + EntregaComplemento);
        var cidade = string.Join("/", new[] { EntregaMunicipio, EntregaUf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var local = string.Join(" · ", new[] { EntregaBairro, cidade }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // rua is never null but may be blank. The Trim check drops it, so the result never starts
        // with the two-space separator.
        return string.Join("  ", new[] { rua, local }.Where(s => s.Trim().Length > 0));
    }

    /// <summary>Recalcula os totais a partir das linhas de itens.</summary>
    public void Recalcular(IEnumerable<VendaItem> itens)
    {
        // This sums each line's stored ValorTotal, so VendaItem.Recalcular must already have run
        // on every line. For example, products 100, desconto 10, frete 5, outros 2 and taxa 3 give
        // 100.
        ValorProdutos = itens.Sum(i => i.ValorTotal);
        ValorTotal = ValorProdutos - DescontoValor + Frete + Outros + TaxaEntrega;
        // A discount larger than the rest clamps the total to zero, while ValorProdutos keeps the
        // unclamped sum.
        if (ValorTotal < 0) ValorTotal = 0;
    }
}

/// <summary>Linha de produto/serviço do crediário.</summary>
public sealed class VendaItem
{
    public int Id { get; set; }
    public int VendaId { get; set; }
    public int Ordem { get; set; }
    public int RefId { get; set; }
    public string TipoItem { get; set; } = "P";   // "P" produto, "S" serviço
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "UN";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal DescontoPct { get; set; }
    public decimal ValorTotal { get; set; }
    public string Cfop { get; set; } = "";
    public string Cst { get; set; } = "";

    // ---- Grade (variação) + promoção de atacado (espelho do desktop) ----
    public int VariacaoId { get; set; }
    public string VariacaoDescricao { get; set; } = "";
    /// <summary>Rótulo da promoção de atacado aplicada nesta linha ("" se nenhuma).</summary>
    public string Promocao { get; set; } = "";
    public decimal DescontoPromocao { get; set; }   // R$ descontado pela regra de quantidade
    public decimal QtdPromocao { get; set; }        // quantas unidades pelo preço promocional

    public void Recalcular()
    {
        // DescontoPct is a percentage, not a fraction: 3 × 10.00 at 10 gives 30 − 3 = 27. A value
        // above 100 clamps the line to zero. DescontoPromocao and QtdPromocao are not applied
        // here.
        var bruto = Quantidade * ValorUnitario;
        ValorTotal = bruto - bruto * (DescontoPct / 100m);
        if (ValorTotal < 0) ValorTotal = 0;
    }
}

/// <summary>Linha de pagamento (parcela) do crediário. <c>Meio</c> bate com <c>meio_pagamento.descricao</c>.</summary>
public sealed class VendaPagamento
{
    public int Id { get; set; }
    public int VendaId { get; set; }
    public int Ordem { get; set; }
    /// <summary>
    /// The default "Dinheiro" maps to tPag "01" in MeioPagamentoNfe.Codigo, and so does any label
    /// Codigo doesn't recognise.
    /// </summary>
    public string Meio { get; set; } = "Dinheiro";
    /// <summary>
    /// Read-only alias of Meio.
    /// </summary>
    public string Modalidade => Meio;
    public decimal Valor { get; set; }
    public string Vencimento { get; set; } = "";
    public string Operadora { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so a line without installments still counts one parcel.
    /// </summary>
    public int Parcelas { get; set; } = 1;
    public string Nsu { get; set; } = "";
    public string Autorizacao { get; set; } = "";
    public string Bandeira { get; set; } = "";
}

/// <summary>Página de crediários — os itens da página e o total (para a paginação).</summary>
public sealed record PaginaVendas(IReadOnlyList<Venda> Itens, int Total);

/// <summary>Foto da venda — imagem em bytes (espelho do desktop VendaFoto).</summary>
public sealed class VendaFoto
{
    public int Id { get; set; }
    public int VendaId { get; set; }
    public string Nome { get; set; } = "";  // arquivo/descrição
    /// <summary>
    /// Nullable, so callers must check it before reading the bytes.
    /// </summary>
    public byte[]? Imagem { get; set; }
    public string CriadoEm { get; set; } = "";
}
