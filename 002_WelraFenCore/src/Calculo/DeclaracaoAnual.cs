/*
 * Builds the yearly report from the engine's output. Montar keeps only the requested year's
 * monthly results and compares each ticker's position at the previous year end with its position
 * at this year end, or its current position for an unfinished year. Each comparison becomes an
 * asset line, or a debt line for short positions. Codigo gives each asset type its group, its code
 * and a flag that asks for a manual check, and Observacoes collects notes triggered by what was
 * built. Payouts become per-ticker exempt or exclusive-taxation lines, and the latest month
 * supplies the loss carry-forwards.
 */
using System.Globalization;
using WelraFen.Core.Dominio;

namespace WelraFen.Core.Calculo;

/// <summary>
/// Consolida os fechamentos mensais no formato usado na ficha
/// “Renda Variável — Operações” da declaração anual: prejuízos
/// acumulados em 31/12, resultados isentos, proventos isentos e
/// exclusivos e a situação dos ativos em 31/12.
/// </summary>
public sealed class DeclaracaoAnual
{
    /// <summary>
    /// Year being declared. Montar uses it to pick months, positions, payouts and DARFs.
    /// </summary>
    public int Ano { get; init; }

    public List<BemDireito> Bens { get; } = new();
    public List<DividaOnus> Dividas { get; } = new();
    public List<LinhaRendimento> Isentos { get; } = new();
    public List<LinhaRendimento> Exclusivos { get; } = new();
    public List<ApuracaoMes> Meses { get; } = new();
    public List<string> Observacoes { get; } = new();
    /// <summary>
    /// Loss balances are copied from the latest month of the year found in Meses, and they stay
    /// zero when that year has no months.
    /// </summary>
    public decimal PrejuizoComumFinal { get; set; }
    public decimal PrejuizoDayTradeFinal { get; set; }
    public decimal PrejuizoFiiFinal { get; set; }
    /// <summary>
    /// Sum of three withholding balances, filled only when the latest month present is December;
    /// otherwise it stays zero.
    /// </summary>
    public decimal IrrfNaoCompensado { get; set; }
    public decimal ImpostoPagoNoAno { get; set; }

    /// <summary>Grupo, código e flag de revisão anual da Receita.</summary>
    public static (string Grupo, string Codigo, bool Revisa) Codigo(TipoAtivo t) => t switch
    {
        TipoAtivo.Acao or TipoAtivo.Unit => ("03", "01", false),
        TipoAtivo.Bdr or TipoAtivo.Opcao or TipoAtivo.Direito => ("04", "04", false),
        TipoAtivo.Fii => ("07", "03", false),
        TipoAtivo.Fiagro => ("07", "02", false),
        TipoAtivo.Etf => ("07", "09", true),                 // 09/99 conforme lastro; confirmar no ano
        TipoAtivo.EtfRendaFixa => ("07", "08", false),
        TipoAtivo.FiInfra => ("07", "99", true),             // ex-09 (FI-Infra)
        _ => ("99", "99", true),
    };

    /// <summary>
    /// The lists are only read. ativos supplies names and CNPJ by ticker, and nomeCorretoras, when
    /// given, is appended to each held asset's description.
    /// </summary>
    public static DeclaracaoAnual Montar(int ano, ResultadoMotor motor, List<ApuracaoMes> meses,
        Dictionary<string, Ativo> ativos, List<Provento> proventos, List<DarfPago> darfsPagos,
        string? nomeCorretoras = null)
    {
        DeclaracaoAnual DeclaracaoAnual = new() { Ano = ano };
        // Months from other years are dropped here, so later sums and the last-month lookup see
        // only this year.
        DeclaracaoAnual.Meses.AddRange(meses.Where(m => m.Ano == ano));
        // Posição do fim do ano anterior: é o que “Bens e Direitos” mostra como
        // situação anterior quando o ano é passado. O ano corrente (ou futuro)
        // mostra a posição atual.
        List<PosicaoFinal> antes = motor.PosicoesFimAno.GetValueOrDefault(ano - 1) ?? new();
        int anoFim = ano;
        List<PosicaoFinal> depois;
        // The check depends on the machine clock, so the same inputs give a different
        // after-position once the year has ended: the current year uses PosicaoAtual, and earlier
        // years use the stored snapshot or an empty list.
        if (anoFim >= DateTime.Today.Year)
        {
            depois = motor.PosicaoAtual;
        }
        else
        {
            depois = motor.PosicoesFimAno.GetValueOrDefault(ano) ?? new();
        }
        if (ano >= DateTime.Today.Year)
        {
            DeclaracaoAnual.Observacoes.Add(string.Format(CultureInfo.GetCultureInfo("pt-BR").NumberFormat, "O ano {0} ainda não terminou: a situação em 31/12 mostra a posição atual.", ano));
        }

        // Each ticker on either side is visited once, in sorted order. Sold-out tickers still get
        // a line with current value zero, and new ones get previous value zero.
        foreach (string t in antes.Select(p => p.Ticker).Union(depois.Select(p => p.Ticker)).OrderBy(x => x))
        {
            PosicaoFinal? pa = antes.FirstOrDefault(p => p.Ticker == t);
            PosicaoFinal? pd = depois.FirstOrDefault(p => p.Ticker == t);
            // The union guarantees that pa or pd is non-null. The current side's type is
            // preferred.
            TipoAtivo tipoT = (pd ?? pa!).Tipo;
            // Venda a descoberto: a obrigação de entregar os títulos gera dívida
            // (código 16) pelo valor da obrigação em 31/12, não um bem.
            if ((pd?.Quantidade ?? 0) < 0 || (pa?.Quantidade ?? 0) < 0)
            {
                // Example: 100 shares short at the previous year end with CustoTotal 500 and no
                // position now give SituacaoAnterior 500, SituacaoAtual 0, quantity 0 and the
                // closed-position text.
                decimal custoAbertoDes = (pa?.Quantidade ?? 0) < 0 ? pa!.CustoTotal : 0;
                decimal recebidoDes = (pd?.Quantidade ?? 0) < 0 ? pd!.CustoTotal : 0;
                ativos.TryGetValue(t, out Ativo? adDes);
                string nomeDes = adDes?.Nome ?? t;
                decimal qtdDes = pd?.Quantidade ?? 0;
                string sd = qtdDes < 0
                    ? $"{Math.Abs(qtdDes):N0} {(tipoT == TipoAtivo.Opcao ? "opção(ões) lançada(s)" : "ação(ões) vendida(s) a descoberto")} de {t} ({nomeDes}); valor líquido recebido R$ {recebidoDes:N2}, obrigação em aberto em 31/12."
                    : $"{t} ({nomeDes}) — posição vendida encerrada durante {ano}.";
                DeclaracaoAnual.Dividas.Add(new(Codigo: "16", Ticker: t, Discriminacao: sd, SituacaoAnterior: custoAbertoDes, SituacaoAtual: recebidoDes, Quantidade: qtdDes));
                // Negative sides are cleared so they don't also become assets. A side with zero or
                // positive quantity stays and still produces a Bens line below, for example a
                // current entry with quantity 0.
                if ((pd?.Quantidade ?? 0) < 0) { pd = null; }
                if ((pa?.Quantidade ?? 0) < 0) { pa = null; }
                if (pa == null && pd == null) { continue; }
            }

            (string grupo, string cod, bool rev) = Codigo(tipoT);
            ativos.TryGetValue(t, out Ativo? meta);
            // Quantity and average price come only from the after-position; the previous position
            // contributes just its total cost.
            decimal qtd = pd?.Quantidade ?? 0;
            decimal pm = pd?.PrecoMedio ?? 0;
            string nome = meta?.Nome ?? t;
            // A missing or zero current position gets the fully-sold text instead of a quantity
            // and price.
            string s = qtd > 0
                ? $"{qtd:N0} {(tipoT.EhFundoImobiliario() || tipoT == TipoAtivo.Etf ? "cotas" : tipoT == TipoAtivo.Opcao ? "opções" : "ações")} {t} ({nome}), custo médio de R$ {pm:N2}{(nomeCorretoras != null ? ", custodiadas em " + nomeCorretoras : "")}."
                : $"{t} ({nome}) — posição totalmente vendida em {ano}.";
            DeclaracaoAnual.Bens.Add(new(grupo, cod, t, tipoT, s, pa?.CustoTotal ?? 0, pd?.CustoTotal ?? 0, qtd, meta?.Cnpj, rev));
        }

        // Only debts whose current value is above zero trigger this note, so shorts closed during
        // the year don't.
        if (DeclaracaoAnual.Dividas.Any(x => x.SituacaoAtual > 0))
        {
            DeclaracaoAnual.Observacoes.Add("Posições vendidas em aberto em 31/12 foram listadas em \"Dívidas e Ônus Reais\" (código 16) — lance-as nessa ficha, não em Bens e Direitos.");
        }
        if (DeclaracaoAnual.Bens.Any(b => b.CodigoConferir))
        {
            DeclaracaoAnual.Observacoes.Add("Itens marcados com * têm código que muda entre anos (ETF/FI-Infra) — confira no programa da Receita.");
        }
        // A ticker missing from ativos has a null CNPJ and also triggers this note.
        if (DeclaracaoAnual.Bens.Any(b => string.IsNullOrWhiteSpace(b.Cnpj)))
        {
            DeclaracaoAnual.Observacoes.Add("Informe o CNPJ de cada ativo em Ativos para sair completo no relatório.");
        }

        // The total is listed only when it is not zero, so gains and losses that cancel exactly
        // produce no line.
        decimal ganhoIsentoAcoesAno = DeclaracaoAnual.Meses.Sum(m => m.GanhoIsentoAcoes);
        if (ganhoIsentoAcoesAno != 0)
        {
            DeclaracaoAnual.Isentos.Add(new("Rendimentos Isentos", "20", "Ganhos líquidos em operações no mercado à vista de ações (vendas até R$ 20 mil/mês)", ganhoIsentoAcoesAno, null));
        }
        decimal ganhoIsentoPmeAno = DeclaracaoAnual.Meses.Sum(m => m.GanhoIsentoPme);
        if (ganhoIsentoPmeAno != 0)
        {
            DeclaracaoAnual.Isentos.Add(new("Rendimentos Isentos", "26", "Ganho na alienação de ações de PME / mercado de acesso (Lei 13.043/2014) — isento", ganhoIsentoPmeAno, null));
        }

        // Payouts are chosen by payment year. Each handled type is grouped per ticker and summed
        // net of withheld tax, with the payer CNPJ taken from the group's first payment; any other
        // type produces no line.
        List<Provento> provNoAno = proventos.Where(p => p.DataPagamento.Year == ano).ToList();
        foreach (var grp in provNoAno.Where(p => p.Tipo == TipoProvento.Dividendo).GroupBy(p => p.Ticker))
        {
            DeclaracaoAnual.Isentos.Add(new("Rendimentos Isentos", "09", "Lucros e dividendos — " + grp.Key, grp.Sum(p => p.ValorBruto - p.IrRetido), grp.First().CnpjFontePagadora));
        }
        foreach (IGrouping<string, Provento> grp in provNoAno.Where(p => p.Tipo == TipoProvento.RendimentoFii).GroupBy(p => p.Ticker))
        {
            DeclaracaoAnual.Isentos.Add(new("Rendimentos Isentos", "99*", "Rendimentos de FII/Fiagro — " + grp.Key + " (confira o código no programa do ano)", grp.Sum(p => p.ValorBruto - p.IrRetido), grp.First().CnpjFontePagadora));
        }
        foreach (IGrouping<string, Provento> grp in provNoAno.Where(p => p.Tipo == TipoProvento.Jcp).GroupBy(p => p.Ticker))
        {
            DeclaracaoAnual.Exclusivos.Add(new("Tributação Exclusiva", "10", "Juros sobre capital próprio — " + grp.Key, grp.Sum(p => p.ValorBruto - p.IrRetido), grp.First().CnpjFontePagadora));
        }
        foreach (IGrouping<string, Provento> grp in provNoAno.Where(p => p.Tipo == TipoProvento.AluguelAcoes).GroupBy(p => p.Ticker))
        {
            DeclaracaoAnual.Exclusivos.Add(new("Tributação Exclusiva", "12", "Rendimento de aluguel de ações (BTC) — " + grp.Key, grp.Sum(p => p.ValorBruto - p.IrRetido), grp.First().CnpjFontePagadora));
        }
        foreach (IGrouping<string, Provento> grp in provNoAno.Where(p => p.Tipo == TipoProvento.Outro).GroupBy(p => p.Ticker))
        {
            DeclaracaoAnual.Isentos.Add(new("Rendimentos Isentos", "99*", "Outros proventos — " + grp.Key + " (confira a natureza)", grp.Sum(p => p.ValorBruto - p.IrRetido), grp.First().CnpjFontePagadora));
        }

        // This is the latest month present, not necessarily December.
        ApuracaoMes? ultimo = DeclaracaoAnual.Meses.OrderBy(m => m.Mes).LastOrDefault();
        if (ultimo != null)
        {
            DeclaracaoAnual.PrejuizoComumFinal = ultimo.Comum.PrejuizoACompensar;
            DeclaracaoAnual.PrejuizoDayTradeFinal = ultimo.DayTrade.PrejuizoACompensar;
            DeclaracaoAnual.PrejuizoFiiFinal = ultimo.FiiPrejuizoACompensar;
            if (ultimo.Mes == 12)
            {
                DeclaracaoAnual.IrrfNaoCompensado = ultimo.IrrfDtACompensar + ultimo.Irrf11033ACompensar + ultimo.FiiIrrfACompensar;
            }
        }

        // A DARF counts when its Competencia string starts with the year's digits, and only
        // ValorPrincipal is summed.
        DeclaracaoAnual.ImpostoPagoNoAno = darfsPagos.Where(p => p.Competencia.StartsWith(ano.ToString())).Sum(p => p.ValorPrincipal);
        return DeclaracaoAnual;
    }
}
