using Npgsql;
using QuaviVex.Core.Data;

namespace QuaviVex.Tests;

/// <summary>Banco PostgreSQL dos testes (quavivex_teste em 127.0.0.1): recriado vazio uma vez por execução
/// e preparado pelo <see cref="Db.Inicializar"/>. Servidor alternativo: variável QUAVIVEX_TESTE_PG.</summary>
public static class BancoTeste
{
    static readonly string Servidor = Environment.GetEnvironmentVariable("QUAVIVEX_TESTE_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    static readonly Lazy<bool> Pronto = new(() =>
    {
        using (var cn = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            cn.Open();
            foreach (var sql in new[] { "DROP DATABASE IF EXISTS quavivex_teste WITH (FORCE)", "CREATE DATABASE quavivex_teste" })
                using (var cmd = new NpgsqlCommand(sql, cn)) cmd.ExecuteNonQuery();
        }
        Db.PostgresConnString = Servidor + ";Database=quavivex_teste";
        Db.Inicializar();
        return true;
    });

    /// <summary>Garante o banco criado e inicializado (idempotente).</summary>
    public static void Garantir() => _ = Pronto.Value;
}

/// <summary>Testes que usam o banco rodam em série (compartilham o mesmo banco).</summary>
[CollectionDefinition("Banco")]
public sealed class ColecaoBanco { }
