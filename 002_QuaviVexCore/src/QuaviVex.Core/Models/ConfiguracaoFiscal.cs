using Unimake.Business.DFe.Servicos;
using QuaviVex.Core.Fiscal;

namespace QuaviVex.Core.Models;

/// <summary>
/// Fiscal settings. Only Ambiente 1 means production; every other value, including the default 2,
/// is treated as homologation.
/// </summary>
public sealed class ConfiguracaoFiscal
{
    /// <summary>
    /// Token and id are picked by the same Ambiente test, so a production token is never paired
    /// with a homologation id.
    /// </summary>
    public string CscAtivo => Ambiente == 1 ? CscTokenProd : CscToken;
    public int CscIdAtivo => Ambiente == 1 ? CscIdProd : CscId;
    public int Id { get; set; } = 1;
    public int Ambiente { get; set; } = 2;
    public int Serie { get; set; } = 1;

    public string CertificadoTipo { get; set; } = "A1";
    public string CertificadoArquivo { get; set; } = "";
    public string CertificadoSenha { get; set; } = "";
    public string CertificadoConteudo { get; set; } = "";
    public string CertificadoSerial { get; set; } = "";

    public int ProximoNumero { get; set; } = 1;

    // NFC-e
    public int SerieNfce { get; set; } = 1;
    public int ProximoNumeroNfce { get; set; } = 1;
    public string CscToken { get; set; } = "";
    public string CscTokenProd { get; set; } = "";
    public int CscId { get; set; }
    public int CscIdProd { get; set; }
    // Impressão do cupom (papel/modelo A4) — só visual, não afeta o XML/chave (CSC/QR)
    public bool CupomPapelA4 { get; set; }
    public bool CupomImprimirAuto { get; set; }
    public bool CupomImprimirLogo { get; set; }
    public string CupomImpressora { get; set; } = "";   // nome da impressora; vazio = padrão do Windows
    public int CupomLarguraMm { get; set; } = 80;
    /// <summary>Partes do cabeçalho ocultáveis por parâmetro — "razao,cnpj,endereco,telefone,email".
    /// Quando o cupom é fiscal, as partes de <see cref="PartesObrigatoriasNfce"/> são sempre exibidas.</summary>
    public string CupomOcultarCabecalho { get; set; } = "";
    public static readonly string[] PartesObrigatoriasNfce = new[] { "razao", "cnpj", "endereco" };

    /// <summary>Sempre mostra partes obrigatórias da NFC-e, independente do parâmetro de ocultação.
    /// <paramref name="fiscal"/> é verdadeiro quando o cupom foi emitido como NFC-e — só aí razão
    /// social/CNPJ/endereço são obrigatórios; para o cupom não fiscal vale o parâmetro de ocultação.</summary>
    public bool CupomMostra(string parte, bool fiscal) =>
        (fiscal && PartesObrigatoriasNfce.Contains(parte)) ||
        !CupomOcultarCabecalho.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(parte, StringComparer.OrdinalIgnoreCase);

    public bool PedidoMovimentaEstoqueFinanceiro { get; set; }

    // Reforma Tributária (IBS/CBS)
    public bool ReformaTributaria { get; set; } = true;
    public decimal AliqIbsUf { get; set; } = 0.1m;
    public decimal AliqCbs { get; set; } = 0.9m;
    public decimal AliqIbsMun { get; set; }

    // Responsável técnico — grupo gRespTec do XML da NF-e/NFC-e.
    public string RespTecCnpj { get; set; } = "";
    public string RespTecContato { get; set; } = "Exemplo Sistemas";
    public string RespTecEmail { get; set; } = "contato@exemplosistemas.example";
    public string RespTecFone { get; set; } = "11900000000";

    public bool Producao => Ambiente == 1;

    public ConfiguracaoEmpresa ParaMotor(string ufEmitente, bool forcarProducao = false)
    {
        // An empty or unknown UF falls back to PA instead of failing. forcarProducao overrides
        // Ambiente. Serie here is the NF-e series, not SerieNfce.
        var motor = new ConfiguracaoEmpresa
        {
            Uf = Enum.TryParse((ufEmitente ?? "").Trim().ToUpperInvariant(), out UFBrasil u) ? u : UFBrasil.PA,
            Ambiente = forcarProducao || Ambiente == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao,
            TipoEmissao = TipoEmissao.Normal,
            Serie = Serie,
            // token e CSCid do MESMO ambiente (ver CscAtivo)
            Csc = CscAtivo,
            CscId = CscIdAtivo,
        };
        // e-CNPJ A3: sem arquivo/senha — o certificado é localizado pelo serial/thumbprint informado.
        if (string.Equals(CertificadoTipo, "A3", StringComparison.OrdinalIgnoreCase))
            motor.CertificadoSerialOuThumbprint = CertificadoSerial;
        else
        {
            motor.CertificadoArquivo = CertificadoArquivoUsavel();
            motor.CertificadoSenha = CertificadoSenha;
        }
        return motor;
    }

    /// <summary>
    /// Uses the configured file when it exists. Otherwise it decodes the base64 content into a
    /// fixed temp file, which is overwritten on every call. If decoding or writing throws, it
    /// returns the configured path as given, which may not exist.
    /// </summary>
    public string CertificadoArquivoUsavel()
    {
        if (!string.IsNullOrWhiteSpace(CertificadoArquivo) && File.Exists(CertificadoArquivo))
            return CertificadoArquivo;

        if (!string.IsNullOrWhiteSpace(CertificadoConteudo))
        {
            try
            {
                var bytes = Convert.FromBase64String(CertificadoConteudo);
                var temp = Path.Combine(Path.GetTempPath(), "erp_cert_a1.pfx");
                File.WriteAllBytes(temp, bytes);
                return temp;
            }
            catch
            {
            }
        }

        return CertificadoArquivo;
    }
}
