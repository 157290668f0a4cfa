/*
 * Builds a modal dialog for the receipt header: one checkbox for printing the logo and one per
 * company-data part, each starting from the ConfiguracaoFiscal it is given. OK copies the choices
 * into ResultLogo, ResultOcultar and Salvou. ResultOcultar lists the keys of the unchecked parts,
 * comma-joined. The dialog never writes to cfg, so the caller decides what to persist.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Cabeçalho do cupom: imprimir a logo e quais dados da empresa aparecem. Devolve a escolha
/// (ResultLogo, ResultOcultar = partes escondidas, separadas por vírgula); quem chama grava.</summary>
public sealed class CupomCabecalhoDialog : CartaoForm
{
    /// <summary>
    /// Parte is the key that ends up in ResultOcultar, and Rotulo is the checkbox text. The order
    /// here is the top-to-bottom order on screen.
    /// </summary>
    private static readonly (string Parte, string Rotulo)[] Partes =
    {
        ("fantasia", "Nome fantasia"), ("razao", "Razão social"), ("cnpj", "CNPJ"),
        ("ie", "Inscrição estadual"), ("endereco", "Endereço"), ("contato", "Telefone / e-mail"),
    };

    private readonly CheckBox _chLogo = UiTheme.Checkbox("Imprimir a logo da empresa no topo do cupom");
    /// <summary>
    /// Pairs each checkbox with its key so the OK handler can map unchecked boxes back to keys
    /// without relying on control order.
    /// </summary>
    private readonly List<(string Parte, CheckBox Caixa)> _caixas = new();

    /// <summary>
    /// Only the OK handler sets this to true. After Cancel it stays false and the Result properties
    /// keep their defaults (false and "").
    /// </summary>
    public bool Salvou { get; private set; }
    public bool ResultLogo { get; private set; }
    public string ResultOcultar { get; private set; } = "";

    public CupomCabecalhoDialog(ConfiguracaoFiscal cfg) : base("Cabeçalho do cupom", 520, 480, 460, 420)
    {
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _chLogo.Checked = cfg.CupomImprimirLogo;
        _chLogo.SetBounds(24, 16, 440, 24);
        corpo.Controls.Add(_chLogo);
        corpo.Controls.Add(new Label
        {
            Text = $"Dados mostrados no cupom ({cfg.CupomLarguraMm} mm). Na NFC-e, razão social, CNPJ e endereço saem sempre (obrigatórios).",
            AutoSize = false, Bounds = new Rectangle(24, 52, 440, 40), ForeColor = UiTheme.Sub,
        });
        // Rows start at 98 and step 30 px. With the six parts, the last checkbox sits at y = 248.
        int y = 98;
        foreach (var (parte, rotulo) in Partes)
        {
            // The suffix is added when the key is in PartesObrigatoriasNfce. The box itself stays
            // enabled and uncheckable.
            var ch = UiTheme.Checkbox(rotulo + (ConfiguracaoFiscal.PartesObrigatoriasNfce.Contains(parte) ? "  (obrigatório na NFC-e)" : ""));
            ch.Checked = cfg.CupomMostra(parte, false);
            ch.SetBounds(24, y, 440, 24);
            corpo.Controls.Add(ch);
            _caixas.Add((parte, ch));
            y += 30;
        }

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var ok = UiTheme.BotaoPrimario("OK");
        ok.Click += (_, _) =>
        {
            ResultLogo = _chLogo.Checked;
            // Example: if only "ie" and "contato" are unchecked, the result is "ie,contato". If
            // every box is checked, it is the empty string.
            ResultOcultar = string.Join(",", _caixas.Where(c => !c.Caixa.Checked).Select(c => c.Parte));
            Salvou = true;
            DialogResult = DialogResult.OK;
        };
        var cancelar = UiTheme.BotaoSecundario("Cancelar");
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        // The Fill panel is added before the docked footer and Cabecalho, so WinForms lays it out
        // last and it takes only the space they leave.
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
        AcceptButton = ok; CancelButton = cancelar;
    }
}
