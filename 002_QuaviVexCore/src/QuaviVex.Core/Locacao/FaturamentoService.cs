/*
 * Builds a draft invoice from a contract by copying client, site and recipient data and computing
 * the due date. It then turns each contract item into a priced line, totals the lines and writes
 * that amount in words. CalcularVencimento puts the due day in the issue month, or in the next
 * month when that day has already passed, and clamps it to the month's last day.
 */
namespace QuaviVex.Core.Locacao;

public static class FaturamentoService
{
    /// <summary>
    /// Monta a fatura de um contrato com os itens do contrato.
    /// <paramref name="competencia"/> é a data de emissão da medição.
    /// </summary>
    public static Fatura GerarDeContrato(Contrato c, DateTime competencia, int medicaoNumero)
    {
        var fat = new Fatura
        {
            EmpresaId = c.EmpresaId,
            ClienteId = c.ClienteId,
            ContratoId = c.Id,
            Obra = c.Obra,
            NaturezaOperacao = "LOCAÇÃO",
            DataEmissao = competencia.ToString("yyyy-MM-dd"),
            Ano = competencia.Year,
            Vencimento = CalcularVencimento(competencia, c.DiaVencimento),

            DestNome = c.DestNome,
            DestCpfCnpj = c.DestCpfCnpj,
            DestInscricaoEstadual = c.DestInscricaoEstadual,
            DestEndereco = c.DestEndereco,
            DestBairro = c.DestBairro,
            DestMunicipio = c.DestMunicipio,
            DestUf = c.DestUf,
            DestCep = c.DestCep,
            DestTelefone = c.DestTelefone,

            Medicao = medicaoNumero > 0 ? $"{medicaoNumero}ª Medição" : "",
            InformacoesComplementares = MontarInfo(c, medicaoNumero)
        };

        // Each line is recalculated before it is added, so the sum below adds up totals already
        // rounded to two decimals.
        foreach (var ci in c.Itens)
        {
            var it = new FaturaItem
            {
                Descricao = ci.Descricao,
                Unidade = ci.Unidade,
                Quantidade = ci.Quantidade,
                ValorUnitario = ci.ValorUnitario
            };
            it.Recalcular();
            fat.Itens.Add(it);
        }

        fat.ValorTotal = fat.Itens.Sum(i => i.ValorTotal);
        fat.ValorPorExtenso = ValorPorExtenso.ComPrefixo(fat.ValorTotal);
        return fat;
    }

    public static string CalcularVencimento(DateTime competencia, int diaVencimento)
    {
        // A due day of zero or less means no due date and returns an empty string, which
        // Fatura.TemVencimento reads as absent.
        if (diaVencimento <= 0) return "";
        var dia = ComDia(competencia.Year, competencia.Month, diaVencimento);
        // Example: an issue date of 20 March with due day 10 gives 10 March, which is earlier, so
        // it moves to 10 April. Due day 31 with an issue date of 15 February gives the last day of
        // February.
        if (dia.Date < competencia.Date)
        {
            var prox = competencia.AddMonths(1);
            dia = ComDia(prox.Year, prox.Month, diaVencimento);
        }
        return dia.ToString("yyyy-MM-dd");
    }

    private static DateTime ComDia(int ano, int mes, int dia)
        => new(ano, mes, Math.Min(dia, DateTime.DaysInMonth(ano, mes)));

    private static string MontarInfo(Contrato c, int medicao)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.Numero)) partes.Add("Ref. Contrato " + c.Numero);
        if (medicao > 0) partes.Add($"{medicao}ª Medição");
        return string.Join(" — ", partes);
    }
}
