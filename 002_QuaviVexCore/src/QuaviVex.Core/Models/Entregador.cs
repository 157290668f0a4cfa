namespace QuaviVex.Core.Models;

public sealed class Entregador
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Veiculo { get; set; } = "";
    public string Placa { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public string CriadoEm { get; set; } = "";
    public bool Padrao { get; set; }           // entregador padrão pré-selecionado na venda
    /// <summary>
    /// Any value other than "FIXO" is summarized as a percentage, and a ValorComissao of zero or
    /// less shows a dash whatever the type.
    /// </summary>
    public string TipoComissao { get; set; } = "PERCENT"; // PERCENT (% da taxa) ou FIXO (R$ por entrega)
    public decimal ValorComissao { get; set; } // valor paramétrico

    /// <summary>Resumo humano da comissão, ex.: "5,00% da taxa" ou "R$ 10,00 por entrega".</summary>
    public string ResumoComissao() => ValorComissao <= 0 ? "—"
        : TipoComissao == "FIXO" ? $"R$ {ValorComissao:N2} por entrega"
        : $"{ValorComissao:N2}% da taxa";
}
