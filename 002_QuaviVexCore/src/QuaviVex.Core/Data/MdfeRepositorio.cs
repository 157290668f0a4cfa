/*
 * Keeps issued MDF-e records in the Mdfes table, with every method opening its own connection
 * through Db.Abrir. Listar returns light rows without the XML and JSON columns, while
 * ObterCompleto loads the whole record. Atualizar expects that full record, because it rewrites
 * every column. Numbering comes from the highest stored number per series and environment.
 * ChavesVinculadas scans authorized XML for document keys already tied to a manifest.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Persistência do MDF-e: o próprio documento
/// (DadosJson, XmlAutorizado, histórico de eventos) no banco.
/// </summary>
public static class MdfeRepositorio
{
    /// <summary>
    /// These are the listing columns only; XmlAssinado, XmlAutorizado and DadosJson are left out,
    /// so records from Listar carry those properties unset.
    /// </summary>
    private const string ColsLista =
        "Id, Numero, Serie, Chave, DataEmissao, UfIni, UfFim, Placa, Condutor, QtdCte, QtdNfe, " +
        "ValorCarga, PesoKg, Situacao, CStat, Motivo, Protocolo, Encerrado, Ambiente";

    public static IReadOnlyList<MdfeArmazenado> Listar(string? filtro = null, int? ambiente = null)
    {
        using var conn = Db.Abrir();
        var sql = $"SELECT {ColsLista} FROM Mdfes";
        var where = new List<string>();
        // Conditions are joined with AND. amb and f are always sent, but only the names used in
        // the where clause matter, so a null ambiente lists every environment.
        if (ambiente is not null) where.Add("Ambiente=@amb");
        // Numero is cast to text so a partial number matches anywhere in it: a filter of 12 finds
        // 12, 120 or 312.
        if (!string.IsNullOrWhiteSpace(filtro))
            where.Add("(CAST(Numero AS TEXT) LIKE @f OR Placa LIKE @f OR Chave LIKE @f OR LOWER(Condutor) LIKE LOWER(@f))");
        if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
        sql += " ORDER BY Numero DESC, Serie DESC";
        return conn.Query<MdfeArmazenado>(sql, new { amb = ambiente ?? 0, f = $"%{filtro?.Trim()}%" }).AsList();
    }

    public static MdfeArmazenado? ObterCompleto(int id)
    {
        using var conn = Db.Abrir();
        return conn.QuerySingleOrDefault<MdfeArmazenado>($"SELECT * FROM Mdfes WHERE Id=@id", new { id });
    }

    /// <summary>Maior número MDF-e emitido na série/ambiente (base do
    /// próximo número).</summary>
    public static int MaiorNumero(int serie, int ambiente)
    {
        using var conn = Db.Abrir();
        // MAX over no rows yields NULL, which reads as a null int? and becomes 0, so ProximoNumero
        // starts a new series at 1.
        return conn.ExecuteScalar<int?>(
            $"SELECT MAX(Numero) FROM Mdfes WHERE Serie=@serie AND Ambiente=@ambiente",
            new { serie, ambiente }) ?? 0;
    }

    public static int ProximoNumero(int serie, int ambiente) => MaiorNumero(serie, ambiente) + 1;

    public static int Inserir(MdfeArmazenado m)
    {
        using var conn = Db.Abrir();
        // RETURNING Id hands back the generated key as the scalar result.
        return conn.ExecuteScalar<int>(@"
            INSERT INTO Mdfes (Numero, Serie, Chave, DataEmissao, UfIni, UfFim, Placa, Condutor, QtdCte, QtdNfe,
                               ValorCarga, PesoKg, Situacao, CStat, Motivo, Protocolo, Encerrado, XmlAssinado, XmlAutorizado, Ambiente, DadosJson)
            VALUES (@Numero, @Serie, @Chave, @DataEmissao, @UfIni, @UfFim, @Placa, @Condutor, @QtdCte, @QtdNfe,
                    @ValorCarga, @PesoKg, @Situacao, @CStat, @Motivo, @Protocolo, @Encerrado, @XmlAssinado, @XmlAutorizado, @Ambiente, @DadosJson)
            RETURNING Id;", m);
    }

    public static void Atualizar(MdfeArmazenado m)
    {
        using var conn = Db.Abrir();
        // Every column is written from m, so m should be a full record from ObterCompleto; a
        // record from Listar would overwrite the XML and DadosJson columns with its unset values.
        conn.Execute(@"
            UPDATE Mdfes SET Numero=@Numero, Serie=@Serie, Chave=@Chave, DataEmissao=@DataEmissao, UfIni=@UfIni, UfFim=@UfFim,
              Placa=@Placa, Condutor=@Condutor, QtdCte=@QtdCte, QtdNfe=@QtdNfe, ValorCarga=@ValorCarga, PesoKg=@PesoKg,
              Situacao=@Situacao, CStat=@CStat, Motivo=@Motivo, Protocolo=@Protocolo, Encerrado=@Encerrado,
              XmlAssinado=@XmlAssinado, XmlAutorizado=@XmlAutorizado, Ambiente=@Ambiente, DadosJson=@DadosJson WHERE Id=@Id;", m);
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Mdfes WHERE Id=@id", new { id });
    }

    /// <summary>Chaves de CT-e/NF-e que já estão amarradas a um MDF-e (Autorizado/Encerrado),
    /// para evitar vincular o mesmo documento duas vezes.</summary>
    public static HashSet<string> ChavesVinculadas(int ambiente)
    {
        using var conn = Db.Abrir();
        // Only authorized or closed manifests with stored XML count, so a manifest in any other
        // situation does not hold its documents.
        var xmls = conn.Query<string>(
            "SELECT XmlAutorizado FROM Mdfes WHERE Ambiente=@a AND Situacao IN ('Autorizado','Encerrado') AND XmlAutorizado <> ''",
            new { a = ambiente });
        var set = new HashSet<string>();
        // The regex takes the 44-digit key inside each chNFe or chCTe tag, a null XML is scanned
        // as empty, and the set keeps only one copy of a key that appears in several manifests.
        foreach (var xml in xmls)
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                         xml ?? "", @"<ch(?:NFe|CTe)>(\d{44})</ch(?:NFe|CTe)>"))
                set.Add(m.Groups[1].Value);
        return set;
    }
}
