/*
 * Writes and queries an audit trail table through Dapper, opening and disposing a connection from
 * Db.Abrir on every call. Registrar inserts one row stamped with the current Sessao.Usuario and
 * swallows any exception, so the caller never learns whether the row was stored. Buscar builds a
 * WHERE clause only from the filters actually supplied and returns the newest rows first. Usuarios
 * and Modulos return distinct non-empty values already recorded. Acoes holds the action codes
 * meant to be passed as acao.
 */
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>
/// Filled by Dapper from SELECT *, so property names must match the Auditoria column names.
/// </summary>
public sealed class RegistroAuditoria
{
    public int Id { get; set; }
    public string DataHora { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Modulo { get; set; } = "";
    public string Acao { get; set; } = "";
    public string Entidade { get; set; } = "";
    public int EntidadeId { get; set; }
    public string Descricao { get; set; } = "";
    public string Detalhes { get; set; } = "";
}

/// <summary>Trilha de auditoria: registra QUEM fez QUÊ e quando, e permite consultar/filtrar.</summary>
public static class AuditoriaRepositorio
{
    /// <summary>Gravar um registro. Nunca lança: se a auditoria falhar, não pode impedir o usuário de salvar o dado.</summary>
    public static void Registrar(string modulo, string acao, string entidade = "", int entidadeId = 0, string descricao = "", string detalhes = "")
    {
        // A failed connection or insert lands in the empty catch below, so the audit row is
        // silently lost.
        try
        {
            using var cn = Db.Abrir();
            cn.Execute(@"INSERT INTO Auditoria (Usuario, Modulo, Acao, Entidade, EntidadeId, Descricao, Detalhes)
                         VALUES (@u, @m, @a, @e, @eid, @d, @det)",
                new { u = Sessao.Usuario, m = modulo, a = acao, e = entidade, eid = entidadeId, d = descricao, det = detalhes });
        }
        catch { /* auditoria é melhor-esforço: nunca bloqueia a operação principal */ }
    }

    public static IReadOnlyList<RegistroAuditoria> Buscar(string? usuario, string? modulo, string? acao,
        DateTime? de, DateTime? ate, string? termo, int limite = 500)
    {
        // Each condition is added only when its argument is present, and whitespace-only strings
        // count as absent.
        var filtros = new List<string>();
        if (!string.IsNullOrWhiteSpace(usuario)) filtros.Add("LOWER(Usuario)=LOWER(@usuario)");
        if (!string.IsNullOrWhiteSpace(modulo)) filtros.Add("Modulo=@modulo");
        if (!string.IsNullOrWhiteSpace(acao)) filtros.Add("Acao=@acao");
        if (de.HasValue) filtros.Add("DataHora >= @de");
        if (ate.HasValue) filtros.Add("DataHora <= @ate");
        // The term is matched as a case-insensitive substring in any of three columns.
        if (!string.IsNullOrWhiteSpace(termo)) filtros.Add("(LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Entidade) LIKE LOWER(@like) OR LOWER(Detalhes) LIKE LOWER(@like))");

        // With no filters there is no WHERE clause, so the result is simply the latest limite
        // rows.
        var where = filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) : "";
        // Every parameter is bound even when unused, and like becomes "%%" when termo is null. The
        // time of day on de and ate is dropped and replaced, so the bounds cover the whole first
        // and last days. DataHora is compared against these strings.
        var p = new
        {
            usuario, modulo, acao, like = $"%{termo}%", limite,
            de = de?.ToString("yyyy-MM-dd 00:00:00"),
            ate = ate?.ToString("yyyy-MM-dd 23:59:59")
        };

        using var cn = Db.Abrir();
        // Sorting by Id descending puts the most recently inserted rows first.
        return cn.Query<RegistroAuditoria>(
            "SELECT * FROM Auditoria " + where + " ORDER BY Id DESC LIMIT @limite", p).ToList();
    }

    public static IReadOnlyList<string> Usuarios()
    {
        using var cn = Db.Abrir();
        // COALESCE leaves out both null and empty user names.
        return cn.Query<string>("SELECT DISTINCT Usuario FROM Auditoria WHERE COALESCE(Usuario,'')<>'' ORDER BY Usuario").ToList();
    }

    public static IReadOnlyList<string> Modulos()
    {
        using var cn = Db.Abrir();
        return cn.Query<string>("SELECT DISTINCT Modulo FROM Auditoria WHERE COALESCE(Modulo,'')<>'' ORDER BY Modulo").ToList();
    }

    /// <summary>
    /// Some codes contain a space or accented letters and are stored exactly as written.
    /// </summary>
    public static class Acoes
    {
        public const string Login = "LOGIN";
        public const string Logout = "LOGOUT";
        public const string Inserir = "INSERIR";
        public const string Editar = "EDITAR";
        public const string Excluir = "EXCLUIR";
        public const string Cancelar = "CANCELAR";
        public const string Baixar = "BAIXAR";
        public const string Estornar = "ESTORNAR";
        public const string AlterarPreco = "ALTERAR PREÇO";
        public const string Conciliar = "CONCILIAR";
        public const string Permissao = "PERMISSÃO";
    }
}
