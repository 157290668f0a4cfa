/*
 * Exercises rental billing against the shared test database. A helper saves a two-item contract,
 * and the tests then turn it into an invoice for a billing month, emit a receivable title from it
 * and render its PDF. Another test checks that the batch billing dialog leaves unchecked a
 * contract already invoiced this month. Two more cover a grid row keeping its description and the
 * parsing of decimal text. The Banco collection keeps these tests from running in parallel with
 * other classes that use the same database.
 */
using System.Windows.Forms;
using QuaviVex.App.Telas.Locacao;
using QuaviVex.Core.Data;
using QuaviVex.Core.Locacao;

namespace QuaviVex.Tests;

/// <summary>Locação: contrato → fatura da competência → título a receber → PDF; faturamento em lote; painel.</summary>
[Collection("Banco")]
public class LocacaoTests
{
    /// <summary>
    /// Runs before each test so the shared database is ready.
    /// </summary>
    public LocacaoTests() => BancoTeste.Garantir();

    static Contrato NovoContrato(string cliente)
    {
        var repo = new ContratoRepositorio();
        // Asks the repository for the next (sequential, number) pair of company 1 in 2026 before
        // the contract is built.
        var (seq, num) = repo.ProximoNumero(1, 2026);
        var c = new Contrato
        {
            EmpresaId = 1, Sequencial = seq, Numero = num, Ano = 2026, DestNome = cliente, DiaVencimento = 10,
            DataInicio = "2026-11-01", Status = "Ativo", TipoCobranca = "MENSAL", ValorPeriodo = 1500,
        };
        c.Itens.Add(new ContratoItem { Descricao = "Betoneira 400L", Unidade = "MÊS", Quantidade = 2, ValorUnitario = 450 });
        c.Itens.Add(new ContratoItem { Descricao = "Andaime tubular", Unidade = "MÊS", Quantidade = 10, ValorUnitario = 60.5 });
        // Each item recomputes its own total before saving. The invoice test later expects 2 × 450
        // + 10 × 60.5 = 1505, not the ValorPeriodo of 1500.
        foreach (var i in c.Itens) i.Recalcular();
        // Salvar returns the new id, which the tests use to reload the contract or to find its row
        // in the batch grid.
        c.Id = repo.Salvar(c);
        return c;
    }

    [Fact]
    public void Contrato_GeraFaturaDaCompetencia_TituloAReceber_EPdfComOsItens()
    {
        // Reloaded by id so the two items checked below are the ones read back from the database.
        var c = new ContratoRepositorio().ObterPorId(NovoContrato("Construtora Alfa").Id)!;
        Assert.Equal(2, c.Itens.Count);

        // December 2026 as the billing month with DiaVencimento 10 gives the due date 2026-12-10.
        // With 1 as the last argument, the measurement label is expected to read 1ª Medição.
        var f = FaturamentoService.GerarDeContrato(c, new DateTime(2026, 12, 1), 1);
        Assert.Equal(1505.0, f.ValorTotal);
        Assert.Equal("2026-12-10", f.Vencimento);
        Assert.Equal("1ª Medição", f.Medicao);

        var faturas = new FaturaRepositorio();
        (f.Sequencial, f.Numero) = faturas.ProximoNumero(f.EmpresaId, f.Ano);
        f.Id = faturas.Salvar(f);
        var tituloId = LocacaoFinanceiro.EmitirTitulo(f);
        var t = TituloRepositorio.Obter(tituloId)!;
        Assert.Equal(("RECEBER", 1505m, "Construtora Alfa"), (t.Tipo, t.Valor, t.PessoaNome));
        // A second emission for the same invoice must return the same title id instead of creating
        // another.
        Assert.Equal(tituloId, LocacaoFinanceiro.EmitirTitulo(f));

        // The rendered PDF text must list both contract items and the client.
        var texto = PdfTests.Texto(FaturaPdf.Gerar(f, EmpresaRepositorio.Atual()));
        Assert.Contains("Betoneira 400L", texto);
        Assert.Contains("Andaime tubular", texto);
        Assert.Contains("Construtora Alfa", texto);
    }

    [Fact]
    public void FaturamentoEmLote_DesmarcaContratoJaFaturadoNaCompetencia_EPainelContaAtivos()
    {
        var a = NovoContrato("Cliente Lote A");
        var b = NovoContrato("Cliente Lote B");
        // First day of the current month, the month the batch dialog is expected to offer; only
        // contract a gets an invoice for it.
        var comp = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var faturas = new FaturaRepositorio();
        var f = FaturamentoService.GerarDeContrato(a, comp, 1);
        (f.Sequencial, f.Numero) = faturas.ProximoNumero(f.EmpresaId, f.Ano);
        faturas.Salvar(f);

        using var dlg = new FaturamentoLoteDialog();
        var grade = Todos<DataGridView>(dlg).Single();
        // Finds the single row whose Id cell matches. A null or false Gerar cell both count as
        // unchecked.
        bool Marcado(int id) => grade.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt32(r.Cells["Id"].Value) == id).Cells["Gerar"].Value is true;
        Assert.False(Marcado(a.Id));
        Assert.True(Marcado(b.Id));

        // The dashboard summary for today must count active contracts the same way the contract
        // repository does.
        Assert.Equal(new ContratoRepositorio().ContarAtivos(), new DashboardRepositorio().Resumo(DateTime.Today).ContratosAtivos);
    }

    [Fact] // Mono: Rows.Add entra em edição (EditOnEnter) antes de gravar os valores; a 1ª linha voltava sem descrição e sumia ao salvar.
    public void ItemAdicionadoNaGradeDoContrato_ManteADescricao()
    {
        using var janela = new Form();
        var view = new ContratoEditView(null) { Dock = DockStyle.Fill };
        janela.Controls.Add(view);
        // The form is shown so the grid is created and behaves as it does on the running screen.
        janela.Show();
        var grade = Todos<DataGridView>(view).Single();
        grade.Rows.Add(0, "Betoneira 400L", "MÊS", "1", "450,00", "");
        // Commits any edit left open by Rows.Add before the cell value is read.
        grade.EndEdit();
        Assert.Equal("Betoneira 400L", grade.Rows[0].Cells["Descricao"].Value);
    }

    /// <summary>
    /// A single dot with no comma is read as a decimal point (12.5), while a dot followed by a
    /// comma is read as thousands plus decimal (1250.5).
    /// </summary>
    [Fact]
    public void ValorComPontoDecimal_NaoViraMilhar()
        => Assert.Equal((12.5, 1250.5), (EquipamentoEditView.Num("12.5"), EquipamentoEditView.Num("1.250,50")));

    /// <summary>
    /// Walks all descendants depth-first, excluding the root itself, so grids nested inside panels
    /// are found.
    /// </summary>
    static IEnumerable<T> Todos<T>(Control c) where T : Control
        => c.Controls.Cast<Control>().SelectMany(f => (f is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(Todos<T>(f)));
}
