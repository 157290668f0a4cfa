/*
 * Feeds the hub cards with read-only queries. Each public method opens its own connection, runs a
 * filtered query and returns an in-memory list. An invalid key returns an empty array without
 * touching the database. Payables are matched to a supplier by normalized name text, purchases and
 * sales by id with a row cap, supplied products by grouping purchase item rows in C#, and
 * commissions through one extra status lookup per row. No state is shared between calls, so they
 * can run in any order.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Consultas dos cards de navegação (hub): pendências do fornecedor (títulos a pagar ligados pelo nome),
/// compras do fornecedor, produtos fornecidos (agregados), vendas e comissões do vendedor.
/// Pendências são localizadas pelo nome — titulos não guarda o FK do fornecedor.
/// </summary>
public static class PainelRepositorio
{
    public static IReadOnlyList<Titulo> PagarDoFornecedor(Fornecedor f)
    {
        // The legal and trade names are both candidates. Blank ones are dropped, and the rest are
        // trimmed and lowercased to match the LOWER(TRIM(PessoaNome)) side of the query. Distinct
        // sends a name only once when both are equal, e.g. "ACME " and "acme" become one entry.
        var nomes = new[] { f.RazaoSocial, f.Fantasia }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim().ToLowerInvariant())
            .Distinct().ToArray();
        // With no usable name there is nothing to match, so the query is skipped rather than sent
        // with an empty array.
        if (nomes.Length == 0) return Array.Empty<Titulo>();
        using var cn = Db.Abrir();
        // Returns only PAGAR titles whose normalized person name equals one of the names, newest
        // id first. A title stored under any other spelling of the supplier name is not found.
        return cn.Query<Titulo>(
            "SELECT * FROM Titulos WHERE Tipo=@t AND LOWER(TRIM(PessoaNome)) = ANY(@nomes) ORDER BY Id DESC",
            new { t = "PAGAR", nomes }).ToList();
    }

    public static IReadOnlyList<Compra> ComprasDoFornecedor(int fornecedorId, int limite = 500)
    {
        // A non-positive id returns empty without a query. Otherwise at most limite purchases are
        // returned, newest id first.
        if (fornecedorId <= 0) return Array.Empty<Compra>();
        using var cn = Db.Abrir();
        return cn.Query<Compra>("SELECT * FROM Compras WHERE FornecedorId=@id ORDER BY Id DESC LIMIT @limite",
            new { id = fornecedorId, limite }).ToList();
    }

    /// <summary>Itens de compra do fornecedor (notas de entrada, sem cancelados), agregados por produto.
    /// Quantidade/Total são somas do período carregado; Último preço = unitário da compra mais recente.</summary>
    public static IReadOnlyList<ProdutoFornecido> ProdutosDoFornecedor(int fornecedorId)
    {
        if (fornecedorId <= 0) return Array.Empty<ProdutoFornecido>();
        using var cn = Db.Abrir();
        // Loads the supplier's non-cancelled NOTA_ENTRADA items ordered by purchase id ascending.
        // Each group below then keeps purchase order, and its last row is the most recent
        // purchase.
        var linhas = cn.Query<LinhaItem>(@"
            SELECT c.Id AS CompraId, c.Emissao, i.Codigo, i.Descricao, i.Unidade, i.Quantidade, i.ValorUnitario, i.ValorTotal
              FROM CompraItens i JOIN Compras c ON c.Id = i.CompraId
             WHERE c.FornecedorId=@id AND c.Tipo=@tipo AND c.Status<>'CANCELADO'
             ORDER BY c.Id", new { id = fornecedorId, tipo = "NOTA_ENTRADA" }).ToList();

        // Groups by trimmed code. When the code is blank, the key is "#" plus the uppercased
        // description, so uncoded items with the same text merge, and the "#" keeps them apart
        // from real codes.
        return linhas.GroupBy(l => string.IsNullOrWhiteSpace(l.Codigo) ? "#" + l.Descricao.Trim().ToUpperInvariant() : l.Codigo.Trim())
            .Select(g =>
            {
                // The code, description and unit shown come from this latest row, so a renamed
                // product shows its newest description.
                var ult = g.Last(); // grupo já em ordem de compra
                // Compras counts distinct purchase ids, so two lines of one note count once.
                // Example: rows (compra 5, qty 2, total 20) and (compra 9, qty 3, total 36) give
                // Quantidade 5, Total 56, Compras 2, and UltimoPreco from compra 9.
                return new ProdutoFornecido
                {
                    Codigo = ult.Codigo, Descricao = ult.Descricao, Unidade = ult.Unidade,
                    Quantidade = g.Sum(x => x.Quantidade), Total = g.Sum(x => x.ValorTotal),
                    UltimoPreco = ult.ValorUnitario, UltimaCompra = ult.Emissao,
                    Compras = g.Select(x => x.CompraId).Distinct().Count()
                };
            })
            .OrderByDescending(p => p.Total).ToList();
    }

    public sealed class ProdutoFornecido
    {
        public string Codigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Unidade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public decimal Total { get; set; }
        public decimal UltimoPreco { get; set; }
        public int Compras { get; set; }
        public string UltimaCompra { get; set; } = "";
    }

    /// <summary>
    /// Private mapping target for the joined rows. Dapper fills it by matching these property names
    /// to the SQL column aliases.
    /// </summary>
    private sealed class LinhaItem
    {
        public int CompraId { get; set; }
        public string Emissao { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Unidade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal ValorTotal { get; set; }
    }

    public static IReadOnlyList<Venda> VendasDoVendedor(int vendedorId, int limite = 2000)
    {
        if (vendedorId <= 0) return Array.Empty<Venda>();
        using var cn = Db.Abrir();
        // Only FATURAMENTO and PDV sales are included, capped at limite rows, newest first.
        return cn.Query<Venda>("SELECT * FROM Vendas WHERE VendedorId=@id AND Tipo = ANY(@tipos) ORDER BY Id DESC LIMIT @limite",
            new { id = vendedorId, tipos = new[] { "FATURAMENTO", "PDV" }, limite }).ToList();
    }

    public static IReadOnlyList<(Comissao Comissao, string StatusTitulo)> ComissoesDoVendedor(int vendedorId)
    {
        if (vendedorId <= 0) return Array.Empty<(Comissao, string)>();
        using var cn = Db.Abrir();
        var lista = cn.Query<Comissao>("SELECT * FROM Comissoes WHERE VendedorId=@id ORDER BY Id DESC", new { id = vendedorId }).ToList();
        var res = new List<(Comissao, string)>();
        foreach (var c in lista)
        {
            // Reads each title's status separately on the same open connection. A commission with
            // TituloId 0 or less, or whose title row is missing, gets an empty status.
            string status = c.TituloId > 0
                ? (cn.ExecuteScalar<string>("SELECT Status FROM Titulos WHERE Id=@id", new { id = c.TituloId }) ?? "")
                : "";
            res.Add((c, status));
        }
        return res;
    }
}
