namespace QuaviVex.Core.Models;

/// <summary>
/// Parâmetros gerais do sistema (Parâmetros no Repique). Tributos ficam em <c>ConfiguracaoFiscal</c>.
/// </summary>
public sealed class ConfiguracaoGeral
{
    public int Id { get; set; } = 1;

    // Padrões de produto em novas vendas
    public string ProdutoCfopPadrao { get; set; } = "5102";
    public string ProdutoUnidadePadrao { get; set; } = "UN";
    public string ProdutoCstIbsPadrao { get; set; } = "000";
    public string ProdutoClassTribPadrao { get; set; } = "000001";

    // Serviços padrão
    public decimal ServicoAliquotaIssPadrao { get; set; }
    public string ServicoLc116Padrao { get; set; } = "";
    public string ServicoCodTribMunPadrao { get; set; } = "";

    // Comportamento
    public int DiasVencimentoPadrao { get; set; } = 30;
    public bool NfseAutoFaturamento { get; set; }
    /// <summary>Dias de validade da proposta/orçamento (Repique — Parâmetros "Dias para validade do
    /// orçamento"); 0 = sem prazo.</summary>
    public int OrcamentoValidadeDias { get; set; } = 15;
    public string MensagemRodape { get; set; } = "";
    public bool ConfirmarSaida { get; set; } = true;

    /// <summary>Mora e multa no recebimento de um título VENCIDO (Repique — Parâmetros do Financeiro),
    /// em % do valor em aberto.</summary>
    public decimal JurosMoraMensal { get; set; }
    public decimal MultaAtraso { get; set; }

    /// <summary>
    /// Parâmetro da produção (Chão de Fábrica): exige colaborador do setor Produção nas O.P.
    /// </summary>
    public bool ExigirColaboradorProducao { get; set; }
}
