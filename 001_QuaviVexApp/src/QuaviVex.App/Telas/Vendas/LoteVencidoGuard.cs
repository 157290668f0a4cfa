/*
 * Checks the items of a sale for expired stock in a given warehouse and lets the sale go on only
 * after an administrator logs in. Vencidos asks LoteRepositorio about each item, and Autorizar
 * builds the warning from that list and opens the nested supervisor dialog. That dialog
 * authenticates the user, requires the Administrador flag and records an audit entry before
 * returning OK. Autorizar returns true when nothing is expired or when the supervisor dialog ends
 * with OK.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Bloqueio de venda de produto vencido (lote que sai primeiro na F.E.F.O. ou validade do cadastro
/// já passou). Só segue com a autorização de um supervisor (login e senha de um administrador).
/// </summary>
public static class LoteVencidoGuard
{
    /// <summary>Descrição dos itens vencidos no depósito (vazia se nenhum).</summary>
    public static List<string> Vencidos(IEnumerable<(int ProdutoId, int VariacaoId, string Descricao)> itens, int depositoId)
        => itens.Where(i => i.ProdutoId > 0 && LoteRepositorio.EstaVencido(i.ProdutoId, i.VariacaoId, depositoId))
                .Select(i => i.Descricao).Distinct().ToList();

    /// <summary>
    /// No is the default button (Button2), so pressing Enter refuses. Declining returns false
    /// without asking for a login.
    /// </summary>
    public static bool Autorizar(IWin32Window dono, IEnumerable<(int ProdutoId, int VariacaoId, string Descricao)> itens, int depositoId)
    {
        // Items with a ProdutoId of 0 or less are never checked, and each description is listed
        // once.
        var vencidos = Vencidos(itens, depositoId);
        if (vencidos.Count == 0) return true;
        var msg = "Produto vencido — venda bloqueada:\n\n• " + string.Join("\n• ", vencidos)
                  + "\n\nPara vender mesmo assim, um supervisor precisa autorizar.";
        if (MessageBox.Show(dono, msg + "\n\nPedir autorização agora?", "Lote vencido",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;
        // Only the OK that Confirmar sets counts as authorization. Cancelling or closing the
        // dialog returns false.
        using var dlg = new AutorizacaoSupervisorDialog();
        return dlg.ShowDialog(dono) == DialogResult.OK;
    }

    /// <summary>Login e senha de quem autoriza (usuário administrador ativo).</summary>
    private sealed class AutorizacaoSupervisorDialog : CartaoForm
    {
        private readonly CaixaArredondada _login = UiTheme.CampoArredondado("Usuário do supervisor", 320);
        private readonly CaixaArredondada _senha = UiTheme.CampoArredondado("Senha", 320);

        public AutorizacaoSupervisorDialog() : base("Autorização do supervisor", 400, 280, 380, 260)
        {
            var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 16, 24, 8) };
            // Masks the password as it is typed.
            _senha.Campo.UseSystemPasswordChar = true;
            _login.Location = new Point(24, 16); _senha.Location = new Point(24, 66);
            corpo.Controls.AddRange(new Control[] { _login, _senha });
            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            var ok = UiTheme.BotaoPrimario("Autorizar");
            var cancelar = UiTheme.BotaoSecundario("Cancelar");
            ok.Click += (_, _) => Confirmar();
            cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
            rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
            Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
            // Enter submits the login and Esc cancels.
            AcceptButton = ok; CancelButton = cancelar;
        }

        private void Confirmar()
        {
            // The login is trimmed, but the password is passed exactly as typed.
            var u = UsuarioRepositorio.Autenticar(_login.Text.Trim(), _senha.Text);
            // Valid credentials of a user without Administrador are refused with the same message
            // as wrong ones.
            if (u is null || !u.Administrador)
            {
                AvisoDialog.Atencao(this, "Autorização", "Usuário ou senha inválidos, ou o usuário não é supervisor.");
                return;
            }
            // The audit entry names the supervisor and the current operator. Any failure to write
            // it is swallowed, so the authorization still goes ahead.
            try { AuditoriaRepositorio.Registrar("Vendas", "AUTORIZACAO", "Lote vencido", 0, u.Login + " autorizou venda de produto vencido", "Operador: " + Core.Sessao.Usuario); } catch { }
            DialogResult = DialogResult.OK;
        }
    }
}
