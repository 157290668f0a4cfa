/*
 * Drives the point-of-sale screen through its own private methods via reflection, on a hidden form
 * in a background STA thread. Each test then checks what a sale leaves behind: the saved sale and
 * items, stock, the authorized NFC-e XML and the bytes sent to the CUPS queue. The constructor
 * sets fiscal and PDV configuration, admin permissions and an open cash session that the tests
 * rely on. Vender is the shared sale path: it registers two fresh products, launches three of the
 * first and one of the second, and finalizes with the given payments for a total of 34.5. Other
 * tests cover the payment dialog, card and Pix payments, discount authorization, saved carts,
 * fractional quantity, cash movements with X and Z closings, and the issued-notes dialog.
 */
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using QuaviVex.App.Telas.Pdv;
using QuaviVex.Core;
using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Tef;

namespace QuaviVex.Tests;

/// <summary>PDV pelo código da própria tela (abaixo dos diálogos): o cupom montado no PdvForm, finalizado com
/// NFC-e no substituto da SEFAZ e o cupom impresso na fila CUPS "QuaviVexCupom" (bytes em /var/spool/quavivex/cupom.prn).</summary>
[Collection("Banco")]
public class PdvTests
{
    /// <summary>
    /// Printer queue name and the file where its output lands; tests compare the file's length
    /// before and after printing.
    /// </summary>
    const string Fila = "QuaviVexCupom", Saida = "/var/spool/quavivex/cupom.prn";

    public PdvTests()
    {
        FiscalTeste.Garantir();
        Permissoes.Carregar(new Usuario { Login = "admin", Administrador = true });
        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        // Points receipt printing at the test queue with automatic printing. The next line fails
        // at once if the queue is not installed.
        cfg.CupomImpressora = Fila; cfg.CupomImprimirAuto = true;
        ConfiguracaoFiscalRepositorio.Salvar(cfg);
        Assert.True(new PrinterSettings { PrinterName = Fila }.IsValid, "fila CUPS " + Fila + " ausente (scripts/preparar.sh)");
        var pdv = ConfiguracaoPdvRepositorio.Atual();
        // Drawer opening is enabled, so the cash sale test expects the drawer pulse after the
        // receipt.
        pdv.AbrirGaveta = true;
        ConfiguracaoPdvRepositorio.Salvar(pdv);
        // Opens a session with 100 only when none is open, so tests share one session unless they
        // close it.
        if (CaixaSessaoRepositorio.Aberta() is null) CaixaSessaoRepositorio.Abrir("admin", 100m);
    }

    /// <summary>Roda o PDV (sem mostrar) numa thread STA de fundo: se algo abrir um modal, o teste falha em vez de travar.</summary>
    static void NoPdv(Action<PdvForm> acao)
    {
        // Captured so the exception is rethrown on the test thread with its original stack.
        ExceptionDispatchInfo? erro = null;
        var t = new Thread(() =>
        {
            // A TargetInvocationException from a reflection call is unwrapped to its inner
            // exception, so the real assertion failure is reported.
            try
            {
                using var pdv = new PdvForm("admin");
                // Configuration and cash session sync are called directly, in this order, because
                // the form is never shown.
                Chamar(pdv, "AplicarConfig");
                Chamar(pdv, "SincronizarCaixa");
                acao(pdv);
            }
            catch (Exception e) { erro = ExceptionDispatchInfo.Capture(e is TargetInvocationException { InnerException: { } i } ? i : e); }
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment. The thread is a background one, so
        // if it gets stuck it does not keep the test process alive.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // If the action doesn't finish in two minutes, the failure message lists each open form
        // with the texts of its controls, to show which modal appeared.
        Assert.True(t.Join(TimeSpan.FromMinutes(2)), "o PDV abriu uma janela modal: " + string.Join(" | ",
            System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Select(f => f.Text + ": " + string.Join(" ", Textos(f)))));
        erro?.Throw();
    }

    /// <summary>
    /// Collects the non-empty Text values of all descendant controls, depth-first.
    /// </summary>
    static IEnumerable<string> Textos(System.Windows.Forms.Control c) =>
        c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(f => new[] { f.Text }.Concat(Textos(f))).Where(t => t.Length > 0);

    /// <summary>
    /// Invokes an instance method by name, public or not. A missing name ends in a
    /// NullReferenceException, and exceptions thrown by the method arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    static object? Chamar(object o, string metodo, params object?[] args) =>
        o.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args);

    /// <summary>
    /// Reads an instance field by name, public or not, and casts it to T.
    /// </summary>
    static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    static (int id, string barras) Produto(decimal preco)
    {
        // Barcode of '789' plus nine digits, each the character code of a random hex digit modulo
        // 10, so each call registers a new product with a 12-character code.
        var barras = "789" + Guid.NewGuid().ToString("N").Substring(0, 9).Select(c => (char)('0' + c % 10)).Aggregate("", (a, c) => a + c);
        // Code and name reuse the last six and last four characters of the barcode.
        int id = ProdutoRepositorio.Salvar(new Produto { Codigo = "P" + barras[^6..], CodigoBarras = barras, Nome = "Item " + barras[^4..], Ncm = "61091000", PrecoVenda = preco });
        // Twenty units in stock, so a sale of three leaves 17.
        MovimentacaoEstoqueRepositorio.Entrada(id, 20m, "teste PDV");
        return (id, barras);
    }

    /// <summary>Monta o cupom (2 itens, o 1º com "3*") e finaliza com os pagamentos; devolve a venda gravada.</summary>
    static Venda Vender(List<VendaPagamento> pagamentos, out decimal total)
    {
        // Prices 10 and 4.5: three of the first plus one of the second is 3 × 10 + 4.5 = 34.5.
        var (a, b) = (Produto(10m), Produto(4.5m));
        Venda? venda = null; decimal t = 0;
        NoPdv(pdv =>
        {
            // The '3*' prefix sets the quantity of this launch to 3.
            Assert.True((bool)Chamar(pdv, "LancarProduto", "3*" + a.barras)!);
            Assert.True((bool)Chamar(pdv, "LancarProduto", b.barras)!);
            t = (decimal)Chamar(pdv, "SubtotalDescontavel")!;
            // Payments passed with Valor 0 are filled with the subtotal, changing the caller's
            // objects; a single such payment then covers the whole sale.
            foreach (var p in pagamentos.Where(p => p.Valor == 0)) p.Valor = t;
            Chamar(pdv, "EfetuarVenda", t, pagamentos, 0m);
            // The sale is read from the form's _ultimaVenda field, and the cart must be empty
            // after finalizing.
            venda = Campo<Venda?>(pdv, "_ultimaVenda");
            Assert.Empty(Campo<System.Collections.IList>(pdv, "_itens"));
        });
        total = t;
        Assert.Equal(34.5m, total);
        // Stock for the first product drops from 20 to 17.
        Assert.Equal(17m, ProdutoRepositorio.Obter(a.id)!.Saldo);
        return venda!;
    }

    /// <summary>
    /// The authorized fiscal note linked to the sale; the tests expect it to exist.
    /// </summary>
    static NotaFiscal NotaDa(Venda v) => NotaFiscalRepositorio.AutorizadaDaVenda(v.Id)!;

    /// <summary>
    /// Current size of the printer output file, or 0 before anything has been printed.
    /// </summary>
    static long Impresso() => File.Exists(Saida) ? new FileInfo(Saida).Length : 0;

    /// <summary>Espera o trabalho sair da fila e devolve os bytes novos do arquivo da impressora.</summary>
    static void EsperarImpressao(long antes, Func<string, bool> pronto)
    {
        // Takes the bytes written after the earlier length and decodes them as ISO-8859-1, so each
        // byte maps to one character and control bytes such as ESC stay intact.
        string Novo() => Impresso() <= antes ? "" : System.Text.Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Saida).Skip((int)antes).ToArray());
        // Polls every 500 ms for up to 60 tries, about 30 seconds, until the condition sees the
        // expected output.
        for (int i = 0; i < 60 && !pronto(Novo()); i++) Thread.Sleep(500);
        Assert.True(pronto(Novo()), "a impressão não chegou à fila " + Fila);
        // The new output must start with a PostScript header.
        Assert.StartsWith("%!PS", Novo());
    }

    [Fact]
    public void VendaDoisItensEmDinheiroComTroco_GravaBaixaEstoqueAutorizaNfceEImprime()
    {
        // troco calculado pelo recebimento do PDV (forma Dinheiro, R$ 50,00 recebidos)
        using var pag = new PdvPagamentoDialog(34.5m);
        // Selects the first payment method in the list and receives 50,00 for a 34,50 sale, giving
        // change of 15,50.
        Campo<System.Windows.Forms.ListBox>(pag, "_lista").SelectedIndex = 0;
        Campo<App.Ui.CaixaArredondada>(pag, "_txtValor").Text = "50,00";
        Chamar(pag, "LancarSelecionada");
        Assert.Equal((15.5m, "Dinheiro"), (pag.Troco, pag.Pagamentos.Single().Meio));

        long antes = Impresso();
        var venda = Vender(new List<VendaPagamento> { new() { Ordem = 1, Meio = "Dinheiro" } }, out var total);

        var nota = NotaDa(venda);
        Assert.Equal(("AUTORIZADA", "65"), (nota.Status, nota.Modelo));
        var gravada = VendaRepositorio.Obter(venda.Id)!;
        Assert.Equal((total, "PDV"), (gravada.ValorTotal, gravada.OrigemTipo));
        Assert.Equal(2, VendaRepositorio.Itens(venda.Id).Count);
        EsperarImpressao(antes, novo => novo.Contains("\x1Bp\0"));   // o cupom (PostScript) e depois o pulso da gaveta (ESC p)
    }

    [Fact]
    public void VendaNoCartao_PeloTefSimulado()
    {
        // With TEF enabled in the configuration, the factory returns the simulated terminal. A
        // credit sale in 3 installments must come back approved with an NSU.
        var tef = TefFactory.Obter(new ConfiguracaoPdv { TefAtivo = true })!;
        using var dlg = new PdvTefDialog(tef, TefTipoCartao.Credito, 34.5m);
        var r = dlg.Transacionar(3)!;
        Assert.True(r.Aprovada && r.Parcelas == 3 && r.Nsu.Length > 0);

        var venda = Vender(new List<VendaPagamento> { new() { Ordem = 1, Meio = "Cartão de Crédito", Parcelas = r.Parcelas, Nsu = r.Nsu, Autorizacao = r.Autorizacao, Bandeira = r.Bandeira } }, out _);
        // The NSU is stored with the sale's payment.
        Assert.Equal(r.Nsu, VendaRepositorio.PagamentosDe(new[] { venda.Id })[venda.Id].Single().Nsu);
        // In the NFC-e, payment code 03 marks a credit card.
        Assert.Contains("<tPag>03</tPag>", NotaDa(venda).XmlAutorizado);
    }

    [Fact]
    public void VendaNoPix_ComQrDaChaveDaConta()
    {
        var conta = new ContaBancaria { Nome = "Conta Pix", ChavePix = "pix@empresa.teste", PixTipoChave = "EMAIL", RecebePix = true };
        conta.Id = ContaBancariaRepositorio.Salvar(conta);
        // The copy-and-paste code must contain the key and the amount field of the EMV payload:
        // tag 54, length 05, value 34.50.
        var res = ProvedorCobrancaFactory.Para(conta).GerarPix(conta, 34.5m, "PDVTESTE", "", "Venda PDV");
        Assert.True(res.Ok);
        Assert.Contains("pix@empresa.teste", res.CopiaCola);
        Assert.Contains("540534.50", res.CopiaCola);

        var venda = Vender(new List<VendaPagamento> { new() { Ordem = 1, Meio = "PIX" } }, out _);
        // Payment code 17 marks Pix in the NFC-e XML.
        Assert.Contains("<tPag>17</tPag>", NotaDa(venda).XmlAutorizado);
    }

    [Fact]
    public void DescontoAcimaDoLimite_SemAutorizacaoERecusado()
    {
        var login = "caixa" + Guid.NewGuid().ToString("N")[..6];
        // Operator with its own permissions and a 5% discount limit, allowed only to grant
        // discounts or surcharges at the PDV.
        var op = new Usuario { Nome = "Operador", Login = login, SenhaHash = Seguranca.Hash("123"), PermissoesProprias = true, DescontoMaximo = 5m, PdvPermissoes = "Concede Desconto/Acréscimo" };
        op.Id = UsuarioRepositorio.Salvar(op);
        // The finally block restores admin permissions, so later tests in the collection run as
        // admin even if an assertion fails.
        try
        {
            Permissoes.Carregar(op);
            Assert.True(Permissoes.DescontoPermitido(5m));
            Assert.False(Permissoes.DescontoPermitido(10m));
            // a regra que o PDV passa à autorização (AutorizarDescontoAcimaLimite): o próprio operador não libera 10%
            Func<Usuario, bool> regra = u => u.Administrador || Permissoes.DescontoMaximoDe(u) <= 0 || 10m <= Permissoes.DescontoMaximoDe(u) + 0.001m;
            // Validar returns the authorizing user or null, with the reason in erro.
            Assert.Null(PdvAutorizacaoDialog.Validar(login, "123", "Desconto", regra, out var erro));
            Assert.Contains("não tem permissão", erro);
            Assert.Null(PdvAutorizacaoDialog.Validar("admin", "errada", "Desconto", regra, out _));
            Assert.Equal("admin", PdvAutorizacaoDialog.Validar("admin", "admin", "Desconto", regra, out _)!.Login);
            // Without a rule, the operator is still refused for Cancela Item, which is not among
            // its PDV permissions.
            Assert.Null(PdvAutorizacaoDialog.Validar(login, "123", "Cancela Item", null, out _));
        }
        finally { Permissoes.Carregar(new Usuario { Login = "admin", Administrador = true }); }
    }

    [Fact]
    public void CupomGuardado_VoltaComOsItens()
    {
        var (_, barras) = Produto(7m);
        NoPdv(pdv =>
        {
            Assert.True((bool)Chamar(pdv, "LancarProduto", "2*" + barras)!);
            // Items are read from the fields of the private cart lines and saved as JSON, then
            // read back from the repository.
            var itens = Campo<System.Collections.IList>(pdv, "_itens").Cast<object>()
                .Select(l => new PdvItemDto { ProdutoId = Campo<int>(l, "ProdutoId"), CodigoBarras = Campo<string>(l, "CodigoBarras"), Descricao = Campo<string>(l, "Descricao"),
                    Quantidade = Campo<decimal>(l, "Quantidade"), ValorUnitario = Campo<decimal>(l, "ValorUnitario"), Unidade = "UN" }).ToList();
            // Two units at 7 make the saved total of 14.
            int id = CupomGuardadoRepositorio.Guardar(new CupomGuardado { Nome = "Mesa 4", ItensJson = JsonSerializer.Serialize(itens), Total = 14m });
            var volta = JsonSerializer.Deserialize<List<PdvItemDto>>(CupomGuardadoRepositorio.Obter(id)!.ItensJson)!;
            Assert.Equal((barras, 2m, 7m), (volta[0].CodigoBarras, volta[0].Quantidade, volta[0].ValorUnitario));
        });
    }

    [Fact]
    public void QuantidadePendenteFracionada_EntraNoProximoItem()
    {
        var (id, barras) = Produto(40m);
        var p = ProdutoRepositorio.Obter(id)!;
        p.VendeFracionado = true;
        ProdutoRepositorio.Salvar(p);
        NoPdv(pdv =>
        {
            // Opens the sale first, so the pending quantity set next applies to the following
            // launch.
            Assert.True((bool)Chamar(pdv, "GarantirCupomAberto")!);
            pdv.GetType().GetField("_qtdPendente", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(pdv, 0.5m);   // o que DefinirQtdPendente grava
            Assert.True((bool)Chamar(pdv, "LancarProduto", barras)!);
            // The launch takes the pending 0.5 instead of one unit, which the product allows
            // because it sells fractionally.
            Assert.Equal(0.5m, Campo<decimal>(Campo<System.Collections.IList>(pdv, "_itens")[0]!, "Quantidade"));
        });
    }

    [Fact]
    public void SangriaESuprimento_MudamOCaixa_EFechamentoXeZBatemComAsVendas()
    {
        var aberta = CaixaSessaoRepositorio.Aberta()!;
        // Closes any open session at its drawer balance, so this test starts a fresh one with 100
        // and sums only its own sale.
        CaixaSessaoRepositorio.Fechar(aberta.Id, CaixaSessaoRepositorio.SaldoGaveta(aberta.Id));
        var sessao = CaixaSessaoRepositorio.Abrir("admin", 100m);
        Vender(new List<VendaPagamento> { new() { Ordem = 1, Meio = "Dinheiro" } }, out var total);

        CaixaSessaoRepositorio.Suprimento(sessao.Id, 20m, "Dinheiro", "troco");
        CaixaSessaoRepositorio.Sangria(sessao.Id, 50m, "Dinheiro", "cofre");
        // Withdrawing 1000 from a drawer holding 104.5 must be refused.
        Assert.Throws<InvalidOperationException>(() => CaixaSessaoRepositorio.Sangria(sessao.Id, 1000m, "Dinheiro", ""));
        var x = CaixaSessaoRepositorio.Resumo(sessao.Id);
        Assert.Equal((100m, 20m, 50m, total), (x.Abertura, x.Suprimentos, x.Sangrias, x.RecebidoDinheiro));
        // 100 + 20 − 50 + 34.5 = 104.5 expected in the drawer.
        Assert.Equal(100m + 20m - 50m + total, x.SaldoEsperado);

        long antes = Impresso();
        App.Ui.CupomNfcePrinter.ImprimirFechamento(sessao, x, x.SaldoEsperado, false);       // leitura X
        CaixaSessaoRepositorio.Fechar(sessao.Id, x.SaldoEsperado);                             // redução Z
        var z = CaixaSessaoRepositorio.Resumo(sessao.Id);
        App.Ui.CupomNfcePrinter.ImprimirFechamento(CaixaSessaoRepositorio.Obter(sessao.Id)!, z, x.SaldoEsperado, true);
        // The Z summary after closing must match the X reading taken before it.
        Assert.Equal((x.RecebidoDinheiro, x.SaldoEsperado), (z.RecebidoDinheiro, z.SaldoEsperado));
        Assert.Null(CaixaSessaoRepositorio.Aberta());
        // More than two parts after splitting on the PostScript header means at least two print
        // jobs arrived.
        EsperarImpressao(antes, novo => novo.Split(new[] { "%!PS" }, StringSplitOptions.None).Length > 2);   // X e Z
    }

    [Fact]
    public void NotasEmitidas_OrdenadasPeloNumero_MarcadaEAQueApareceNaLinha()
    {
        // Two sales make sure the list holds at least two notes.
        for (int k = 0; k < 2; k++) Vender(new List<VendaPagamento> { new() { Ordem = 1, Meio = "Dinheiro" } }, out _);
        using var dlg = new PdvNotasDialog();
        var grade = Campo<System.Windows.Forms.DataGridView>(dlg, "_grid");
        // Sorted ascending by the third column; then the first row's checkbox cell is marked.
        grade.Sort(grade.Columns[2], System.ComponentModel.ListSortDirection.Ascending);
        grade.Rows[0].Cells[0].Value = true;
        // Alvos must return only the marked note, with the number shown in that row.
        Assert.Equal((int)grade.Rows[0].Cells[2].Value, ((List<NotaFiscal>)Chamar(dlg, "Alvos")!).Single().Numero);
    }
}
