using System.Data;
using System.Diagnostics;
using Npgsql;

namespace QuaviVex.Core.Data;

public sealed class TabelaInfo
{
    public string Nome { get; set; } = "";
    public long Linhas { get; set; }
}

/// <summary>Resultado da execução de um comando SQL: ou tabela (consulta) ou linhas afetadas (comando).</summary>
public sealed class ResultadoSql
{
    public bool Consulta { get; set; }
    public DataTable? Tabela { get; set; }
    public int Afetados { get; set; }
    public long Ms { get; set; }
    public int Linhas => Tabela?.Rows.Count ?? 0;
}

/// <summary>Acesso direto ao banco para a ferramenta de administração: listar tabelas e rodar SQL livre (somente ADMIN).</summary>
public static class BancoDadosAdminRepositorio
{
    /// <summary>Tabelas do schema public, com a quantidade de linhas (estimativa rápida do planejador).</summary>
    public static List<TabelaInfo> ListarTabelas()
    {
        using var cn = (NpgsqlConnection)Db.Abrir();
        // reltuples is an estimate and can be negative for tables never analyzed, which is why it
        // is clamped to zero. Only ordinary tables (relkind 'r') are listed.
        using var cmd = new NpgsqlCommand(@"
            SELECT c.relname AS nome, GREATEST(c.reltuples, 0)::bigint AS linhas
            FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE c.relkind = 'r' AND n.nspname = 'public'
            ORDER BY c.relname", cn);
        var lista = new List<TabelaInfo>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(new TabelaInfo { Nome = r.GetString(0), Linhas = r.IsDBNull(1) ? 0 : r.GetInt64(1) });
        return lista;
    }

    /// <summary>Executa qualquer SQL. Resultados de consulta voltam como DataTable; comandos (INSERT/UPDATE/DELETE/DDL) como contagem.</summary>
    public static ResultadoSql Executar(string sql, int timeoutSegundos = 120)
    {
        var sw = Stopwatch.StartNew();
        using var cn = (NpgsqlConnection)Db.Abrir();
        using var cmd = new NpgsqlCommand(sql, cn) { CommandTimeout = timeoutSegundos };
        using var r = cmd.ExecuteReader();
        var res = new ResultadoSql();
        // FieldCount > 0 means the statement returned columns. Otherwise only the affected-row
        // count is kept.
        if (r.FieldCount > 0)
        {
            var t = new DataTable();
            t.Load(r);
            res.Consulta = true;
            res.Tabela = t;
        }
        else
        {
            res.Afetados = r.RecordsAffected;
        }
        sw.Stop();
        // Ms includes opening the connection and loading every row into the DataTable.
        res.Ms = sw.ElapsedMilliseconds;
        return res;
    }

    /// <summary>Heurística: o SQL é só leitura? (SELECT/WITH/SHOW/EXPLAIN/TABLE/VALUES). Útil para o modo "somente consulta".</summary>
    public static bool EhSomenteLeitura(string? sql)
    {
        // Leading spaces and opening parentheses are skipped, and then only the first run of
        // letters is checked. "(SELECT 1)" gives true, while blank text or text starting with a
        // comment or a digit gives false.
        var s = (sql ?? "").TrimStart();
        while (s.StartsWith("(")) s = s[1..].TrimStart();
        int i = 0;
        while (i < s.Length && char.IsLetter(s[i])) i++;
        var w = s[..i].ToUpperInvariant();
        return w is "SELECT" or "WITH" or "SHOW" or "EXPLAIN" or "TABLE" or "VALUES";
    }
}
