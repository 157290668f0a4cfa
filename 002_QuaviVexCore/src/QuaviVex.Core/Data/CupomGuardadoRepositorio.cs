using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Cupons "guardados": o caixeiro monta uma venda no PDV, guarda com um nome
/// e segue atendendo outro cliente. Guardar NÃO mexe em estoque/crédito; só no finalizar.
/// </summary>
public static class CupomGuardadoRepositorio
{
    public static int Guardar(CupomGuardado c)
    {
        using var db = Db.Abrir();
        // Always inserts a new row and returns its Id; an already saved coupon is never updated
        // here.
        return db.ExecuteScalar<int>(@"
            INSERT INTO CuponsGuardados (Nome, ClienteId, ClienteNome, VendedorId, VendedorNome, Observacao, ItensJson, Total)
            VALUES (@Nome, @ClienteId, @ClienteNome, @VendedorId, @VendedorNome, @Observacao, @ItensJson, @Total) RETURNING Id;", c);
    }

    public static IReadOnlyList<CupomGuardado> Listar()
    {
        using var db = Db.Abrir();
        // Newest saved coupons come first.
        return db.Query<CupomGuardado>("SELECT * FROM CuponsGuardados ORDER BY Id DESC").ToList();
    }

    public static CupomGuardado? Obter(int id)
    {
        using var db = Db.Abrir();
        return db.QueryFirstOrDefault<CupomGuardado>("SELECT * FROM CuponsGuardados WHERE Id=@id", new { id });
    }

    public static void Excluir(int id)
    {
        using var db = Db.Abrir();
        // Only the saved draft is removed; stock and credit are not touched.
        db.Execute("DELETE FROM CuponsGuardados WHERE Id=@id", new { id });
    }
}
