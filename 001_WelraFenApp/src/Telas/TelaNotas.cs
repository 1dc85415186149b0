/*
 * Lists brokerage notes, newest first. The user can correct a note's fees and IRRF in a dialog or
 * delete whole notes, but cannot create them by hand. Each grid row is a Linha view over a Nota.
 * Editar and Excluir return true on success, so the base class reloads through Atualizar.
 */
using System.Windows.Forms;
using Core = WelraFen.Core.Dominio;
using WelraFen.App.Ui;
using static WelraFen.App.Ui.UiTheme;

namespace WelraFen.App.Telas;

/// <summary>Notas de corretagem. Notas são importadas em lote (toolbar) e não se criam à mão.</summary>
public sealed class TelaNotas : TelaLista
{
    public TelaNotas(Sessao s) : base(s, "Notas de corretagem", "Notas importadas (F2). Para lançar uma operação à mão, use Operações (F4). Enter edita taxas/IRRF; Delete exclui a nota e suas operações.") { }

    protected override bool PermiteNovo => false;

    public override void Atualizar()
    {
        // Columns are built only on the first load. Their property names must match the Linha
        // properties they bind to.
        if (G.Columns.Count == 0)
        {
            Col(G, "Pregão", "Pregao", "dd/MM/yyyy", 95, false);
            Col(G, "Nº", "Numero", null, 90, false);
            Col(G, "Corretora", "Corretora");
            Col(G, "Ops", "Ops", "N0", 55, false);
            Col(G, "Compras", "Compras", "N2", 105, false);
            Col(G, "Vendas", "Vendas", "N2", 105, false);
            Col(G, "Custos", "Custos", "N2", 80, false);
            Col(G, "IRRF", "Irrf", "N2", 70, false);
            Col(G, "Líquido", "Liquido", "N2", 105, false);
            Col(G, "Arquivo", "Arquivo");
        }
        // Notes are fetched again on each call and sorted by trading date, latest first.
        var linhas = S.Carteira.Notas(true).Select(n => new Linha(n)).OrderByDescending(x => x.Pregao).ToList();
        G.DataSource = linhas;
        // The footer shows the note count and the sum of every row's Custos, formatted as
        // currency.
        Rodape.Text = $"{linhas.Count} nota(s) • custos totais {linhas.Sum(x => x.Custos):C2}";
    }

    protected override bool Editar(object item)
    {
        var n = ((Linha)item).N;
        using var f = new FormularioDialog($"Nota {n.Numero} — {n.DataPregao:dd/MM/yyyy}", "Corrija taxas lidas errado. Os custos são rateados de novo entre as operações ao salvar.");
        f.Texto("Corretora", () => n.Corretora, v => n.Corretora = v);
        // A fee field left empty is stored as 0.
        f.Decimal("Taxa de liquidação", () => n.TaxaLiquidacao, v => n.TaxaLiquidacao = v ?? 0);
        f.Decimal("Taxa de registro", () => n.TaxaRegistro, v => n.TaxaRegistro = v ?? 0);
        f.Decimal("Taxa termo/opções", () => n.TaxaTermoOpcoes, v => n.TaxaTermoOpcoes = v ?? 0);
        f.Decimal("Taxa A.N.A.", () => n.TaxaAna, v => n.TaxaAna = v ?? 0);
        f.Decimal("Emolumentos", () => n.Emolumentos, v => n.Emolumentos = v ?? 0);
        f.Decimal("Corretagem / taxa operacional", () => n.Corretagem, v => n.Corretagem = v ?? 0);
        f.Decimal("ISS / impostos", () => n.Iss, v => n.Iss = v ?? 0);
        f.Decimal("Outros custos", () => n.OutrosCustos, v => n.OutrosCustos = v ?? 0);
        // The two IRRF fields are optional and stay null when empty, which the labels present as
        // "calculate".
        f.Decimal("IRRF 0,005% (vazio = calcular)", () => n.IrrfOperacoes, v => n.IrrfOperacoes = v, 2, opcional: true);
        f.Decimal("IRRF day trade (vazio = calcular)", () => n.IrrfDayTrade, v => n.IrrfDayTrade = v, 2, opcional: true);
        // Cancelling returns false, so the base class skips the reload. On OK the note is saved
        // and true triggers it.
        if (f.ShowDialog(this) != DialogResult.OK) { return false; }
        S.Carteira.SalvarNota(n);
        return true;
    }

    protected override bool Excluir(List<object> itens)
    {
        // Notes are deleted by Id one at a time. The method returns true in every case, so a
        // confirmed delete always reloads the grid.
        foreach (Linha x in itens) { S.Carteira.ExcluirNota(x.N.Id); }
        return true;
    }

    /// <summary>
    /// Every value is read from the wrapped note when accessed. Compras and Vendas sum the Valor of
    /// buy and sell operations respectively.
    /// </summary>
    private sealed record Linha(Core.Dominio.Nota N)
    {
        public Core.Dominio.Nota N { get; init; } = N;
        public DateTime Pregao => N.DataPregao;
        public string Numero => N.Numero;
        public string Corretora => N.Corretora;
        public int Ops => N.Operacoes.Count;
        public decimal Compras => N.Operacoes.Where(o => o.Lado == Core.Dominio.Lado.Compra).Sum(o => o.Valor);
        public decimal Vendas => N.Operacoes.Where(o => o.Lado == Core.Dominio.Lado.Venda).Sum(o => o.Valor);
        public decimal Custos => N.CustosTotais;
        public decimal? Irrf => N.IrrfOperacoes;
        public decimal? Liquido => N.LiquidoNota;
        /// <summary>
        /// A note with no source file shows empty text.
        /// </summary>
        public string Arquivo => N.ArquivoOrigem ?? "";
    }
}
