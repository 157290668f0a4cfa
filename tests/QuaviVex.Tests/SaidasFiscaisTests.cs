/*
 * Drives the fiscal output screens and services against the test fiscal setup. It covers NFS-e
 * issued through NovaNfseView and then cancelled, MDF-e issued then closed or cancelled, NFC-e
 * listed, reprinted to a print queue and cancelled, and inutilização through its dialog. Screens
 * are driven by reflection: Campo reads private fields such as text boxes and grids, and Chamar
 * invokes private methods. This lets the tests skip the dialogs the user would see. SemModal runs
 * a screen on a background STA thread with a time limit, so an unexpected modal window fails the
 * test instead of hanging it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using QuestPDF.Fluent;
using QuaviVex.App.Telas.Fiscal;
using QuaviVex.App.Telas.Vendas;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.Tests;

/// <summary>Saídas fiscais (sai.nfse, sai.mdfe, sai.cupomfiscal) pelo código das telas, abaixo dos diálogos, contra o
/// substituto da SEFAZ/NFS-e; o cupom reimpresso vai à fila CUPS "QuaviVexCupom" (bytes em /var/spool/quavivex/cupom.prn).</summary>
[Collection("Banco")]
public class SaidasFiscaisTests
{
    /// <summary>
    /// Public members are included too, so the same helpers reach both public and private members.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    const string Fila = "QuaviVexCupom", Saida = "/var/spool/quavivex/cupom.prn";

    public SaidasFiscaisTests() => FiscalTeste.Garantir();

    /// <summary>
    /// If the field is missing, GetField returns null and the call throws. A field of a different
    /// type fails the cast.
    /// </summary>
    static T Campo<T>(object o, string nome) => (T)o.GetType().GetField(nome, F)!.GetValue(o)!;
    /// <summary>
    /// The method runs with no arguments. Exceptions thrown inside it arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    static object? Chamar(object o, string metodo) => o.GetType().GetMethod(metodo, F)!.Invoke(o, null);

    /// <summary>Roda numa thread STA de fundo: se a tela abrir um modal, o teste falha em vez de travar.</summary>
    static void SemModal(Action acao)
    {
        // The exception is captured on the worker thread and rethrown on the test thread.
        // ExceptionDispatchInfo keeps its original stack trace.
        ExceptionDispatchInfo? erro = null;
        var t = new Thread(() =>
        {
            try { acao(); }
            catch (Exception e) { erro = ExceptionDispatchInfo.Capture(e is TargetInvocationException { InnerException: { } i } ? i : e); }
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Join returns false once two minutes pass. Because the thread is a background thread, a
        // stuck one won't keep the test process alive.
        Assert.True(t.Join(TimeSpan.FromMinutes(2)), "a tela abriu uma janela modal");
        erro?.Throw();
    }

    [Fact]
    public void Nfse_EmitidaPelaTela_ListadaComDanfse_ECancelada()
    {
        // The client is saved and then reloaded, so the screen gets the stored record with its id.
        var tomador = ClienteRepositorio.Obter(ClienteRepositorio.Salvar(new Cliente { TipoPessoa = "F", CpfCnpj = FiscalTeste.CpfCliente, RazaoSocial = "Tomador NFS-e" }))!;
        NotaServico? n = null;
        SemModal(() =>
        {
            using var tela = new NovaNfseView();
            // Setting the private _tomador directly stands in for picking the client in the
            // screen.
            tela.GetType().GetField("_tomador", F)!.SetValue(tela, tomador);
            Campo<CaixaArredondada>(tela, "_codLc116").Text = "010701";
            Campo<CaixaArredondada>(tela, "_discriminacao").Text = "Suporte técnico em informática";
            Campo<CaixaArredondada>(tela, "_valorServico").Text = "150,00";
            Campo<CaixaArredondada>(tela, "_aliquota").Text = "2,00";
            // The screen stores the issued note in its public Emitida property.
            Chamar(tela, "Emitir");
            n = tela.Emitida;
        });
        // The note must be authorized with a 50-character access key.
        Assert.True(n is { Status: "AUTORIZADA" } && n.ChaveAcesso.Length == 50);
        // A freshly built list view must contain a row whose Id matches the new note.
        using (var lista = new NfseView())
            Assert.Contains(Campo<DataGridView>(lista, "_grid").Rows.Cast<DataGridViewRow>(), r => (int)r.Cells["Id"].Value == n!.Id);
        // A PDF file starts with the bytes "%PDF", so the first four bytes are enough to show the
        // DANFSe was produced.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(DanfsePdf.Gerar(n!, EmpresaRepositorio.Atual()), 0, 4));

        // como NfseView.Cancelar: justificativa curta recusada; depois cancela e marca
        var emp = EmpresaRepositorio.Atual();
        // forcarProducao false keeps the cancellation on the engine configuration for the
        // company's UF.
        var svc = new NfseCancelamentoService(emp, ConfiguracaoFiscalRepositorio.Atual().ParaMotor(emp.Uf, forcarProducao: false));
        // A five-letter justification must be refused. The longer one two lines down is accepted.
        Assert.False(svc.Cancelar(n!.ChaveAcesso, codigoMotivo: 1, justificativa: "Erro").Ok);
        var r = svc.Cancelar(n.ChaveAcesso, codigoMotivo: 1, justificativa: "Valor do serviço digitado errado");
        Assert.True(r.Ok, r.Motivo);
        // The cancellation service does not change the stored note, so its status is updated
        // explicitly.
        NfseRepositorio.MarcarCancelada(n.Id, "Valor do serviço digitado errado");
        Assert.Equal("CANCELADA", NfseRepositorio.Obter(n.Id)!.Status);
    }

    /// <summary>O que MdfeEditForm.Transmitir faz: emite com veículo/condutor do cadastro e grava o autorizado.</summary>
    static MdfeArmazenado EmitirMdfe(Veiculo v, Motorista? m, string chaveNfe)
    {
        var emp = EmpresaRepositorio.Atual();
        // The number is taken once and used for both the emission and the stored record, so the
        // two agree.
        int numero = MdfeRepositorio.ProximoNumero(1, 2);
        var r = new MdfeEmissaoService(emp, ConfiguracaoFiscalRepositorio.Atual().ParaMotor(emp.Uf, false)).Emitir(new MdfeEmissao
        {
            Numero = numero, Serie = 1, TipoEmitente = 2, UfIni = "SP", UfFim = "BA", CodMunCarrega = emp.CodMunicipio, MunCarrega = emp.Municipio,
            CodMunDescarga = "2927408", MunDescarga = "Salvador", Veiculo = v, Condutor = m, Rntrc = v.Rntrc, ChavesNfe = { chaveNfe },
            ProdutoPredominante = "Confecções", NcmProduto = "61091000", TipoCarga = 5, ValorCarga = 50m, PesoKg = 12m, Unidade = "KG",
        });
        // If authorization fails, the message shows the returned cStat and reason.
        Assert.True(r.Autorizado, $"cStat {r.CStat}: {r.Motivo}");
        // m! assumes a driver is present. The null-driver case is expected to throw earlier,
        // inside Emitir.
        int id = MdfeRepositorio.Inserir(new MdfeArmazenado
        {
            Numero = numero, Serie = 1, Chave = r.Chave, DataEmissao = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), UfIni = "SP", UfFim = "BA",
            Placa = v.Placa, Condutor = m!.Nome, QtdNfe = 1, ValorCarga = 50, PesoKg = 12, Situacao = "Autorizado", CStat = r.CStat,
            Motivo = r.Motivo, Protocolo = r.Protocolo, XmlAssinado = r.XmlAssinado, XmlAutorizado = r.XmlAutorizado, Ambiente = 2,
        });
        // The full stored record is returned because the calling test needs its Chave, Protocolo
        // and XmlAutorizado.
        return MdfeRepositorio.ObterCompleto(id)!;
    }

    [Fact]
    public void Mdfe_EmitidoEncerrado_OutroCancelado_SemCondutorRecusado()
    {
        var v = VeiculoRepositorio.Obter(VeiculoRepositorio.Salvar(new Veiculo { Placa = "QVX1A23", Uf = "SP", Tara = 4000, CapacidadeKg = 8000, TipoRodado = "02", TipoCarroceria = "02", Rntrc = "12345678" }))!;
        var m = MotoristaRepositorio.Obter(MotoristaRepositorio.Salvar(new Motorista { Nome = "Condutor Cadastro", Cpf = FiscalTeste.CpfCliente }))!;
        // Two separate authorized NF-e are created, so each MDF-e carries its own key.
        var (nfe1, nfe2) = (FiscalTeste.NotaAutorizada().Chave, FiscalTeste.NotaAutorizada().Chave);
        using (var form = new MdfeEditForm())   // lista as NF-e autorizadas ainda sem MDF-e
            Assert.Contains(Campo<List<(string Chave, int Numero, decimal Valor)>>(form, "_nfesDisponiveis"), x => x.Chave == nfe1);
        // Without a driver the emission must throw InvalidOperationException mentioning
        // "condutor", and nothing is stored.
        Assert.Contains("condutor", Assert.Throws<InvalidOperationException>(() => EmitirMdfe(v, null, nfe1)).Message);

        var a = EmitirMdfe(v, m, nfe1);
        // The DAMDFE is built from the authorized XML and checked for the PDF header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(DamdfePdf.MontarDocumento(a.XmlAutorizado).GeneratePdf(), 0, 4));
        var emp = EmpresaRepositorio.Atual();
        var svc = new MdfeEventoService(emp, ConfiguracaoFiscalRepositorio.Atual().ParaMotor(emp.Uf, false));
        // A second driver is added by event before the MDF-e is closed with its protocol, the
        // current time and the company's UF and municipality.
        Assert.True(svc.IncluirCondutor(a.Chave, "Segundo Condutor", "11144477735", 1).Sucesso);
        Assert.True(svc.Encerrar(a.Chave, a.Protocolo, DateTime.Now, emp.Uf, emp.CodMunicipio).Sucesso);
        // Event results are not saved automatically, so the record is updated to Encerrado here.
        a.Situacao = "Encerrado"; a.Encerrado = true; MdfeRepositorio.Atualizar(a);

        // The second MDF-e is cancelled rather than closed, so the list has one row in each state.
        var b = EmitirMdfe(v, m, nfe2);
        var c = svc.Cancelar(b.Chave, b.Protocolo, "Carga não embarcou no veículo");
        Assert.True(c.Sucesso, c.Motivo);
        b.Situacao = "Cancelado"; MdfeRepositorio.Atualizar(b);

        using var lista = new MdfeListaView();
        // ToDictionary maps grid row Id to Situacao and would throw on a duplicate Id.
        var linhas = Campo<DataGridView>(lista, "_grid").Rows.Cast<DataGridViewRow>().ToDictionary(r => (int)r.Cells["Id"].Value, r => (string)r.Cells["Situacao"].Value);
        Assert.Equal(("Encerrado", "Cancelado"), (linhas[a.Id], linhas[b.Id]));
    }

    [Fact]
    public void Nfce_ListadaReimpressaNaFilaECancelada()
    {
        var cfg = ConfiguracaoFiscalRepositorio.Atual();
        // The queue name and automatic printing are saved, so the printer sends the coupon to that
        // queue.
        cfg.CupomImpressora = Fila; cfg.CupomImprimirAuto = true;
        ConfiguracaoFiscalRepositorio.Salvar(cfg);
        var nota = NotaFiscalService.EmitirNfceDaVenda(FiscalTeste.NovaVenda(pdv: true));
        Assert.Equal("AUTORIZADA", nota.Status);
        // The management view's _dados list must contain the note, marked as NFC-e.
        using (var tela = new NfceGestaoView())
            Assert.Contains(Campo<List<NotaFiscalRepositorio.CupomItem>>(tela, "_dados"), x => x.NotaId == nota.Id && x.EhNfce);

        // Reimprimir (bobina), como NfceGestaoView.Reimprimir: os bytes que chegam à fila trazem a chave
        long antes = File.Exists(Saida) ? new FileInfo(Saida).Length : 0;
        var venda = VendaRepositorio.Obter(nota.VendaId)!;
        CupomNfcePrinter.Imprimir(nota, venda, VendaRepositorio.Pagamentos(venda.Id), 0m);
        // Waits up to 60 × 500 ms = 30 s for the spool file to grow past its earlier length. The
        // extra sleep below lets the job finish writing.
        for (int i = 0; i < 60 && (File.Exists(Saida) ? new FileInfo(Saida).Length : 0) <= antes; i++) Thread.Sleep(500);
        Thread.Sleep(500);
        var ps = Path.GetTempFileName();
        // Only the bytes added after offset antes are copied, so output from earlier jobs is
        // ignored.
        using (var f = File.OpenRead(Saida)) { f.Seek(antes, SeekOrigin.Begin); using var o = File.Create(ps); f.CopyTo(o); }
        // ps2ascii turns the captured output into text. It must be installed.
        using var p = Process.Start(new ProcessStartInfo("ps2ascii", ps) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var texto = string.Concat(p.StandardOutput.ReadToEnd().Where(c => !char.IsWhiteSpace(c)));   // a chave sai em 2 linhas
        Assert.Contains(nota.Chave, texto);

        // Cancelar: justificativa curta recusada; a válida cancela a nota e a venda
        Assert.Contains("15 caracteres", Assert.Throws<InvalidOperationException>(() => NotaFiscalService.CancelarNota(nota.Id, "Desistiu")).Message);
        // The note must be cancelled with event cStat 135, and the linked sale must be set to
        // CANCELADO.
        var ev = NotaFiscalService.CancelarNota(nota.Id, "Cliente desistiu da compra no caixa");
        Assert.Equal(135, ev.CStat);
        Assert.Equal(("CANCELADA", "CANCELADO"), (NotaFiscalRepositorio.Obter(nota.Id)!.Status, VendaRepositorio.Obter(venda.Id)!.Status));
    }

    [Fact]
    public void Inutilizacao_PeloDialogo_JustificativaCurtaRecusada()
    {
        // The dialog is never shown. Its fields are filled and Enviar is called directly.
        using var d = new InutilizacaoDialog();
        Campo<CaixaArredondada>(d, "_txtIni").Text = "7001";
        Campo<CaixaArredondada>(d, "_txtFim").Text = "7003";
        Campo<CaixaArredondada>(d, "_txtJust").Text = "Curta";
        // Enviar returns null when the justification is too short.
        Assert.Null(d.Enviar());
        Campo<CaixaArredondada>(d, "_txtJust").Text = "Numeração pulada por falha do sistema";
        var r = d.Enviar()!;
        // Range 7001 to 7003 with a valid justification must succeed with cStat 102.
        Assert.Equal((true, 102), (r.Sucesso, r.CStat));
    }
}
