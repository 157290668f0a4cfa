/*
 * Loads a product's stored photo into a PictureBox, falling back to a photo icon.
 */
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>Mostra a foto do produto; sem foto, o ícone de foto.</summary>
internal static class PdvFoto
{
    public static void Mostrar(PictureBox pic, int produtoId)
    {
        try
        {
            var bytes = ProdutoFotoRepositorio.Obter(produtoId);
            if (bytes is { Length: > 0 })
            {
                using var ms = new System.IO.MemoryStream(bytes);
                using var img = Image.FromStream(ms);
                // Copying into a new Bitmap lets the stream and the decoded image be disposed
                // here; any failure uses the icon.
                pic.Image = new Bitmap(img);
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                return;
            }
        }
        catch { }
        pic.Image = Icones.Obter("foto", "📷", 44);
        pic.SizeMode = PictureBoxSizeMode.CenterImage;
    }
}
