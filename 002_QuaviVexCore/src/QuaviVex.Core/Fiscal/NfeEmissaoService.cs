/*
 * Builds NF-e (model 55) and NFC-e (model 65) documents from an NfeEmissao request and sends them
 * for authorization through the Unimake DFe library, using the issuing company and configuration
 * given to the constructor. MontarNfe does most of the work. It walks the items once, spreads
 * freight, insurance, other charges and discount across them, and computes ICMS, PIS, COFINS and,
 * under the reform flag, IBS/CBS and IS per item. It also accumulates the totals that feed ICMSTot
 * and the reform total groups. Emitir wraps that note in a one-note batch, and Transmitir runs the
 * authorization and turns the reply into an NfeEmissaoResultado.
 */
using System.Xml;
using Unimake.Business.DFe.Servicos;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Xml.NFe;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Utils;
using Autorizacao = Unimake.Business.DFe.Servicos.NFe.Autorizacao;

namespace QuaviVex.Core.Fiscal;

/// <summary>Monta, assina e transmite NF-e (modelo 55)/NFC-e (65) via Unimake.DFe.</summary>
public sealed class NfeEmissaoService
{
    /// <summary>
    /// Issuing company; its documents, address, state and tax regime feed the emit group, the
    /// internal/interstate test and the CRT.
    /// </summary>
    private readonly Empresa _emit;
    /// <summary>
    /// Company configuration; supplies the environment (production or homologation) and emission
    /// type, and is handed to UnimakeConfig on each transmission.
    /// </summary>
    private readonly ConfiguracaoEmpresa _cfg;

    /// <summary>
    /// Both dependencies are stored as given and read again on every build, so one instance serves
    /// any number of notes for the same issuer.
    /// </summary>
    public NfeEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg)
    {
        _emit = emit;
        _cfg = cfg;
    }

    /// <summary>
    /// Serializes the batch that Emitir would send, without calling the authorization service.
    /// </summary>
    public XmlDocument MontarXml(NfeEmissao e) =>
        XMLUtility.Serializar(MontarEnvi(e), null);

    public NfeEmissaoResultado Emitir(NfeEmissao e)
    {
        // Config is built per call with the model taken from the request, so an NFC-e request uses
        // the NFC-e service type and any other request uses NF-e.
        var config = UnimakeConfig.Montar(_cfg, e.Nfce ? TipoDFe.NFCe : TipoDFe.NFe);
        var svc = new Autorizacao(MontarEnvi(e), config);
        return Transmitir(svc);
    }

    /// <summary>Emite a partir de um XML já montado: assina e envia.</summary>
    public NfeEmissaoResultado EmitirDeXml(string xml)
    {
        // The service type is fixed to NF-e here, whatever model the given XML declares.
        var config = UnimakeConfig.Montar(_cfg, TipoDFe.NFe);
        var svc = new Autorizacao(xml, config);
        return Transmitir(svc);
    }

    /// <summary>Executa o serviço de autorização e traduz o retorno da SEFAZ (cStat 100 = autorizada).</summary>
    private NfeEmissaoResultado Transmitir(Autorizacao servico)
    {
        // Any exception from the call is turned into a failed result instead of propagating. The
        // result carries code -1 and a final flag of true, which only this path sets, plus the
        // signed XML and key when signing got that far.
        try
        {
            servico.Executar();
        }
        catch (Exception ex)
        {
            var chaveAssinada = ExtrairChaveAssinada(servico);
            return new NfeEmissaoResultado(false, -1, "Falha de comunicação com a SEFAZ: " + ex.Message,
                chaveAssinada, "", "", servico.ConteudoXMLAssinado?.OuterXml ?? "", true);
        }

        // Starts from the batch-level status and message, then prefers the per-note protocol when
        // the reply has one; e.g. a batch status of 104 with an infProt status of 100 ends as 100.
        var ret = servico.Result;
        var cStat = ret.CStat;
        var motivo = ret.XMotivo ?? "";
        var chave = "";
        var protocolo = "";
        var infProt = ret.ProtNFe?.InfProt;
        if (infProt is not null)
        {
            cStat = infProt.CStat;
            // A null protocol message keeps the batch message instead of blanking it.
            motivo = infProt.XMotivo ?? motivo;
            chave = infProt.ChNFe ?? "";
            protocolo = infProt.NProt ?? "";
        }

        // Only status 100 counts as authorized; any other code yields false, with the code and
        // message passed through to the caller.
        var autorizada = cStat == 100;
        var xmlProc = "";
        // The processed XML comes from the first processed-note entry; with batches built by
        // MontarEnvi, which hold one note, that entry is this note.
        if (autorizada && servico.NfeProcResults.Count > 0)
            xmlProc = servico.NfeProcResults.Values.First().GerarXML().OuterXml;

        return new NfeEmissaoResultado(autorizada, cStat, motivo, chave, protocolo, xmlProc,
            servico.ConteudoXMLAssinado?.OuterXml ?? "", false);
    }

    // ---------------------------------------------------------------- montagem

    private EnviNFe MontarEnvi(NfeEmissao e) =>
        new()
        {
            Versao = "4.00",
            IdLote = "1",
            IndSinc = SimNao.Sim,
            NFe = [MontarNfe(e)],
        };

    private NFe MontarNfe(NfeEmissao e)
    {
        // Fails before any calculation when there are no items; a model-55 note also fails without
        // a recipient, while NFC-e accepts none.
        if (e.Itens.Count == 0)
            throw new InvalidOperationException("A NF-e precisa de ao menos um item.");

        // NFC-e (mod 65) não traz endereço do destinatário; se vier, vai só documento, nome e e-mail.
        var dest = e.Nfce ? MontarDestNfce(e.Destinatario) : MontarDest(e.Destinatario ?? throw new InvalidOperationException("Informe o destinatário."), e.IndicadorIeDestinatario);
        // The three Simples Nacional CRTs switch ICMS to CSOSN groups, zero the ICMS totals, skip
        // IBS/CBS and add the Simples statement in InfAdic.
        var crt = MapCrt(_emit.RegimeTributario);
        var simples = crt is CRT.SimplesNacional or CRT.SimplesNacionalExcessoSublimite or CRT.SimplesNacionalMEI;

        var itens = new List<Det>();
        // tVIcms accumulates each item's ICMS base and ends in ICMSTot.VBC, while tVST accumulates
        // the ICMS value and ends in ICMSTot.VICMS.
        decimal tProd = 0, tDesc = 0, tVIcms = 0, tVST = 0, tPis = 0, tCof = 0;
        // IBS/CBS: bases e valores somados por item a partir do calculador.
        decimal tIbsBc = 0, tIbsUf = 0, tIbsMun = 0, tCbs = 0, tIs = 0;
        // Set once any item goes through the IBS/CBS calculator, even when it produced no group;
        // this flag alone decides whether IBSCBSTot is emitted.
        bool temIbsCbs = false;
        // One-based item number written to NItem.
        int n = 1;

        // Base do rateio de frete/seguro/outras despesas por item: a soma dos valores rateados
        // nos itens bate com o total informado na nota.
        decimal restFrete = e.ValorFrete;
        // Each rest* value starts at the note-level amount and shrinks by each item's share;
        // RatearItem hands whatever remains to the last item.
        decimal restSeguro = e.ValorSeguro;
        decimal restOutras = e.ValorOutrasDespesas;
        decimal restDesc = e.ValorDesconto;
        // The product value falls back to quantity × unit price when the item has no total. The
        // loop uses the same rule, so the pro-rata shares are taken against a matching sum.
        var somaVProd = e.Itens.Sum(i => i.ValorTotal > 0 ? i.ValorTotal : i.Quantidade * i.ValorUnitario);
        int posRateio = 0;
        int totalItens = e.Itens.Count;

        // CFOP de fallback alinhado ao destinatário (interna ou interestadual).
        bool ufOperInterna = string.IsNullOrWhiteSpace(e.Destinatario?.Uf)
            || string.Equals(e.Destinatario!.Uf, _emit.Uf, StringComparison.OrdinalIgnoreCase);
        // The operation counts as internal when the recipient has no state or the issuer's state,
        // and NFC-e always takes the internal default; the default applies only to items whose own
        // CFOP fails CfopOuPadrao.
        string cfopPadraoPorUf = (e.Nfce || ufOperInterna) ? "5102" : "6102";

        foreach (var it in e.Itens)
        {
            var vProd = it.ValorTotal > 0 ? it.ValorTotal : it.Quantidade * it.ValorUnitario;
            tProd += vProd;

            // The pre-increment makes ultimoItem true only on the final pass; e.g. with 3 items it
            // becomes true when posRateio reaches 3.
            var ultimoItem = ++posRateio == totalItens;
            var itFrete = RatearItem(ref restFrete, e.ValorFrete, vProd, somaVProd, ultimoItem);
            var itSeguro = RatearItem(ref restSeguro, e.ValorSeguro, vProd, somaVProd, ultimoItem);
            var itOutras = RatearItem(ref restOutras, e.ValorOutrasDespesas, vProd, somaVProd, ultimoItem);
            // The item discount is its own discount plus its share of the note-level discount;
            // both go into VDesc and reduce the item's tax base.
            var itDesc = it.Desconto + RatearItem(ref restDesc, e.ValorDesconto, vProd, somaVProd, ultimoItem);
            tDesc += itDesc;

            // vbcItem (value minus discount) is the base for PIS, COFINS and IS below; freight,
            // insurance and other charges are not added to it.
            var vbcItem = vProd - itDesc;

            // Se o usuário informou apenas a alíquota (BC zerada), calcula BC e ICMS do item
            // antes dos demais tributos, que usam o valor do ICMS.
            if (it.IcmsBaseCalculo == 0 && it.IcmsAliquota > 0)
            {
                // Example: value 100.00, no discount, 20% base reduction and an 18% rate give base
                // 80.00 and ICMS 14.40. The results are written back onto the item, so a later
                // build over the same request sees a nonzero base and keeps these values.
                it.IcmsBaseCalculo = Math.Round(vbcItem * (1 - it.IcmsReducaoBc / 100m), 2);
                it.IcmsValor = Math.Round(it.IcmsBaseCalculo * it.IcmsAliquota / 100m, 2);
            }

            // Only non-Simples items whose CST is outside 40/41/50/60 add to the ICMS totals.
            var vicmsItem = IcmsDestacado(it, simples);
            if (!simples && LevaVIcms(it.CstIcms))
            {
                tVIcms += it.IcmsBaseCalculo;
                tVST += vicmsItem;
            }

            // Same formula as MontarPis and MontarCofins, so the totals match the item groups; a
            // zero rate gives 0 here and the non-taxed group there.
            var pisVal = it.PisAliquota > 0 ? Math.Round(vbcItem * it.PisAliquota / 100m, 2) : 0m;
            var cofVal = it.CofinsAliquota > 0 ? Math.Round(vbcItem * it.CofinsAliquota / 100m, 2) : 0m;
            tPis += pisVal;
            tCof += cofVal;

            // Reforma tributária: calcula IBS/CBS por item com as alíquotas do cadastro do item
            // (fica em 0 se não preenchidas).
            IbsCbsCalculo.Resultado? rProd = null;
            // IBS/CBS is calculated only for normal-regime issuers under the reform flag; a blank
            // CST is sent to the calculator as 000, and the item's own rates are used, so blank
            // rates give zero values.
            if (e.ReformaTributaria && !simples)
            {
                var cstUsado = Nz(it.CstIbsCbs, "000");
                rProd = IbsCbsCalculo.Calcular(new IbsCbsCalculo.Entrada
                {
                    VProd = vProd,
                    VDesc = itDesc,
                    VFrete = itFrete,
                    VSeg = itSeguro,
                    VOutro = itOutras,
                    VIcms = vicmsItem,
                    VPis = pisVal,
                    VCofins = cofVal,
                    RegimeNormal = true,
                    Ano = e.DataEmissao.Year,
                    Cst = cstUsado,
                    PercReducao = it.ReducaoIbsCbs,
                    AliqIbsUf = it.AliqIbsUf,
                    AliqIbsMun = it.AliqIbsMun,
                    AliqCbs = it.AliqCbs,
                });
                // Totals take only results that produced a group, while temIbsCbs is set
                // regardless, so IBSCBSTot can appear with zero values.
                if (rProd.TemGrupo)
                {
                    tIbsBc += rProd.VBC;
                    tIbsUf += rProd.VIbsUf;
                    tIbsMun += rProd.VIbsMun;
                    tCbs += rProd.VCbs;
                }
                temIbsCbs = true;
            }

            // IS: base = BC do PIS/COFINS; fica em 0 sem alíquota.
            var vIs = it.IsSujeito ? Math.Round(vbcItem * it.AliqIs / 100m, 2) : 0m;
            // vIs is computed whenever the item is marked subject, but it reaches the total and
            // the IS group only under the reform flag.
            if (e.ReformaTributaria && it.IsSujeito) tIs += vIs;

            // In homologation every description is replaced by the fixed homologation text. NCM is
            // reduced to digits, left-padded with zeros and cut to 8 characters, quantities go
            // through Qtd, and zero or negative discount and charge shares are written as 0.
            itens.Add(new Det
            {
                NItem = n++,
                Prod = new Prod
                {
                    CProd = Nz(it.Codigo, n.ToString()),
                    CEAN = Gtin(it.CodigoBarras),
                    XProd = _cfg.Ambiente == TipoAmbiente.Homologacao
                        ? "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                        : Truncar(it.Descricao, 120),
                    NCM = SoDigitos(it.Ncm).PadLeft(8, '0')[..8],
                    CEST = string.IsNullOrWhiteSpace(it.Cest) ? null : SoDigitos(it.Cest),
                    CFOP = CfopOuPadrao(it.Cfop, cfopPadraoPorUf, e.Nfce),
                    UCom = Nz(it.Unidade, "UN"),
                    QCom = Qtd(it.Quantidade),
                    VUnCom = it.ValorUnitario,
                    VProd = (double)vProd,
                    CEANTrib = Gtin(it.CodigoBarras),
                    UTrib = Nz(it.Unidade, "UN"),
                    QTrib = Qtd(it.Quantidade),
                    VUnTrib = it.ValorUnitario,
                    VDesc = itDesc > 0 ? (double)itDesc : 0,
                    // Frete/seguro/outras rateados pelo valor do item para a soma bater com os
                    // totais; o último item absorve o resíduo de centavos.
                    VFrete = itFrete > 0 ? (double)itFrete : 0,
                    VSeg = itSeguro > 0 ? (double)itSeguro : 0,
                    VOutro = itOutras > 0 ? (double)itOutras : 0,
                    IndTot = SimNao.Sim,
                },
                Imposto = new Imposto
                {
                    ICMS = MontarIcms(it, simples),
                    PIS = MontarPis(it, vbcItem),
                    COFINS = MontarCofins(it, vbcItem),
                    IBSCBS = rProd is null ? null : MontarIbsCbs(it, rProd),
                    IS = e.ReformaTributaria && it.IsSujeito ? MontarIs(it, (double)vbcItem, (double)vIs) : null,
                },
            });
        }

        // Note total = products − discounts + freight + insurance + other charges; e.g. 300.00 −
        // 10.00 + 15.00 + 0 + 5.00 = 310.00. It also sizes the default payment and the change in
        // MontarPag.
        var vDesc = tDesc;
        var vNf = tProd - vDesc + e.ValorFrete + e.ValorSeguro + e.ValorOutrasDespesas;

        // Note-level freight, insurance and other charges go to ICMSTot unchanged, and because the
        // last item absorbs the rounding residue, the per-item values add up to them.
        return new NFe
        {
            InfNFeField = new InfNFe
            {
                Versao = "4.00",
                Ide = MontarIde(e, e.Nfce ? null : e.Destinatario),
                Emit = MontarEmit(crt),
                Dest = dest,
                Det = itens,
                Total = new Total
                {
                    ICMSTot = new ICMSTot
                    {
                        VBC = (double)tVIcms,
                        VICMS = (double)tVST,
                        VProd = (double)tProd,
                        VFrete = (double)e.ValorFrete,
                        VSeg = (double)e.ValorSeguro,
                        VDesc = (double)vDesc,
                        VOutro = (double)e.ValorOutrasDespesas,
                        VPIS = (double)tPis,
                        VCOFINS = (double)tCof,
                        VNF = (double)vNf,
                    },
                    // Totais de IBS/CBS só quando algum item foi calculado com a reforma; senão fica nulo.
                    IBSCBSTot = !temIbsCbs ? null : new IBSCBSTot
                    {
                        VBCIBSCBS = (double)tIbsBc,
                        GIBS = new GIBSTot
                        {
                            GIBSUF = new GIBSUFTot { VIBSUF = (double)tIbsUf },
                            GIBSMun = new GIBSMunTot { VIBSMun = (double)tIbsMun },
                            VIBS = (double)(tIbsUf + tIbsMun),
                        },
                        GCBS = new GCBSTot { VCBS = (double)tCbs },
                    },
                    // Total do Imposto Seletivo; fica nulo sem IS.
                    ISTot = !e.ReformaTributaria || tIs <= 0 ? null : new ISTot { VIS = (double)tIs },
                },
                Transp = MontarTransp(e),
                // Entrega/cobrança ficam de fora da NFC-e.
                Entrega = e.Nfce ? null : MontarEntrega(e),
                Cobr = e.Nfce ? null : MontarCobr(e),
                Pag = MontarPag(e, vNf),
                InfAdic = MontarInfAdic(e, simples),
                // responsável técnico pelo sistema emissor
                InfRespTec = MontarRespTec(),
            },
        };
    }

    /// <summary>Responsável técnico pelo sistema emissor (CNPJ nas configurações fiscais;
    /// ausente → CNPJ da empresa).</summary>
    private InfRespTec MontarRespTec()
    {
        // Reads the fiscal settings on every call. A technical-contact CNPJ that is not exactly 14
        // digits after stripping is replaced by the issuer's CNPJ, and a blank contact name,
        // e-mail or phone gets a fixed default.
        var p = ConfiguracaoFiscalRepositorio.Atual();
        var cnpj = new string((p.RespTecCnpj ?? "").Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14) cnpj = Formatadores.LimparDocumento(_emit.Cnpj);
        var fone = new string((p.RespTecFone ?? "").Where(char.IsDigit).ToArray());
        return new InfRespTec
        {
            CNPJ = cnpj,
            XContato = Truncar(string.IsNullOrWhiteSpace(p.RespTecContato) ? "Exemplo Sistemas" : p.RespTecContato, 60),
            Email = string.IsNullOrWhiteSpace(p.RespTecEmail) ? "contato@exemplo-sistemas.example" : p.RespTecEmail.Trim(),
            Fone = string.IsNullOrWhiteSpace(fone) ? "11900000000" : fone,
        };
    }

    private Ide MontarIde(NfeEmissao e, Cliente? dest)
    {
        // The destination is interstate only when a recipient is given and its parsed state
        // differs from the issuer's. MontarNfe passes null for NFC-e, so NFC-e is always internal.
        // Unparseable states map to the same fallback in Uf and therefore compare equal.
        var ufEmit = Uf(_emit.Uf);
        var destino = (dest is null || Uf(dest.Uf) == ufEmit)
            ? DestinoOperacao.OperacaoInterna
            : DestinoOperacao.OperacaoInterestadual;
        // DateTimeOffset takes its offset from the value's Kind, so a Local or Unspecified date
        // gets the machine's local offset. Finalidade and IndicadorPresenca are cast to the
        // library enums as raw numbers.
        var ide = new Ide
        {
            CUF = ufEmit,
            NatOp = Truncar(e.NaturezaOperacao, 60),
            Mod = e.Nfce ? ModeloDFe.NFCe : ModeloDFe.NFe,
            Serie = e.Serie,
            NNF = e.Numero,
            DhEmi = new DateTimeOffset(e.DataEmissao),
            TpNF = TipoOperacao.Saida,
            IdDest = destino,
            CMunFG = Int(_emit.CodMunicipio),
            TpImp = e.Nfce ? FormatoImpressaoDANFE.NFCe : FormatoImpressaoDANFE.NormalRetrato,
            TpEmis = _cfg.TipoEmissao,
            TpAmb = _cfg.Ambiente,
            FinNFe = (FinalidadeNFe)e.Finalidade,
            IndFinal = e.ConsumidorFinal ? SimNao.Sim : SimNao.Nao,
            IndPres = (IndicadorPresenca)e.IndicadorPresenca,
            ProcEmi = ProcessoEmissao.AplicativoContribuinte,
            VerProc = "QuaviVex 1.0",
        };
        // indicador de intermediador só para presença internet(2)/teleatendimento(3)/entrega em domicílio(4)/outros(9)
        if (e.IndicadorPresenca is >= 2 and <= 4 or 9)
        {
            // For the presence codes matched above, the intermediary indicator is only ever set to
            // the "without intermediary" value.
            ide.IndIntermed = IndicadorIntermediario.OperacaoSemIntermediador;
        }
        return ide;
    }

    /// <summary>
    /// Trade name falls back to the legal name. Address parts pass through Ender, so blank fields
    /// get placeholders and one-letter ones meet the minimum length. The country is fixed to Brazil
    /// (1058).
    /// </summary>
    private Emit MontarEmit(CRT crt) =>
        new()
        {
            CNPJ = Formatadores.LimparDocumento(_emit.Cnpj),
            XNome = Truncar(_emit.RazaoSocial, 60),
            XFant = Truncar(string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? _emit.RazaoSocial : _emit.NomeFantasia, 60),
            IE = SoDigitos(_emit.InscricaoEstadual),
            CRT = crt,
            EnderEmit = new EnderEmit
            {
                XLgr = Ender(_emit.Logradouro, "SEM ENDERECO"),
                Nro = Nz(_emit.Numero, "S/N"),
                XCpl = Truncar(_emit.Complemento, 60),
                XBairro = Ender(_emit.Bairro, "CENTRO"),
                CMun = Int(_emit.CodMunicipio),
                XMun = Ender(_emit.Municipio, "NAO INFORMADO"),
                CEP = SoDigitos(_emit.Cep),
                UF = Uf(_emit.Uf),
                CPais = 1058,
                XPais = "BRASIL",
                Fone = string.IsNullOrWhiteSpace(_emit.Telefone) ? null : SoDigitos(_emit.Telefone),
            },
        };

    private Dest MontarDest(Cliente c, int indIe)
    {
        // The document is reduced to digits; its length and the person type choose CPF or CNPJ
        // below.
        var doc = Formatadores.LimparDocumento(c.CpfCnpj);
        // Em homologação o nome do destinatário é substituído pelo texto padrão de homologação
        var homologacao = _cfg.Ambiente == TipoAmbiente.Homologacao;
        var dest = new Dest
        {
            XNome = homologacao
                ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
                : Truncar(c.RazaoSocial, 60),
            IndIEDest = (IndicadorIEDestinatario)indIe,
            Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email,
            EnderDest = new EnderDest
            {
                XLgr = Ender(c.Logradouro, "SEM ENDERECO"),
                Nro = Nz(c.Numero, "S/N"),
                XCpl = Truncar(c.Complemento, 60),
                XBairro = Ender(c.Bairro, "CENTRO"),
                CMun = Int(c.CodMunicipio),
                XMun = Ender(c.Municipio, "NAO INFORMADO"),
                CEP = SoDigitos(c.Cep),
                UF = Uf(c.Uf),
                CPais = 1058,
                XPais = "BRASIL",
                Fone = string.IsNullOrWhiteSpace(c.Telefone) ? null : SoDigitos(c.Telefone),
            },
        };
        // Pessoa física ou documento de 11 dígitos vai como CPF; os demais, como CNPJ
        if (c.TipoPessoa == "F" || doc.Length == 11)
            dest.CPF = doc;
        else
            dest.CNPJ = doc;
        // IE is sent only for indicator 1; any other indicator leaves the recipient IE unset.
        if (indIe == 1) dest.IE = SoDigitos(c.InscricaoEstadual);
        return dest;
    }

    /// <summary>
    /// Consumidor identificado da NFC-e: grupo <c>dest</c> com documento (CPF/CNPJ), nome e e-mail,
    /// sem endereço, como não contribuinte. Documento ausente ou inválido → sem destinatário (anônimo).
    /// </summary>
    private Dest? MontarDestNfce(Cliente? c)
    {
        // A value that strips to 11 digits goes as CPF and one of 14 digits as CNPJ. Any other
        // length, such as 12, returns null and the NFC-e carries no dest group.
        var doc = Formatadores.LimparDocumento(c?.CpfCnpj);
        if (c is null || (doc.Length != 11 && doc.Length != 14)) return null;
        var dest = new Dest { IndIEDest = IndicadorIEDestinatario.NaoContribuinte };
        if (doc.Length == 11) dest.CPF = doc;
        else dest.CNPJ = doc;
        var nome = _cfg.Ambiente == TipoAmbiente.Homologacao
            ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL"
            : Truncar(c.RazaoSocial, 60);
        // Name and e-mail are set only when non-blank, so a client without a name still yields a
        // dest group holding just the document.
        if (!string.IsNullOrWhiteSpace(nome)) dest.XNome = nome;
        if (!string.IsNullOrWhiteSpace(c.Email)) dest.Email = c.Email;
        return dest;
    }

    // ------------------------------------------------------------------ tributos

    private static ICMS MontarIcms(NfeItem it, bool simples)
    {
        // Origin is clamped to 0–8, so an out-of-range value maps to the nearest end of that range
        // before the enum cast.
        var orig = (OrigemMercadoria)Math.Clamp(it.Origem, 0, 8);
        var vbc = (double)it.IcmsBaseCalculo;
        var aliq = (double)it.IcmsAliquota;
        var vicms = (double)it.IcmsValor;
        var redbc = (double)it.IcmsReducaoBc;

        if (simples)
        {
            // A blank CSOSN means 102. Codes 101 and 201 share the credit group, with the item's
            // ICMS rate and value as credit fields. Any code other than 101, 201, 500 and 900 goes
            // in the 102 group, keeping the code as given.
            var csosn = Nz(it.Csosn, "102");
            return csosn switch
            {
                "101" or "201" => new ICMS
                {
                    ICMSSN101 = new ICMSSN101 { Orig = orig, CSOSN = csosn, PCredSN = aliq, VCredICMSSN = vicms },
                },
                "500" => new ICMS
                {
                    ICMSSN500 = new ICMSSN500 { Orig = orig, CSOSN = "500" },
                },
                "900" => new ICMS
                {
                    ICMSSN900 = new ICMSSN900 { Orig = orig, CSOSN = "900", ModBC = ModalidadeBaseCalculoICMS.ValorOperacao, VBC = vbc, PICMS = aliq, VICMS = vicms },
                },
                _ => new ICMS
                {
                    ICMSSN102 = new ICMSSN102 { Orig = orig, CSOSN = csosn },
                },
            };
        }

        // For the normal regime a blank CST means 00. Codes 40, 41 and 50 share ICMS40 and keep
        // the given code, while any unlisted CST, e.g. 10 or 70, is written as ICMS90 with the CST
        // forced to 90.
        var cst = Nz(it.CstIcms, "00");
        return cst switch
        {
            "00" => new ICMS { ICMS00 = new ICMS00 { Orig = orig, CST = "00", ModBC = ModalidadeBaseCalculoICMS.ValorOperacao, VBC = vbc, PICMS = aliq, VICMS = vicms } },
            "20" => new ICMS { ICMS20 = new ICMS20 { Orig = orig, CST = "20", ModBC = ModalidadeBaseCalculoICMS.ValorOperacao, PRedBC = redbc, VBC = vbc, PICMS = aliq, VICMS = vicms } },
            "40" or "41" or "50" => new ICMS { ICMS40 = new ICMS40 { Orig = orig, CST = cst } },
            "60" => new ICMS { ICMS60 = new ICMS60 { Orig = orig, CST = "60" } },
            _ => new ICMS { ICMS90 = new ICMS90 { Orig = orig, CST = "90", ModBC = ModalidadeBaseCalculoICMS.ValorOperacao, VBC = vbc, PICMS = aliq, VICMS = vicms } },
        };
    }

    private static PIS MontarPis(NfeItem it, decimal vProd)
    {
        // The second argument is the item's tax base (value minus discount) from MontarNfe. With a
        // positive rate, a blank CST or 07 becomes 01; otherwise the non-taxed group keeps the
        // CST, defaulting to 07. Example: base 100.00 at 1.65% gives 1.65.
        if (it.PisAliquota > 0)
        {
            return new PIS
            {
                PISAliq = new PISAliq
                {
                    CST = Nz(it.CstPis is "07" or "" ? "01" : it.CstPis, "01"),
                    VBC = (double)vProd,
                    PPIS = (double)it.PisAliquota,
                    VPIS = (double)Math.Round(vProd * it.PisAliquota / 100m, 2),
                },
            };
        }
        return new PIS { PISNT = new PISNT { CST = Nz(it.CstPis, "07") } };
    }

    private static COFINS MontarCofins(NfeItem it, decimal vProd)
    {
        // Same rules as MontarPis; e.g. base 100.00 at 7.6% gives COFINS 7.60.
        if (it.CofinsAliquota > 0)
        {
            return new COFINS
            {
                COFINSAliq = new COFINSAliq
                {
                    CST = Nz(it.CstCofins is "07" or "" ? "01" : it.CstCofins, "01"),
                    VBC = (double)vProd,
                    PCOFINS = (double)it.CofinsAliquota,
                    VCOFINS = (double)Math.Round(vProd * it.CofinsAliquota / 100m, 2),
                },
            };
        }
        return new COFINS { COFINSNT = new COFINSNT { CST = Nz(it.CstCofins, "07") } };
    }

    /// <summary>Grupo <c>IBSCBS</c> por item. O detalhamento <c>gIBSCBS</c> só é preenchido quando o
    /// cálculo gera o grupo; a redução de alíquota só vai quando há redução.</summary>
    private static IBSCBS MontarIbsCbs(NfeItem it, IbsCbsCalculo.Resultado r)
    {
        // CST and classification default to 000 and 000001 when blank, and are written even when
        // the calculation produced no group.
        var ibsCbs = new IBSCBS
        {
            CST = Nz(it.CstIbsCbs, "000"),
            CClassTrib = Nz(it.ClassTribIbsCbs, "000001"),
        };

        if (!r.TemGrupo) return ibsCbs;

        ibsCbs.GIBSCBS = new GIBSCBS
        {
            VBC = (double)r.VBC,
            GIBSUF = new GIBSUF { PIBSUF = (double)it.AliqIbsUf, GRed = AliqEfet(r.AliqEfetIbsUf), VIBSUF = (double)r.VIbsUf },
            GIBSMun = new GIBSMun { PIBSMun = (double)it.AliqIbsMun, GRed = AliqEfet(r.AliqEfetIbsMun), VIBSMun = (double)r.VIbsMun },
            VIBS = (double)r.VIbs,
            GCBS = new GCBS { PCBS = (double)it.AliqCbs, GRed = AliqEfet(r.AliqEfetCbs), VCBS = (double)r.VCbs },
        };

        // Each share gets a GRed only when the result reports a reduction, using the common
        // reduction percentage and that share's effective rate.
        GRed? AliqEfet(decimal aliqEfet) => !r.TemReducao ? null
            : new GRed { PRedAliq = (double)r.PercReducao, PAliqEfet = (double)aliqEfet };

        return ibsCbs;
    }

    /// <summary>CSTs ICMS que não destacam vICMS na NF-e (CST 40/41/50/60).</summary>
    private static bool LevaVIcms(string cst)
    {
        // A blank CST is treated as 00, which carries the ICMS value.
        var c = Nz(cst, "00");
        if (c == "40" || c == "41" || c == "50" || c == "60") return false;
        return true;
    }

    /// <summary>
    /// Gives the ICMS amount that counts toward the totals and feeds the IBS/CBS calculation: zero
    /// for Simples Nacional and for CST 40/41/50/60, otherwise the item's stored ICMS value.
    /// </summary>
    private static decimal IcmsDestacado(NfeItem it, bool simples)
    {
        if (simples) return 0;
        if (!LevaVIcms(it.CstIcms)) return 0;
        return it.IcmsValor;
    }

    /// <summary>Grupo <c>IS</c> (Imposto Seletivo) do item. Base = BC do PIS/COFINS.</summary>
    private static IS MontarIs(NfeItem it, double vProd, double vIs) => new()
    {
        CSTIS = Nz(it.CstIs, "000"),
        CClassTribIS = Nz(it.ClassTribIs, ""),
        VBCIS = vProd, PIS = (double)it.AliqIs, VIS = vIs,
    };

    /// <summary>Grupo <c>entrega</c> (local de entrega). Omitido sem logradouro, código de município
    /// ou documento válido.</summary>
    private Entrega? MontarEntrega(NfeEmissao e)
    {
        // Requires the delivery flag, a street, a positive municipality code and an 11- or
        // 14-digit document; failing any of these returns null and the note has no entrega group.
        if (!e.TemEntrega || string.IsNullOrWhiteSpace(e.EntregaLogradouro)) return null;
        var cMun = Int(e.EntregaCodMunicipio);
        var doc = Formatadores.LimparDocumento(e.EntregaDoc);
        if (cMun <= 0 || doc.Length is not (11 or 14)) return null;
        var ent = new Entrega
        {
            XLgr = Ender(e.EntregaLogradouro, "SEM ENDERECO"),
            Nro = Nz(e.EntregaNumero, "S/N"),
            XCpl = string.IsNullOrWhiteSpace(e.EntregaComplemento) ? null : Truncar(e.EntregaComplemento, 60),
            XBairro = Ender(e.EntregaBairro, "CENTRO"),
            CMun = cMun,
            XMun = Ender(e.EntregaMunicipio, "NAO INFORMADO"),
            UF = Uf(e.EntregaUf),
            CEP = string.IsNullOrWhiteSpace(e.EntregaCep) ? null : SoDigitos(e.EntregaCep),
            CPais = 1058,
            XPais = "BRASIL",
        };
        if (doc.Length == 11) ent.CPF = doc; else ent.CNPJ = doc;
        return ent;
    }

    private Transp MontarTransp(NfeEmissao e)
    {
        // The freight modality is cast straight from the request's number. A carrier group exists
        // only when there is a carrier name.
        var transp = new Transp { ModFrete = (ModalidadeFrete)e.ModalidadeFrete };
        if (!string.IsNullOrWhiteSpace(e.TransportadoraNome))
        {
            var t = new Transporta
            {
                XNome = Truncar(e.TransportadoraNome, 60),
                IE = string.IsNullOrWhiteSpace(e.TransportadoraIe) ? null : SoDigitos(e.TransportadoraIe),
                UF = string.IsNullOrWhiteSpace(e.TransportadoraUf) ? (UFBrasil?)null : Uf(e.TransportadoraUf),
            };
            var doc = Formatadores.LimparDocumento(e.TransportadoraDoc);
            // The carrier document goes as CPF or CNPJ by its digit count; any other length is
            // left out.
            if (doc.Length == 11) t.CPF = doc;
            else if (doc.Length == 14) t.CNPJ = doc;
            transp.Transporta = t;
        }
        // A single volume is written when any weight or volume field is set. The quantity keeps
        // only digits, and an empty or unparseable value becomes 0.
        if (e.PesoBruto > 0 || e.PesoLiquido > 0 || !string.IsNullOrWhiteSpace(e.VolumesQtd) || !string.IsNullOrWhiteSpace(e.VolumesEspecie))
        {
            _ = double.TryParse(SoDigitos(e.VolumesQtd), out var qVol);
            transp.Vol =
            [
                new Vol
                {
                    QVol = qVol,
                    Esp = string.IsNullOrWhiteSpace(e.VolumesEspecie) ? null : Truncar(e.VolumesEspecie, 60),
                    Marca = string.IsNullOrWhiteSpace(e.VolumesMarca) ? null : Truncar(e.VolumesMarca, 60),
                    PesoB = (double)e.PesoBruto,
                    PesoL = (double)e.PesoLiquido,
                },
            ];
        }
        return transp;
    }

    private Cobr? MontarCobr(NfeEmissao e)
    {
        // Only payments with a due date and a positive value become installments; when there are
        // none, the note has no cobr group.
        var parcelas = e.Pagamentos
            .Where(p => !string.IsNullOrWhiteSpace(p.Vencimento) && p.Valor > 0)
            .ToList();
        if (parcelas.Count == 0) return null;

        // The invoice's original and net values are the installment sum with no discount, taken
        // independently of the note total.
        var vOrig = parcelas.Sum(d => d.Valor);

        var cobr = new Cobr
        {
            Fat = new Fat
            {
                NFat = e.Numero.ToString(),
                VOrig = (double)vOrig,
                VDesc = 0,
                VLiq = (double)vOrig,
            },
            Dup = new List<Dup>(),
        };

        var n = 1;
        foreach (var p in parcelas)
        {
            // The due date must be dd/MM/yyyy; anything else falls back to today's date instead of
            // failing.
            var venc = DateTime.TryParseExact(p.Vencimento.Trim(), "dd/MM/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt)
                ? dt.Date
                : DateTime.Today;

            // Installment numbers are three digits: 001, 002, and so on.
            cobr.Dup.Add(new Dup
            {
                NDup = n.ToString("D3"),
                DVenc = venc,
                VDup = (double)p.Valor,
            });
            n++;
        }
        return cobr;
    }

    private static Pag MontarPag(NfeEmissao e, decimal vNf)
    {
        // Zero or negative payments are dropped. When none remain, a single code-01 payment for
        // the full note total is added, so the pag group always has at least one entry.
        var pags = e.Pagamentos.Where(p => p.Valor > 0).ToList();
        if (pags.Count == 0)
            pags.Add(new NfePagamento { Meio = "01", Valor = vNf });

        var pag = new Pag
        {
            DetPag = pags.Select(p =>
            {
                // Codes are left-padded to two digits, e.g. 3 becomes 03, before the enum cast and
                // the checks below. Code 99 also gets a description, defaulting to OUTROS.
                var meio = Nz(p.Meio, "01").PadLeft(2, '0');
                var d = new DetPag
                {
                    TPag = (MeioPagamento)Int(meio),
                    VPag = (double)p.Valor,
                };
                if (meio == "99") d.XPag = Truncar(Nz(p.Descricao, "OUTROS"), 60);
                // Codes listed in PagamentoEletronico get a card group marked as not integrated.
                if (PagamentoEletronico(meio))
                    d.Card = new Card { TpIntegra = TipoIntegracaoPagamento.PagamentoNaoIntegrado };
                return d;
            }).ToList(),
        };

        var totalPago = pags.Sum(p => p.Valor);
        // Change is set only for NFC-e; e.g. 50.00 paid against a 42.30 total gives 7.70.
        if (e.Nfce && totalPago > vNf) pag.VTroco = (double)(totalPago - vNf);
        return pag;
    }

    /// <summary>
    /// Payment codes that receive the card group in MontarPag.
    /// </summary>
    private static bool PagamentoEletronico(string codigo) =>
        codigo is "03" or "13" or "04" or "10" or "11" or "12" or "16" or "17" or "18" or "19";

    private static InfAdic? MontarInfAdic(NfeEmissao e, bool simples)
    {
        // Fiscal and complementary texts stay separate. For Simples Nacional issuers the fixed
        // Simples statement comes first, joined to the user's text with a space. The group is
        // omitted when both are empty, and the fields are cut to 2000 and 5000 characters.
        var fisco = e.InformacoesFisco?.Trim() ?? "";
        var compl = new List<string>();
        if (simples)
            compl.Add("Documento emitido por ME ou EPP optante pelo Simples Nacional. Não gera direito a crédito fiscal de IPI.");
        if (!string.IsNullOrWhiteSpace(e.InformacoesComplementares))
            compl.Add(e.InformacoesComplementares.Trim());

        if (fisco.Length == 0 && compl.Count == 0) return null;
        return new InfAdic
        {
            InfAdFisco = fisco.Length == 0 ? null : Truncar(fisco, 2000),
            InfCpl = compl.Count == 0 ? null : Truncar(string.Join(" ", compl), 5000),
        };
    }

    // ----------------------------------------------------------------- helpers

    private static UFBrasil Uf(string uf) =>
        Enum.TryParse<UFBrasil>((uf ?? "").Trim().ToUpperInvariant(), out var v) ? v : UFBrasil.PA;

    /// <summary>
    /// Called only after a failed call. It takes the first infNFe Id from the signed XML and keeps
    /// its digits, dropping the letter prefix, to return the access key. Any error or missing
    /// element yields an empty string.
    /// </summary>
    private static string ExtrairChaveAssinada(Autorizacao servico)
    {
        try
        {
            var nodes = servico.ConteudoXMLAssinado?.GetElementsByTagName("infNFe");
            if (nodes is not null && nodes.Count > 0)
            {
                var id = nodes[0]?.Attributes?["Id"]?.Value ?? "";
                return new string(id.Where(char.IsDigit).ToArray());
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Blank or whitespace-only values take the fallback; any other value is returned as is,
    /// without trimming.
    /// </summary>
    private static string Nz(string? v, string fallback) =>
        string.IsNullOrWhiteSpace(v) ? fallback : v;

    // Último item do detalhamento absorve o resíduo de centavos (soma de acréscimos sempre bate com o total)
    internal static decimal RatearItem(ref decimal restante, decimal total, decimal vProd, decimal somaVProd, bool ultimo)
    {
        // Example: 10.00 over three items of 100.00 each (sum 300.00) gives 3.33, 3.33 and, for
        // the last, the remaining 3.34. A zero total or a non-positive sum gives 0 and leaves
        // restante unchanged.
        if (total == 0 || somaVProd <= 0) return 0;
        var val = ultimo ? restante : Math.Round(total * vProd / somaVProd, 2);
        restante -= val;
        return val;
    }

    /// <summary>
    /// Rounds to 4 decimals away from zero, then round-trips through invariant text so trailing
    /// zeros leave the decimal's scale; e.g. 2.50000 becomes 2.5.
    /// </summary>
    private static decimal Qtd(decimal q)
    {
        q = Math.Round(q, 4, MidpointRounding.AwayFromZero);
        return decimal.Parse(q.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                             System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Trims, cuts to max, then trims again, so a cut ending on a space gives fewer than max
    /// characters; null becomes an empty string.
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length > max ? s[..max].Trim() : s;
    }

    /// <summary>
    /// Example: an empty value gives the fallback, "A" gives "A.", and a 70-character street keeps
    /// its first 60 characters.
    /// </summary>
    private static string Ender(string? s, string fallback)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return fallback;
        if (s.Length == 1) return s + "."; // schema de endereço exige no mínimo 2 caracteres
        return s.Length > 60 ? s[..60].Trim() : s;
    }

    /// <summary>
    /// Keeps only digits and parses them; empty input, or more digits than an int can hold, gives
    /// 0.
    /// </summary>
    private static int Int(string? s)
    {
        var digits = new string((s ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var v) ? v : 0;
    }

    /// <summary>
    /// Null becomes an empty string; all non-digit characters are removed.
    /// </summary>
    private static string SoDigitos(string? s) =>
        new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Barcode conversion is delegated to CodigoBarras.ParaFiscal and used for both CEAN and
    /// CEANTrib.
    /// </summary>
    private static string? Gtin(string? codigo) => CodigoBarras.ParaFiscal(codigo);

    /// <summary>CFOP do item como vem do cadastro, normalizado a 4 dígitos começando com 5/6/7.
    /// Fora desse formato, usa o CFOP padrão de venda pelo destino da operação.</summary>
    private static string CfopOuPadrao(string? cfop, string padrao, bool nfce)
    {
        // Example: "5.102" becomes 5102 and is kept. "6102" on an NFC-e, or "1102" on any note,
        // falls back to the default.
        var digitos = SoDigitos(cfop);
        var pareceValido = digitos.Length == 4 && (digitos[0] is '5' or '6' or '7')
            // Em NFC-e a operação é sempre interna → CFOP 5xxx
            && (!nfce || digitos[0] == '5');
        return pareceValido ? digitos : padrao;
    }

    /// <summary>Map nosso regime → enum CRT do Unimake (1=SN, 2=SN excesso, 3=Normal, 4=MEI).</summary>
    private static CRT MapCrt(string? regime)
    {
        // Matching is by substring in a fixed order, so "mei" wins over the other words. Text that
        // matches none, including an empty value, means plain Simples Nacional.
        var r = (regime ?? "").ToLowerInvariant();
        if (r.Contains("mei")) return CRT.SimplesNacionalMEI;
        if (r.Contains("excesso") || r.Contains("sublimite")) return CRT.SimplesNacionalExcessoSublimite;
        if (r.Contains("normal") || r.Contains("real") || r.Contains("presumido")) return CRT.RegimeNormal;
        return CRT.SimplesNacional;
    }
}
