using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>
/// Seletores de grade para os fluxos que recebem um produto já resolvido.
/// </summary>
public static class GradeUi
{
    /// <summary>
    /// Escolhe a variação a ser lançada para um produto.
    /// </summary>
    /// <param name="variacaoId">
    /// ID da variação escolhida. Permanece 0 quando o produto não tem grade (o
    /// chamador deve omitir o campo ao gravar no banco) ou foi cancelado.
    /// </param>
    /// <returns>
    /// <c>true</c> quando o produto pode ser adicionado: sem grade, com uma única
    /// variação ou com várias (escolhida no diálogo).<br/>
    /// <c>false</c> se o produto tem grade sem variações cadastradas (com aviso) ou
    /// se o usuário cancelar a seleção, quando o lançamento não deve prosseguir.
    /// </returns>
    public static bool EscolherVariacao(IWin32Window owner, Produto p, out int variacaoId, out string descricao, out decimal preco)
    {
        variacaoId = 0; descricao = ""; preco = 0;
        // A null product is handled like one without grade: it is accepted, with ID 0, an empty
        // description and price 0.
        if (p == null || !p.ControlaGrade) return true;
        // Only active variations count, so a grade product whose variations are all inactive gets
        // the warning and is refused.
        var vars = ProdutoVariacaoRepositorio.DoProduto(p.Id).Where(v => v.Ativo).ToList();
        if (vars.Count == 0)
        {
            MessageBox.Show(owner,
                $"O produto \"{p.Nome}\" tem grade, mas nenhuma variação cadastrada.\n\n" +
                "Cadastre a grade em Produtos → aba Estoque → Editar Grade / Variações.",
                "Grade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (vars.Count == 1)
        {
            // With a single variation there is no dialog, and the price comes from that variation.
            variacaoId = vars[0].Id; descricao = vars[0].Descricao; preco = vars[0].PrecoVenda; return true;
        }
        using var dlg = new SelecionarVariacaoDialog(p.Nome, vars);
        // Closing with OK but no selection is treated the same as a cancel.
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Selecionada == null) return false;
        variacaoId = dlg.Selecionada.Id; descricao = dlg.Selecionada.Descricao; preco = dlg.Selecionada.PrecoVenda; return true;
    }

    /// <summary>
    /// Decide como distribuir a quantidade de um item entre as variações.
    /// Sem grade -> fatia única com VariacaoId 0.
    /// Grade sem variações -> aviso e retorno false.
    /// 1 variação -> fatia única com quantidade total.
    /// N variações -> mostra DistribuirGradeDialog.
    /// </summary>
    /// <returns>False se não houver variações ou o usuário cancelar; True com fatias definidas caso contrário.</returns>
    public static bool DistribuirVariacoes(IWin32Window owner, Produto p, decimal quantidade,
        out List<(int VariacaoId, string Descricao, decimal Quantidade)> fatias)
    {
        fatias = new List<(int VariacaoId, string Descricao, decimal Quantidade)>();
        // Without grade the whole quantity goes into one slice with VariacaoId 0.
        if (p == null || !p.ControlaGrade) { fatias.Add((0, "", quantidade)); return true; }
        var vars = ProdutoVariacaoRepositorio.DoProduto(p.Id).Where(v => v.Ativo).ToList();
        if (vars.Count == 0)
        {
            MessageBox.Show(owner,
                $"O produto \"{p.Nome}\" tem grade, mas nenhuma variação cadastrada.\n\n" +
                "Cadastre a grade em Produtos → aba Estoque → Editar Grade / Variações.",
                "Grade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (vars.Count == 1) { fatias.Add((vars[0].Id, vars[0].Descricao, quantidade)); return true; }

        using var dlg = new DistribuirGradeDialog(p.Nome, vars, quantidade);
        // An empty distribution counts as a cancel; on any false return `fatias` stays the empty
        // list created above.
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Resultado.Count == 0) return false;
        fatias = dlg.Resultado;
        return true;
    }
}
