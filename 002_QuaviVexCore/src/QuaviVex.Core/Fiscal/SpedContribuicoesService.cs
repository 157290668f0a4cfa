/*
 * Builds the EFD Contribuições text file for one month from the authorized NF-e and NFC-e stored
 * in the database, and returns it with totals and a readable summary. CarregarNotas reads rows,
 * filters them by issue date and hands each XML to Parsear, which fills DocLido and ItemPc
 * records. Gerar walks those records once, accumulating PIS/COFINS totals, participants, units and
 * products while buffering block C lines. It then writes blocks 0, A, C, D, F, I, M, P and 1 in
 * file order, closing each with a line count.
 */
using System.Globalization;
using System.Xml.Linq;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// EFD Contribuições (PIS/COFINS). Lê as NF-e (55) e NFC-e (65) autorizadas do período e monta o
/// arquivo com os CSTs, bases e alíquotas que vêm no XML de cada nota.
///
///   0000, 0001, 0100 (contador), 0110 (regime), 0140, 0150 (clientes), 0190, 0200 (produtos + NCM);
///   C001 > C010 > C100 (doc) > C170 (item da NF-e) ou C175 (NFC-e consolidada);
///   M001 > M200/M210 (PIS) e M600/M610 (COFINS);
///   blocos A, D, F, I, P e 1 sem movimento.
///
/// Se nenhuma NF-e/NFC-e do período estiver autorizada, o arquivo sai só com os registros de abertura
/// e fechamento. A pessoa confere o arquivo no PVA antes de usar.
/// </summary>
public static class SpedContribuicoesService
{
    /// <summary>
    /// Used to parse issue dates and XML amounts, so a dot is always the decimal separator whatever
    /// the machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the file for month mes of ano. Block C is buffered in a separate SpedTexto because
    /// block 0 must come first in the file, yet its 0150/0190/0200 lines can only be written after
    /// every note has been scanned.
    /// </summary>
    public static SpedResultado Gerar(int ano, int mes)
    {
        var ini = new DateTime(ano, mes, 1);
        // Last day of the month: first day plus one month minus one day, so 28 to 31 depending on
        // the month.
        var fim = ini.AddMonths(1).AddDays(-1);
        var emp = EmpresaRepositorio.Atual();
        // Any regime text containing "real", in any case, selects the non-cumulative branch; null,
        // empty or any other text falls to the cumulative branch.
        bool regimeReal = (emp.RegimeTributario ?? "").ToLowerInvariant().Contains("real");

        // incidência no 0110: 1 = Lucro Real (não-cumulativo), 2 = Presumido (cumulativo).
        string indEscrituracao = regimeReal ? "1" : "2";
        // These regime rates feed only the M210/M610 lines; item and C175 rates come from each
        // note's XML.
        decimal aliqPis = regimeReal ? 1.65m : 0.65m;
        decimal aliqCofins = regimeReal ? 7.60m : 3.00m;
        string codCredPis = regimeReal ? "01" : "51";   // 01 = não-cumulativa, alíq. básica; 51 = cumulativa, alíq. básica
        string codCredCofins = regimeReal ? "01" : "51";

        // Notes arrive already filtered to the period and sorted by issue date.
        var notas = CarregarNotas(ini, fim);

        var arq = new SpedTexto();
        // Participants keyed by code; the first document seen for a code supplies its 0150 data.
        var parts = new Dictionary<string, DocLido>();
        var itensPc = new Dictionary<string, ItemPc>();
        // Case-insensitive, so "UN" and "un" become a single 0190 line.
        var unidades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pisNaoTrib = new Dictionary<string, decimal>();   // CST saída não alcançada → M400/M800
        var cofinsNaoTrib = new Dictionary<string, decimal>();
        // baseTributada and baseTributavelC hold the PIS and COFINS bases only from items whose
        // CST generates a debit; receita sums every item's value.
        decimal receita = 0, pisTotal = 0, cofinsTotal = 0, baseTributada = 0, baseTributavelC = 0;
        decimal valorDocs = 0;

        // cabeçalho
        arq.Reg("0000","006","0","0","",
            SpedTexto.D(ini), SpedTexto.D(fim), emp.RazaoSocial,
            Formatadores.LimparDocumento(emp.Cnpj), emp.Uf, emp.CodMunicipio,
            "", "00", "0");
        arq.Reg("0001", "0");
        arq.Reg("0100", emp.ContadorNome, SpedTexto.So(emp.ContadorCpf), emp.ContadorCrc, "",
            SpedTexto.So(emp.Cep), emp.Logradouro, emp.Numero, emp.Complemento, emp.Bairro,
            SpedTexto.So(emp.Telefone), "", emp.ContadorEmail, emp.CodMunicipio);
        // Under the real regime the second and third fields are "1" and the fourth empty;
        // otherwise the second and third are empty and the fourth is "9".
        arq.Reg("0110", indEscrituracao, regimeReal ? "1" : "", regimeReal ? "1" : "", regimeReal ? "" : "9");
        arq.Reg("0140", "0001", emp.RazaoSocial, Formatadores.LimparDocumento(emp.Cnpj),
            emp.Uf, SpedTexto.So(emp.InscricaoEstadual), emp.CodMunicipio, "", "");

        var bc = new SpedTexto();
        bc.Reg("C001", "0");
        // Opens the single establishment of block C under the company CNPJ digits.
        bc.Reg("C010", Formatadores.LimparDocumento(emp.Cnpj), "2");

        foreach (var d in notas)
        {
            // valorDocs is summed here but is not read again in this method.
            valorDocs += d.ValorDoc;
            bool consumidor = d.Modelo == "65";
            // NFC-e de consumidor final não tem destinatário identificado → no C100 o código do
            // participante fica vazio.
            string codPart = consumidor ? "" : d.CodPart;
            // Only non-empty codes are kept, so NFC-e never produce a 0150 line.
            if (codPart.Length > 0 && !parts.ContainsKey(codPart)) parts[codPart] = d;

            // acumula e cataloga
            foreach (var it in d.Itens)
            {
                receita += it.VlItem;
                // An item with a debit CST adds its XML base and value to the totals; any other
                // CST goes to AcumRecSemDebito, which keeps only CSTs 04, 06, 07, 08 and 09, so
                // CSTs such as 49 or an empty CST add to receita and nothing else.
                if (Tributavel(it.CstPis))         { baseTributada += it.BcPis;    pisTotal += it.VlPis; }
                else                                 AcumRecSemDebito(pisNaoTrib, it.CstPis, it.VlItem);
                if (Tributavel(it.CstCofins))      { baseTributavelC += it.BcCofins; cofinsTotal += it.VlCofins; }
                else                                 AcumRecSemDebito(cofinsNaoTrib, it.CstCofins, it.VlItem);

                if (!consumidor)
                {
                    // só NF-e 55 entra no 0200/0190
                    if (!itensPc.ContainsKey(it.CodItem)) itensPc[it.CodItem] = it;
                    // Items without a unit add no 0190 line.
                    if (it.Unid.Length > 0) unidades.Add(it.Unid);
                }
            }

            // C100 — documento
            bc.Reg("C100",
                "1",                        // saída
                "0",                        // emissão do próprio contribuinte
                codPart,
                d.Modelo,
                "00",                       // doc regular
                d.Serie, d.Numero, d.Chave,
                SpedTexto.D(d.DataEmissao), SpedTexto.D(d.DataEmissao),
                SpedTexto.N(d.ValorDoc, 2),
                "0",                        // pagamento à vista
                SpedTexto.Nz(d.ValorDesconto, 2),
                "",                         // sem abatimento não tributado
                SpedTexto.Nz(d.ValorMerc, 2),
                "0",                        // frete por conta do emitente
                SpedTexto.Nz(d.ValorFrete, 2),
                SpedTexto.Nz(d.ValorSeg, 2),
                SpedTexto.Nz(d.ValorOutros, 2),
                "", "", "", "", "",          // base/valores de ICMS e IPI vazios
                SpedTexto.Nz(d.VlPis, 2), SpedTexto.Nz(d.VlCofins, 2),
                "", "");

            // NFC-e items are reported only through C175, and continue skips the per-item C170
            // loop.
            if (consumidor)
            {
                // NFC-e → C175 consolidado por CFOP + CST/alíquota de PIS e COFINS.
                foreach (var grupo in d.Itens.GroupBy(it => (it.Cfop, it.CstPis, it.AliqPis, it.CstCofins, it.AliqCofins)))
                {
                    // All items in a group share the grouping key, so the first item supplies
                    // CFOP, CSTs and rates. Example: three items with the same CFOP and the same
                    // PIS/COFINS CST and rate become one C175 whose value, discount, bases and
                    // amounts are the sums of the three.
                    var it = grupo.First();
                    bc.Reg("C175",
                        it.Cfop,
                        SpedTexto.N(grupo.Sum(x => x.VlItem), 2),
                        SpedTexto.Nz(grupo.Sum(x => x.VlDesc), 2),
                        it.CstPis, SpedTexto.Nz(grupo.Sum(x => x.BcPis), 2), SpedTexto.Nz(it.AliqPis, 4),
                        "", "", SpedTexto.Nz(grupo.Sum(x => x.VlPis), 2), it.CstCofins,
                        SpedTexto.Nz(grupo.Sum(x => x.BcCofins), 2), SpedTexto.Nz(it.AliqCofins, 4), "", "",
                        SpedTexto.Nz(grupo.Sum(x => x.VlCofins), 2), "", "");
                }
                continue;
            }

            // Item numbering restarts at 1 for each document.
            int num = 0;
            foreach (var it in d.Itens)
            {
                num++;
                bc.Reg("C170",
                    num.ToString(),
                    it.CodItem, "",                       // código do item + descrição complementar (vazia)
                    SpedTexto.N(it.Qtd, 5), it.Unid,
                    SpedTexto.N(it.VlItem, 2), SpedTexto.Nz(it.VlDesc, 2),
                    "0",                                  // movimentação física
                    "", it.Cfop,                          // CST ICMS (vazio) · CFOP
                    "", "", "", "", "", "", "",           // natureza + ICMS e ICMS ST vazios
                    "0",                                  // período de apuração do IPI
                    "", "", "", "", "",                   // IPI vazio
                    it.CstPis,
                    SpedTexto.Nz(it.BcPis, 2), SpedTexto.Nz(it.AliqPis, 4), "", "",
                    SpedTexto.Nz(it.VlPis, 2),
                    it.CstCofins,
                    SpedTexto.Nz(it.BcCofins, 2), SpedTexto.Nz(it.AliqCofins, 4), "", "",
                    SpedTexto.Nz(it.VlCofins, 2), "");    // código da conta
            }
        }

        // bloco 0: participantes e produtos
        foreach (var p in parts.Values.OrderBy(v => v.CodPart))
            arq.Reg("0150", p.CodPart, p.DestNome, "1058",
                Formatadores.LimparDocumento(p.DestCnpj), SpedTexto.So(p.DestCpf),
                SpedTexto.So(p.DestIe), p.DestCodMun, "", p.DestEnd, p.DestNum, "", p.DestBairro);
        // Each unit is written as both its code and its description.
        foreach (var u in unidades.OrderBy(x => x))
            arq.Reg("0190", u, u);
        foreach (var p in itensPc.Values.OrderBy(v => v.CodItem))
            arq.Reg("0200", p.CodItem, p.Descr, SpedTexto.So(p.CodBarra), "", p.Unid, "00", p.Ncm, "", "", "", "");

        // fecha 0
        arq.Reg("0990", (arq.QtdBloco('0') + 1).ToString());

        // bloco A (serviços): sem movimento
        BlocoVazio(arq, "A");

        // bloco C: documentos de venda
        foreach (var linha in bc.Linhas) arq.Reg(linha);
        // QtdBloco runs before C990 is added, so the +1 counts the closing line itself in the
        // block total.
        arq.Reg("C990", (arq.QtdBloco('C') + 1).ToString());

        // bloco D: transportes de passageiros/cargas (sem movimento)
        BlocoVazio(arq, "D");

        // bloco F: sem movimento
        BlocoVazio(arq, "F");

        // bloco I (operações de instituição financeira/seguradora): sem movimento
        BlocoVazio(arq, "I");

        // bloco M (apuração de PIS/COFINS): o layout das linhas M200/M600 segue o regime do 0110.
        arq.Reg("M001", "0");
        // Under the real regime the PIS total fills the 1st, 4th, 7th and 12th fields; under the
        // cumulative regime the first seven fields are zero and the total fills the 8th, 11th and
        // 12th.
        if (regimeReal)
            arq.Reg("M200",
                SpedTexto.N(pisTotal, 2), "0", "0", SpedTexto.N(pisTotal, 2), "0", "0",
                SpedTexto.N(pisTotal, 2), "0", "0", "0", "0", SpedTexto.N(pisTotal, 2));
        else
            arq.Reg("M200",
                "0", "0", "0", "0", "0", "0", "0",
                SpedTexto.N(pisTotal, 2), "0", "0", SpedTexto.N(pisTotal, 2), SpedTexto.N(pisTotal, 2));
        // M210 is written only when some PIS was found. Its contribution is the XML sum, not base
        // times aliqPis, so the two can disagree if notes used another rate.
        if (pisTotal > 0)
            arq.Reg("M210", codCredPis, SpedTexto.N(baseTributada, 2), SpedTexto.N(baseTributada, 2), "0", "0",
                SpedTexto.N(baseTributada, 2), SpedTexto.N(aliqPis, 4), "", "",
                SpedTexto.N(pisTotal, 2), "0", "0", "0", "0", SpedTexto.N(pisTotal, 2));
        // One M400/M410 pair per non-debit CST, in ascending CST order, carrying the summed item
        // values.
        foreach (var kv in pisNaoTrib.OrderBy(k => k.Key))
        {
            arq.Reg("M400", kv.Key, SpedTexto.N(kv.Value, 2), "", "");
            arq.Reg("M410", NaturezaReceita(kv.Key), SpedTexto.N(kv.Value, 2), "", "");
        }

        // COFINS: mesma regra do PIS
        if (regimeReal)
            arq.Reg("M600",
                SpedTexto.N(cofinsTotal, 2), "0", "0", SpedTexto.N(cofinsTotal, 2), "0", "0",
                SpedTexto.N(cofinsTotal, 2), "0", "0", "0", "0", SpedTexto.N(cofinsTotal, 2));
        else
            arq.Reg("M600",
                "0", "0", "0", "0", "0", "0", "0",
                SpedTexto.N(cofinsTotal, 2), "0", "0", SpedTexto.N(cofinsTotal, 2), SpedTexto.N(cofinsTotal, 2));
        // Same rule as M210: COFINS detail only when the COFINS total is positive.
        if (cofinsTotal > 0)
            arq.Reg("M610", codCredCofins, SpedTexto.N(baseTributavelC, 2), SpedTexto.N(baseTributavelC, 2), "0", "0",
                SpedTexto.N(baseTributavelC, 2), SpedTexto.N(aliqCofins, 4), "", "",
                SpedTexto.N(cofinsTotal, 2), "0", "0", "0", "0", SpedTexto.N(cofinsTotal, 2));
        // M800/M810 mirror M400/M410 for COFINS, again in ascending CST order.
        foreach (var kv in cofinsNaoTrib.OrderBy(k => k.Key))
        {
            arq.Reg("M800", kv.Key, SpedTexto.N(kv.Value, 2), "", "");
            arq.Reg("M810", NaturezaReceita(kv.Key), SpedTexto.N(kv.Value, 2), "", "");
        }
        // As with C990, the +1 includes M990 itself in the count.
        arq.Reg("M990", (arq.QtdBloco('M') + 1).ToString());

        // bloco P (contribuição previdenciária sobre a receita): sem movimento
        BlocoVazio(arq, "P");

        // bloco 1: sem movimento
        arq.Reg("1001", "1");
        // Block 1 has only its opener and closer, so the count here is 2.
        arq.Reg("1990", (arq.QtdBloco('1') + 1).ToString());

        // All blocks are written by this point; Gerar on arq assembles the final text.
        string texto = arq.Gerar();

        // The summary uses Brazilian formatting, so a value of 1234.5 prints as "1.234,50".
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        string resumo = $"Competência {mes:00}/{ano} · {notas.Count} nota(s) · receita R$ {receita.ToString("N2", pt)} · " +
                        $"PIS R$ {pisTotal.ToString("N2", pt)} · COFINS R$ {cofinsTotal.ToString("N2", pt)} · " +
                        $"regime {(regimeReal ? "não-cumulativo" : "cumulativo")}";
        // The fourth value is PIS plus COFINS together, taken from the XML amounts.
        return new SpedResultado(texto, notas.Count, receita, pisTotal + cofinsTotal, resumo);
    }

    /// <summary>
    /// One parsed NF-e or NFC-e: header, recipient and totals from the XML, plus its items. Fields
    /// default to empty strings or zero, so missing XML tags never leave nulls.
    /// </summary>
    private sealed class DocLido
    {
        public string Modelo = "", Serie = "", Numero = "", Chave = "", CodPart = "";
        public string DestCnpj = "", DestCpf = "", DestNome = "", DestIe = "", DestCodMun = "", DestEnd = "", DestNum = "", DestBairro = "";
        public string DataEmissaoTxt = "";
        public decimal ValorDoc, ValorMerc, ValorDesconto, ValorFrete, ValorSeg, ValorOutros, VlPis, VlCofins;
        public List<ItemPc> Itens = new();

        /// <summary>
        /// Parses the "dd/MM/yyyy" text produced by DataDe; empty or malformed text yields null,
        /// and such notes sort first in CarregarNotas.
        /// </summary>
        public DateTime? DataEmissao => DateTime.TryParseExact(DataEmissaoTxt, "dd/MM/yyyy",
            SpedContribuicoesService.Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// One item from a note's det element, with product data and the PIS/COFINS CST, base, rate and
    /// amount read from its tax groups.
    /// </summary>
    private sealed class ItemPc
    {
        public string CodItem = "", Descr = "", Ncm = "", Cest = "", CodBarra = "", Unid = "", Cfop = "";
        public string CstPis = "", CstCofins = "";
        public decimal Qtd, VlItem, VlDesc;
        public decimal BcPis, AliqPis, VlPis;
        public decimal BcCofins, AliqCofins, VlCofins;
    }

    // ------------------------------------------------------------------ tributação

    /// <summary>CST PIS/COFINS de SAÍDA tributável (geram débito): "01", "02", "03" e "05";
    /// demais = sem débito.</summary>
    private static bool Tributavel(string cst)
    {
        // Normalizes before comparing: " 1 " becomes "01" and null becomes "00", which is not a
        // debit CST.
        cst = (cst ?? "").Trim().PadLeft(2, '0');
        return cst == "01" || cst == "02" || cst == "03" || cst == "05";
    }

    /// <summary>Natureza da receita sem débito (linhas M410/M810). "904" para qualquer CST;
    /// o contador ajusta se a operação for outra.</summary>
    private static string NaturezaReceita(string cst) => "904";

    /// <summary>
    /// Adds valor to the running total for cst, creating the entry at zero on first use. CSTs
    /// outside 04 to 09 other than 05 are ignored here.
    /// </summary>
    private static void AcumRecSemDebito(Dictionary<string, decimal> d, string cst, decimal valor)
    {
        // Same normalization as Tributavel, so "4" and "04" share one entry.
        cst = (cst ?? "").Trim().PadLeft(2, '0');
        if (cst is "04" or "06" or "07" or "08" or "09")
            d[cst] = (d.TryGetValue(cst, out var b) ? b : 0m) + valor;
    }

    /// <summary>Bloco que fica sem movimento: abertura com indicador "sem dados" + fechamento com 2 linhas.</summary>
    private static void BlocoVazio(SpedTexto sped, string bloco)
    {
        // The "1" marks the block as having no data; 990 reports "2" because opener and closer are
        // the block's only lines.
        sped.Reg(bloco + "001", "1");
        sped.Reg(bloco + "990", "2");
    }

    /// <summary>
    /// Every authorized 55/65 row is read, and the period filter runs in memory because DataEmissao
    /// is stored as text.
    /// </summary>
    private static List<DocLido> CarregarNotas(DateTime ini, DateTime fim)
    {
        using var conn = Db.Abrir();
        var rows = conn.Query<(int Id, string Modelo, string DataEmissao, string XmlAutorizado, string XmlAssinado)>(
            "SELECT Id, Modelo, DataEmissao, XmlAutorizado, XmlAssinado FROM NotasFiscais " +
            "WHERE Status='AUTORIZADA' AND Modelo IN ('55','65')").ToList();

        var docs = new List<DocLido>();
        foreach (var r in rows)
        {
            if (!DentroPeriodo(r.DataEmissao, ini, fim)) continue;
            // The authorized XML is preferred; the signed XML is used only when the authorized one
            // is blank.
            string xml = !string.IsNullOrWhiteSpace(r.XmlAutorizado) ? r.XmlAutorizado : r.XmlAssinado;
            if (string.IsNullOrWhiteSpace(xml)) continue;   // sem XML guardado é pulado
            try { var d = Parsear(xml); if (d != null) docs.Add(d); }
            catch { /* XML ilegível é pulado */ }
        }
        // Ordering by the parsed issue date fixes the order of C100 lines and which document first
        // supplies each participant and product.
        return docs.OrderBy(d => d.DataEmissao).ToList();
    }

    /// <summary>
    /// Tries three text layouts in turn and compares by calendar day, with both ends inclusive;
    /// text matching none of them leaves the note out.
    /// </summary>
    private static bool DentroPeriodo(string s, DateTime ini, DateTime fim)
    {
        s = (s ?? "").Trim();
        foreach (var fmt in new[] { "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" })
            if (DateTime.TryParseExact(s, fmt, Inv, DateTimeStyles.None, out var d))
                return d.Date >= ini.Date && d.Date <= fim.Date;
        return false;
    }

    private static DocLido? Parsear(string xml)
    {
        var doc = XDocument.Parse(xml);
        // Searches by local name at any depth, so the namespace and any wrapper around infNFe do
        // not matter; without infNFe the XML yields no document.
        var inf = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
        if (inf == null) return null;

        // El and V accept null parents, so a note without dest or enderDest leaves those fields
        // empty instead of failing.
        var ide = El(inf, "ide"); var dest = El(inf, "dest"); var dEnder = El(dest, "enderDest");
        var tot = El(El(inf, "total"), "ICMSTot");

        var d = new DocLido
        {
            Modelo = V(ide, "mod"), Serie = V(ide, "serie"), Numero = V(ide, "nNF"),
            Chave = (inf.Attribute("Id")?.Value ?? "").Replace("NFe", ""),
            DataEmissaoTxt = DataDe(V(ide, "dhEmi"), V(ide, "dEmi")),
            DestCnpj = V(dest, "CNPJ"), DestCpf = V(dest, "CPF"), DestNome = V(dest, "xNome"),
            DestIe = V(dest, "IE"), DestCodMun = V(dEnder, "cMun"),
            DestEnd = V(dEnder, "xLgr"), DestNum = V(dEnder, "nro"), DestBairro = V(dEnder, "xBairro"),
            ValorDoc = Dec(V(tot, "vNF")), ValorMerc = Dec(V(tot, "vProd")), ValorDesconto = Dec(V(tot, "vDesc")),
            ValorFrete = Dec(V(tot, "vFrete")), ValorSeg = Dec(V(tot, "vSeg")), ValorOutros = Dec(V(tot, "vOutro")),
            VlPis = Dec(V(tot, "vPIS")), VlCofins = Dec(V(tot, "vCOFINS")),
        };
        // The participant code is the CNPJ digits when present, otherwise the CPF digits; an NFC-e
        // without a recipient gets an empty code.
        d.CodPart = Formatadores.LimparDocumento(d.DestCnpj).Length > 0
            ? Formatadores.LimparDocumento(d.DestCnpj) : SpedTexto.So(d.DestCpf);

        foreach (var det in Els(inf, "det"))
        {
            var prod = El(det, "prod"); var imp = El(det, "imposto");
            // The first child of PIS holds the CST and values whatever that group's name is; a
            // missing group makes CST empty and amounts zero.
            var pis = El(imp, "PIS")?.Elements().FirstOrDefault();
            var cof = El(imp, "COFINS")?.Elements().FirstOrDefault();
            var it = new ItemPc
            {
                CodItem = V(prod, "cProd"), Descr = V(prod, "xProd"), Ncm = V(prod, "NCM"), Cest = V(prod, "CEST"),
                CodBarra = V(prod, "cEAN"), Unid = V(prod, "uCom"), Cfop = V(prod, "CFOP"),
                Qtd = Dec(V(prod, "qCom")), VlItem = Dec(V(prod, "vProd")), VlDesc = Dec(V(prod, "vDesc")),
                CstPis = V(pis, "CST"), BcPis = Dec(V(pis, "vBC")), AliqPis = Dec(V(pis, "pPIS")), VlPis = Dec(V(pis, "vPIS")),
                CstCofins = V(cof, "CST"), BcCofins = Dec(V(cof, "vBC")), AliqCofins = Dec(V(cof, "pCOFINS")), VlCofins = Dec(V(cof, "vCOFINS")),
            };
            d.Itens.Add(it);
        }
        return d;
    }

    /// <summary>
    /// Prefers dhEmi and falls back to dEmi. Texts shorter than ten characters or unparseable
    /// return empty, which makes DataEmissao null.
    /// </summary>
    private static string DataDe(string dhEmi, string dEmi)
    {
        string t = dhEmi.Length > 0 ? dhEmi : dEmi;
        return t.Length >= 10 && DateTime.TryParse(t, Inv, DateTimeStyles.RoundtripKind, out var d)
            ? d.ToString("dd/MM/yyyy") : "";
    }

    /// <summary>
    /// Matches by local name, ignoring namespaces; an empty name returns the parent itself.
    /// </summary>
    private static XElement? El(XElement? p, string name) =>
        name.Length == 0 ? p : p?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    /// <summary>
    /// Returns an empty sequence rather than null when the parent is missing.
    /// </summary>
    private static IEnumerable<XElement> Els(XElement? p, string name) =>
        p?.Elements().Where(e => e.Name.LocalName == name) ?? Enumerable.Empty<XElement>();
    /// <summary>
    /// Trimmed text of the named child, or of p when name is empty; empty string when either is
    /// absent.
    /// </summary>
    private static string V(XElement? p, string name) => (name.Length == 0 ? p?.Value : El(p, name)?.Value)?.Trim() ?? "";
    /// <summary>
    /// Invariant culture with NumberStyles.Any: "12.50" reads as 12.50, and empty or invalid text
    /// becomes 0.
    /// </summary>
    private static decimal Dec(string s) => decimal.TryParse(s, NumberStyles.Any, Inv, out var d) ? d : 0m;
}
