using System.Data;
using System.Globalization;
using Dapper;
using static QuaviVex.Core.Models.Formatadores;

namespace QuaviVex.Core.Fiscal
{
    
    /// <summary>
    /// Gerador do <b>EFD ICMS/IPI</b> (SPED Fiscal), versão 020.
    /// 
    /// <para>Escopo desta versão: Bloco 0 (Abertura); Bloco C (C100, C170 das entradas
    /// e C190); Bloco E com a apuração do ICMS próprio; blocos de abertura sem
    /// movimento (B, D, G, H, K) e o Bloco 1 com o 1010 todo "N". Os documentos são
    /// lidos por dentro dos XMLs das notas guardados no sistema (mesma fonte da
    /// EFD-Contribuições, para os números baterem).</para>
    /// </summary>
    public static class SpedFiscalService
    {
        public static SpedResultado Gerar(int ano, int mes)
        {
            var ini = new DateTime(ano, mes, 1);
            // The last day of the month; for a leap-year February this is day 29.
            var fimCompetencia = ini.AddMonths(1).AddDays(-1);

            var emp = Data.EmpresaRepositorio.Atual();
            var crt = CrtDe(emp.RegimeTributario);
            var notas = CarregarNotas(ini, fimCompetencia);
            var entradas = CarregarEntradas(ini, fimCompetencia);
            // Despite the name, this list holds outputs (sorted by date and number) followed by
            // entries, and both feed C100 in that order.
            var saidas = notas.Concat(entradas).ToList();

            var sped = new SpedTexto();
            var participantes = new Dictionary<string, NotaLida>();
            var itens = new Dictionary<string, ItemLido>();
            var unidades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            decimal debitos = 0, creditos = 0, totalDocs = 0;

            Bloco0Cabecalho(sped, emp, crt, ini, fimCompetencia);

            // C001: movimento tributável pelo ICMS/IPI. "0" abre o bloco com movimento.
            var bC = new SpedTexto();
            // Block C lines go to a separate buffer because 0150/0190/0200 depend on the documents
            // scanned below and must precede them in the file.
            bC.Reg("C001", "0");

            foreach (var n in saidas)
            {
                totalDocs += n.ValorDoc;
                // Only IndOper "1" is a debit. Every other document, including an output XML with
                // tpNF 0, adds to credits.
                if (n.IndOper == "1") debitos += n.VlIcms; else creditos += n.VlIcms;

                // Participante: no modelo 65 (NFC-e) não é informado.
                bool ehEntrada = n.IndOper == "0";
                var codPart = n.Modelo == "65" ? "" : n.CodPart;
                // The first document seen for a participant code supplies its 0150 data. An empty
                // code, such as NFC-e or an entry without a document, yields no 0150.
                if (codPart.Length > 0 && !participantes.ContainsKey(codPart))
                    participantes[codPart] = n;

                // Items and units come only from entries, so 0190/0200 list just entry items,
                // matching the C170 below.
                if (ehEntrada)
                    foreach (var it in n.Itens)
                    {
                        if (it.CodItem.Length > 0 && !itens.ContainsKey(it.CodItem)) itens[it.CodItem] = it;
                        if (it.Unid.Length > 0) unidades.Add(it.Unid);
                    }

                // C100 fields are positional, so adding or dropping one shifts every later column.
                bC.Reg("C100", n.IndOper, n.IndEmit, codPart, n.Modelo, n.CodSit, n.Serie, n.Numero, n.Chave,
                    SpedTexto.D(n.DataEmissao), SpedTexto.D(n.DataEmissao),   // data de entrada = emissão
                    SpedTexto.N(n.ValorDoc), n.IndPgto, SpedTexto.Nz(n.ValorDesconto), "",
                    SpedTexto.Nz(n.ValorMerc),
                    "0", // IND_FRT
                    SpedTexto.Nz(n.ValorFrete), SpedTexto.Nz(n.ValorSeg), SpedTexto.Nz(n.ValorOutros),
                    SpedTexto.Nz(n.BcIcms), SpedTexto.Nz(n.VlIcms), SpedTexto.Nz(n.BcIcmsSt),
                    SpedTexto.Nz(n.VlIcmsSt), SpedTexto.Nz(n.VlIpi), SpedTexto.Nz(n.VlPis), SpedTexto.Nz(n.VlCofins),
                    "", "");

                if (ehEntrada)
                {
                    int seq = 0;
                    foreach (var it in n.Itens)
                    {
                        seq++;
                        // C170 fields are positional too. The fixed "" and "0" values keep the
                        // IPI, PIS and COFINS values in their columns.
                        bC.Reg("C170", seq.ToString(), it.CodItem, "", SpedTexto.N(it.Qtd, 5),
                            it.Unid, SpedTexto.N(it.VlItem), SpedTexto.Nz(it.VlDesc), "0",
                            it.CstIcms, it.Cfop, "", SpedTexto.N(it.BcIcms), SpedTexto.N(it.AliqIcms), SpedTexto.N(it.VlIcms),
                            SpedTexto.N(it.BcIcmsSt), SpedTexto.N(0), SpedTexto.N(it.VlIcmsSt), "0",
                            "", "", "", "", SpedTexto.N(it.VlIpi), // IPI após o bloco de ICMS
                            it.CstPis, "", "", "", "", SpedTexto.Nz(it.VlPis), // PIS após seu bloco
                            it.CstCofins, "", "", "", "", SpedTexto.Nz(it.VlCofins), // COFINS após seu bloco
                            "", "");
                    }
                }

                // C190: resumo por CST + CFOP + alíquota — exigência do cruzamento da SEFAZ.
                // Chave: CST | CFOP | pAliq. Valores: soma do item correspondente.
                var grupos = n.Itens.GroupBy(i => (i.CstIcms, i.Cfop, i.AliqIcms)).OrderBy(g => g.Key.CstIcms).ThenBy(g => g.Key.Cfop);
                // Ordered by CST then CFOP; rates sharing both keep their first-appearance order.
                // This runs for outputs too, even though they get no C170.
                foreach (var r in grupos)
                    bC.Reg("C190", r.Key.CstIcms, r.Key.Cfop, SpedTexto.N(r.Key.AliqIcms),
                        SpedTexto.N(r.Sum(i => i.VlItem)), SpedTexto.N(r.Sum(i => i.BcIcms)),
                        SpedTexto.N(r.Sum(i => i.VlIcms)), SpedTexto.N(r.Sum(i => i.BcIcmsSt)),
                        SpedTexto.N(r.Sum(i => i.VlIcmsSt)), SpedTexto.N(0), SpedTexto.N(r.Sum(i => i.VlIpi)), "");
            }

            // 0150 participantes, 0190 unidades, 0200 itens — só o que esteve em documento.
            foreach (var p in participantes.Values.OrderBy(v => v.CodPart))
                sped.Reg("0150", p.CodPart, p.DestNome, "1058", LimparDocumento(p.DestCnpj),
                    SpedTexto.So(p.DestCpf), SpedTexto.So(p.DestIe), p.DestCodMun, "",
                    p.DestEnd, p.DestNum, "", p.DestBairro);
            foreach (var u in unidades.OrderBy(x => x))
                sped.Reg("0190", u, u);  // código e descrição iguais: a unidade é o próprio código
            foreach (var it in itens.Values.OrderBy(v => v.CodItem))
                sped.Reg("0200", it.CodItem, it.Descr, SpedTexto.So(it.CodBarra), "", it.Unid,
                    "00", it.Ncm, "", "", "", "", CestValido(it.Cest));

            // 0990 / C990 fecham os blocos abertos com movimento. Os de abertura sem movimento
            // (B, D, G, H, K) não têm registro de abertura: saem só o XXX001 "1" + XXX990 "2".
            sped.Reg("0990", (sped.QtdBloco('0') + 1).ToString());
            // Blocks are written in call order (0, B, C, D, E, G, H, K, 1), so these calls cannot
            // be reordered.
            BlocoVazio(sped, "B");
            foreach (var l in bC.Linhas) sped.Reg(l);
            // The +1 counts the C990 line itself, which is not yet written when QtdBloco runs.
            sped.Reg("C990", (sped.QtdBloco('C') + 1).ToString());
            BlocoVazio(sped, "D");

            // ---------------- Bloco E: apuração do ICMS próprio -------------
            // E110 = débitos − créditos do período.
            sped.Reg("E001", "0"); sped.Reg("E100", SpedTexto.D(ini), SpedTexto.D(fimCompetencia));
            decimal totDeb = debitos, totCred = creditos;
            // At most one of these is non-zero. Debits 1000 and credits 700 give saldoDev 300 and
            // devRec 0; swapped, they give 0 and 300.
            decimal saldoDev = Math.Max(0, totDeb - totCred),
                    devRec   = Math.Max(0, totCred - totDeb);
            sped.Reg("E110", SpedTexto.N(totDeb), "0", "0", "0",
                SpedTexto.N(totCred), "0", "0", "0", "0", SpedTexto.N(saldoDev),
                "0", SpedTexto.N(saldoDev), SpedTexto.N(devRec), "0");

            sped.Reg("E990", (sped.QtdBloco('E') + 1).ToString());
            BlocoVazio(sped, "G"); BlocoVazio(sped, "H"); BlocoVazio(sped, "K");

            // Bloco 1: funcionalidades que este programa não usa — tudo "N".
            sped.Reg("1001", "0");
            // The number of "N" fields is the record's layout; each one is a separate field.
            sped.Reg("1010", "N", "N", "N", "N", "N", "N", "N", "N", "N", "N", "N", "N", "N");
            sped.Reg("1990", (sped.QtdBloco('1') + 1).ToString());

            var arquivo = sped.Gerar();
            var resumo = $"Competência {mes:00}/{ano} · {notas.Count} saída(s) + {entradas.Count} entrada(s) = {saidas.Count} doc(s) · " +
                $"total R$ {totalDocs.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} · CRT {(crt == 1 ? "Simples Nacional" : "Regime Normal")}";
            return new SpedResultado(arquivo, saidas.Count, totalDocs, totDeb, resumo);
        }

        /// <summary>Registros 0000, 0001, 0005 e 0100 do Bloco 0.</summary>
        static void Bloco0Cabecalho(SpedTexto sped, Models.Empresa emp, int crt, DateTime ini, DateTime fim)
        {
            // Perfil de apresentação do arquivo (IND_PERFIL).
            const string indPerfil = "A";

            // 0000: versão 020, finalidade "0" (original) — o padrão ao transmitir do zero.
            sped.Reg("0000", "020", "0",
                SpedTexto.D(ini), SpedTexto.D(fim), emp.RazaoSocial, LimparDocumento(emp.Cnpj),
                "", emp.Uf, SpedTexto.So(emp.InscricaoEstadual), emp.CodMunicipio,
                SpedTexto.So(emp.InscricaoMunicipal), "", indPerfil, "1");
            // 0001: movimento (abertura do bloco 0 com informações).
            sped.Reg("0001", "0");
            // Dados complementares do estabelecimento e contador.
            sped.Reg("0005", emp.NomeFantasia, SpedTexto.So(emp.Cep),
                emp.Logradouro, emp.Numero, emp.Complemento, emp.Bairro,
                SpedTexto.So(emp.Telefone), "", emp.Email);
            // The accountant record reuses the company's address, phone and municipality.
            sped.Reg("0100", emp.ContadorNome, SpedTexto.So(emp.ContadorCpf), emp.ContadorCrc, "",
                SpedTexto.So(emp.Cep), emp.Logradouro, emp.Numero, emp.Complemento, emp.Bairro,
                SpedTexto.So(emp.Telefone), "", emp.ContadorEmail, emp.CodMunicipio);
        }

        /// <summary>XXX001 "1" + XXX990 "2" para um bloco de abertura sem movimento.</summary>
        static void BlocoVazio(SpedTexto sped, string letra)
        {
            sped.Reg(letra + "001", "1");
            sped.Reg(letra + "990", "2");
        }

        /// <summary>CEST só vai preenchido quando tem os 7 dígitos e não é só zeros; senão, vazio.</summary>
        static string CestValido(string cest)
        {
            var d = SpedTexto.So(cest);
            // For example, "1234567" is kept, while "0000000" or "12345" become "".
            return d.Length == 7 && d.Any(ch => ch != '0') ? d : "";
        }

        /// <summary>Regime (CRT): Simples = 1, demais = 3.</summary>
        static int CrtDe(string regime) =>
            (regime ?? "").ToLowerInvariant().Contains("normal")
            || (regime ?? "").ToLowerInvariant().Contains("real")
            || (regime ?? "").ToLowerInvariant().Contains("presumido") ? 3 : 1;

        // ------------- leitura dos documentos do período ------------------

        sealed class NotaLida
        {
            public string Modelo = "", Serie = "", Numero = "", Chave = "";
            /// <summary>
            /// Defaults describe an own-issued output, which Parsear and FromCompra override as
            /// needed.
            /// </summary>
            public string IndOper = "1", IndEmit = "0", CodSit = "00", IndPgto = "0";
            public string CodPart = "", DestCnpj = "", DestCpf = "", DestNome = "", DestIe = "",
                DestCodMun = "", DestEnd = "", DestNum = "", DestBairro = "";
            public string DataEmissaoTxt = "";
            public decimal ValorDoc, ValorMerc, ValorDesconto, ValorFrete, ValorSeg, ValorOutros,
                BcIcms, VlIcms, BcIcmsSt, VlIcmsSt, VlIpi, VlPis, VlCofins;
            /// <summary>
            /// Any text not in exactly dd/MM/yyyy gives null, and null dates sort first.
            /// </summary>
            public DateTime? DataEmissao => DateTime.TryParseExact(DataEmissaoTxt, "dd/MM/yyyy",
                Inv, DateTimeStyles.None, out var d) ? d : null;
            public List<ItemLido> Itens = new();
        }

        sealed class ItemLido
        {
            public string CodItem = "", Descr = "", Ncm = "", Cest = "", CodBarra = "",
                Unid = "", Cfop = "", CstIcms = "", CstPis = "", CstCofins = "";
            public decimal Qtd, VlItem, VlDesc, BcIcms, AliqIcms, VlIcms, BcIcmsSt, VlIcmsSt, VlIpi,
                VlPis, VlCofins;
        }

        /// <summary>Documentos emitidos no mês — autorizados, modelos 55 (NF-e) e 65 (NFC-e).
        /// Mesma fonte e mesmo critério da EFD-Contribuições, para os números baterem.</summary>
        static List<NotaLida> CarregarNotas(DateTime ini, DateTime fim)
        {
            using var c = Data.Db.Abrir();
            // Dates are stored as text in several formats, so the period filter runs in memory
            // through ParseData instead of in SQL.
            var rows = c.Query<(int Id, string Modelo, string DataEmissao, string? XmlAutorizado, string? XmlAssinado)>(
                @"SELECT Id, Modelo, DataEmissao, XmlAutorizado, XmlAssinado
                FROM NotasFiscais WHERE Status='AUTORIZADA' AND Modelo IN ('55','65')").ToList();
            var lista = new List<NotaLida>();
            foreach (var r in rows)
            {
                if (!DentroPeriodo(r.DataEmissao, ini, fim)) continue;
                // The authorized XML is preferred; the signed one is used only when it is empty.
                var xml = !string.IsNullOrWhiteSpace(r.XmlAutorizado) ? r.XmlAutorizado : r.XmlAssinado;
                if (string.IsNullOrWhiteSpace(xml)) continue;
                // XML that fails to parse or lacks infNFe is dropped silently and counts in no
                // total.
                try { var n = Parsear(xml); if (n != null) lista.Add(n); } catch { /* nota ilegível fica de fora */ }
            }
            return lista.OrderBy(n => n.DataEmissao).ThenBy(n => n.Numero).ToList();
        }

        /// <summary>Tenta formatos conhecidos e aceita o que vem dos campos, XML ou banco.</summary>
        static DateTime? ParseData(string dataTexto)
        {
            var raw = (dataTexto ?? "").Trim();
            foreach (var fmt in new[] {"dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy"})
                if (DateTime.TryParseExact(raw, fmt, Inv, DateTimeStyles.None, out var d)) return d;
            return DateTime.TryParse(raw, Inv, DateTimeStyles.None, out var db) ? db : null;
        }

        /// <summary>dd/MM/yyyy a partir de data ou data-hora; sem data preserva o vazio.</summary>
        static string DataNormalizada(string dataTexto)
        {
            var d = ParseData(dataTexto);
            return d?.ToString("dd/MM/yyyy") ?? "";
        }

        static bool DentroPeriodo(string dataTexto, DateTime ini, DateTime fim)
        {
            var d = ParseData(dataTexto);
            // Only dates are compared, so any time on the last day of the month is still inside
            // the period.
            return d is DateTime v && v.Date >= ini.Date && v.Date <= fim.Date;
        }

        /// <summary>
        /// Notas de ENTRADA (C100/C170) — o que de fato importa na transmissão:
        /// sem elas, crédito de ICMS, rateio e apuração não fecham.
        /// 
        /// Regra do arquivo: se a nota de entrada tem o XML por dentro (é nota
        /// eletrônica), lê o XML — traz CFOP/CST/NCM de cada item, que a Compra
        /// não guarda. Se é NF manual, monta a partir da Compra e do cadastro do
        /// produto.
        /// </summary>
        static List<NotaLida> CarregarEntradas(DateTime ini, DateTime fim)
        {
            using var c = Data.Db.Abrir();
            var compras = c.Query<Models.Compra>(
                "SELECT * FROM Compras WHERE Tipo='NOTA_ENTRADA'").ToList();
            var lista = new List<NotaLida>();
            foreach (var cp in compras)
            {
                // Competência pela data de entrada (ou pela emissão, na falta dela).
                var dataComp = !string.IsNullOrWhiteSpace(cp.DataEntrada)
                    ? cp.DataEntrada : cp.Emissao;
                if (!DentroPeriodo(dataComp, ini, fim)) continue;

                NotaLida n;
                var xmlRow = Data.MDeRepositorio.Obter(SpedTexto.So(cp.ChaveAcesso));
                var xml = string.IsNullOrWhiteSpace(xmlRow?.Xml) ? null : xmlRow!.Xml;
                if (xml is null)
                {
                    n = FromCompra(cp);
                }
                else
                {
                    try { n = Parsear(xml) ?? FromCompra(cp); }
                    catch { n = FromCompra(cp); }
                    // The supplier's XML marks itself as an output (tpNF 1), so the direction and
                    // issuer are forced back to entry by a third party.
                    n.IndOper = "0"; n.IndEmit = "1";
                }

                // Emitente da entrada = fornecedor, participante do C100 e do 0150.
                var forn = Data.FornecedorRepositorio.Obter(cp.FornecedorId);
                // In the supplier's XML, dest is this company, so participant data always comes
                // from the supplier record. The purchase's own fields fill any null.
                n.DestCnpj = forn?.CpfCnpj ?? cp.FornecedorDoc;
                n.DestCpf = "";
                n.DestNome = forn?.RazaoSocial ?? cp.FornecedorNome;
                n.DestIe = forn?.InscricaoEstadual ?? "";
                n.DestCodMun = forn?.CodMunicipio ?? "";
                n.DestEnd = forn?.Logradouro ?? cp.Endereco;
                n.DestNum = forn?.Numero ?? cp.NumeroEnd;
                n.DestBairro = forn?.Bairro ?? cp.Bairro;
                // If the supplier has no document, CodPart is empty and no 0150 is written for it.
                n.CodPart = LimparDocumento(n.DestCnpj);
                if (n.Numero.Length == 0) n.Numero = cp.NumeroNota;
                if (n.Serie.Length == 0) n.Serie = cp.Serie;
                if (n.Chave.Length == 0) n.Chave = SpedTexto.So(cp.ChaveAcesso);
                if (string.IsNullOrEmpty(n.Modelo)) n.Modelo = string.IsNullOrEmpty(cp.Modelo) ? "55" : cp.Modelo;
                // The document date is replaced by the competence date, so C100 falls in the
                // period just filtered.
                n.DataEmissaoTxt = DataNormalizada(dataComp); if (n.ValorDoc == 0) n.ValorDoc = cp.ValorTotal;
                // XML items carry the supplier's output CFOP, so both paths are converted to the
                // entry equivalent.
                foreach (var i in n.Itens) i.Cfop = CfopEntrada(i.Cfop);
                // Totals are recomputed from items. With no items they become zero, replacing the
                // purchase totals.
                n.BcIcms = n.Itens.Sum(i => i.BcIcms); n.VlIcms = n.Itens.Sum(i => i.VlIcms);
                n.BcIcmsSt = n.Itens.Sum(i => i.BcIcmsSt); n.VlIcmsSt = n.Itens.Sum(i => i.VlIcmsSt);
                n.VlIpi = n.Itens.Sum(i => i.VlIpi);
                lista.Add(n);
            }
            return lista;
        }

        /// <summary>
        /// Loaded once per process; later changes to Cfops are not seen until restart.
        /// </summary>
        static HashSet<string>? _cfopsValidos;

        /// <summary>Códigos da tabela Cfops, lidos uma vez.</summary>
        static HashSet<string> CfopsValidos()
        {
            if (_cfopsValidos is null)
            {
                using var c = Data.Db.Abrir();
                _cfopsValidos = c.Query<string>("SELECT Codigo FROM Cfops").ToHashSet();
            }
            return _cfopsValidos;
        }

        /// <summary>CFOP de entrada equivalente ao da saída: 5xxx→1xxx (estado), 6xxx→2xxx
        /// (fora do estado), 7xxx→3xxx (exterior). Se o código não existe na tabela de CFOPs,
        /// tenta X403 (quando o segundo dígito é 4) e depois X102; senão fica o convertido.</summary>
        static string CfopEntrada(string cfop)
        {
            var d = SpedTexto.So(cfop);
            // Anything other than 4 digits is returned unchanged, formatting included.
            if (d.Length != 4) return cfop;
            // For example, 5405 becomes 1405, falling back to 1403 and then 1102 if absent; a
            // first digit outside 5–7 is kept.
            var cand = (d[0] switch { '5' => '1', '6' => '2', '7' => '3', _ => d[0] }) + d.Substring(1);
            var validos = CfopsValidos();
            if (validos.Contains(cand)) return cand;
            if (cand.Length == 4 && cand[1] == '4')               // operação com ST → compra com ST
            {
                var b403 = cand[0] + "403";
                if (validos.Contains(b403)) return b403;
            }
            var gen = cand[0] + "102";                            // venda → compra p/ comercialização
            return validos.Contains(gen) ? gen : cand;
        }

        /// <summary>Nota de entrada manual (sem XML): reconstitui o que dá do cadastro.
        /// Os itens levam CST 090 por padrão.</summary>
        static NotaLida FromCompra(Models.Compra c)
        {
            var n = new NotaLida
            {
                Modelo = string.IsNullOrEmpty(c.Modelo) ? "55" : c.Modelo,
                Serie = c.Serie, Numero = c.NumeroNota, Chave = SpedTexto.So(c.ChaveAcesso),
                IndOper = "0", IndEmit = "1", CodSit = "00", IndPgto = "0",
                ValorDoc = c.ValorTotal, ValorMerc = c.ValorProdutos,
                ValorDesconto = c.Descontos, ValorFrete = c.Frete, ValorSeg = c.Seguro,
                ValorOutros = c.OutrasDespesas, BcIcms = c.BaseIcms, VlIcms = c.ValorIcms,
                BcIcmsSt = c.BaseIcmsSt, VlIcmsSt = c.ValorIcmsSt, VlIpi = c.ValorIpi
            };
            foreach (var it in Data.CompraRepositorio.Itens(c.Id))
            {
                var prod = it.RefId > 0 ? Data.ProdutoRepositorio.Obter(it.RefId) : null;
                n.Itens.Add(new ItemLido
                {
                    CodItem = string.IsNullOrWhiteSpace(it.Codigo) ? it.RefId.ToString() : it.Codigo,
                    Descr = it.Descricao,
                    Ncm = prod?.Ncm ?? "", Cest = prod?.Cest ?? "",
                    Unid = it.Unidade,
                    Cfop = it.Cfop,
                    Qtd = it.Quantidade, VlItem = it.ValorTotal, CstIcms = "090"
                });
            }
            // A compra não guarda ICMS/IPI por item: rateia os totais da nota pelo valor de cada
            // item (o último leva o resíduo), para C170/C190 somarem o mesmo que o C100.
            decimal soma = n.Itens.Sum(i => i.VlItem), bc = n.BcIcms, vl = n.VlIcms, bcSt = n.BcIcmsSt, vlSt = n.VlIcmsSt, ipi = n.VlIpi;
            for (int k = 0; k < n.Itens.Count; k++)
            {
                var it = n.Itens[k]; bool ultimo = k == n.Itens.Count - 1;
                it.BcIcms = NfeEmissaoService.RatearItem(ref bc, n.BcIcms, it.VlItem, soma, ultimo);
                it.VlIcms = NfeEmissaoService.RatearItem(ref vl, n.VlIcms, it.VlItem, soma, ultimo);
                it.BcIcmsSt = NfeEmissaoService.RatearItem(ref bcSt, n.BcIcmsSt, it.VlItem, soma, ultimo);
                it.VlIcmsSt = NfeEmissaoService.RatearItem(ref vlSt, n.VlIcmsSt, it.VlItem, soma, ultimo);
                it.VlIpi = NfeEmissaoService.RatearItem(ref ipi, n.VlIpi, it.VlItem, soma, ultimo);
            }
            return n;
        }

        /// <summary>Lê um XML de NF-e/NFC-e no necessário para o C100/C170.</summary>
        static NotaLida? Parsear(string xml)
        {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            // The element is searched anywhere, so both a bare NFe and one wrapped in nfeProc are
            // read; anything else gives null.
            var inf = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe");
            if (inf is null) return null;
            var ide = El(inf, "ide"); var dest = El(inf, "dest"); var enderDest = El(dest, "enderDest");
            var icmsTot = El(El(inf, "total"), "ICMSTot");
            var n = new NotaLida
            {
                Modelo = V(ide, "mod"), Serie = V(ide, "serie"), Numero = V(ide, "nNF"),
                Chave = (inf.Attribute("Id")?.Value ?? "").Replace("NFe", ""),
                DataEmissaoTxt = DataDe(V(ide, "dhEmi"), V(ide, "dEmi")),
                IndOper = V(ide, "tpNF") == "0" ? "0" : "1", IndEmit = "0", CodSit = "00", IndPgto = "0",
                DestCnpj = V(dest, "CNPJ"), DestCpf = V(dest, "CPF"), DestNome = V(dest, "xNome"),
                DestIe = V(dest, "IE"), DestCodMun = V(enderDest, "cMun"),
                DestEnd = V(enderDest, "xLgr"), DestNum = V(enderDest, "nro"), DestBairro = V(enderDest, "xBairro"),
                ValorDoc = Dec(V(icmsTot, "vNF")), ValorMerc = Dec(V(icmsTot, "vProd")),
                ValorDesconto = Dec(V(icmsTot, "vDesc")), ValorFrete = Dec(V(icmsTot, "vFrete")),
                ValorSeg = Dec(V(icmsTot, "vSeg")), ValorOutros = Dec(V(icmsTot, "vOutro")),
                BcIcms = Dec(V(icmsTot, "vBC")), VlIcms = Dec(V(icmsTot, "vICMS")),
                BcIcmsSt = Dec(V(icmsTot, "vBCST")), VlIcmsSt = Dec(V(icmsTot, "vST")),
                VlIpi = Dec(V(icmsTot, "vIPI")), VlPis = Dec(V(icmsTot, "vPIS")),
                VlCofins = Dec(V(icmsTot, "vCOFINS"))
            };
            // A CNPJ takes precedence; otherwise the CPF digits become the participant code.
            n.CodPart = LimparDocumento(n.DestCnpj).Length > 0 ? LimparDocumento(n.DestCnpj) : SpedTexto.So(n.DestCpf);

            foreach (var det in Els(inf, "det"))
            {
                var prod = El(det, "prod");
                var imp = El(det, "imposto");
                // The first child of ICMS is the ICMSxx group that holds CST or CSOSN and the
                // values.
                var icms = El(imp, "ICMS")?.Elements().FirstOrDefault();   // ICMSxx
                var pis = El(imp, "PIS")?.Elements().FirstOrDefault();
                var cof = El(imp, "COFINS")?.Elements().FirstOrDefault();
                // Only IPITrib carries vIPI; other IPI groups leave the item's IPI at 0.
                var ipi = El(imp, "IPI")?.Elements().FirstOrDefault(e => e.Name.LocalName == "IPITrib");
                var cst = V(icms, "CST"); var csosn = V(icms, "CSOSN");
                var orig = V(icms, "orig");
                // Origem + CST; sem CST (nota com CSOSN), vai 90.
                var cstIcms = (orig.Length > 0 ? orig : "0") + (cst.Length > 0 ? cst : csosn.Length > 0 ? "90" : "90");
                n.Itens.Add(new ItemLido
                {
                    CodItem = V(prod, "cProd"), Descr = V(prod, "xProd"), Ncm = V(prod, "NCM"),
                    Cest = V(prod, "CEST"), CodBarra = V(prod, "cEAN"), Unid = V(prod, "uCom"),
                    Cfop = V(prod, "CFOP"), Qtd = Dec(V(prod, "qCom")), VlItem = Dec(V(prod, "vProd")),
                    VlDesc = Dec(V(prod, "vDesc")), CstIcms = cstIcms, BcIcms = Dec(V(icms, "vBC")),
                    AliqIcms = Dec(V(icms, "pICMS")), VlIcms = Dec(V(icms, "vICMS")),
                    BcIcmsSt = Dec(V(icms, "vBCST")), VlIcmsSt = Dec(V(icms, "vICMSST")),
                    VlIpi = Dec(V(ipi, "vIPI")),
                    CstPis = V(pis, "CST"), VlPis = Dec(V(pis, "vPIS")),
                    CstCofins = V(cof, "CST"), VlCofins = Dec(V(cof, "vCOFINS"))
                });
            }
            // ICMS/IPI da nota = soma do que as linhas dizem.
            n.BcIcms = n.Itens.Sum(i => i.BcIcms); n.VlIcms = n.Itens.Sum(i => i.VlIcms);
            // Summing the lines instead of ICMSTot keeps C100 equal to the C190 sums.
            n.BcIcmsSt = n.Itens.Sum(i => i.BcIcmsSt); n.VlIcmsSt = n.Itens.Sum(i => i.VlIcmsSt);
            n.VlIpi = n.Itens.Sum(i => i.VlIpi);
            return n;
        }

        static string DataDe(string dhEmi, string dEmi)
        {
            // dhEmi is preferred over dEmi; fewer than 10 characters or an unparseable value gives
            // "".
            var s = dhEmi.Length > 0 ? dhEmi : dEmi;   // AAAA-MM-DD...
            return s.Length >= 10 && DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out var d)
                ? d.ToString("dd/MM/yyyy") : "";
        }

        /// <summary>
        /// An empty name returns the parent itself, and a null parent propagates, so chained
        /// lookups never throw.
        /// </summary>
        static System.Xml.Linq.XElement? El(System.Xml.Linq.XElement? p, string name) =>
            name.Length == 0 ? p : p?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        static IEnumerable<System.Xml.Linq.XElement> Els(System.Xml.Linq.XElement? p, string name) =>
            p?.Elements().Where(e => e.Name.LocalName == name) ?? Enumerable.Empty<System.Xml.Linq.XElement>();
        static string V(System.Xml.Linq.XElement? p, string name) =>
            (name.Length == 0 ? p?.Value : El(p, name)?.Value)?.Trim() ?? "";
        /// <summary>
        /// Parsed with invariant culture; empty or unparseable text counts as 0.
        /// </summary>
        static decimal Dec(string s) => decimal.TryParse(s, NumberStyles.Any, Inv, out var v) ? v : 0;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
