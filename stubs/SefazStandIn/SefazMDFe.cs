// Substituto (stand-in) da SEFAZ: serviços do MDF-e 3.00 — autorização síncrona e eventos
// (encerramento 110112, cancelamento 110111, inclusão de condutor 110114).
using System.Xml;
using System.Xml.Linq;

namespace SefazStandIn;

public sealed partial class ServidorSefaz
{
    private string AutorizarMDFe(XmlDocument doc)
    {
        var raiz = doc.DocumentElement!;
        var inf = raiz.LocalName == "MDFe" ? El(raiz, "infMDFe") : null;
        var chave = inf?.GetAttribute("Id").Replace("MDFe", "") ?? "";
        // Only a missing infMDFe gives the schema rejection 225; the XML is not validated against
        // the MDF-e schema as at the real SEFAZ, so other structural faults reach the checks in
        // ConferirMDFe.
        var (cStat, motivo) = inf is null ? (225, "Rejeição: Falha no Schema XML do MDF-e") : ConferirMDFe(doc, inf, chave);
        string nProt = "", cUF = T(inf, "cUF");
        XElement? prot = null;
        if (inf is not null)
        {
            if (cStat == 100) nProt = NovoProtocolo(cUF);
            prot = new XElement(NsMDFe + "protMDFe", new XAttribute("versao", "3.00"),
                new XElement(NsMDFe + "infProt", nProt == "" ? null : new XAttribute("Id", "MDFe" + nProt),
                    new XElement(NsMDFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsMDFe + "verAplic", VerAplic),
                    new XElement(NsMDFe + "chMDFe", chave), new XElement(NsMDFe + "dhRecbto", Agora()),
                    nProt == "" ? null : new XElement(NsMDFe + "nProt", nProt),
                    nProt == "" ? null : new XElement(NsMDFe + "digVal", T(raiz, "DigestValue")),
                    new XElement(NsMDFe + "cStat", cStat), new XElement(NsMDFe + "xMotivo", motivo)));
        }
        if (cStat == 100)
            _estado.Documentos.Add(new Documento
            {
                Tipo = "MDFe", Chave = chave, Cnpj = Digitos(T(El(inf!, "emit"), "CNPJ")), Modelo = "58", Serie = T(inf, "serie"),
                Numero = T(inf, "nMDF"), Protocolo = nProt, Xml = $"<mdfeProc versao=\"3.00\" xmlns=\"{NsMDFe}\">{raiz.OuterXml}{Xml(prot!)}</mdfeProc>",
            });
        return Xml(new XElement(NsMDFe + "retMDFe", new XAttribute("versao", "3.00"),
            new XElement(NsMDFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsMDFe + "cUF", cUF), new XElement(NsMDFe + "verAplic", VerAplic),
            new XElement(NsMDFe + "cStat", cStat), new XElement(NsMDFe + "xMotivo", motivo), prot));
    }

    private (int, string) ConferirMDFe(XmlDocument doc, XmlElement inf, string chave)
    {
        var emit = Digitos(T(El(inf, "emit"), "CNPJ"));
        if (!CnpjValido(emit)) return (207, "Rejeição: CNPJ do emitente inválido");
        if (ConferirAssinatura(doc, inf, emit) is { } erro) return erro;
        if (!ChaveValida(chave)) return (253, "Rejeição: Digito Verificador da chave de acesso composta inválida");
        var dhEmi = DateTimeOffset.Parse(T(inf, "dhEmi"));
        var esperada = $"{T(inf, "cUF").PadLeft(2, '0')}{dhEmi:yyMM}{emit}58{T(inf, "serie").PadLeft(3, '0')}{T(inf, "nMDF").PadLeft(9, '0')}" +
                       $"{T(inf, "tpEmis")}{T(inf, "cMDF").PadLeft(8, '0')}{T(inf, "cDV")}";
        if (esperada != chave) return (502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        if (!T(doc, "qrCodMDFe").Contains(chave)) return (462, "Rejeição: QR Code do MDF-e (infMDFeSupl/qrCodMDFe) ausente ou de outra chave");
        if (_estado.Documentos.FirstOrDefault(x => x.Chave == chave || (x.Tipo == "MDFe" && x.Cnpj == emit && x.Serie == T(inf, "serie") && x.Numero == T(inf, "nMDF"))) is { } dup)
            return (204, $"Rejeição: Duplicidade de MDF-e [nProt:{dup.Protocolo}]");
        return (100, "Autorizado o uso do MDF-e");
    }

    private string EventoMDFe(XmlDocument doc)
    {
        var inf = El(doc, "infEvento") ?? throw new InvalidOperationException("infEvento ausente");
        string chave = T(inf, "chMDFe"), tp = T(inf, "tpEvento"), autor = Digitos(T(inf, "CNPJ")), nProt = "";
        int.TryParse(T(inf, "nSeqEvento"), out var seq);
        var d = _estado.Documentos.FirstOrDefault(x => x.Chave == chave && x.Tipo == "MDFe");
        // Only encerramento, cancelamento and inclusão de condutor are accepted here; any other
        // type, such as inclusão de DF-e (110115), which SEFAZ accepts, is rejected with 491.
        var (cStat, motivo) = ConferirAssinatura(doc, inf, autor) ?? (
            inf.GetAttribute("Id") != $"ID{tp}{chave}{seq:D2}" ? (225, "Rejeição: Falha no Schema XML (Id do evento)")
            : d is null ? (217, "Rejeição: MDF-e não consta na base de dados da SEFAZ")
            : autor != d.Cnpj ? (574, "Rejeição: O autor do evento diverge do emissor do MDF-e")
            : d.Situacao == "Cancelado" ? (218, "Rejeição: MDF-e já está cancelado na base de dados da SEFAZ")
            : d.Situacao == "Encerrado" ? (631, "Rejeição: MDF-e já está encerrado na base de dados da SEFAZ")
            : tp is "110112" or "110111" && Digitos(T(inf, "nProt")) != d.Protocolo ? (222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado")
            : tp == "110111" && T(inf, "xJust").Trim().Length < 15 ? (225, "Rejeição: Falha no Schema XML (xJust)")
            : tp == "110114" && (T(inf, "xNome") == "" || Digitos(T(inf, "CPF")).Length != 11) ? (225, "Rejeição: Falha no Schema XML (condutor)")
            : tp == "110114" && _estado.Eventos.Any(e => e.Chave == chave && e.TpEvento == tp && e.Seq >= seq) ? (573, "Rejeição: Duplicidade de Evento")
            : tp is "110112" or "110111" or "110114" ? (135, "Evento registrado e vinculado a MDF-e")
            : (491, "Rejeição: O tpEvento informado é inválido"));
        if (cStat == 135)
        {
            nProt = NovoProtocolo(T(inf, "cOrgao"));
            _estado.Eventos.Add(new EventoRegistrado { Chave = chave, TpEvento = tp, Seq = seq, Autor = autor, Protocolo = nProt });
            if (tp == "110112") d!.Situacao = "Encerrado";
            if (tp == "110111") d!.Situacao = "Cancelado";
        }
        return Xml(new XElement(NsMDFe + "retEventoMDFe", new XAttribute("versao", "3.00"),
            new XElement(NsMDFe + "infEvento", nProt == "" ? null : new XAttribute("Id", "ID" + nProt),
                new XElement(NsMDFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsMDFe + "verAplic", VerAplic),
                new XElement(NsMDFe + "cOrgao", T(inf, "cOrgao")), new XElement(NsMDFe + "cStat", cStat), new XElement(NsMDFe + "xMotivo", motivo),
                new XElement(NsMDFe + "chMDFe", chave), new XElement(NsMDFe + "tpEvento", tp), new XElement(NsMDFe + "xEvento", T(inf, "descEvento")),
                new XElement(NsMDFe + "nSeqEvento", seq), new XElement(NsMDFe + "dhRegEvento", Agora()),
                nProt == "" ? null : new XElement(NsMDFe + "nProt", nProt))));
    }
}
