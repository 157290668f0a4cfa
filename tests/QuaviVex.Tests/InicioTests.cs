/*
 * Startup tests: login through LoginForm.Autenticar, which returns null on success or an error
 * message otherwise and fills Sessao and Permissoes. Also covered are MainForm opening menu ids as
 * tabs and the layout of a home ranking row reached by reflection.
 */
using System.Windows.Forms;
using QuaviVex.App;
using QuaviVex.App.Inicio;
using QuaviVex.Core;

namespace QuaviVex.Tests;

/// <summary>A partida: login pelo código real e a janela principal abrindo um id do menu numa aba.</summary>
[Collection("Banco")]
public class InicioTests
{
    public InicioTests() => BancoTeste.Garantir();

    [Fact]
    public void Login_AdminEntraECarregaPermissoes_SenhaErradaERecusada()
    {
        Assert.Equal("Usuário ou senha inválidos.", LoginForm.Autenticar("admin", "errada"));
        Assert.Equal("Informe o usuário e a senha.", LoginForm.Autenticar("", "admin"));
        // Success returns null and sets the session user and the administrator permissions checked
        // below.
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        Assert.Equal("admin", Sessao.Usuario);
        Assert.True(Permissoes.Administrador && Permissoes.Ver("Clientes"));
    }

    [Fact]
    public void MainForm_AbreIdDoMenuNumaAba()
    {
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        using var main = new MainForm();
        // Opening the same id twice must reuse its tab. Only "home" and one "cad.fornecedores"
        // page exist, and that page is selected.
        main.Abrir("cad.fornecedores", "Fornecedores");
        main.Abrir("cad.fornecedores", "Fornecedores");
        var abas = main.Controls.OfType<TabControl>().Single();
        Assert.Equal(new[] { "home", "cad.fornecedores" }, abas.TabPages.Cast<TabPage>().Select(p => p.Name));
        Assert.Equal("cad.fornecedores", abas.SelectedTab!.Name);
    }

    [Fact]
    public void Home_LinhaDoRankingComNomeLongo_NaoPassaPorCimaDoValor()
    {
        var linhaTop = typeof(QuaviVex.App.Telas.HomeView).GetMethod("LinhaTop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Builds a ranking row for position 1 with an 80-character name and a value text.
        var linha = (Control)linhaTop.Invoke(null, new object[] { 1, new string('X', 80), "R$ 1.234,00" })!;
        linha.Width = 300;
        linha.PerformLayout();
        var lbls = linha.Controls.OfType<Label>().ToList();
        var nome = lbls.Single(l => l.Dock == DockStyle.Fill);
        // At a width of 300, the name label fills the space and the value label is docked right.
        // The right edge of the name must not go past the left edge of the value.
        Assert.True(nome.Right <= lbls.Single(l => l.Dock == DockStyle.Right).Left);
    }
}
