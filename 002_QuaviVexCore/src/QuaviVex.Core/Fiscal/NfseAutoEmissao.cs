/*
 * Issues the NFS-e for the service items of one sale. It loads the sale, keeps items of type "S"
 * and works out a tax code, ISS rate and municipal code for each item, using the service's own
 * record over the defaults. Items are grouped by those three values, and each group becomes one
 * DPS sent through a single NfseEmissaoService. Every authorized note is saved through
 * NfseRepositorio before the next group is tried. The returned record lists the numbers issued,
 * the descriptions left without a code, and the message of the first rejection or exception, which
 * ends the run.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>Resumo da emissão automática de NFS-e de uma venda.</summary>
public sealed record NfseAutoResultado(List<string> Emitidas, List<string> SemCodigo, string Erro);

/// <summary>
/// Emite as NFS-e dos serviços de uma venda — 1 NFS-e por código de tributação nacional, alíquota e código municipal, no formato
/// padrão nacional (LC 116) do Ambiente Nacional. A primeira rejeição ou falha interrompe a emissão e
/// volta em Erro; itens sem código de tributação ficam em SemCodigo.
/// </summary>
public static class NfseAutoEmissao
{
    /// <summary>
    /// The pt-BR culture gives a comma decimal separator and dot grouping in descriptions, so a
    /// unit price of 1234.5 with "N2" becomes "1.234,50" and a quantity of 2.5 with "0.##" becomes
    /// "2,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>"Descrição (qtd × preço unitário)" quando a quantidade vendida é maior que 1.</summary>
    internal static string FormatarDescricao(VendaItem i) =>
        i.Quantidade > 1m
            ? $"{i.Descricao} ({i.Quantidade.ToString("0.##", PtBr)} × {i.ValorUnitario.ToString("N2", PtBr)})"
            : i.Descricao;

    public static NfseAutoResultado EmitirDosServicos(int vendaId)
    {
        var emitidas = new List<string>();
        var semCodigo = new List<string>();

        var venda = VendaRepositorio.Obter(vendaId);
        // A sale that is not found gives empty lists and a null Erro, the same result as a run
        // that had nothing to issue.
        if (venda == null) return new NfseAutoResultado(emitidas, semCodigo, null);

        // Only items marked "S" are handled here; the other item types in the sale are ignored.
        var servicos = VendaRepositorio.Itens(vendaId).Where(i => i.TipoItem == "S").ToList();
        if (servicos.Count == 0) return new NfseAutoResultado(emitidas, semCodigo, null);

        var emit = EmpresaRepositorio.Atual();
        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        var geral = ConfiguracaoGeralRepositorio.Atual();

        // LC 116 padrão (ex.: 140101) e alíquota ISS padrão a partir da aba Tributação > Serviço.
        string lcPadrao = new((geral.ServicoLc116Padrao ?? "").Where(char.IsDigit).ToArray());
        // The decimal default rate is converted to double because the per-item rate and
        // NfseEmissao.Aliquota are doubles.
        double aliqPadrao = (double)geral.ServicoAliquotaIssPadrao;
        string codMunPadrao = (geral.ServicoCodTribMunPadrao ?? "").Trim();

        NfseTomador tomador = null;
        // With no client there is no tomador, and the DPS is later flagged as being for a final
        // consumer.
        if (venda.ClienteId > 0)
        {
            // A client id that resolves to no record also leaves the tomador null.
            var c = ClienteRepositorio.Obter(venda.ClienteId);
            if (c != null) tomador = new NfseTomador
            {
                TipoPessoa = c.TipoPessoa == "J" ? "J" : "F",
                CpfCnpj = c.CpfCnpj, RazaoSocial = c.RazaoSocial, Logradouro = c.Logradouro,
                Numero = c.Numero, Complemento = c.Complemento, Bairro = c.Bairro,
                CodMunicipio = c.CodMunicipio, Cep = c.Cep,
                Telefone = string.IsNullOrWhiteSpace(c.Celular) ? c.Telefone : c.Celular, Email = c.Email
            };
        }

        // Código de tributação nacional vem do cadastro do serviço (ou, na falta, dos dígitos da atividade).
        // Cada item usa a ALÍQUOTA do cadastro do serviço vendido (sobrescreve o padrão) e, se
        // existir, o CÓDIGO DE TRIBUTAÇÃO MUNICIPAL próprio do serviço.
        var itens = servicos.Select(i =>
        {
            // Each item starts from the defaults and keeps any value its service record does not
            // override.
            string lc = lcPadrao;
            double aliq = aliqPadrao;
            string codMun = codMunPadrao;
            if (i.RefId > 0)
            {
                var s = ServicoRepositorio.Obter(i.RefId);
                if (s != null)
                {
                    // Only digits are kept, so "14.01.01" becomes "140101"; if the national code
                    // yields none, the digits of the activity field are used instead.
                    string digits = new string((s.CodTribNacional ?? "").Where(char.IsDigit).ToArray());
                    if (digits.Length == 0) digits = new string((s.Atividade ?? "").Where(char.IsDigit).ToArray());
                    // A code shorter than 4 digits is not taken, so the default stays, and that
                    // default may itself be too short.
                    if (digits.Length >= 4) lc = digits;
                    // A rate of zero or less in the service record keeps the default rate.
                    if (s.AliquotaIss > 0) aliq = (double)s.AliquotaIss;
                    if (!string.IsNullOrWhiteSpace(s.CodTribMunicipal)) codMun = s.CodTribMunicipal.Trim();
                }
            }
            // The item total, not the unit price, is what counts toward the group's service value.
            return (Lc: lc, Desc: FormatarDescricao(i), Valor: (double)i.ValorTotal, Aliq: aliq, CodMun: codMun);
        }).ToList();

        int serie = cfg.Serie;
        var serieTxt = serie.ToString();
        // Non-digit characters are removed before parsing, and an empty or unparsable municipality
        // code becomes 0.
        int codMunEmit = int.TryParse(new string((emit.CodMunicipio ?? "").Where(char.IsDigit).ToArray()),
                                      out var cm) ? cm : 0;
        // One service instance issues every group of this sale.
        var service = new NfseEmissaoService(emit, cfg.ParaMotor(emit.Uf, false));

        // Items with the same code but different rates or municipal codes go into separate NFS-e,
        // e.g. two 140101 items at 2% and 5% give two notes.
        foreach (var grupo in itens.GroupBy(d => (d.Lc, d.Aliq, d.CodMun)))
        {
            string lc = grupo.Key.Lc;
            // Each item description goes on its own line of the discrimination text.
            string discriminacao = string.Join("\r\n", grupo.Select(x => x.Desc));
            double valor = grupo.Sum(x => x.Valor);
            // The rate is part of the group key, so every item in the group shares it; a rate of 0
            // gives 0.
            double aliq = grupo.Select(x => x.Aliq).FirstOrDefault(a => a > 0);
            string codMunGrupo = grupo.Select(x => x.CodMun).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

            // This check comes before the DPS number is requested, so groups without a usable code
            // do not consume a number.
            if (lc.Length < 4) { semCodigo.Add(discriminacao); continue; }

            // Each group gets a new DPS number for this series just before it is emitted.
            var nfse = new NfseEmissao
            {
                NumeroDps = NfseRepositorio.ProximoNumeroDps(serieTxt),
                Serie = serieTxt, DataEmissao = DateTime.Now, Competencia = DateTime.Today,
                Tomador = tomador, CodTribNacional = lc, CodTribMunicipal = codMunGrupo,
                CodMunicipioPrestacao = codMunEmit, Discriminacao = discriminacao,
                ValorServico = valor, Aliquota = aliq, IssRetido = false, Exigibilidade = 1,
                AplicarIbsCbs = cfg.ReformaTributaria, ConsumidorFinal = tomador == null
            };

            try
            {
                var r = service.Emitir(nfse);
                // A rejection stops the loop; notes already authorized stay saved and listed in
                // Emitidas.
                if (!r.Autorizado)
                {
                    // The code prefix is added only when CStat is positive; otherwise only Motivo
                    // is returned.
                    string erro = (r.CStat > 0 ? $"NFS-e rejeitada (código {r.CStat}). " : "") + r.Motivo;
                    return new NfseAutoResultado(emitidas, semCodigo, erro);
                }
                // Dates are stored as formatted text, and the ISS and net values come from the DPS
                // object's computed properties.
                var nota = new NotaServico
                {
                    NumeroDps = nfse.NumeroDps, Serie = serieTxt, ChaveAcesso = r.ChaveAcesso,
                    NumeroNfse = r.NumeroNfse, Status = "AUTORIZADA", CStat = r.CStat, Motivo = r.Motivo,
                    Ambiente = cfg.Ambiente, DataEmissao = nfse.DataEmissao.ToString("dd/MM/yyyy HH:mm"),
                    Competencia = nfse.Competencia.ToString("MM/yyyy"),
                    TomadorNome = tomador?.RazaoSocial ?? "", TomadorDoc = tomador?.CpfCnpj ?? "",
                    CodTribNacional = nfse.CodTribNacional, Discriminacao = nfse.Discriminacao,
                    ValorServico = nfse.ValorServico, Aliquota = nfse.Aliquota, ValorIss = nfse.ValorIss,
                    ValorLiquido = nfse.ValorLiquido, XmlDps = r.XmlDpsAssinada, XmlNfse = r.XmlNfse,
                    CriadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                nota.Id = NfseRepositorio.Salvar(nota);
                // The NFS-e number from the response is preferred, with the DPS number used when
                // the response has none.
                emitidas.Add(string.IsNullOrWhiteSpace(r.NumeroNfse) ? nfse.NumeroDps.ToString() : r.NumeroNfse);
            }
            catch (Exception ex)
            {
                // An exception from emission or from saving ends the run with its message, and
                // groups handled earlier keep their results.
                return new NfseAutoResultado(emitidas, semCodigo, ex.Message);
            }
        }
        return new NfseAutoResultado(emitidas, semCodigo, null);
    }
}
