/*
 * Checks the cash in the drawer when a new till session opens against what the last closed session
 * left there. ValorSugerido and Dica read the last closing to prefill the amount and show a hint.
 * Abrir compares the typed amount with that closing and, when they differ, asks for a reason in a
 * modal dialog before passing operator, amount and reason to the repository. The nested dialog
 * words the message and the reason list by whether money came in or went out.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Guarda da gaveta entre um caixa e outro. A abertura sugere o valor do último
/// fechamento e, se for diferente, exige o motivo e cria o lançamento.
/// </summary>
public static class AberturaConferida
{
    /// <summary>
    /// Fixed Brazilian culture so N2 shows dot thousands and a comma decimal, e.g. 1234.5 becomes
    /// "1.234,50".
    /// </summary>
    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>O que a gaveta tinha no fechamento do último caixa (0 se não houve).</summary>
    public static decimal ValorSugerido()
        => CaixaSessaoRepositorio.UltimoFechamento()?.ValorFechamento ?? 0m;

    public static string Dica()
    {
        var anterior = CaixaSessaoRepositorio.UltimoFechamento();
        // An empty hint when no session has been closed yet.
        return anterior is null
            ? ""
            : $"Último fechamento (caixa nº {anterior.Id}, {Dia(anterior.FechadoEm)}): " +
              $"ficou R$ {anterior.ValorFechamento.ToString("N2", PtBr)} na gaveta.";
    }

    /// <summary>
    /// Abre o caixa conferido: se o valor mudou em relação ao último fechamento,
    /// pede o motivo e grava o lançamento junto. Null = o operador desistiu.
    /// </summary>
    public static CaixaSessao? Abrir(IWin32Window dono, string operador, decimal valor)
    {
        var anterior = CaixaSessaoRepositorio.UltimoFechamento();
        string? motivo = null;
        // Gaps under half a centavo count as equal: 100.00 against 100.004 opens directly, while
        // against 100.01 it asks for a reason. With no earlier closing there is nothing to
        // compare, so motivo stays null.
        if (anterior is not null && Math.Abs(valor - anterior.ValorFechamento) >= 0.005m)
        {
            using var dialogo = new MotivoDiferencaDialog(anterior.ValorFechamento, valor, anterior.Id);
            // Any result other than OK (Voltar, Esc or closing the window) gives null and no
            // session is opened.
            if (dialogo.ShowDialog(dono) != DialogResult.OK) return null;
            motivo = dialogo.Motivo;
        }
        return CaixaSessaoRepositorio.AbrirConferindo(operador, valor, motivo);
    }

    /// <summary>
    /// Keeps the first ten characters of the stored closing time; shorter strings pass through
    /// unchanged.
    /// </summary>
    static string Dia(string s) => s.Length >= 10 ? s[..10] : s;

    sealed class MotivoDiferencaDialog : Form
    {
        readonly ComboBox _cbo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = UiTheme.Base, FlatStyle = FlatStyle.Flat };

        /// <summary>
        /// The list is drop-down only, so this is the chosen item, trimmed.
        /// </summary>
        public string Motivo => _cbo.Text.Trim();

        public MotivoDiferencaDialog(decimal ficou, decimal agora, int caixaAnterior)
        {
            // The sign picks the wording and the reasons: positive means money came in. Abrir only
            // opens this dialog when the gap is at least 0.005, so zero never gets here. Example:
            // ficou 150, agora 120 gives -30, shown as "SAIU R$ 30,00".
            var diferenca = agora - ficou;
            Text = "Abertura com valor diferente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 270);
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;

            var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 8), BackColor = UiTheme.Fundo };
            corpo.Controls.Add(new Label
            {
                AutoSize = false,
                Location = new Point(24, 16),
                Size = new Size(472, 110),
                ForeColor = UiTheme.Texto,
                Text =
                    $"No fechamento do caixa nº {caixaAnterior} ficou R$ {ficou.ToString("N2", PtBr)} na gaveta.\n" +
                    $"Agora você está abrindo com R$ {agora.ToString("N2", PtBr)}.\n\n" +
                    (diferenca > 0
                        ? $"ENTROU R$ {diferenca.ToString("N2", PtBr)} na gaveta entre um caixa e outro. Vai ser lançado como SUPRIMENTO."
                        : $"SAIU R$ {Math.Abs(diferenca).ToString("N2", PtBr)} da gaveta entre um caixa e outro. Vai ser lançado como SANGRIA.")
            });
            var rotuloMotivo = UiTheme.RotuloCampo("Motivo");
            rotuloMotivo.Location = new Point(24, 132);
            corpo.Controls.Add(rotuloMotivo);
            _cbo.SetBounds(24, 152, 472, 30);
            _cbo.Items.AddRange(diferenca > 0
                ? new object[] { "Colocado troco na gaveta", "Dinheiro do cofre/dono", "Valor contado errado no fechamento" }
                : new object[] { "Retirado para depósito/cofre", "Retirado pelo dono", "Pagamento feito com dinheiro da gaveta", "Valor contado errado no fechamento" });
            // Preselects the first reason so Motivo is not empty when the dialog opens.
            _cbo.SelectedIndex = 0;
            corpo.Controls.Add(_cbo);
            Controls.Add(corpo);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var criarBotao = UiTheme.BotaoPrimario("Confirmar abertura", UiTheme.Acento);
            var voltarBotao = UiTheme.BotaoSecundario("Voltar");
            criarBotao.Click += (_, _) =>
            {
                // A blank reason keeps the dialog open and focuses the list instead of confirming.
                if (Motivo.Length == 0) { _cbo.Focus(); return; }
                DialogResult = DialogResult.OK;
                Close();
            };
            voltarBotao.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(UiTheme.BarraDireita(criarBotao, voltarBotao));
            Controls.Add(rodape);

            // Enter confirms the opening and Esc acts as Voltar.
            AcceptButton = criarBotao;
            CancelButton = voltarBotao;
            Shown += (_, _) => _cbo.Focus();
        }
    }
}
