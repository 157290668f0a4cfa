/*
 * Reads and writes single text settings by key in Parametros. Obter returns null when the key is
 * absent, and Salvar inserts or overwrites, storing an empty string for a null value.
 */
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>Parâmetros chave/valor.</summary>
public static class ParametroRepositorio
{
    public static string? Obter(string chave)
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<string?>("SELECT Valor FROM Parametros WHERE Chave=@c", new { c = chave });
    }

    public static void Salvar(string chave, string valor)
    {
        using var cn = Db.Abrir();
        cn.Execute(@"INSERT INTO Parametros (Chave, Valor) VALUES (@c, @v)
                     ON CONFLICT (Chave) DO UPDATE SET Valor=@v", new { c = chave, v = valor ?? string.Empty });
    }
}
