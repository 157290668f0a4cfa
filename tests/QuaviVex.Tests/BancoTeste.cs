using Npgsql;
using QuaviVex.Core.Data;

namespace QuaviVex.Tests;

/// <summary>Banco PostgreSQL dos testes (quavivex_teste em 127.0.0.1): recriado vazio uma vez por execução
/// e preparado pelo <see cref="Db.Inicializar"/>. Servidor e nome alternativos: QUAVIVEX_TESTE_PG e QUAVIVEX_TESTE_DB.</summary>
public static class BancoTeste
{
    static readonly string Servidor = Environment.GetEnvironmentVariable("QUAVIVEX_TESTE_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    internal static readonly string Nome = Environment.GetEnvironmentVariable("QUAVIVEX_TESTE_DB") ?? "quavivex_teste";

    /// <summary>
    /// Lazy runs the drop, create and Inicializar once per test process, however many test classes
    /// call Garantir.
    /// </summary>
    static readonly Lazy<bool> Pronto = new(() =>
    {
        // Connects to the "postgres" maintenance database, because PostgreSQL cannot drop the
        // database a connection is using.
        using (var cn = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            cn.Open();
            // WITH (FORCE) closes connections a previous run left open, which would otherwise
            // block the drop.
            foreach (var sql in new[] { $"DROP DATABASE IF EXISTS {Nome} WITH (FORCE)", $"CREATE DATABASE {Nome}" })
                using (var cmd = new NpgsqlCommand(sql, cn)) cmd.ExecuteNonQuery();
        }
        // Db must point at the fresh database before Inicializar builds the schema and seed.
        Db.PostgresConnString = Servidor + ";Database=" + Nome;
        Db.Inicializar();
        return true;
    });

    /// <summary>Garante o banco criado e inicializado (idempotente).</summary>
    public static void Garantir() => _ = Pronto.Value;
}

/// <summary>Testes que usam o banco rodam em série (compartilham o mesmo banco).</summary>
[CollectionDefinition("Banco")]
public sealed class ColecaoBanco { }
