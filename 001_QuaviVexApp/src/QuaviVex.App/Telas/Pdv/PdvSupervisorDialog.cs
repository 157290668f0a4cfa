/*
 * Shows the point-of-sale supervisor menu as a grid of buttons with matching shortcut keys, and
 * returns the chosen action in Escolha with DialogResult.OK. Clicks and keys both go through
 * Selecionar. The cash-register state controls which actions are available: opening is allowed
 * only while the register is closed, and supply, withdrawal, closing and the movement list only
 * while it is open. Buttons apply this rule through habilitado, and keys apply it through null
 * entries in the ProcessCmdKey map. The naoFiscal flag changes only the F9 label. Closing through
 * Fechar, Esc or the window leaves Escolha as Nenhuma.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Menu do supervisor do PDV. Grade de botões com a tecla de atalho (F1, F2, …).
/// </summary>
public sealed class PdvSupervisorDialog : Form
{
    /// <summary>
    /// Kept so ProcessCmdKey applies the same open/closed rule as the enabled state of the buttons.
    /// </summary>
    private readonly bool _caixaAberto;

    /// <summary>Ação escolhida (<see cref="Acao.Nenhuma"/> se o usuário fechou sem escolher).</summary>
    public Acao Escolha { get; private set; } = Acao.Nenhuma;

    public PdvSupervisorDialog(bool caixaAberto, bool naoFiscal = false)
    {
        _caixaAberto = caixaAberto;
        Text = "Supervisor";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var icone = UiTheme.IconeApp();
        // The icon is set only when UiTheme.IconeApp returns one.
        if (icone != null) { Icon = icone; ShowIcon = true; }

        MinimizeBox = MaximizeBox = false;
        // The fixed size fits the absolute button positions computed in Botao.
        ClientSize = new Size(660, 490);

        var corpo = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 10, 22, 18),
            BackColor = UiTheme.Fundo,
        };

        // Coluna esquerda: ciclo de caixa
        Botao(
            caixaAberto ? "F1 · Caixa aberto" : "F1 · Abrir Caixa / Operador",
            Acao.AbrirCaixa, 0, 0,
            habilitado: !caixaAberto, ref corpo);
        Botao("F2 · Suprimento (reforço)",
            Acao.Suprimento, 0, 1,
            habilitado: caixaAberto, ref corpo);
        Botao("F3 · Sangria (retirada)",
            Acao.Sangria, 0, 2,
            habilitado: caixaAberto, ref corpo);
        Botao("F4 · Fechamento de Caixa",
            Acao.Fechamento, 0, 3,
            habilitado: caixaAberto, ref corpo);
        Botao("F5 · Listagem Sangria/Suprimento",
            Acao.ListaMovimentos, 0, 4, habilitado: caixaAberto, ref corpo);

        // Coluna direita: cupons, contas e relatórios
        Botao("F6 · Cupons Guardados",
            Acao.CuponsGuardados, 1, 0, true, ref corpo);
        Botao("F7 · Contas a Pagar",
            Acao.ContasPagar, 1, 1, true, ref corpo);
        Botao("F8 · Contas a Receber",
            Acao.ContasReceber, 1, 2, true, ref corpo);
        // Only the label depends on naoFiscal; the action is ListaNotas either way.
        Botao(naoFiscal ? "F9 · Listagem DNF (sem nota)" : "F9 · Listagem NFC-e",
            Acao.ListaNotas, 1, 3, true, ref corpo);
        Botao("F11 · Configurações do PDV",
            Acao.Configuracoes, 1, 4, true, ref corpo);
        // F12 sits in the left column and R in the right column, both on row 5, below the F5 and
        // F11 rows.
        Botao("F12 · Vendas do Período",
            Acao.VendasPeriodo, 0, 5, true, ref corpo);
        Botao("R · Romaneio de Entregas",
            Acao.Romaneio, 1, 5, true, ref corpo);

        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        // Spans both button columns below row 5, which ends at 44 + 5 × 52 + 44 = 348.
        btnFechar.SetBounds(4, 362, 616, 40);
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        corpo.Controls.Add(btnFechar);

        Controls.Add(corpo);
        // Esc clicks Fechar, which ends the dialog as Cancel without setting Escolha.
        CancelButton = btnFechar;
        PdvModal.Cabecalho(this, "Supervisor", "🛡️", UiTheme.Primaria);
    }

    /// <summary>
    /// Picks the emoji drawn as each button icon. Any unlisted value, including Nenhuma, gets "•".
    /// </summary>
    private static string EmojiAcao(Acao a) => a switch
    {
        Acao.AbrirCaixa => "🔓",
        Acao.Suprimento => "💵",
        Acao.Sangria => "💸",
        Acao.Fechamento => "🔒",
        Acao.ListaMovimentos => "📋",
        Acao.CuponsGuardados => "🗂️",
        Acao.ContasPagar => "💳",
        Acao.ContasReceber => "💰",
        Acao.ListaNotas => "🧾",
        Acao.Configuracoes => "⚙️",
        Acao.VendasPeriodo => "📊",
        Acao.Romaneio => "🚚",
        _ => "•",
    };

    private void Selecionar(Acao acao)
    {
        Escolha = acao;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Handles shortcuts before the focused control sees them. The map is rebuilt on each key so it
    /// reflects _caixaAberto.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // A null entry marks a key as unavailable in the current register state.
        var mapa = new Dictionary<Keys, Acao?>
        {
            [Keys.F1] = _caixaAberto ? null : Acao.AbrirCaixa,
            [Keys.F2] = _caixaAberto ? Acao.Suprimento : null,
            [Keys.F3] = _caixaAberto ? Acao.Sangria : null,
            [Keys.F4] = _caixaAberto ? Acao.Fechamento : null,
            [Keys.F5] = _caixaAberto ? Acao.ListaMovimentos : null,
            [Keys.F6] = Acao.CuponsGuardados,
            [Keys.F7] = Acao.ContasPagar,
            [Keys.F8] = Acao.ContasReceber,
            [Keys.F9] = Acao.ListaNotas,
            [Keys.F11] = Acao.Configuracoes,
            [Keys.F12] = Acao.VendasPeriodo,
            [Keys.R] = Acao.Romaneio,
        };

        // keyData includes modifier bits, so Shift+F1 matches nothing. Unmapped keys, null entries
        // and modified keys all fall through to the base handling. A bare R picks Romaneio.
        if (mapa.TryGetValue(keyData, out var a) && a != null)
        {
            Selecionar(a.Value);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Places a button in the 2-column grid: column 0 at x 4, column 1 at x 320, and row r at y 44
    /// + 52r (row 3 → y 200), each 300 × 44.
    /// </summary>
    private void Botao(string texto, Acao acao, int col, int row, bool habilitado, ref Panel corpo)
    {
        var btn = UiTheme.BotaoSecundario(texto);
        if (btn is BotaoArredondado bat) bat.IconeCentralizado = false;
        // The icon cache key is "sup_" plus the enum name, for example "sup_Sangria".
        btn.Image = Icones.Obter($"sup_{acao}", EmojiAcao(acao), 18);
        btn.ImageAlign = ContentAlignment.MiddleLeft;
        btn.TextImageRelation = TextImageRelation.ImageBeforeText;
        btn.TextAlign = ContentAlignment.MiddleLeft;
        btn.Padding = new Padding(12, 0, 0, 0);
        btn.SetBounds(col == 0 ? 4 : 320, 44 + row * 52, 300, 44);
        btn.Enabled = habilitado;
        // Buttons take no tab focus, so keys reach ProcessCmdKey and a click is the only way to
        // press them.
        btn.TabStop = false;
        btn.Click += (_, _) => Selecionar(acao);
        corpo.Controls.Add(btn);
    }

    /// <summary>
    /// The member order differs from the key order; actions are matched only through the switch and
    /// the key map.
    /// </summary>
    public enum Acao
    {
        Nenhuma,
        AbrirCaixa,
        Sangria,
        Suprimento,
        Fechamento,
        CuponsGuardados,
        ListaMovimentos,
        ListaNotas,
        ContasReceber,
        ContasPagar,
        Configuracoes,
        VendasPeriodo,
        Romaneio,
    }
}
