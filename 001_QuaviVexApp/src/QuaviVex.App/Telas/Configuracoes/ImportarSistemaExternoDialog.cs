/*
 * Lets the user pick a SQLite file and shows its counts from ImportadorSistemaExterno.Contar. It
 * then runs ImportadorSistemaExterno.Importar with the four checkbox flags and reports the totals.
 * Escolher and Importar share _arquivo and the Import button's Enabled state. The button starts
 * disabled and only a successful Contar enables it, so Importar never runs before some file has
 * opened.
 */
using QuaviVex.App.Infra;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Importar de outro sistema: escolhe o banco SQLite (.db) do sistema anterior, mostra o que há nele
/// e importa produtos (com saldo inicial), clientes e contas a receber pelo <see cref="ImportadorSistemaExterno"/>.</summary>
public sealed class ImportarSistemaExternoDialog : CartaoForm
{
    /// <summary>
    /// Replaced with the file name and its counts once a file opens successfully.
    /// </summary>
    private readonly Label _lblArquivo = new() { AutoSize = false, ForeColor = UiTheme.Sub, Text = "Nenhum arquivo escolhido." };
    private readonly CheckBox _chProdutos = UiTheme.Checkbox("Produtos (a quantidade vira saldo inicial)"),
        _chClientes = UiTheme.Checkbox("Clientes"), _chReceber = UiTheme.Checkbox("Contas a receber (vendas a prazo)"),
        _chPular = UiTheme.Checkbox("Pular o que já existe (mesmo código / CPF-CNPJ)");
    private readonly BotaoArredondado _btnImportar = UiTheme.BotaoPrimario("Importar", UiTheme.Acento);
    /// <summary>
    /// Path of the last file that Contar opened without throwing. It is empty until then.
    /// </summary>
    private string _arquivo = "";

    public ImportarSistemaExternoDialog() : base("Importar de outro sistema (.db)", 560, 440, 480, 400)
    {
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        var escolher = UiTheme.BotaoSecundario("Escolher arquivo .db…");
        escolher.SetBounds(24, 16, 200, 36);
        escolher.Click += (_, _) => Escolher();
        _lblArquivo.SetBounds(24, 60, 490, 40);
        corpo.Controls.Add(escolher); corpo.Controls.Add(_lblArquivo);
        int y = 108;
        foreach (var ch in new[] { _chProdutos, _chClientes, _chReceber, _chPular })
        {
            // All four options start checked.
            ch.Checked = true; ch.SetBounds(24, y, 490, 24); corpo.Controls.Add(ch); y += 30;
        }
        // Stays disabled until Escolher succeeds at least once.
        _btnImportar.Enabled = false;
        _btnImportar.Click += (_, _) => Importar();
        var fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Click += (_, _) => Close();
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(UiTheme.BarraDireita(_btnImportar, fechar));
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
        // Esc closes the dialog. There is no AcceptButton, so Enter never starts an import.
        CancelButton = fechar;
    }

    private void Escolher()
    {
        using var dlg = new OpenFileDialog { Filter = "Banco SQLite (*.db;*.sqlite)|*.db;*.sqlite|Todos os arquivos|*.*" };
        // Cancelling the file picker leaves the current file, label and button as they were.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Contar runs before _arquivo is assigned. A file that throws is never stored, and any
            // file chosen earlier stays selected with the button still enabled.
            var (produtos, clientes, receber) = ImportadorSistemaExterno.Contar(dlg.FileName);
            _arquivo = dlg.FileName;
            _lblArquivo.Text = $"{Path.GetFileName(_arquivo)}: {produtos} produto(s), {clientes} cliente(s), {receber} parcela(s) a receber.";
            _btnImportar.Enabled = true;
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(this, "Importar", "Não consegui abrir o arquivo como banco SQLite:\n" + ex.Message);
        }
    }

    private void Importar()
    {
        // The wait cursor is restored in finally, whether Importar returns or throws.
        Cursor = Cursors.WaitCursor;
        try
        {
            var r = ImportadorSistemaExterno.Importar(_arquivo, _chProdutos.Checked, _chClientes.Checked, _chReceber.Checked, _chPular.Checked);
            var msg = $"Produtos: {r.Produtos}\nClientes: {r.Clientes}\nContas a receber: {r.Receber}\nPulados: {r.Pulados}\nErros: {r.Erros}";
            // Messages collected by the importer follow the counts, after a blank line.
            if (r.Msgs.Count > 0) msg += "\n\n" + string.Join("\n", r.Msgs);
            // The last argument is true only when the result reports zero errors.
            AvisoDialog.Mostrar(this, "Importação concluída", msg, "✅", UiTheme.Verde, r.Erros == 0);
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(this, "Importar", ex.Message);
        }
        finally { Cursor = Cursors.Default; }
    }
}
