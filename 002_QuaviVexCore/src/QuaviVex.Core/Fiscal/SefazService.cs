/*
 * Wraps two kinds of SEFAZ work: queries made through the Unimake library, and reading the digital
 * certificate from the Windows store. The instance methods use the company configuration passed to
 * the constructor and build a fresh Unimake configuration for each call, so no other state is
 * shared between calls. The certificate methods are static and need no instance, so they can run
 * before the company is fully set up.
 */
using System.Security.Cryptography.X509Certificates;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Xml.NFe;

namespace QuaviVex.Core.Fiscal;

/// <summary>Resultado do status do serviço SEFAZ.</summary>
public sealed record StatusServicoResultado(bool Online, int CStat, string Motivo, string VersaoAplicacao, string TempoMedio, DateTime? DataHoraRecebimento);

public sealed class SefazService
{
    private readonly ConfiguracaoEmpresa _cfg;
    public SefazService(ConfiguracaoEmpresa cfg) { _cfg = cfg; }

    /// <summary>Consulta o status do serviço da SEFAZ para a UF/ambiente configurados.</summary>
    public StatusServicoResultado ConsultarStatus()
    {
        var status = new ConsStatServ { Versao = "4.00", TpAmb = _cfg.Ambiente, CUF = _cfg.Uf, XServ = "STATUS" };
        var config = UnimakeConfig.Montar(_cfg, TipoDFe.NFe);

        var bus = new Unimake.Business.DFe.Servicos.NFe.StatusServico(status, config);
        bus.Executar();
        var r = bus.Result;
        // Online is true only when cStat is 107. Any other code still comes back in CStat and
        // Motivo, so the screen can show the SEFAZ reply.
        return new StatusServicoResultado(
            Online: r.CStat == 107,
            CStat: r.CStat,
            Motivo: r.XMotivo ?? "",
            VersaoAplicacao: r.VerAplic ?? "",
            TempoMedio: r.TMed.ToString(),
            DataHoraRecebimento: r.DhRecbto.DateTime);
    }

    /// <summary>
    /// Consulta a situação de uma NF-e/NFC-e na SEFAZ pela chave de 44 dígitos (aba
    /// Situação). Devolve (cStat, xMotivo, protocolo, chave). O cStat da resposta = o
    /// status do cupom.
    /// </summary>
    public (int cStat, string motivo, string protocolo, string chave) ConsultarSituacao(string chave)
    {
        // Non-digits are dropped, but the length is not checked, so a short or partial key is
        // still sent to the query.
        var ch = new string((chave ?? "").Where(char.IsDigit).ToArray()); // 44 dígitos
        // Zero-based index 20 holds digits 21-22, the model. For example, a key with "65" there
        // selects NFC-e. A key with fewer than 22 digits falls back to "55" (NF-e).
        var modelo = ch.Length >= 22 ? ch.Substring(20, 2) : "55";           // pos. 21-22 = modelo
        var tp = modelo == "65" ? TipoDFe.NFCe : TipoDFe.NFe;
        var config = UnimakeConfig.Montar(_cfg, tp);
        var cons = new Unimake.Business.DFe.Servicos.NFe.ConsultaProtocolo(ch, _cfg.Ambiente, config);
        cons.Executar();
        var r = cons.Result;
        var protNFe = r.ProtNFe?.InfProt;
        // The protocol's values win over the envelope's. When no protocol came back, the outer
        // cStat and motive are used and the returned key is the cleaned input.
        var cstat = protNFe?.CStat ?? r.CStat;   // autorizada = 100 (quando respondeu o protocolo)
        var xmotivo = protNFe?.XMotivo ?? r.XMotivo ?? "";
        return (cstat, xmotivo, protNFe?.NProt ?? "", protNFe?.ChNFe ?? ch);
    }

    /// <summary>Lista certificados instalados no repositório de certificados do Windows.</summary>
    public static IReadOnlyList<(string Nome, string Serial, string Thumbprint, DateTime Validade)> ListarCertificadosInstalados()
    {
        var resultado = new List<(string, string, string, DateTime)>();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        foreach (var cert in store.Certificates)
        {
            // Passing false reads the subject's name, not the issuer's.
            resultado.Add((cert.GetNameInfo(X509NameType.SimpleName, false), cert.SerialNumber, cert.Thumbprint, cert.NotAfter));
        }
        return resultado;
    }

    /// <summary>Valida o certificado configurado (arquivo .pfx ou A3) e retorna sua validade e nome.</summary>
    public static (bool Ok, DateTime Validade, string Titular, string Erro) ValidadeCertificado(Models.ConfiguracaoFiscal cfg)
    {
        try
        {
            X509Certificate2? cert = null;
            // Any type other than "A1" (case-insensitive), including null or empty, follows the A3
            // path below.
            if (string.Equals(cfg.CertificadoTipo, "A1", StringComparison.OrdinalIgnoreCase))
            {
                var arq = cfg.CertificadoArquivoUsavel();
                if (string.IsNullOrWhiteSpace(arq) || !File.Exists(arq))
                    return (false, default, "", "Arquivo do certificado (.pfx) não encontrado.");
                cert = new X509Certificate2(arq, cfg.CertificadoSenha ?? "");
            }
            else
            {
                // The configured value is matched against both the serial and the thumbprint after
                // stripping non-alphanumerics, ignoring case. So "AB 12:cd" matches "AB12CD".
                var serial = new string((cfg.CertificadoSerial ?? "").Where(char.IsLetterOrDigit).ToArray());
                if (serial.Length == 0)
                    return (false, default, "", "Certificado A3 não configurado.");
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (var c in store.Certificates)
                {
                    var s = new string((c.SerialNumber ?? "").Where(char.IsLetterOrDigit).ToArray());
                    var t = new string((c.Thumbprint ?? "").Where(char.IsLetterOrDigit).ToArray());
                    if (string.Equals(s, serial, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(t, serial, StringComparison.OrdinalIgnoreCase))
                    { cert = c; break; }
                }
                if (cert == null) return (false, default, "", "Certificado A3 informado não está instalado.");
            }
            // Ok only means the certificate was found and loaded. NotAfter is returned so the
            // caller can judge whether it has expired.
            return (true, cert.NotAfter, cert.GetNameInfo(X509NameType.SimpleName, false), "");
        }
        catch (Exception ex)
        {
            // Any failure becomes Ok false with the exception text, for example a wrong .pfx
            // password.
            return (false, default, "", ex.Message);
        }
    }
}
