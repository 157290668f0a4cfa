using System.Text;

namespace QuaviVex.Core.Fiscal;

public sealed record Municipio(string Codigo, string Nome, string Uf);

/// <summary>Tabela oficial de municípios do IBGE (Código;Nome;UF) embutida como recurso.</summary>
public static class MunicipioIbge
{
    private static List<Municipio>? _cache;

    private static List<Municipio> Todos()
    {
        if (_cache is not null) return _cache;
        var lista = new List<Municipio>(5600);
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // The resource is matched by name suffix, ignoring case, so its namespace prefix does not
        // matter; when none matches, every lookup returns nothing.
        var resName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("municipios-ibge.txt", StringComparison.OrdinalIgnoreCase));
        if (resName is not null)
        {
            using var stream = asm.GetManifestResourceStream(resName);
            using var sr = new StreamReader(stream!, Encoding.UTF8);
            string? linha;
            while ((linha = sr.ReadLine()) is not null)
            {
                var p = linha.Split(';');
                // Lines with fewer than three fields or an empty code are skipped, and fields
                // after the third are ignored.
                if (p.Length >= 3 && p[0].Trim().Length > 0)
                    lista.Add(new Municipio(p[0].Trim(), p[1].Trim(), p[2].Trim()));
            }
        }
        _cache = lista;
        return lista;
    }

    /// <summary>Busca por nome (sem acentos, "contém"); filtra pela UF se informada.</summary>
    public static IReadOnlyList<Municipio> Buscar(string termo, string? uf = null, int limite = 50)
    {
        var t = SemAcento(termo);
        var u = (uf ?? "").Trim().ToUpperInvariant();
        IEnumerable<Municipio> q = Todos();
        // The UF filter applies only to a two-character value; null or any other length searches
        // all states.
        if (u.Length == 2) q = q.Where(m => m.Uf == u);
        // An empty term skips the name filter, so Buscar("") returns the first limite
        // municipalities in name order.
        if (t.Length > 0) q = q.Where(m => SemAcento(m.Nome).Contains(t));
        return q.OrderBy(m => m.Nome).Take(limite).ToList();
    }

    public static Municipio? PorCodigo(string? codigo)
    {
        // Non-digits are removed so a formatted code still matches; input with no digits returns
        // null without loading the table.
        var so = new string((codigo ?? "").Where(char.IsDigit).ToArray());
        return so.Length == 0 ? null : Todos().FirstOrDefault(m => m.Codigo == so);
    }

    /// <summary>Código IBGE a partir do nome (e UF opcional).</summary>
    public static string? CodigoPorNome(string? nome, string? uf)
    {
        var n = SemAcento(nome);
        var u = (uf ?? "").Trim().ToUpperInvariant();
        if (n.Length == 0) return null;
        // Exact accent-insensitive name match, first in file order; the UF narrows the search only
        // when it has two characters.
        return Todos().FirstOrDefault(m => SemAcento(m.Nome) == n && (u.Length != 2 || m.Uf == u))?.Codigo;
    }

    private static string SemAcento(string? s)
    {
        s = (s ?? "").Trim().ToUpperInvariant();
        // FormD splits each accented letter into its base letter plus a combining mark, and the
        // loop drops the marks, so "ÇÃO" becomes "CAO".
        var f = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(f.Length);
        foreach (var c in f)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }
}
