namespace QuaviVex.Core.Models;

/// <summary>Linha de pagamento ↔ código da NF-e e NFC-e. Espelho de <c>Forma_pagto.tPag</c>.</summary>
public static class MeioPagamentoNfe
{
    /// <summary>Todos os meios (mesma ordem do desktop PAG_MEIOS).</summary>
    public static readonly string[] Rotulos =
    {
        "Dinheiro", "PIX", "Cartão Crédito", "Cartão Débito", "Boleto",
        "Transferência", "Cheque", "Crédito Loja", "Sem Pagamento",
    };

    /// <summary>Código tPag da SEFAZ para o rótulo do meio de pagamento (fallback 01 = Dinheiro).</summary>
    public static string Codigo(string rotulo) => (rotulo ?? "").Trim().ToLowerInvariant() switch
    {
        "pix" => "17",
        "cartão crédito" or "cartao credito" or "crédito" or "credito" => "03",
        "cartão débito" or "cartao debito" or "débito" or "debito" => "04",
        "boleto" => "15",
        "ted" or "transferência" or "transferencia" => "18",
        "cheque" => "02",
        "crédito loja" or "credito loja" or "vale" => "05",
        "sem pagamento" => "90",
        _ => "01",
    };
}

/// <summary>Vendedor — espelho de <c>clientes_fornecedores</c> com <c>Classe='V'</c>.</summary>
public sealed class Vendedor
{
    public int Id { get; set; }
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Apelido { get; set; } = "";
    public string Contato { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Celular { get; set; } = "";
    public string Email { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    /// <summary>
    /// The municipality code is held as text apart from the Municipio name, and nothing here keeps
    /// the two consistent.
    /// </summary>
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string FotoPath { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a Vendedor built in code counts as active until this is set otherwise.
    /// </summary>
    public bool Ativo { get; set; } = true;
    public decimal Comissao { get; set; }      // percentual de comissão (Comissao_Vendedor)
    public decimal MetaVenda { get; set; }     // meta de venda em R$
    /// <summary>
    /// DataAdmissao and CriadoEm are kept as text, like the dates in Venda, so no parsing or
    /// validation happens in this model.
    /// </summary>
    public string DataAdmissao { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

/// <summary>Página de vendedores — os itens da página e o total (para a paginação).</summary>
public sealed record PaginaVendedores(IReadOnlyList<Vendedor> Itens, int Total);
