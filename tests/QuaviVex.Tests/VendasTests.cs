/*
 * Covers the sales flows from start to finish. These are quote to order, order invoiced with stock
 * movement and reversal, and an MEI conversion that must not move stock twice. Also covered: an
 * invoice with NF-e, NFS-e, correction letter and cancellation, returns that create customer
 * credit, delivery status, promotion pricing, and the guards for stock, credit limit, expired lots
 * and discount ceiling. Small helpers create products with an optional opening stock entry, build
 * product items, save dated sales for a fixed customer and read stock balances. Dialogs are built
 * without being shown and are driven through private fields and methods.
 */
using System.Reflection;
using System.Windows.Forms;
using QuaviVex.App.Telas.Precos;
using QuaviVex.App.Ui;
using QuaviVex.App.Telas.Vendas;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.Tests;

/// <summary>Saídas: orçamento → pedido, pedido faturado, devolução com crédito, expedição, promoção e as travas
/// (estoque, crédito, lote vencido, desconto). Pelas telas novas ou pelo código que as telas chamam.</summary>
[Collection("Banco")]
public class VendasTests
{
    public VendasTests() => BancoTeste.Garantir();

    /// <summary>
    /// A random six-character code after "V" keeps repeated runs from clashing. A stock entry is
    /// made only for a positive balance.
    /// </summary>
    static int Produto(string nome, decimal saldo, decimal preco = 10m, string grupo = "")
    {
        int id = ProdutoRepositorio.Salvar(new Produto { Codigo = "V" + Guid.NewGuid().ToString("N")[..6], Nome = nome, Grupo = grupo, PrecoVenda = preco, Ncm = "61091000" });
        if (saldo > 0) MovimentacaoEstoqueRepositorio.Entrada(id, saldo, "teste vendas");
        return id;
    }

    /// <summary>
    /// The description is read back from the stored product, so an unknown id throws.
    /// </summary>
    static VendaItem Item(int produto, decimal qtd, decimal preco = 10m)
        => new() { TipoItem = "P", RefId = produto, Descricao = ProdutoRepositorio.Obter(produto)!.Nome, Quantidade = qtd, ValorUnitario = preco };

    /// <summary>
    /// The sale gets today's date and the fixed customer name, and no payments are passed.
    /// </summary>
    static int Venda(string tipo, params VendaItem[] itens)
        => VendaRepositorio.Salvar(new Venda { Tipo = tipo, Data = DateTime.Now.ToString("dd/MM/yyyy"), ClienteNome = "Cliente Vendas" }, itens);

    static decimal Saldo(int produto) => ProdutoRepositorio.Obter(produto)!.Saldo;

    static object? Chamar(object alvo, string metodo, params object[] args)
        => alvo.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(alvo, args);

    static T Campo<T>(object alvo, string nome)
        => (T)alvo.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(alvo)!;

    [Fact]
    public void Orcamento_DoisItens_SalvaEViraPedido()
    {
        // A quote does not reserve or move stock, so zero balances are enough.
        int a = Produto("Caneta", 0), b = Produto("Caderno", 0);
        int orc = Venda("ORCAMENTO", Item(a, 2, 3m), Item(b, 1, 12.5m));
        // 2 × 3 + 1 × 12.5 = 18.5.
        Assert.Equal(18.5m, VendaRepositorio.Obter(orc)!.ValorTotal);

        // Converter returns the new order's id. The order keeps the quote as OrigemId and the
        // items in the same order, and the quote becomes CONVERTIDO.
        int ped = VendaRepositorio.Converter(orc);
        var pedido = VendaRepositorio.Obter(ped)!;
        Assert.Equal(("PEDIDO", orc, 18.5m), (pedido.Tipo, pedido.OrigemId, pedido.ValorTotal));
        Assert.Equal(new[] { "Caneta", "Caderno" }, VendaRepositorio.Itens(ped).Select(i => i.Descricao));
        Assert.Equal("CONVERTIDO", VendaRepositorio.Obter(orc)!.Status);
    }

    [Fact]
    public void Pedido_FaturadoBaixaEstoque_ECancelarFaturamentoDevolve()
    {
        int a = Produto("Parafuso", 10), b = Produto("Porca", 10);
        int ped = Venda("PEDIDO", Item(a, 3), Item(b, 2));
        // O caminho do "Faturar" da tela com "Pedido movimenta estoque": trava, pagamentos do diálogo, efetiva.
        EstoqueTrava.GarantirVenda(ped);
        // The dialog receives the order total: 3 × 10 + 2 × 10 = 50.
        using (var dlg = new FaturarPedidoDialog(VendaRepositorio.Obter(ped)!.ValorTotal))
        {
            Campo<CaixaArredondada>(dlg, "_txtParc").Text = "2";
            // GerarParcelas has to run before Confirmar so that Pagamentos holds the two
            // installments, which together add up to 50.
            Chamar(dlg, "GerarParcelas"); Chamar(dlg, "Confirmar");
            Assert.Equal((2, 50m), (dlg.Pagamentos.Count, dlg.Pagamentos.Sum(x => x.Valor)));
            VendaRepositorio.SalvarPagamentos(ped, dlg.Pagamentos);
        }
        VendaRepositorio.EfetivarVenda(ped, true, true);

        // Effecting the sale takes the quantities from stock: 10 − 3 = 7 and 10 − 2 = 8.
        Assert.Equal((7m, 8m), (Saldo(a), Saldo(b)));
        Assert.Equal("FATURADO", VendaRepositorio.Obter(ped)!.Status);
        // Reversing the invoice brings both products back to 10.
        VendaRepositorio.EstornarFaturamento(ped);
        Assert.Equal((10m, 10m), (Saldo(a), Saldo(b)));
    }

    [Fact]
    public void PedidoEfetivado_ConvertidoEmMei_NaoBaixaEstoqueDeNovo()
    {
        // The current tax regime is kept so the finally block can restore it for the other tests.
        var emp = EmpresaRepositorio.Atual(); var regime = emp.RegimeTributario;
        emp.RegimeTributario = "MEI"; EmpresaRepositorio.Salvar(emp);
        try
        {
            int a = Produto("Prego MEI", 10);
            int ped = Venda("PEDIDO", Item(a, 3));
            VendaRepositorio.EfetivarVenda(ped, false);
            VendaRepositorio.Converter(ped);
            // The order is effected and then converted, but only one deduction may happen: 10 − 3
            // = 7.
            Assert.Equal(7m, Saldo(a));
        }
        finally { emp.RegimeTributario = regime; EmpresaRepositorio.Salvar(emp); }
    }

    [Fact]
    public void Faturamento_NfeAutorizadaComDanfe_NfseDosServicos_CceECancelamento()
    {
        FiscalTeste.Garantir();
        // Each product starts with 5 units.
        int a = Produto("Camiseta", 5, 25m), b = Produto("Boné", 5, 15m);
        int srv = ServicoRepositorio.Salvar(new Servico { Nome = "Bordado", CodTribNacional = "010701", PrecoVenda = 30m });
        int cli = ClienteRepositorio.Salvar(new Cliente { CpfCnpj = FiscalTeste.CpfCliente, RazaoSocial = "Cliente NF-e", Logradouro = "Rua B", Numero = "5",
            Bairro = "Centro", CodMunicipio = "3550308", Municipio = "São Paulo", Uf = "SP", Cep = "01002000" });
        // The total is 2 × 25 + 15 + 30 = 95, which matches the single cash payment.
        int fat = VendaRepositorio.Salvar(new Venda { Tipo = "FATURAMENTO", Data = DateTime.Now.ToString("dd/MM/yyyy"), ClienteId = cli, ClienteNome = "Cliente NF-e" },
            new[] { Item(a, 2, 25m), Item(b, 1, 15m), new VendaItem { TipoItem = "S", RefId = srv, Descricao = "Bordado", Quantidade = 1, ValorUnitario = 30m } },
            new[] { new VendaPagamento { Meio = "Dinheiro", Valor = 95m } });

        var nota = NotaFiscalService.EmitirDaVenda(fat);
        Assert.True(nota.Autorizada, $"cStat {nota.CStat}: {nota.Motivo}");
        // Each product's code must appear in the extracted DANFE text.
        var danfe = PdfTests.Texto(File.ReadAllBytes(DanfePdf.Gerar(nota, VendaRepositorio.Obter(fat)!)));
        Assert.All(new[] { a, b }, p => Assert.Contains(ProdutoRepositorio.Obter(p)!.Codigo, danfe));
        // After the NF-e is issued, stock is expected to have dropped to 5 − 2 = 3 and 5 − 1 = 4.
        Assert.Equal((3m, 4m), (Saldo(a), Saldo(b)));

        // Only the service line should produce an NFS-e, so exactly one must be issued. Erro is
        // used as the failure message.
        var nfse = NfseAutoEmissao.EmitirDosServicos(fat);
        Assert.True(nfse.Erro == null && nfse.Emitidas.Count == 1, nfse.Erro);

        var cce = NotaFiscalService.CartaCorrecao(nota.Id, "Corrige o complemento: fundos, casa 2");
        Assert.Equal(135, cce.CStat);
        // The correction letter's PDF must show the corrected text.
        Assert.Contains("fundos, casa 2", PdfTests.Texto(File.ReadAllBytes(CartaCorrecaoPdf.Gerar(nota, cce))));
        Assert.Equal(135, NotaFiscalService.CancelarNota(nota.Id, "Cliente desistiu da compra").CStat);
        Assert.Equal("CANCELADA", NotaFiscalRepositorio.Obter(nota.Id)!.Status);
    }

    [Fact]
    public void Devolucao_GeraCreditoDoCliente()
    {
        int a = Produto("Copo", 5), b = Produto("Prato", 5);
        // 2 × 4 + 1 × 6 = 14. After the sale is effected, stock is 3 and 4.
        int fat = Venda("FATURAMENTO", Item(a, 2, 4m), Item(b, 1, 6m));
        VendaRepositorio.EfetivarVenda(fat, true, true);
        // Adding the sale id makes the customer name unique, so credit from earlier runs is not
        // added in.
        var cliente = "Cliente Devolução " + fat;
        // One unit of each item is returned at its unit price. The credit is 4 + 6 = 10, and each
        // product's stock goes up by one.
        DevolucaoRepositorio.Registrar(new Devolucao { VendaOrigemId = fat, VendaNumero = 1, ClienteNome = cliente, Usuario = "admin", Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm") },
            VendaRepositorio.Itens(fat).Select(i => new DevolucaoItem { ProdutoId = i.RefId, Descricao = i.Descricao, Quantidade = 1, ValorUnitario = i.ValorUnitario, ValorTotal = i.ValorUnitario }));

        Assert.Equal(10m, DevolucaoRepositorio.CreditoDisponivel(cliente));
        Assert.Equal((4m, 5m), (Saldo(a), Saldo(b)));
        Assert.All(DevolucaoRepositorio.DevolvidoPorVenda(fat).Values, q => Assert.Equal(1m, q));
    }

    [Fact]
    public void Entrega_DoDialogo_ExpedicaoAvancaSituacao()
    {
        int cli = ClienteRepositorio.Salvar(new Cliente { RazaoSocial = "Cliente Entrega", Logradouro = "Rua das Flores", Numero = "12", Municipio = "Belém", Uf = "PA" });
        // The dialog writes its data into an empty Venda.
        var entrega = new Venda();
        using (var dlg = new EntregaDialog(cli, "Cliente Entrega", entrega))
        {
            Campo<CaixaArredondada>(dlg, "_txtTaxa").Text = "7,50";
            // "7,50" uses the comma decimal separator. The test expects the client's address, the
            // 7.5 fee and Pendente status on the sale.
            dlg.AplicarNaVenda(entrega);
        }
        Assert.Equal((true, "Rua das Flores", 7.5m, EntregaStatus.Pendente), (entrega.Entrega, entrega.EntregaLogradouro, entrega.TaxaEntrega, entrega.StatusEntrega));

        entrega.Tipo = "FATURAMENTO"; entrega.ClienteId = cli; entrega.ClienteNome = "Cliente Entrega";
        int id = VendaRepositorio.Salvar(entrega, new[] { Item(Produto("Mesa", 1), 1, 100m) });
        // The sale total includes the delivery fee: 100 + 7.5 = 107.5.
        Assert.Equal(107.5m, VendaRepositorio.Obter(id)!.ValorTotal);
        var v = VendaRepositorio.Entregas().Single(e => e.Id == id);
        // Proximo moves the status one step, from Pendente to Separado. The ! assumes there is a
        // next step.
        VendaRepositorio.AtualizarEntrega(id, EntregaStatus.Proximo(v.StatusEntrega)!, 0, "", "");
        Assert.Equal(EntregaStatus.Separado, VendaRepositorio.Obter(id)!.StatusEntrega);
    }

    [Fact]
    public void Promocao_DoDialogo_MudaOPrecoDoPrecoService()
    {
        int p = Produto("Suco", 0, 8m);
        using (var dlg = new PromocaoEditDialog(0))
        {
            Campo<CaixaArredondada>(dlg, "_txtNome").Text = "Suco 25% off";
            // Adds a promotion line for the product with a 25 percent ("PCT") discount.
            Chamar(dlg, "AddLinha", "PRODUTO", p, "Suco", "PCT", 25m);
            Chamar(dlg, "Salvar");
            // A successful Salvar leaves the dialog's result as OK.
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
        }
        // The promotion brings the price of 8 down to 8 × 0.75 = 6, and promo reports that a
        // promotion applied.
        Assert.Equal(6m, PrecoService.CriarContexto(DateTime.Today).Resolver(p, 0, 8m, "", out var promo, out _));
        Assert.True(promo);
    }

    [Fact]
    public void Regras_EstoqueCreditoLoteVencidoEDesconto()
    {
        // Estoque: sem "permitir vender com estoque zerado", vender além do saldo é recusado.
        var pdv = ConfiguracaoPdvRepositorio.Atual();
        // With negative stock off, a balance of 1 cannot cover an order for 2, so GarantirVenda
        // must throw EstoqueInsuficienteException.
        pdv.PermitirEstoqueNegativo = false; ConfiguracaoPdvRepositorio.Salvar(pdv);
        int a = Produto("Lâmpada", 1);
        Assert.Throws<EstoqueInsuficienteException>(() => EstoqueTrava.GarantirVenda(Venda("PEDIDO", Item(a, 2))));

        // Crédito: limite 100, já deve 80 a prazo → mais 30 a prazo é recusado.
        int cli = ClienteRepositorio.Salvar(new Cliente { RazaoSocial = "Cliente Limite " + a, LimiteCredito = 100m });
        // The open receivable is linked to the client by the same PessoaNome. Appending the id a
        // keeps that name unique.
        TituloRepositorio.Salvar(new Titulo { Tipo = "RECEBER", PessoaNome = "Cliente Limite " + a, Descricao = "venda", Valor = 80m, Vencimento = "01/01/2030", Emissao = "01/01/2025" });
        // 80 + 30 = 110 goes over the limit of 100 and is refused. 80 + 20 = 100 reaches the limit
        // exactly and is allowed.
        Assert.False(CreditoService.Verificar(cli, 30m).Pode);
        Assert.True(CreditoService.Verificar(cli, 20m).Pode);

        // Lote vencido: a validade do produto com saldo já passou.
        int p = ProdutoRepositorio.Salvar(new Produto { Codigo = "LV" + a, Nome = "Iogurte", ValidadePadrao = DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy") });
        // The entry gives the product a balance, so its past validity date counts as an expired
        // lot.
        MovimentacaoEstoqueRepositorio.Entrada(p, 3m, "teste");
        // Only the product whose validity has passed is returned. The product with no validity is
        // not.
        Assert.Equal(new[] { "Iogurte" }, LoteVencidoGuard.Vencidos(new[] { (p, 0, "Iogurte"), (a, 0, "Lâmpada") }, 0));

        // Desconto: usuário com teto de 5% não dá 10%.
        try
        {
            // The user has its own permissions and a 5% ceiling. A 10% discount is refused and
            // exactly 5% is allowed. The finally block reloads admin for the other tests.
            Permissoes.Carregar(new Usuario { Login = "vend", PermissoesProprias = true, DescontoMaximo = 5m });
            Assert.False(Permissoes.DescontoPermitido(10m));
            Assert.True(Permissoes.DescontoPermitido(5m));
        }
        finally { Permissoes.Carregar(UsuarioRepositorio.Autenticar("admin", "admin")!); }
    }
}
