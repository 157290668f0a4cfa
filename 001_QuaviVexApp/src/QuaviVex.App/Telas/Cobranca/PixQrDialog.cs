using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using Timer = System.Windows.Forms.Timer;

namespace QuaviVex.App.Telas.Cobranca;

/// <summary>
/// Tela dedicada de pagamento via Pix (PDV): exibe o QR Code centralizado, o
/// valor e o código copia-e-cola. A726 — enquanto aberta, informa-se o pagador
/// sem pressa no leitor de QR.
///
/// Quando um <see cref="VerificadorPago"/> é informado (integração PSP), a tela
/// verifica o pagamento em segundo plano a cada poucos segundos e aprova
/// SOZINHA — assim a venda só é registrada após a confirmação real do Pix. Sem
/// verificador (operação manual), a confirmação fica por conta do usuário.
///
/// A714 — diálogo em estilo web: cabeçalho gradiente, valor em destaque e
/// status "aguardando/confirmado" com ponto indicador que pulsa enquanto aguarda.
/// </summary>
public sealed class PixQrDialog : Form
{
    /// <summary>Retorna true quando o pagamento deste txid consta como pago no PSP.</summary>
    public delegate bool VerificadorPago();

    /// <summary>
    /// Can be true even if DialogResult ends up not OK, when the form is closed during the 1.6 s
    /// success delay.
    /// </summary>
    public bool Confirmado { get; private set; }

    public PixQrDialog(string titulo, decimal valor, string copiaCola, VerificadorPago? verificador = null)
    {
        bool tvDisponivel = CustomerDisplay.Disponivel;
        // With a verifier the main button becomes a manual override and polling starts. Without
        // one, only the operator confirms.
        bool verificavel = verificador != null;
        Text = "Recebimento via Pix";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = UiTheme.Base;
        // Com o monitor do cliente, a tela dispensa o QR e o copia-e-cola e
        // fica mais baixa.
        ClientSize = new Size(480, tvDisponivel ? 486 : 726);

        // Cabeçalho gradiente com o título e o estado do pagamento.
        _header = new Panel { Dock = DockStyle.Top, Height = 96 };
        _header.Paint += (_, e) =>
        {
            // The header colours and texts depend on _aprovado. Aprovar sets it and calls
            // Invalidate to force this repaint.
            Color a = _aprovado ? UiTheme.Acento : UiTheme.PrimariaClr;
            Color b = _aprovado
                ? ControlPaint.Dark(UiTheme.Acento, 0.10f)
                : UiTheme.PrimariaEsc;
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                _header.ClientRectangle, a, b, 90f);
            e.Graphics.FillRectangle(brush, _header.ClientRectangle);
            e.Graphics.TextRenderingHint =
                System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var tf = new Font("Segoe UI Semibold", 17f, FontStyle.Bold);
            using var sf = new Font("Segoe UI", 10.5f);
            using var sub = new SolidBrush(Color.FromArgb(223, 227, 255));
            e.Graphics.DrawString(_aprovado ? "Pagamento confirmado ✓" : "Recebimento via Pix", tf, Brushes.White, 24, 24);
            e.Graphics.DrawString(_aprovado ? "Recebido com sucesso" : titulo, sf, sub, 25, 58);
        };

        // Valor em destaque (A726 — maior entre os dados, cor de destaque).
        var lblValor = new Label
        {
            Text = "R$ " + valor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
            Font = new Font("Segoe UI", 34f, FontStyle.Bold),
            ForeColor = UiTheme.Acento,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(26, 110),
            Size = new Size(428, 56),
        };
        Controls.Add(lblValor);

        // Status animado (ponto indicador; pulsa enquanto aguarda o Pix).
        _lblStatus = new Label
        {
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = UiTheme.Laranja,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(428, 28),
            Text = "●  Aguardando pagamento…",
        };
        _pulso.Tick += (_, _) =>
        {
            // Alternates each 550 ms between full orange and a faded tone. Aprovar stops it before
            // setting the final colour.
            _pulsoOn = !_pulsoOn;
            _lblStatus.ForeColor = _pulsoOn
                ? UiTheme.Laranja
                : Color.FromArgb(230, 200, 160);
        };
        _pulso.Start();

        // O QR Code (e o copia-e-cola) aparecem SÓ no monitor do cliente — a TV
        // já troca para uma tela QR sozinha. Na tela do operador, mostrar mais
        // um código em destaque confundia o cliente (achava que o QR da loja
        // era do recibo, já que o do valor ficava ali parado). Sem monitor, o
        // QR Code segue aqui como antes.
        int yBtn;
        // The customer display shows the QR itself. Here only a notice appears and the controls
        // move up.
        if (tvDisponivel)
        {
            var lblEmoji = new Label
            {
                Text = "📱",
                Font = new Font("Segoe UI Emoji", 56f),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(26, 180),
                Size = new Size(428, 100),
            };
            var lblTv = new Label
            {
                Text = "O QR Code está sendo exibido no monitor do cliente.",
                Font = new Font("Segoe UI", 12f),
                ForeColor = UiTheme.Texto,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(26, 286),
                Size = new Size(428, 48),
            };
            Controls.Add(lblEmoji);
            Controls.Add(lblTv);
            _lblStatus.Location = new Point(26, 344);
            yBtn = 380;
        }
        else
        {
            var frame = new PainelArredondado
            {
                Raio = 16,
                BackColor = Color.White,
                CorBorda = UiTheme.BordaForte,
                Size = new Size(300, 300),
                Location = new Point((480 - 300) / 2, 176),
            };
            var qr = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Location = new Point(18, 18),
                Size = new Size(264, 264),
                Image = QrImagem.Gerar(copiaCola, 10),
            };
            frame.Controls.Add(qr);
            Controls.Add(frame);
            _lblStatus.Location = new Point(26, 486);
            var caixa = new CaixaArredondada(somenteLeitura: true)
            {
                Location = new Point(26, 520),
                Size = new Size(428, 52),
            };
            caixa.Campo.ReadOnly = true;
            caixa.Text = copiaCola;
            var btnCopiar = new BotaoArredondado
            {
                Text = "Copiar código Pix",
                Raio = 10,
                Width = 428,
                Height = 40,
                BackColor = UiTheme.Fundo,
                ForeColor = UiTheme.Primaria,
                CorBorda = UiTheme.BordaForte,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(26, 580),
            };
            btnCopiar.Click += (_, _) =>
            {
                try { Clipboard.SetText(copiaCola); } catch { }
                btnCopiar.Text = "Copiado!";
            };
            Controls.Add(caixa);
            Controls.Add(btnCopiar);
            yBtn = 630;
        }

        Controls.Add(_lblStatus);

        var btnConfirmar = new BotaoArredondado
        {
            Text = verificavel ? "Confirmar manualmente" : "Confirmar recebimento",
            Raio = 12,
            Width = 428,
            Height = 48,
            Location = new Point(26, yBtn),
            BackColor = UiTheme.Acento,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
        };
        btnConfirmar.Click += (_, _) => Aprovar(valor);

        var btnCancelar = new BotaoArredondado
        {
            Text = "Cancelar",
            Raio = 12,
            Width = 428,
            Height = 38,
            Location = new Point(26, yBtn + 54),
            BackColor = Color.White,
            ForeColor = UiTheme.Sub,
            CorBorda = UiTheme.BordaForte,
            FlatStyle = FlatStyle.Flat,
        };
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        _btnConfirmar = btnConfirmar;
        _btnCancelar = btnCancelar;
        Controls.Add(btnConfirmar);
        Controls.Add(btnCancelar);
        Controls.Add(_header);
        CancelButton = btnCancelar;

        // Exibe no monitor do cliente, se existir (A714).
        CustomerDisplay.Pix(valor, copiaCola);

        // Verificação automática: consulta o PSP em segundo plano enquanto a
        // tela está aberta; ao detectar o pagamento, aprova sozinho.
        if (verificavel)
        {
            _lblStatus.Text = "●  Aguardando pagamento — confirmação automática";
            _timer = new Timer { Interval = 4000 };
            // The verifier is non-null here because this block only runs when verificavel is true.
            _timer.Tick += async (_, _) => await ChecarAsync(valor, verificador!);
            _timer.Start();
        }

        FormClosed += (_, _) =>
        {
            // Disposing both timers stops their Ticks from running against a closed form.
            _pulso.Dispose();
            _timer?.Dispose();
            // Fechou sem confirmar (cancelou, fechou a aba, verificação
            // falhou, etc.) — o cliente nunca pagou, então a TV sai do QR e
            // volta ao logo, sem deixar código Pix de pedido abandonado. Se o
            // pagamento foi confirmado, Aprovar() já colocou o valor na TV e
            // não deve ser sobrescrito aqui.
            if (!Confirmado)
            {
                CustomerDisplay.Ocioso();
            }
        };

        UiTheme.Blindar(this);
    }

    /// <summary>
    /// A719 — finaliza o pagamento (manual ou confirmado pelo PSP).
    /// Idempotente: a verificação automática e o timer podem ambos tentar
    /// confirmar quase simultaneamente; a guarda impede que a venda seja
    /// registrada duas vezes / o diálogo fechado duas vezes.
    /// </summary>
    private void Aprovar(decimal valor)
    {
        // Manual click and automatic check both land here. The first call wins and later ones
        // return, so the sale is confirmed only once.
        if (Confirmado) return;
        Confirmado = true;
        _aprovado = true;
        _pulso.Stop();
        _timer?.Stop();
        _header.Invalidate();
        _lblStatus.ForeColor = UiTheme.Acento;
        _lblStatus.Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
        _lblStatus.Text = "✓  Pagamento confirmado";
        // Both buttons are hidden during the 1.6 s success display, so the operator can't cancel
        // or confirm again before it closes.
        _btnConfirmar.Visible = false;
        _btnCancelar.Visible = false;
        CustomerDisplay.Aprovado(valor);
        // Breve exibição do estado de sucesso antes de fechar (feedback visual
        // de aprovado).
        var fechar = new Timer { Interval = 1600 };
        fechar.Tick += (_, _) =>
        {
            fechar.Stop();
            fechar.Dispose();
            // The user may close the form during the delay. The timer is stopped and disposed
            // first so it never fires again.
            if (IsDisposed) return;
            DialogResult = DialogResult.OK;
            Close();
        };
        fechar.Start();
    }

    private async Task ChecarAsync(decimal valor, VerificadorPago verificador)
    {
        // Timer ticks every 4 s, but a PSP call can take longer. This flag keeps checks from
        // overlapping. It is set before the await and cleared after it, both on the UI thread,
        // because the WinForms context resumes the continuation there.
        if (_checando || IsDisposed) return;
        _checando = true;
        try
        {
            // The verifier runs on a pool thread so a slow PSP call doesn't freeze the dialog. It
            // must not touch controls.
            bool pago = await Task.Run(() =>
            {
                // An exception counts as "not paid". The next tick simply tries again, and no
                // error reaches the async Tick handler.
                try { return verificador(); } catch { return false; }
            });
            // The form may have been closed while the check was running. Approving a disposed form
            // would touch dead controls.
            if (pago && !IsDisposed) Aprovar(valor);
        }
        finally { _checando = false; }
    }

    private readonly Timer? _timer;
    private readonly Timer _pulso = new Timer { Interval = 550 };
    private readonly Panel _header;
    private readonly Label _lblStatus;
    private readonly Control _btnConfirmar;
    private readonly Control _btnCancelar;
    private bool _checando;
    private bool _pulsoOn;
    private bool _aprovado;
}
