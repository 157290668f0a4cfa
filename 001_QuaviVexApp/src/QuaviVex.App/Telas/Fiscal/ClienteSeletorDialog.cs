using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Fiscal;

/// <summary>Pesquisa de cliente (tomador da NFS-e) no cadastro: a mesma grade do <see cref="Seletores.EscolherCliente"/>.</summary>
public sealed class ClienteSeletorDialog : PickerDialog
{
    /// <summary>
    /// Searches all clients by the typed term and shows only the first page of up to 50 rows, with
    /// the CPF/CNPJ formatted in the first column.
    /// </summary>
    public ClienteSeletorDialog() : base("Selecionar Cliente (tomador)",
        new[] { ("Documento", 22), ("Nome / Razão Social", 48), ("Município", 30) },
        termo => ClienteRepositorio.Buscar(termo, "Todos", 1, 50).Itens
            .Select(c => (c.Id, new[] { Formatadores.CpfCnpj(c.CpfCnpj), c.RazaoSocial, c.Municipio })).ToList())
    { }

    /// <summary>Cliente escolhido (lido do cadastro), ou null.</summary>
    public Cliente? Selecionado => SelectedId > 0 ? ClienteRepositorio.Obter(SelectedId) : null;
}
