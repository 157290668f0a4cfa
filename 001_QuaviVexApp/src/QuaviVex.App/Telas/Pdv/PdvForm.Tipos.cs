using System.Text.Json;
using QuaviVex.App.Fiscal;
using QuaviVex.App.Telas;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Ecf;
using QuaviVex.Core.Models;
using QuaviVex.Core.Pdv;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Frente de caixa do ERP: venda de itens com busca por sugestões e cupom em andamento.
/// </summary>
public sealed partial class PdvForm : Form
{
    /// <summary>
    /// Aguardando shares the value of SemCaixa, so the two compare equal and cannot be told apart.
    /// </summary>
    private enum Estado { SemCaixa, Livre, Cupom, Aguardando = SemCaixa }

/// <summary>Um item de uma sugestão: o produto + a variação (id, descrição e preço)
/// que vai para o cupom.</summary>
    private sealed record SugestaoItem(Produto Produto, int VariacaoId, string VariacaoDesc, decimal VariacaoPreco);
}
