/*
 * Keeps every category list in one table, ProdutoCategorias, with entries told apart by the Tipo
 * constants below and linked to a parent by name through the Pai column. Top-level entries such as
 * groups, collections and characteristics are stored with an empty Pai. Subgroups point to a group
 * name, and characteristic values point to a characteristic name. All name and parent comparisons
 * ignore case, so "Roupas" and "ROUPAS" count as the same entry. Excluir removes one level of
 * children by name, which matches how Adicionar links them.
 */
using System.Linq;
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>Listas de categorias de produto (Grupo, Subgrupo, Coleção, Característica), cadastráveis pelo usuário.</summary>
public static class ProdutoCategoriaRepositorio
{
    /// <summary>
    /// These Tipo values are stored in the table, and the exact strings matter because Excluir
    /// compares them with == to decide which children to remove.
    /// </summary>
    public const string Grupo = "GRUPO";
    public const string Subgrupo = "SUBGRUPO";
    public const string Colecao = "COLECAO";
    public const string Caracteristica = "CARACTERISTICA";
    public const string CaractValor = "CARACT_VALOR";

    public static IReadOnlyList<string> Listar(string tipo)
    {
        using var cn = Db.Abrir();
        // Só itens de topo (sem pai)
        return cn.Query<string>("SELECT Nome FROM ProdutoCategorias WHERE Tipo=@tipo AND COALESCE(Pai,'')='' ORDER BY Nome", new { tipo }).ToList();
    }

    public static IReadOnlyList<string> ListarSubgrupos(string grupo) => ListarFilhos(Subgrupo, grupo);

    /// <summary>Filhos de um item (ex.: itens da característica, ou subgrupos do grupo).</summary>
    public static IReadOnlyList<string> ListarFilhos(string tipoFilho, string pai)
    {
        pai = (pai ?? "").Trim();
        // A blank parent returns an empty list without querying, so top-level entries are never
        // returned as children.
        if (pai.Length == 0) return Array.Empty<string>();
        using var cn = Db.Abrir();
        return cn.Query<string>("SELECT Nome FROM ProdutoCategorias WHERE Tipo=@t AND LOWER(Pai)=LOWER(@pai) ORDER BY Nome",
            new { t = tipoFilho, pai }).ToList();
    }

    public static void Adicionar(string tipo, string nome, string pai = "")
    {
        // Null becomes an empty string, so top-level entries added here get Pai '' rather than
        // NULL; Listar's COALESCE treats both the same way.
        nome = (nome ?? "").Trim(); pai = (pai ?? "").Trim();
        if (nome.Length == 0) return;
        using var cn = Db.Abrir();
        // The existence check turns repeated additions into no-ops, and a name that differs only
        // in case or surrounding spaces counts as a duplicate.
        if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM ProdutoCategorias WHERE Tipo=@tipo AND LOWER(COALESCE(Pai,''))=LOWER(@pai) AND LOWER(Nome)=LOWER(@nome)",
            new { tipo, pai, nome }) == 0)
            cn.Execute("INSERT INTO ProdutoCategorias (Tipo, Nome, Pai) VALUES (@tipo, @nome, @pai)", new { tipo, nome, pai });
    }

    public static void Excluir(string tipo, string nome, string pai = "")
    {
        nome = (nome ?? "").Trim(); pai = (pai ?? "").Trim();
        using var cn = Db.Abrir();
        // The row is matched the same way Adicionar checks for duplicates, so case and surrounding
        // spaces in the arguments do not matter.
        cn.Execute("DELETE FROM ProdutoCategorias WHERE Tipo=@tipo AND LOWER(COALESCE(Pai,''))=LOWER(@pai) AND LOWER(Nome)=LOWER(@nome)", new { tipo, pai, nome });
        // Apaga os filhos do item excluído (subgrupos do grupo / valores da característica)
        if (tipo == Grupo) cn.Execute("DELETE FROM ProdutoCategorias WHERE Tipo=@t AND LOWER(Pai)=LOWER(@nome)", new { t = Subgrupo, nome });
        else if (tipo == Caracteristica) cn.Execute("DELETE FROM ProdutoCategorias WHERE Tipo=@t AND LOWER(Pai)=LOWER(@nome)", new { t = CaractValor, nome });
    }
}
