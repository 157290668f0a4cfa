using QuaviVex.App.Ui;

using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Composicao;

/// <summary>Montagem Composição — cadastro de kits. Listagem e edição.</summary>
public sealed class MontagensView : UserControl
{
    readonly MontagemListaView _lista = new();

    public MontagensView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Novo and Duplicar require insert permission. Editar opens without this check.
        _lista.AbrirNovo += () => { if (PermUi.PodeInserir(this, "Montagem Composição")) AbrirEdicao(null); };
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        _lista.AbrirDuplicar += id => { if (PermUi.PodeInserir(this, "Montagem Composição")) AbrirEdicao(id, duplicar: true); };
        _lista.ProduzirMais += ProduzirMais;
        _lista.ProduzirLote += ProduzirEmLote;
        Controls.Add(_lista);
    }

    void AbrirEdicao(int? id, bool duplicar = false)
    {
        var edit = new MontagemEditView(id, duplicar) { Dock = DockStyle.Fill };
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        // The list is hidden, not removed, so its search text and page survive until Voltar.
        _lista.Visible = false;
    }

    /// <summary>"Produzir mais": gera mais um lote da composição e registra a
    /// produção do colaborador. Se os insumos mudaram de custo desde a última produção, pergunta se usa o
    /// custo atual ou o da ficha — e explica o que cada opção faz antes de confirmar.</summary>
    void ProduzirMais(int id)
    {
        if (!PermUi.PodeInserir(this, "Montagem Composição")) return;   // verificação interna, não só do botão
        var mont = MontagemRepositorio.Obter(id);
        if (mont == null) return;

        using var dlg = new ProduzirMaisDialog(mont.ProdutoNome, mont.Quantidade, mont.ColaboradorId);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // The cost question comes after the quantity dialog and before anything is written.
        // Cancelling either one leaves nothing produced.
        bool? usarCustoAtual = PerguntarCustoAtual(new[] { (mont.ProdutoNome, MontagemRepositorio.CustosAlterados(id)) });
        if (usarCustoAtual == null) return;

        try
        {
            var (nova, itens) = MontagemRepositorio.ProduzirMais(id, dlg.Quantidade, dlg.ColaboradorId, usarCustoAtual.Value);
            // The collaborator's production is recorded only after ProduzirMais returns without
            // throwing.
            ProducaoColaboradorRepositorio.RegistrarProducao(dlg.ColaboradorId, id, nova.ProdutoId, nova.ProdutoNome, dlg.Quantidade);

            // Cumpre a flag Imprimir ficha deste produto: como a composição gerou o estoque novo, ela imprime
            // a ficha dele.
            Produto? prod = ProdutoRepositorio.Obter(nova.ProdutoId);
            if (prod is { ImprimirFicha: true })
                FichaProducaoImpressao.MostrarComEscolha(this, nova, itens, prod);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Produzir mais", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // This return skips the list reload. A failure in RegistrarProducao or the ficha still
            // lands here after ProduzirMais has already run.
            return;
        }
        _lista.Recarregar();
    }

    /// <summary>
    /// "Produzir em lote": várias composições de uma vez. Uma pergunta sobre o custo dos insumos vale
    /// para todas as produções do lote.
    /// </summary>
    void ProduzirEmLote()
    {
        if (!PermUi.PodeInserir(this, "Montagem Composição")) return;   // verificação interna, não só do botão

        using var dlg = new ProduzirLoteDialog();
        // An empty batch returns without asking about cost.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Linhas.Count == 0) return;

        // A pergunta do custo, com a mudança de TODAS as composições do lote.
        bool? usarCustoAtual = PerguntarCustoAtual(dlg.Linhas.Select(l =>
            (l.ProdutoNome, MontagemRepositorio.CustosAlterados(l.MontagemId))).ToList());
        if (usarCustoAtual == null) return;

        int feitos = 0;
        var falhas = new List<string>();
        foreach (var l in dlg.Linhas)
        {
            // Each line has its own try, so one failure neither stops the rest nor undoes lines
            // already produced.
            try
            {
                var (nova, _) = MontagemRepositorio.ProduzirMais(l.MontagemId, l.Quantidade, l.ColaboradorId, usarCustoAtual.Value);
                ProducaoColaboradorRepositorio.RegistrarProducao(l.ColaboradorId, l.MontagemId, nova.ProdutoId, nova.ProdutoNome, l.Quantidade);
                feitos++;
            }
            catch (Exception ex) { falhas.Add(l.ProdutoNome + ": " + ex.Message); }
        }
        // Reloads once after every line has been attempted.
        _lista.Recarregar();

        string aviso = $"{feitos} produto(s) produzido(s) no lote.";
        if (falhas.Count > 0) aviso += "\n\nNão deu certo em:\n• " + string.Join("\n• ", falhas);
        MessageBox.Show(this, aviso, "Produzir em lote", MessageBoxButtons.OK,
            falhas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Pergunta quando algum componente da composição mudou de custo desde a ficha salva. Mostra TODOS
    /// os produtos que têm mudança (em "produzir em lote" pode haver mais de um). Devolve true = custo
    /// atual, false = custo da ficha, null = cancelar.
    /// </summary>
    bool? PerguntarCustoAtual(IReadOnlyCollection<(string Produto, List<MontagemRepositorio.MudancaCusto> Mudancas)> produtos)
    {
        var comMudanca = produtos.Where(p => p.Mudancas.Count > 0).ToList();
        // When no insumo changed cost, this returns true (current cost) without showing the
        // question.
        if (comMudanca.Count == 0) return true;

        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var linhas = new List<string>();
        foreach (var (produto, mudancasProd) in comMudanca)
        {
            // Prints the product name only when more than one product has changes.
            if (comMudanca.Count > 1) linhas.Add(produto + ":");
            // Lists at most 8 insumos per product. With 11 changes it shows 8 plus "… e mais 3".
            foreach (var m in mudancasProd.Take(8))
                linhas.Add($"   • {m.Insumo}: R$ {m.CustoFicha.ToString("N2", cultura)} → R$ {m.CustoAtual.ToString("N2", cultura)}");
            if (mudancasProd.Count > 8) linhas.Add($"   • … e mais {mudancasProd.Count - 8}");
        }

        var r = MessageBox.Show(FindForm(),
            "O custo destes insumos mudou desde a última produção:\n\n" + string.Join("\n", linhas) +
            "\n\nUsar o CUSTO ATUAL no que vai ser produzido agora?\n\n" +
            "• Sim  →  o lote novo (e o custo do produto) sai com o custo atual.\n" +
            "• Não  →  o lote novo usa o custo da ficha (o da última produção).\n\n" +
            "O que já foi produzido NÃO muda em nenhum dos casos.",
            "Custo dos insumos mudou", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        // Cancel or closing the box gives null, and the caller then aborts.
        return r switch { DialogResult.Yes => true, DialogResult.No => false, _ => null };
    }

    void Voltar(Control edit)
    {
        Controls.Remove(edit);
        // A removed control is not disposed by its former parent, so it is disposed here.
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        // Reloads after both save and cancel, so the list reflects whatever the edit view wrote.
        _lista.Recarregar();
    }
}
