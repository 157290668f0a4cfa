namespace QuaviVex.Core.Models;

/// <summary>
/// Conta a pagar recorrente (aluguel, internet, energia, mensalidade…). Não é título: o título só
/// nasce quando o vencimento efetivo entra na agenda.
/// </summary>
public sealed class ContaRecorrente
{
    public int Id { get; set; }
    public string Descricao { get; set; } = "";
    public string PessoaNome { get; set; } = "";   // texto livre denormalizado
    public string Categoria { get; set; } = "";    // texto livre
    public decimal Valor { get; set; }
    public string Periodicidade { get; set; } = "MENSAL"; // SEMANAL | QUINZENAL | MENSAL | BIMESTRAL | TRIMESTRAL | SEMESTRAL | ANUAL
    public int DiaVencimento { get; set; } = 1;    // 1-31
    /// <summary>
    /// For example, with AntecedenciaDias 5 and a due day of 10, the título is meant to be created
    /// from day 5. Both dates are dd/MM/yyyy text and must be parsed before comparing.
    /// </summary>
    public string ProximoVencimento { get; set; } = ""; // dd/MM/yyyy — quando o próximo título nasce
    public string DataFim { get; set; } = "";      // dd/MM/yyyy, vazio = sem fim (até cancelar)
    public int AntecedenciaDias { get; set; }      // dias antes do vencimento em que o título nasce
    public bool Ativo { get; set; } = true;
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}
