/*
 * Records the positions and losses that existed before the system was used. A list of opening
 * positions is handled through create, edit and delete, and an extra button edits the single
 * opening loss balance. Saving a new position also creates its asset if none exists. That asset is
 * suggested with the position's date as the reference date, so an option gets its expiry. The
 * footer summarizes the saved loss balance, or says that none was given.
 */
using WelraFen.App.Ui;
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.App.Telas;

public sealed class TelaSituacaoInicial : TelaLista
{
    public TelaSituacaoInicial(Sessao s) : base(s, "Situação inicial",
        "Carteira e prejuízos ANTERIORES ao uso do sistema (ex.: posição em 31/12 do ano anterior, com o custo médio da sua declaração).",
        crud: true, extras: new Control[] { BotaoSaldos() })
    {
        // BotaoSaldos is static because it runs inside the argument list of the base constructor,
        // where no instance is available yet. The click handler is therefore attached here, by
        // finding the control through the name given to it.
        Controls.Find("btSaldos", true)[0].Click += (_, _) => Saldos();
    }

    private static Control BotaoSaldos()
    {
        Control b = UiTheme.Botao("Prejuízos anteriores...");
        b.Name = "btSaldos";
        return b;
    }

    public override void Atualizar()
    {
        if (G.Columns.Count == 0)
        {
            UiTheme.Col(G, "Data", "Data", "dd/MM/yyyy", 100);
            UiTheme.Col(G, "Ticker", "Ticker", null, 110);
            UiTheme.Col(G, "Quantidade", "Quantidade", "N0", 120);
            UiTheme.Col(G, "Custo total", "CustoTotal", "N2", 140);
        }

        G.DataSource = S.Carteira.PosicoesIniciais();
        var sa = S.Carteira.SaldoInicial();
        // With no saved balance the footer says so. Otherwise it shows the starting month and each
        // of the four balances as currency.
        Rodape.Text = sa == null
            ? "Prejuízos anteriores: nenhum informado."
            : $"Prejuízos anteriores (a partir de {sa.Data:MM/yyyy}): comum {sa.PrejuizoComum:C2} • day trade {sa.PrejuizoDayTrade:C2} • FII {sa.PrejuizoFii:C2} • imposto < R$10 acumulado {sa.ImpostoAcumuladoMenor10:C2}";
    }

    protected override bool Novo()
    {
        // The date defaults to the last day of the previous year; in year Y it becomes 31 December
        // of Y−1.
        var p = new PosicaoInicial { Data = new DateTime(DateTime.Today.Year - 1, 12, 31) };
        if (!Dialogo(p, "Posição inicial")) return false;
        // The asset is created after the position is saved and only if the ticker has no asset
        // yet, and the position's date is used as the reference date.
        S.Carteira.SalvarPosicaoInicial(p);
        // Cria o ativo (com vencimento se for opção) — sem isso a opção fica sem PO.
        if (!S.Carteira.Ativos().ContainsKey(p.Ticker))
            S.Carteira.SalvarAtivo(ResolvedorTickers.SugerirAtivo(p.Ticker, S.Ref, p.Data));
        return true;
    }

    protected override bool Editar(object item)
    {
        var o = (PosicaoInicial)item;
        // The copy keeps the Id, and unlike Novo, editing never creates an asset.
        var p = new PosicaoInicial
            { Id = o.Id, Data = o.Data, Ticker = o.Ticker, Quantidade = o.Quantidade, CustoTotal = o.CustoTotal };
        if (!Dialogo(p, "Posição inicial")) return false;
        S.Carteira.SalvarPosicaoInicial(p);
        return true;
    }

    /// <summary>
    /// Quantity takes no decimals and a blank becomes 0, which validation then rejects. Negative
    /// quantities are allowed for short positions.
    /// </summary>
    private bool Dialogo(PosicaoInicial p, string titulo)
    {
        using var d = new FormularioDialog(titulo,
            "Use a data do último dia ANTES das operações lançadas no sistema. " +
            "Quantidade negativa = posição vendida (opção lançada).")
            .Data("Data da posição", () => p.Data, v => p.Data = v!.Value)
            .Texto("Ticker", () => p.Ticker, v => p.Ticker = Tickers.Normalizar(v))
            .Decimal("Quantidade", () => p.Quantidade, v => p.Quantidade = v ?? 0, 0)
            .Decimal("Custo total (R$)", () => p.CustoTotal, v => p.CustoTotal = v ?? 0, 2,
                dica: "Qtd × preço médio (com custos). É o valor da sua declaração em Bens e Direitos.");

        d.Validar = () =>
        {
            if (string.IsNullOrWhiteSpace(p.Ticker)) return "Informe o ticker.";
            if (p.Quantidade == 0) return "Quantidade não pode ser zero.";
            return null;
        };
        return d.ShowDialog(this) == DialogResult.OK;
    }

    protected override bool Excluir(List<object> itens)
    {
        foreach (var p in itens.Cast<PosicaoInicial>()) S.Carteira.ExcluirPosicaoInicial(p.Id);
        return true;
    }

    private void Saldos()
    {
        // When there is no saved balance, a new one starts on 1 January of the current year.
        var sa = S.Carteira.SaldoInicial() ?? new SaldoInicial { Data = new DateTime(DateTime.Today.Year, 1, 1) };
        using var d = new FormularioDialog("Prejuízos anteriores ao sistema",
            "Valores da sua última declaração (ficha Renda Variável, dezembro: \"Prejuízo a compensar\").")
            .Data("Válidos a partir de", () => sa.Data, v => sa.Data = v!.Value)
            .Decimal("Prejuízo — operações comuns", () => sa.PrejuizoComum, v => sa.PrejuizoComum = v ?? 0, 2)
            .Decimal("Prejuízo — day trade", () => sa.PrejuizoDayTrade, v => sa.PrejuizoDayTrade = v ?? 0, 2)
            .Decimal("Prejuízo — FII/Fiagro", () => sa.PrejuizoFii, v => sa.PrejuizoFii = v ?? 0, 2)
            .Decimal("Imposto < R$ 10 ainda não pago", () => sa.ImpostoAcumuladoMenor10, v => sa.ImpostoAcumuladoMenor10 = v ?? 0, 2);
        // Only the three loss fields are checked for negative values; the accumulated tax field is
        // not.
        d.Validar = () =>
            sa.PrejuizoComum < 0 || sa.PrejuizoDayTrade < 0 || sa.PrejuizoFii < 0
                ? "Informe prejuízos como valores positivos."
                : null;
        // Cancelling returns before saving, and Mudou runs only after a save.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        S.Carteira.SalvarSaldoInicial(sa);
        Mudou();
    }
}
