/*
 * Shows the license status read from LicencaServico.Atual, the installation code, and the e-mail
 * and serial fields used for activation. Atualizar fills the status card and runs once at
 * construction and after every activation attempt. Ativar passes the typed e-mail and serial to
 * LicencaServico.Ativar, reports the result, refreshes, and raises LicencaAlterada only on
 * success.
 */
using QuaviVex.App.Licenca;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Assinatura / Ativação: estado da licença (avaliação de 7 dias, ativa, vencida...), o código desta
/// instalação e o e-mail + serial da compra para ativar (<see cref="LicencaServico.Ativar"/>).</summary>
public sealed class AssinaturaView : UserControl
{
    private readonly Label _lblEstado = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold) };
    private readonly Label _lblDetalhe = new() { AutoSize = true, ForeColor = UiTheme.Sub };
    /// <summary>
    /// The installation code box is read-only; the serial box is multiline for long pasted serials.
    /// </summary>
    private readonly CaixaArredondada _txtCodigo = new(somenteLeitura: true), _txtEmail = new(), _txtSerial = new(multiline: true);

    /// <summary>A licença mudou (ativou): a janela principal recalcula título e menu.</summary>
    public event Action? LicencaAlterada;

    public AssinaturaView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("assinatura", "🔑", "Assinatura / Ativação"));

        var corpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        var cartao = new PainelArredondado { Bounds = new Rectangle(24, 8, 700, 110), Raio = 12, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _lblEstado.Location = new Point(20, 18); _lblDetalhe.Location = new Point(22, 56);
        _lblDetalhe.MaximumSize = new Size(660, 0);
        cartao.Controls.Add(_lblEstado); cartao.Controls.Add(_lblDetalhe);
        corpo.Controls.Add(cartao);

        // y is the next free vertical spot. Each Campo puts a label at y and the control 22 pixels
        // below it, then advances by altura + 34: 136 → 210 → 284 → 408, so the button lands at
        // 408 and the note at 462.
        int y = 136;
        void Campo(string rotulo, Control c, int altura)
        {
            corpo.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(24, y), ForeColor = UiTheme.Sub });
            c.SetBounds(24, y + 22, 700, altura);
            corpo.Controls.Add(c);
            y += altura + 34;
        }
        _txtCodigo.Text = LicencaServico.CodigoInstalacao;
        Campo("Código desta instalação (envie junto com o e-mail da compra)", _txtCodigo, 40);
        Campo("E-mail da compra", _txtEmail, 40);
        Campo("Serial recebido", _txtSerial, 90);
        var ativar = UiTheme.BotaoPrimario("Ativar", UiTheme.Acento);
        ativar.SetBounds(24, y, 160, 42);
        ativar.Click += (_, _) => Ativar();
        corpo.Controls.Add(ativar);
        corpo.Controls.Add(new Label
        {
            Text = "O sistema tem 7 dias de avaliação; depois exige a assinatura (mensal ou anual). O estado aparece no título da janela.",
            AutoSize = false, Bounds = new Rectangle(24, y + 54, 700, 40), ForeColor = UiTheme.Sub,
        });

        Controls.Add(corpo); Controls.Add(topo);
        Atualizar();
    }

    private void Atualizar()
    {
        SituacaoLicenca s;
        // If the license can't be read, the error is shown and the rest is skipped, leaving the
        // colour and e-mail as they were.
        try { s = LicencaServico.Atual(); }
        catch (Exception ex) { _lblEstado.Text = "Não consegui ler a licença"; _lblDetalhe.Text = ex.Message; return; }
        _lblEstado.Text = s.Titulo;
        // Red when the state blocks use, green when activated, orange otherwise, for example
        // during the trial.
        _lblEstado.ForeColor = s.Bloqueia ? UiTheme.Vermelho : s.Estado == EstadoLicenca.Ativado ? UiTheme.Verde : UiTheme.Laranja;
        // The default arm covers every state not listed, with a generic "blocked until activation"
        // text.
        _lblDetalhe.Text = s.Estado switch
        {
            EstadoLicenca.Trial => "Você está no período de avaliação. Para continuar depois dele, assine e ative abaixo.",
            EstadoLicenca.Ativado => "Licença ativa" + (s.Email.Length > 0 ? " para " + s.Email : "") + ".",
            EstadoLicenca.Adulterado => "A licença guardada no banco não confere com a assinatura. O sistema fica bloqueado até uma ativação válida.",
            _ => "O sistema fica bloqueado até a ativação. Informe o e-mail da compra e o serial recebido.",
        };
        // The stored e-mail is filled in only when the box is empty, so a refresh after a failed
        // activation does not overwrite what was typed.
        if (_txtEmail.Text.Length == 0) _txtEmail.Text = s.Email;
    }

    private void Ativar()
    {
        var (ok, msg) = LicencaServico.Ativar(_txtEmail.Text, _txtSerial.Text);
        if (ok) AvisoDialog.Mostrar(FindForm(), "Assinatura", msg, "✅", UiTheme.Verde, true);
        else AvisoDialog.Erro(FindForm(), "Assinatura", msg);
        // The refresh runs after both outcomes so the card matches the license now stored.
        Atualizar();
        // The event fires after the refresh, and only when activation succeeded.
        if (ok) LicencaAlterada?.Invoke();
    }
}
