using Unimake.Business.DFe.Servicos;

namespace QuaviVex.Core.Fiscal;

/// <summary>Parâmetros fiscais da empresa.</summary>
public sealed class ConfiguracaoEmpresa
{
    public UFBrasil Uf { get; set; } = UFBrasil.PA;
    public TipoAmbiente Ambiente { get; set; } = TipoAmbiente.Homologacao;
    public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;
    public int Serie { get; set; } = 1;

    // Certificado A1 — por arquivo (CertificadoArquivo preenchido) ou pelo
    // número de série / thumbprint.
    public string? CertificadoArquivo { get; set; }
    public string? CertificadoSenha { get; set; }
    public string? CertificadoSerialOuThumbprint { get; set; }

    // CSC da NFC-e
    public string? Csc { get; set; }
    public int CscId { get; set; }

    /// <summary>
    /// A path of only spaces counts as no file, so the serial number or thumbprint is used instead.
    /// </summary>
    public bool UsaCertificadoArquivo => !string.IsNullOrWhiteSpace(CertificadoArquivo);
}
