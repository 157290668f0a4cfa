/*
 * Exercises the auxiliary screens and services against the shared test database; the Banco
 * collection makes these tests run one after another with the other database test classes. Screens
 * are driven through their private fields and handlers by reflection, so a test fills a text box
 * and calls the save method directly instead of showing the form. Records carry distinctive text
 * so assertions can pick them out among data left by other tests in the same run.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using QuaviVex.App;
using QuaviVex.App.Inicio;
using QuaviVex.App.Telas.Auxiliares;
using QuaviVex.App.Ui;
using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.Tests;

/// <summary>Auxiliares: agenda, naturezas, CFOP/NCM/CEST/municípios, SPED, Pix e XMLs.</summary>
[Collection("Banco")]
public class AuxiliaresTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs every time, but Garantir creates and
    /// seeds the database only on its first call in the run.
    /// </summary>
    public AuxiliaresTests() => BancoTeste.Garantir();

    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Only instance non-public members are found; a renamed member makes the lookup return null
    /// and the test fail with a NullReferenceException, and an exception thrown inside the invoked
    /// method arrives wrapped in a TargetInvocationException.
    /// </summary>
    static object? Chamar(object o, string metodo, params object[] args) => o.GetType().GetMethod(metodo, F)!.Invoke(o, args);
    static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, F)!.GetValue(o)!;

    [Fact]
    public void Menu_AbreCadaTelaDosAuxiliares()
    {
        // The test takes a null result as a successful login with the seeded admin account.
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        using var main = new MainForm();
        var ids = new[] { "aux.agenda", "aux.tributacoes", "aux.naturezas", "aux.cfop", "aux.ncm", "aux.cest", "aux.spedfiscal", "aux.spedcontrib", "aux.boletos", "aux.xmls" };
        foreach (var id in ids) main.Abrir(id, id);
        var abas = main.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>();
        // Single fails if a tab is missing or repeated; the assertion rejects any menu id that
        // opened AvisoFaseView instead of its own screen.
        Assert.All(ids, id => Assert.IsNotType<QuaviVex.App.Telas.AvisoFaseView>(abas.Single(p => p.Name == id).Controls[0]));
    }

    [Fact]
    public void Agenda_CompromissoSalvoConcluidoExcluido()
    {
        var c = new Compromisso { Data = "2025-05-10", Hora = "09:30", Titulo = "Visita fornecedor agenda" };
        using (var dlg = new CompromissoDialog(c))
        {
            // The dialog edits c in place: the typed title replaces the one set above, and Salvar
            // gives c its database Id.
            Campo<CaixaArredondada>(dlg, "_titulo").Text = "Entrega agenda teste";
            Chamar(dlg, "Salvar");
        }
        Assert.True(c.Id > 0);
        Assert.Equal(("2025-05-10", "Entrega agenda teste", false), (CompromissoRepositorio.Obter(c.Id)!.Data, CompromissoRepositorio.Obter(c.Id)!.Titulo, CompromissoRepositorio.Obter(c.Id)!.Concluido));
        CompromissoRepositorio.AlternarConcluido(c.Id);
        Assert.True(CompromissoRepositorio.Obter(c.Id)!.Concluido);
        Assert.Contains(CompromissoRepositorio.Listar("agenda teste"), x => x.Id == c.Id);
        CompromissoRepositorio.Excluir(c.Id);
        Assert.Null(CompromissoRepositorio.Obter(c.Id));
    }

    [Fact]
    public void Natureza_SalvaPeloDialogoEmMaiusculas()
    {
        using var dlg = new NaturezaEditDialog();
        Campo<CaixaArredondada>(dlg, "_txtDesc").Text = "Venda de mercadoria teste";
        Chamar(dlg, "Confirmar");
        Assert.Contains(NaturezaOperacaoRepositorio.Listar(somenteAtivas: false), n => n.Id == dlg.Salva.Id && n.Descricao == "VENDA DE MERCADORIA TESTE");
    }

    [Fact]
    public void TabelasFiscais_CfopCestEMunicipios()
    {
        Assert.Equal("Saída", CfopRepositorio.Buscar("5405", 1, 10).Itens.Single().Tipo);
        Assert.True(CestService.Importar() > 0);
        Assert.Contains(CestRepositorio.Buscar("cerveja", 50), c => c.Codigo == "0302100");
        Assert.Equal("3550308", MunicipioIbge.CodigoPorNome("sao paulo", "SP"));
        Assert.Equal(("Belém", "PA"), (MunicipioIbge.PorCodigo("1501402")!.Nome, MunicipioIbge.PorCodigo("1501402")!.Uf));
    }

    [Fact]
    public void Ncm_AtualizadoDoSubstitutoDoSiscomex()
    {
        // Port 0 makes the system pick a free port; the listener is stopped right away so the
        // local NCM server can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}"; l.Stop();
        using var servidor = new NcmStandIn.ServidorNcm(url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ncm.txt"));
        servidor.Iniciar();
        Environment.SetEnvironmentVariable("QUAVIVEX_NCM_URL", servidor.UrlDownload);

        var (versao, itens) = NcmService.BaixarAsync().GetAwaiter().GetResult();
        NcmRepositorio.SubstituirTodos(itens, versao);

        Assert.Equal("01/04/2025", NcmRepositorio.UltimaAtualizacao());
        Assert.All(itens, n => Assert.Equal(8, n.Codigo.Length));   // capítulos e posições ficam de fora
        Assert.Equal("Cervejas de malte.", NcmRepositorio.DescricaoDe("2203.00.00"));
        Assert.Contains(NcmRepositorio.Buscar("6109"), n => n.Codigo == "61091000");
    }

    [Fact]
    public void SpedFiscal_MesComNfeAutorizada_TemC100EContagens()
    {
        FiscalTeste.Garantir();
        var n = FiscalTeste.NotaAutorizada();
        var r = SpedFiscalService.Gerar(DateTime.Today.Year, DateTime.Today.Month);
        // Line breaks are normalized and empty lines dropped, so the last element is the 9999
        // record that ConfereContagens reads.
        var linhas = r.Texto.Replace("\r\n", "\n").Split('\n').Where(x => x.Length > 0).ToList();
        Assert.Contains(linhas, x => x.StartsWith("|C100|") && x.Contains(n.Chave));
        ConfereContagens(linhas);

        var c = SpedContribuicoesService.Gerar(DateTime.Today.Year, DateTime.Today.Month);
        ConfereContagens(c.Texto.Replace("\r\n", "\n").Split('\n').Where(x => x.Length > 0).ToList());
    }

    /// <summary>Regras do SPED: o 9900 conta cada registro, o 9999 conta todas as linhas.</summary>
    static void ConfereContagens(List<string> linhas)
    {
        // Lines start with a pipe, so field 0 is empty and field 1 is the record code:
        // "|9900|C100|1|" gives 9900 here, C100 as the counted code and 1 as its count.
        var reg = linhas.Select(x => x.Split('|')[1]).ToList();
        foreach (var r9900 in linhas.Where(x => x.StartsWith("|9900|")).Select(x => x.Split('|')))
            Assert.Equal(reg.Count(x => x == r9900[2]), int.Parse(r9900[3]));
        // The 9999 record's count must equal the number of lines, the 9999 line included.
        Assert.Equal(linhas.Count, int.Parse(linhas.Last().Split('|')[2]));
        Assert.Equal("9999", reg.Last());
    }

    [Fact]
    public void Pix_CobrancaGeradaTemBrCodeValidoEConfirma()
    {
        var conta = new ContaBancaria { Nome = "Conta Pix teste", ChavePix = "pix@loja.com.br", Ativo = true };
        conta.Id = ContaBancariaRepositorio.Salvar(conta);
        // Charges 12.5; the payload comes back in CopiaCola and its Txid is stored with the charge
        // below.
        var r = ProvedorCobrancaFactory.Para(conta).GerarPix(conta, 12.5m, "PIXTESTE01", "Fulano", "Cobranca PIXTESTE01");
        Assert.True(r.Ok, r.Mensagem);
        var p = r.CopiaCola;
        Assert.StartsWith("000201", p);
        // The payload is a run of fields written as ID, two-digit length and value: the Pix
        // account field holds the 14-character domain and then the 15-character key.
        Assert.Contains("0014br.gov.bcb.pix0115pix@loja.com.br", p);
        // Currency, amount and country fields in a row; 12.5m must be written as 12.50, length 05.
        Assert.Contains("5303986540512.505802BR", p);
        // The last four characters must be the hex CRC of everything before them.
        Assert.Equal(Crc16(p.Substring(0, p.Length - 4)), p.Substring(p.Length - 4));

        int id = CobrancaRepositorio.Salvar(new Cobranca { Tipo = "PIX", ContaId = conta.Id, Origem = "MANUAL", PagadorNome = "Fulano", Valor = 12.5m, Status = "PENDENTE", Txid = r.Txid, PixCopiaCola = p });
        CobrancaRepositorio.MarcarPaga(id);
        Assert.True(CobrancaRepositorio.Obter(id)!.Pago);
    }

    static string Crc16(string s)
    {
        // CRC-16 with polynomial 0x1021 and start value 0xFFFF, most significant bit first and no
        // final XOR; each shift is masked to 16 bits, and X4 prints four uppercase hex digits.
        int crc = 0xFFFF;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            crc ^= b << 8;
            for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc.ToString("X4");
    }

    [Fact]
    public void Xml_ImportadoEMostrado()
    {
        FiscalTeste.Garantir();
        var n = FiscalTeste.NotaAutorizada();
        var arq = Path.Combine(Path.GetTempPath(), $"nfe-{n.Chave}.xml");
        File.WriteAllText(arq, NotaFiscalRepositorio.Obter(n.Id)!.XmlAutorizado);

        using var tela = new XmlsView();
        // The path array is wrapped in object[] because Chamar takes params object[]: a bare
        // string[] would be taken as the argument list itself, one string per argument.
        Chamar(tela, "Carregar", new object[] { new[] { arq } });
        var grade = Campo<DataGridView>(tela, "_grid");
        Assert.Equal(n.Chave, grade.Rows[0].Cells[3].Value);

        using var viewer = new XmlViewerDialog(File.ReadAllText(arq), Path.GetFileName(arq));
        Chamar(viewer, "Preencher");   // o que o Load da janela faz
        Assert.Contains(n.Chave, Todos(viewer).OfType<RichTextBox>().Single().Text);
    }

    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Todos(x)));
}
