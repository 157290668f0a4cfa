/*
 * Tests the registration screens and the repositories behind them against the shared test
 * database. The constructor logs in as admin before every test, and screens are driven through
 * their private fields and methods by reflection, including one static method. Each test creates
 * records with its own names and deletes many of them again, and where it changes a shared
 * default, such as the default deposit, it puts it back.
 */
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using CnpjStandIn;
using QuaviVex.App.Inicio;
using QuaviVex.App.Telas.Cadastros;
using QuaviVex.App.Telas.Clientes;
using QuaviVex.App.Telas.Produtos;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;
using QuaviVex.Core.Utils;

namespace QuaviVex.Tests;

/// <summary>Cadastros: cada menu pelo caminho de gravação da tela (ou pelo repositório que ela chama) e as regras que conferem.</summary>
[Collection("Banco")]
public class CadastrosTests
{
    /// <summary>
    /// Static is included here because RedimensionarParaJpeg, called below, is static; Chamar
    /// passes no arguments.
    /// </summary>
    const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A failed login makes the constructor throw, so every test in the class fails.
    /// </summary>
    public CadastrosTests() { BancoTeste.Garantir(); Assert.Null(LoginForm.Autenticar("admin", "admin")); }

    static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, F)!.GetValue(o)!;
    static void Chamar(object o, string metodo) => o.GetType().GetMethod(metodo, F)!.Invoke(o, null);
    static int Produto(string nome, decimal preco = 10m, bool lote = false) =>
        ProdutoRepositorio.Salvar(new Produto { Nome = nome, PrecoVenda = preco, UnidadeSaida = "UN", ControlaLote = lote });

    [Fact]
    public void Clientes_NovoCpfECnpjPelaTela_BuscaPaginaEnderecosEExclusao()
    {
        using var lista = new ClientesView();   // container: lista ⇄ edição
        int salvos = 0;
        // One person and one company; the flag selects the matching radio button before the
        // document is typed.
        foreach (var (doc, nome, pj) in new[] { ("529.982.247-25", "CADCLI MARIA", false), ("11.222.333/0001-81", "CADCLI EMPRESA", true) })
        {
            // A null argument opens the screen for a new client; Salvo is counted to prove that
            // each Guardar call saved.
            using var tela = new ClienteEditView(null);
            tela.Salvo += () => salvos++;
            Campo<RadioButton>(tela, pj ? "_rbJ" : "_rbF").Checked = true;
            Campo<CaixaArredondada>(tela, "_txtDoc").Text = doc;
            Campo<CaixaArredondada>(tela, "_txtNome").Text = nome;
            Campo<CaixaArredondada>(tela, "_edLogr").Text = "Rua da Entrega, 10";   // endereço extra deixado no formulário
            Chamar(tela, "Guardar");
        }
        Assert.Equal(2, salvos);
        // With page size 1, Total still counts both matches and page 2 holds the second one.
        var achados = ClienteRepositorio.Buscar("CADCLI", "Nome", 1, 1);
        Assert.Equal(2, achados.Total);
        Assert.Single(ClienteRepositorio.Buscar("CADCLI", "Nome", 2, 1).Itens);
        // Searching the document by its bare digits finds the client typed with the mask, and the
        // street left in the form became its only address.
        var pj1 = ClienteRepositorio.Buscar("11222333000181", "Documento", 1, 10).Itens.Single();
        Assert.Equal(("J", "Rua da Entrega, 10"), (pj1.TipoPessoa, ClienteRepositorio.Enderecos(pj1.Id).Single().Logradouro));

        pj1.Fantasia = "EMPRESA EDITADA"; ClienteRepositorio.Salvar(pj1);
        Assert.Equal("EMPRESA EDITADA", ClienteRepositorio.Obter(pj1.Id)!.Fantasia);
        ClienteRepositorio.Excluir(pj1.Id);   // o código não recusa cliente em uso: apaga o cadastro e os endereços
        Assert.Null(ClienteRepositorio.Obter(pj1.Id));
        Assert.Empty(ClienteRepositorio.Enderecos(pj1.Id));
    }

    [Fact]
    public void Clientes_DocumentosFormatadosEValidados()
    {
        // The mask is chosen by length: 11 digits as CPF, 14 as CNPJ.
        Assert.Equal("529.982.247-25", Formatadores.CpfCnpj("52998224725"));
        Assert.Equal("11.222.333/0001-81", Formatadores.CpfCnpj("11222333000181"));
        Assert.Equal("11222333000181", Formatadores.LimparDocumento("11.222.333/0001-81"));
        Assert.True(Formatadores.CnpjValido("11.222.333/0001-81"));
        // Changing the last check digit from 1 to 2 makes the CNPJ invalid, and a run of one
        // repeated digit is refused too.
        Assert.False(Formatadores.CnpjValido("11.222.333/0001-82"));
        Assert.False(Formatadores.CnpjValido("11111111111111"));
        Assert.True(Formatadores.EhCpf("529.982.247-25") && Formatadores.EhCnpj("11222333000181"));
    }

    [Fact]
    public void Clientes_Painel_RecebeEEstornaTitulo()
    {
        // The receivable is tied to the client only through PessoaNome, which ReceberDoCliente
        // matches against the client's name.
        int id = ClienteRepositorio.Salvar(new Cliente { RazaoSocial = "CLI PAINEL", CpfCnpj = "52998224725" });
        int t = TituloRepositorio.Salvar(new Titulo { Tipo = "RECEBER", Descricao = "Venda fiado", PessoaNome = "CLI PAINEL", Valor = 100m, Vencimento = "10/01/2030" });
        Assert.Single(TituloRepositorio.ReceberDoCliente(ClienteRepositorio.Obter(id)!.Nome));
        // A full payment of 100 brings the balance to 0; the reversal restores it to 100.
        TituloRepositorio.Baixar(t, 100m, 0, 0, "05/01/2030", "PIX");
        Assert.Equal(0m, TituloRepositorio.Obter(t)!.Saldo);
        TituloRepositorio.EstornarBaixa(t);
        Assert.Equal(100m, TituloRepositorio.Obter(t)!.Saldo);
        Assert.Empty(VendaRepositorio.DoCliente(id));
    }

    [Fact]
    public void ConsultaCnpj_PeloSubstituto_PreencheOuRecusa()
    {
        var dados = Path.GetTempFileName();
        // One record per line with pipe-separated fields and the CNPJ as bare digits; the masked
        // CNPJ looked up below must still find it.
        File.WriteAllText(dados, "45612378000184|TESTE BEBIDAS LTDA|NORTE|AV BRASIL|50||CENTRO|BELEM|PA|66000000|91988887777|a@b.com|ATIVA\n");
        // Fixed port, unlike the NCM test; the variable is cleared in finally so later lookups do
        // not reach this server.
        using var servidor = new ServidorCnpj("http://127.0.0.1:7684", dados);
        servidor.Iniciar();
        Environment.SetEnvironmentVariable("QUAVIVEX_CNPJ_URL", servidor.Url);
        try
        {
            var d = ConsultaCnpj.BuscarAsync("45.612.378/0001-84").GetAwaiter().GetResult();
            Assert.Equal(("TESTE BEBIDAS LTDA", "BELEM", "PA", "91988887777"), (d.RazaoSocial, d.Municipio, d.Uf, d.Telefone));
            // GetResult rethrows the original exception rather than an AggregateException, so the
            // not-found case is checked by type and message.
            var erro = Assert.Throws<InvalidOperationException>(() => ConsultaCnpj.BuscarAsync("12345678000195").GetAwaiter().GetResult());
            Assert.Equal("CNPJ não encontrado na base pública.", erro.Message);
        }
        finally { Environment.SetEnvironmentVariable("QUAVIVEX_CNPJ_URL", null); }
    }

    [Fact]
    public void Fornecedores_SalvaEditaFotoPainelEExclui()
    {
        // Building the screen must not throw; the rest of the test works through the repositories.
        using var tela = new QuaviVex.App.Telas.Fornecedores.FornecedoresView();
        int id = FornecedorRepositorio.Salvar(new Fornecedor { CpfCnpj = "45612378000184", RazaoSocial = "FORN TESTE" });
        var f = FornecedorRepositorio.Obter(id)!; f.Telefone = "91 3222-1111"; FornecedorRepositorio.Salvar(f);
        // The photo is stored as text keyed by entity name and id and must come back unchanged.
        FotoCadastroRepositorio.Salvar("Fornecedor", id, "iVBORw0KGgo=");
        Assert.Equal("iVBORw0KGgo=", FotoCadastroRepositorio.Obter("Fornecedor", id));
        Assert.Equal("91 3222-1111", FornecedorRepositorio.Buscar("FORN TESTE", "Nome", 1, 10).Itens.Single().Telefone);
        Assert.Empty(PainelRepositorio.PagarDoFornecedor(f));
        FornecedorRepositorio.Excluir(id);
        Assert.Null(FornecedorRepositorio.Obter(id));
    }

    [Fact]
    public void Transportadoras_Veiculos_Vendedores_Colaboradores()
    {
        int tr = TransportadoraRepositorio.Salvar(new Transportadora { RazaoSocial = "TRANSP TESTE", CpfCnpj = "98765432000198" });
        // The vehicles are compared after sorting, so the test does not depend on the order
        // Veiculos returns.
        TransportadoraRepositorio.SalvarVeiculos(tr, new[] { new TransportadoraVeiculo { Placa = "ABC1D23", Uf = "PA" }, new TransportadoraVeiculo { Placa = "XYZ9K88", Uf = "AM" } });
        Assert.Equal(new[] { "ABC1D23", "XYZ9K88" }, TransportadoraRepositorio.Veiculos(tr).Select(v => v.Placa).OrderBy(p => p));
        // Deleting the carrier also removes its vehicles.
        TransportadoraRepositorio.Excluir(tr);
        Assert.Empty(TransportadoraRepositorio.Veiculos(tr));

        int v = VeiculoRepositorio.Salvar(new Veiculo { Placa = "QWE1R23", Uf = "PA", Tara = 3000 });
        int m = MotoristaRepositorio.Salvar(new Motorista { Nome = "CONDUTOR TESTE", Cpf = "52998224725" });
        Assert.Contains(VeiculoRepositorio.Listar(), x => x.Id == v && x.Tara == 3000);
        Assert.Contains(MotoristaRepositorio.Listar(), x => x.Id == m);
        VeiculoRepositorio.Excluir(v); MotoristaRepositorio.Excluir(m);
        Assert.Null(VeiculoRepositorio.Obter(v));

        int vd = VendedorRepositorio.Salvar(new Vendedor { Nome = "VEND TESTE", Comissao = 3m });
        Assert.Equal(3m, VendedorRepositorio.Buscar("VEND TESTE", "Nome", 1, 10).Itens.Single().Comissao);
        Assert.Empty(PainelRepositorio.VendasDoVendedor(vd));
        VendedorRepositorio.Excluir(vd);

        int c = ColaboradorRepositorio.Salvar(new Colaborador { Nome = "COLAB TESTE", RemuneracaoFixa = true, ValorFixo = 1500m, RemuneracaoProducao = true, ValorProducaoPadrao = 2m });
        // The summary joins the fixed pay, written in Brazilian currency format with its period,
        // and the production value.
        Assert.Equal("Fixo R$ 1.500,00 (Mensal) + Produção R$ 2,00", ColaboradorRepositorio.Obter(c)!.ResumoRemuneracao);
        ColaboradorRepositorio.Excluir(c);
        Assert.Null(ColaboradorRepositorio.Obter(c));
    }

    [Fact]
    public void Produtos_ClonaPelaTela_CodigoDeBarrasUnicoFotoECaracteristicas()
    {
        int id = Produto("PROD ORIGINAL", 12.5m);
        var p = ProdutoRepositorio.Obter(id)!;
        // The code built from the product id passes both Valido and Interno, and another id gives
        // another code.
        p.CodigoBarras = CodigoBarras.GerarInterno(id); ProdutoRepositorio.Salvar(p);
        Assert.True(CodigoBarras.Valido(p.CodigoBarras) && CodigoBarras.Interno(p.CodigoBarras));
        Assert.Equal(id, ProdutoRepositorio.ObterPorReferencia(p.CodigoBarras)!.Id);   // o "Gerar" da tela pula os já usados
        Assert.NotEqual(p.CodigoBarras, CodigoBarras.GerarInterno(id + 1));

        var foto = Path.GetTempFileName() + ".png";
        using (var bmp = new Bitmap(900, 300)) bmp.Save(foto, System.Drawing.Imaging.ImageFormat.Png);
        // The static method is invoked with a null target and returns the JPEG bytes that are
        // stored as the product photo.
        var jpeg = (byte[])typeof(ProdutoEditView).GetMethod("RedimensionarParaJpeg", F)!.Invoke(null, new object[] { foto, 640, 82L })!;   // SkiaSharp
        ProdutoFotoRepositorio.Salvar(id, jpeg);
        // The 900×300 image scaled to width 640 keeps its proportion: 300 × 640 / 900 = 213.3,
        // stored as 213.
        using (var img = Image.FromStream(new MemoryStream(ProdutoFotoRepositorio.Obter(id)!))) Assert.Equal((640, 213), (img.Width, img.Height));
        ProdutoCaracteristicaRepositorio.Salvar(id, new[] { new ProdutoCaracteristica { Caracteristica = "Cor", Valor = "Azul" } });
        Assert.Contains(id, ProdutoCaracteristicaRepositorio.IdsComValor("Cor", "Azul"));

        using var tela = new ProdutoEditView(id);
        // ClonarAtual turns the form into a new, unsaved record: id 0, the name with the copy
        // suffix and an empty barcode field.
        Chamar(tela, "ClonarAtual");
        Assert.Equal((0, "PROD ORIGINAL (cópia)", ""), (Campo<int>(tela, "_id"), Campo<CaixaArredondada>(tela, "_txtNome").Text, Campo<CaixaArredondada>(tela, "_txtBarras").Text));
        // The clone is saved through the repository with the name the form proposed, so the search
        // below finds both products.
        int copia = Produto(Campo<CaixaArredondada>(tela, "_txtNome").Text);
        Assert.Equal(2, ProdutoRepositorio.Buscar("PROD ORIGINAL", "Todos", 1, 10).Itens.Count);
        ProdutoRepositorio.Excluir(copia);
        Assert.Null(ProdutoRepositorio.Obter(copia));
    }

    [Fact]
    public void Produtos_EntradaGuardaOCustoComOsCentavos()
    {
        int id = Produto("PROD CUSTO");
        // A cost of 123456.78 must be read back with its cents.
        MovimentacaoEstoqueRepositorio.Entrada(id, 1m, "teste custo", 123456.78m);
        Assert.Equal(123456.78m, MovimentacaoEstoqueRepositorio.Historico(id).First().CustoUnitario);
    }

    [Fact]
    public void Produtos_MovimentacaoKardexGradeELotes()
    {
        int id = Produto("PROD ESTOQUE", lote: true);
        // Movimentar returns the new balance: an entry of 10 gives 10, an exit of 3 gives 7, and A
        // sets the balance to the counted 8 instead of adding.
        Assert.Equal(10m, MovimentacaoEstoqueDialog.Movimentar(id, 0, "E", 10m, 4m, ""));
        Assert.Equal(7m, MovimentacaoEstoqueDialog.Movimentar(id, 0, "S", 3m, 0, "Avaria"));
        Assert.Equal(8m, MovimentacaoEstoqueDialog.Movimentar(id, 0, "A", 8m, 0, "Contagem"));
        // The page lists the newest movement first.
        Assert.Equal(new[] { "A", "S", "E" }, MovimentacaoEstoqueRepositorio.Pagina(id, 1, 10).Select(m => m.Tipo));
        // A zero quantity is refused.
        Assert.Throws<InvalidOperationException>(() => MovimentacaoEstoqueDialog.Movimentar(id, 0, "E", 0m, 0, ""));

        int lote = ProdutoLotesDialog.Gravar(id, 0, "L-01", "01/01/2025", "31/12/2099", 5m);
        // Of the 8 units in stock, 5 now belong to lot L-01 and 3 remain without a lot.
        Assert.Equal((5m, 3m), (LoteRepositorio.SaldoTotal(lote), LoteRepositorio.SaldoSemLote(id, 0, 0)));
        // Passing the lot's id updates that lot; here only the expiry date is checked.
        ProdutoLotesDialog.Gravar(id, lote, "", "", "30/06/2099", 0);
        Assert.Equal("30/06/2099", LoteRepositorio.Obter(lote)!.Validade);
        // A new lot needs a number, and an expiry date with dashes instead of dd/MM/yyyy is
        // refused.
        Assert.Throws<InvalidOperationException>(() => ProdutoLotesDialog.Gravar(id, 0, "", "", "", 1m));
        Assert.Throws<InvalidOperationException>(() => ProdutoLotesDialog.Gravar(id, 0, "L-02", "", "31-12-2099", 1m));
        LoteRepositorio.ExcluirSemUso(lote);
        Assert.Empty(LoteRepositorio.Listar(id));

        int g = Produto("PROD GRADE");
        ProdutoVariacaoRepositorio.Salvar(g, new[] { "P", "M" }.Select(t => new ProdutoVariacao { Descricao = t, Valores = { new() { Caracteristica = "Tamanho", Valor = t } } }));
        var m = ProdutoVariacaoRepositorio.DoProduto(g).Single(v => v.Descricao == "M");
        // An entry on variation M raises the product's own balance to 4 too.
        Assert.Equal(4m, MovimentacaoEstoqueDialog.Movimentar(g, m.Id, "E", 4m, 0, ""));
        Assert.Equal(4m, ProdutoRepositorio.Obter(g)!.Saldo);
    }

    [Fact]
    public void Produtos_BuscaCest_VencimentosEEtiquetas()
    {
        using (var cn = Db.Abrir())   // uma linha na tabela CEST, sem trocar a tabela dos outros testes
            Dapper.SqlMapper.Execute(cn, "INSERT INTO Cests (Codigo, Descricao, Atualizado) VALUES ('0300700','Cervejas','') ON CONFLICT (Codigo) DO NOTHING");
        // The dialog loads its matches when built; the prefix 03007 finds the row inserted above.
        using (var dlg = new QuaviVex.App.Telas.Auxiliares.CestBuscaDialog("03007"))
            Assert.Contains(Campo<List<Cest>>(dlg, "_dados"), c => c.Codigo == "0300700");

        int id = Produto("PROD VALIDADE", lote: true);
        MovimentacaoEstoqueDialog.Movimentar(id, 0, "E", 6m, 0, "");
        ProdutoLotesDialog.Gravar(id, 0, "V-1", "", DateTime.Today.AddDays(10).ToString("dd/MM/yyyy"), 6m);
        // AVencer takes yyyy-MM-dd bounds while the lot was saved with dd/MM/yyyy; a lot due in 10
        // days lies inside the 30-day window.
        Assert.Contains(LoteRepositorio.AVencer(DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")), l => l.Numero == "V-1");
        // Building and disposing the screen must not throw.
        using (new VencimentosView()) { }

        var etiquetas = new List<EtiquetaPdf.Etiqueta> { new("PROD VALIDADE", "1", "7891234567895", 9.9m), new("OUTRO", "2", "", 1m) };
        Assert.True(File.Exists(EtiquetaPdf.Gerar(etiquetas, 3, true, true)));
        // The with expression copies the saved label settings and changes only the printer for
        // this call.
        var zpl = EtiquetaZpl.Gerar(etiquetas, EtiquetaTermicaDialog.Carregar() with { Impressora = "ZEBRA" });
        // ^XA opens a ZPL label format, so the split length minus one is the number of formats.
        Assert.Equal(1, zpl.Split(new[] { "^XA" }, StringSplitOptions.None).Length - 1);   // 2 colunas: uma página
        // ^FD carries the field data and ^FS ends the field, so the barcode digits appear as
        // written.
        Assert.Contains("^FD7891234567895^FS", zpl);
    }

    [Fact]
    public void Categorias_Depositos_TabelasServicosEFormas()
    {
        ProdutoCategoriaRepositorio.Adicionar(ProdutoCategoriaRepositorio.Grupo, "Bebidas T");
        ProdutoCategoriaRepositorio.Adicionar(ProdutoCategoriaRepositorio.Subgrupo, "Sucos T", "Bebidas T");
        Assert.Equal(new[] { "Sucos T" }, ProdutoCategoriaRepositorio.ListarSubgrupos("Bebidas T"));
        ProdutoCategoriaRepositorio.Excluir(ProdutoCategoriaRepositorio.Grupo, "Bebidas T");   // leva os subgrupos junto
        Assert.Empty(ProdutoCategoriaRepositorio.ListarSubgrupos("Bebidas T"));

        int padrao = DepositoRepositorio.PadraoId();
        var dep = new Deposito();
        // Aplicar returns an error text, or null when the values were applied; a blank name is
        // refused.
        Assert.Equal("Informe o nome do depósito.", DepositosView.Aplicar(dep, " ", true, false));
        Assert.Null(DepositosView.Aplicar(dep, "Loja 2", true, true));
        // Saving a new default deposit clears the mark on the old one, leaving exactly one.
        int d = DepositoRepositorio.Salvar(dep);
        Assert.Equal(d, DepositoRepositorio.PadraoId());
        Assert.Single(DepositoRepositorio.Listar(), x => x.Padrao);
        int p = Produto("PROD DEPOSITO");
        MovimentacaoEstoqueDialog.Movimentar(p, 0, "E", 1m, 0, "");
        // The entry went to the new default deposit, so deleting it is refused while it holds
        // stock.
        Assert.Throws<InvalidOperationException>(() => DepositoRepositorio.Excluir(d));   // com saldo: recusado
        int vazio = DepositoRepositorio.Salvar(new Deposito { Nome = "Vazio" });
        DepositoRepositorio.Excluir(vazio);
        Assert.Null(DepositoRepositorio.Obter(vazio));
        // Restores the first default so later tests, such as the single-default check in
        // BancoTests, see the seeded state.
        var original = DepositoRepositorio.Obter(padrao)!; original.Padrao = true; DepositoRepositorio.Salvar(original);

        int tab = TabelaPrecoRepositorio.Salvar(new TabelaPreco { Nome = "Revenda T", AjustePct = -5m, Padrao = true });
        TabelaPrecoRepositorio.SalvarItens(tab, new[] { new TabelaPrecoItem { ProdutoId = p, Preco = 8m } });
        // Padrao returns the table marked as default, and its item keeps the fixed price 8.
        Assert.Equal((tab, 8m), (TabelaPrecoRepositorio.Padrao()!.Id, TabelaPrecoRepositorio.Itens(tab).Single().Preco));
        TabelaPrecoRepositorio.Excluir(tab);

        int s = ServicoRepositorio.Salvar(new Servico { Nome = "SERV TESTE", CodTribNacional = "010701", PrecoVenda = 80m });
        Assert.Equal("010701", ServicoRepositorio.Buscar("SERV TESTE", "Todos", 1, 10).Itens.Single().CodTribNacional);
        ServicoRepositorio.Excluir(s);

        int fp = FormaPagamentoRepositorio.Salvar(new FormaPagamento { Nome = "Vale Teste", CodigoNfe = "10", AVista = true });
        // The payment form's NF-e code is looked up by its name.
        Assert.Equal("10", FormaPagamentoRepositorio.CodigoNfePorNome("Vale Teste"));
        FormaPagamentoRepositorio.Excluir(fp);
        Assert.Null(FormaPagamentoRepositorio.Obter(fp));
    }

    [Fact]
    public void Promocao_ItemPrecoFixo_ReabertoESalvoContinuaFixo()
    {
        int id = PromocaoRepositorio.Salvar(new Promocao { Nome = "Fixo T" });
        PromocaoRepositorio.SalvarItens(id, new[] { new PromocaoItem { ProdutoId = Produto("PROD PROMO FIXO"), TipoDesconto = "FIXO", Valor = 7m } });
        // Opening the promotion and saving it again without edits must keep the FIXO discount type
        // of its item.
        using (var dlg = new QuaviVex.App.Telas.Precos.PromocaoEditDialog(id)) Chamar(dlg, "Salvar");
        Assert.Equal("FIXO", PromocaoRepositorio.Itens(id).Single().TipoDesconto);
        PromocaoRepositorio.Excluir(id);
    }
}
