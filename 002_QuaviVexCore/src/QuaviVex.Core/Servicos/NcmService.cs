/*
 * Downloads a JSON nomenclature table and returns its update-date field with a list of eight-digit
 * codes and descriptions. The Url property chooses the address from an environment variable, then
 * an app setting, then the fixed portal. BaixarAsync fetches that address, parses it and
 * de-duplicates entries by code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Servicos;

/// <summary>
/// Baixa a tabela NCM oficial (Receita/SISCOMEX) e devolve a lista pronta.
/// </summary>
public static class NcmService
{
    private const string UrlSiscomex = "https://portalunico.siscomex.gov.br/classif/api/publico/nomenclatura/download/json";

    /// <summary>Endereço do download: variável QUAVIVEX_NCM_URL ou chave "QuaviVex.NcmUrl" do App.config
    /// (o substituto local em stubs/NcmStandIn); sem nenhuma, o portal do Siscomex.</summary>
    private static string Url
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("QUAVIVEX_NCM_URL");
            if (string.IsNullOrWhiteSpace(url))
                try { url = System.Configuration.ConfigurationManager.AppSettings["QuaviVex.NcmUrl"]; } catch { url = null; }
            return string.IsNullOrWhiteSpace(url) ? UrlSiscomex : url!;
        }
    }

    /// <summary>Resultado: (dataVersao, lista de códigos válidos)</summary>
    public static async Task<(string Versao, List<Ncm> Codigos)> BaixarAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        http.DefaultRequestHeaders.Add("User-Agent", "QuaviVex/1.0");

        var body = await http.GetStringAsync(Url);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // When the date property is missing, the version comes back empty rather than raising an
        // error.
        string versao = root.TryGetProperty("Data_Ultima_Atualizacao_NCM", out var v) ? v.GetString() ?? "" : "";

        var unicos = new Dictionary<string, Ncm>();
        if (root.TryGetProperty("Nomenclaturas", out var noms) && noms.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in noms.EnumerateArray())
            {
                // Non-digits are dropped, so "0101.21.00" becomes "01012100", and shorter heading
                // codes fail the length check.
                string codigo = new string((item.TryGetProperty("Codigo", out var c) ? c.GetString() ?? "" : "").Where(char.IsDigit).ToArray());
                if (codigo.Length != 8) continue;

                string desc = (item.TryGetProperty("Descricao", out var d) ? d.GetString() ?? "" : "").Trim();
                // A repeated code overwrites the earlier entry, so the last description wins.
                unicos[codigo] = new Ncm { Codigo = codigo, Descricao = desc };
            }
        }

        return (versao, unicos.Values.ToList());
    }
}
