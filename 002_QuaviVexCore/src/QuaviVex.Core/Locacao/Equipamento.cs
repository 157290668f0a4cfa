namespace QuaviVex.Core.Locacao;

/// <summary>Item do cadastro de equipamentos.</summary>
public sealed class Equipamento
{
    /// <summary>
    /// Disponivel is not clamped. With 3 in stock and 5 rented out it is -2.
    /// </summary>
    public int Id { get; set; }
    public string Descricao { get; set; } = "";
    /// <summary>
    /// Defaults to DIÁRIA, while a contract item defaults to MÊS.
    /// </summary>
    public string Unidade { get; set; } = "DIÁRIA";
    public double ValorUnitario { get; set; }
    public string Marca { get; set; } = "";
    public string Identificacao { get; set; } = "";
    public string Observacao { get; set; } = "";
    /// <summary>Quantidade total que a empresa possui deste equipamento/item.</summary>
    public double QuantidadeEstoque { get; set; } = 1;
    public string CriadoEm { get; set; } = "";

    /// <summary>
    /// Quantidade deste equipamento/item atualmente em contratos ativos e ainda não devolvida.
    /// Preenchida pelo repositório, não vai para o banco.
    /// </summary>
    public double Locado { get; set; }

    /// <summary>Quantidade ainda disponível para locação: estoque menos o que está locado.</summary>
    public double Disponivel => QuantidadeEstoque - Locado;

    public string ValorFormatado => Formatadores.MoedaRs(ValorUnitario);

    /// <summary>Estoque sem casas decimais supérfluas: 2 em vez de 2,00; até duas casas quando houver fração.</summary>
    public string EstoqueFormatado => QuantidadeEstoque.ToString("0.##");

    /// <summary>Quantidade disponível para locação, mesmo formato do estoque.</summary>
    public string DisponivelFormatado => Disponivel.ToString("0.##");

    /// <summary>Descrição acrescida da identificação quando existe, usada ao carregar no contrato.</summary>
    public string Resumo
    {
        get
        {
            // Example: "Betoneira" with identification "B-02" gives "Betoneira (B-02)".
            if (!string.IsNullOrWhiteSpace(Identificacao))
                return Descricao + " (" + Identificacao + ")";
            return Descricao;
        }
    }
}
