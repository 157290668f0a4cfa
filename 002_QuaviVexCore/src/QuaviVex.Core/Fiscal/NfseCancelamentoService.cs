/*
 * Registers the cancellation event for a national NFS-e. Cancelar checks the 50-digit key and a
 * trimmed justification of at least 15 characters, then builds the event request with the issuer
 * as author and serializes it. The request is sent with Unimake's RecepcionarEvento, using
 * configuration built from the stored company settings, and the outcome is mapped to a result
 * record.
 */
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Servicos.NFSe;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL.Eventos;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// On success Protocolo holds the Id of the returned event and XmlEvento holds the serialized
/// response; failures carry an empty Protocolo.
/// </summary>
public sealed record NfseCancelamentoResultado(bool Ok, string Motivo, string Protocolo, string XmlEvento);

/// <summary>
/// Cancelamento de NFS-e padrão nacional (LC 116/2003) via UniNFSe RecepcionarEvento.
/// Evento 101101 — cancelamento. infPedReg/@Id: "PRE" + 50 dígitos da chave +
/// código do evento 101101 + nSeqEvento (3 dígitos). e101101/xDesc é fixo "Cancelamento".
/// </summary>
public sealed class NfseCancelamentoService
{
    private readonly QuaviVex.Core.Models.Empresa _emit;
    private readonly ConfiguracaoEmpresa _cfg;

    public NfseCancelamentoService(QuaviVex.Core.Models.Empresa emit, ConfiguracaoEmpresa cfg)
    {
        _emit = emit;
        _cfg = cfg;
    }

    public NfseCancelamentoResultado Cancelar(string chaveAcesso, int codigoMotivo, string justificativa, int nSeqEvento = 1)
    {
        // Formatting is removed first, so a key typed with spaces or dots is accepted as long as
        // it has 50 digits.
        string chave = SoDigitos(chaveAcesso);
        if (chave.Length != 50)
            return new NfseCancelamentoResultado(false, "Chave de acesso da NFS-e inválida (precisa ter 50 dígitos).", "", "");
        // The length is checked after trimming, so padding spaces do not count toward the 15
        // characters.
        if ((justificativa ?? "").Trim().Length < 15)
            return new NfseCancelamentoResultado(false, "A justificativa deve ter pelo menos 15 caracteres.", "", "");

        string docAutor = SoDigitos(_emit.Cnpj);
        // A sequence of 1 becomes "001"; PadLeft does not cut values that already have 3 or more
        // digits.
        string nSeq = nSeqEvento.ToString().PadLeft(3, '0');
        string xMotivo = (justificativa ?? "").Trim();

        // The Id is 62 characters long: 3 for the prefix, 50 for the key, 6 for the event code and
        // 3 for the sequence.
        var infPedReg = new InfPedReg
        {
            // "PRE" + 50 dígitos da chave de acesso + códigoEvento(6) + nSeqEvento(3)
            Id = "PRE" + chave + "101101" + nSeq,
            TpAmb = _cfg.Ambiente,
            VerAplic = "QuaviVex 1.0",
            DhEvento = new DateTimeOffset(DateTime.Now),
            ChNFSe = chave,
            E101101 = new E101101
            {
                XDesc = "Cancelamento",
                CMotivo = (Unimake.Business.DFe.Servicos.CodigoJustificativaCancelamento)codigoMotivo,
                XMotivo = xMotivo
            }
        };
        // A CNPJ with 11 digits after cleanup is sent as CPFAutor; any other length is sent as
        // CNPJAutor.
        if (docAutor.Length == 11) infPedReg.CPFAutor = docAutor; else infPedReg.CNPJAutor = docAutor;

        var pedReg = new PedRegEvento { Versao = "1.01", InfPedReg = infPedReg };
        var doc = XMLUtility.Serializar(pedReg);

        var cfg = UnimakeConfig.MontarNfse(_cfg);
        var svc = new RecepcionarEvento(doc, cfg);
        try
        {
            // Executar sends the request, and its result or failure decides the outcome below.
            svc.Executar();
        }
        catch (Exception ex)
        {
            // The raw server reply is preferred over the exception text, and the signed XML is
            // returned when signing happened, otherwise the unsigned request.
            string raw = svc.RetornoWSString;
            return new NfseCancelamentoResultado(false, string.IsNullOrWhiteSpace(raw) ? ex.Message : raw, "",
                svc.ConteudoXMLAssinado?.OuterXml ?? doc.OuterXml);
        }

        var ret = svc.Result;
        // A missing result or event info counts as failure even when no exception was thrown.
        if (ret?.InfEvento == null)
        {
            string raw = svc.RetornoWSString;
            return new NfseCancelamentoResultado(false,
                string.IsNullOrWhiteSpace(raw) ? "Retorno vazio do Ambiente Nacional." : raw, "", "");
        }

        var xmlEvento = XMLUtility.Serializar(ret).OuterXml;
        return new NfseCancelamentoResultado(true, "Cancelamento registrado com sucesso.",
            ret.InfEvento.Id ?? "", xmlEvento);
    }

    private static string SoDigitos(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
