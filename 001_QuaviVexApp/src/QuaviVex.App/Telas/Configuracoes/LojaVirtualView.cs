/*
 * Screen for the online-store integration. Carregar and AtualizarEstado read the static
 * LojaVirtualConfig into the fields and status label, and Guardar writes the fields back.
 * Activation, catalog sync, order fetch and history resend all go through Acao. Acao logs the (ok,
 * msg) result, warns on failure and reloads from LojaVirtualConfig. Messages raised on
 * LojaSincronizacao.Mensagem are appended to the same log while the view is alive.
 */
using QuaviVex.App.Infra;
using QuaviVex.App.Ui;
using QuaviVex.Core.Loja;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Loja Virtual: ativar com o código do painel, endereço/token/intervalos, sincronizar o catálogo,
/// buscar os pedidos (viram orçamento) e reenviar o histórico ao painel de gestão.</summary>
public sealed class LojaVirtualView : UserControl
{
    private readonly Label _lblEstado = new() { AutoSize = false, ForeColor = UiTheme.Texto };
    private readonly CaixaArredondada _txtCodigo = new(), _txtUrl = new(), _txtToken = new();
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Integração ativa (sincroniza sozinha enquanto o sistema estiver aberto)");
    /// <summary>
    /// The bounds are 5–1440 minutes and 20–300 seconds. Carregar clamps stored values to them,
    /// because setting NumericUpDown.Value outside Minimum/Maximum throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private readonly NumericUpDown _numCatalogo = new() { Minimum = 5, Maximum = 1440 }, _numPedidos = new() { Minimum = 20, Maximum = 300 };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed from the static event when the
    /// view is disposed.
    /// </summary>
    private readonly Action<string> _aoMensagem;

    public LojaVirtualView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("loja", "🛒", "Loja Virtual"));
        var corpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };

        _lblEstado.SetBounds(24, 8, 900, 66);
        corpo.Controls.Add(_lblEstado);
        // Running top coordinate. The local function Campo captures y and reads it at call time,
        // so the constructor advances y between rows.
        int y = 82;
        // Places the label at y and the control 22 px below it. A NumericUpDown gets height 28 and
        // other controls get 38.
        void Campo(string rotulo, Control c, int x, int w)
        {
            corpo.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.Sub });
            c.SetBounds(x, y + 22, w, c is NumericUpDown ? 28 : 38);
            corpo.Controls.Add(c);
        }
        Campo("Código de ativação (aparece no painel da sua loja)", _txtCodigo, 24, 300);
        var ativar = UiTheme.BotaoPrimario("Ativar", UiTheme.Acento); ativar.SetBounds(340, y + 20, 130, 42);
        ativar.Click += async (_, _) => await Acao(() => LojaVirtualService.AtivarComCodigoAsync(_txtCodigo.Text));
        corpo.Controls.Add(ativar);
        y += 80;
        Campo("Endereço da plataforma", _txtUrl, 24, 440);
        Campo("Token desta loja", _txtToken, 480, 440);
        y += 70;
        _chAtivo.SetBounds(24, y, 600, 24); corpo.Controls.Add(_chAtivo);
        y += 34;
        Campo("Catálogo a cada (min)", _numCatalogo, 24, 120);
        Campo("Pedidos a cada (s)", _numPedidos, 200, 120);
        var salvar = UiTheme.BotaoSecundario("Salvar"); salvar.SetBounds(360, y + 14, 120, 42);
        salvar.Click += (_, _) => Guardar();
        corpo.Controls.Add(salvar);
        y += 72;
        var catalogo = UiTheme.BotaoPrimario("Sincronizar catálogo"); catalogo.SetBounds(24, y, 200, 42);
        // Unpacks the service result into an (ok, msg) tuple so the lambda matches Acao's
        // Func<Task<(bool, string)>> parameter.
        catalogo.Click += async (_, _) => await Acao(async () => { var r = await LojaVirtualService.SincronizarCatalogoAsync(); return (r.ok, r.msg); });
        var pedidos = UiTheme.BotaoPrimario("Buscar pedidos"); pedidos.SetBounds(234, y, 180, 42);
        pedidos.Click += async (_, _) => await Acao(async () => { var r = await LojaVirtualService.PuxarPedidosAsync(); return (r.ok, r.msg); });
        var historico = UiTheme.BotaoSecundario("Reenviar histórico ao painel"); historico.SetBounds(424, y, 240, 42);
        // Passed as a method group because its signature already matches what Acao expects.
        historico.Click += async (_, _) => await Acao(LojaGestaoSync.ReenviarHistoricoAsync);
        corpo.Controls.AddRange(new Control[] { catalogo, pedidos, historico });
        y += 56;
        var logHost = new PainelArredondado { Bounds = new Rectangle(24, y, 900, 220), Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White, Padding = new Padding(10) };
        _log.Dock = DockStyle.Fill; logHost.Controls.Add(_log);
        corpo.Controls.Add(logHost);

        Controls.Add(corpo); Controls.Add(topo);
        // The IsDisposed check stops a message from writing to the log after the view has been
        // disposed. Each message also refreshes the status label.
        _aoMensagem = m => { if (!IsDisposed) { _log.AppendText(m + Environment.NewLine); AtualizarEstado(); } };
        LojaSincronizacao.Mensagem += _aoMensagem;
        // Without this, the static event would keep a reference to the disposed view and keep
        // calling it.
        Disposed += (_, _) => LojaSincronizacao.Mensagem -= _aoMensagem;
        Carregar();
    }

    private void Carregar()
    {
        try
        {
            _txtUrl.Text = LojaVirtualConfig.Url;
            _txtToken.Text = LojaVirtualConfig.Token;
            _chAtivo.Checked = LojaVirtualConfig.Ativo;
            // Example: a stored IntervaloMin of 2 shows as 5, and 3000 shows as 1440. Guardar then
            // saves the clamped value.
            _numCatalogo.Value = Math.Clamp(LojaVirtualConfig.IntervaloMin, 5, 1440);
            _numPedidos.Value = Math.Clamp(LojaVirtualConfig.IntervaloPedidosSeg, 20, 300);
        }
        catch (Exception ex) { _lblEstado.Text = ex.Message; }
        AtualizarEstado();
    }

    private void AtualizarEstado()
    {
        try
        {
            // The first line shows the store name and link when Pronta is true. The second line
            // shows both last-run stamps.
            _lblEstado.Text = (LojaVirtualConfig.Pronta ? $"Loja ativa: {LojaVirtualConfig.NomeLoja}  ·  {LojaVirtualConfig.LinkLoja}" : "Loja Virtual não ativada.")
                + $"\nÚltima sincronização do catálogo: {Vazio(LojaVirtualConfig.UltimaSync)}  ·  Última busca de pedidos: {Vazio(LojaVirtualConfig.UltimoPull)}";
        }
        catch (Exception ex) { _lblEstado.Text = ex.Message; }
    }

    /// <summary>
    /// An empty stamp is shown as "nunca".
    /// </summary>
    private static string Vazio(string s) => s.Length == 0 ? "nunca" : s;

    /// <summary>Grava endereço, token, liga/desliga e intervalos.</summary>
    public void Guardar()
    {
        LojaVirtualConfig.Url = _txtUrl.Text;
        LojaVirtualConfig.Token = _txtToken.Text;
        LojaVirtualConfig.Ativo = _chAtivo.Checked;
        LojaVirtualConfig.IntervaloMin = (int)_numCatalogo.Value;
        LojaVirtualConfig.IntervaloPedidosSeg = (int)_numPedidos.Value;
        // Re-reads LojaVirtualConfig so the fields and status show what was stored after the
        // writes above.
        Carregar();
        _log.AppendText($"{DateTime.Now:HH:mm:ss}  Configuração salva.{Environment.NewLine}");
    }

    /// <summary>
    /// Shared wrapper for every action button. A false ok adds a "⚠ " prefix to the log line and
    /// opens a warning dialog. An exception opens an error dialog and logs nothing.
    /// </summary>
    private async Task Acao(Func<Task<(bool ok, string msg)>> acao)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var (ok, msg) = await acao();
            _log.AppendText($"{DateTime.Now:HH:mm:ss}  {(ok ? "" : "⚠ ")}{msg}{Environment.NewLine}");
            if (!ok) AvisoDialog.Atencao(FindForm(), "Loja Virtual", msg);
        }
        catch (Exception ex) { AvisoDialog.Erro(FindForm(), "Loja Virtual", ex.Message); }
        finally { Cursor = Cursors.Default; Carregar(); }
    }
}
