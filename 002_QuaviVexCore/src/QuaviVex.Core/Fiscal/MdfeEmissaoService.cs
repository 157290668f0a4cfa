/*
 * Builds a road-transport MDF-e (model 58, layout 3.00) from an `MdfeEmissao` and the issuing
 * company's data, and sends it for authorization through the Unimake library. `Emitir` and the
 * public XML preview both go through `MontarMdfe`, which validates required inputs and fills each
 * XML group in turn. The ANTT payment block and the route of intermediate states come from
 * separate helpers; the route uses a static state-adjacency graph. Small static helpers normalize
 * text: keeping only digits, parsing numbers, and mapping form codes to library enums.
 */
using QuaviVex.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Montagem e emissão da MDF-e modelo 58 (Manifesto Eletrônico de Documentos Fiscais v3.00), via Unimake.
/// </summary>
public sealed record MdfeEmissaoResultado(bool Autorizado, int CStat, string Motivo, string Chave, string Protocolo, string XmlAutorizado, string XmlAssinado);

/// <summary>
/// Holds only the emitter and its configuration, both fixed at construction; every call builds a
/// fresh document from the given `MdfeEmissao`, so an instance can issue any number of manifests.
/// </summary>
public sealed class MdfeEmissaoService
{
    /// <summary>
    /// Issuer whose CNPJ, IE, address and UF fill the Emit group and act as defaults elsewhere,
    /// such as the vehicle's UF and the ANTT payment.
    /// </summary>
    private readonly Empresa _emit;
    /// <summary>
    /// Company settings: supplies the environment (`TpAmb`) and is passed to `UnimakeConfig.Montar`
    /// for the transmission setup.
    /// </summary>
    private readonly ConfiguracaoEmpresa _cfg;

    public MdfeEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// Monta o XML da MDF-e e o serializa (sem assinar/transmitir) — útil para pré-visualização ou gravar antes da SEFAZ.
    public System.Xml.XmlDocument MontarXml(MdfeEmissao e) => Unimake.Business.DFe.Utility.XMLUtility.Serializar(MontarMdfe(e));

    /// <summary>
    /// Builds, signs and sends the manifest in one synchronous call, then flattens the library's
    /// return into `MdfeEmissaoResultado`. Validation errors from `MontarMdfe` surface as
    /// `InvalidOperationException` before anything is sent.
    /// </summary>
    public MdfeEmissaoResultado Emitir(MdfeEmissao e)
    {
        var mdfe = MontarMdfe(e);
        var config = UnimakeConfig.Montar(_cfg, Unimake.Business.DFe.Servicos.TipoDFe.MDFe);

        var aut = new Unimake.Business.DFe.Servicos.MDFe.AutorizacaoSinc(mdfe, config);
        aut.Executar();
        var ret = aut.Result;

        // Starts from the batch-level status and reason; when a protocol is present, its values
        // replace them, because they describe the manifest itself.
        int cstat = ret.CStat;
        string motivo = ret.XMotivo ?? "";
        string chave = ""; string prot = "";
        // If there is no protocol, the key and protocol number stay empty strings. A null protocol
        // reason keeps the batch reason.
        if (ret.ProtMDFe?.InfProt is { } inf) { cstat = inf.CStat; motivo = inf.XMotivo ?? motivo; chave = inf.ChMDFe ?? ""; prot = inf.NProt ?? ""; }

        // Only status 100 counts as authorized; any other status returns `Autorizado` = false with
        // the status and reason, and no exception is raised.
        bool autorizado = cstat == 100;
        string xmlAut = "";
        // The processed XML (manifest plus protocol) is taken from the first result, and only when
        // authorized.
        if (autorizado && aut.MDFeProcResults.Count > 0) xmlAut = aut.MDFeProcResults.Values.First().GerarXML().OuterXml;
        // The signed XML is returned even on rejection, as long as the library produced it.
        string xmlAss = aut.ConteudoXMLAssinado?.OuterXml ?? "";
        return new MdfeEmissaoResultado(autorizado, cstat, motivo, chave, prot, xmlAut, xmlAss);
    }

    /// <summary>
    /// Throws before building anything if the vehicle, the driver, or both key lists are missing.
    /// It then fills Ide, Emit, InfModal, InfDoc and Tot, and adds ProdPred and Seg only when their
    /// inputs are present.
    /// </summary>
    private Unimake.Business.DFe.Xml.MDFe.MDFe MontarMdfe(MdfeEmissao e)
    {
        var veic = e.Veiculo ?? throw new InvalidOperationException("Informe o veículo de tração.");
        var cond = e.Condutor ?? throw new InvalidOperationException("Informe o condutor.");
        if (e.ChavesCte.Count == 0 && e.ChavesNfe.Count == 0) throw new InvalidOperationException("Informe ao menos uma NF-e (ou CT-e) para o manifesto.");

        var mdfe = new Unimake.Business.DFe.Xml.MDFe.MDFe();
        var inf = new Unimake.Business.DFe.Xml.MDFe.InfMDFe { Versao = "3.00" };

        // `TipoEmitente` 2 means own-cargo carrier; any other value is treated as a transport
        // provider. `TipoTransportador` outside 1..3 leaves `TpTransp` null.
        inf.Ide = new Unimake.Business.DFe.Xml.MDFe.Ide
        {
            CUF = Uf(_emit.Uf),
            TpAmb = _cfg.Ambiente,
            TpEmit = e.TipoEmitente == 2 ? Unimake.Business.DFe.Servicos.TipoEmitenteMDFe.TransportadorCargaPropria : Unimake.Business.DFe.Servicos.TipoEmitenteMDFe.PrestadorServicoDeTransporte,
            TpTransp = e.TipoTransportador switch { 1 => Unimake.Business.DFe.Servicos.TipoTransportadorMDFe.ETC, 2 => Unimake.Business.DFe.Servicos.TipoTransportadorMDFe.TAC, 3 => Unimake.Business.DFe.Servicos.TipoTransportadorMDFe.CTC, _ => null },
            Mod = Unimake.Business.DFe.Servicos.ModeloDFe.MDFe,
            Serie = e.Serie,
            NMDF = e.Numero,
            Modal = Unimake.Business.DFe.Servicos.ModalidadeTransporteMDFe.Rodoviario,
            DhEmi = new DateTimeOffset(e.DataEmissao),
            TpEmis = Unimake.Business.DFe.Servicos.TipoEmissao.Normal,
            ProcEmi = Unimake.Business.DFe.Servicos.ProcessoEmissao.AplicativoContribuinte,
            VerProc = "QuaviVex 1.0",
            UFIni = Uf(e.UfIni),
            UFFim = Uf(e.UfFim),
            InfPercurso = MontarPercurso(e.UfIni, e.UfFim),
            InfMunCarrega = new List<Unimake.Business.DFe.Xml.MDFe.InfMunCarrega> { new() { CMunCarrega = Long(e.CodMunCarrega), XMunCarrega = e.MunCarrega } },
            DhIniViagem = new DateTimeOffset(e.DataInicioViagem)
        };

        // Document numbers, CEP and phone pass through `So`, so punctuation from forms is dropped.
        // A blank street number becomes "S/N", a blank trade name repeats the legal name, and a
        // blank email is left null.
        inf.Emit = new Unimake.Business.DFe.Xml.MDFe.Emit
        {
            CNPJ = So(_emit.Cnpj),
            IE = So(_emit.InscricaoEstadual),
            XNome = _emit.RazaoSocial,
            XFant = string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? _emit.RazaoSocial : _emit.NomeFantasia,
            EnderEmit = new Unimake.Business.DFe.Xml.MDFe.EnderEmit
            {
                XLgr = _emit.Logradouro,
                Nro = Nz(_emit.Numero, "S/N"),
                XBairro = _emit.Bairro,
                CMun = Int(_emit.CodMunicipio),
                XMun = _emit.Municipio,
                CEP = So(_emit.Cep),
                UF = Uf(_emit.Uf),
                Fone = So(_emit.Telefone),
                Email = string.IsNullOrWhiteSpace(_emit.Email) ? null : _emit.Email
            }
        };

        // A blank RENAVAM becomes null, and a blank vehicle UF falls back to the emitter's UF.
        // Exactly one driver is sent, with the CPF reduced to digits.
        inf.InfModal = new Unimake.Business.DFe.Xml.MDFe.InfModal
        {
            VersaoModal = "3.00",
            Rodo = new Unimake.Business.DFe.Xml.MDFe.Rodo
            {
                InfANTT = MontarAntt(e),
                VeicTracao = new Unimake.Business.DFe.Xml.MDFe.VeicTracao
                {
                    Placa = veic.Placa,
                    RENAVAM = string.IsNullOrWhiteSpace(veic.Renavam) ? null : veic.Renavam,
                    Tara = veic.Tara,
                    CapKG = veic.CapacidadeKg,
                    CapM3 = veic.CapacidadeM3,
                    TpRod = Rodado(veic.TipoRodado),
                    TpCar = Carroceria(veic.TipoCarroceria),
                    UF = Uf(string.IsNullOrWhiteSpace(veic.Uf) ? _emit.Uf : veic.Uf),
                    Condutor = new List<Unimake.Business.DFe.Xml.MDFe.Condutor> { new() { XNome = cond.Nome, CPF = So(cond.Cpf) } }
                }
            }
        };

        // All CT-e and NF-e keys are placed under a single unloading municipality.
        inf.InfDoc = new Unimake.Business.DFe.Xml.MDFe.InfDocInfMDFe
        {
            InfMunDescarga = new List<Unimake.Business.DFe.Xml.MDFe.InfMunDescarga>
            {
                new()
                {
                    // `Long` keeps only digits and yields 0 when nothing parses.
                    CMunDescarga = Long(e.CodMunDescarga),
                    XMunDescarga = e.MunDescarga,
                    InfCTe = e.ChavesCte.Where(NaoVazio).Select(c => new Unimake.Business.DFe.Xml.MDFe.InfMunDescargaInfCTe { ChCTe = So(c) }).ToList(),
                    InfNFe = e.ChavesNfe.Where(NaoVazio).Select(c => new Unimake.Business.DFe.Xml.MDFe.InfMunDescargaInfNFe { ChNFe = So(c) }).ToList()
                }
            }
        };

        // The counts skip blank keys with the same filter used in InfDoc, so the totals match the
        // listed documents. Unit is TON when `Unidade` equals "ton" in any case, otherwise KG.
        inf.Tot = new Unimake.Business.DFe.Xml.MDFe.Tot
        {
            QCTe = e.ChavesCte.Count(NaoVazio),
            QNFe = e.ChavesNfe.Count(NaoVazio),
            VCarga = (double)e.ValorCarga,
            CUnid = e.Unidade?.ToUpperInvariant() == "TON" ? Unimake.Business.DFe.Servicos.CodigoUnidadeMedidaMDFe.TON : Unimake.Business.DFe.Servicos.CodigoUnidadeMedidaMDFe.KG,
            QCarga = (double)e.PesoKg
        };

        // Assigned before the optional groups below, which are attached through `mdfe.InfMDFe`.
        mdfe.InfMDFe = inf;

        if (!string.IsNullOrWhiteSpace(e.ProdutoPredominante))
        {
            // The NCM is added only when given, and it is reduced to digits.
            var pp = new Unimake.Business.DFe.Xml.MDFe.ProdPred { TpCarga = Carga(e.TipoCarga), XProd = e.ProdutoPredominante };
            if (!string.IsNullOrWhiteSpace(e.NcmProduto)) pp.NCM = So(e.NcmProduto);
            // The lotação block needs both CEPs; with only one, it is omitted entirely.
            if (!string.IsNullOrWhiteSpace(e.CepCarrega) && !string.IsNullOrWhiteSpace(e.CepDescarga))
                pp.InfLotacao = new Unimake.Business.DFe.Xml.MDFe.InfLotacao
                {
                    InfLocalCarrega = new Unimake.Business.DFe.Xml.MDFe.InfLocalCarrega { CEP = So(e.CepCarrega) },
                    InfLocalDescarrega = new Unimake.Business.DFe.Xml.MDFe.InfLocalDescarrega { CEP = So(e.CepDescarga) }
                };
            mdfe.InfMDFe.ProdPred = pp;
        }

        // The insurance group is always built for emitter types other than 2; for type 2 it is
        // built only when an insurer name is given.
        if (e.TipoEmitente != 2 || !string.IsNullOrWhiteSpace(e.NomeSeguradora))
        {
            var respSeg = e.RespSeguro == 2 ? Unimake.Business.DFe.Servicos.ResponsavelSeguroMDFe.ContratanteServicoTransporte : Unimake.Business.DFe.Servicos.ResponsavelSeguroMDFe.EmitenteMDFe;
            var ir = new Unimake.Business.DFe.Xml.MDFe.InfResp { RespSeg = respSeg };
            // When the emitter is responsible, its CNPJ is used. Otherwise the contracting party's
            // document decides by digit count: 14 digits set CNPJ, 11 set CPF, and any other
            // length sets neither.
            if (respSeg == Unimake.Business.DFe.Servicos.ResponsavelSeguroMDFe.EmitenteMDFe) ir.CNPJ = So(_emit.Cnpj);
            else { var doc = So(e.DocContratante); if (doc.Length == 14) ir.CNPJ = doc; else if (doc.Length == 11) ir.CPF = doc; }
            var seg = new Unimake.Business.DFe.Xml.MDFe.Seg { InfResp = ir };
            // Insurer data needs both name and CNPJ; the name is cut to 30 characters.
            if (!string.IsNullOrWhiteSpace(e.NomeSeguradora) && !string.IsNullOrWhiteSpace(e.CnpjSeguradora))
                seg.InfSeg = new Unimake.Business.DFe.Xml.MDFe.InfSeg { XSeg = Trunc(e.NomeSeguradora, 30), CNPJ = So(e.CnpjSeguradora) };
            if (!string.IsNullOrWhiteSpace(e.NumeroApolice)) seg.NApol = e.NumeroApolice;
            if (!string.IsNullOrWhiteSpace(e.NumeroAverbacao)) seg.NAver = new List<string> { e.NumeroAverbacao };
            mdfe.InfMDFe.Seg = new List<Unimake.Business.DFe.Xml.MDFe.Seg> { seg };
        }

        return mdfe;
    }

    /// <summary>
    /// Builds the ANTT group. RNTRC and contracting party are optional; the payment block depends
    /// on the freight value computed below.
    /// </summary>
    private Unimake.Business.DFe.Xml.MDFe.InfANTT MontarAntt(MdfeEmissao e)
    {
        var antt = new Unimake.Business.DFe.Xml.MDFe.InfANTT();
        if (!string.IsNullOrWhiteSpace(e.Rntrc)) antt.RNTRC = e.Rntrc;
        if (!string.IsNullOrWhiteSpace(e.NomeContratante))
        {
            var doc = So(e.DocContratante);
            var vw = new Unimake.Business.DFe.Xml.MDFe.InfContratante { XNome = e.NomeContratante };
            // As in the insurance group, the contracting party's document is classified by digit
            // count, and other lengths are dropped.
            if (doc.Length == 11) vw.CPF = doc; else if (doc.Length == 14) vw.CNPJ = doc;
            antt.InfContratante = new List<Unimake.Business.DFe.Xml.MDFe.InfContratante> { vw };
        }

        // Contract value wins when positive, otherwise the cargo value is used. Example:
        // `ValorContrato` 0 and `ValorCarga` 1500 give 1500. If both are ≤ 0, no `InfPag` is sent.
        var valorFrete = (double)(e.ValorContrato > 0 ? e.ValorContrato : e.ValorCarga);
        if (valorFrete > 0)
            antt.InfPag = new List<Unimake.Business.DFe.Xml.MDFe.InfPag>
            {
                new()
                {
                    // The payment lists the emitter as payee, with one freight component equal to
                    // the whole contract value and the PIX key set to the emitter's CNPJ digits.
                    XNome = _emit.RazaoSocial,
                    CNPJ = So(_emit.Cnpj),
                    Comp = new List<Unimake.Business.DFe.Xml.MDFe.Comp> { new() { TpComp = Unimake.Business.DFe.Servicos.TipoComponenteMDFe.Frete, VComp = valorFrete, XComp = "Frete" } },
                    VContrato = valorFrete,
                    IndPag = Unimake.Business.DFe.Servicos.IndicadorPagamento.PagamentoVista,
                    InfBanc = new Unimake.Business.DFe.Xml.MDFe.InfBanc { PIX = So(_emit.Cnpj) }
                }
            };
        return antt;
    }

    /// <summary>Vizinhança entre UFs — arestas não direcionadas (extraídas do mapa de UFs brasileiras).</summary>
    private static readonly string[] Arestas = new[]
    {
        "AC-AM","AC-RO","AL-BA","AL-PE","AL-SE","AM-RO","AM-RR","AM-PA","AM-MT","AP-PA","BA-SE","BA-PE","BA-PI","BA-TO",
        "BA-GO","BA-MG","BA-ES","CE-PI","CE-RN","CE-PB","CE-PE","DF-GO","DF-MG","ES-MG","ES-RJ","GO-MT","GO-TO","GO-MG",
        "GO-MS","MA-PA","MA-TO","MA-PI","MT-RO","MT-PA","MT-TO","MT-MS","MS-MG","MS-SP","MS-PR","MG-SP","MG-RJ","PA-RR",
        "PA-TO","PB-RN","PB-PE","PR-SP","PR-SC","PE-PI","PI-TO","RJ-SP","RS-SC"
    };

    /// <summary>
    /// Static initializers run in textual order, so `Arestas` must stay declared above this field,
    /// or `MontarGrafo` would read null.
    /// </summary>
    private static readonly Dictionary<string, List<string>> Vizinhos = MontarGrafo();

    /// <summary>
    /// Turns each "XX-YY" edge into entries in both directions. `Liga` creates the list on first
    /// use and skips duplicate neighbours.
    /// </summary>
    private static Dictionary<string, List<string>> MontarGrafo()
    {
        var g = new Dictionary<string, List<string>>();
        void Liga(string a, string b) { if (!g.TryGetValue(a, out var l)) g[a] = l = new List<string>(); if (!l.Contains(b)) l.Add(b); }
        foreach (var a in Arestas) { var p = a.Split('-'); Liga(p[0], p[1]); Liga(p[1], p[0]); }
        return g;
    }

    /// <summary>Estados intermediários entre UF origem e destino (menor caminho, BFS na vizinhança). Nulo se adjacentes.</summary>
    private static List<Unimake.Business.DFe.Xml.MDFe.InfPercurso>? MontarPercurso(string ufIni, string ufFim)
    {
        // Inputs are trimmed and upper-cased. Null, wrong length, the same UF at both ends, or
        // adjacent UFs all return null, meaning no route group.
        var a = (ufIni ?? "").Trim().ToUpperInvariant();
        var b = (ufFim ?? "").Trim().ToUpperInvariant();
        if (a.Length != 2 || b.Length != 2 || a == b) return null;
        if (Vizinhos.TryGetValue(a, out var viz) && viz.Contains(b)) return null; // adjacentes: sem escalas intermediárias
        var prev = new Queue<string>();
        prev.Enqueue(a);
        // Maps each reached state to the state it was reached from; the origin maps to "", which
        // ends the backtracking loop below.
        var visitado = new Dictionary<string, string> { [a] = "" };
        while (prev.Count > 0)
        {
            var cur = prev.Dequeue();
            // Breadth-first order means the first time the destination is dequeued, the recorded
            // path has the fewest states.
            if (cur == b) break;
            if (Vizinhos.TryGetValue(cur, out var l)) foreach (var n in l) if (!visitado.ContainsKey(n)) { visitado[n] = cur; prev.Enqueue(n); }
        }
        // A UF absent from the graph is never reached, so it returns null rather than throwing.
        if (!visitado.ContainsKey(b)) return null;
        var caminho = new List<string>();
        var c = b; while (c != "") { caminho.Add(c); c = visitado[c]; }
        caminho.Reverse(); // a .. b
        // Drops both ends. Example: RS to SP walks RS→SC→PR→SP, leaving SC and PR as the route.
        var interm = caminho.Skip(1).Take(caminho.Count - 2).ToList();
        if (interm.Count == 0) return null;
        return interm.Select(uf => new Unimake.Business.DFe.Xml.MDFe.InfPercurso { UFPer = Uf(uf) }).ToList();
    }

    /// <summary>
    /// Parses the UF code into the library enum.
    /// </summary>
    private static Unimake.Business.DFe.Servicos.UFBrasil Uf(string uf) => Enum.TryParse(uf, out Unimake.Business.DFe.Servicos.UFBrasil v) ? v : Unimake.Business.DFe.Servicos.UFBrasil.PA;
    private static bool NaoVazio(string s) => !string.IsNullOrWhiteSpace(s);
    private static string Nz(string? a, string f) => string.IsNullOrWhiteSpace(a) ? f : a!;
    /// <summary>
    /// Keeps only digits, and null becomes "": "12.345-678" gives "12345678".
    /// </summary>
    private static string So(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Null yields ""; strings longer than max are cut to their first max characters.
    /// </summary>
    private static string Trunc(string? s, int max) => string.IsNullOrEmpty(s) ? s ?? "" : (s.Length > max ? s[..max] : s);
    /// <summary>
    /// Parses after stripping non-digits, so "12-34" gives 1234; empty or overflowing input gives
    /// 0.
    /// </summary>
    private static int Int(string? s) => int.TryParse(So(s), out var v) ? v : 0;
    private static long Long(string? s) => long.TryParse(So(s), out var v) ? v : 0L;

    /// <summary>
    /// Maps two-digit form codes; any unknown code becomes Outros.
    /// </summary>
    private static Unimake.Business.DFe.Servicos.TipoRodado Rodado(string c) => c switch { "01" => Unimake.Business.DFe.Servicos.TipoRodado.Truck, "02" => Unimake.Business.DFe.Servicos.TipoRodado.Toco, "03" => Unimake.Business.DFe.Servicos.TipoRodado.CavaloMecanico, "04" => Unimake.Business.DFe.Servicos.TipoRodado.VAN, "05" => Unimake.Business.DFe.Servicos.TipoRodado.Utilitario, _ => Unimake.Business.DFe.Servicos.TipoRodado.Outros };
    /// <summary>
    /// Unknown body codes map to NaoAplicavel.
    /// </summary>
    private static Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe Carroceria(string c) => c switch { "01" => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.Aberta, "02" => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.FechadaBau, "03" => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.Granelera, "04" => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.PortaContainer, "05" => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.Sider, _ => Unimake.Business.DFe.Servicos.TipoCarroceriaMDFe.NaoAplicavel };
    /// <summary>
    /// Codes 1..6 map to their cargo types; 5 and any unknown code both give CargaGeral.
    /// </summary>
    private static Unimake.Business.DFe.Servicos.TipoCargaMDFe Carga(int c) => c switch { 1 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.GranelSolido, 2 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.GranelLiquido, 3 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.Frigorificada, 4 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.Conteinerizada, 5 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.CargaGeral, 6 => Unimake.Business.DFe.Servicos.TipoCargaMDFe.Neogranel, _ => Unimake.Business.DFe.Servicos.TipoCargaMDFe.CargaGeral };
}
