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
        // Null means success. Autenticar also fills Sessao and Permissoes, which the next lines
        // read.
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        Assert.Equal("admin", Sessao.Usuario);
        Assert.True(Permissoes.Administrador && Permissoes.Ver("Clientes"));
    }

    [Fact]
    public void MainForm_AbreIdDoMenuNumaAba()
    {
        Assert.Null(LoginForm.Autenticar("admin", "admin"));
        using var main = new MainForm();
        main.Abrir("cad.fornecedores", "Fornecedores");
        // Opening the same id twice must reuse its tab, so only "home" and one page exist.
        main.Abrir("cad.fornecedores", "Fornecedores");
        var abas = main.Controls.OfType<TabControl>().Single();
        Assert.Equal(new[] { "home", "cad.fornecedores" }, abas.TabPages.Cast<TabPage>().Select(p => p.Name));
        Assert.Equal("cad.fornecedores", abas.SelectedTab!.Name);
    }
}
