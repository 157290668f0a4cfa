using Dapper;
using Npgsql;

namespace QuaviVex.Core.Data;

/// <summary>
/// Memória do vínculo "produto do fornecedor" (cód. item / código de barras) → produto interno,
/// para que, numa próxima nota do mesmo fornecedor, o item case sem precisar criar produto duplicado.
/// </summary>
public static class FornecedorProdutoMapaRepositorio
{
    /// <summary>
    /// Resolve um item de XML de entrada pelo vínculo gravado (cód. item do fornecedor e/ou barras).
    /// Só retorna o ProdutoId se o produto ainda existir; do contrário devolve null (cai no antigo mapa de depara/nome).
    /// </summary>
    public static int? Resolver(string fornecedorDoc, string codItem, string barras)
    {
        // Only digits are kept, so the same supplier matches whether or not the CNPJ is formatted.
        // A document with no digits resolves nothing.
        var doc = SoDigitos(fornecedorDoc);
        if (doc.Length == 0) return null;
        codItem = (codItem ?? "").Trim();
        barras = (barras ?? "").Trim();
        using var conn = Db.Abrir();

        int? produtoId = null;
        if (codItem.Length > 0)
            produtoId = conn.ExecuteScalar<int?>("SELECT ProdutoId FROM FornecedorProdutoMapa WHERE FornecedorDoc=@d AND CodItem=@c ORDER BY Id DESC LIMIT 1", new { d = doc, c = codItem });
        // The barcode is checked only when the supplier item code found nothing. In both lookups
        // the newest row (highest Id) wins.
        if (!produtoId.HasValue && barras.Length > 0)
            produtoId = conn.ExecuteScalar<int?>("SELECT ProdutoId FROM FornecedorProdutoMapa WHERE FornecedorDoc=@d AND CodigoBarras=@b ORDER BY Id DESC LIMIT 1", new { d = doc, b = barras });

        if (produtoId.HasValue)
        {
            // Confirma que o produto ainda existe (pode ter sido excluído sem cascata).
            var existe = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Produtos WHERE Id=@id", new { id = produtoId.Value }) > 0;
            return existe ? produtoId : null;
        }
        return null;
    }

    /// <summary>Grava (ou atualiza) o vínculo. Ao menos um dos dois (codItem/barras) precisa vir preenchido.</summary>
    public static void Salvar(string fornecedorDoc, string codItem, string barras, int produtoId, string descricao)
    {
        var doc = SoDigitos(fornecedorDoc);
        // A missing document or a non-positive product id is ignored without error.
        if (doc.Length == 0 || produtoId <= 0) return;
        codItem = (codItem ?? "").Trim();
        barras = (barras ?? "").Trim();
        if (codItem.Length == 0 && barras.Length == 0) return;

        using var conn = Db.Abrir();
        const string upsertUpd = @"UPDATE FornecedorProdutoMapa SET ProdutoId=@p, CodItem=@c, CodigoBarras=@b, Descricao=@desc WHERE Id=@id";
        // Já existe mapeamento para esse fornecedor com o mesmo cód. item ou as mesmas barras? Atualiza.
        var existente = conn.ExecuteScalar<int?>(
            @"SELECT Id FROM FornecedorProdutoMapa
              WHERE FornecedorDoc=@d AND ((CodItem<>'' AND CodItem=@c) OR (CodigoBarras<>'' AND CodigoBarras=@b))
              ORDER BY Id DESC LIMIT 1", new { d = doc, c = codItem, b = barras });
        // The <>'' guards stop an empty incoming code or barcode from matching stored empty
        // values. The update overwrites both fields, so an empty incoming value clears the stored
        // one.
        if (existente.HasValue)
        {
            conn.Execute(upsertUpd, new { p = produtoId, c = codItem, b = barras, desc = descricao ?? "", id = existente.Value });
        }
        else
        {
            const string ins = @"INSERT INTO FornecedorProdutoMapa (FornecedorDoc, CodItem, CodigoBarras, ProdutoId, Descricao)
                         VALUES (@d, @c, @b, @p, @desc)";
            conn.Execute(ins, new { d = doc, c = codItem, b = barras, p = produtoId, desc = descricao ?? "" });
        }
    }

    private static string SoDigitos(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
}
