using Dapper;
using Npgsql;

namespace QuaviVex.Core.Data;

/// <summary>
/// Foto de cadastro de usuarios/fornecedores/transportadoras/veiculos/condutores — armazenada à parte
/// (tabela FotosCadastro, uma linha por registro) para não pesar as listagens.
/// </summary>
public static class FotoCadastroRepositorio
{
    /// <summary>Identificadores das entidades que têm foto.</summary>
    public static class Entidades
    {
        /// <summary>
        /// These strings are stored in the Entidade column, so renaming one detaches photos already
        /// saved under it.
        /// </summary>
        public const string Usuario      = "Usuario";
        public const string Fornecedor   = "Fornecedor";
        public const string Transportadora = "Transportadora";
        public const string Veiculo      = "Veiculo";
        public const string Condutor     = "Condutor";
    }

    /// <summary>Foto (data URL, string vazia se não houver).</summary>
    public static string Obter(string entidade, int id)
    {
        if (id <= 0) return "";
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<string>(
            "SELECT Foto FROM FotosCadastro WHERE Entidade=@entidade AND RegistroId=@id",
            new { entidade, id }) ?? "";
    }

    /// <summary>Grava (ou remove, se vazio) a foto do registro.</summary>
    public static void Salvar(string entidade, int id, string fotoBase64)
    {
        if (id <= 0) return;
        using var conn = Db.Abrir();
        // Blank or whitespace-only input deletes the photo instead of storing an empty one.
        if (string.IsNullOrWhiteSpace(fotoBase64))
        {
            conn.Execute("DELETE FROM FotosCadastro WHERE Entidade=@entidade AND RegistroId=@id", new { entidade, id });
            return;
        }
        // ON CONFLICT requires a unique key on (Entidade, RegistroId). Atualizado is saved as text
        // in DD/MM/YYYY HH24:MI, from the database clock.
        conn.Execute(@"INSERT INTO FotosCadastro (Entidade, RegistroId, Foto, Atualizado)
                     VALUES (@entidade, @id, @foto, to_char(now(),'DD/MM/YYYY HH24:MI'))
                     ON CONFLICT (Entidade, RegistroId) DO UPDATE SET Foto=@foto, Atualizado=to_char(now(),'DD/MM/YYYY HH24:MI')",
            new { entidade, id, foto = fotoBase64 });
    }
}
