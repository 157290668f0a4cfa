/*
 * Loads the CEST code list from a JSON file shipped in the application's Dados folder and replaces
 * the repository contents with it. GarantirCarregada imports only when the repository reports zero
 * rows, and it swallows any error. Importar returns 0 without touching the repository when the
 * file is missing.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using System.Text.Json;

namespace QuaviVex.Core.Servicos;

public static class CestService
{
    public const string Fonte = "Convênio ICMS 142/18";

    public static string CaminhoBundled() =>
        Path.Combine(AppContext.BaseDirectory, "Dados", "cests.json");

    public static List<Cest> CarregarDoArquivo(string caminho)
    {
        var dict = new Dictionary<string, Cest>();
        using var arquivo = File.OpenRead(caminho);
        using var doc = JsonDocument.Parse(arquivo);
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in doc.RootElement.EnumerateArray())
            {
                // Non-digits are stripped, so "01.001.00" becomes "0100100". Codes that are not
                // exactly seven digits are skipped, and a later duplicate code overwrites the
                // earlier entry in the dictionary.
                var codigo = new string((x.TryGetProperty("cest", out var c) ? c.GetString() ?? "" : "")
                    .Where(char.IsDigit).ToArray());
                if (codigo.Length != 7) continue;
                var descricao = (x.TryGetProperty("descricao", out var d) ? d.GetString() ?? "" : "").Trim();
                dict[codigo] = new Cest { Codigo = codigo, Descricao = descricao };
            }
        }
        // Ordinal sort by code makes the result order independent of file order.
        return dict.Values.OrderBy(p => p.Codigo, StringComparer.Ordinal).ToList();
    }

    public static int Importar()
    {
        var caminho = CaminhoBundled();
        if (!File.Exists(caminho)) return 0;
        var itens = CarregarDoArquivo(caminho);
        CestRepositorio.SubstituirTodos(itens, Fonte);
        return itens.Count;
    }

    public static void GarantirCarregada()
    {
        try { if (CestRepositorio.Contar() == 0) Importar(); } catch { }
    }
}
