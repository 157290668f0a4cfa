// Substituto (stand-in) da SEFAZ: serviços da NF-e/NFC-e 4.00 — autorização, consulta de protocolo, status,
// eventos (cancelamento, carta de correção, manifestação do destinatário), inutilização e distribuição DF-e.
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SefazStandIn;

public sealed partial class ServidorSefaz
{
    private string AutorizarNFe(XmlDocument doc)
    {
        var nfe = doc.DocumentElement!.LocalName == "enviNFe" ? El(doc, "NFe") : null;
        var inf = nfe is null ? null : El(nfe, "infNFe");
        var cUF = T(inf, "cUF");
        XElement Ret(int cStat, string motivo, XElement? prot = null) => new(NsNFe + "retEnviNFe", new XAttribute("versao", "4.00"),
            new XElement(NsNFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
            new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo), new XElement(NsNFe + "cUF", cUF),
            new XElement(NsNFe + "dhRecbto", Agora()), prot);
        if (inf is null) return Xml(Ret(225, "Rejeição: Falha no Schema XML do lote de NFe"));

        var chave = inf.GetAttribute("Id").Replace("NFe", "");
        // Only the fields that ConferirNFe reads are checked. The lot is not validated against the
        // NF-e XML schema as the real service does, so a missing or misformatted field here may
        // raise an error and get an HTTP 400 instead of an XML rejection.
        var (cStat, motivo) = ConferirNFe(doc, inf, chave);
        string nProt = "", digVal = T(nfe, "DigestValue");
        if (cStat == 100)
        {
            nProt = NovoProtocolo(cUF);
            var mod = T(inf, "mod");
            var dest = Digitos(T(El(inf, "dest"), "CNPJ"));
            var emit = Digitos(T(El(inf, "emit"), "CNPJ"));
            var d = new Documento
            {
                Tipo = mod == "65" ? "NFCe" : "NFe", Chave = chave, Cnpj = emit, Modelo = mod, Serie = T(inf, "serie"),
                Numero = T(inf, "nNF"), Protocolo = nProt, DestCnpj = dest != emit ? dest : "",
            };
            if (d.DestCnpj != "") d.Nsu = _estado.Documentos.Count(x => x.DestCnpj == d.DestCnpj) + 1;
            _estado.Documentos.Add(d);
            d.Xml = $"<nfeProc versao=\"4.00\" xmlns=\"{NsNFe}\">{nfe!.OuterXml}{Xml(ProtNFe(inf, chave, 100, motivo, nProt, digVal))}</nfeProc>";
        }
        // Every lot is answered with cStat 104 and the protNFe inline, as in synchronous mode,
        // whatever indSinc says. The real SEFAZ, when asked for asynchronous processing, returns a
        // receipt with cStat 103 and a protocol that must be fetched later.
        return Xml(Ret(104, "Lote processado", ProtNFe(inf, chave, cStat, motivo, nProt, digVal)));
    }

    private XElement ProtNFe(XmlElement inf, string chave, int cStat, string motivo, string nProt, string digVal) =>
        new(NsNFe + "protNFe", new XAttribute("versao", "4.00"),
            new XElement(NsNFe + "infProt", nProt == "" ? null : new XAttribute("Id", "ID" + nProt),
                new XElement(NsNFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
                new XElement(NsNFe + "chNFe", chave), new XElement(NsNFe + "dhRecbto", Agora()),
                nProt == "" ? null : new XElement(NsNFe + "nProt", nProt), nProt == "" ? null : new XElement(NsNFe + "digVal", digVal),
                new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo)));

    /// <summary>Regras de validação da NF-e: assinatura, chave (campos e DV), CNPJ, QR Code da NFC-e, duplicidade.</summary>
    private (int, string) ConferirNFe(XmlDocument doc, XmlElement inf, string chave)
    {
        var emit = Digitos(T(El(inf, "emit"), "CNPJ"));
        var mod = T(inf, "mod");
        if (!CnpjValido(emit)) return (207, "Rejeição: CNPJ do emitente inválido");
        if (ConferirAssinatura(doc, inf, emit) is { } erro) return erro;
        if (chave.Length != 44 || !chave.All(char.IsDigit)) return (225, "Rejeição: Falha no Schema XML (Id da NF-e)");
        if (!ChaveValida(chave)) return (253, "Rejeição: Digito Verificador da chave de acesso composta inválida");
        var dhEmi = DateTimeOffset.Parse(T(inf, "dhEmi"));
        var esperada = $"{T(inf, "cUF").PadLeft(2, '0')}{dhEmi:yyMM}{emit}{mod.PadLeft(2, '0')}{T(inf, "serie").PadLeft(3, '0')}" +
                       $"{T(inf, "nNF").PadLeft(9, '0')}{T(inf, "tpEmis")}{T(inf, "cNF").PadLeft(8, '0')}{T(inf, "cDV")}";
        if (esperada != chave) return (502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        if (mod == "65")
        {
            var qr = T(inf.ParentNode, "qrCode");
            if (qr == "") return (394, "Rejeição: Nao informadas as informacoes suplementares (infNFeSupl/qrCode) da NFC-e");
            if (!qr.Contains("p=" + chave + "|")) return (395, "Rejeição: QR Code da NFC-e não corresponde à chave de acesso");
        }
        if (_estado.Documentos.FirstOrDefault(x => x.Chave == chave) is { } dup)
            return (204, $"Rejeição: Duplicidade de NF-e [nProt:{dup.Protocolo}]");
        if (_estado.Documentos.FirstOrDefault(x => x.Cnpj == emit && x.Modelo == mod && x.Serie == T(inf, "serie") && x.Numero == T(inf, "nNF")) is { } dup2)
            return (539, $"Rejeição: Duplicidade de NF-e, com diferença na Chave de Acesso [chNFe:{dup2.Chave}][nProt:{dup2.Protocolo}]");
        var n = int.Parse(T(inf, "nNF"));
        if (_estado.Inutilizacoes.Any(i => i.Cnpj == emit && i.Modelo == mod && i.Serie == T(inf, "serie") && n >= i.Inicio && n <= i.Fim))
            return (206, "Rejeição: NF-e já está inutilizada na Base de dados da SEFAZ");
        return (100, mod == "65" ? "Autorizado o uso da NFC-e" : "Autorizado o uso da NF-e");
    }

    private string ConsultarProtocolo(XmlDocument doc)
    {
        var chave = Digitos(T(doc, "chNFe"));
        var d = _estado.Documentos.FirstOrDefault(x => x.Chave == chave && x.Tipo is "NFe" or "NFCe");
        var (cStat, motivo) = !ChaveValida(chave) ? (236, "Rejeição: Chave de Acesso inválida (dígito verificador)")
            : d is null ? (217, "Rejeição: NF-e não consta na base de dados da SEFAZ")
            : d.Situacao == "Cancelado" ? (101, "Cancelamento de NF-e homologado") : (100, "Autorizado o uso da NF-e");
        var prot = d is null ? null : XDocument.Parse(d.Xml).Descendants(NsNFe + "protNFe").First();
        return Xml(new XElement(NsNFe + "retConsSitNFe", new XAttribute("versao", "4.00"),
            new XElement(NsNFe + "tpAmb", T(doc, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
            new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo),
            new XElement(NsNFe + "cUF", chave.Length >= 2 ? chave[..2] : ""), new XElement(NsNFe + "dhRecbto", Agora()),
            new XElement(NsNFe + "chNFe", chave), prot));
    }

    private string StatusServico(XmlDocument doc) =>
        Xml(new XElement(NsNFe + "retConsStatServ", new XAttribute("versao", "4.00"),
            new XElement(NsNFe + "tpAmb", T(doc, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
            new XElement(NsNFe + "cStat", T(doc, "xServ") == "STATUS" ? 107 : 225),
            new XElement(NsNFe + "xMotivo", T(doc, "xServ") == "STATUS" ? "Serviço em Operação" : "Rejeição: Falha no Schema XML"),
            new XElement(NsNFe + "cUF", T(doc, "cUF")), new XElement(NsNFe + "dhRecbto", Agora()), new XElement(NsNFe + "tMed", 1)));

    private string EventoNFe(XmlDocument doc)
    {
        var rets = new List<XElement>();
        foreach (var inf in doc.GetElementsByTagName("infEvento").OfType<XmlElement>())
        {
            var (cStat, motivo) = ConferirEventoNFe(doc, inf);
            string chave = T(inf, "chNFe"), tp = T(inf, "tpEvento"), nProt = "";
            if (cStat == 135)
            {
                nProt = NovoProtocolo(T(inf, "cOrgao"));
                _estado.Eventos.Add(new EventoRegistrado { Chave = chave, TpEvento = tp, Seq = int.Parse(T(inf, "nSeqEvento")), Autor = Digitos(T(inf, "CNPJ")), Protocolo = nProt });
                if (tp == "110111") _estado.Documentos.First(x => x.Chave == chave).Situacao = "Cancelado";
            }
            rets.Add(new XElement(NsNFe + "retEvento", new XAttribute("versao", "1.00"),
                new XElement(NsNFe + "infEvento", nProt == "" ? null : new XAttribute("Id", "ID" + nProt),
                    new XElement(NsNFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
                    new XElement(NsNFe + "cOrgao", T(inf, "cOrgao")), new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo),
                    new XElement(NsNFe + "chNFe", chave), new XElement(NsNFe + "tpEvento", tp), new XElement(NsNFe + "xEvento", T(inf, "descEvento")),
                    new XElement(NsNFe + "nSeqEvento", T(inf, "nSeqEvento")), new XElement(NsNFe + "dhRegEvento", Agora()),
                    nProt == "" ? null : new XElement(NsNFe + "nProt", nProt))));
        }
        return Xml(new XElement(NsNFe + "retEnvEvento", new XAttribute("versao", "1.00"),
            new XElement(NsNFe + "idLote", T(doc, "idLote")), new XElement(NsNFe + "tpAmb", T(doc, "tpAmb")),
            new XElement(NsNFe + "verAplic", VerAplic), new XElement(NsNFe + "cOrgao", T(doc, "cOrgao")),
            new XElement(NsNFe + "cStat", rets.Count > 0 ? 128 : 225),
            new XElement(NsNFe + "xMotivo", rets.Count > 0 ? "Lote de Evento Processado" : "Rejeição: Falha no Schema XML"), rets));
    }

    /// <summary>Cancelamento e CC-e só do emitente, para NF-e autorizada (com o protocolo certo); manifestação só do destinatário.</summary>
    private (int, string) ConferirEventoNFe(XmlDocument doc, XmlElement inf)
    {
        string chave = T(inf, "chNFe"), tp = T(inf, "tpEvento"), autor = Digitos(T(inf, "CNPJ"));
        int.TryParse(T(inf, "nSeqEvento"), out var seq);
        if (ConferirAssinatura(doc, inf, autor) is { } erro) return erro;
        if (inf.GetAttribute("Id") != $"ID{tp}{chave}{seq:D2}") return (225, "Rejeição: Falha no Schema XML (Id do evento)");
        if (!ChaveValida(chave)) return (236, "Rejeição: Chave de Acesso inválida (dígito verificador)");
        var d = _estado.Documentos.FirstOrDefault(x => x.Chave == chave && x.Tipo is "NFe" or "NFCe");
        if (d is null) return (217, "Rejeição: NF-e não consta na base de dados da SEFAZ");
        var anteriores = _estado.Eventos.Where(e => e.Chave == chave && e.TpEvento == tp).ToList();
        switch (tp)
        {
            case "110111":
            case "110110":
                if (autor != d.Cnpj) return (574, "Rejeição: O autor do evento diverge do emissor da NF-e");
                if (d.Situacao == "Cancelado") return (218, "Rejeição: NF-e já está cancelada na base de dados da SEFAZ");
                // No deadline is checked for a cancellation, so one is accepted at any time after
                // authorization. The real SEFAZ rejects a cancellation sent after the allowed
                // period.
                if (tp == "110111")
                {
                    if (Digitos(T(inf, "nProt")) != d.Protocolo) return (222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
                    if (T(inf, "xJust").Trim().Length < 15) return (225, "Rejeição: Falha no Schema XML (xJust com menos de 15 caracteres)");
                    return (135, "Evento registrado e vinculado a NF-e");
                }
                if (d.Modelo == "65") return (490, "Rejeição: Carta de Correção não permitida para NFC-e");
                if (anteriores.Any(e => e.Seq >= seq)) return (573, "Rejeição: Duplicidade de Evento (sequência já usada)");
                return T(inf, "xCorrecao").Trim().Length < 15 ? (225, "Rejeição: Falha no Schema XML (xCorrecao)") : (135, "Evento registrado e vinculado a NF-e");
            case "210200": case "210210": case "210220": case "210240":
                if (autor != d.DestCnpj) return (596, "Rejeição: O autor do evento não é o destinatário da NF-e");
                if (anteriores.Any()) return (573, "Rejeição: Duplicidade de Evento");
                return (135, "Evento registrado e vinculado a NF-e");
            default:
                return (491, "Rejeição: O tpEvento informado é inválido");
        }
    }

    private string Inutilizar(XmlDocument doc)
    {
        var inf = El(doc, "infInut") ?? throw new InvalidOperationException("infInut ausente");
        string cnpj = Digitos(T(inf, "CNPJ")), mod = T(inf, "mod"), serie = T(inf, "serie"), nProt = "";
        int ini = int.Parse(T(inf, "nNFIni")), fim = int.Parse(T(inf, "nNFFin"));
        var idEsperado = $"ID{T(inf, "cUF").PadLeft(2, '0')}{T(inf, "ano")}{cnpj}{mod.PadLeft(2, '0')}{serie.PadLeft(3, '0')}{ini:D9}{fim:D9}";
        var (cStat, motivo) = ConferirAssinatura(doc, inf, cnpj) ?? (
            inf.GetAttribute("Id") != idEsperado ? (225, "Rejeição: Falha no Schema XML (Id da inutilização)")
            : ini > fim ? (225, "Rejeição: Falha no Schema XML (faixa)")
            : _estado.Documentos.Any(d => d.Cnpj == cnpj && d.Modelo == mod && d.Serie == serie && int.Parse(d.Numero) >= ini && int.Parse(d.Numero) <= fim)
                ? (241, "Rejeição: Um número da faixa já foi utilizado")
            : _estado.Inutilizacoes.Any(i => i.Cnpj == cnpj && i.Modelo == mod && i.Serie == serie && ini <= i.Fim && fim >= i.Inicio)
                ? (256, "Rejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ")
            : (102, "Inutilização de número homologado"));
        if (cStat == 102)
        {
            nProt = NovoProtocolo(T(inf, "cUF"));
            _estado.Inutilizacoes.Add(new Inutilizacao { Cnpj = cnpj, Modelo = mod, Serie = serie, Inicio = ini, Fim = fim, Protocolo = nProt });
        }
        return Xml(new XElement(NsNFe + "retInutNFe", new XAttribute("versao", "4.00"),
            new XElement(NsNFe + "infInut", nProt == "" ? null : new XAttribute("Id", "ID" + nProt),
                new XElement(NsNFe + "tpAmb", T(inf, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
                new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo), new XElement(NsNFe + "cUF", T(inf, "cUF")),
                new XElement(NsNFe + "ano", T(inf, "ano")), new XElement(NsNFe + "CNPJ", cnpj), new XElement(NsNFe + "mod", mod),
                new XElement(NsNFe + "serie", serie), new XElement(NsNFe + "nNFIni", ini), new XElement(NsNFe + "nNFFin", fim),
                new XElement(NsNFe + "dhRecbto", Agora()), nProt == "" ? null : new XElement(NsNFe + "nProt", nProt))));
    }

    /// <summary>Distribuição DF-e por NSU: as NF-e que outros emitentes destinaram ao CNPJ consultado (50 por lote).</summary>
    private string Distribuir(XmlDocument doc, System.Security.Cryptography.X509Certificates.X509Certificate2? cliente)
    {
        var cnpj = Digitos(T(doc, "CNPJ"));
        long.TryParse(T(doc, "ultNSU"), out var ult);
        var fila = _estado.Documentos.Where(d => d.DestCnpj == cnpj).OrderBy(d => d.Nsu).ToList();
        var max = fila.Count == 0 ? 0 : fila[fila.Count - 1].Nsu;
        var lote = fila.Where(d => d.Nsu > ult).Take(50).ToList();
        var (cStat, motivo) = cliente is null || CnpjDoCertificado(cliente).Length != 14 || cnpj.Length != 14 || CnpjDoCertificado(cliente)[..8] != cnpj[..8]
            ? (593, "Rejeição: CNPJ-Base consultado difere do CNPJ-Base do Certificado Digital")
            : lote.Count == 0 ? (137, "Nenhum documento localizado") : (138, "Documento localizado");
        if (cStat != 138) lote.Clear();
        return Xml(new XElement(NsNFe + "retDistDFeInt", new XAttribute("versao", "1.35"),
            new XElement(NsNFe + "tpAmb", T(doc, "tpAmb")), new XElement(NsNFe + "verAplic", VerAplic),
            new XElement(NsNFe + "cStat", cStat), new XElement(NsNFe + "xMotivo", motivo), new XElement(NsNFe + "dhResp", Agora()),
            new XElement(NsNFe + "ultNSU", (lote.Count > 0 ? lote[lote.Count - 1].Nsu : Math.Max(ult, max)).ToString("D15")),
            new XElement(NsNFe + "maxNSU", max.ToString("D15")),
            lote.Count == 0 ? null : new XElement(NsNFe + "loteDistDFeInt", lote.Select(d =>
                new XElement(NsNFe + "docZip", new XAttribute("NSU", d.Nsu.ToString("D15")), new XAttribute("schema", "procNFe_v4.00.xsd"), Gzip(d.Xml))))));
    }

    private static string Gzip(string xml)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) { var b = Encoding.UTF8.GetBytes(xml); gz.Write(b, 0, b.Length); }
        return Convert.ToBase64String(ms.ToArray());
    }
}
