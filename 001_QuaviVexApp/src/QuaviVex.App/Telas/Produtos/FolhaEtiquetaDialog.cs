/*
 * A modal dialog collects the grid of a pre-cut label sheet (columns, rows, label size, margins
 * and gaps in mm) and passes it, with the label list, to EtiquetaPdf.GerarGradeEAbrir for either a
 * full print or an outline-only test. Named grids are stored as one JSON list under a parameter
 * key, and the last chosen name is stored under another key. The combo lists the built-in default
 * first, followed by the saved names. Choosing an entry fills the text boxes, and generating or
 * saving reads them back through LerCampos, so the boxes hold the working copy of the grid.
 * Persistence errors are swallowed, so the dialog still works without stored models.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using QuaviVex.Core.Data;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Assistente: informa as medidas da folha (ex.: Spiral A4349) e as opções, e gera o PDF
/// da folha completa para imprimir numa impressão comum — sem a impressora de etiquetas.</summary>
public sealed class FolhaEtiquetaDialog : Form
{
    // Chaves de parâmetro: a lista de modelos (JSON) e o último modelo usado.
    private const string ChaveModelos = "etiq.folha.modelos";
    private const string ChaveUltimo = "etiq.folha.ultimo";
    /// <summary>
    /// Combo entry at index 0 is filled from EtiquetaPdf.A4349(). Saving a model under this name is
    /// refused, with a case-insensitive comparison.
    /// </summary>
    private const string PadraoNome = "Spiral A4349 (padrão)";

    private readonly IReadOnlyList<EtiquetaPdf.Etiqueta> _etiquetas;
    private readonly bool _preco, _barras;
    /// <summary>
    /// True while RecarregarModelos rebuilds the combo items, so the selection handler ignores the
    /// changes that Clear and Add cause.
    /// </summary>
    private bool _carregando;

    private readonly ComboBox _cboModelo = UiTheme.Combo();
    private readonly CaixaArredondada _cols = new(minimalBorda: false), _lins = new(minimalBorda: false),
        _larg = new(minimalBorda: false), _alt = new(minimalBorda: false), _mTopo = new(minimalBorda: false),
        _mEsq = new(minimalBorda: false), _espH = new(minimalBorda: false), _espV = new(minimalBorda: false);

    public FolhaEtiquetaDialog(IReadOnlyList<EtiquetaPdf.Etiqueta> etiquetas, bool mostrarPreco, bool mostrarBarras)
    {
        _etiquetas = etiquetas; _preco = mostrarPreco; _barras = mostrarBarras;
        Text = "Folha de etiquetas pré-cortada";
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
        ClientSize = new Size(560, 470);
        BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        try { var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; } } catch { }

        // Gives a 24 px margin on each side of the 560 px client width.
        int full = ClientSize.Width - 48;

        var lModelo = UiTheme.RotuloCampo("Modelo"); lModelo.Location = new Point(24, 14);
        _cboModelo.SetBounds(24, 36, 220, 34);
        var btnSalvarModelo = UiTheme.BotaoSecundario("Salvar");
        btnSalvarModelo.Height = 34;
        var btnExcluirModelo = UiTheme.BotaoSecundario("Excluir");
        btnExcluirModelo.Height = 34;
        Controls.Add(lModelo);
        Controls.Add(_cboModelo);
        Controls.Add(btnSalvarModelo);
        Controls.Add(btnExcluirModelo);
        btnSalvarModelo.Location = new Point(_cboModelo.Right + 12, 36);
        btnExcluirModelo.Location = new Point(btnSalvarModelo.Right + 10, 36);

        Controls.Add(new Label
        {
            Text = "Informe a medida da sua folha (em mm). Use \"Imprimir teste\" numa folha comum e ajuste até os contornos casarem com o adesivo.  Dica: se a impressão sair deslocada para a DIREITA/BAIXO, use valores NEGATIVOS na margem esquerda/superior para puxar tudo de volta. Achou a medida? Clique \"Salvar modelo\" para reusar depois.",
            AutoSize = false, Location = new Point(24, 80), Size = new Size(full, 76), ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo
        });

        // Each field row is 56 px tall: a label, then a 34 px box placed 20 px below it (see
        // Campo).
        int y1 = 164, y2 = 220;
        Campo("Colunas", _cols, 24, y1, 210);            Campo("Linhas", _lins, 274, y1, 210);
        Campo("Largura da etiqueta (mm)", _larg, 24, y2, 210); Campo("Altura da etiqueta (mm)", _alt, 274, y2, 210);
        Campo("Margem superior (mm)", _mTopo, 24, 276, 210); Campo("Margem esquerda (mm)", _mEsq, 274, 276, 210);
        Campo("Espaço entre colunas (mm)", _espH, 24, 332, 210); Campo("Espaço entre linhas (mm)", _espV, 274, 332, 210);

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnTeste = UiTheme.BotaoSecundario("Imprimir teste");
        var btnGerar = UiTheme.BotaoPrimario("Gerar etiquetas", UiTheme.Acento);
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        // A test print skips the empty-list check in Gerar, so the outline can be calibrated
        // before any product is added.
        btnTeste.Click += (_, _) => Gerar(true);
        btnGerar.Click += (_, _) => Gerar(false);
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.Add(UiTheme.BarraDireita(btnGerar, btnTeste, btnFechar));
        Controls.Add(barra);
        CancelButton = btnFechar;

        _cboModelo.SelectedIndexChanged += (_, _) =>
        {
            // Index -1 occurs when the items have just been cleared, and nothing is loaded then.
            if (_carregando || _cboModelo.SelectedIndex < 0) return;
            if (_cboModelo.SelectedIndex == 0)
                PreencherCampos(EtiquetaPdf.A4349());
            else
            {
                // Exact, case-sensitive name match against the stored list. The list is read again
                // on each selection, so the stored data, not the combo, supplies the values.
                var m = CarregarModelos().FirstOrDefault(x => x.Nome == (string)_cboModelo.SelectedItem);
                if (m != null) PreencherCampos(ToGrade(m));
            }
            // Remembers the selection, including the default, so the next opening restores it.
            try { ParametroRepositorio.Salvar(ChaveUltimo, (string)_cboModelo.SelectedItem); } catch { }
        };
        btnSalvarModelo.Click += (_, _) => SalvarModeloAtual();
        btnExcluirModelo.Click += (_, _) => ExcluirModelo();

        // The items must exist before the restore below. Setting SelectedItem or SelectedIndex
        // fires the handler, which fills the fields.
        RecarregarModelos();
        var ultimo = SafeObter(ChaveUltimo);
        // If the remembered name was deleted or never saved, the default is used.
        if (!string.IsNullOrEmpty(ultimo) && _cboModelo.Items.Contains(ultimo)) _cboModelo.SelectedItem = ultimo;
        else _cboModelo.SelectedIndex = 0;
    }

    // ====== Modelos persistidos (JSON em Parametro) ======

    private sealed class Modelo
    {
        /// <summary>
        /// The property names are the JSON keys of the stored list, so renaming one makes existing
        /// saved models load that value as zero.
        /// </summary>
        public string Nome { get; set; } = "";
        public int Colunas { get; set; } public int Linhas { get; set; }
        public float LarguraMm { get; set; } public float AlturaMm { get; set; }
        public float MargemTopoMm { get; set; } public float MargemEsqMm { get; set; }
        public float EspHorizMm { get; set; } public float EspVertMm { get; set; }
    }

    private static List<Modelo> CarregarModelos()
    {
        try
        {
            var json = ParametroRepositorio.Obter(ChaveModelos);
            // An empty or missing parameter means no saved models yet.
            if (string.IsNullOrWhiteSpace(json)) return new List<Modelo>();
            // A read or parse failure also yields an empty list, so the combo then shows only the
            // default.
            return JsonSerializer.Deserialize<List<Modelo>>(json) ?? new List<Modelo>();
        }
        catch { return new List<Modelo>(); }
    }

    private static void SalvarModelos(List<Modelo> lista)
    {
        try { ParametroRepositorio.Salvar(ChaveModelos, JsonSerializer.Serialize(lista)); } catch { }
    }

    /// <summary>
    /// Returns null instead of throwing when the parameter store fails.
    /// </summary>
    private static string? SafeObter(string chave) { try { return ParametroRepositorio.Obter(chave); } catch { return null; } }

    private void RecarregarModelos()
    {
        _carregando = true;
        _cboModelo.Items.Clear();
        _cboModelo.Items.Add(PadraoNome);
        foreach (var m in CarregarModelos()) _cboModelo.Items.Add(m.Nome);
        _carregando = false;
    }

    private void SalvarModeloAtual()
    {
        // Prompt returns null on cancel, and the whitespace check below covers both cancel and a
        // blank name.
        var nome = Prompt("Salvar modelo", "Nome do modelo (ex.: Spiral A4349 calibrada):");
        if (string.IsNullOrWhiteSpace(nome)) return;
        if (string.Equals(nome, PadraoNome, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Esse nome é reservado para o padrão. Escolha outro.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var g = LerCampos();
        var lista = CarregarModelos();
        // Saving under an existing name (case-insensitive) replaces that model. The new entry
        // keeps the casing just typed.
        lista.RemoveAll(x => string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase));
        lista.Add(ToModelo(nome, g));
        SalvarModelos(lista);
        try { ParametroRepositorio.Salvar(ChaveUltimo, nome); } catch { }
        RecarregarModelos();
        // Selecting the new name fires the handler, which reloads the same values from storage and
        // saves the last-used key again.
        _cboModelo.SelectedItem = nome;
        MessageBox.Show(this, $"Modelo \"{nome}\" salvo. Já está disponível na lista.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExcluirModelo()
    {
        // Index 0 (the default) and -1 (nothing selected) cannot be deleted.
        if (_cboModelo.SelectedIndex <= 0)
        {
            MessageBox.Show(this, "Selecione um modelo salvo para excluir (o padrão não pode ser removido).", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var nome = (string)_cboModelo.SelectedItem;
        if (MessageBox.Show(this, $"Excluir o modelo \"{nome}\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var lista = CarregarModelos();
        lista.RemoveAll(x => string.Equals(x.Nome, nome, StringComparison.OrdinalIgnoreCase));
        SalvarModelos(lista);
        RecarregarModelos();
        // Returning to index 0 refills the fields with the default grid and records it as the last
        // used.
        _cboModelo.SelectedIndex = 0;
    }

    /// <summary>
    /// Copies the grid field by field into the serializable shape. ToGrade below does the reverse
    /// in the same constructor order.
    /// </summary>
    private static Modelo ToModelo(string nome, EtiquetaPdf.GradeEtiqueta g) => new()
    {
        Nome = nome, Colunas = g.Colunas, Linhas = g.Linhas, LarguraMm = g.LarguraMm, AlturaMm = g.AlturaMm,
        MargemTopoMm = g.MargemTopoMm, MargemEsqMm = g.MargemEsqMm, EspHorizMm = g.EspHorizMm, EspVertMm = g.EspVertMm
    };

    private static EtiquetaPdf.GradeEtiqueta ToGrade(Modelo m) => new(m.Colunas, m.Linhas, m.LarguraMm, m.AlturaMm,
        m.MargemTopoMm, m.MargemEsqMm, m.EspHorizMm, m.EspVertMm);

    private void PreencherCampos(EtiquetaPdf.GradeEtiqueta g)
    {
        _cols.Text = g.Colunas.ToString(); _lins.Text = g.Linhas.ToString();
        // Txt writes values with a dot and at most two decimals, which Dec parses back unchanged.
        _larg.Text = Txt(g.LarguraMm); _alt.Text = Txt(g.AlturaMm);
        _mTopo.Text = Txt(g.MargemTopoMm); _mEsq.Text = Txt(g.MargemEsqMm);
        _espH.Text = Txt(g.EspHorizMm); _espV.Text = Txt(g.EspVertMm);
    }

    /// <summary>
    /// Columns and rows are truncated and kept at 1 or more: "3.7" gives 3, and empty or invalid
    /// text gives 0, which becomes 1. The other values go through Dec unclamped, so negative
    /// margins and gaps pass through as typed.
    /// </summary>
    private EtiquetaPdf.GradeEtiqueta LerCampos() => new(
        Math.Max(1, (int)Dec(_cols.Text)), Math.Max(1, (int)Dec(_lins.Text)), Dec(_larg.Text), Dec(_alt.Text),
        Dec(_mTopo.Text), Dec(_mEsq.Text), Dec(_espH.Text), Dec(_espV.Text));

    private void Gerar(bool soContorno)
    {
        var g = LerCampos();
        // Labels smaller than 3 mm in either direction are rejected. Because invalid text parses
        // to 0, this also catches empty size fields.
        if (g.LarguraMm < 3 || g.AlturaMm < 3) { MessageBox.Show(this, "Informe largura e altura válidas (mm).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!soContorno && _etiquetas.Count == 0) { MessageBox.Show(this, "Adicione produtos à lista antes de gerar.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            // The finally block restores the cursor even when generation throws.
            Cursor = Cursors.WaitCursor;
            EtiquetaPdf.GerarGradeEAbrir(_etiquetas, g, _preco, _barras, soContorno);
        }
        catch (Exception ex) { MessageBox.Show(this, "Falha ao gerar:\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Cursor = Cursors.Default; }
    }

    // ---------- helpers de UI ----------

    private void Campo(string rotulo, Control ctrl, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(x, y);
        // The control sits 20 px under its label, with a fixed height of 34 px.
        ctrl.SetBounds(x, y + 20, w, 34);
        Controls.Add(l); Controls.Add(ctrl);
    }

    /// <summary>
    /// Small modal text prompt. It returns the trimmed text on Confirm or Enter, and null on
    /// Cancel, Esc or closing the window.
    /// </summary>
    private static string? Prompt(string titulo, string rotulo)
    {
        using var f = new Form { Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(460, 150), MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        try { f.Icon = UiTheme.IconeApp(); } catch { }
        f.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(20, 18), Font = UiTheme.Base });
        var t = new TextBox { Location = new Point(20, 44), Width = 420, Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(t);
        var ok = UiTheme.BotaoPrimario("Confirmar"); ok.MinimumSize = new Size(0, 0); ok.Height = 36;
        var cancel = UiTheme.BotaoSecundario("Cancelar"); cancel.MinimumSize = new Size(0, 0); cancel.Height = 36;
        ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.Controls.Add(ok); f.Controls.Add(cancel);
        // Right-aligns Confirm 20 px from the edge, with Cancel 12 px to its left.
        ok.Location = new Point(f.ClientSize.Width - 20 - ok.Width, 96);
        cancel.Location = new Point(ok.Left - 12 - cancel.Width, 96);
        f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? t.Text.Trim() : null;
    }

    private static float Dec(string? s)
    {
        // Accepts either decimal separator: "12,5" becomes "12.5" and parses as 12.5 under the
        // invariant culture.
        s = (s ?? "").Trim().Replace(',', '.');
        // Any text that does not parse, including null or empty input, yields 0 rather than an
        // error.
        return float.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
    /// <summary>
    /// 12.5 gives "12.5", 3 gives "3" and 2.345 gives "2.35", so at most two decimals are ever
    /// shown.
    /// </summary>
    private static string Txt(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
