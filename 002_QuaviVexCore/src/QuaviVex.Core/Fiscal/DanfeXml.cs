/*
 * Reads an authorized NF-e XML (the signed note plus the SEFAZ reply) into a flat DanfeNota model
 * for printing a DANFE. Ler parses the text and hands the document to Parse. Parse first requires
 * <infNFe>, then fills the model section by section: ide, emitter, recipient, items, totals,
 * ISSQN, transport, duplicates, complementary text, and finally the protocol, which is looked up
 * from the root. Every lookup goes through Buscar, Texto and Dec, which match by local name and so
 * ignore namespaces, so a missing element yields "" or 0 instead of an error. The formatting
 * helpers turn raw values into display strings and return the input unchanged when it does not fit
 * the expected shape.
 */
using System.Globalization;
using System.Xml.Linq;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Lê a NF-e na forma de autorização (<nfeProc>) e monta o modelo do DANFE,
/// a partir do XML assinado + o retorno da SEFAZ.
/// </summary>
public static class DanfeXml
{
    public static DanfeNota Ler(string xml) => Parse(XDocument.Parse(xml));

    public static DanfeNota Parse(XDocument doc)
    {
        // Buscar scans all descendants of the root, so this works whether the root is <nfeProc> or
        // a bare <NFe>. This is the only element whose absence aborts the parse.
        var inf = Buscar(doc.Root, "infNFe") ?? throw new InvalidOperationException("XML inválido: <infNFe> não encontrado.");

        var n = new DanfeNota();

        var id = (string?)inf.Attribute("Id") ?? "";
        // Keeps only the digits of the Id attribute, which drops any letter prefix; for example
        // "NFe123" gives "123". With no Id the key stays "".
        n.ChaveAcesso = new string(id.Where(char.IsDigit).ToArray());

        // Without <ide>, the fields below keep their "" defaults.
        var ide = Buscar(inf, "ide");
        if (ide != null)
        {
            n.NaturezaOperacao = Texto(ide, "natOp");
            n.Numero = Texto(ide, "nNF");
            n.Serie = Texto(ide, "serie");
            n.Modelo = Texto(ide, "mod");
            n.TipoOperacao = Texto(ide, "tpNF"); // 0 = entrada, 1 = saída
            // dhEmi is tried before dEmi. A value containing 'T' becomes date and time in local
            // time, while a date-only value becomes dd/MM/yyyy.
            n.DataEmissao = FormatarData(Texto(ide, "dhEmi", "dEmi"));
            n.DataSaidaEntrada = FormatarDataCurta(Texto(ide, "dhSaiEnt", "dSaiEnt"));
            // When dhSaiEnt is missing, an empty string fails to parse, so FormatarHora falls back
            // to the separate hSaiEnt text.
            n.HoraSaida = FormatarHora(Texto(ide, "dhSaiEnt"), Texto(ide, "hSaiEnt"));
        }

        var emit = Buscar(inf, "emit");
        n.Emitente = LerEmpresa(emit);
        // Texto also searches deeper descendants, so IM is found anywhere under <emit>.
        n.InscricaoMunicipal = emit != null ? Texto(emit, "IM") : "";

        // A missing <dest> gives an empty DanfeEmpresa with all fields "".
        n.Destinatario = LerEmpresa(Buscar(inf, "dest"));

        // ---------------- Itens
        foreach (var det in Todos(inf, "det"))
        {
            var prod = Buscar(det, "prod");
            var imposto = Buscar(det, "imposto");
            // An item without <prod> is skipped entirely. A missing <imposto> is tolerated, and
            // its tax fields stay 0.
            if (prod == null) continue;

            var p = new DanfeProduto
            {
                Codigo = Texto(prod, "cProd"),
                Descricao = Texto(prod, "xProd"),
                Ncm = Texto(prod, "NCM"),
                Cfop = Texto(prod, "CFOP"),
                Unidade = Texto(prod, "uCom"),
                Quantidade = Dec(prod, "qCom"),
                ValorUnitario = Dec(prod, "vUnCom"),
                ValorTotal = Dec(prod, "vProd"),
            };

            // ICMS — o nó interno varia conforme o CST/CSOSN (ICMS00, ICMS40...).
            var icmsPai = imposto != null ? Buscar(imposto, "ICMS") : null;
            // Only the first child of <ICMS> is read, because the wrapper holds one group whose
            // name varies.
            var icms = icmsPai?.Elements().FirstOrDefault();
            if (icms != null)
            {
                // CST is tried before CSOSN, so whichever the group carries is used.
                p.Cst = Texto(icms, "CST", "CSOSN");
                p.BaseIcms = Dec(icms, "vBC");
                p.ValorIcms = Dec(icms, "vICMS");
                p.AliquotaIcms = Dec(icms, "pICMS");
            }

            // Only the IPITrib group is read. Items carrying any other IPI group keep ValorIpi and
            // AliquotaIpi at 0.
            var ipi = imposto != null ? Buscar(imposto, "IPITrib") : null;
            if (ipi != null)
            {
                p.ValorIpi = Dec(ipi, "vIPI");
                p.AliquotaIpi = Dec(ipi, "pIPI");
            }

            n.Produtos.Add(p);
        }

        // ---------------- Totais
        var tot = Buscar(inf, "ICMSTot");
        // Without <ICMSTot>, Totais keeps the all-zero instance it was built with.
        if (tot != null)
        {
            n.Totais = new DanfeTotais
            {
                BaseIcms = Dec(tot, "vBC"),
                ValorIcms = Dec(tot, "vICMS"),
                BaseIcmsST = Dec(tot, "vBCST"),
                ValorIcmsST = Dec(tot, "vST"),
                ValorProdutos = Dec(tot, "vProd"),
                ValorFrete = Dec(tot, "vFrete"),
                ValorSeguro = Dec(tot, "vSeg"),
                Desconto = Dec(tot, "vDesc"),
                OutrasDespesas = Dec(tot, "vOutro"),
                ValorIpi = Dec(tot, "vIPI"),
                ValorNota = Dec(tot, "vNF"),
            };
        }

        // Prestação de serviço (modelo de NF-e de serviços)
        var servi = Buscar(inf, "ISSQNtot");
        if (servi != null)
        {
            n.TotalServicos = Dec(servi, "vServ");
            n.BaseIssqn = Dec(servi, "vBC");
            n.ValorIssqn = Dec(servi, "vISS");
        }

        // ---------------- Transporte
        var transp = Buscar(inf, "transp");
        if (transp != null)
        {
            // Transporte is created with the model, so its properties can be set without a null
            // check.
            n.Transporte.Modalidade = Texto(transp, "modFrete");

            var transporta = Buscar(transp, "transporta");
            if (transporta != null)
            {
                n.Transporte.Nome = Texto(transporta, "xNome");
                // CNPJ is tried before CPF. The text is stored as read, without the FormatarDoc
                // mask used for emitter and recipient.
                n.Transporte.CpfCnpj = Texto(transporta, "CNPJ", "CPF");
                n.Transporte.InscricaoEstadual = Texto(transporta, "IE");
                n.Transporte.Endereco = Texto(transporta, "xEnder");
                n.Transporte.Municipio = Texto(transporta, "xMun");
                n.Transporte.Uf = Texto(transporta, "UF");
            }

            var veic = Buscar(transp, "veicTransp");
            if (veic != null)
            {
                n.Transporte.Placa = Texto(veic, "placa");
                n.Transporte.UfPlaca = Texto(veic, "UF");
                n.Transporte.CodigoAntt = Texto(veic, "RNTC");
            }

            // Only the first <vol> found is read. Its quantities and weights are kept as text.
            var vol = Buscar(transp, "vol");
            if (vol != null)
            {
                n.Transporte.Quantidade = Texto(vol, "qVol");
                n.Transporte.Especie = Texto(vol, "esp");
                n.Transporte.Marca = Texto(vol, "marca");
                n.Transporte.Numeracao = Texto(vol, "nVol");
                n.Transporte.PesoBruto = Texto(vol, "pesoB");
                n.Transporte.PesoLiquido = Texto(vol, "pesoL");
            }
        }

        // ---------------- Cobrança / duplicatas
        foreach (var dup in Todos(inf, "dup"))
        {
            // Duplicates are added in document order from anywhere under <infNFe>, with the due
            // date shortened to dd/MM/yyyy.
            n.Duplicatas.Add(new DanfeDuplicata
            {
                Numero = Texto(dup, "nDup"),
                Vencimento = FormatarDataCurta(Texto(dup, "dVenc")),
                Valor = Dec(dup, "vDup"),
            });
        }

        // ---------------- Informações complementares
        var infAdic = Buscar(inf, "infAdic");
        if (infAdic != null)
        {
            // A missing child gives "", which NormalizarQuebras returns unchanged.
            n.InformacoesAdicionais = NormalizarQuebras(Texto(infAdic, "infCpl"));
            n.InformacoesFisco = NormalizarQuebras(Texto(infAdic, "infAdFisco"));
        }

        // ---------------- Protocolo de autorização
        var prot = Buscar(doc.Root, "protNFe");
        // The protocol is searched from the document root rather than from infNFe, because in the
        // authorized form it lies outside the signed note.
        if (prot != null)
        {
            n.NumeroProtocolo = Texto(prot, "nProt");
            n.Situacao = Texto(prot, "xMotivo");          // "Autorizado o uso da NF-e"
            var data = FormatarData(Texto(prot, "dhRecbto"));
            // Combines the number and the formatted receipt time, for example nProt "123" gives
            // "123 - " followed by that time. With no number it stays "" even if a date exists.
            n.ProtocoloAutorizacao = string.IsNullOrEmpty(n.NumeroProtocolo) ? "" : $"{n.NumeroProtocolo} - {data}";
        }

        return n;
    }

    // ------------------------------------------------------------------ utilidades

    private static DanfeEmpresa LerEmpresa(XElement? e)
    {
        // A null element gives a company whose fields are all "".
        if (e == null) return new DanfeEmpresa();

        // The address group name depends on the role, so enderEmit, enderDest and a plain ender
        // are tried in that order and the first one found wins.
        var ender = Buscar(e, "enderEmit") ?? Buscar(e, "enderDest") ?? Buscar(e, "ender");

        return new DanfeEmpresa
        {
            CpfCnpj = FormatarDoc(Texto(e, "CNPJ", "CPF")),
            Nome = Texto(e, "xNome"),
            NomeFantasia = Texto(e, "xFant"),
            InscricaoEstadual = Texto(e, "IE"),
            InscricaoEstadualST = Texto(e, "IEST"),
            Logradouro = ender == null ? "" : Texto(ender, "xLgr"),
            Numero = ender == null ? "" : Texto(ender, "nro"),
            Complemento = ender == null ? "" : Texto(ender, "xCpl"),
            Bairro = ender == null ? "" : Texto(ender, "xBairro"),
            Municipio = ender == null ? "" : Texto(ender, "xMun"),
            Uf = ender == null ? "" : Texto(ender, "UF"),
            Cep = ender == null ? "" : FormatarCep(Texto(ender, "CEP")),
            Telefone = ender == null ? "" : FormatarFone(Texto(ender, "fone")),
        };
    }

    /// <summary>Procura um elemento pelo nome local (ignora namespace e aceita nulls).</summary>
    private static XElement? Buscar(XElement? raiz, string nome) =>
        raiz?.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);

    /// <summary>
    /// Returns every match lazily in document order. Unlike Buscar, it needs a non-null root.
    /// </summary>
    private static IEnumerable<XElement> Todos(XElement raiz, string nome) =>
        raiz.Descendants().Where(x => x.Name.LocalName == nome);

    /// <summary>Devolve o texto do primeiro elemento filho/neto que bate com o nome.</summary>
    private static string Texto(XElement raiz, params string[] nomes)
    {
        // Names are tried in the order given, so the first listed takes precedence. For each name
        // a direct child is preferred over a deeper element with the same name.
        foreach (var nome in nomes)
        {
            var el = raiz.Elements().FirstOrDefault(x => x.Name.LocalName == nome)
                     ?? raiz.Descendants().FirstOrDefault(x => x.Name.LocalName == nome);
            // Value joins all descendant text, which is then trimmed.
            if (el != null) return el.Value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Uses invariant culture, so "12.50" gives 12.50. Empty or unparseable text becomes 0 instead
    /// of throwing.
    /// </summary>
    private static decimal Dec(XElement raiz, params string[] nomes) =>
        decimal.TryParse(Texto(raiz, nomes), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    private static string FormatarData(string v)
    {
        // Blank input returns "" instead of attempting a parse.
        if (string.IsNullOrWhiteSpace(v)) return "";
        // AssumeUniversal only applies when the text has no offset. With a 'T' the instant is
        // converted to the machine's local zone and formatted in the current culture. A date-only
        // value is formatted as parsed, so its day does not shift. Unparseable text is returned as
        // is.
        return DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
            ? (v.Contains('T') ? dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
            : v;
    }

    private static string FormatarDataCurta(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        // The value is not converted to local time, so the day shown is the one in the text's own
        // offset.
        return DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : v;
    }

    /// <summary>
    /// When dataHora parses, the time is converted to the machine's local zone. Otherwise the
    /// fallback is trimmed and returned, or "" if it is also empty.
    /// </summary>
    private static string FormatarHora(string dataHora, string horaAvulsa = "")
    {
        // Usa a hora do dhSaiEnt; sem ele (leiaute antigo), cai no hSaiEnt avulso.
        return DateTimeOffset.TryParse(dataHora, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
            ? dt.ToLocalTime().ToString("HH:mm:ss")
            : horaAvulsa.Trim();
    }

    private static string FormatarCep(string cep)
    {
        var d = new string(cep.Where(char.IsDigit).ToArray());
        // Eight digits get a hyphen after the fifth, so "12345678" becomes "12345-678". Any other
        // length returns the original text.
        return d.Length == 8 ? d.Substring(0, 5) + "-" + d[5..] : cep;
    }

    /// <summary>Formata telefone pra (99) 99999-9999 (11 dígitos) ou (99) 9999-9999 (10).</summary>
    private static string FormatarFone(string fone)
    {
        // Non-digits are stripped before counting, so "(11) 98765 4321" counts as 11 digits and
        // becomes "(11) 98765-4321". Other lengths return the original text.
        var d = new string((fone ?? "").Where(char.IsDigit).ToArray());
        return d.Length switch
        {
            11 => $"({d[..2]}) {d[2..7]}-{d[7..]}",
            10 => $"({d[..2]}) {d[2..6]}-{d[6..]}",
            _ => fone ?? ""
        };
    }

    private static string FormatarDoc(string doc)
    {
        // 14 digits get the CNPJ mask, so "12345678000190" becomes "12.345.678/0001-90". 11 digits
        // get the CPF mask, so "12345678901" becomes "123.456.789-01". Any other length returns
        // the input unchanged.
        var d = new string((doc ?? "").Where(char.IsDigit).ToArray());
        return d.Length switch
        {
            14 => $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}",
            11 => $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}",
            _ => doc ?? ""
        };
    }

    /// <summary>
    /// As informações complementares da NF-e podem trazer os separadores como
    /// literais "\r\n" — até escapados duas vezes ("\\r\\n"). Troca tudo por quebras
    /// reais e descarta as linhas vazias.
    /// </summary>
    private static string NormalizarQuebras(string texto)
    {
        // Null or empty input is returned as is.
        if (string.IsNullOrEmpty(texto)) return texto;
        texto = texto
            .Replace("\\r\\n", "\n")   // ainda escapado (dupla barra)
            .Replace("\\n", "\n")
            .Replace("\\r", "\n")
            .Replace("\\t", " ");
        // Ordinais "1º"/"8ª" chegam como "1o"/"8a". Só em fim de
        // palavra com dígito antes — não pega "x = vBC o" (separado por espaço).
        texto = System.Text.RegularExpressions.Regex.Replace(texto, @"(\d)o\b", "$1º");
        // The word boundary means a trailing "a" after a digit is only replaced when nothing
        // alphanumeric follows, so "8a vara" becomes "8ª vara" but "10a5" is left alone.
        texto = System.Text.RegularExpressions.Regex.Replace(texto, @"(\d)a\b", "$1ª");
        // Each line is trimmed and blank lines are dropped, so runs of breaks collapse to single
        // "\n" separators.
        var linhas = texto.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
        return string.Join("\n", linhas);
    }
}

/// <summary>Modelo simplificado da NF-e, suficiente pra montar o DANFE.</summary>
public sealed class DanfeNota
{
    /// <summary>
    /// Holds digits only, taken from the Id attribute.
    /// </summary>
    public string ChaveAcesso { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Modelo { get; set; } = "";
    /// <summary>
    /// Already-formatted display text, not a date type.
    /// </summary>
    public string DataEmissao { get; set; } = "";
    public string DataSaidaEntrada { get; set; } = "";
    public string TipoOperacao { get; set; } = "";
    public string HoraSaida { get; set; } = "";
    public string InscricaoMunicipal { get; set; } = "";
    /// <summary>
    /// Built from NumeroProtocolo and the receipt time. It is "" when there is no protocol number.
    /// </summary>
    public string ProtocoloAutorizacao { get; set; } = "";
    public string NumeroProtocolo { get; set; } = "";
    public string Situacao { get; set; } = "";
    public decimal TotalServicos { get; set; }
    public decimal BaseIssqn { get; set; }
    public decimal ValorIssqn { get; set; }

    /// <summary>
    /// Nested objects are created here, so readers never see null, and Parse writes into Transporte
    /// in place.
    /// </summary>
    public DanfeEmpresa Emitente { get; set; } = new();
    public DanfeEmpresa Destinatario { get; set; } = new();
    public DanfeTransporte Transporte { get; set; } = new();
    public DanfeTotais Totais { get; set; } = new();
    /// <summary>
    /// Get-only. Parse appends items in document order.
    /// </summary>
    public List<DanfeProduto> Produtos { get; } = new();
    public List<DanfeDuplicata> Duplicatas { get; } = new();

    public string InformacoesAdicionais { get; set; } = "";
    public string InformacoesFisco { get; set; } = "";
}

public sealed class DanfeEmpresa
{
    public string CpfCnpj { get; set; } = "";
    public string Nome { get; set; } = "";
    public string NomeFantasia { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string InscricaoEstadualST { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";

    /// <summary>
    /// Joins only the non-blank parts, so "Rua X", "10" and "" give "Rua X, 10".
    /// </summary>
    public string EnderecoCompleto => string.Join(", ",
        new[] { Logradouro, Numero, Complemento }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>
/// Tax values come from the first ICMS group and from IPITrib, and they stay 0 when those groups
/// are absent.
/// </summary>
public sealed class DanfeProduto
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Ncm { get; set; } = "";
    public string Cst { get; set; } = "";
    public string Cfop { get; set; } = "";
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorTotal { get; set; }
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal AliquotaIcms { get; set; }
    public decimal AliquotaIpi { get; set; }
}

/// <summary>
/// All values are 0 unless &lt;ICMSTot&gt; was present.
/// </summary>
public sealed class DanfeTotais
{
    public decimal BaseIcms { get; set; }
    public decimal ValorIcms { get; set; }
    public decimal BaseIcmsST { get; set; }
    public decimal ValorIcmsST { get; set; }
    public decimal ValorProdutos { get; set; }
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal Desconto { get; set; }
    public decimal OutrasDespesas { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal ValorNota { get; set; }
}

public sealed class DanfeTransporte
{
    public string Modalidade { get; set; } = "";      // modFrete: 0=emitente, 1=destinatário, 9=sem frete...
    public string Nome { get; set; } = "";
    public string CpfCnpj { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Placa { get; set; } = "";
    public string UfPlaca { get; set; } = "";
    public string CodigoAntt { get; set; } = "";
    public string Quantidade { get; set; } = "";
    public string Especie { get; set; } = "";
    public string Marca { get; set; } = "";
    public string Numeracao { get; set; } = "";
    public string PesoBruto { get; set; } = "";
    public string PesoLiquido { get; set; } = "";

    /// <summary>
    /// Known modFrete codes map to labels. Any other code, including "", passes through unchanged.
    /// </summary>
    public string FretePorConta => Modalidade switch
    {
        "0" => "0-EMITENTE",
        "1" => "1-DEST/REM",
        "2" => "2-TERCEIROS",
        "3" => "3-PRÓPRIO/REM",
        "4" => "4-PRÓPRIO/DEST",
        "9" => "9-SEM FRETE",
        _ => Modalidade,
    };
}

public sealed class DanfeDuplicata
{
    public string Numero { get; set; } = "";
    /// <summary>
    /// Holds dd/MM/yyyy text, or the raw text when it did not parse.
    /// </summary>
    public string Vencimento { get; set; } = "";
    public decimal Valor { get; set; }
}
