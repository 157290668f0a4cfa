/*
 * Parses an NFC-e XML string into an NfceDanfe for printing the simplified DANFE. Ler finds each
 * block by local name through Desc, so the namespace does not affect the lookup. It then fills the
 * fields through T, Dec and the formatting helpers. Missing elements become empty strings or zero
 * instead of errors, and blank or malformed input returns an unfilled NfceDanfe.
 */
using System.Globalization;
using System.Xml.Linq;

namespace QuaviVex.Core.Fiscal;

/// <summary>Lê o XML da NFC-e (autorização/autorizada) e extrai os campos do DANFE
/// simplificado. Usa somente LINQ-to-XML (parsing local), sem rede, sem certificado.</summary>
public static class NfceXml
{
    /// <summary>
    /// Invariant culture makes "12.50" parse as 12.50 whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static NfceDanfe Ler(string xml)
    {
        var d = new NfceDanfe();
        if (string.IsNullOrWhiteSpace(xml)) return d;
        XDocument doc;
        // Malformed XML is caught here, and the empty result is returned instead of an exception.
        try { doc = XDocument.Parse(xml); } catch { return d; }

        // Each block is the first match at any depth, and a null parent gives null, so later T and
        // Dec calls on a missing block just return "" or 0.
        var infNFe   = Desc(doc.Root, "infNFe");
        var ide      = Desc(infNFe, "ide");
        var emit     = Desc(infNFe, "emit");
        var dest     = Desc(infNFe, "dest");
        var total    = Desc(infNFe, "ICMSTot");
        var pag      = Desc(infNFe, "pag");
        var infAdic  = Desc(infNFe, "infAdic");
        // infNFeSupl and infProt are searched from the root, not inside infNFe.
        var supl     = Desc(doc.Root, "infNFeSupl");
        var prot     = Desc(doc.Root, "infProt");

        // Homologacao is true only when tpAmb is exactly "2"; a missing tpAmb reads as false.
        d.Homologacao = T(ide, "tpAmb") == "2";
        d.Numero = T(ide, "nNF"); d.Serie = T(ide, "serie"); d.Modelo = T(ide, "mod");
        d.NaturezaOperacao = T(ide, "natOp");
        d.DataEmissao = FmtDataHora(T(ide, "dhEmi"));

        d.EmitNome = T(emit, "xNome"); d.EmitFantasia = T(emit, "xFant");
        // CNPJ is tried before CPF, so an issuer identified by CPF is still read.
        d.EmitCnpj = FmtDoc(T(emit, "CNPJ", "CPF")); d.EmitIe = T(emit, "IE"); d.EmitIm = T(emit, "IM");
        var ender = Desc(emit, "enderEmit");
        d.EmitLogradouro = T(ender, "xLgr"); d.EmitNumero = T(ender, "nro"); d.EmitComplemento = T(ender, "xCpl");
        d.EmitBairro = T(ender, "xBairro"); d.EmitMunicipio = T(ender, "xMun"); d.EmitUf = T(ender, "UF");
        d.EmitCep = FmtCep(T(ender, "CEP")); d.EmitFone = T(ender, "fone");

        if (dest is not null)
        {
            // FmtDoc masks only 11- or 14-digit values, so an idEstrangeiro is kept as it is,
            // trimmed.
            d.DestDoc = FmtDoc(T(dest, "CPF", "CNPJ", "idEstrangeiro")); d.DestNome = T(dest, "xNome");
            var ed = Desc(dest, "enderDest");
            if (ed is not null)
            {
                d.DestLogradouro = T(ed, "xLgr"); d.DestNumero = T(ed, "nro"); d.DestBairro = T(ed, "xBairro");
                d.DestMunicipio = T(ed, "xMun"); d.DestUf = T(ed, "UF"); d.DestCep = FmtCep(T(ed, "CEP"));
            }
        }

        foreach (var det in Todos(infNFe, "det"))
        {
            var prod = Desc(det, "prod");
            if (prod is null) continue;
            d.Itens.Add(new NfceItem
            {
                Codigo = T(prod, "cProd"), Descricao = T(prod, "xProd"), Ncm = T(prod, "NCM"), Cfop = T(prod, "CFOP"),
                Unidade = T(prod, "uCom"), Quantidade = Dec(prod, "qCom"),
                ValorUnitario = Dec(prod, "vUnCom"), ValorTotal = Dec(prod, "vProd"),
                Desconto = Dec(prod, "vDesc"), Outro = Dec(prod, "vOutro")
            });
        }

        // If ICMSTot is absent, every total is 0.
        d.VProd = Dec(total, "vProd"); d.VDesc = Dec(total, "vDesc"); d.VOutro = Dec(total, "vOutro");
        d.VFrete = Dec(total, "vFrete"); d.VSeg = Dec(total, "vSeg"); d.VNF = Dec(total, "vNF"); d.VTotTrib = Dec(total, "vTotTrib");

        // Without pag there are no payments and Troco is 0.
        foreach (var t in Todos(pag, "detPag"))
            d.Pagamentos.Add(new NfcePag { Rotulo = RotuloPagamento(T(t, "tPag"), T(t, "xPag")), Valor = Dec(t, "vPag") });
        d.Troco = Dec(pag, "vTroco");

        d.InfComplementar = T(infAdic, "infCpl"); d.InfFisco = T(infAdic, "infAdFisco");

        // The key is the Id attribute with every "NFe" removed; if that is blank, the digits of
        // infProt/chNFe are used.
        d.Chave = (infNFe?.Attribute("Id")?.Value ?? "").Replace("NFe", "").Trim();
        if (string.IsNullOrWhiteSpace(d.Chave)) d.Chave = SoDigitos(T(prot, "chNFe"));
        d.Protocolo = T(prot, "nProt");
        d.DataAutorizacao = FmtDataHora(T(prot, "dhRecbto"));
        d.CStatProtocolo = T(prot, "cStat"); d.MotivoProtocolo = T(prot, "xMotivo");
        d.QrCodeUrl = T(supl, "qrCode"); d.UrlConsulta = T(supl, "urlChave");

        return d;
    }

    /// <summary>Primeiro descendente com esse nome local (ignora namespace).</summary>
    private static XElement? Desc(XElement? raiz, string nome)
        => raiz?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);

    /// <summary>
    /// Gives an empty sequence rather than null for a missing parent, so foreach loops over absent
    /// blocks just do nothing.
    /// </summary>
    private static IEnumerable<XElement> Todos(XElement? raiz, string nome)
        => raiz?.Descendants().Where(e => e.Name.LocalName == nome) ?? Enumerable.Empty<XElement>();

    /// <summary>Texto do primeiro filho (ou, na falta dele, descendente) com um dos nomes,
    /// procurados em ordem; ignora valores em branco.</summary>
    private static string T(XElement? raiz, params string[] nomes)
    {
        if (raiz is null) return "";
        foreach (var n in nomes)
        {
            // A direct child wins over a deeper match of the same name, and a blank element is
            // skipped so that the next name in the list is tried.
            var el = raiz.Elements().FirstOrDefault(e => e.Name.LocalName == n)
                     ?? raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == n);
            if (el is not null && !string.IsNullOrWhiteSpace(el.Value)) return el.Value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Missing or unparseable values become 0m; NumberStyles.Any also accepts invariant thousands
    /// separators and a leading sign.
    /// </summary>
    private static decimal Dec(XElement? raiz, string nome)
        => decimal.TryParse(T(raiz, nome), NumberStyles.Any, Inv, out var v) ? v : 0m;

    private static string FmtDataHora(string? iso)
    {
        // Text without an offset is taken as UTC and then shown in the machine's local time; text
        // that cannot be parsed is returned unchanged.
        if (!DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var dto)) return iso ?? "";
        return dto.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss");
    }

    private static string SoDigitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    private static string FmtDoc(string? doc)
    {
        var n = SoDigitos(doc);
        // 11 digits take the 000.000.000-00 mask and 14 digits take 00.000.000/0000-00; any other
        // length is returned trimmed and unmasked.
        return n.Length switch
        {
            11 => $"{n[..3]}.{n[3..6]}.{n[6..9]}-{n[9..]}",
            14 => $"{n[..2]}.{n[2..5]}.{n[5..8]}/{n[8..12]}-{n[12..]}",
            _ => (doc ?? "").Trim()
        };
    }

    private static string FmtCep(string? cep)
    {
        var n = SoDigitos(cep);
        // Only an 8-digit value is masked, as 00000-000.
        return n.Length == 8 ? $"{n[..5]}-{n[5..]}" : (cep ?? "").Trim();
    }

    /// <summary>
    /// Listed tPag codes get fixed labels; any other code uses xPag when it is not blank, otherwise
    /// "Outros".
    /// </summary>
    private static string RotuloPagamento(string? tPag, string? xPag) => (tPag ?? "").Trim() switch
    {
        "01" => "Dinheiro",
        "02" => "Cheque",
        "03" => "Cartão de Crédito",
        "04" => "Cartão de Débito",
        "05" => "Crédito Loja",
        "10" => "Vale Alimentação",
        "11" => "Vale Refeição",
        "12" => "Vale Presente",
        "13" => "Vale Combustível",
        "15" => "Boleto Bancário",
        "16" => "Depósito Bancário",
        "17" => "PIX",
        "18" => "Transferência (Carteira Digital)",
        "19" => "Fidelidade / Cashback",
        "90" => "Sem Pagamento",
        _ => string.IsNullOrWhiteSpace(xPag) ? "Outros" : (xPag ?? "").Trim()
    };
}
