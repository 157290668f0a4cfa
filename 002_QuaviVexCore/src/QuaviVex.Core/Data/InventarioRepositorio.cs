/*
 * Keeps stock counts as a header in Inventarios with lines in InventarioItens, and each method
 * opens its own connection through Db.Abrir. Salvar writes the header and its lines in one
 * transaction and replaces the lines outright. Finalizar reads the counted lines back and compares
 * each with the current deposit balance. It sends each differing line to
 * MovimentacaoEstoqueRepositorio, then marks the header Finalizado and writes an audit entry.
 * Excluir removes the lines and then the header in one transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class InventarioRepositorio
{
    public static List<Inventario> Listar()
    {
        using var con = Db.Abrir();
        return con.Query<Inventario>("SELECT * FROM Inventarios ORDER BY Id DESC").ToList();
    }

    public static Inventario? Obter(int id)
    {
        // A non-positive id skips the query and returns null, so Finalizar returns 0 for it.
        if (id <= 0) return null;
        using var con = Db.Abrir();
        return con.QueryFirstOrDefault<Inventario>("SELECT * FROM Inventarios WHERE Id=@id", new { id });
    }

    public static List<InventarioItem> Itens(int inventarioId)
    {
        using var con = Db.Abrir();
        // The barcode comes from the variation first, then from the product, and is an empty
        // string when neither join finds a value.
        return con.Query<InventarioItem>(
            @"SELECT i.*, COALESCE(v.CodigoBarras, p.CodigoBarras, '') AS CodigoBarras FROM InventarioItens i
              LEFT JOIN Produtos p ON p.Id=i.ProdutoId LEFT JOIN ProdutoVariacoes v ON v.Id=i.VariacaoId
              WHERE i.InventarioId=@id ORDER BY i.Id",
            new { id = inventarioId }).ToList();
    }

    public static int ContarItens(int inventarioId)
    {
        using var con = Db.Abrir();
        return con.ExecuteScalar<int>("SELECT COUNT(*) FROM InventarioItens WHERE InventarioId=@id", new { id = inventarioId });
    }

    /// <summary>Salva cabeçalho + itens (substitui itens). Retorna o Id.</summary>
    public static int Salvar(Inventario inv, IEnumerable<InventarioItem> itens)
    {
        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        // Id 0 means a new header. RETURNING Id gives back the generated key, which is written
        // into inv so the lines below and the caller use it. Updates leave Usuario and DepositoId
        // as first stored.
        if (inv.Id == 0)
        {
            inv.Id = con.ExecuteScalar<int>(
                "INSERT INTO Inventarios (Data, Descricao, Status, Usuario, DepositoId) VALUES (@Data, @Descricao, @Status, @Usuario, @DepositoId) RETURNING Id",
                new { inv.Data, inv.Descricao, inv.Status, inv.Usuario, inv.DepositoId }, tx);
        }
        else
        {
            con.Execute("UPDATE Inventarios SET Data=@Data, Descricao=@Descricao, Status=@Status WHERE Id=@Id",
                new { inv.Data, inv.Descricao, inv.Status, inv.Id }, tx);
        }
        // Lines are replaced, not merged: every existing row is deleted, and only items with
        // ProdutoId > 0 are inserted again, so blank rows are dropped.
        con.Execute("DELETE FROM InventarioItens WHERE InventarioId=@id", new { id = inv.Id }, tx);
        foreach (var it in itens.Where(i => i.ProdutoId > 0))
        {
            con.Execute(@"INSERT INTO InventarioItens
                (InventarioId, ProdutoId, VariacaoId, Codigo, Descricao, SaldoSistema, SaldoContado, Contado)
                VALUES (@inv, @ProdutoId, @VariacaoId, @Codigo, @Descricao, @SaldoSistema, @SaldoContado, @Contado)",
                new { inv = inv.Id, it.ProdutoId, it.VariacaoId, it.Codigo, it.Descricao, it.SaldoSistema,
                      it.SaldoContado, Contado = it.Contado ? 1 : 0 }, tx);
        }
        // If the method leaves before this commit, disposing tx rolls back the header and the
        // lines together.
        tx.Commit();
        return inv.Id;
    }

    /// <summary>
    /// Finaliza: gera Ajuste de estoque no depósito do inventário para cada item contado
    /// cuja diferença seja diferente de zero, e marca como Finalizado.
    /// Retorna quantos ajustes foram aplicados.
    /// </summary>
    public static int Finalizar(int id)
    {
        var inv = Obter(id);
        // A missing or already finalized inventory returns 0 and leaves stock untouched.
        if (inv is null || inv.Finalizado) return 0;

        var motivo = $"Inventário #{id}";
        int dep = inv.DepositoId;
        int ajustes = 0;

        foreach (var it in Itens(id).Where(i => i.Contado && i.ProdutoId > 0))
        {
            // For example, a balance of 10 with a count of 7 gives an adjustment to 7, while a
            // count of 10 gives none. A deposit id of 0 or less reads the balance from the default
            // deposit.
            if (DepositoRepositorio.Saldo(it.ProdutoId, it.VariacaoId, dep <= 0 ? DepositoRepositorio.PadraoId() : dep) != it.SaldoContado)
            {
                MovimentacaoEstoqueRepositorio.AjustarNoDeposito(it.ProdutoId, it.VariacaoId, dep, it.SaldoContado, motivo);
                ajustes++;
            }
        }

        using (var con = Db.Abrir())
            con.Execute("UPDATE Inventarios SET Status=@s WHERE Id=@id", new { s = "Finalizado", id });

        AuditoriaRepositorio.Registrar("Estoque", "INVENTARIO", "Inventario", id,
            $"Finalizou inventário #{id}", $"{ajustes} item(ns) ajustado(s)");
        return ajustes;
    }

    public static void Excluir(int id)
    {
        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        // The lines are deleted before their header, both inside one transaction.
        con.Execute("DELETE FROM InventarioItens WHERE InventarioId=@id", new { id }, tx);
        con.Execute("DELETE FROM Inventarios WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }
}
