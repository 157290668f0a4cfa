/*
 * Tests for the permission, help, company, import, online store, backup, audit, update and license
 * features, calling repositories, services and forms directly against the shared test database.
 * Every test builds on the state the constructor sets up: BancoTeste.Garantir prepares the
 * database and the admin login fills the session. Some tests use reflection to reach private
 * members of ImportadorView. The store and update tests start local HTTP servers on ports found by
 * UrlLivre. Several tests change process-wide state, such as the session user, the module flags,
 * an environment variable or the license row, and put some of it back at the end.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Dapper;
using QuaviVex.App;
using QuaviVex.App.Ajuda;
using QuaviVex.App.Infra;
using QuaviVex.App.Inicio;
using QuaviVex.App.Licenca;
using QuaviVex.App.Telas.Configuracoes;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Loja;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.Tests;

/// <summary>Permissões e Configurações: usuários/grupos, ajuda, empresa, importação, loja virtual, backup,
/// auditoria, atualização e as regras da licença.</summary>
[Collection("Banco")]
public class ConfiguracoesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the database prepared
    /// and admin as the session user. Tests that log in as someone else log admin back in before
    /// they finish.
    /// </summary>
    public ConfiguracoesTests() { BancoTeste.Garantir(); LoginForm.Autenticar("admin", "admin"); }

    static string UrlLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}"; l.Stop();
        return url;
    }

    /// <summary>
    /// Runs one raw SQL statement on its own connection through Dapper's Execute. The connection is
    /// disposed at the end of the statement's scope.
    /// </summary>
    static void Sql(string sql) { using var cn = Db.Abrir(); cn.Execute(sql); }

    /// <summary>
    /// Saves a group that holds exactly one module permission, with Visualizar and Inserir set and
    /// every other flag left at its default, plus the PDV permission "Cancelar item". Returns the
    /// new group id.
    /// </summary>
    static int GrupoSo(string nome, string modulo) => GrupoRepositorio.Salvar(
        new Grupo { Descricao = nome, DescontoMaximo = 5m, PdvPermissoes = "Cancelar item" },
        new[] { new GrupoPermissao { Modulo = modulo, Visualizar = true, Inserir = true } });

    [Fact]
    public void Grupo_SalvoComPermissoesDeModuloEPdv()
    {
        int id = GrupoSo("Estoquistas", "Produtos");
        // Assert.Single shows that exactly one permission row is stored. Excluir was never set, so
        // it must read back as false.
        var p = Assert.Single(GrupoRepositorio.Permissoes(id));
        Assert.True(p.Modulo == "Produtos" && p.Visualizar && p.Inserir && !p.Excluir);
        Assert.Equal("Cancelar item", GrupoRepositorio.Obter(id)!.PdvPermissoes);
    }

    [Fact]
    public void Usuario_DeGrupoSemClientes_NaoAbreClientes_EAdminNaoSeExclui()
    {
        int grupo = GrupoSo("Só produtos", "Produtos");
        UsuarioRepositorio.Salvar(new Usuario { Nome = "Rita", Login = "rita", SenhaHash = Seguranca.Hash("123"), GrupoId = grupo });
        // A null result means the login succeeded. It also switches the session to this user, so
        // the PodeAbrir checks below use her group's permissions.
        Assert.Null(LoginForm.Autenticar("rita", "123"));
        // The menu ids map to modules: "cad.clientes" needs the Clientes module, which her group
        // lacks, while "cad.produtos" matches the module the group was given.
        Assert.False(MainForm.PodeAbrir("cad.clientes"));
        Assert.True(MainForm.PodeAbrir("cad.produtos"));

        // Deleting admin's own user is attempted without expecting an exception. The next
        // assertion proves admin can still authenticate afterwards.
        UsuarioRepositorio.Excluir(UsuarioRepositorio.Autenticar("admin", "admin")!.Id);
        Assert.NotNull(UsuarioRepositorio.Autenticar("admin", "admin"));
        // Makes admin the session user again, because the login above replaced it with the new
        // user.
        LoginForm.Autenticar("admin", "admin");
    }

    [Fact]
    public void Ajuda_BuscaAchaArtigo_EF1DeTodaTelaApontaParaArtigoExistente()
    {
        // The query has no accents and is still expected to rank the license article first. The
        // uppercase "BACKUP" query below shows that matching ignores case.
        Assert.Equal("cfg-licenca", AjudaCentralForm.Pesquisar("licenca avaliacao").First().Id);
        Assert.Contains(AjudaCentralForm.Pesquisar("BACKUP"), a => a.Id == "cfg-backup");
        // Every screen's F1 target in TelaParaArtigo must resolve to an existing article, so no
        // help key points to nothing.
        Assert.All(AjudaConteudo.TelaParaArtigo.Values, id => Assert.NotNull(AjudaConteudo.Buscar(id)));
        using var f = new AjudaCentralForm();
        f.MostrarArtigo("loc-visao-geral");
        Assert.Equal("loc-visao-geral", f.Atual!.Id);
    }

    [Fact]
    public void Empresa_SalvaELida_ELocacaoDesligadaSomeDoMenu()
    {
        var emp = EmpresaRepositorio.Atual();
        emp.NomeFantasia = "Mercadinho Teste";
        EmpresaRepositorio.Salvar(emp);
        Assert.Equal("Mercadinho Teste", EmpresaRepositorio.Atual().NomeFantasia);

        // Builds a MainForm with the rental module switched on or off, checks that the title
        // carries the saved fantasy name, and returns the trimmed button texts of the form's
        // single FlowLayoutPanel. The last call leaves ModulosConfig.LocacaoAtivo false.
        List<string> Menu(bool locacao)
        {
            ModulosConfig.LocacaoAtivo = locacao;
            using var main = new MainForm();
            Assert.Contains("Mercadinho Teste", main.Text);
            return main.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Select(b => b.Text.Trim()).ToList();
        }
        Assert.Contains("Locação", Menu(true));
        Assert.DoesNotContain("Locação", Menu(false));
    }

    [Fact]
    public void Importador_CsvDeClientes()
    {
        var csv = Path.GetTempFileName();
        // The CSV has a semicolon-separated header and one row, with a formatted CPF and the state
        // written in lowercase, to test normalization on import.
        File.WriteAllText(csv, "CPF/CNPJ;Nome;Cidade;UF\n390.533.447-05;Joana Importada;Marabá;pa\n");
        using var tela = new ImportadorView();
        var t = typeof(ImportadorView);
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // LerCsv is private and static, so it is invoked with a null target. It returns a tuple
        // read dynamically: Item1 holds the column names and Item2 the rows.
        dynamic lido = t.GetMethod("LerCsv", F)!.Invoke(null, new object[] { csv })!;
        // Fills the view's private column and row fields and builds the column map, the same state
        // the screen has after loading a file. ImportarPessoa needs this state.
        t.GetField("_colunas", F)!.SetValue(tela, lido.Item1);
        t.GetField("_linhas", F)!.SetValue(tela, lido.Item2);
        t.GetMethod("MontarMapa", F)!.Invoke(tela, null);
        // Each row must import with the result "Ok". The two true arguments are passed exactly as
        // given.
        foreach (string[] l in (List<string[]>)lido.Item2)
            Assert.Equal("Ok", t.GetMethod("ImportarPessoa", F)!.Invoke(tela, new object[] { l, true, true })!.ToString());
        // The lookup uses only the digits of the CPF, so the punctuation was stripped on import.
        // The assertion also expects the state upper-cased and the city kept with its accent.
        var c = ClienteRepositorio.ObterPorDocumento("39053344705");
        Assert.True(c is { RazaoSocial: "Joana Importada", Municipio: "Marabá", Uf: "PA" });
    }

    [Fact]
    public void ImportadorSistemaExterno_MesmaVendaEmDoisTerminais_ImportaAsDuasParcelas()
    {
        // A database file with a unique name in temp, so runs do not share the external source.
        var arq = Path.Combine(Path.GetTempPath(), $"sistema-externo-{Guid.NewGuid():N}.db");
        // A random sale number keeps this run's rows apart from rows imported earlier into the
        // shared database. That matters because a repeated import skips rows it already holds.
        int num = new Random().Next(100000, 999999);
        // Pooling=False makes disposing the connection release the file, so the importer can open
        // it afterwards.
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + arq + ";Pooling=False"))
        {
            cn.Open();
            cn.Execute("CREATE TABLE DNF (TERMINAL, NUMERO, NOMEADQUIRENTE, CPFCNPJADQUIRENTE, DATAEMISSAO, CANCELADO); CREATE TABLE DNFPARCELASPRAZO (TERMINAL, NUMERO, ORDEM, VALOR, VENCIMENTO)");
            // The same sale number is written under terminals 1 and 2, each with one installment
            // of 50.0. Terminal and number together identify a sale.
            foreach (var t in new[] { 1, 2 })
                cn.Execute("INSERT INTO DNF VALUES (@t, @num, 'Ana', '', '2024-01-10', 0); INSERT INTO DNFPARCELASPRAZO VALUES (@t, @num, 1, 50.0, '2024-02-10')", new { t, num });
        }
        // Both installments become receivables, which shows the terminal is part of the match.
        // Running the import again adds none.
        Assert.Equal(2, ImportadorSistemaExterno.Importar(arq, false, false, true, true).Receber);
        Assert.Equal(0, ImportadorSistemaExterno.Importar(arq, false, false, true, true).Receber);   // de novo: as duas já estão
    }

    [Fact]
    public void Importador_CsvComQuebraDeLinhaEntreAspas_FicaNumRegistro()
    {
        var csv = Path.GetTempFileName();
        // The quoted Observações field contains a CRLF. Outside quotes that would start a new
        // record.
        File.WriteAllText(csv, "CPF/CNPJ;Nome;Observações;UF\r\n529.982.247-25;Ana Aspas;\"linha 1\r\nlinha 2\";PA\r\n");
        dynamic lido = typeof(ImportadorView).GetMethod("LerCsv", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { csv })!;
        // LerCsv must return a single record, with the line break inside the quotes turned into
        // "\n" and the quotes removed.
        Assert.Equal(new[] { "529.982.247-25", "Ana Aspas", "linha 1\nlinha 2", "PA" }, Assert.Single((List<string[]>)lido.Item2));
    }

    [Fact]
    public async Task LojaVirtual_EnviaCatalogo_EPedidoFeitoNaLojaViraOrcamento()
    {
        var url = UrlLivre();
        // Starts a local store server. The QUAVIVEX_LOJA_URL environment variable then points
        // LojaVirtualService at it.
        using var loja = new LojaVirtualStandIn.ServidorLoja(url);
        loja.Iniciar();
        Environment.SetEnvironmentVariable("QUAVIVEX_LOJA_URL", url);
        Assert.True((await LojaVirtualService.AtivarComCodigoAsync(loja.CodigoAtivacao)).ok);
        Assert.False((await LojaVirtualService.AtivarComCodigoAsync(loja.CodigoAtivacao)).ok); // código de uso único

        // The expected total below follows from PrecoVenda 12.5. The barcode is the code the web
        // order uses to refer to this product.
        var pid = ProdutoRepositorio.Salvar(new Produto { Codigo = "LOJA-1", CodigoBarras = "7890000000017", Nome = "Caneca da loja", PrecoVenda = 12.5m });
        Assert.True((await LojaVirtualService.SincronizarCatalogoAsync()).ok);
        // The server keeps the catalog keyed by the product id as text, and the product name
        // arrives in the "descricao" field.
        Assert.Equal("Caneca da loja", (string?)loja.Produtos[pid.ToString()]["descricao"]);

        // Places an order straight on the server's panel endpoint as form fields, as a shopper
        // would on the site.
        using (var http = new HttpClient())
            (await http.PostAsync(url + "/painel/pedidos", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["cliente"] = "Cliente Web", ["codigo"] = "7890000000017", ["quantidade"] = "2" }))).EnsureSuccessStatusCode();
        // Pulling orders must create exactly one quote, and the server must then flag that order
        // as Baixado.
        var (ok, criados, _) = await LojaVirtualService.PuxarPedidosAsync();
        Assert.True(ok && criados == 1);
        Assert.True(loja.Pedidos.Single().Baixado);
        using var cn = Db.Abrir();
        // The quote is found by type ORCAMENTO, origin LOJA and the number the server recorded.
        // Its expected total is 2 × 12.5 = 25.
        var orc = cn.QuerySingle<(string ClienteNome, decimal ValorTotal)>(
            "SELECT ClienteNome, ValorTotal FROM Vendas WHERE Tipo='ORCAMENTO' AND OrigemTipo='LOJA' AND Numero=@n",
            new { n = int.Parse(loja.Pedidos.Single().NumeroOrcamento) });
        Assert.Equal(("Cliente Web", 25m), orc);
        // Switches the store integration off, so tests that run later do not see it active.
        LojaVirtualConfig.Ativo = false;
    }

    [Fact]
    public void Backup_PgDumpGravaOArquivo()
    {
        // Points the saved connection settings at the test database, which BackupService uses when
        // it runs pg_dump.
        new ConexaoConfig { Host = "127.0.0.1", Database = BancoTeste.Nome, Usuario = "postgres", Senha = "postgres" }.Salvar();
        BackupService.Pasta = Path.Combine(Path.GetTempPath(), "quavivex-backup-teste");
        // Executar reports success as a bool and returns a message, which is shown if the
        // assertion fails.
        Assert.True(BackupService.Executar(out var msg), msg);
        // Earlier runs may leave files in the same folder, so the last matching name in sorted
        // order is checked.
        var arquivo = Directory.GetFiles(BackupService.Pasta, "quavivex_*.backup").OrderBy(f => f).Last();
        Assert.True(new FileInfo(arquivo).Length > 1000);
        Assert.StartsWith("PGDMP", File.ReadAllText(arquivo).Substring(0, 5)); // formato custom do pg_dump
    }

    [Fact]
    public void Auditoria_FiltraPorUsuario()
    {
        // Registrar records the current Sessao.Usuario as the author. Two entries are written
        // under different users with the same module and action.
        Sessao.Usuario = "auditada"; AuditoriaRepositorio.Registrar("Caixa", "SANGRIA", "Caixa", 1, "Sangria de teste");
        Sessao.Usuario = "outra"; AuditoriaRepositorio.Registrar("Caixa", "SANGRIA", "Caixa", 2, "Outra sangria");
        // Both entries match the lowercase text "sangria", so only the user filter explains why
        // exactly one row comes back.
        var linhas = AuditoriaRepositorio.Buscar("auditada", "Caixa", null, DateTime.Today, DateTime.Today, "sangria");
        Assert.Equal("Sangria de teste", Assert.Single(linhas).Descricao);
        Assert.Contains("auditada", AuditoriaRepositorio.Usuarios());
        // Makes admin the session user again after the audit names were set by hand.
        LoginForm.Autenticar("admin", "admin");
    }

    [Fact]
    public async Task Atualizacao_VeVersaoNova_EBaixaOPacoteAteOPassoDoWindows()
    {
        // Builds the update package from the app's own executable and core library, copied from
        // the test output folder.
        var pasta = Path.Combine(Path.GetTempPath(), "quavivex-pacote-teste");
        Directory.CreateDirectory(pasta);
        foreach (var f in new[] { "QuaviVex.exe", "QuaviVex.Core.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(pasta, f), true);
        // The local update server announces version 99.1.0, which is higher than the running one,
        // and serves the package folder.
        using var srv = new AtualizacaoStandIn.ServidorAtualizacao(UrlLivre(), "99.1.0", pasta, "Correções");
        srv.Iniciar();

        var info = await AtualizacaoService.VerificarAsync(srv.UrlVersao);
        Assert.Equal(new Version(99, 1, 0), info!.Versao);
        Assert.True(Atualizador.EhPacoteAutomatico(info.Url));
        // The apply step is expected to throw PlatformNotSupportedException. The check below
        // proves the package was already downloaded and unpacked into temp before that.
        var erro = await Assert.ThrowsAsync<PlatformNotSupportedException>(() => Atualizador.BaixarEAplicarAsync(info.Url));
        Assert.Contains("só roda no Windows", erro.Message);
        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "hg-update", "conteudo", "QuaviVex.Core.dll")));
    }

    [Fact]
    public void Licenca_AvaliacaoDe7Dias_DepoisSoATelaDeLicenca_SerialERecusado_AssinaturaFalsaEAdulterada()
    {
        var s = LicencaServico.Atual();
        // A fresh installation reports a trial with 7 days left.
        Assert.Equal((EstadoLicenca.Trial, 7), (s.Estado, s.DiasRestantes));
        try
        {
            // Moving the trial start back 8 days puts it past the 7-day trial, so the state
            // becomes Expirado.
            Sql("UPDATE Licenca SET TrialInicio = CURRENT_DATE - 8");
            Assert.Equal(EstadoLicenca.Expirado, LicencaServico.Atual().Estado);
            using (var main = new MainForm())
            {
                // While the license is expired, the main form may open only the "cfg.assinatura"
                // tab.
                var abas = main.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Name);
                Assert.Equal(new[] { "cfg.assinatura" }, abas);
                Assert.Contains("Avaliação encerrada", main.Text);
            }
            Sql("UPDATE Licenca SET TrialInicio = CURRENT_DATE");

            // A serial-style key is refused. So is a base64 text of 256 bytes, and the state stays
            // Trial.
            Assert.False(LicencaServico.Ativar("dono@loja.example", "ABCD-EFGH-JKLM-NPQR").ok);
            Assert.False(LicencaServico.Ativar("dono@loja.example", Convert.ToBase64String(new byte[256])).ok);
            Assert.Equal(EstadoLicenca.Trial, LicencaServico.Atual().Estado);

            // Writes an activation straight through the server-side repository with
            // "assinatura-falsa" as its signature. LicencaServico must detect this as Adulterado.
            LicencaServidorRepositorio.Ativar("dono@loja.example", Convert.ToBase64String(new byte[256]), LicencaServico.CodigoInstalacao,
                DateTime.Today.AddYears(1), "assinatura-falsa");
            Assert.Equal(EstadoLicenca.Adulterado, LicencaServico.Atual().Estado);
        }
        finally
        {
            // Always runs, even after a failed assertion, so the revoked license and the trial
            // start reset to today leave the database in trial state for other tests.
            LicencaServidorRepositorio.Revogar();
            Sql("UPDATE Licenca SET TrialInicio = CURRENT_DATE, ValidoAte = NULL");
        }
    }
}
