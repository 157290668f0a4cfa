using System.Linq;

namespace QuaviVex.Core.Locacao;

/// <summary>Fatura de locação. Não é nota fiscal — é documento interno.</summary>
public sealed class Fatura
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public int Sequencial { get; set; }
    public int Ano { get; set; }
    public string Numero { get; set; } = "";
    /// <summary>
    /// Expected as yyyy-MM-dd; GerarDeContrato writes it in that form.
    /// </summary>
    public string DataEmissao { get; set; } = "";
    public string DataSaida { get; set; } = "";
    public string HoraSaida { get; set; } = "";
    public string Vencimento { get; set; } = "";
    public int ClienteId { get; set; }
    public string NaturezaOperacao { get; set; } = "LOCAÇÃO";
    public string Obra { get; set; } = "";

    // destinatário
    public string DestNome { get; set; } = "";
    public string DestCpfCnpj { get; set; } = "";
    public string DestInscricaoEstadual { get; set; } = "";
    public string DestEndereco { get; set; } = "";
    public string DestBairro { get; set; } = "";
    public string DestMunicipio { get; set; } = "";
    public string DestUf { get; set; } = "";
    public string DestCep { get; set; } = "";
    public string DestTelefone { get; set; } = "";

    public double ValorTotal { get; set; }
    public string ValorPorExtenso { get; set; } = "";
    public string Medicao { get; set; } = "";
    public string PeriodoInicio { get; set; } = "";
    public string PeriodoFim { get; set; } = "";
    public bool MostrarTransporte { get; set; }
    public string InformacoesComplementares { get; set; } = "";
    public string TextoLegal { get; set; } = TextoLegalPadrao;

    public const string TextoLegalPadrao =
        "Demonstrativo de locação, conforme Lei 8.846 de 21/01/1994, artigo 1º parágrafo II. Operação não sujeita à emissão de Nota Fiscal de Serviços, vedada a cobrança do ISS.";

    // transportadora
    public string TranspNome { get; set; } = "";
    public string TranspCnpj { get; set; } = "";
    public string TranspPlaca { get; set; } = "";
    public string TranspUf { get; set; } = "";
    public string TranspMunicipio { get; set; } = "";
    public string FretePorConta { get; set; } = "EMITENTE";
    public string VolQuantidade { get; set; } = "";
    public string VolEspecie { get; set; } = "";
    public string VolPesoBruto { get; set; } = "";

    public string Situacao { get; set; } = "Rascunho"; // Rascunho / Emitida
    public string CriadoEm { get; set; } = "";
    public int ContratoId { get; set; }

    public int TituloId { get; set; }
    /// <summary>
    /// Exact, case-sensitive match with "Emitida"; any other value of Situacao, including
    /// "emitida", counts as not issued.
    /// </summary>
    public bool Emitida => Situacao == "Emitida";

    public List<FaturaItem> Itens { get; set; } = [];

    /// <summary>Data de emissão (yyyy-MM-dd) no formato brasileiro (dd/MM/yyyy).</summary>
    public string DataEmissaoBr => Formatadores.DataBr(DataEmissao);

    /// <summary>Data de vencimento única no formato brasileiro (dd/MM/yyyy).</summary>
    public string VencimentoBr => Formatadores.DataBr(Vencimento);

    /// <summary>Verdadeiro quando há uma data de vencimento informada.</summary>
    public bool TemVencimento => !string.IsNullOrWhiteSpace(Vencimento);

    /// <summary>
    /// Número da medição, extraído dos dígitos iniciais de <see cref="Medicao"/>.
    /// Por exemplo, "1ª Medição" devolve 1.
    ///
    /// Retorna 0 quando não há como identificar a medição — nunca falha.
    /// </summary>
    public int MedicaoNumero
    {
        get
        {
            // TakeWhile pega só os primeiros dígitos, parando em "ª", "º" ou qualquer outro caractere.
            var prefixo = new string((Medicao ?? "").TrimStart().TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(prefixo, out var numero) ? numero : 0;
        }
    }

    /// <summary>
    /// Quantidade de dias do período coberto por esta medição. 0 quando as datas estão ausentes ou
    /// inválidas — assim quem chama decide o que mostrar no lugar do período, sem travar nada.
    /// </summary>
    public int DiasPeriodo
    {
        get
        {
            // Parsing uses the current culture, so the accepted date formats follow the machine's
            // settings.
            if (!DateTime.TryParse(PeriodoInicio, out var inicio) || !DateTime.TryParse(PeriodoFim, out var fim))
                return 0;
            // Both ends count: 01/10/2024 to 11/11/2024 gives 41 + 1 = 42 days. An end before the
            // start is clamped to 0, which TemPeriodo reads as no period.
            return Math.Max(0, (fim.Date - inicio.Date).Days + 1);
        }
    }

    /// <summary>Verdadeiro quando há um período válido (início e fim) para mostrar.</summary>
    public bool TemPeriodo => DiasPeriodo > 0;

    /// <summary>
    /// "Período: 01/10/2024 a 11/11/2024 (42 dias)" quando o período é válido; vazio caso contrário.
    /// </summary>
    public string PeriodoResumo
    {
        get
        {
            if (!TemPeriodo) return "";
            // The TryParse results are ignored because TemPeriodo has already proved that both
            // dates parse.
            DateTime.TryParse(PeriodoInicio, out var inicio);
            DateTime.TryParse(PeriodoFim, out var fim);
            // Singular "dia" is used only for a one-day period.
            return $"Período: {inicio:dd/MM/yyyy} a {fim:dd/MM/yyyy} ({DiasPeriodo} dia{(DiasPeriodo == 1 ? "" : "s")})";
        }
    }

    /// <summary>
    /// Resumo da medição (campo Medicao + período PeriodoInicio/PeriodoFim), juntados em
    /// uma linha só.
    /// </summary>
    public string ResumoMedicao
    {
        get
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Medicao)) partes.Add(Medicao.Trim());
            if (TemPeriodo) partes.Add(PeriodoResumo);
            // Blank parts are skipped, so a lone medição or period appears without the separator,
            // and both missing gives "".
            return string.Join("  —  ", partes);
        }
    }

    /// <summary>Município do destinatário, seguido da UF quando informada.</summary>
    public string DestCidadeUf => string.IsNullOrWhiteSpace(DestUf)
        ? DestMunicipio
        : DestMunicipio + "/" + DestUf;
}
