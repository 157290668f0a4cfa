using QuaviVex.Core.Data;
using Unimake.Business.DFe.Servicos;

namespace QuaviVex.Core.Fiscal;

/// <summary>Constrói o objeto <see cref="Configuracao"/> do Unimake a partir do perfil de emissão salvo localmente.</summary>
public static class UnimakeConfig
{
    public static Configuracao Montar(ConfiguracaoEmpresa cfg, TipoDFe tipo = TipoDFe.NFe)
    {
        var config = new Configuracao
        {
            TipoDFe = tipo,
            TipoAmbiente = cfg.Ambiente,
            TipoEmissao = cfg.TipoEmissao,
            CodigoUF = (int)cfg.Uf
        };

        // NFC-e: CSC (token + ID) para o QR Code de consulta no DANFCE.
        if (tipo == TipoDFe.NFCe && !string.IsNullOrWhiteSpace(cfg.Csc))
        {
            // Without a non-blank CSC these fields stay unset, and for other document types they
            // are never set.
            config.CSC = cfg.Csc;
            config.CSCIDToken = cfg.CscId;
        }

        // This throws when no certificate is configured, so a config without a certificate is
        // never returned.
        AplicarCertificado(config, cfg);
        return config;
    }

    /// <summary>Configuração para NFS-e padrão nacional — os endpoints são fixos no código do Unimake (ambiente Nacional).</summary>
    public static Configuracao MontarNfse(ConfiguracaoEmpresa cfg)
    {
        // Unlike Montar, this sets no UF or emission type and takes only the environment from the
        // profile.
        var config = new Configuracao
        {
            TipoDFe = TipoDFe.NFSe,
            PadraoNFSe = PadraoNFSe.PADRAONACIONAL,
            TipoAmbiente = cfg.Ambiente,
            CodigoMunicipio = 1001058,
            SchemaVersao = "1.01"
        };
        AplicarCertificado(config, cfg);
        return config;
    }

    private static void AplicarCertificado(Configuracao config, ConfiguracaoEmpresa cfg)
    {
        // A certificate file takes precedence, and a serial or thumbprint is used only when the
        // file flag is off. A null password is sent as empty.
        if (cfg.UsaCertificadoArquivo)
        {
            config.CertificadoArquivo = cfg.CertificadoArquivo;
            config.CertificadoSenha = cfg.CertificadoSenha ?? "";
        }
        else if (!string.IsNullOrWhiteSpace(cfg.CertificadoSerialOuThumbprint))
        {
            config.CertificadoSerialNumberOrThumbPrint = cfg.CertificadoSerialOuThumbprint;
        }
        else
        {
            throw new InvalidOperationException(
                "Nenhum certificado digital configurado. Informe um arquivo A1 (.pfx) e senha, " +
                "ou o número de série/thumbprint de um certificado instalado (A3).");
        }
    }
}
