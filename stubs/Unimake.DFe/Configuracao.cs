// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): configuração dos serviços.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Unimake.Business.DFe.Servicos;

/// <summary>Configuração de um serviço: documento, ambiente, UF, certificado, CSC e tempo limite.</summary>
public class Configuracao
{
    public TipoDFe TipoDFe { get; set; }
    public TipoAmbiente TipoAmbiente { get; set; } = TipoAmbiente.Homologacao;
    public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;
    public int CodigoUF { get; set; }
    public int CodigoMunicipio { get; set; }
    public PadraoNFSe PadraoNFSe { get; set; }
    public string SchemaVersao { get; set; } = "";
    public string CSC { get; set; } = "";
    public int CSCIDToken { get; set; }
    public string CertificadoArquivo { get; set; } = "";
    public string CertificadoSenha { get; set; } = "";
    public string CertificadoSerialNumberOrThumbPrint { get; set; } = "";
    public int TimeOutWebServiceConnect { get; set; } = 60000;
    public bool PrepararConexaoTLSAntesDoEnvio { get; set; }

    private X509Certificate2? _certificado;

    /// <summary>Carrega o certificado A1 (arquivo .pfx + senha) ou o instalado (A3) pelo serial/thumbprint.</summary>
    internal X509Certificate2 Certificado()
    {
        if (_certificado is not null) return _certificado;
        if (!string.IsNullOrWhiteSpace(CertificadoArquivo))
        {
            if (!File.Exists(CertificadoArquivo))
                throw new CertificadoDigitalException($"Arquivo do certificado digital não encontrado: {CertificadoArquivo}");
            try
            {
                _certificado = new X509Certificate2(File.ReadAllBytes(CertificadoArquivo), CertificadoSenha ?? "", X509KeyStorageFlags.Exportable);
            }
            catch (CryptographicException ex)
            {
                throw new CertificadoDigitalException(
                    $"Não foi possível abrir o certificado digital A1 ({Path.GetFileName(CertificadoArquivo)}): senha incorreta ou arquivo .pfx inválido.", ex);
            }
        }
        else if (!string.IsNullOrWhiteSpace(CertificadoSerialNumberOrThumbPrint))
        {
            var alvo = new string(CertificadoSerialNumberOrThumbPrint.Where(char.IsLetterOrDigit).ToArray());
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            _certificado = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c =>
                string.Equals(c.SerialNumber, alvo, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Thumbprint, alvo, StringComparison.OrdinalIgnoreCase))
                ?? throw new CertificadoDigitalException($"Certificado digital {CertificadoSerialNumberOrThumbPrint} não está instalado no repositório do usuário.");
        }
        else throw new CertificadoDigitalException("Nenhum certificado digital informado na configuração.");

        if (!_certificado.HasPrivateKey)
            throw new CertificadoDigitalException("O certificado digital não tem a chave privada: não é possível assinar.");
        if (_certificado.NotAfter < DateTime.Now)
            throw new CertificadoDigitalException($"O certificado digital venceu em {_certificado.NotAfter:dd/MM/yyyy}.");
        return _certificado;
    }
}

/// <summary>Falha ao carregar o certificado digital (arquivo ausente, senha errada, vencido...).</summary>
internal sealed class CertificadoDigitalException : Exception
{
    public CertificadoDigitalException(string mensagem, Exception? interna = null) : base(mensagem, interna) { }
}
