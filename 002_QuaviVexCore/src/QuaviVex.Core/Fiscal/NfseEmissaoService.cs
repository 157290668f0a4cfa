/*
 * Builds a national-standard NFS-e DPS from an NfseEmissao plus the company record and
 * configuration, serializes it with Unimake and hands it to GerarNfse, which signs, transmits and
 * parses the reply. Emitir turns each outcome (exception, empty result, rejection, authorization)
 * into an NfseEmissaoResultado. User-facing failure text comes from NfseErros.Amigavel, which
 * scans the raw web-service reply for known patterns. MontarXml and Emitir share MontarDps, so the
 * previewed XML and the sent XML come from the same builder. All builder helpers read only the
 * constructor-supplied _emit and _cfg, which are readonly.
 */
using QuaviVex.Core.Models;
using Unimake.Business.DFe.Xml.NFSe;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL;
using Unimake.Business.DFe.Xml.NFSe.NACIONAL.NFSe;
using Unimake.Business.DFe.Servicos.NFSe;
using Unimake.Business.DFe.Utility;
using Unimake.Business.DFe.Servicos;

namespace QuaviVex.Core.Fiscal;

/// <summary>Resultado da emissao de NFS-e Nacional (servico municipal, paralelo a NF-e).</summary>
public sealed record NfseEmissaoResultado(bool Autorizado, int CStat, string Motivo, string ChaveAcesso, string NumeroNfse, string XmlDpsAssinada, string XmlNfse);

/// <summary>
/// Monta e emite a NFS-e no Ambiente Nacional (DPS -> assinar -> enviar -> retornar NFSe).
/// Paralelo ao NfeEmissaoService, sem misturar com a NF-e de produto.
/// </summary>
public sealed class NfseEmissaoService
{
    /// <summary>
    /// Company data feeding the DPS: CNPJ/CPF, municipality code, tax regime and municipal
    /// registration.
    /// </summary>
    private readonly Empresa _emit;
    /// <summary>
    /// Supplies the environment written to TpAmb and the settings passed to
    /// UnimakeConfig.MontarNfse.
    /// </summary>
    private readonly ConfiguracaoEmpresa _cfg;
    public NfseEmissaoService(Empresa emit, ConfiguracaoEmpresa cfg) { _emit = emit; _cfg = cfg; }

    /// <summary>
    /// Serializes the same DPS that Emitir would send, but unsigned and without any network call.
    /// </summary>
    public string MontarXml(NfseEmissao e) => XMLUtility.Serializar<Unimake.Business.DFe.Xml.NFSe.NACIONAL.DPS>(MontarDps(e)).OuterXml;

    /// <summary>
    /// Success is reported only through the returned record. Failures from GerarNfse are caught and
    /// returned with CStat 0 and empty key and number.
    /// </summary>
    public NfseEmissaoResultado Emitir(NfseEmissao e)
    {
        // The Unimake configuration is rebuilt on every call from the current _cfg.
        var config = UnimakeConfig.MontarNfse(_cfg);
        var dps = MontarDps(e);
        // The unsigned document goes in; GerarNfse is what signs it.
        var xml = XMLUtility.Serializar(dps);          // sem assinar
        var svc = new GerarNfse(xml, config);          // envia (assina + manda + retorna)
        // Only Executar is guarded; exceptions from building or serializing the DPS above still
        // propagate to the caller.
        try { svc.Executar(); }
        catch (Exception ex)
        {
            // The raw reply may exist even when Executar threw, so it is preferred over the
            // exception text for the message.
            var bruto = svc.RetornoWSString;
            var msg = NfseErros.Amigavel(bruto);
            // With no reply at all, the exception message is the only detail available.
            if (string.IsNullOrWhiteSpace(bruto)) { msg = ex.Message; }
            // Returns the signed XML when signing happened before the failure, otherwise the
            // unsigned XML, so the caller can still inspect what was built.
            return new NfseEmissaoResultado(false, 0, msg, "", "", svc.ConteudoXMLAssinado?.OuterXml ?? xml.OuterXml, "");
        }
        // Result can be null, so both this and InfNFSe are checked before use.
        var nfse = svc.Result;
        var inf = nfse?.InfNFSe;
        var xmlAss = svc.ConteudoXMLAssinado?.OuterXml ?? xml.OuterXml;
        // A reply without InfNFSe counts as a failure even though no exception was raised.
        if (inf is null)
        {
            var msg = NfseErros.Amigavel(svc.RetornoWSString);
            if (string.IsNullOrWhiteSpace(svc.RetornoWSString)) { msg = "Retorno vazio do Ambiente Nacional."; }
            return new NfseEmissaoResultado(false, 0, msg, "", "", xmlAss, "");
        }

        // Either condition suffices: a reply with CStat 0 but NNFSe "123" is still treated as
        // authorized.
        var autorizado = inf.CStat == 100 || !string.IsNullOrWhiteSpace(inf.NNFSe);
        var xmlNfse = nfse is null ? "" : XMLUtility.Serializar(nfse).OuterXml;
        var motivo = autorizado
            ? "NFS-e gerada com sucesso."
            : NfseErros.Amigavel(svc.RetornoWSString, inf.CStat);
        // ChaveAcesso keeps only the digits of inf.Id; NumeroNfse falls back to an empty string.
        return new NfseEmissaoResultado(autorizado, inf.CStat, motivo, SoDigitos(inf.Id), inf.NNFSe ?? "", xmlAss, xmlNfse);
    }

    private DPS MontarDps(NfseEmissao e)
    {
        // Digits only, so a formatted CNPJ such as "12.345.678/0001-90" becomes 14 digits before
        // its length picks CPF or CNPJ.
        var cnpj = SoDigitos(_emit.Cnpj);
        // An empty, non-numeric or overflowing municipality code yields 0.
        var cMunEmit = ParseInt(_emit.CodMunicipio);
        // When the emission gives no positive place of service, the emitter's municipality is
        // used.
        var cMunPrest = e.CodMunicipioPrestacao > 0 ? e.CodMunicipioPrestacao : cMunEmit;

        var inf = new InfDPS
        {
            Id = GerarIdDps(cMunEmit, cnpj, e.Serie, e.NumeroDps),
            TpAmb = _cfg.Ambiente,
            DhEmi = new DateTimeOffset(e.DataEmissao),  // offset local (xsd:dateTime c/ fuso)
            VerAplic = "QuaviVex 1.0",
            Serie = e.Serie,
            NDPS = e.NumeroDps.ToString(),
            DCompet = new DateTimeOffset(e.Competencia.Date),
            TpEmit = TipoEmitenteNFSe.Prestador,
            CLocEmi = cMunEmit,
            Prest = MontarPrestador(),
            Serv = new Serv
            {
                LocPrest = new LocPrest { CLocPrestacao = cMunPrest },
                CServ = new CServ
                {
                    CTribNac = SoDigitos(e.CodTribNacional),
                    CTribMun = string.IsNullOrWhiteSpace(e.CodTribMunicipal) ? null : e.CodTribMunicipal.Trim(),
                    XDescServ = Truncar(e.Discriminacao, 2000)
                }
            },
            Valores = MontarValores(e)
        };

        // Tomador: tag <toma> so e incluida quando ha CPF (11) ou CNPJ (14) valido.
        if (e.Tomador is not null && SoDigitos(e.Tomador.CpfCnpj).Length is 11 or 14)
        {
            // Without a valid document the taker block is omitted entirely, rather than sent with
            // a partial identity.
            inf.Toma = MontarTomador(e.Tomador);
        }

        // IBSCBS em dps/infDPS/IBSCBS, so quando aplicavel.
        if (e.AplicarIbsCbs) { inf.IBSCBS = MontarIbsCbs(e); }

        // The layout version string is fixed here for every DPS built by this class.
        return new DPS { Versao = "1.01", InfDPS = inf };
    }

    /// <summary>Bloco IBSCBS da NFS-e; CST e cClassTrib com valores padrao quando nao informados.</summary>
    private static Unimake.Business.DFe.Xml.NFSe.NACIONAL.IBSCBS MontarIbsCbs(NfseEmissao e) => new()
    {
        FinNFSe = FinalidadeNFSeRTC.Normal,
        IndFinal = e.ConsumidorFinal ? IndicadorFinalNFSeRTC.SimConsumidor : IndicadorFinalNFSeRTC.NaoConsumidorFinal,
        CIndOp = string.IsNullOrWhiteSpace(e.CIndOp) ? "100301" : e.CIndOp,
        IndDest = IndicadorDestinatarioNFSeRTC.TomadorNFSe,
        Valores = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.IBSCBSValores
        {
            Trib = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.IBSCBSValoresTrib
            {
                GIBSCBS = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.GIBSCBS
                {
                    CST = string.IsNullOrWhiteSpace(e.CstIbsCbs) ? "000" : e.CstIbsCbs,
                    CClassTrib = string.IsNullOrWhiteSpace(e.ClassTribIbsCbs) ? "000001" : e.ClassTribIbsCbs
                }
            }
        }
    };

    /// <summary>
    /// The provider is always the emitter; its document and regime come from _emit, not from the
    /// emission.
    /// </summary>
    private Unimake.Business.DFe.Xml.NFSe.NACIONAL.Prest MontarPrestador()
    {
        var cnpj = SoDigitos(_emit.Cnpj);
        // Regime text is mapped by substring; see MapSimples for precedence.
        var simples = MapSimples(_emit.RegimeTributario);
        var regTrib = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.RegTrib
        {
            OpSimpNac = simples,
            // Regime Especial de Tributacao: sem REGIME ESPECIAL no cadastro, declara "Nenhum".
            RegEspTrib = RegEspTrib.Nenhum
        };
        // The Simples apportionment field is set only for SimplesNacional; MEI and non-optants
        // leave it unset.
        if (simples == OptSimplesNacional.SimplesNacional) { regTrib.RegApTribSN = RegApTribSN.MunicipioPrestador; }
        var prest = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.Prest
        {
            IM = string.IsNullOrWhiteSpace(_emit.InscricaoMunicipal) ? null : _emit.InscricaoMunicipal.Trim(),
            RegTrib = regTrib
        };
        // Exactly 11 digits means CPF; any other length, including empty, is sent as CNPJ.
        if (cnpj.Length == 11) { prest.CPF = cnpj; } else { prest.CNPJ = cnpj; }
        return prest;
    }

    /// <summary>
    /// Callers only reach this with a document of 11 or 14 digits.
    /// </summary>
    private static Unimake.Business.DFe.Xml.NFSe.NACIONAL.Toma MontarTomador(NfseTomador t)
    {
        var doc = SoDigitos(t.CpfCnpj);
        // The taker name is trimmed and capped at 300 characters.
        var toma = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.Toma { XNome = Truncar(t.RazaoSocial, 300) };
        // TipoPessoa "F" forces CPF even when the document has 14 digits.
        if (t.TipoPessoa == "F" || doc.Length == 11) { toma.CPF = doc; } else { toma.CNPJ = doc; }
        return toma;
    }

    /// <summary>
    /// Builds service value, ISSQN and federal/state/municipal total tax blocks; optional
    /// deduction, discount and suspension blocks are added afterwards.
    /// </summary>
    private static Unimake.Business.DFe.Xml.NFSe.NACIONAL.Valores MontarValores(NfseEmissao e)
    {
        var v = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.Valores
        {
            VServPrest = new VServPrest { VServ = e.ValorServico },
            Trib = new Unimake.Business.DFe.Xml.NFSe.NACIONAL.Trib
            {
                TribMun = new TribMun
                {
                    TribISSQN = MapTribISSQN(e.Exigibilidade),
                    TpRetISSQN = e.IssRetido ? TipoRetencaoISSQN.Retido : TipoRetencaoISSQN.NaoRetido,
                    PAliq = e.Aliquota
                },
                TotTrib = new TotTrib
                {
                    // Totais federal/estadual/municipal zerados (tributos nao sao calculados aqui).
                    VTotTrib = new VTotTrib { VTotTribFed = 0, VTotTribEst = 0, VTotTribMun = 0 }
                }
            }
        };

        // Deductions appear only when positive; zero or negative values omit the block.
        if (e.ValorDeducoes > 0) { v.VDedRed = new VDedRed { VDR = e.ValorDeducoes }; }
        // Both discounts share one block, so it is emitted when either is positive and carries
        // both values.
        if (e.DescontoIncondicionado > 0 || e.DescontoCondicionado > 0)
        {
            v.vDescCondIncond = new VDescCondIncond { VDescIncond = e.DescontoIncondicionado, VDescCond = e.DescontoCondicionado };
        }

        // Exigibility 6 means judicial and 7 administrative suspension; both still map to
        // OperacaoTributavel in MapTribISSQN, and the suspension block is added on top.
        if (e.Exigibilidade is 6 or 7)
        {
            v.Trib.TribMun.ExigSusp = new ExigSusp
            {
                TpSusp = e.Exigibilidade == 6 ? TipoExigibilidadeSuspensa.ProcessoJudicial : TipoExigibilidadeSuspensa.ProcessoAdministrativo,
                NProcesso = e.NumeroProcesso.Trim()
            };
        }
        return v;
    }

    /// <summary>Id da DPS: "DPS" + Cmun(7) + tipo inscr(1: 1=CPF,2=CNPJ) + documento(14) + serie(5) + numero(15).</summary>
    private static string GerarIdDps(int cMun, string cnpjCpf, string serie, int numero)
    {
        // Example: cMun 1234567, a 14-digit CNPJ, serie "1" and numero 42 give "DPS" + "1234567" +
        // "2" + CNPJ + "00001" + "000000000000042", 45 characters. PadLeft never shortens, so
        // longer inputs make a longer Id.
        var tipo = cnpjCpf.Length == 11 ? "1" : "2";
        return "DPS" + cMun.ToString().PadLeft(7, '0') + tipo + cnpjCpf.PadLeft(14, '0') + SoDigitos(serie).PadLeft(5, '0') + numero.ToString().PadLeft(15, '0');
    }

    private static OptSimplesNacional MapSimples(string regime)
    {
        // Null becomes empty, which falls through to NaoOptante.
        var r = (regime ?? "").ToLowerInvariant();
        // "mei" is tested first, so text like "simples nacional - mei" maps to MEI rather than
        // SimplesNacional.
        if (r.Contains("mei")) { return OptSimplesNacional.MEI; }
        // Empresa que nao e Simples nem MEI -> "Nao Optante".
        if (r.Contains("simples")) { return OptSimplesNacional.SimplesNacional; }
        return OptSimplesNacional.NaoOptante;
    }

    /// <summary>
    /// Only 2, 4 and 5 have their own mapping; every other code, including 1, 3, 6 and 7, becomes
    /// OperacaoTributavel.
    /// </summary>
    private static TribISSQN MapTribISSQN(int exigibilidade) => exigibilidade switch
    {
        2 => TribISSQN.NaoIncidencia,
        4 => TribISSQN.ExportacaoServico,
        5 => TribISSQN.Imunidade,
        _ => TribISSQN.OperacaoTributavel
    };

    /// <summary>
    /// Null yields an empty string; char.IsDigit also accepts non-ASCII Unicode digits.
    /// </summary>
    private static string SoDigitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Returns 0 for null, empty, digitless or out-of-range input.
    /// </summary>
    private static int ParseInt(string? s) => int.TryParse(SoDigitos(s), out var n) ? n : 0;
    /// <summary>
    /// Trims, cuts at max, then trims again, so a cut landing after a space returns fewer than max
    /// characters.
    /// </summary>
    private static string Truncar(string? s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s[..max].Trim(); }
}
/// <summary>Traduz codigos/retorno de rejeicao da NFS-e Nacional para mensagem acionavel por municipio.</summary>
public static class NfseErros
{
    /// <summary>
    /// Rules are tested in a fixed order and the first match wins. A reply mentioning both
    /// "convênio" and "certificado" gets the agreement message. cStat is consulted only when the
    /// reply is blank.
    /// </summary>
    public static string Amigavel(string? retornoBruto, int cStat = 0)
    {
        // Matching works on a lowercased copy, while tag extraction uses the original text.
        var raw = (retornoBruto ?? "").Trim();
        var lower = raw.ToLowerInvariant();
        // Each tag value is the first occurrence only; missing tags give empty strings.
        var codigo = Entre(raw, "<Codigo>", "</Codigo>");
        var descricao = Entre(raw, "<Descricao>", "</Descricao>");
        var complemento = Entre(raw, "<Complemento>", "</Complemento>");

        // 'toma' sem cnpj|cpf: tomador sem CNPJ/CPF cadastrado em Clientes.
        if (lower.Contains("'toma'"))
        {
            // A 'toma' mention without cnpj, cpf or cnaonif does not return here and falls through
            // to the later rules.
            if (lower.Contains("cnpj") || lower.Contains("cpf") || lower.Contains("cnaonif"))
            {
                return "O cliente (tomador) está sem CPF/CNPJ, então a nota não consegue identificá-lo.\n\n" +
                       "O que fazer: abra o cadastro do cliente e preencha o CPF/CNPJ. Se preferir, pode emitir mesmo assim — a nota sai como consumidor, sem identificar o tomador.";
            }
        }

        // Servidor exigindo layout mais novo que o gerado pela biblioteca (erro citando clocEmi e finNFSe).
        if (lower.Contains("clocemi") && lower.Contains("finnfse"))
        {
            // Matched only when both clocemi and finnfse appear in the reply.
            return "O ambiente de homologação da NFS-e Nacional está exigindo um layout mais novo (Reforma Tributária) do que a biblioteca fiscal gera hoje.\n\n" +
                   "Isto NÃO é erro de preenchimento — o XML está no formato oficial atual. É uma defasagem entre a biblioteca e o servidor de testes.\n\n" +
                   "O que fazer: aguardar a atualização da biblioteca fiscal. Em produção, se o seu município já emite NFS-e normalmente, a emissão deve funcionar. Avise o suporte Norvale.";
        }

        // Município não integrado / não aderiu
        if (lower.Contains("não conven") || lower.Contains("nao conven") || lower.Contains("não integr") || lower.Contains("nao integr") || lower.Contains("não aderi") || lower.Contains("nao aderi") || lower.Contains("município não") || lower.Contains("municipio nao") || lower.Contains("não habilit"))
        {
            // Tested before the plain "convênio" rule, so "não conveniado" replies get this
            // message instead.
            return "O município da sua empresa ainda não emite NFS-e pelo Padrão Nacional, ou a empresa não está habilitada no Ambiente Nacional.\n\n" +
                   "O que fazer: confirme com a prefeitura/contador se o município aderiu ao Padrão Nacional da NFS-e e se a sua empresa já está cadastrada para emitir.";
        }
        // Convenio municipal precisa estar ativo na competencia informada.
        if (lower.Contains("convênio") || lower.Contains("convenio"))
        {
            // Any other mention of the agreement points the user at the competence date.
            return "O sistema nacional respondeu que o convênio do município precisa estar \"ATIVO\" na COMPETÊNCIA da nota.\n\n" +
                   "Causa mais comum: a COMPETÊNCIA (mês/ano) é ANTERIOR à entrada do município na NFS-e Nacional. Não dá para emitir NFS-e de um período em que o convênio ainda não existia (ex.: nota de período antigo ou importado).\n\n" +
                   "O que fazer: confira a competência desta nota. Se outras notas do mesmo município autorizaram normalmente, o convênio está ativo — o problema é só a data antiga desta.";
        }
        // Certificado
        if (lower.Contains("certific"))
        {
            // Any occurrence of "certific" lands here, whatever the surrounding error.
            return "Problema com o certificado digital.\n\nO que fazer: confirme em Configurações → Empresa → Documento Fiscal se o certificado A1 está válido (não vencido) e com a senha correta.";
        }
        // Inscrição municipal
        if (lower.Contains("inscrição municipal") || lower.Contains("inscricao municipal") || (lower.Contains("'im'") && lower.Contains("prest")))
        {
            // A bare 'im' mention counts only together with "prest", to limit false matches.
            return "A Inscrição Municipal da empresa está faltando ou incorreta.\n\nO que fazer: preencha a Inscrição Municipal em Configurações → Empresa.";
        }
        // Código de tributação nacional
        if (lower.Contains("ctribnac") || lower.Contains("item de servi") || lower.Contains("tributação nacional") || lower.Contains("tributacao nacional"))
        {
            // Matches the cTribNac tag name or the Portuguese wording for the service item.
            return "O item de serviço (código de tributação nacional, LC 116) está em branco ou inválido.\n\nO que fazer: escolha o item da LC 116 na tela de emissão (botão de busca) ou no cadastro do Serviço.";
        }

        // Falha de schema/validacao do layout (geral, voltado ao usuario)
        if (codigo == "E1235" || lower.Contains("falha no esquema") || lower.Contains("schema") || lower.Contains("invalid child element"))
        {
            // The technical detail is appended only when a Complemento exists, collapsed and
            // capped at 240 characters.
            var extra = string.IsNullOrWhiteSpace(complemento) ? "" : "\n\nDetalhe técnico: " + Resumir(complemento, 240);
            return "A nota não passou na validação do layout da NFS-e Nacional — algum dado obrigatório está faltando ou em formato inválido.\n\n" +
                   "O que fazer: revise o item de serviço (LC 116) e a alíquota de ISS na emissão, e em Configurações → Empresa confira CNPJ, Inscrição Municipal e o endereço completo com CEP e código IBGE do município." + extra;
        }

        // Rejeicao oficial com descricao do Nacional
        if (!string.IsNullOrWhiteSpace(descricao) || !string.IsNullOrWhiteSpace(complemento))
        {
            // Uses the official Descricao when present; a reply with only Complemento gets a
            // generic opening line.
            var baseMsg = string.IsNullOrWhiteSpace(descricao) ? "A NFS-e foi rejeitada." : descricao.Trim();
            var comp = string.IsNullOrWhiteSpace(complemento) ? "" : "\n\n" + Resumir(complemento, 280);
            return baseMsg + comp;
        }

        // A blank reply matches none of the rules above, so it always ends up here.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return cStat > 0
                ? $"A NFS-e foi rejeitada pelo Ambiente Nacional (código {cStat}), sem mais detalhes."
                : "Não foi possível emitir a NFS-e (o Ambiente Nacional não devolveu detalhes). Tente novamente em instantes.";
        }

        // Sem mapeamento: devolve o retorno limpo/limitado
        return Resumir(raw, 400);
    }

    /// <summary>
    /// Example: "&lt;codigo&gt; E1235 &lt;/codigo&gt;" with "&lt;Codigo&gt;" and "&lt;/Codigo&gt;"
    /// returns "E1235", because the search ignores case and the result is trimmed.
    /// </summary>
    private static string Entre(string texto, string ini, string fim)
    {
        var i = texto.IndexOf(ini, StringComparison.OrdinalIgnoreCase);
        if (i < 0) { return ""; }
        // Skips past the opening tag so the search for the closing tag starts inside the value.
        i += ini.Length;
        // A missing closing tag after the opening one yields an empty string, not the rest of the
        // text.
        var f = texto.IndexOf(fim, i, StringComparison.OrdinalIgnoreCase);
        return f < 0 ? "" : texto[i..f].Trim();
    }

    private static string Resumir(string s, int max)
    {
        // Collapses each run of whitespace, including line breaks from XML, into one space.
        s = System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim(), @"\s+", " ");
        // When cut, an ellipsis is appended, so the result can be max + 1 characters long.
        return s.Length <= max ? s : s[..max].TrimEnd() + "…";
    }
}
