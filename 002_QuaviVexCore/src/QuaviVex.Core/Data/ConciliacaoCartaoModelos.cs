/*
 * Plain data shapes for card reconciliation. CartaoPendente is one card payment of a sale, and
 * LoteConciliado groups the payments tied to one bank credit along with that credit's totals.
 */
using System.Collections.Generic;
using Dapper;

namespace QuaviVex.Core.Data
{
    public sealed class CartaoPendente
    {
        public int       PagamentoId   { get; set; }
        public int       VendaId       { get; set; }
        public int       Numero        { get; set; }
        public string    DataVenda     { get; set; } = "";
        public string    ClienteNome   { get; set; } = "";
        public string    Meio          { get; set; } = "";
        public string    Operadora     { get; set; } = "";
        /// <summary>
        /// Defaults to 1, a single installment.
        /// </summary>
        public int       Parcelas      { get; set; } = 1;
        public decimal   Valor         { get; set; }
        public decimal   Taxa          { get; set; }
        /// <summary>
        /// Computed on each read rather than stored. With Taxa 0 it equals Valor.
        /// </summary>
        public decimal   Liquido       => Valor - Taxa;
        public bool      Conciliado    { get; set; }
        public int       MovBancarioId { get; set; }
    }

    public sealed class LoteConciliado
    {
        public int    MovBancarioId { get; set; }
        public string DataDeposito  { get; set; } = "";
        public string Conta         { get; set; } = "";
        public string Descricao     { get; set; } = "";
        public string Origem        { get; set; } = "";
        public decimal Bruto        { get; set; }
        public decimal Taxa         { get; set; }
        public decimal Liquido      { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<CartaoPendente> Vendas { get; set; } = new();
    }
}
