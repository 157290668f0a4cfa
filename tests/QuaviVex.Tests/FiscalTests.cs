/*
 * Sets up a fiscal environment shared by every fiscal test and then checks document emission and
 * events against it. FiscalTeste does the one-time work inside a Lazy (a local SEFAZ server on a
 * free port, announced through an environment variable, and two openssl certificates), and then,
 * on every Garantir call, rewrites the company and the fiscal configuration. Helpers create a
 * stocked product, an optional customer and a sale, or a sale already authorized as a note, so
 * each test can start from an authorized document. The tests cover NF-e and NFC-e emission,
 * duplicate numbering, cancellation, correction letters, number voiding, service status, bad
 * certificate passwords, the recipient's distribution and manifestation, MDF-e events and NFS-e
 * emission and cancellation, asserting on the returned status codes and the stored XML.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.Tests;

/// <summary>Ambiente fiscal dos testes: substituto da SEFAZ/NFS-e em processo (porta livre, apontado por
/// QUAVIVEX_SEFAZ_URL), certificados A1 autoassinados (openssl) da empresa e de um fornecedor, e a empresa
/// com a configuração fiscal gravadas pelos repositórios.</summary>
public static class FiscalTeste
{
    /// <summary>
    /// CNPJs and CPF of the company, supplier and customer, plus the password used for both
    /// generated certificates.
    /// </summary>
    public const string CnpjEmpresa = "11222333000181", CnpjFornecedor = "11444777000161", CpfCliente = "52998224725", Senha = "1234";
    /// <summary>
    /// Empty until Pronto has run, so Garantir must be called before these paths are read.
    /// </summary>
    public static string PfxEmpresa = "", PfxFornecedor = "";

    /// <summary>
    /// The Lazy makes the server start and certificate creation happen only once per process,
    /// however many test classes call Garantir.
    /// </summary>
    static readonly Lazy<bool> Pronto = new(() =>
    {
        BancoTeste.Garantir();
        // Lets the OS pick a free port, then frees it for the local server to take over.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}"; l.Stop();
        // Set before the server starts so every fiscal service built afterwards sends its calls to
        // this local address.
        Environment.SetEnvironmentVariable("QUAVIVEX_SEFAZ_URL", url);
        new SefazStandIn.ServidorSefaz(url).Iniciar();

        var pasta = Path.Combine(Path.GetTempPath(), "quavivex-fiscal-teste");
        Directory.CreateDirectory(pasta);
        // The certificate subject is the company name followed by a colon and its CNPJ.
        PfxEmpresa = CriarPfx(pasta, "empresa", "EMPRESA TESTE LTDA:" + CnpjEmpresa);
        PfxFornecedor = CriarPfx(pasta, "fornecedor", "FORNECEDOR TESTE SA:" + CnpjFornecedor);
        return true;
    });

    /// <summary>Servidor e certificados uma vez; empresa e certificado/CSC regravados a cada teste (a numeração fica).</summary>
    public static void Garantir()
    {
        // Reading Value forces the one-time setup before the company and configuration are
        // written.
        _ = Pronto.Value;
        var emp = EmpresaRepositorio.Atual();
        emp.Cnpj = CnpjEmpresa; emp.RazaoSocial = "EMPRESA TESTE LTDA"; emp.InscricaoEstadual = "111222333444";
        emp.InscricaoMunicipal = "12345"; emp.RegimeTributario = "Lucro Presumido"; emp.Logradouro = "Rua A";
        emp.Numero = "10"; emp.Bairro = "Centro"; emp.CodMunicipio = "3550308"; emp.Municipio = "São Paulo";
        emp.Cep = "01001000"; emp.Uf = "SP";
        EmpresaRepositorio.Salvar(emp);

        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        // Points the configuration at the company's generated certificate with the shared
        // password.
        cfg.Ambiente = 2; cfg.CertificadoTipo = "A1"; cfg.CertificadoArquivo = PfxEmpresa; cfg.CertificadoSenha = Senha;
        cfg.CscToken = "CSC-TESTE-0123456789"; cfg.CscId = 1;
        ConfiguracaoFiscalRepositorio.Salvar(cfg);
    }

    static string CriarPfx(string pasta, string nome, string titular)
    {
        // The key and certificate keep the .pem name, and the PKCS#12 output goes to a separate
        // .pfx.
        string pem = Path.Combine(pasta, nome + ".pem"), pfx = Path.Combine(pasta, nome + ".pfx");
        Rodar($"req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/CN={titular}\" -keyout \"{pem}\" -out \"{pem}.crt\"");
        Rodar($"pkcs12 -export -in \"{pem}.crt\" -inkey \"{pem}\" -out \"{pfx}\" -passout pass:{Senha} " +
              "-certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1"); // PBE legada: o Mono lê
        return pfx;
    }

    static void Rodar(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true })!;
        // Reading stderr to the end before WaitForExit keeps the process from blocking on a full
        // pipe.
        var erro = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit stops setup with the openssl arguments and its error text.
        if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + ": " + erro);
    }

    public static int NovaVenda(bool pdv = false)
    {
        // A random eight-character suffix keeps product codes unique across runs; the product gets
        // 10 units of stock so a sale of 2 leaves 8.
        int prod = ProdutoRepositorio.Salvar(new Produto { Codigo = "F" + Guid.NewGuid().ToString("N")[..8], Nome = "Camiseta", Ncm = "61091000", PrecoVenda = 25m });
        MovimentacaoEstoqueRepositorio.Entrada(prod, 10m, "teste fiscal");
        // For a point-of-sale sale no customer is registered; the CPF goes only into ClienteDoc
        // and the origin is marked PDV.
        int cli = pdv ? 0 : ClienteRepositorio.Salvar(new Cliente
        {
            TipoPessoa = "F", CpfCnpj = CpfCliente, RazaoSocial = "Cliente Teste", Logradouro = "Rua B", Numero = "5",
            Bairro = "Centro", CodMunicipio = "3550308", Municipio = "São Paulo", Uf = "SP", Cep = "01002000",
        });
        // 2 units at 25 = 50, matching the single cash payment.
        return VendaRepositorio.Salvar(new Venda
        {
            Tipo = "FATURAMENTO", Data = DateTime.Now.ToString("dd/MM/yyyy"), ClienteId = cli, ClienteNome = "Cliente Teste",
            ClienteDoc = pdv ? CpfCliente : "", OrigemTipo = pdv ? "PDV" : "", Status = "ABERTO",
        }, new[] { new VendaItem { TipoItem = "P", RefId = prod, Descricao = "Camiseta", Quantidade = 2m, ValorUnitario = 25m } },
           new[] { new VendaPagamento { Meio = "Dinheiro", Valor = 50m } });
    }

    public static NotaFiscal NotaAutorizada()
    {
        var n = NotaFiscalService.EmitirDaVenda(NovaVenda());
        // On failure the message shows the returned status code and reason.
        Assert.True(n.Status == "AUTORIZADA", $"cStat {n.CStat}: {n.Motivo}");
        return n;
    }

    /// <summary>
    /// Builds the engine configuration from the current fiscal settings for the state "SP".
    /// </summary>
    public static ConfiguracaoEmpresa Motor() => ConfiguracaoFiscalRepositorio.Atual().ParaMotor("SP");
}

[Collection("Banco")]
public class FiscalTests
{
    /// <summary>
    /// Every test rewrites the company and fiscal configuration before it runs.
    /// </summary>
    public FiscalTests() => FiscalTeste.Garantir();

    /// <summary>
    /// Reads the current stock of the product in the sale's first item.
    /// </summary>
    static decimal Saldo(int vendaId) => ProdutoRepositorio.Obter(VendaRepositorio.Itens(vendaId)[0].RefId)!.Saldo;

    [Fact]
    public void EmitirDaVenda_AutorizaGravaNfeProcEBaixaEstoque()
    {
        int venda = FiscalTeste.NovaVenda();
        var n = NotaFiscalService.EmitirDaVenda(venda);

        Assert.Equal(("AUTORIZADA", 100), (n.Status, n.CStat));
        // The access key must be exactly 44 characters long.
        Assert.Equal(44, n.Chave.Length);
        var gravada = NotaFiscalRepositorio.Obter(n.Id)!;
        Assert.Contains("<nfeProc", gravada.XmlAutorizado);
        Assert.Contains($"<nProt>{n.Protocolo}</nProt>", gravada.XmlAutorizado);
        // Reading the stored authorized XML back gives the same key the service returned.
        Assert.Equal(n.Chave, NfceXml.Ler(gravada.XmlAutorizado).Chave);
        // Authorization moves stock out: 10 − 2 = 8, and the sale is marked as completed.
        Assert.Equal(8m, Saldo(venda));
        Assert.True(VendaRepositorio.Obter(venda)!.Efetivado);
    }

    [Fact]
    public void EmitirDaVenda_NumeroRepetido_Rejeita204EQueimaONumero()
    {
        var n = FiscalTeste.NotaAutorizada();
        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        // Sets the next number back to one already authorized, so the next emission repeats it.
        cfg.ProximoNumero = n.Numero;
        ConfiguracaoFiscalRepositorio.Salvar(cfg);

        int venda = FiscalTeste.NovaVenda();
        var dup = NotaFiscalService.EmitirDaVenda(venda);

        Assert.Equal(("REJEITADA", 204), (dup.Status, dup.CStat));
        // The rejected number is consumed anyway: the counter moves on to one past it.
        Assert.Equal(n.Numero + 1, ConfiguracaoFiscalRepositorio.Atual().ProximoNumero);
        // Stock stays at 10 because the rejected note did not move it.
        Assert.Equal(10m, Saldo(venda));
    }

    [Fact]
    public void EmitirNfceDaVenda_AutorizaComQrCode()
    {
        var n = NotaFiscalService.EmitirNfceDaVenda(FiscalTeste.NovaVenda(pdv: true));

        // Model "65" is checked together with authorization.
        Assert.Equal(("AUTORIZADA", "65"), (n.Status, n.Modelo));
        var danfce = NfceXml.Ler(n.XmlAutorizado);
        // The QR code URL must carry the note's key right after "p=".
        Assert.Contains("p=" + n.Chave + "|2|2|1|", danfce.QrCodeUrl);
        Assert.Equal(n.Protocolo, danfce.Protocolo);
    }

    [Fact]
    public void CancelarNota_RegistraEventoECancelaNotaEVenda()
    {
        var n = FiscalTeste.NotaAutorizada();
        // Tries to cancel using a protocol that is not the note's, which must be rejected with
        // 222.
        var errado = new NfeEventoService(EmpresaRepositorio.Atual(), FiscalTeste.Motor())
            .Cancelar(n.Chave, "135000000000000", "Protocolo que não é o da nota");
        Assert.Equal(222, errado.CStat);

        var ev = NotaFiscalService.CancelarNota(n.Id, "Cliente desistiu da compra");

        Assert.Equal(135, ev.CStat);
        Assert.Contains("<procEventoNFe", ev.XmlProc);
        Assert.Equal("CANCELADA", NotaFiscalRepositorio.Obter(n.Id)!.Status);
        // Canceling the note also cancels the sale it came from.
        Assert.Equal("CANCELADO", VendaRepositorio.Obter(n.VendaId)!.Status);
    }

    [Fact]
    public void CartaCorrecao_SequenciaUmEDepoisDois()
    {
        var n = FiscalTeste.NotaAutorizada();
        var e1 = NotaFiscalService.CartaCorrecao(n.Id, "Corrige o endereço de entrega: Rua B, 5");
        var e2 = NotaFiscalService.CartaCorrecao(n.Id, "Corrige o complemento: fundos, casa 2");

        // Each correction letter on the same note takes the next sequence number, starting at 1.
        Assert.Equal((1, 135), (e1.SeqEvento, e1.CStat));
        Assert.Equal((2, 135), (e2.SeqEvento, e2.CStat));
        Assert.Equal(2, NotaFiscalEventoRepositorio.DaNota(n.Id).Count);
    }

    [Fact]
    public void InutilizarNumeracao_Homologa102EFaixaRepetidaRejeita()
    {
        // Voids numbers 9000 to 9005; the returned XML must carry a signature.
        var r = NotaFiscalService.InutilizarNumeracao(55, 1, 9000, 9005, "Falha no sistema pulou a numeração");
        Assert.Equal((true, 102), (r.Sucesso, r.CStat));
        Assert.Contains("<Signature", r.XmlProc);

        // 9003–9004 falls inside the range already voided, so this request fails with 256.
        var de_novo = NotaFiscalService.InutilizarNumeracao(55, 1, 9003, 9004, "Falha no sistema pulou a numeração");
        Assert.Equal((false, 256), (de_novo.Sucesso, de_novo.CStat));
    }

    [Fact]
    public void ConsultarStatus_Online107()
    {
        var r = new SefazService(FiscalTeste.Motor()).ConsultarStatus();
        Assert.Equal((true, 107), (r.Online, r.CStat));
    }

    [Fact]
    public void CertificadoComSenhaErrada_DaMensagemClara()
    {
        var motor = FiscalTeste.Motor();
        // Changes only the engine copy built here; the saved configuration keeps the right
        // password.
        motor.CertificadoSenha = "errada";
        var ex = Assert.ThrowsAny<Exception>(() => new SefazService(motor).ConsultarStatus());
        Assert.Contains("senha incorreta", ex.Message);
    }

    [Fact]
    public void MdeConsultar_GravaNotaDoFornecedorEManifestar()
    {
        // o fornecedor (outro CNPJ, outro certificado) emite uma NF-e destinada à empresa
        var fornecedor = new Empresa
        {
            Cnpj = FiscalTeste.CnpjFornecedor, RazaoSocial = "FORNECEDOR TESTE SA", InscricaoEstadual = "999888777666",
            RegimeTributario = "Simples Nacional", Logradouro = "Av C", Numero = "1", Bairro = "Centro",
            CodMunicipio = "3304557", Municipio = "Rio de Janeiro", Cep = "20000000", Uf = "RJ",
        };
        // The supplier uses its own certificate and state, so the note is issued by another CNPJ
        // addressed to the company.
        var cfgForn = new ConfiguracaoEmpresa { Uf = Unimake.Business.DFe.Servicos.UFBrasil.RJ, CertificadoArquivo = FiscalTeste.PfxFornecedor, CertificadoSenha = FiscalTeste.Senha };
        var r = new NfeEmissaoService(fornecedor, cfgForn).Emitir(new NfeEmissao
        {
            Numero = 77, Serie = 1, NaturezaOperacao = "VENDA", ConsumidorFinal = false, IndicadorIeDestinatario = 1,
            Destinatario = new Cliente
            {
                TipoPessoa = "J", CpfCnpj = FiscalTeste.CnpjEmpresa, RazaoSocial = "EMPRESA TESTE LTDA", InscricaoEstadual = "111222333444",
                Logradouro = "Rua A", Numero = "10", Bairro = "Centro", CodMunicipio = "3550308", Municipio = "São Paulo", Uf = "SP",
            },
            Itens = { new NfeItem { Codigo = "X1", Descricao = "Tecido", Ncm = "52081100", Cfop = "6102", Quantidade = 3, ValorUnitario = 40m, Csosn = "102" } },
        });
        // 3 units at 40 give the 120 value checked once the distribution is read.
        Assert.True(r.Autorizado, r.Motivo);

        // The distribution query must store the supplier's note under its key as a complete
        // document.
        var res = new MdeDistribuicaoService().Consultar();

        Assert.True(res.Ok, res.Mensagem);
        var doc = MDeRepositorio.Obter(r.Chave)!;
        Assert.Equal((FiscalTeste.CnpjFornecedor, 120m, "completo"), (doc.CnpjEmit, doc.Valor, doc.TipoDoc));
        // A second query right after the first returns status 137 in its message.
        Assert.Contains("cStat 137", new MdeDistribuicaoService().Consultar().Mensagem);   // fila já lida

        var svc = new NfeEventoService(EmpresaRepositorio.Atual(), FiscalTeste.Motor());
        Assert.Equal(135, svc.Manifestar(r.Chave, TipoManifestacao.Ciencia).CStat);
        // Repeating the same manifestation on the same key returns 573 instead of 135.
        Assert.Equal(573, svc.Manifestar(r.Chave, TipoManifestacao.Ciencia).CStat);
    }

    static MdfeEmissaoResultado EmitirMdfe()
    {
        var emp = EmpresaRepositorio.Atual();
        // Each MDF-e carries the key of a freshly authorized NF-e, so every call also emits a new
        // note.
        var r = new MdfeEmissaoService(emp, FiscalTeste.Motor()).Emitir(new MdfeEmissao
        {
            Numero = MdfeRepositorio.ProximoNumero(1, 2), UfIni = "SP", UfFim = "BA", CodMunCarrega = "3550308", MunCarrega = "São Paulo",
            CodMunDescarga = "2927408", MunDescarga = "Salvador", ValorCarga = 1500m, PesoKg = 320m,
            Veiculo = new Veiculo { Placa = "ABC1D23", Tara = 4000, CapacidadeKg = 8000, CapacidadeM3 = 40, TipoRodado = "02", TipoCarroceria = "02", Uf = "SP" },
            Condutor = new Motorista { Nome = "Motorista Um", Cpf = FiscalTeste.CpfCliente },
            ChavesNfe = { FiscalTeste.NotaAutorizada().Chave }, ProdutoPredominante = "Confecções", NcmProduto = "61091000",
            CepCarrega = "01001000", CepDescarga = "40010000",
        });
        Assert.True(r.Autorizado, $"cStat {r.CStat}: {r.Motivo}");
        // The document number is read from the nine digits at offset 25 of the returned key.
        MdfeRepositorio.Inserir(new MdfeArmazenado
        {
            Numero = int.Parse(r.Chave.Substring(25, 9)), Chave = r.Chave, UfIni = "SP", UfFim = "BA", Situacao = "Autorizado",
            CStat = r.CStat, Protocolo = r.Protocolo, XmlAssinado = r.XmlAssinado, XmlAutorizado = r.XmlAutorizado, Ambiente = 2,
        });
        return r;
    }

    [Fact]
    public void Mdfe_EmitirIncluirCondutorEncerrarECancelar()
    {
        var a = EmitirMdfe();
        Assert.Contains("<qrCodMDFe>", a.XmlAutorizado);
        // The route runs from SP to BA, and the authorized XML must list MG as a state crossed on
        // the way.
        Assert.Contains("<UFPer>MG</UFPer>", a.XmlAutorizado);   // percurso SP → MG → BA
        var svc = new MdfeEventoService(EmpresaRepositorio.Atual(), FiscalTeste.Motor());

        Assert.Equal(135, svc.IncluirCondutor(a.Chave, "Motorista Dois", "11144477735").CStat);
        Assert.Equal(135, svc.Encerrar(a.Chave, a.Protocolo, DateTime.Today, "BA", "2927408").CStat);
        // The first MDF-e was closed just above, so canceling it is refused with 631.
        Assert.Equal(631, svc.Cancelar(a.Chave, a.Protocolo, "Viagem já foi encerrada antes").CStat);

        var b = EmitirMdfe();
        // A second MDF-e that was never closed can be canceled, and the result carries the event
        // process XML.
        var canc = svc.Cancelar(b.Chave, b.Protocolo, "Carga não embarcou no veículo");
        Assert.True(canc.Sucesso, canc.Motivo);
        Assert.Contains("<procEventoMDFe", canc.XmlProc);
        // Both MDF-e remain stored, whether closed or canceled.
        Assert.Equal(2, MdfeRepositorio.Listar().Count(m => m.Chave == a.Chave || m.Chave == b.Chave));
    }

    [Fact]
    public void Nfse_EmitirGravarECancelar()
    {
        var emp = EmpresaRepositorio.Atual();
        var e = new NfseEmissao
        {
            NumeroDps = NfseRepositorio.ProximoNumeroDps("1"), Serie = "1", CodTribNacional = "010701",
            Discriminacao = "Suporte técnico em informática", ValorServico = 150, Aliquota = 2,
            Tomador = new NfseTomador { TipoPessoa = "F", CpfCnpj = FiscalTeste.CpfCliente, RazaoSocial = "Cliente Teste" },
        };
        var r = new NfseEmissaoService(emp, FiscalTeste.Motor()).Emitir(e);
        Assert.True(r.Autorizado, r.Motivo);
        // The service's access key must be 50 characters long.
        Assert.Equal(50, r.ChaveAcesso.Length);
        int id = NfseRepositorio.Salvar(new NotaServico
        {
            NumeroDps = e.NumeroDps, ChaveAcesso = r.ChaveAcesso, NumeroNfse = r.NumeroNfse, CStat = r.CStat,
            ValorServico = e.ValorServico, XmlDps = r.XmlDpsAssinada, XmlNfse = r.XmlNfse,
        });
        Assert.Contains("<nNFSe>" + r.NumeroNfse + "</nNFSe>", NfseRepositorio.Obter(id)!.XmlNfse);
        // Emitting again with the same DPS number is refused.
        Assert.Contains("DPS já utilizada", new NfseEmissaoService(emp, FiscalTeste.Motor()).Emitir(e).Motivo);

        var canc = new NfseCancelamentoService(emp, FiscalTeste.Motor()).Cancelar(r.ChaveAcesso, 2, "Serviço não foi prestado");
        Assert.True(canc.Ok, canc.Motivo);
        // The cancellation protocol starts with "EVT" followed by the access key.
        Assert.StartsWith("EVT" + r.ChaveAcesso, canc.Protocolo);
        // The local record is marked canceled through this separate repository call.
        NfseRepositorio.MarcarCancelada(id, "Serviço não foi prestado");
        Assert.Equal("CANCELADA", NfseRepositorio.Obter(id)!.Status);
        // A second cancellation of the same key is refused as already canceled.
        Assert.Contains("já cancelada", new NfseCancelamentoService(emp, FiscalTeste.Motor()).Cancelar(r.ChaveAcesso, 2, "Serviço não foi prestado").Motivo);
    }
}
