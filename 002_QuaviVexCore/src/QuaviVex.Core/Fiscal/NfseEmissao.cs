/*
 * Holds the data of one NFS-e emission: the tomador, and the DPS fields that are filled by the
 * caller before emitting. The base, ISS and net values are not stored; they are computed from the
 * current fields each time they are read, so changing a deduction, discount, rate or IssRetido
 * changes them at once.
 */
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL;

namespace QuaviVex.Core.Fiscal;

/// <summary>Dados do tomador (destinatário) de uma NFS-e.</summary>
public sealed class NfseTomador
{
    public string TipoPessoa { get; set; } = "J";          // F ou J
    public string CpfCnpj { get; set; } = "";
    public string InscricaoMunicipal { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";          // IBGE 7 dígitos
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
}

/// <summary>Itens da DPS (Declaração de Prestação de Serviço → gera a NFS-e no padrão nacional).</summary>
public sealed class NfseEmissao
{
    public int NumeroDps { get; set; }            // nDPS
    public string Serie { get; set; } = "1";      // serie
    public DateTime DataEmissao { get; set; } = DateTime.Now;   // dhEmi
    public DateTime Competencia { get; set; } = DateTime.Today; // dCompet
    /// <summary>
    /// Stays null when there is no identified client, which is the case for a final consumer.
    /// </summary>
    public NfseTomador Tomador { get; set; }
    public int CodMunicipioPrestacao { get; set; }   // local da prestação (IBGE)
    public string CodTribNacional { get; set; } = ""; // cTribNac (6 dígitos, LC 116)
    public string CodTribMunicipal { get; set; } = "";

    public string Discriminacao { get; set; } = "";
    public double ValorServico { get; set; }          // vServ
    public double ValorDeducoes { get; set; }
    public double DescontoIncondicionado { get; set; }
    public double DescontoCondicionado { get; set; }
    public double Aliquota { get; set; }              // pAliq
    public bool IssRetido { get; set; }
    public int Exigibilidade { get; set; } = 1;        // 1=exigível
    public string NumeroProcesso { get; set; } = "";

    public bool AplicarIbsCbs { get; set; }
    public string CstIbsCbs { get; set; } = "000";
    public string ClassTribIbsCbs { get; set; } = "000001";
    public string CIndOp { get; set; } = "100301";
    public bool ConsumidorFinal { get; set; }

    /// <summary>
    /// The base is clamped at zero, e.g. a service value of 1000 with 100 of deductions and 50 of
    /// unconditional discount gives 850.
    /// </summary>
    public double BaseCalculo => Math.Max(0, ValorServico - ValorDeducoes - DescontoIncondicionado);
    /// <summary>
    /// The rate is a percentage rounded to cents with Math.Round's default midpoint-to-even rule,
    /// e.g. 850 × 5 / 100 = 42.50.
    /// </summary>
    public double ValorIss => Math.Round(BaseCalculo * Aliquota / 100.0, 2);
    /// <summary>
    /// The conditional discount lowers only the net value, and retained ISS is subtracted from it,
    /// e.g. 1000 − 100 − 50 − 20 − 42.50 = 787.50.
    /// </summary>
    public double ValorLiquido => Math.Max(0, ValorServico - ValorDeducoes - DescontoIncondicionado
                                              - DescontoCondicionado - (IssRetido ? ValorIss : 0));
}
