using QuaviVex.App.Telas.Pdv;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Locacao;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Componentes visuais reutilizados pelos formulários da locação: seletor de data em
/// padrão brasileiro, combo de emitente já no estilo do sistema e os diálogos de busca.
/// </summary>
public static class LocUi
{
    /// <summary>Seletor de data em formato brasileiro (dd/mm/aaaa), na altura dos campos.</summary>
    public static DateTimePicker Data(int largura = 150) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd/MM/yyyy",
        Width = largura,
        Font = UiTheme.CampoFonte,
    };

    /// <summary>ISO (yyyy-mm-dd) → data; volta a data de hoje se não for uma data válida.</summary>
    public static DateTime IsoParaData(string iso) =>
        DateTime.TryParse(iso, out var d) ? d : DateTime.Today;

    /// <summary>
    /// Counterpart of IsoParaData. The fixed "yyyy-MM-dd" pattern is what Marcar and Limpar store
    /// in the items.
    /// </summary>
    public static string DataParaIso(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Combo com os emitentes cadastrados (empresas) — usado nos contratos e na fatura de
    /// locação. Itens/ Id/ Texto no mesmo padrão do resto do app, com o estilo oficial.
    /// </summary>
    public static ComboBox EmitenteCombo()
    {
        var cbo = UiTheme.Combo();
        // These strings must match the ComboItem property names. Renaming Id or Texto breaks
        // binding silently.
        cbo.DisplayMember = "Texto";
        cbo.ValueMember = "Id";
        foreach (var e in EmpresaRepositorio.Listar())
            cbo.Items.Add(new ComboItem(e.Id, string.IsNullOrEmpty(e.NomeFantasia)
                ? e.RazaoSocial : e.NomeFantasia));
        // Preselecting the first company keeps EmitenteId from returning 0 whenever at least one
        // company exists.
        if (cbo.Items.Count > 0) cbo.SelectedIndex = 0;
        return cbo;
    }

    /// <summary>
    /// Returns 0 when nothing is selected or the list is empty. Callers must treat 0 as "no
    /// emitter".
    /// </summary>
    public static int EmitenteId(ComboBox cbo) => (cbo.SelectedItem as ComboItem)?.Id ?? 0;

    public static void SelecionarEmitente(ComboBox cbo, int id)
    {
        // When no item has the id, the current selection (usually the first company) stays as it
        // was.
        for (int i = 0; i < cbo.Items.Count; i++)
            if (cbo.Items[i] is ComboItem c && c.Id == id) { cbo.SelectedIndex = i; return; }
    }

    /// <summary>Busca de cliente no diálogo de busca padrão; devolve null se cancelada.</summary>
    public static Cliente? SelecionarCliente(IWin32Window owner)
    {
        var fonte = (string termo) => ClienteRepositorio.Buscar(termo, "Nome", 1, 30)
            .Itens.Select(c => (c.Id, c.Nome, c.CpfCnpj)).ToList();
        using var busca = new PdvBuscaDialog("Selecionar Cliente", fonte, "CPF/CNPJ", null, "+ Cadastrar", "");
        // OK without a chosen row leaves Id at 0. The Id > 0 check turns that into null instead of
        // a lookup.
        return busca.ShowDialog(owner) == DialogResult.OK && busca.Id > 0
            ? ClienteRepositorio.Obter(busca.Id) : null;
    }

    /// <summary>Busca de item do CATÁLOGO (máquinas); devolve null se cancelada.</summary>
    public static Equipamento? SelecionarEquipamento(IWin32Window owner)
    {
        var repo = new EquipamentoRepositorio();
        var fonte = (string termo) => repo.Listar(termo)
            .Select(e => (e.Id, e.Resumo, "disp. " + e.DisponivelFormatado)).ToList();
        using var busca = new PdvBuscaDialog("Selecionar Item do Catálogo", fonte, "Disponível", null, "+ Cadastrar", "");
        return busca.ShowDialog(owner) == DialogResult.OK && busca.Id > 0
            ? repo.ObterPorId(busca.Id) : null;
    }

    public sealed record ComboItem(int Id, string Texto)
    {
        /// <summary>
        /// Also makes the combo show the name if DisplayMember is not applied.
        /// </summary>
        public override string ToString() => Texto;
    }
}
