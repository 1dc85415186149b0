/*
 * Lists the current holdings from S.Motor.PosicaoAtual, prices each one at today's closing quote
 * from S.Ref, and binds the resulting rows to grid G with totals in Rodape. Enter, a double click
 * or the context menu opens a modal statement that lists that ticker's movements. Columns are
 * built on the first Atualizar call only.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;

namespace WelraFen.App.Telas;

/// <summary>Minha carteira: posição atual com preço médio fiscal (custos incluídos) e cotação da base B3.</summary>
public sealed class TelaCarteira : TelaLista
{
    public TelaCarteira(Sessao s) : base(s, "Minha carteira",
        "Posição atual com preço médio fiscal (inclui custos). Cotação = último fechamento da base B3. Enter abre o extrato do ativo.", crud: false)
    {
        UiTheme.ColorirSinal(G, "Resultado");
        // Marking the key as handled stops the grid's own Enter behaviour, which would move to the
        // next row before the statement opens.
        G.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Extrato(); } };
        // Row index -1 is the header, so clicking it opens nothing.
        G.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Extrato(); };
    }

    protected override void AdicionarItensMenu(MenuContexto m)
    {
        m.Item("Abrir extrato do ativo", "\uE9D2", Extrato, negrito: true);
        m.Item("Planejar venda / isenção", "\uE1D0", () => { using var pl = new PlanejadorDialog(S); pl.ShowDialog(this); });
    }

    public override void Atualizar()
    {
        // The columns are added once, so repeated refreshes do not duplicate them.
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Ticker", nameof(Linha.Ticker), width: 95);
            UiTheme.Col(G, "Tipo", nameof(Linha.Tipo), width: 130);
            UiTheme.Col(G, "Qtd", nameof(Linha.Quantidade), format: "N0", width: 90);
            UiTheme.Col(G, "Preço médio", nameof(Linha.PrecoMedio), format: "N4", width: 110);
            UiTheme.Col(G, "Custo total", nameof(Linha.Custo), format: "N2", width: 130);
            UiTheme.Col(G, "Cotação", nameof(Linha.Cotacao), format: "N2", width: 95);
            UiTheme.Col(G, "Valor de mercado", nameof(Linha.ValorMercado), format: "N2", width: 135);
            UiTheme.Col(G, "Resultado", nameof(Linha.Resultado), format: "N2", width: 120);
            UiTheme.Col(G, "%", nameof(Linha.Variacao), width: 80);
        }
        var posicao = S.Motor.PosicaoAtual.Select(p =>
        {
            var px = S.Ref.Fechamento(p.Ticker, DateTime.Today);
            // With no quote the market value stays null. Example: a quote of 10.50 and 100 shares
            // gives 1050.00, rounded to two decimals.
            var mercado = px is null ? null : (decimal?)Math.Round(px.Value * p.Quantidade, 2);
            // For a positive quantity the result is market minus cost, e.g. 1050.00 - 900.00 =
            // 150.00. For a quantity of zero or less, cost and market value are added.
            var resultado = mercado is null ? null : (decimal?)(p.Quantidade > 0 ? mercado.Value - p.CustoTotal : p.CustoTotal + mercado.Value);
            // 150/900 = 0.1667 is shown as about 16.7%. The text is empty when there is no quote
            // or the cost is zero, which avoids dividing by zero.
            var der = resultado is null || p.CustoTotal == 0 ? "" : (resultado.Value / p.CustoTotal).ToString("P1");
            return new Linha(p.Ticker, p.Tipo.Nome(), p.Quantidade, p.PrecoMedio, p.CustoTotal, px, mercado, resultado, der);
        }).ToList();
        G.DataSource = posicao;
        // Both totals count only positive quantities, and the market total also skips rows without
        // a quote, so the two sums can cover different rows.
        Rodape.Text = $"{posicao.Count} ativo(s) • custo {posicao.Where(x => x.Quantidade > 0).Sum(x => x.Custo):C2} • mercado {posicao.Where(x => x.ValorMercado is not null && x.Quantidade > 0).Sum(x => x.ValorMercado!.Value):C2} (cotações da base B3 — atualize em Base de ativos B3)";
    }

    private void Extrato()
    {
        // With no current row, or a row that is not a Linha, nothing opens.
        if (G.CurrentRow?.DataBoundItem is not Linha ln) return;
        using var f = new Form { Text = "Extrato — " + ln.Ticker, Size = new Size(1100, 600), StartPosition = FormStartPosition.CenterParent };
        UiTheme.Preparar(f, dialogo: true);
        f.Padding = new Padding(16);
        var grade = UiTheme.Grade();
        UiTheme.Col(grade, "Data", nameof(Movimento.Data), format: "dd/MM/yyyy", width: 95);
        UiTheme.Col(grade, "Movimento", nameof(Movimento.Descricao), width: 0);
        UiTheme.Col(grade, "Qtd", nameof(Movimento.Quantidade), "N0", 85);
        UiTheme.Col(grade, "Preço", nameof(Movimento.Preco), "N4", 95);
        UiTheme.Col(grade, "Custos", nameof(Movimento.Custos), "N2", 80);
        UiTheme.Col(grade, "Qtd após", nameof(Movimento.QtdApos), "N0", 90);
        UiTheme.Col(grade, "PM após", nameof(Movimento.PrecoMedioApos), "N4", 100);
        UiTheme.Col(grade, "Resultado", nameof(Movimento.Resultado), "N2", 105);
        UiTheme.ColorirSinal(grade, "Resultado");
        // Movements are matched by exact ticker string equality.
        grade.DataSource = S.Motor.Movimentos.Where(m => m.Ticker == ln.Ticker).ToList();
        f.Controls.Add(UiTheme.Cartao_(grade, new Padding(4)));
        f.ShowDialog(this);
    }

    /// <summary>
    /// Variacao holds text that is already formatted, so the "%" column has no format of its own.
    /// </summary>
    private sealed record Linha(string Ticker, string Tipo, decimal Quantidade, decimal PrecoMedio, decimal Custo, decimal? Cotacao, decimal? ValorMercado, decimal? Resultado, string Variacao);
}
