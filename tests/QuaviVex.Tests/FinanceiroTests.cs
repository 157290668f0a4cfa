/*
 * Exercises the financial module end to end against the shared test database: receivable and
 * payable titles with partial, batch and reversed settlements, recurring bills, sales commissions,
 * production-based payroll, cash sessions, bank transfers, card statement import and
 * reconciliation, and Pix payment lookup across three bank codes. Each test builds its own rows
 * through the repositories, or through raw SQL where a sale must carry fixed values, and then
 * reads the results back through the same repositories. The constructor prepares the database
 * before every test, and the "Banco" collection keeps these tests from running in parallel with
 * others that share it. The Pix test needs an openssl executable to build the client certificate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Dapper;
using QuaviVex.App;
using QuaviVex.App.Inicio;
using QuaviVex.App.Telas.Financeiro;
using QuaviVex.Core.Cobrancas.Bancos;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Tests;

/// <summary>Financeiro: títulos e baixas, recorrentes, comissões, folha, caixa, banco, conciliação de cartão e o Pix dos bancos.</summary>
[Collection("Banco")]
public class FinanceiroTests
{
    /// <summary>
    /// Runs before each test so every fact starts with the database ready.
    /// </summary>
    public FinanceiroTests() => BancoTeste.Garantir();

    /// <summary>
    /// Captured once when the class is first used, in the day/month/year text format the
    /// repositories store; a run that crosses midnight would compare against the previous day.
    /// </summary>
    static readonly string Hoje = DateTime.Today.ToString("dd/MM/yyyy");

    /// <summary>
    /// Creates a title dated and due today for a fixed customer and returns the id that Salvar
    /// gives back; tipo selects receivable or payable.
    /// </summary>
    static int NovoTitulo(string tipo, decimal valor, string desc = "Título teste") => TituloRepositorio.Salvar(new Titulo
    { Tipo = tipo, Descricao = desc, PessoaNome = "Cliente Fin", Emissao = Hoje, Vencimento = Hoje, Valor = valor });

    [Fact]
    public void Menu_AbreCadaTelaDoFinanceiro()
    {
        // The test requires Autenticar to return null for these credentials before the main form
        // is built.
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        using var main = new MainForm();
        var ids = new[] { "fin.receber", "fin.pagar", "fin.recorrentes", "fin.comissoes", "fin.folha", "fin.caixa", "fin.comparativos", "fin.volumevendas", "fin.contas", "fin.bancaria", "fin.conciliacao" };
        // Passes each id as both key and caption, so every screen opens in a tab whose Name is the
        // id.
        foreach (var id in ids) main.Abrir(id, id);
        var abas = main.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>();
        // A tab whose first control is AvisoFaseView means the menu id opened the placeholder view
        // and not a real screen.
        Assert.All(ids, id => Assert.IsNotType<QuaviVex.App.Telas.AvisoFaseView>(abas.Single(p => p.Name == id).Controls[0]));
    }

    [Fact]
    public void Receber_BaixaParcialDepoisTotal_EEstorno_ValorAcimaDoSaldoParaNoValor()
    {
        int id = NovoTitulo("RECEBER", 100m);
        // 100 minus a 40 payment leaves a balance of 60, so the title turns PARCIAL rather than
        // PAGO.
        TituloRepositorio.Baixar(id, 40m, 0, 0, Hoje, "Dinheiro");
        var t = TituloRepositorio.Obter(id)!;
        Assert.Equal(("PARCIAL", 60m), (t.Status, t.Saldo));
        TituloRepositorio.Baixar(id, 60m, 0, 0, Hoje, "PIX");
        Assert.Equal("PAGO", TituloRepositorio.Obter(id)!.Status);
        // Reversal clears the whole paid amount and not just the last payment: both the 40 and the
        // 60 are undone, bringing the title back to ABERTO with the full 100 open.
        TituloRepositorio.EstornarBaixa(id);
        t = TituloRepositorio.Obter(id)!;
        Assert.Equal(("ABERTO", 0m, 100m), (t.Status, t.ValorPago, t.Saldo));

        TituloRepositorio.Baixar(id, 150m, 0, 0, Hoje, "Dinheiro");   // a regra do código: o pago não passa do valor
        // A 150 payment on a 100 title is recorded as 100 paid and the title closes as PAGO.
        Assert.Equal((100m, "PAGO"), (TituloRepositorio.Obter(id)!.ValorPago, TituloRepositorio.Obter(id)!.Status));
    }

    [Fact]
    public void Pagar_BaixaEmLote_QuitaTodos()
    {
        // Three payable titles with different amounts, including a fractional one, so each
        // settlement has to use that title's own balance.
        var ids = new[] { NovoTitulo("PAGAR", 30m), NovoTitulo("PAGAR", 45.5m), NovoTitulo("PAGAR", 12m) };
        foreach (var t in ids.Select(i => TituloRepositorio.Obter(i)!))   // como o BaixaLoteDialog da lista: cada saldo, mesma forma
            TituloRepositorio.Baixar(t.Id, t.Saldo, 0, 0, Hoje, "PIX", 0, 0, "", true);
        Assert.All(ids, i => Assert.Equal("PAGO", TituloRepositorio.Obter(i)!.Status));
    }

    [Fact]
    public void Recorrente_GeraOTituloDoMesUmaVezSo()
    {
        // The due day is set to today's day of the month so the title generated for the current
        // month falls due today, which is what the assertion compares against.
        int rid = ContaRecorrenteRepositorio.Salvar(new ContaRecorrente
        { Descricao = "Aluguel teste", Valor = 1500m, Periodicidade = "MENSAL", DiaVencimento = DateTime.Today.Day, Ativo = true });
        ContaRecorrenteRepositorio.Gerar();
        // The second call must find the title already generated for this month and create nothing
        // more.
        ContaRecorrenteRepositorio.Gerar();
        var gerados = ContaRecorrenteRepositorio.TitulosGerados(rid);
        Assert.Equal((1, Hoje, 1500m, "PAGAR"), (gerados.Count, gerados[0].Vencimento, gerados[0].Valor, gerados[0].Tipo));
    }

    [Fact]
    public void Comissoes_DoisVendedores_GeramTitulosAPagar_ECancelamento()
    {
        // The year 2001 keeps these sales apart from rows other tests create with current dates.
        var de = new DateTime(2001, 3, 1); var ate = new DateTime(2001, 3, 31);
        int v1 = VendedorRepositorio.Salvar(new Vendedor { Nome = "Ana Comissão", Comissao = 5m });
        int v2 = VendedorRepositorio.Salvar(new Vendedor { Nome = "Bruno Comissão", Comissao = 10m });
        // Inserted with raw SQL so each sale has exact product, discount and total values; the
        // total is products minus discount.
        using (var cn = Db.Abrir())
            foreach (var (vid, nome, prod, desc) in new[] { (v1, "Ana Comissão", 1000m, 100m), (v1, "Ana Comissão", 200m, 0m), (v2, "Bruno Comissão", 500m, 0m) })
                cn.Execute("INSERT INTO Vendas (Tipo, Numero, Data, ClienteNome, VendedorId, VendedorNome, Status, ValorProdutos, DescontoValor, ValorTotal) " +
                           "VALUES ('FATURAMENTO', 1, '15/03/2001', 'Cliente', @vid, @nome, 'FATURADO', @prod, @desc, @prod - @desc)", new { vid, nome, prod, desc });

        var ap = ComissaoRepositorio.Apurar(de, ate);
        // Commission is computed on the total after discount: the first seller has (1000 − 100) +
        // 200 = 1100 at 5% = 55, the second has 500 at 10% = 50.
        Assert.Equal(new[] { ("Ana Comissão", 2, 1100m, 55m), ("Bruno Comissão", 1, 500m, 50m) },
            ap.Select(a => (a.VendedorNome, a.QtdVendas, a.Base, a.Valor)).OrderBy(x => x.Item1));
        Assert.Equal(2, ComissaoRepositorio.VendasDoPeriodo(de, ate, v1).Count);
        foreach (var a in ap) ComissaoRepositorio.Gerar(a, de, ate, "10/04/2001", "admin");
        // Filtering on the due date passed to Gerar isolates this test's commission titles from
        // others with the same origin.
        var tit = TituloRepositorio.PorOrigem(ComissaoRepositorio.Origem).Where(t => t.Vencimento == "10/04/2001").ToList();
        // 55 + 50 = 105, one payable title per seller.
        Assert.Equal(105m, tit.Sum(t => t.Valor));

        var ana = ComissaoRepositorio.Apurar(de, ate, v1).Single();
        // After generation the apportionment carries the id of its generated record, which is
        // later used to cancel it.
        Assert.True(ana.GeradaId > 0);
        TituloRepositorio.Baixar(tit.Single(t => t.PessoaNome == "Ana Comissão").Id, 55m, 0, 0, Hoje, "PIX");
        // Once the first seller's commission title has been paid, canceling the generation is
        // refused and returns false.
        Assert.False(ComissaoRepositorio.CancelarGeracao(ana.GeradaId));                 // paga: não cancela
        Assert.True(ComissaoRepositorio.CancelarGeracao(ComissaoRepositorio.Apurar(de, ate, v2).Single().GeradaId));
        // Canceling the unpaid second seller's generation succeeds, and a fresh apportionment
        // shows no generated record again.
        Assert.Equal(0, ComissaoRepositorio.Apurar(de, ate, v2).Single().GeradaId);
    }

    [Fact]
    public void Folha_ProducaoGeraPagamento_EPagamentoQuita()
    {
        int col = ColaboradorRepositorio.Salvar(new Colaborador { Nome = "Carlos Produção", RemuneracaoProducao = true, ValorProducaoPadrao = 2.5m, Ativo = true });
        // Two entries of 10 and 4 units; with the collaborator's default value of 2.5 per unit
        // they come to 14 × 2.5 = 35.
        ProducaoColaboradorRepositorio.RegistrarProducao(col, 0, 1, "Caixa montada", 10m);
        ProducaoColaboradorRepositorio.RegistrarProducao(col, 0, 1, "Caixa montada", 4m);
        var lanc = ProducaoColaboradorRepositorio.NaoApuradas(col);
        Assert.Equal(35m, lanc.Sum(l => l.ValorTotal));
        int tid = ProducaoColaboradorRepositorio.GerarPagamento(new Titulo
        { Tipo = "PAGAR", Descricao = "Produção Carlos", OrigemTipo = "FOLHA_PRODUCAO", OrigemId = col, PessoaNome = "Carlos Produção", Emissao = Hoje, Vencimento = Hoje, Valor = 35m },
            lanc.Select(l => l.Id));
        // Generating the payment links the listed entries to the title, so none of them is left
        // unapportioned.
        Assert.Empty(ProducaoColaboradorRepositorio.NaoApuradas(col));
        TituloRepositorio.Baixar(tid, 35m, 0, 0, Hoje, "PIX");
        Assert.Equal("PAGO", TituloRepositorio.Obter(tid)!.Status);
    }

    [Fact]
    public void Caixa_AbreMovimentaFechaComDiferenca_FechadoRecusaMovimentos()
    {
        // Opens a session with 100 as the starting cash; the returned session's Id scopes every
        // later movement.
        var s = CaixaSessaoRepositorio.Abrir("admin", 100m, 9101);
        CaixaSessaoRepositorio.Suprimento(s.Id, 50m, "Dinheiro", "troco");
        CaixaSessaoRepositorio.Sangria(s.Id, 30m, "Dinheiro", "banco");
        // At this point the session holds 100 + 50 − 30 = 120, so a 500 withdrawal is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => CaixaSessaoRepositorio.Sangria(s.Id, 500m, "Dinheiro", "demais"));
        // A manual entry tied to the session through SessaoId counts toward the session balance
        // like the session's own movements.
        int avulso = CaixaRepositorio.Registrar(new MovimentoCaixa { Data = Hoje, Tipo = "ENTRADA", Origem = "Manual", Descricao = "Venda balcão", Valor = 20m, Especie = "Dinheiro", SessaoId = s.Id });
        // 100 + 50 − 30 + 20 = 140.
        Assert.Equal(140m, CaixaSessaoRepositorio.Resumo(s.Id).SaldoEsperado);
        // Cash by species: entries 50 + 20 = 70, exits 30, across 3 movements; the opening amount
        // is not one of the grouped movements.
        Assert.Contains(EspeciesCaixaDialog.Agrupar(CaixaSessaoRepositorio.Movimentos(s.Id)), e => e == ("Dinheiro", 70m, 30m, 3));

        CaixaSessaoRepositorio.Fechar(s.Id, 135m, "faltou");
        var f = CaixaSessaoRepositorio.Obter(s.Id)!;
        // Closing with 135 against the expected 140 leaves a difference of −5, and the session is
        // no longer open.
        Assert.Equal((false, -5m), (f.Aberta, f.ValorFechamento - CaixaSessaoRepositorio.Resumo(s.Id).SaldoEsperado));
        // Once the session is closed, its movements can no longer be deleted.
        Assert.Throws<InvalidOperationException>(() => CaixaRepositorio.Excluir(avulso));
        var sangria = CaixaSessaoRepositorio.Movimentos(s.Id).First(m => m.Origem == "SANGRIA");
        // Reversing a withdrawal in a closed session is refused, reported through the ok flag
        // rather than an exception.
        Assert.False(CaixaSessaoRepositorio.EstornarMovimento(sangria.Id).ok);
    }

    [Fact]
    public void Banco_TransferenciaMoveOsDoisSaldos_MesmaContaRecusada()
    {
        int a = ContaBancariaRepositorio.Salvar(new ContaBancaria { Nome = "Conta A", Banco = "Inter", SaldoInicial = 1000m });
        int b = ContaBancariaRepositorio.Salvar(new ContaBancaria { Nome = "Conta B", Banco = "BB", SaldoInicial = 200m });
        // The fee is tied to account B through ContaId, so it counts against B's balance.
        BancoRepositorio.Registrar(new MovimentoBancario { Data = Hoje, Banco = "Conta B", Tipo = "SAIDA", Descricao = "Tarifa", Valor = 10m, ContaId = b });
        BancoRepositorio.Transferir(a, b, 300m, Hoje, "");
        // A: 1000 − 300 = 700; B: 200 − 10 + 300 = 490, which shows the transfer debits one
        // account and credits the other.
        Assert.Equal((700m, 490m), (ContaBancariaRepositorio.SaldoAtual(a), ContaBancariaRepositorio.SaldoAtual(b)));
        var ex = Assert.Throws<InvalidOperationException>(() => BancoRepositorio.Transferir(a, a, 10m, Hoje, ""));
        Assert.Equal("Selecione duas contas diferentes para a transferência.", ex.Message);
    }

    [Fact]
    public void Cartao_ExtratoImportadoEConciliadoComATaxa()
    {
        int conta = ContaBancariaRepositorio.Salvar(new ContaBancaria { Nome = "Conta Cartão", Banco = "Itaú" });
        // Writes to a fixed temp path, so each run overwrites the previous file.
        var csv = Path.Combine(Path.GetTempPath(), "extrato-cartao-teste.csv");
        File.WriteAllText(csv, "Data Venda;Data Pagamento;Valor Bruto;Taxa;Parcelas;Bandeira;NSU\n" +
                               "01/02/2002;03/02/2002;100,00;2,50;1;VISA;9001\n01/02/2002;03/02/2002;50,00;1,25;1;MASTER;9002\n");
        // Ler gives back the header and the data lines; AutoMapear matches header names to fields
        // before Parsear turns the lines into entries.
        var (cab, linhas, _) = ExtratoCartaoImportador.Ler(csv);
        var extrato = ExtratoCartaoImportador.Parsear(linhas, ExtratoCartaoImportador.AutoMapear(cab));
        Assert.Equal(2, RecebivelCartaoRepositorio.SalvarDoExtrato("CieloTeste", "CREDITO", extrato));
        // Saving the same statement again adds nothing, so a repeated import creates no duplicate
        // receivables.
        Assert.Equal(0, RecebivelCartaoRepositorio.SalvarDoExtrato("CieloTeste", "CREDITO", extrato));   // não duplica

        // One bank credit equal to the net of both sales: (100 − 2.50) + (50 − 1.25) = 146.25.
        RecebivelCartaoRepositorio.ImportarExtratoBanco(conta, "Conta Cartão", new[] { new LinhaExtratoBanco { Data = "03/02/2002", Historico = "CIELO REPASSE", Valor = 146.25m } });
        // The single bank line is matched to both receivables for their combined net of 146.25.
        Assert.Equal((1, 2, 146.25m), RecebivelCartaoRepositorio.AutoConciliarComBanco(conta));
        var rec = RecebivelCartaoRepositorio.Listar("RECEBIDO", "CieloTeste");
        // Both receivables become RECEBIDO, and their fees add up to 2.50 + 1.25 = 3.75.
        Assert.Equal((2, 3.75m), (rec.Count, rec.Sum(r => r.Taxa)));
        Assert.Equal("CREDITO", ModalidadeRotuloFin.DaEspecie("Cartão Crédito"));
    }

    [Fact]
    public void Cartao_ExtratoComEstornoNegativo_NaoEntraComoVenda()
    {
        var csv = Path.Combine(Path.GetTempPath(), "extrato-cartao-estorno.csv");
        File.WriteAllText(csv, "Data Venda;Valor Bruto;Taxa;NSU\n01/02/2002;100,00;2,50;9101\n02/02/2002;-100,00;-2,50;9102\n");
        var (cab, linhas, _) = ExtratoCartaoImportador.Ler(csv);
        // The second row has a negative gross and fee, so it is left out of the parsed sales and
        // only the first NSU remains.
        Assert.Equal(new[] { "9101" }, ExtratoCartaoImportador.Parsear(linhas, ExtratoCartaoImportador.AutoMapear(cab)).Select(e => e.Nsu));
    }

    [Fact]
    public void ConciliacaoCartao_SelecaoComVendaJaConciliada_MantemOLoteDela()
    {
        int conta = ContaBancariaRepositorio.Salvar(new ContaBancaria { Nome = "Conta Conc", Banco = "Itaú" });
        // One sale paid with two credit card payments, 10 and 20, which together cover the 30
        // service.
        int venda = VendaRepositorio.Salvar(new Venda { Tipo = "PEDIDO", Data = Hoje, ClienteNome = "Cliente Conc" },
            new[] { new VendaItem { TipoItem = "S", Descricao = "Serviço", Quantidade = 1, ValorUnitario = 30m } },
            new[] { new VendaPagamento { Meio = "Cartão Crédito", Valor = 10m }, new VendaPagamento { Meio = "Cartão Crédito", Valor = 20m } });
        var pags = VendaRepositorio.Pagamentos(venda).Select(p => p.Id).ToArray();
        ConciliacaoCartaoRepositorio.Conciliar(new[] { pags[0] }, "CieloConc", conta, Hoje, "");
        // The second call's selection still includes the payment reconciled in the first call.
        ConciliacaoCartaoRepositorio.Conciliar(pags, "CieloConc", conta, Hoje, "");   // a seleção da tela ainda com a já conciliada
        // The first payment stays in the lot from the first call, which still holds a single
        // entry, instead of being moved into the new lot.
        Assert.Single(ConciliacaoCartaoRepositorio.LoteDe(pags[0])!.Vendas);
    }

    [Fact]
    public void PixDosBancos_SubstitutoRecebeOPixEOConectorAcha()
    {
        // Binding to port 0 makes the OS choose a free port; the listener is stopped right away so
        // the Pix server can bind the same port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}"; l.Stop();
        using var servidor = new BancoPixStandIn.ServidorBancoPix(url);
        servidor.Iniciar();
        // The bank connectors read this variable to send their calls to the local server, and it
        // is cleared in finally so later tests are not affected.
        Environment.SetEnvironmentVariable("QUAVIVEX_BANCOS_PIX_URL", url);
        try
        {
            var pfx = CriarPfx();
            // Runs the same flow for three bank codes, each with its own client id, so each
            // connector built by BancoPixFactory is exercised.
            foreach (var (cod, cliente) in new[] { ("077", "app-inter"), ("237", "app-bradesco"), ("001", "app-bb") })
            {
                var c = new ContaBancaria { Nome = "Pix " + cod, BancoCodigo = cod, CobrancaApiHabilitada = true, ApiClientId = cliente, ApiClientSecret = "segredo",
                    ApiChaveApp = "gw-123", ApiCertificadoPath = pfx, ApiCertificadoSenha = "1234", ChavePix = "loja@teste.com" };
                c.Id = ContaBancariaRepositorio.Salvar(c);
                BancoPixFactory.Para(c).TestarConexao();
                // Taken before any payment is made, so only payments made after this moment should
                // be found.
                var desde = DateTime.Now;
                // No payment exists yet, so lookup returns null.
                Assert.Null(BancoPixFactory.VerificarPagamento(c, 37.9m, desde));
                // A payment of a different amount to another account, which the lookup must pass
                // over.
                servidor.Pagar(cod, 12m, "outra-conta", "Ninguém");
                var pago = servidor.Pagar(cod, 37.9m, cliente, "Maria Pagadora", "52998224725", "pedido 7");
                var achado = BancoPixFactory.VerificarPagamento(c, 37.9m, desde);
                // The match is checked by its end-to-end id and the payer's name and document, not
                // only by the amount.
                Assert.Equal((pago.E2eId, "Maria Pagadora", "52998224725"), (achado!.E2eId, achado.PagadorNome, achado.PagadorDoc));
            }
            // This account has no client secret, and the connection test is expected to fail with
            // an HTTP error.
            var semSegredo = new ContaBancaria { Id = -1, BancoCodigo = "077", CobrancaApiHabilitada = true, ApiClientId = "x", ApiCertificadoPath = CriarPfx(), ApiCertificadoSenha = "1234" };
            Assert.Throws<HttpRequestException>(() => BancoPixFactory.Para(semSegredo).TestarConexao());
        }
        finally { Environment.SetEnvironmentVariable("QUAVIVEX_BANCOS_PIX_URL", null); }
    }

    /// <summary>Certificado A1 autoassinado (a API do banco exige mTLS; o conector carrega o .pfx como sempre).</summary>
    static string CriarPfx()
    {
        // A fixed temp folder reused across runs.
        var pasta = Path.Combine(Path.GetTempPath(), "quavivex-pix-teste");
        string pem = Path.Combine(pasta, "conta.pem"), pfx = Path.Combine(pasta, "conta.pfx");
        // If the .pfx already exists it is returned as is, so openssl only runs the first time.
        if (File.Exists(pfx)) return pfx;
        Directory.CreateDirectory(pasta);
        // First creates a self-signed key and certificate, then packs them into a
        // password-protected PKCS#12 file using legacy SHA1/3DES algorithms; exit codes are not
        // checked here.
        foreach (var args in new[] { $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=LOJA -keyout \"{pem}\" -out \"{pem}.crt\"",
                     $"pkcs12 -export -in \"{pem}.crt\" -inkey \"{pem}\" -out \"{pfx}\" -passout pass:1234 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1" })
            using (var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true })!)
            { p.StandardError.ReadToEnd(); p.WaitForExit(); }
        // Returns the path even if openssl did not produce the file.
        return pfx;
    }
}
