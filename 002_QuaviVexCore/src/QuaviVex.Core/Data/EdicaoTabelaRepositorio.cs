/*
 * Loads up to a row limit of one table into an editable DataTable and writes edits back through an
 * adapter whose UPDATE, INSERT and DELETE commands a command builder derives. The connection,
 * adapter and builder stay open together from Abrir until Dispose, so Salvar must run before
 * disposing.
 */
using System.Data;
using Npgsql;

namespace QuaviVex.Core.Data;

/// <summary>
/// Aba Edição do explorador: abre uma tabela num DataTable editável (NpgsqlCommandBuilder
/// gerando UPDATE/INSERT/DELETE pelas colunas editáveis). ⚠ Risco alto — mexe direto no banco.
/// </summary>
public sealed class EdicaoTabela : IDisposable
{
    private readonly NpgsqlConnection _cn;
    private readonly NpgsqlDataAdapter _da;
    private readonly NpgsqlCommandBuilder _cb;

    public string Tabela { get; }
    public DataTable Dados { get; }
    public bool TemChave { get; }

    private EdicaoTabela(string tabela, NpgsqlConnection cn, NpgsqlDataAdapter da, NpgsqlCommandBuilder cb, DataTable dados)
    {
        Tabela = tabela; _cn = cn; _da = da; _cb = cb; Dados = dados;
        TemChave = dados.PrimaryKey is { Length: > 0 };
    }

    public static EdicaoTabela Abrir(string tabela, int limite = 1000)
    {
        var cn = (NpgsqlConnection)Db.Abrir();
        // AddWithKey makes Fill also load the table's primary key, which sets TemChave and lets
        // the builder form UPDATE and DELETE commands.
        var da = new NpgsqlDataAdapter($"SELECT * FROM {AspasId(tabela)} LIMIT {limite}", cn)
        { MissingSchemaAction = MissingSchemaAction.AddWithKey };
        var cb = new NpgsqlCommandBuilder(da);
        var dt = new DataTable();
        da.Fill(dt);
        return new EdicaoTabela(tabela, cn, da, cb, dt);
    }

    public int Salvar() => _da.Update(Dados);

    public void Dispose() { _cb.Dispose(); _da.Dispose(); _cn.Dispose(); }

    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string AspasId(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
}
