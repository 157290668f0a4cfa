using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public sealed record ResumoEstoque(int Produtos, decimal Unidades, decimal Valor, int SemSaldo);

public sealed class ProdutoVariacao
{
    public int Id { get; set; }
    public int ProdutoId { get; set; }
    public string Descricao { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public decimal Saldo { get; set; }
    public decimal PrecoVenda { get; set; }
    public bool Ativo { get; set; } = true;
    public List<ProdutoCaracteristica> Valores { get; set; } = new();

    // Chave do conjunto de caracteristicas/valores — normaliza ordem, maiuscula
    // e espacos nas pontas, pra detectar "mesma cor Azul" vs uma variedade nova.
    public string Chave => ChaveDe(Valores);

    /// <summary>
    /// Example: Tam="M" and Cor=" Azul" give "cor=azul;tam=m". Repeated pairs are not merged, so a
    /// duplicated pair yields a different key.
    /// </summary>
    public static string ChaveDe(IEnumerable<ProdutoCaracteristica> valores) =>
        string.Join(";", valores.Select(v => $"{v.Caracteristica.Trim().ToLowerInvariant()}={v.Valor.Trim().ToLowerInvariant()}")
            .OrderBy(s => s));
}
