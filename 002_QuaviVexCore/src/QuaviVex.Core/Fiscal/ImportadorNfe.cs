/*
 * Reads an NF-e XML, from a path or an already loaded XDocument, into an NfeImportada graph of
 * plain strings and decimals. Ler finds the infNFe element and then reads the ide, emit, det,
 * ICMSTot, transp and dup sections through small helpers. Those helpers match elements by local
 * name only, so the XML namespace never matters. A missing section leaves the model's defaults in
 * place, a missing field becomes "" or 0, and dates and CEP are reformatted for display. The
 * helpers keep no state, so calls are independent.
 */
using System.Globalization;
using System.Xml.Linq;

namespace QuaviVex.Core.Fiscal;

public static class ImportadorNfe
{
    /// <summary>
    /// Loads the file with XDocument.Load, which throws on a missing file or malformed XML, then
    /// hands the document to the XDocument overload.
    /// </summary>
    public static NfeImportada Ler(string caminhoXml)
    {
        var doc = XDocument.Load(caminhoXml);
        return Ler(doc);
    }

    public static NfeImportada Ler(XDocument doc)
    {
        // The search covers the root's descendants, so infNFe is found inside an nfeProc wrapper
        // as well as under a bare NFe. Not finding it is the only case this method throws for.
        var infNfe = Buscar(doc.Root, "infNFe")
            ?? throw new InvalidOperationException("XML inválido: elemento <infNFe> não encontrado. Confirme que é um XML de NF-e.");

        var nota = new NfeImportada();
        var id = (string?)infNfe.Attribute("Id") ?? "";
        // Keeping only digits drops any letters in Id, e.g. an Id of NFe followed by 44 digits
        // yields just those 44 digits; with no Id the key is empty.
        nota.ChaveAcesso = new string(id.Where(char.IsDigit).ToArray());

        var ide = Buscar(infNfe, "ide");
        if (ide != null)
        {
            // When ide exists every field here is overwritten, so a missing mod tag sets Modelo to
            // "" instead of keeping the "55" default.
            nota.NaturezaOperacao = Texto(ide, "natOp");
            nota.Numero = Texto(ide, "nNF");
            nota.Serie = Texto(ide, "serie");
            nota.Modelo = Texto(ide, "mod");
            // Texto tries dhEmi first and falls back to dEmi, so either date tag is accepted.
            nota.Emissao = FormatarData(Texto(ide, "dhEmi", "dEmi"));
        }

        var emit = Buscar(infNfe, "emit");
        if (emit != null)
        {
            // CNPJ is preferred; CPF is read only when no CNPJ element exists under emit.
            nota.Emitente.CpfCnpj = Texto(emit, "CNPJ", "CPF");
            nota.Emitente.RazaoSocial = Texto(emit, "xNome");
            nota.Emitente.Fantasia = Texto(emit, "xFant");
            nota.Emitente.InscricaoEstadual = Texto(emit, "IE");
            // Both enderEmit and a plain ender are accepted; without either, the address fields
            // stay empty.
            var end = Buscar(emit, "enderEmit") ?? Buscar(emit, "ender");
            if (end != null)
            {
                nota.Emitente.Logradouro = Texto(end, "xLgr");
                nota.Emitente.Numero = Texto(end, "nro");
                nota.Emitente.Complemento = Texto(end, "xCpl");
                nota.Emitente.Bairro = Texto(end, "xBairro");
                nota.Emitente.CodMunicipio = Texto(end, "cMun");
                nota.Emitente.Municipio = Texto(end, "xMun");
                nota.Emitente.Uf = Texto(end, "UF");
                nota.Emitente.Cep = FormatarCep(Texto(end, "CEP"));
                nota.Emitente.Telefone = Texto(end, "fone");
            }
        }

        foreach (var det in Todos(infNfe, "det"))
        {
            var prod = Buscar(det, "prod");
            if (prod == null) continue;
            var ean = Texto(prod, "cEAN");
            // The SEM GTIN placeholder, in any casing, is stored as an empty barcode, the same as
            // a missing cEAN.
            if (ean.Equals("SEM GTIN", StringComparison.OrdinalIgnoreCase)) ean = "";
            nota.Itens.Add(new NfeItemImportado
            {
                Codigo = Texto(prod, "cProd"),
                CodigoBarras = ean,
                Descricao = Texto(prod, "xProd"),
                Ncm = Texto(prod, "NCM"),
                Cest = Texto(prod, "CEST"),
                Cfop = Texto(prod, "CFOP"),
                Unidade = Texto(prod, "uCom"),
                Quantidade = Decimal(prod, "qCom"),
                ValorUnitario = Decimal(prod, "vUnCom"),
                ValorDesconto = Decimal(prod, "vDesc"),
                ValorTotal = Decimal(prod, "vProd")
            });
        }

        // Only the first ICMSTot found is read; without it every total stays 0.
        var tot = Buscar(infNfe, "ICMSTot");
        if (tot != null)
        {
            nota.Totais.BaseIcms = Decimal(tot, "vBC");
            nota.Totais.ValorIcms = Decimal(tot, "vICMS");
            nota.Totais.BaseIcmsSt = Decimal(tot, "vBCST");
            nota.Totais.ValorIcmsSt = Decimal(tot, "vST");
            nota.Totais.ValorIpi = Decimal(tot, "vIPI");
            nota.Totais.ValorFcp = Decimal(tot, "vFCP");
            nota.Totais.ValorFcpSt = Decimal(tot, "vFCPST");
            nota.Totais.Frete = Decimal(tot, "vFrete");
            nota.Totais.Seguro = Decimal(tot, "vSeg");
            nota.Totais.OutrasDespesas = Decimal(tot, "vOutro");
            nota.Totais.ValorProdutos = Decimal(tot, "vProd");
            nota.Totais.Descontos = Decimal(tot, "vDesc");
            nota.Totais.ValorNota = Decimal(tot, "vNF");
        }

        var transp = Buscar(infNfe, "transp");
        if (transp != null)
        {
            var transporta = Buscar(transp, "transporta");
            if (transporta != null)
            {
                nota.Transporte.Nome = Texto(transporta, "xNome");
                nota.Transporte.CpfCnpj = Texto(transporta, "CNPJ", "CPF");
            }
            var veic = Buscar(transp, "veicTransp");
            if (veic != null)
            {
                nota.Transporte.Placa = Texto(veic, "placa");
                nota.Transporte.UfPlaca = Texto(veic, "UF");
                nota.Transporte.Antt = Texto(veic, "RNTC");
            }
            // Only the first vol element is read, so any further volumes are ignored; qVol is kept
            // as text, not parsed.
            var vol = Buscar(transp, "vol");
            if (vol != null)
            {
                nota.Transporte.Quantidade = Texto(vol, "qVol");
                nota.Transporte.Especie = Texto(vol, "esp");
                nota.Transporte.Marca = Texto(vol, "marca");
                nota.Transporte.PesoBruto = Decimal(vol, "pesoB");
                nota.Transporte.PesoLiquido = Decimal(vol, "pesoL");
            }
        }

        // Each dup under infNFe becomes one installment, in document order. An unparsable due date
        // is kept as written.
        foreach (var dup in Todos(infNfe, "dup"))
            nota.Duplicatas.Add(new NfeDuplicataImportada
            {
                Numero = Texto(dup, "nDup"),
                Vencimento = FormatarDataCurta(Texto(dup, "dVenc")),
                Valor = Decimal(dup, "vDup")
            });

        return nota;
    }

    // busca pelo nome local (ignora o namespace do XML)
    private static XElement? Buscar(XElement? raiz, string nomeLocal)
        => raiz?.Descendants().FirstOrDefault(x => x.Name.LocalName == nomeLocal);

    /// <summary>
    /// Unlike Buscar, this needs a non-null root and returns every match, lazily and in document
    /// order.
    /// </summary>
    private static IEnumerable<XElement> Todos(XElement raiz, string nomeLocal)
        => raiz.Descendants().Where(x => x.Name.LocalName == nomeLocal);

    /// <summary>
    /// Names are tried in order and the first one found wins, even if its text is empty. For each
    /// name a direct child is preferred over a deeper descendant, so a nested element with the same
    /// local name can't shadow the element's own field. Returns the trimmed text, or "" when no
    /// name matches.
    /// </summary>
    private static string Texto(XElement raiz, params string[] nomesLocais)
    {
        foreach (var nome in nomesLocais)
        {
            var el = raiz.Elements().FirstOrDefault(x => x.Name.LocalName == nome)
                  ?? raiz.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);
            if (el != null) return el.Value.Trim();
        }
        return "";
    }

    private static decimal Decimal(XElement raiz, params string[] nomesLocais)
    {
        var valor = Texto(raiz, nomesLocais);
        // NumberStyles.Any with the invariant culture reads a dot as the decimal separator, e.g.
        // "1234.56" gives 1234.56. Empty or unparsable text gives 0, so a missing tag and a zero
        // value look the same.
        return decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private static string FormatarData(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";
        // Values without an offset are taken as UTC. A value containing T is shown in the
        // machine's local time zone with hours and minutes; a date-only value gets just
        // dd/MM/yyyy. Text that doesn't parse is returned unchanged.
        if (DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
            return valor.Contains('T') ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        return valor;
    }

    private static string FormatarDataCurta(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";
        // Unlike FormatarData, no time zone is assumed or converted and only the date part is
        // shown.
        if (DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        return valor;
    }

    private static string FormatarCep(string cep)
    {
        string d = new(cep.Where(char.IsDigit).ToArray());
        // Only exactly eight digits get the hyphen, e.g. "12345678" becomes "12345-678". Any other
        // length returns the original text, not the stripped digits.
        return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : cep;
    }
}

/// <summary>
/// Result of Ler. The nested objects start non-null, so callers can read them even when a section
/// was absent. The lists start empty and are only appended to.
/// </summary>
public sealed class NfeImportada
{
    public string ChaveAcesso { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    /// <summary>
    /// Survives only when the XML has no ide element; see Ler.
    /// </summary>
    public string Modelo { get; set; } = "55";
    public string Emissao { get; set; } = "";
    public NfeEmitente Emitente { get; set; } = new();
    public NfeTotais Totais { get; set; } = new();
    public NfeTransporteImportado Transporte { get; set; } = new();
    /// <summary>
    /// Get-only, so the list instance can be filled but never replaced.
    /// </summary>
    public List<NfeItemImportado> Itens { get; } = [];
    public List<NfeDuplicataImportada> Duplicatas { get; } = [];
}

public sealed class NfeEmitente
{
    public string CpfCnpj { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";
}

public sealed class NfeItemImportado
{
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Ncm { get; set; } = "";
    public string Cest { get; set; } = "";
    public string Cfop { get; set; } = "";
    /// <summary>
    /// Ler always assigns Unidade from uCom, as "" when that tag is missing, so this default never
    /// survives import.
    /// </summary>
    public string Unidade { get; set; } = "UN";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorTotal { get; set; }
}

/// <summary>
/// Values from ICMSTot; each stays 0 when its tag or the whole section is absent.
/// </summary>
public sealed class NfeTotais
{
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsSt { get; set; }
    public decimal ValorIcmsSt { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal ValorFcp { get; set; }
    public decimal ValorFcpSt { get; set; }
    public decimal Frete { get; set; }
    public decimal Seguro { get; set; }
    public decimal OutrasDespesas { get; set; }
    public decimal ValorProdutos { get; set; }
    public decimal Descontos { get; set; }
    public decimal ValorNota { get; set; }
}

/// <summary>
/// Carrier, vehicle and first-volume data; Quantidade holds qVol as text while the weights are
/// parsed decimals.
/// </summary>
public sealed class NfeTransporteImportado
{
    public string Nome { get; set; } = "";
    public string CpfCnpj { get; set; } = "";
    public string Placa { get; set; } = "";
    public string UfPlaca { get; set; } = "";
    public string Antt { get; set; } = "";
    public string Quantidade { get; set; } = "";
    public string Especie { get; set; } = "";
    public string Marca { get; set; } = "";
    public decimal PesoBruto { get; set; }
    public decimal PesoLiquido { get; set; }
}

public sealed class NfeDuplicataImportada
{
    public string Numero { get; set; } = "";
    public string Vencimento { get; set; } = "";
    public decimal Valor { get; set; }
}
