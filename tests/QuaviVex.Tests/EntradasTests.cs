/*
 * Tests for the stock-entry flows: purchase order to entry note, re-saving a note in another
 * deposit, NF-e XML reading and item mapping, SPED output, quick purchase with payment, assembly,
 * inventory, transfers and MD-e. They call the repositories and services that the screens call, or
 * a screen's private helper through reflection. The helpers create products whose code and name
 * are the same text and whose cost is 2, optionally seeded with stock. Each test uses its own
 * product codes in the shared database. The assertions read results back through product balances,
 * deposit balances and the Titulos rows that a note creates.
 */
using System.Reflection;
using System.Xml.Linq;
using Dapper;
using QuaviVex.App.Telas.Compras;
using QuaviVex.App.Telas.Precos;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.Tests;

/// <summary>Entradas: pedido → nota, XML de NF-e, compra rápida, montagem, inventário, transferência e MD-e,
/// pelo código que as telas chamam.</summary>
[Collection("Banco")]
public class EntradasTests
{
    /// <summary>
    /// Prepares the shared database before each test. Unlike the other classes, no login happens
    /// here.
    /// </summary>
    public EntradasTests() => BancoTeste.Garantir();

    /// <summary>
    /// Saves a product with cost 2. When saldo is positive, it also records an entry movement at
    /// that cost, so the product starts with that balance. For example, Produto("X", 20m) starts at
    /// 20. Returns the id.
    /// </summary>
    static int Produto(string nome, decimal saldo = 0m, string barras = "", bool composicao = false)
    {
        int id = ProdutoRepositorio.Salvar(new Produto { Codigo = nome, Nome = nome, CodigoBarras = barras, Composicao = composicao, Custo = 2m });
        if (saldo > 0) MovimentacaoEstoqueRepositorio.Entrada(id, saldo, "teste entradas", 2m);
        return id;
    }

    /// <summary>
    /// Reads the product's total balance across all deposits.
    /// </summary>
    static decimal Saldo(int produtoId) => ProdutoRepositorio.Obter(produtoId)!.Saldo;

    /// <summary>
    /// Loads the bills a note created, found by OrigemTipo NOTA_ENTRADA and the note id. They are
    /// ordered by Id, so installments come back in the order they were created.
    /// </summary>
    static List<Titulo> Titulos(int notaId)
    {
        using var cn = Db.Abrir();
        return cn.Query<Titulo>("SELECT * FROM Titulos WHERE OrigemTipo='NOTA_ENTRADA' AND OrigemId=@notaId ORDER BY Id", new { notaId }).ToList();
    }

    /// <summary>
    /// Builds one purchase line with conversion 1, so Quantidade is the stock quantity. The code is
    /// "C" plus the id.
    /// </summary>
    static CompraItem Item(int produtoId, decimal qtd, decimal custo) =>
        new() { RefId = produtoId, Codigo = "C" + produtoId, Descricao = "Item " + produtoId, Unidade = "UN", Conversao = 1, Quantidade = qtd, ValorUnitario = custo };

    [Fact]
    public void PedidoDeCompra_ConvertidoEmNota_MovimentaEstoqueEGeraContasAPagar()
    {
        int a = Produto("ENT-PED-A"), b = Produto("ENT-PED-B");
        int forn = FornecedorRepositorio.Salvar(new Fornecedor { TipoPessoa = "J", CpfCnpj = "11444777000161", RazaoSocial = "Fornecedor Pedido" });
        // The order totals 5 × 10 + 2 × 25 = 100 and is split into two installments of 50.
        int pedido = CompraRepositorio.Salvar(new Compra { Tipo = TipoCompra.PedidoCompra, Emissao = "01/03/2025", FornecedorId = forn, FornecedorNome = "Fornecedor Pedido" },
            new[] { Item(a, 5, 10m), Item(b, 2, 25m) },
            new[] { new CompraParcela { Vencimento = "01/04/2025", Valor = 50m }, new CompraParcela { Vencimento = "01/05/2025", Valor = 50m } });
        Assert.Equal(0m, Saldo(a));   // pedido não mexe no estoque

        var editado = CompraRepositorio.Obter(pedido);
        editado.Numero = 0;   // a tela (CompraEditView.MontarCompra) não reenvia o número: salvar de novo o mantém
        CompraRepositorio.Salvar(editado, CompraRepositorio.Itens(pedido), CompraRepositorio.Parcelas(pedido));
        Assert.True(CompraRepositorio.Obter(pedido).Numero > 0);

        // Converter returns the id of the new entry note. Stock and bills move only at this step.
        int nota = CompraRepositorio.Converter(pedido);

        Assert.Equal(("NOTA_ENTRADA", "CONVERTIDO"), (CompraRepositorio.Obter(nota).Tipo, CompraRepositorio.Obter(pedido).Status));
        // Conversion brings in the ordered quantities, 5 and 2, from the zero start.
        Assert.Equal((5m, 2m), (Saldo(a), Saldo(b)));
        // The order's two installments become the note's bills, in their original order.
        Assert.Equal(new[] { 50m, 50m }, Titulos(nota).Select(t => t.Valor));
    }

    [Fact]
    public void NotaEntrada_ResalvadaEmOutroDeposito_EstornaDoDepositoAntigo()
    {
        int p = Produto("ENT-DEP-TROCA");
        int depA = DepositoRepositorio.PadraoId(), depB = DepositoRepositorio.Salvar(new Deposito { Nome = "Depósito B Entrada" });
        int nota = CompraRepositorio.Salvar(new Compra { Tipo = TipoCompra.NotaEntrada, Emissao = "05/03/2025", FornecedorNome = "Forn Dep", DepositoId = depA },
            new[] { Item(p, 5, 2m) }, Array.Empty<CompraParcela>());
        // Re-saving the same note with only the deposit changed must move the 5 units: the old
        // deposit goes back to 0 and the new one holds 5.
        var c = CompraRepositorio.Obter(nota); c.DepositoId = depB;
        CompraRepositorio.Salvar(c, CompraRepositorio.Itens(nota), CompraRepositorio.Parcelas(nota));
        Assert.Equal((0m, 5m), (DepositoRepositorio.Saldo(p, 0, depA), DepositoRepositorio.Saldo(p, 0, depB)));
    }

    [Fact]
    public void Compra_FcpNaoEntraNoTotal()
    {
        var c = new Compra { ValorFcp = 2m, ValorFcpSt = 1m };   // no vNF da NF-e só o FCP-ST soma
        // With items of 100, only ValorFcpSt is added, so 100 + 1 = 101. ValorFcp of 2 stays out.
        c.Recalcular(new[] { new CompraItem { ValorTotal = 100m } });
        Assert.Equal(101m, c.ValorTotal);
    }

    [Fact]
    public void XmlDeNfeLeiauteAntigo_EmissaoSoComData_FicaNoMesmoDia()
    {
        XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
        // An old-layout NF-e carries dEmi as a date without a time. Ler must return that same day
        // as dd/MM/yyyy, with no shift from a time zone.
        var xml = new XDocument(new XElement(ns + "NFe", new XElement(ns + "infNFe", new XAttribute("Id", "NFe35130522333444000181550010000001231000001234"),
            new XElement(ns + "ide", new XElement(ns + "nNF", "123"), new XElement(ns + "dEmi", "2013-05-10")))));
        Assert.Equal("10/05/2013", ImportadorNfe.Ler(xml).Emissao);
    }

    [Fact]
    public void SpedFiscal_EntradaSemXml_LevaOIcmsDaCompraAoC100EAoC190()
    {
        var hoje = DateTime.Today.ToString("dd/MM/yyyy");
        // A note without XML that carries BaseIcms 100 and ValorIcms 18 on the header. Its two
        // items of 60 and 40 add up to that base.
        CompraRepositorio.Salvar(new Compra { Tipo = TipoCompra.NotaEntrada, NumeroNota = "88001", Emissao = hoje, DataEntrada = hoje, FornecedorNome = "Fornecedor Sped", BaseIcms = 100m, ValorIcms = 18m },
            new[] { Item(Produto("ENT-SPED-A"), 1, 60m), Item(Produto("ENT-SPED-B"), 1, 40m) }, Array.Empty<CompraParcela>());
        // Line endings are normalized before splitting. After splitting on '|', index 1 is the
        // register name, because the leading pipe leaves an empty element first.
        var linhas = SpedFiscalService.Gerar(DateTime.Today.Year, DateTime.Today.Month).Texto.Replace("\r\n", "\n").Split('\n').ToList();
        // Finds this note's C100 line by the note number at split index 8.
        int i = linhas.FindIndex(x => x.StartsWith("|C100|") && x.Split('|')[8] == "88001");
        // Takes the C lines that follow, up to the next C100, and requires exactly one C190 among
        // them.
        var c190 = linhas.Skip(i + 1).TakeWhile(x => !x.StartsWith("|C100|") && x.StartsWith("|C")).Single(x => x.StartsWith("|C190|"));
        // The header ICMS of 18 must show as "18,00" in both registers.
        Assert.Equal(("18,00", "18,00"), (linhas[i].Split('|')[22], c190.Split('|')[7]));
    }

    [Fact]
    public void XmlDeNfe_ImportadoNaNota_MapeiaItensPeloVinculoEPeloCodigoDeBarras()
    {
        int mapeado = Produto("ENT-XML-MAP"), porBarras = Produto("ENT-XML-EAN", barras: "7895550001231");
        // The supplier link is stored with a formatted CNPJ, while the XML carries digits only.
        // The link must still resolve below.
        FornecedorProdutoMapaRepositorio.Salvar("22.333.444/0001-81", "F-100", "", mapeado, "Parafuso do fornecedor");
        XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
        // Builds one NF-e det element. vProd is q × v, for example 10 × 0.5 = 5.
        XElement Det(int n, string cod, string ean, string desc, decimal q, decimal v) => new(ns + "det", new XAttribute("nItem", n),
            new XElement(ns + "prod", new XElement(ns + "cProd", cod), new XElement(ns + "cEAN", ean), new XElement(ns + "xProd", desc),
                new XElement(ns + "CFOP", "5102"), new XElement(ns + "uCom", "UN"), new XElement(ns + "qCom", q), new XElement(ns + "vUnCom", v),
                new XElement(ns + "vProd", q * v)));
        var xml = new XDocument(new XElement(ns + "nfeProc", new XElement(ns + "NFe", new XElement(ns + "infNFe",
            new XAttribute("Id", "NFe35250322333444000181550010000001231000001234"),
            new XElement(ns + "ide", new XElement(ns + "nNF", "123"), new XElement(ns + "serie", "1"), new XElement(ns + "mod", "55")),
            new XElement(ns + "emit", new XElement(ns + "CNPJ", "22333444000181"), new XElement(ns + "xNome", "Distribuidora XML")),
            Det(1, "F-100", "SEM GTIN", "Parafuso do fornecedor", 10, 0.5m), Det(2, "F-200", "7895550001231", "Porca", 4, 1.25m)))));

        // Parsing the serialized text reads the XML the way it would be read from a file.
        var nfe = ImportadorNfe.Ler(XDocument.Parse(xml.ToString()));
        // a mesma resolução da tela (CompraEditView.PreencherComNfe): vínculo salvo, depois a referência no cadastro
        var ids = nfe.Itens.Select(it => FornecedorProdutoMapaRepositorio.Resolver(nfe.Emitente.CpfCnpj, it.Codigo, it.CodigoBarras)
            ?? ProdutoRepositorio.ObterPorReferencia(it.CodigoBarras, it.Codigo, it.Descricao)?.Id).ToList();

        // ChaveAcesso is the infNFe Id without the "NFe" prefix.
        Assert.Equal(("123", "35250322333444000181550010000001231000001234"), (nfe.Numero, nfe.ChaveAcesso));
        Assert.Equal(new int?[] { mapeado, porBarras }, ids);
        int nota = CompraRepositorio.Salvar(new Compra { Tipo = TipoCompra.NotaEntrada, Emissao = "02/03/2025", FornecedorNome = nfe.Emitente.RazaoSocial },
            nfe.Itens.Select((it, i) => Item(ids[i]!.Value, it.Quantidade, it.ValorUnitario)), new[] { new CompraParcela { Vencimento = "02/04/2025", Valor = 10m } });
        // The entry note brings in 10 units of the linked product and 4 units of the
        // barcode-matched one.
        Assert.Equal((10m, 4m), (Saldo(mapeado), Saldo(porBarras)));
        Assert.Single(Titulos(nota));
    }

    [Fact]
    public void CompraRapida_RegistraEstoqueTituloEPagamentoNoBanco()
    {
        int p = Produto("ENT-RAPIDA");
        // The account starts at 1000, so the payment shows up as a drop in its balance.
        int conta = ContaBancariaRepositorio.Salvar(new ContaBancaria { Nome = "Banco Compras", SaldoInicial = 1000m });

        // Registers 3 units at 12.5, which is 37.5, paid by PIX from the account in one call.
        var r = CompraRapidaRepositorio.RegistrarEPagar(0, "", p, "ENT-RAPIDA", "ENT-RAPIDA", "UN", 3m, 12.5m,
            DepositoRepositorio.PadraoId(), DateTime.Today.ToString("dd/MM/yyyy"), "PIX", conta, "");

        Assert.Equal(3m, Saldo(p));
        var t = Assert.Single(Titulos(r.CompraId));
        // The single bill is already PAGO in full, and the account drops to 1000 − 37.5 = 962.5.
        Assert.Equal(("PAGO", 37.5m, 37.5m), (t.Status, t.Valor, t.ValorPago));
        Assert.Equal(962.5m, ContaBancariaRepositorio.SaldoAtual(conta));
        // A zero quantity is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CompraRapidaRepositorio.RegistrarEPagar(0, "", p, "", "", "UN", 0m, 1m, 0, "01/01/2025", "PIX", conta, ""));
    }

    [Fact]
    public void Montagem_ConsomeComponentesEntraOProduto_EDesmontarRecusadaSeJaVendido()
    {
        int tecido = Produto("ENT-MON-TECIDO", 20m), linha = Produto("ENT-MON-LINHA", 10m), kit = Produto("ENT-MON-KIT", composicao: true);
        var m = new Montagem { Emissao = "03/03/2025", ProdutoId = kit, ProdutoNome = "ENT-MON-KIT", Quantidade = 2, CustoMontagem = 1m };
        // Per kit, a component needs qtdUn units. The totals assume the assembly's quantity of 2
        // and the component cost of 2, so CustoTotal is qtdUn × 2 × 2.
        MontagemItem Comp(int id, decimal qtdUn) => new() { ProdutoId = id, Descricao = "c" + id, QuantidadeUn = qtdUn, QuantidadeTotal = qtdUn * 2, CustoUn = 2m, CustoTotal = qtdUn * 4 };
        int id = MontagemRepositorio.Salvar(m, new[] { Comp(tecido, 3), Comp(linha, 1) });

        // Assembling 2 kits uses 6 of the first component (20 → 14) and 2 of the second (10 → 8),
        // and adds 2 kits.
        Assert.Equal((14m, 8m, 2m), (Saldo(tecido), Saldo(linha), Saldo(kit)));
        MontagemRepositorio.ProduzirMais(id, 1m);                       // "Produzir mais"
        // Producing 1 more uses 3 and 1 again and raises the kits to 3.
        Assert.Equal((11m, 7m, 3m), (Saldo(tecido), Saldo(linha), Saldo(kit)));

        // Once a kit is sold, fewer kits are in stock than this assembly produced. Taking it apart
        // is then refused, both by PodeDesmontar and by Excluir.
        MovimentacaoEstoqueRepositorio.Saida(kit, 1m, "venda");
        Assert.False(MontagemRepositorio.PodeDesmontar(id).Ok);
        Assert.Throws<InvalidOperationException>(() => MontagemRepositorio.Excluir(id));
        MovimentacaoEstoqueRepositorio.Entrada(kit, 1m, "devolução");
        // With the kit returned, Excluir reverses every movement, so all balances go back to their
        // starting values.
        MontagemRepositorio.Excluir(id);                                 // desmontar devolve os componentes
        Assert.Equal((20m, 10m, 0m), (Saldo(tecido), Saldo(linha), Saldo(kit)));
    }

    [Fact]
    public void Inventario_Finalizado_AjustaOsSaldosContados()
    {
        int a = Produto("ENT-INV-A", 10m, "7890000000111"), b = Produto("ENT-INV-B", 5m);
        var inv = new Inventario { Data = "04/03/2025", Descricao = "Balanço", DepositoId = DepositoRepositorio.PadraoId() };
        int id = InventarioRepositorio.Salvar(inv, new[]
        {
            new InventarioItem { ProdutoId = a, SaldoSistema = 10m, SaldoContado = 7m, Contado = true },
            new InventarioItem { ProdutoId = b, SaldoSistema = 5m, SaldoContado = 8m, Contado = true },
        });

        // The item read back shows the barcode from the product record. A reopened draft uses that
        // code to find the item.
        Assert.Equal("7890000000111", InventarioRepositorio.Itens(id)[0].CodigoBarras);   // o rascunho reaberto acha pelo código de barras
        // Finalizar returns the number of items it adjusted, here both items. Their balances are
        // set to the counted 7 and 8.
        Assert.Equal(2, InventarioRepositorio.Finalizar(id));
        Assert.Equal((7m, 8m), (Saldo(a), Saldo(b)));
        Assert.True(InventarioRepositorio.Obter(id)!.Finalizado);
    }

    [Fact]
    public void Inventario_SaldoComMilharNaGrade_LidoInteiro()
    {
        // a grade mostra os saldos em N2 ("1.234,50"); é desse texto que sai o SaldoSistema/SaldoContado gravado
        var dec = typeof(InventariosView).GetMethod("Dec", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The private parser reads pt-BR text, with "." as the thousands separator and "," as the
        // decimal mark, so "1.234,50" becomes 1234.5.
        Assert.Equal(1234.5m, (decimal)dec.Invoke(null, new object[] { "1.234,50" })!);
    }

    [Fact]
    public void Transferencia_MoveEntreDepositos_EMaisQueOSaldoERecusada()
    {
        int p = Produto("ENT-TRANSF", 10m);
        int origem = DepositoRepositorio.PadraoId(), destino = DepositoRepositorio.Salvar(new Deposito { Nome = "Loja 2 (teste)" });

        // Moves 4 of the 10 units. The product's total stays 10 while the deposits split it 6 and
        // 4.
        DepositoRepositorio.Transferir(p, 0, origem, destino, 4m, "teste", "admin");

        Assert.Equal((6m, 4m, 10m), (DepositoRepositorio.Saldo(p, 0, origem), DepositoRepositorio.Saldo(p, 0, destino), Saldo(p)));
        // Moving 5 back out of a deposit that holds 4 is refused, and the balance there stays
        // unchanged.
        Assert.Throws<InvalidOperationException>(() => DepositoRepositorio.Transferir(p, 0, destino, origem, 5m, "teste", "admin"));
        Assert.Equal(4m, DepositoRepositorio.Saldo(p, 0, destino));
    }

    [Fact]
    public void Mde_ConsultaManifestaEImportaNaNotaDeEntrada()
    {
        // Prepares the certificates and companies the fiscal tests need. This test issues a real
        // note from the supplier's side.
        FiscalTeste.Garantir();
        var fornecedor = new Empresa
        {
            Cnpj = FiscalTeste.CnpjFornecedor, RazaoSocial = "FORNECEDOR TESTE SA", InscricaoEstadual = "999888777666",
            RegimeTributario = "Simples Nacional", Logradouro = "Av C", Numero = "1", Bairro = "Centro",
            CodMunicipio = "3304557", Municipio = "Rio de Janeiro", Cep = "20000000", Uf = "RJ",
        };
        var cfg = new ConfiguracaoEmpresa { Uf = Unimake.Business.DFe.Servicos.UFBrasil.RJ, CertificadoArquivo = FiscalTeste.PfxFornecedor, CertificadoSenha = FiscalTeste.Senha };
        // The supplier issues an NF-e to the test company. Its products total 2 × 30 + 50 × 0.2 =
        // 70.
        var nfe = new NfeEmissaoService(fornecedor, cfg).Emitir(new NfeEmissao
        {
            Numero = 901, Serie = 1, NaturezaOperacao = "VENDA", ConsumidorFinal = false, IndicadorIeDestinatario = 1,
            Destinatario = new Cliente
            {
                TipoPessoa = "J", CpfCnpj = FiscalTeste.CnpjEmpresa, RazaoSocial = "EMPRESA TESTE LTDA", InscricaoEstadual = "111222333444",
                Logradouro = "Rua A", Numero = "10", Bairro = "Centro", CodMunicipio = "3550308", Municipio = "São Paulo", Uf = "SP",
            },
            Itens =
            {
                new NfeItem { Codigo = "M1", Descricao = "Linho", Ncm = "53091100", Cfop = "6102", Quantidade = 2, ValorUnitario = 30m, Csosn = "102" },
                new NfeItem { Codigo = "M2", Descricao = "Botão", Ncm = "96062100", Cfop = "6102", Quantidade = 50, ValorUnitario = 0.2m, Csosn = "102" },
            },
        });
        Assert.True(nfe.Autorizado, nfe.Motivo);

        // The distribution query must succeed so the note is stored for manifestation.
        Assert.True(new MdeDistribuicaoService().Consultar().Ok);
        Assert.True(MdeView.Manifestar(nfe.Chave, TipoManifestacao.Ciencia).Sucesso);
        // NaoRealizada with an empty justification is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => MdeView.Manifestar(nfe.Chave, TipoManifestacao.NaoRealizada, ""));

        var doc = MDeRepositorio.Obter(nfe.Chave)!;
        // The stored document reflects the "Ciência" manifestation and the note's value of 70.
        Assert.Equal(("Ciência da Operação", 70m), (doc.StatusManifesto, doc.Valor));
        var importada = ImportadorNfe.Ler(XDocument.Parse(doc.Xml));   // o que CompraEditView.ImportarDeXml lê
        Assert.Equal(new[] { ("M1", 2m), ("M2", 50m) }, importada.Itens.Select(i => (i.Codigo, i.Quantidade)));
        Assert.Equal(FiscalTeste.CnpjFornecedor, importada.Emitente.CpfCnpj);
    }
}
