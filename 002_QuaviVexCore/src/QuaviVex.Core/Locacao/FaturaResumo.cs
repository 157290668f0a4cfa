using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using Titulo = QuaviVex.Core.Models.Titulo;

namespace QuaviVex.Core.Locacao;

public sealed class FaturaResumo
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public string DataEmissao { get; set; } = "";
    public string Obra { get; set; } = "";
    public string DestNome { get; set; } = "";
    public double ValorTotal { get; set; }
    public string Situacao { get; set; } = "";
    public string Vencimento { get; set; } = "";
    public int ContratoId { get; set; }
    public int TituloId { get; set; }
    public string EmitenteNome { get; set; } = "";

    public string DataEmissaoBr => Formatadores.DataBr(DataEmissao);
    public string ValorFormatado => Formatadores.MoedaRs(ValorTotal);
    public string VencimentoBr => Formatadores.DataBr(Vencimento);
    /// <summary>
    /// Exact, case-sensitive match on the stored text.
    /// </summary>
    public bool Emitida => Situacao == "Emitida";
}

public static class LocacaoFinanceiro
{
    /// <summary>Tipo de origem dos títulos gerados a partir das faturas de locação.</summary>
    public const string Origem = "LocacaoFatura";

    /// <summary>Id do título gerado para a fatura, ou 0 se ainda não gerou.</summary>
    public static int TituloDaFatura(int faturaId)
    {
        using var conn = Db.Abrir();
        // If several titles share the origin, the lowest Id wins.
        return conn.ExecuteScalar<int?>(
            "SELECT Id FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id ORDER BY Id LIMIT 1",
            new { o = Origem, id = faturaId }) ?? 0;
    }

    /// <summary>
    /// Cria — ou atualiza, se ainda não virou pagamento — o título a receber da
    /// fatura, pela origem. Se já existe, é o MESMO título (reemitir não
    /// duplica).
    /// </summary>
    public static int EmitirTitulo(Fatura f)
    {
        // Zero or negative totals create no title; 0 is returned, the same value as "no title".
        if (f.ValorTotal <= 0) return 0;

        string descricao = MontarDescricao(f);
        // A blank emission date falls back to today.
        string emissao = string.IsNullOrWhiteSpace(f.DataEmissao)
            ? DateTime.Today.ToString("dd/MM/yyyy")
            : Formatadores.DataBr(f.DataEmissao);
        // Without a due date the title gets an empty Vencimento.
        string venc = f.TemVencimento ? Formatadores.DataBr(f.Vencimento) : "";
        decimal valor = (decimal)f.ValorTotal;

        // Usa o título vinculado à fatura, se houver; senão, procura pela origem
        // (OrigemTipo+OrigemId).
        var t = f.TituloId > 0 ? TituloRepositorio.Obter(f.TituloId) : null;
        // Lookup order: the title linked on the fatura, then the oldest one with this origin.
        t ??= BuscarPorOrigem(f.Id);

        // Se já virou pagamento (baixado), não mexe no título.
        if (t is not null && (t.Status == "PAGO" || t.Status == "PARCIAL")) return t.Id;

        var r = t ?? new Titulo();
        r.Tipo = "RECEBER";
        r.OrigemTipo = Origem;
        r.OrigemId = f.Id;
        r.Parcela = 1;
        r.Descricao = descricao;
        r.PessoaNome = f.DestNome;
        r.Documento = f.Numero;
        r.Emissao = emissao;
        r.Vencimento = venc;
        r.Valor = valor;
        // An existing title keeps its status; only a new one starts as ABERTO.
        if (string.IsNullOrWhiteSpace(r.Status)) r.Status = "ABERTO";
        return TituloRepositorio.Salvar(r);
    }

    /// <summary>Exclui o título a receber da fatura, se ele existir e NÃO tiver
    /// baixa. Tem baixa → não apaga: o dinheiro já aconteceu. Retorna false
    /// nesse caso — quem chama traduz para a mensagem certa ("cancele o
    /// pagamento no Financeiro").</summary>
    public static bool RemoverTitulo(int faturaId)
    {
        var t = BuscarPorOrigem(faturaId);
        // Nothing to remove counts as success.
        if (t is null) return true; // já não existia

        // Any amount paid blocks removal even if Status does not yet say PAGO or PARCIAL.
        if (t.ValorPago > 0 || t.Status == "PAGO" || t.Status == "PARCIAL") return false;

        TituloRepositorio.Excluir(t.Id);
        return true;
    }

    private static Titulo? BuscarPorOrigem(int faturaId)
    {
        using var conn = Db.Abrir();
        return Dapper.SqlMapper.QueryFirstOrDefault<Titulo>(conn,
            "SELECT * FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id ORDER BY Id LIMIT 1",
            new { o = Origem, id = faturaId });
    }

    private static string MontarDescricao(Fatura f)
    {
        // Number "N-042" with medição "Medição 3" and obra "Obra X" gives "Locação — Fatura N-042
        // · Medição 3 · Obra X"; blank parts are left out.
        var partes = new List<string> { ("Locação — Fatura " + f.Numero).Trim() };
        if (!string.IsNullOrWhiteSpace(f.Medicao)) partes.Add(f.Medicao.Trim());
        if (!string.IsNullOrWhiteSpace(f.Obra)) partes.Add(f.Obra.Trim());
        return string.Join(" · ", partes);
    }

    /// <summary>Títulos gerados a partir das faturas de Locação, do mais recente
    /// ao mais antigo.</summary>
    public static IReadOnlyList<Titulo> TitulosLocacao()
    {
        using var conn = Db.Abrir();
        return conn.Query<Titulo>("SELECT * FROM Titulos WHERE OrigemTipo=@o ORDER BY Id DESC",
            new { o = Origem }).AsList();
    }
}
