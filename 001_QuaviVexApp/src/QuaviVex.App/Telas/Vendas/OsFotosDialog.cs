/*
 * Shows, adds and removes the photos attached to one sale, reading and writing them through
 * VendaFotoRepositorio by the sale id given to the constructor. The constructor builds a top bar,
 * a footer and a content area, then calls Carregar, which rebuilds one card per stored photo and
 * switches between the card flow and an empty-state label. Adding and removing write to the
 * repository first and then call Carregar, so after each successful change the screen matches the
 * stored list. Picked files are shrunk to at most 1280 pixels on the longer side and re-encoded as
 * JPEG before they are stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Infra;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Fotos do objeto da OS/venda.
/// </summary>
public sealed class OsFotosDialog : Form
{
    private readonly int _vendaId;
    private readonly FlowLayoutPanel _flow;
    private readonly Label _lblVazio;

    public OsFotosDialog(int vendaId)
    {
        _vendaId = vendaId;
        Text = "Fotos do Objeto";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 580);
        MinimumSize = new Size(520, 400);

        var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        var btnAdd = UiTheme.BotaoPrimario("+ Adicionar Foto", UiTheme.Acento);
        btnAdd.SetBounds(16, 10, 190, 38);
        btnAdd.Click += (_, _) => Adicionar();
        barra.Controls.Add(btnAdd);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var fechar = UiTheme.BotaoSecundario("Fechar");
        fechar.Click += (_, _) => Close();
        rodape.Controls.Add(UiTheme.BarraDireita(fechar));

        _flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(12)
        };
        _lblVazio = new Label
        {
            Text = "Nenhuma foto anexada.\nClique em \"Adicionar Foto\".",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.Sub,
            Font = new Font("Segoe UI", 11F)
        };

        var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // The label and the flow both fill the same panel; Carregar keeps exactly one of them
        // visible.
        content.Controls.Add(_lblVazio);
        content.Controls.Add(_flow);
        // The Fill panel is added before the two docked bars so the bars take their edges first
        // and the content gets the space left between them.
        Controls.Add(content);
        Controls.Add(rodape);
        Controls.Add(barra);
        // Lets the Esc key close the dialog through the same button.
        CancelButton = fechar;

        Carregar();
    }

    private void Carregar()
    {
        // Clearing the collection does not dispose the cards, so each card and its bitmap are
        // released here before the list is rebuilt.
        foreach (Control c in _flow.Controls) DescartarCard(c);
        _flow.Controls.Clear();
        var fotos = VendaFotoRepositorio.Listar(_vendaId);
        foreach (var f in fotos)
            _flow.Controls.Add(CriarCard(f));

        _lblVazio.Visible = fotos.Count == 0;
        _flow.Visible = fotos.Count > 0;
    }

    private Control CriarCard(VendaFoto f)
    {
        var card = new Panel
        {
            Width = 176,
            Height = 184,
            Margin = new Padding(8),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        var pic = new PictureBox
        {
            Bounds = new Rectangle(8, 8, 158, 132),
            SizeMode = PictureBoxSizeMode.Zoom,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(245, 246, 248)
        };
        try
        {
            // Null or empty image bytes leave the picture box blank instead of failing.
            if (f.Imagem is { Length: > 0 })
            {
                using var ms = new MemoryStream(f.Imagem);
                using var img = Image.FromStream(ms);
                // The image is copied into a new Bitmap because an image loaded from a stream
                // needs that stream kept open, and both are disposed at the end of this block.
                pic.Image = new Bitmap(img);
            }
        }
        catch { /* imagem ilegível */ }
        // Each card's handlers capture their own photo record, so double-click and remove act on
        // that photo only.
        pic.DoubleClick += (_, _) => Ver(f);

        var lblRem = new LinkLabel
        {
            Text = "Remover",
            Bounds = new Rectangle(8, 146, 158, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            LinkColor = UiTheme.Vermelho,
            ActiveLinkColor = UiTheme.Vermelho,
            Font = new Font("Segoe UI", 9F)
        };
        lblRem.Click += (_, _) => Remover(f);

        card.Controls.Add(pic);
        card.Controls.Add(lblRem);
        return card;
    }

    /// <summary>
    /// Only PictureBox children have their image freed; the card's dispose then releases the
    /// controls themselves.
    /// </summary>
    private static void DescartarCard(Control card)
    {
        foreach (Control c in card.Controls)
            if (c is PictureBox pb) { pb.Image?.Dispose(); pb.Image = null; }
        card.Dispose();
    }

    private void Ver(VendaFoto f)
    {
        if (f.Imagem is not { Length: > 0 }) return;
        using var preview = new Form
        {
            Text = string.IsNullOrWhiteSpace(f.Nome) ? "Foto" : f.Nome,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(900, 680),
            BackColor = Color.Black
        };
        var pic = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Black
        };
        try
        {
            using var ms = new MemoryStream(f.Imagem);
            using var img = Image.FromStream(ms);
            pic.Image = new Bitmap(img);
        }
        catch { }
        preview.Controls.Add(pic);
        preview.ShowDialog(this);
        // Disposing the preview form does not free the bitmap it showed, so it is released once
        // the modal window closes.
        pic.Image?.Dispose();
    }

    private void Remover(VendaFoto f)
    {
        if (MessageBox.Show(this, "Remover esta foto?", "Fotos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // The list is reloaded only after the delete succeeds; on failure the cards stay as
            // they were and the error text is shown.
            VendaFotoRepositorio.Excluir(f.Id);
            Carregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fotos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Adicionar()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Selecionar foto(s) do objeto",
            Multiselect = true,
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            // Files are stored one at a time; if one fails, the earlier ones are already saved,
            // and Carregar is skipped, so they appear only on the next reload.
            foreach (var caminho in dlg.FileNames)
            {
                var jpeg = PrepararImagem(caminho);
                VendaFotoRepositorio.Adicionar(_vendaId, Path.GetFileName(caminho), jpeg);
            }
            Carregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Erro ao adicionar foto:\n" + ex.Message, "Fotos",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    private static byte[] PrepararImagem(string caminho)
    {
        using var src = ImagemUtil.CarregarArquivo(caminho);
        const int max = 1280;
        var w = src.Width;
        var h = src.Height;
        // The ratio never exceeds 1, so small images are not enlarged. For 4000x3000, ratio is
        // 1280/4000 = 0.32, giving 1280x960; for 800x600 it stays 1.
        var ratio = Math.Min(1.0, max / (double)Math.Max(w, h));
        // The floor of 1 keeps very thin images valid: 10000x5 would scale its height to 0.64,
        // which truncates to 0 and is raised to 1.
        var nw = Math.Max(1, (int)(w * ratio));
        var nh = Math.Max(1, (int)(h * ratio));

        using var dest = new Bitmap(nw, nh);
        using (var g = Graphics.FromImage(dest))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, nw, nh);
        }
        using var ms = new MemoryStream();
        // First throws if no JPEG encoder is installed; Adicionar catches that and reports it.
        var encoder = ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
        dest.Save(ms, encoder, ep);
        return ms.ToArray();
    }
}
