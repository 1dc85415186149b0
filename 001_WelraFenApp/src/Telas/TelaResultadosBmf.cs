/*
 * Lists futures results per brokerage note, newest trading session first, with day-trade and
 * position results kept in separate columns. Atualizar creates the grid columns only on the first
 * call, then rebinds the sorted list on every call. The footer sums both results over all notes.
 * Novo starts a record dated today with the broker set to "BM&F". Novo and Editar both go through
 * Dialogo and save only when the dialog closes with OK.
 */
using WelraFen.Core.Dominio;
using WelraFen.App.Ui;

namespace WelraFen.App.Telas;

public sealed class TelaResultadosBmf : TelaLista
{
    public TelaResultadosBmf(Sessao s) : base(s, "Resultados BM&F (futuros)",
        "Mini-índice, mini-dólar e demais futuros. Tributados pelo AJUSTE em R$ (não preço×qtd). Importados das notas da BM&F ou lançados à mão.", true) { }

    public override void Atualizar()
    {
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Pregão", "Data", "dd/MM/yyyy", 95);
            UiTheme.Col(G, "Corretora", "Corretora", null, 150);
            UiTheme.Col(G, "Nº nota", "NotaNumero", null, 80);
            UiTheme.Col(G, "Ativo", "Mercadoria", null, 80);
            UiTheme.Col(G, "Day trade", "ResultadoDayTrade", "N2", 110);
            UiTheme.Col(G, "Posição", "ResultadoComum", "N2", 110);
            UiTheme.Col(G, "IRRF DT", "IrrfDayTrade", "N2", 85);
            UiTheme.Col(G, "IRRF 0,005%", "IrrfComum", "N2", 95);
        }
        var lista = S.Carteira.ResultadosBmf().OrderByDescending(b => b.Data).ToList();
        G.DataSource = lista;
        // The sums add signed values, so losses net against gains; for example, two notes with
        // day-trade results of 500 and -200 show 300.00.
        Rodape.Text = $"{lista.Count} nota(s) • day trade {lista.Sum(b => b.ResultadoDayTrade):N2} • posição {lista.Sum(b => b.ResultadoComum):N2}. Day trade 20% / posição 15%; prejuízo de futuros compensa dentro da mesma modalidade.";
    }

    protected override bool Novo()
    {
        var b = new ResultadoBmf { Data = DateTime.Today, Corretora = "BM&F" };
        if (!Dialogo(b, "Novo resultado BM&F")) return false;
        S.Carteira.SalvarResultadoBmf(b); return true;
    }
    protected override bool Editar(object item)
    {
        var o = (ResultadoBmf)item;
        // Every field is copied, Id included, so the object in the grid is not changed if the user
        // cancels.
        var b = new ResultadoBmf { Id = o.Id, Data = o.Data, Corretora = o.Corretora, NotaNumero = o.NotaNumero, Mercadoria = o.Mercadoria, ResultadoDayTrade = o.ResultadoDayTrade, ResultadoComum = o.ResultadoComum, IrrfDayTrade = o.IrrfDayTrade, IrrfComum = o.IrrfComum };
        if (!Dialogo(b, "Editar resultado BM&F")) return false;
        S.Carteira.SalvarResultadoBmf(b); return true;
    }

    private bool Dialogo(ResultadoBmf b, string titulo)
    {
        using var f = new FormularioDialog(titulo, null)
            .Data("Pregão", () => b.Data, v => b.Data = v!.Value)
            .Texto("Corretora", () => b.Corretora, v => b.Corretora = v)
            .Texto("Nº da nota", () => b.NotaNumero, v => b.NotaNumero = v, true)
            .Texto("Ativo (WIN/WDO...)", () => b.Mercadoria, v => b.Mercadoria = v, true)
            .Decimal("Resultado day trade", () => b.ResultadoDayTrade, v => b.ResultadoDayTrade = v.GetValueOrDefault(), dica: "Ajuste day trade líquido de despesas. Negativo = prejuízo.")
            .Decimal("Resultado posição", () => b.ResultadoComum, v => b.ResultadoComum = v.GetValueOrDefault(), dica: "Ajuste de posição/swing líquido de despesas. Negativo = prejuízo.")
            .Decimal("IRRF day trade (1%)", () => b.IrrfDayTrade, v => b.IrrfDayTrade = v.GetValueOrDefault(), 2, true)
            .Decimal("IRRF 0,005%", () => b.IrrfComum, v => b.IrrfComum = v.GetValueOrDefault(), 2, true);
        // A record is rejected only when both results are zero. One zero result, or a negative
        // result standing for a loss, passes, and the IRRF fields are not checked.
        f.Validar = () => b.ResultadoComum == 0 && b.ResultadoDayTrade == 0 ? "Informe o resultado day trade e/ou posição." : null;
        return f.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Excluir(List<object> itens)
    {
        // Each item is cast to ResultadoBmf and deleted by its Id. True is returned without any
        // check on the deletes.
        foreach (ResultadoBmf b in itens) S.Carteira.ExcluirResultadoBmf(b.Id);
        return true;
    }
}
