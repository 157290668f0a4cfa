// Substituto (stand-in) do Ambiente Nacional da NFS-e (padrão nacional 1.01): gera a NFS-e a partir da DPS
// assinada (número e chave de acesso de 50 dígitos) e registra o evento de cancelamento (101101).
// Rejeições no formato <erro><Codigo/><Descricao/><Complemento/></erro>.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace SefazStandIn;

public sealed partial class ServidorSefaz
{
    private static string ErroNFSe(string codigo, string descricao, string complemento = "") =>
        Xml(new XElement(NsNFSe + "retorno", new XElement(NsNFSe + "erro", new XElement(NsNFSe + "Codigo", codigo),
            new XElement(NsNFSe + "Descricao", descricao), new XElement(NsNFSe + "Complemento", complemento))));

    private string GerarNFSe(XmlDocument doc)
    {
        var inf = doc.DocumentElement!.LocalName == "DPS" ? El(doc, "infDPS") : null;
        if (inf is null) return ErroNFSe("E1235", "Falha no esquema XML da DPS", "O elemento raiz deve ser DPS/infDPS.");
        var prest = El(inf, "prest")!;
        var doc14 = Digitos(T(prest, "CNPJ") is { Length: > 0 } c ? c : T(prest, "CPF"));
        var tpInsc = T(prest, "CNPJ") != "" ? "2" : "1";
        var cLoc = T(inf, "cLocEmi").PadLeft(7, '0');
        if (ConferirAssinatura(doc, inf, doc14) is { } erro) return ErroNFSe("E0714", "Assinatura ou certificado digital inválido", erro.Item2);
        var id = $"DPS{cLoc}{tpInsc}{doc14.PadLeft(14, '0')}{Digitos(T(inf, "serie")).PadLeft(5, '0')}{T(inf, "nDPS").PadLeft(15, '0')}";
        if (inf.GetAttribute("Id") != id) return ErroNFSe("E0004", "O Id da DPS não corresponde aos campos da DPS", "Esperado " + id);
        if (Digitos(T(inf, "cTribNac")).Length != 6) return ErroNFSe("E1235", "Falha no esquema XML da DPS", "cTribNac: o código de tributação nacional deve ter 6 dígitos.");
        if (_estado.Documentos.FirstOrDefault(d => d.Tipo == "NFSe" && d.IdOrigem == id) is { } dup)
            return ErroNFSe("E0014", "DPS já utilizada para gerar NFS-e", $"NFS-e nº {dup.Numero}, chave {dup.Chave}.");

        var numero = _estado.Documentos.Count(d => d.Tipo == "NFSe" && d.Cnpj == doc14) + 1;
        var dh = DateTimeOffset.Now;
        var cNum = ((id.GetHashCode() & 0x7fffffff) % 1000000000).ToString("D9");
        var b = $"{cLoc}2{tpInsc}{doc14.PadLeft(14, '0')}{numero:D13}{dh:yyMM}{cNum}";
        var chave = b + DV(b);
        double V(string n) => double.TryParse(T(inf, n), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var vBC = Math.Max(0, V("vServ") - V("vDescIncond") - V("vDR"));
        var vIss = Math.Round(vBC * V("pAliq") / 100, 2);
        var vLiq = V("vServ") - V("vDescIncond") - V("vDescCond") - V("vDR") - (T(inf, "tpRetISSQN") == "2" ? vIss : 0);
        string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        // The NFS-e built here has no signature of its own and carries only the signed DPS copied
        // inside it, whereas the NFS-e the real Ambiente Nacional returns is signed by that
        // environment.
        var nfse = new XElement(NsNFSe + "NFSe", new XAttribute("versao", "1.01"),
            new XElement(NsNFSe + "infNFSe", new XAttribute("Id", "NFS" + chave),
                new XElement(NsNFSe + "xLocEmi", "Município " + cLoc), new XElement(NsNFSe + "xLocPrestacao", "Município " + T(inf, "cLocPrestacao")),
                new XElement(NsNFSe + "nNFSe", numero), new XElement(NsNFSe + "cLocIncid", T(inf, "cLocPrestacao")),
                new XElement(NsNFSe + "xLocIncid", "Município " + T(inf, "cLocPrestacao")), new XElement(NsNFSe + "xTribNac", "Item " + T(inf, "cTribNac")),
                new XElement(NsNFSe + "verAplic", VerAplic), new XElement(NsNFSe + "ambGer", 2), new XElement(NsNFSe + "tpEmis", 1),
                new XElement(NsNFSe + "procEmi", 1), new XElement(NsNFSe + "cStat", 100), new XElement(NsNFSe + "dhProc", Agora()),
                new XElement(NsNFSe + "nDFSe", ++_estado.UltimoProtocolo),
                new XElement(NsNFSe + "emit", new XElement(NsNFSe + (tpInsc == "2" ? "CNPJ" : "CPF"), doc14), T(prest, "IM") == "" ? null : new XElement(NsNFSe + "IM", T(prest, "IM"))),
                new XElement(NsNFSe + "valores", new XElement(NsNFSe + "vBC", F(vBC)), V("pAliq") > 0 ? new XElement(NsNFSe + "pAliqAplic", F(V("pAliq"))) : null,
                    new XElement(NsNFSe + "vISSQN", F(vIss)), new XElement(NsNFSe + "vLiq", F(vLiq))),
                XElement.Parse(doc.DocumentElement.OuterXml, LoadOptions.PreserveWhitespace)));
        var xml = Xml(nfse);
        _estado.Documentos.Add(new Documento { Tipo = "NFSe", Chave = chave, Cnpj = doc14, Numero = numero.ToString(), Serie = T(inf, "serie"), IdOrigem = id, Protocolo = chave, Xml = xml });
        return xml;
    }

    private string EventoNFSe(XmlDocument doc)
    {
        var inf = El(doc, "infPedReg");
        if (inf is null) return ErroNFSe("E1235", "Falha no esquema XML do pedido de evento", "O elemento raiz deve ser pedRegEvento/infPedReg.");
        var chave = Digitos(T(inf, "chNFSe"));
        var autor = Digitos(T(inf, "CNPJAutor") is { Length: > 0 } c ? c : T(inf, "CPFAutor"));
        var nPed = T(inf, "nPedRegEvento").PadLeft(3, '0');
        if (ConferirAssinatura(doc, inf, autor) is { } erro) return ErroNFSe("E0714", "Assinatura ou certificado digital inválido", erro.Item2);
        // Only cancellation (e101101) is accepted here; the real Ambiente Nacional also registers
        // other event types, such as cancellation by substitution.
        if (El(inf, "e101101") is null) return ErroNFSe("E1235", "Falha no esquema XML do pedido de evento", "Só o evento e101101 (cancelamento) é aceito.");
        if (inf.GetAttribute("Id") != $"PRE{chave}101101{nPed}") return ErroNFSe("E1235", "Falha no esquema XML do pedido de evento", "Id do pedido não corresponde à chave/evento.");
        var d = _estado.Documentos.FirstOrDefault(x => x.Tipo == "NFSe" && x.Chave == chave);
        if (d is null) return ErroNFSe("E0840", "NFS-e não encontrada", "Chave " + chave);
        if (d.Cnpj != autor) return ErroNFSe("E0842", "O autor do evento não é o emitente da NFS-e");
        if (d.Situacao == "Cancelado") return ErroNFSe("E0841", "NFS-e já cancelada");
        if (T(inf, "xMotivo").Trim().Length < 15) return ErroNFSe("E1235", "Falha no esquema XML do pedido de evento", "xMotivo deve ter pelo menos 15 caracteres.");
        d.Situacao = "Cancelado";
        _estado.Eventos.Add(new EventoRegistrado { Chave = chave, TpEvento = "101101", Seq = int.Parse(nPed), Autor = autor, Protocolo = "EVT" + chave + "101101" + nPed });
        return Xml(new XElement(NsNFSe + "evento", new XAttribute("versao", "1.01"),
            new XElement(NsNFSe + "infEvento", new XAttribute("Id", "EVT" + chave + "101101" + nPed),
                new XElement(NsNFSe + "verAplic", VerAplic), new XElement(NsNFSe + "ambGer", 2), new XElement(NsNFSe + "nSeqEvento", int.Parse(nPed)),
                new XElement(NsNFSe + "dhProc", Agora()), new XElement(NsNFSe + "nDFe", ++_estado.UltimoProtocolo),
                XElement.Parse(doc.DocumentElement!.OuterXml, LoadOptions.PreserveWhitespace))));
    }
}
