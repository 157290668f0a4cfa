using System.IO;
using System.Text.Json;

namespace QuaviVex.Core.Data;

/// <summary>
/// Identidade DESTA máquina: qual é o caixa que ela opera e se o
/// caixa é compartilhado ou individual. Configuração LOCAL, não vai para o banco.
/// </summary>
public sealed class EstacaoLocal
{
    /// <summary>Caixa operado por esta estação (1, 2, 3…).</summary>
    public int NumeroCaixa { get; set; } = 1;

    /// <summary>Nome amigável da estação ("Balcão", "Caixa do fundo"…).</summary>
    public string Nome { get; set; } = "";

    /// <summary>True: todas as estações usam o caixa compartilhado.
    /// False: cada estação usa o próprio NumeroCaixa.</summary>
    public bool CompartilharCaixa { get; set; }

    /// <summary>Largura do cupom de venda, em mm.</summary>
    public int CupomLarguraMm { get; set; }

    /// <summary>Impressora exclusiva do CUPOM DE VENDA desta máquina.</summary>
    public string CupomImpressora { get; set; } = "";

    /// <summary>Largura do PDV (tela de venda) NESTA estação, em % do monitor.</summary>
    public int PdvCupomLarguraPct { get; set; }

    // Cache + leitura do arquivo. Falha ao ler = padrão (caixa 1, individual).
    private static EstacaoLocal? _cache;

    private static string Caminho => Path.Combine(Db.RaizDados, "estacao.json");

    /// <summary>
    /// The file is read once. Later calls return the cached instance until Salvar replaces it or
    /// Recarregar clears it.
    /// </summary>
    public static EstacaoLocal Atual => _cache ??= Carregar();

    public static EstacaoLocal Carregar()
    {
        try
        {
            if (File.Exists(Caminho))
            {
                // A JSON body of "null" deserializes to null and falls back to the defaults.
                var e = JsonSerializer.Deserialize<EstacaoLocal>(File.ReadAllText(Caminho)) ?? new EstacaoLocal();
                // A number below 1 in the file becomes caixa 1, e.g. 0 or -3.
                if (e.NumeroCaixa < 1) e.NumeroCaixa = 1;
                return e;
            }
        }
        catch { /* arquivo ausente/corrompido = caixa 1, individual */ }
        return new EstacaoLocal();
    }

    public void Salvar()
    {
        // Same floor as Carregar, so the file never stores a number below 1.
        if (NumeroCaixa < 1) NumeroCaixa = 1;
        // Creates the data folder if absent, so the first save on a new machine does not throw.
        Directory.CreateDirectory(Db.RaizDados);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // The saved instance becomes the cache, so Atual reflects it without rereading the file.
        _cache = this;
    }

    /// <summary>Descarta o cache; a próxima leitura de Atual relê o arquivo.</summary>
    public static void Recarregar() => _cache = null;

    /// <summary>Rótulo para exibir: "Caixa 2" ou "Caixa 2 — Balcão".</summary>
    public string Rotulo => string.IsNullOrWhiteSpace(Nome)
        ? $"Caixa {NumeroCaixa}"
        : $"Caixa {NumeroCaixa} — {Nome}";

    /// <summary>Número do CAIXA OPERACIONAL DESTA máquina: com Compartilhar=false
    /// é o próprio; com Compartilhar=true é o caixa compartilhado (1).</summary>
    public static int CaixaOperacional() =>
        Atual.CompartilharCaixa ? EstacaoLocal.CaixaCompartilhadoNumero : Atual.NumeroCaixa;

    /// <summary>Número do caixa compartilhado.</summary>
    public const int CaixaCompartilhadoNumero = 1;
}
