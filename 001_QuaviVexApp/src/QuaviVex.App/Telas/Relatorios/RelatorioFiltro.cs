using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaviVex.App.Telas.Relatorios
{
    /// <summary>
    /// Critérios para filtrar uma listagem de relatórios.
    /// </summary>
    public sealed class RelatorioFiltro
    {
        /// <summary>Faixa de datas. Padrão: tudo.</summary>
        public DateTime De { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The pair MinValue/MaxValue is the "whole period" marker that CasaTodos and PeriodoRotulo
        /// check for.
        /// </summary>
        public DateTime Ate { get; set; } = DateTime.MaxValue;
        /// <summary>Palavra em qualquer texto da linha. Vazio = não filtra.</summary>
        public string Texto { get; set; } = "";
        /// <summary>Termo sobre colunas de pessoa (Cliente/Fornecedor/Transportadora). Vazio = não filtra.</summary>
        public string Pessoa { get; set; } = "";
        /// <summary>Nome exato do vendedor. Vazio = não filtra.</summary>
        public string Vendedor { get; set; } = "";
        /// <summary>Nome do grupo. Vazio = não filtra.</summary>
        public string Grupo { get; set; } = "";
        /// <summary>"Todas" ou um status específico. Vazio = não filtra.</summary>
        public string Situacao { get; set; } = "";
        /// <summary>Forma de pagamento exata. Vazio = não filtra.</summary>
        public string FormaPagamento { get; set; } = "";
        /// <summary>Nome do depósito escolhido.</summary>
        public string DepositoNome { get; set; } = "";
        /// <summary>Id do depósito.</summary>
        public int DepositoId { get; set; }
        /// <summary>
        /// Null means no bound. Both bounds are inclusive.
        /// </summary>
        public decimal? ValorMin { get; set; }
        public decimal? ValorMax { get; set; }
        /// <summary>Critério de ordenação.</summary>
        public string Ordenar { get; set; } = "";
        /// <summary>Saída resumida.</summary>
        public bool Sintetico { get; set; }

        static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        // ------------------------------------------------------------------ comparações

        static bool Contem(string alvo, string termo)
            => string.IsNullOrWhiteSpace(termo) || (alvo ?? "").Contains(termo.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty or whitespace term matches everything. Otherwise this is a case-insensitive
        /// substring match, with a null target treated as "".
        /// </summary>
        public bool CasaTexto(string s) => Contem(s, Texto);
        public bool CasaPessoa(string nome) => Contem(nome, Pessoa);
        /// <summary>
        /// Vendedor, grupo and forma need an exact match after trimming, ignoring case, unlike the
        /// substring match used for texto and pessoa.
        /// </summary>
        public bool CasaVendedor(string nome) => string.IsNullOrWhiteSpace(Vendedor) || string.Equals((nome ?? "").Trim(), Vendedor.Trim(), StringComparison.OrdinalIgnoreCase);
        public bool CasaGrupo(string grupo) => string.IsNullOrWhiteSpace(Grupo) || string.Equals((grupo ?? "").Trim(), Grupo.Trim(), StringComparison.OrdinalIgnoreCase);
        public bool CasaFormaPagamento(string f) => string.IsNullOrWhiteSpace(FormaPagamento) || string.Equals((f ?? "").Trim(), FormaPagamento.Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// With ValorMin above ValorMax, no value matches.
        /// </summary>
        public bool CasaValor(decimal v) => (!ValorMin.HasValue || v >= ValorMin.Value) && (!ValorMax.HasValue || v <= ValorMax.Value);
        /// <summary>Pessoa, data (quando há período) e valor de uma vez.</summary>
        public bool CasaTodos(string pessoa, string data, decimal valor)
            => CasaPessoa(pessoa) && (De == DateTime.MinValue && Ate == DateTime.MaxValue || NoPeriodo(data)) && CasaValor(valor);
        public bool TemSituacao => Situacao.Length > 0 && !Situacao.StartsWith("Tod", StringComparison.OrdinalIgnoreCase);

        /// <summary>Verifica se a data está dentro do período (datas em pt-BR).</summary>
        public bool NoPeriodo(string data)
        {
            // Blank or unparsable dates fail the check, so those rows drop out whenever a period
            // is active.
            if (string.IsNullOrWhiteSpace(data))
                return false;
            // Only the first space-separated token is parsed, so "05/04/2025 14:30" reads as 5
            // April 2025, day first.
            if (!DateTime.TryParse(data.Trim().Split(' ')[0], PtBr, DateTimeStyles.None, out var d))
                return false;
            // Compares dates only, with both ends inclusive.
            return d.Date >= De.Date && d.Date <= Ate.Date;
        }

        /// <summary>Rótulo do período para exibição ("01/04/2025 a 30/04/2025").</summary>
        public string PeriodoRotulo => De == DateTime.MinValue && Ate == DateTime.MaxValue ? "Todo o período" : $"Período: {De:dd/MM/yyyy} a {Ate:dd/MM/yyyy}";

        /// <summary>Descrição legível dos critérios ativos (para mostrar acima da lista).</summary>
        public string ResumoAtivos()
        {
            // Period and depósito are not listed here. An empty string means no criterion is
            // active.
            var partes = new List<string>();
            if (Sintetico) partes.Add("Resumido");
            if (Texto.Length > 0) partes.Add("Contém: " + Texto);
            if (Pessoa.Length > 0) partes.Add("Pessoa: " + Pessoa);
            if (Vendedor.Length > 0) partes.Add("Vendedor: " + Vendedor);
            if (Grupo.Length > 0) partes.Add("Grupo: " + Grupo);
            if (TemSituacao) partes.Add("Situação: " + Situacao);
            if (FormaPagamento.Length > 0) partes.Add("Pagamento: " + FormaPagamento);
            if (ValorMin.HasValue) partes.Add("Valor ≥ R$ " + ValorMin.Value.ToString("N2", PtBr));
            if (ValorMax.HasValue) partes.Add("Valor ≤ R$ " + ValorMax.Value.ToString("N2", PtBr));
            return partes.Count > 0 ? string.Join("  ·  ", partes) : "";
        }
    }
}
