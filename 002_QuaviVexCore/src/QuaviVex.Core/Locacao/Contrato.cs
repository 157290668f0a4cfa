/*
 * Holds the rental contract model, its item lines and a list summary, plus the rule for showing a
 * charge title as paid, overdue or due. Dates are kept as strings and parsed only when a value is
 * derived, so an empty or unparseable date gives the neutral result: empty text, zero days or "A
 * vencer". Money and date display go through Formatadores. Billing labels are mapped from the
 * stored codes DIARIA, SEMANAL and MENSAL, and any other code is shown as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core.Locacao;

/// <summary>
/// Situação de um título para exibição: <c>Pago</c> (tem data de pagamento),
/// <c>Vencido</c> (sem pagamento e vencimento anterior a hoje) ou <c>A vencer</c>.
/// </summary>
public static class CobrancaSituacao
{
    public const string Pago = "Pago";
    public const string Vencido = "Vencido";
    public const string AVencer = "A vencer";

    public static string Calcular(string? vencimento, string? dataPagamento, DateTime hoje)
    {
        // Any non-blank payment date wins, so a title with a payment date is Pago whatever its due
        // date.
        if (!string.IsNullOrWhiteSpace(dataPagamento))
            return Pago;
        // DateTime.TryParse reads the text with the current culture. A due date equal to today is
        // not yet overdue, and an unreadable due date falls through to A vencer.
        if (DateTime.TryParse(vencimento, out var v) && v.Date < hoje.Date)
            return Vencido;
        return AVencer;
    }

    /// <summary>Dias de hoje até o vencimento: 0 = vence hoje, negativo = já venceu; 0 quando já pago ou sem vencimento válido.</summary>
    public static int DiasParaVencer(string? vencimento, string? dataPagamento, DateTime hoje)
    {
        if (!string.IsNullOrWhiteSpace(dataPagamento))
            return 0;
        if (!DateTime.TryParse(vencimento, out var v))
            return 0;
        // Only calendar dates count, so time of day is ignored: a due date two days ahead gives 2,
        // and yesterday gives -1.
        return (v.Date - hoje.Date).Days;
    }
}

/// <summary>Contrato de locação: tipo ACORDO ou ORÇAMENTO, com itens (equipamentos ou serviços).</summary>
public sealed class Contrato
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    /// <summary>
    /// Numero goes with Sequencial and Ano, and ContratoRepositorio.ProximoNumero derives both from
    /// the company's last sequence in that year.
    /// </summary>
    public string Numero { get; set; } = "";
    public int Sequencial { get; set; }
    public int Ano { get; set; }

    public int ClienteId { get; set; }
    public string DestNome { get; set; } = "";
    public string DestCpfCnpj { get; set; } = "";
    public string DestInscricaoEstadual { get; set; } = "";
    public string DestEndereco { get; set; } = "";
    public string DestBairro { get; set; } = "";
    public string DestMunicipio { get; set; } = "";
    public string DestUf { get; set; } = "";
    public string DestCep { get; set; } = "";
    public string DestTelefone { get; set; } = "";

    public string Obra { get; set; } = "";

    public string TipoCobranca { get; set; } = "MENSAL";
    public int DiaVencimento { get; set; }
    public string DataInicio { get; set; } = "";
    public string DataFimPrevista { get; set; } = "";
    public string DataFimReal { get; set; } = "";
    public string Status { get; set; } = "Ativo";
    public double ValorPeriodo { get; set; }
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";

    public List<ContratoItem> Itens { get; set; } = new();

    /// <summary>
    /// This is an exact, case-sensitive comparison, so any other Status text, including different
    /// casing, counts as not active.
    /// </summary>
    public bool Ativo => Status == "Ativo";
    public string DataInicioBr => Formatadores.DataBr(DataInicio);
    public string DataFimPrevistaBr => Formatadores.DataBr(DataFimPrevista);
    public string ValorFormatado => Formatadores.MoedaRs(ValorPeriodo);

    public string TipoCobrancaBr => TipoCobranca switch
    {
        "DIARIA" => "Diária",
        "SEMANAL" => "Semanal",
        "MENSAL" => "Mensal",
        _ => TipoCobranca
    };

    /// <summary>
    /// Default unit for new items by billing type; any code other than DIARIA or SEMANAL, MENSAL
    /// included, falls to MÊS.
    /// </summary>
    public string UnidadePadrao => TipoCobranca switch
    {
        "DIARIA" => "DIÁRIA",
        "SEMANAL" => "SEMANA",
        _ => "MÊS"
    };

    public string Vigencia
    {
        get
        {
            var ini = DataInicioBr;
            var fim = DataFimPrevistaBr;
            // Without a start date nothing is shown, even if an end date exists; with only a start
            // the text reads "desde <start>".
            if (string.IsNullOrWhiteSpace(ini)) return "";
            return string.IsNullOrWhiteSpace(fim) ? ("desde " + ini) : (ini + " a " + fim);
        }
    }

    /// <summary>
    /// A blank UF leaves just the municipality, with no trailing slash.
    /// </summary>
    public string DestCidadeUf => string.IsNullOrWhiteSpace(DestUf) ? DestMunicipio : (DestMunicipio + "/" + DestUf);
}

/// <summary>Linha de um contrato: equipamento ou serviço, com unidade, preço e movimentação.</summary>
public sealed class ContratoItem
{
    public int Id { get; set; }
    public int ContratoId { get; set; }
    public int EquipamentoId { get; set; }
    public int Ordem { get; set; }
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "MÊS";
    public double Quantidade { get; set; }
    public double ValorUnitario { get; set; }
    public double ValorTotal { get; set; }
    public string DataSaida { get; set; } = "";
    public string DataDevolucao { get; set; } = "";

    /// <summary>
    /// Math.Round rounds midpoints to even by default; 3 × 10.333 = 30.999 becomes 31.00.
    /// ContratoRepositorio.Salvar calls this before summing and inserting, so any ValorTotal set
    /// elsewhere is overwritten.
    /// </summary>
    public void Recalcular() => ValorTotal = Math.Round(Quantidade * ValorUnitario, 2);

    public bool Saiu => !string.IsNullOrWhiteSpace(DataSaida);
    public bool Devolvido => !string.IsNullOrWhiteSpace(DataDevolucao);
    public string DataSaidaBr => Formatadores.DataBr(DataSaida);
    public string DataDevolucaoBr => Formatadores.DataBr(DataDevolucao);

    /// <summary>
    /// A return date takes precedence, so an item with DataDevolucao is Devolvido even when
    /// DataSaida is blank.
    /// </summary>
    public string SituacaoMovimentacao => !Devolvido
        ? (Saiu ? "Em poder do cliente" : "Não saiu")
        : "Devolvido";

    /// <summary>
    /// Dias completos que o equipamento ficou com o cliente, saída à devolução inclusive (`hoje` quando ainda não foi devolvido).
    /// Retorna 0 enquanto não houve saída.
    /// </summary>
    public int DiasComCliente(DateTime hoje)
    {
        if (!DateTime.TryParse(DataSaida, out var saida))
            return 0;
        // An unreadable return date is treated like no return, so the count runs up to hoje.
        var fim = DateTime.TryParse(DataDevolucao, out var dev) ? dev : hoje;
        // Both ends count: exit on day 1 and return on day 3 gives 2 + 1 = 3. Math.Max keeps a
        // return dated before the exit at 0.
        return Math.Max(0, (fim.Date - saida.Date).Days + 1);
    }
}

/// <summary>Resumo para listar contratos.</summary>
public sealed class ContratoResumo
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public string DestNome { get; set; } = "";
    public string Obra { get; set; } = "";
    public string TipoCobranca { get; set; } = "";
    public string Status { get; set; } = "";
    public double ValorPeriodo { get; set; }
    public string DataInicio { get; set; } = "";
    public string DataFimPrevista { get; set; } = "";
    public string EmitenteNome { get; set; } = "";

    /// <summary>Total de itens do contrato e quantos já foram devolvidos (<c>DataDevolucao</c> preenchida).</summary>
    public int ItensTotal { get; set; }
    /// <summary>
    /// Filled, together with ItensTotal, by the counting subqueries in
    /// ContratoRepositorio.ListarResumo.
    /// </summary>
    public int ItensDevolvidos { get; set; }
    /// <summary>
    /// With 5 items, none returned gives "0/5", 2 returned gives "2/5 devolv." and 5 or more gives
    /// "Devolvido"; a contract without items shows a dash.
    /// </summary>
    public string MovimentacaoResumo => ItensTotal == 0 ? "—" : ItensDevolvidos == 0 ? $"0/{ItensTotal}" : ItensDevolvidos >= ItensTotal ? "Devolvido" : $"{ItensDevolvidos}/{ItensTotal} devolv.";

    public string ValorFormatado => Formatadores.MoedaRs(ValorPeriodo);
    public string TipoCobrancaBr => TipoCobranca switch
    {
        "DIARIA" => "Diária",
        "SEMANAL" => "Semanal",
        "MENSAL" => "Mensal",
        _ => TipoCobranca
    };
    /// <summary>
    /// Same rule as Contrato.Vigencia, but the raw dates are formatted here because the summary has
    /// no Br properties.
    /// </summary>
    public string Vigencia
    {
        get
        {
            var ini = Formatadores.DataBr(DataInicio);
            var fim = Formatadores.DataBr(DataFimPrevista);
            if (string.IsNullOrWhiteSpace(ini)) return "";
            return string.IsNullOrWhiteSpace(fim) ? ("desde " + ini) : (ini + " a " + fim);
        }
    }
}
