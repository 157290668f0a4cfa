using System.Data;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Caixa financeiro do dia: registra recebimentos (baixa ou venda em dinheiro) como entradas.</summary>
public static class CaixaRepositorio
{
    /// <summary>
    /// When cn is given, the insert uses the caller's connection and transaction, and the caller
    /// keeps ownership of them. Otherwise a private connection is opened and closed here.
    /// </summary>
    public static int Registrar(MovimentoCaixa m, IDbConnection? cn = null, IDbTransaction? tx = null)
    {
        const string sql = @"
            INSERT INTO MovimentosCaixa (Data, Tipo, Descricao, Origem, Valor, Especie, TituloId, SessaoId)
            VALUES (@Data, @Tipo, @Descricao, @Origem, @Valor, @Especie, @TituloId, @SessaoId) RETURNING Id;";
        if (cn is not null) return cn.ExecuteScalar<int>(sql, m, tx);
        using var c = Db.Abrir();
        return c.ExecuteScalar<int>(sql, m);
    }

    /// <summary>Remove os lançamentos do caixa que vieram de um título (ex.: estorno de recebimento).</summary>
    public static void RemoverPorTitulo(int tituloId)
    {
        // Ids of zero or less do nothing. The transaction commits only if the reversal call
        // returns, and an exception leaves it uncommitted.
        if (tituloId <= 0) return;
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        QuaviVex.Core.Data.CaixaSessaoRepositorio.EstornarLancamentosCaixaDosTitulos(
            cn, tx, new[] { tituloId }, "estorno de recebimento", foraDoCaixa: false);
        tx.Commit();
    }

    /// <summary>Lançamentos de caixa (mais recentes primeiro) + totais de entrada e saída do caixa.</summary>
    public static (IReadOnlyList<MovimentoCaixa> Lista, decimal Entradas, decimal Saidas) Listar(string? termo, int limite = 200)
    {
        termo = (termo ?? "").Trim();
        var where = termo.Length > 0 ? "WHERE LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Origem) LIKE LOWER(@like)" : "";
        var p = new { like = "%" + termo + "%", limite };
        using var c = Db.Abrir();
        var lista = c.Query<MovimentoCaixa>("SELECT * FROM MovimentosCaixa " + where + " ORDER BY Id DESC LIMIT @limite", p).ToList();
        // These totals cover the whole table and ignore both termo and limite.
        decimal ent = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE Tipo='ENTRADA'");
        decimal sai = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE Tipo='SAIDA'");
        return (lista, ent, sai);
    }

    /// <summary>Exclui um lançamento manual do caixa (só permitido se ele não for de uma baixa/venda).</summary>
    public static void Excluir(int id)
    {
        using var c = Db.Abrir();
        // Só dá pra excluir de caixa ABERTO. Em caixa fechado o lançamento compôs o fechamento e é
        // preservado: pra desfazer, faz-se um lançamento de ajuste no caixa atual.
        if (c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MovimentosCaixa m JOIN CaixaSessoes s ON s.Id=m.SessaoId
                                               WHERE m.Id=@id AND s.Status<>@ab", new { id, ab = "ABERTO" }) > 0)
            throw new InvalidOperationException("Este lançamento é de um caixa já fechado e não pode ser excluído. Faça um lançamento de ajuste no caixa atual.");
        // An unknown id yields (0, null) and passes every check, so the DELETE removes nothing and
        // raises no error. Movements without a session never match the join above, so only the
        // title and origin checks apply to them.
        var (titulo, origem) = c.QueryFirstOrDefault<(int TituloId, string Origem)>(
            "SELECT TituloId, Origem FROM MovimentosCaixa WHERE Id=@id", new { id });
        // This runs after the closed-session test, so the closed-session message wins when both
        // apply.
        if (titulo > 0) throw new InvalidOperationException("Este movimento veio de uma venda/baixa e não pode ser excluído aqui. Estorne a baixa do título (ou cancele a venda).");
        if (string.Equals(origem, "ESTORNO", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Este movimento é um estorno automático e não pode ser excluído. Faça um lançamento de ajuste no caixa atual.");
        c.Execute("DELETE FROM MovimentosCaixa WHERE Id=@id", new { id });
    }
}
