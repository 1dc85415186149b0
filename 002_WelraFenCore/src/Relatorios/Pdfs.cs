/*
 * Builds two A4 PDFs with QuestPDF, each written to the path given in `destino`. `Darf` lays out a
 * reference DARF for one month's `ApuracaoMes`, with optional late-payment charges.
 * `RelatorioAnual` builds a landscape report from a `DeclaracaoAnual`, using the shared helpers
 * `TabelaRv`, `TabelaFii`, `Titulo`, `Cab` and `Cel`. Both methods read the static `Marca`
 * setting, format money through `M` and CPFs through `Cpf`. `RelatorioAnual` also reads `LogoPng`.
 */
using WelraFen.Core.Calculo;
using static WelraFen.Core.Calculo.Acrescimos;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelraFen.Core.Relatorios;

/// <summary>PDFs produzidos pelo app: DARF de referência e relatório de apoio para DAA.</summary>
public static class Pdfs
{
    /// <summary>
    /// The static constructor runs before any static member is first used, so the QuestPDF licence
    /// is already set when either method calls Document.Create.
    /// </summary>
    static Pdfs() => QuestPDF.Settings.License = LicenseType.Community;

    /// <summary>Nome comercial do aplicativo mostrado no relatório.</summary>
    public static string Marca { get; set; } = "WelraFen Invest";

    /// <summary>Logomarca opcional (PNG) mostrada no cabeçalho do relatório.</summary>
    public static byte[]? LogoPng { get; set; }

    /// <summary>
    /// Formats an amount with two decimals and pt-BR separators, so 1234.5 becomes "1.234,50";
    /// every monetary cell and line in both reports passes through here.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Br);
    /// <summary>
    /// This one culture object is shared by `M` and by the month-name headers in the annual tables.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Keeps only the digits of the input and returns the masked form only when exactly 11 remain.
    /// For example, "12345678901" or "123.456.789-01" both become "123.456.789-01". Any other input
    /// is returned unchanged, and null becomes an empty string.
    /// </summary>
    public static string Cpf(string? c)
    {
        // A null CPF is treated as an empty string, which yields zero digits and falls through to
        // the unchanged-return branch.
        var d = new string((c ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 11 ? $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}" : c ?? "";
    }

    /// <summary>
    /// Hex colours shared by headers, labels and titles in both documents.
    /// </summary>
    private const string Azul = "#0F3D63", Cinza = "#64748B";

    /// <summary>DARF (Sicalc) código 6015 — referência para emissão no app da Receita.</summary>
    public static void Darf(string destino, Contribuinte c, ApuracaoMes m, Resultado? acresc = null,
                            DateTime? dataPagamento = null)
    {
        // Principal do mês (sem acréscimo — acréscimo vale se o pagamento for após o vencimento).
        var principal = m.ValorDarf;
        // The due date is read from the month result, not computed here, and fills box 06.
        var venc = m.VencimentoDarf;
        // The layout is described inside the lambdas, and nothing is written until GeneratePdf
        // renders it to the `destino` path at the end of the chain.
        Document.Create(doc =>
        {
            doc.Page(p =>
            {
                p.Size(PageSizes.A4);
                p.Margin(36);
                p.DefaultTextStyle(t => t.FontSize(10).FontFamily("Arial"));
                p.Content().Column(col =>
                {
                    // Faixa cabeçalho estilo DARF.
                    col.Item().Border(1).BorderColor(Azul).Column(box =>
                    {
                        // The blue band holds the fixed ministry titles on the left and the brand
                        // name in a 150-point column on the right.
                        box.Item().Background(Azul).Padding(10).Row(r =>
                        {
                            r.RelativeItem().Column(x =>
                            {
                                x.Item().Text("MINISTÉRIO DA FAZENDA").FontColor(Colors.White).Bold();
                                x.Item().Text("SECRETARIA ESPECIAL DA RECEITA FEDERAL DO BRASIL").FontColor(Colors.White).FontSize(8);
                                x.Item().Text("Documento de Arrecadação de Receitas Federais — DARF").FontColor(Colors.White).Bold().FontSize(12);
                            });
                            r.ConstantItem(150).AlignRight().AlignMiddle().Text(Marca).FontColor(Colors.White).FontSize(9);
                        });

                        // Appends one numbered row to the bordered box, so the rows appear in call
                        // order below the band. `destaque` only makes the value bold and larger,
                        // and only the total row uses it.
                        void cz(string n, string rotulo, string valor, bool destaque = false)
                        {
                            box.Item().BorderTop(1).BorderColor("#CBD5E1").Row(r =>
                            {
                                r.ConstantItem(28).Background("#F1F5F9").AlignCenter().AlignMiddle().Text(n).Bold().FontColor(Azul);
                                r.RelativeItem().PaddingVertical(6).PaddingHorizontal(8).Text(rotulo).FontColor(Cinza);
                                var v = r.ConstantItem(200).PaddingVertical(6).PaddingHorizontal(8).AlignRight().Text(valor);
                                if (destaque) v.Bold().FontSize(12);
                            });
                        }

                        cz("01", "Nome / telefone", c.Nome ?? "", false);
                        // The period is shown as the last day of the month, because DaysInMonth
                        // supplies the day; for month 2 of a leap year this gives day 29.
                        cz("02", "Período de apuração", new DateTime(m.Ano, m.Mes, DateTime.DaysInMonth(m.Ano, m.Mes)).ToString("dd/MM/yyyy"), false);
                        cz("03", "Número do CPF", Cpf(c.Cpf), false);
                        cz("04", "Código da receita", "6015", false);
                        // The reference-number box is always printed empty.
                        cz("05", "Número de referência", "", false);
                        cz("06", "Data de vencimento", venc.ToString("dd/MM/yyyy"), false);
                        cz("07", "Valor do principal", M(principal), false);
                        // When no `acresc` is given, multa and juros show 0,00.
                        cz("08", "Valor da multa", M(acresc?.Multa ?? 0), false);
                        cz("09", "Valor dos juros e/ou encargos", M(acresc?.Juros ?? 0), false);
                        // Without `acresc`, the total falls back to the principal alone; with it,
                        // the total is taken from `acresc.Total` as given.
                        cz("10", "Valor total", M(acresc?.Total ?? principal), true);
                    });

                    col.Item().PaddingTop(14).Text("Como pagar").Bold().FontColor(Azul);
                    col.Item().Text(t =>
                    {
                        t.Line("• No app/internet banking: Pagamentos → Tributos federais → DARF (sem código de barras) e digite os campos acima.");
                        t.Line("• Ou emita o DARF com código de barras / Pix no Sicalc Web (sicalc.receita.fazenda.gov.br) com código 6015.");
                        // The late-payment explanation appears only when `acresc` is supplied. If
                        // `dataPagamento` is null, the interpolated date renders as an empty
                        // string.
                        if (acresc is not null)
                            t.Line($"• Pagamento em {dataPagamento:dd/MM/yyyy}: {acresc.DiasAtraso} dias de atraso — multa {acresc.PercentualMulta:N2}% e juros {acresc.PercentualJuros:N2}% (Selic + 1%).");
                        // The carried-over note is printed only for a positive accumulated amount,
                        // matching the "(+) Acumulado" row below.
                        if (m.AcumuladoMesesAnteriores > 0)
                            t.Line("• Inclui " + M(m.AcumuladoMesesAnteriores) + " de meses anteriores (DARF abaixo de R$ 10,00 é somado ao mês seguinte).");
                    });

                    col.Item().PaddingTop(14).Text("Composição").Bold().FontColor(Azul);
                    col.Item().Table(t =>
                    {
                        // A flexible label column and a fixed 110-point value column; each call to
                        // `da` fills exactly one row.
                        t.ColumnsDefinition(cd => { cd.RelativeColumn(); cd.ConstantColumn(110); });
                        // Emits a label cell and a right-aligned amount cell. Because the table
                        // fills cells left to right, the rows appear in the order of the calls.
                        void da(string a, decimal v)
                        {
                            t.Cell().PaddingVertical(2).Text(a);
                            t.Cell().AlignRight().PaddingVertical(2).Text(M(v));
                        }
                        da("Imposto devido — operações comuns (15%)", m.Comum.ImpostoDevido);
                        da("Imposto devido — day trade (20%)", m.DayTrade.ImpostoDevido);
                        // The compensated IRRF is derived as this month's plus earlier months'
                        // minus what is still left to compensate. For example, 30 + 20 − 10 shows
                        // 40,00.
                        da("(−) IRRF day trade compensado", m.IrrfDtMes + m.IrrfDtMesesAnteriores - m.IrrfDtACompensar);
                        da("(−) IRRF Lei 11.033 compensado", m.Irrf11033Mes + m.Irrf11033MesesAnteriores - m.Irrf11033ACompensar);
                        da("Imposto devido — FII/Fiagro (20%)", m.FiiImpostoDevido);
                        da("(−) IRRF FII compensado", m.FiiIrrfMes + m.FiiIrrfMesesAnteriores - m.FiiIrrfACompensar);
                        da("(+) Acumulado de meses anteriores", m.AcumuladoMesesAnteriores);
                    });

                    // The timestamp comes from the local clock when the PDF is built, not from the
                    // apuração data.
                    col.Item().PaddingTop(20).Text($"Gerado por {Marca} em {DateTime.Now:dd/MM/yyyy HH:mm}. Confira os valores antes de pagar.").FontSize(8).FontColor(Cinza);
                });
            });
        }).GeneratePdf(destino);
    }

    /// <summary>Relatório de apoio ao preenchimento da DAA (landscape, todas as tabelas).</summary>
    public static void RelatorioAnual(string destino, Contribuinte c, DeclaracaoAnual d)
    {
        Document.Create(doc =>
        {
            doc.Page(p =>
            {
                // Landscape orientation gives room for the 170-point label column plus twelve
                // month columns in the renda variável tables.
                p.Size(PageSizes.A4.Landscape());
                p.Margin(24);
                p.DefaultTextStyle(t => t.FontSize(8.5f).FontFamily("Arial"));
                // The header slot is placed on each page, so the title and CPF repeat across the
                // pages of a long report.
                p.Header().PaddingBottom(8).Row(r =>
                {
                    r.RelativeItem().Column(x =>
                    {
                        x.Item().Text($"Relatório para a Declaração de Ajuste Anual — ano-calendário {d.Ano}").Bold().FontSize(14).FontColor(Azul);
                        x.Item().Text(c.Nome + " — CPF " + Cpf(c.Cpf)).FontColor(Cinza);
                    });
                    // A logo, when set, replaces the brand text and is scaled to fit a 44-point
                    // height.
                    if (LogoPng is not null)
                        r.ConstantItem(200).AlignRight().AlignMiddle().Height(44).Image(LogoPng).FitHeight();
                    else
                        r.ConstantItem(160).AlignRight().Text(Marca).Bold().FontColor(Azul);
                });
                // Prints "Página X de Y" using QuestPDF's page counters.
                p.Footer().AlignRight().Text(t =>
                {
                    t.Span("Página "); t.CurrentPageNumber(); t.Span(" de "); t.TotalPages();
                });

                p.Content().Column(col =>
                {
                    // Sets a 10-point gap between every section title and table added to this
                    // column.
                    col.Spacing(10);

                    Titulo(col, "1. Renda Variável — Operações comuns / day trade (mês a mês)");
                    col.Item().Element(e => TabelaRv(e, d));

                    Titulo(col, "2. Renda Variável — Fundos de Investimento Imobiliário / Fiagro");
                    col.Item().Element(e => TabelaFii(e, d));

                    Titulo(col, "3. Bens e Direitos (situação em 31/12)");
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            // There are six columns, so each row of Bens must receive exactly six
                            // cells, or later cells shift into the wrong columns.
                            cd.ConstantColumn(36); cd.ConstantColumn(36); cd.ConstantColumn(90); cd.RelativeColumn(); cd.ConstantColumn(90); cd.ConstantColumn(90);
                        });
                        // The two value columns are labelled with the year-end of the previous
                        // year and of `d.Ano`.
                        Cab(t, "Grupo", "Cód.", "CNPJ", "Discriminação", $"31/12/{d.Ano - 1}", $"31/12/{d.Ano}");
                        foreach (var b in d.Bens)
                        {
                            // An asterisk is appended to the code when `CodigoConferir` is set. A
                            // null CNPJ prints as blank.
                            Cel(t, b.Grupo); Cel(t, b.Codigo + (b.CodigoConferir ? "*" : "")); Cel(t, b.Cnpj ?? ""); Cel(t, b.Discriminacao);
                            Cel(t, M(b.SituacaoAnterior), true); Cel(t, M(b.SituacaoAtual), true);
                        }
                    });

                    // The debts section, with its title, is left out entirely when the list is
                    // empty.
                    if (d.Dividas.Count > 0)
                    {
                        Titulo(col, "3b. Dívidas e Ônus Reais (posições vendidas em aberto em 31/12)");
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.ConstantColumn(40); cd.ConstantColumn(90); cd.RelativeColumn(); cd.ConstantColumn(90); cd.ConstantColumn(90);
                            });
                            // The five headers here match the five columns defined above.
                            Cab(t, "Cód.", "Ticker", "Discriminação", $"31/12/{d.Ano - 1}", $"31/12/{d.Ano}");
                            foreach (var x in d.Dividas)
                            {
                                Cel(t, x.Codigo); Cel(t, x.Ticker); Cel(t, x.Discriminacao);
                                Cel(t, M(x.SituacaoAnterior), true); Cel(t, M(x.SituacaoAtual), true);
                            }
                        });
                    }

                    Titulo(col, "4. Rendimentos isentos e de tributação exclusiva");
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(130); cd.ConstantColumn(40); cd.RelativeColumn(); cd.ConstantColumn(110); cd.ConstantColumn(90);
                        });
                        Cab(t, "Ficha", "Cód.", "Descrição", "CNPJ fonte", "Valor");
                        // Isentos rows come first, then Exclusivos rows, all in one table, with
                        // the `Ficha` column telling them apart.
                        foreach (var r in d.Isentos.Concat(d.Exclusivos))
                        {
                            Cel(t, r.Ficha); Cel(t, r.Codigo); Cel(t, r.Descricao); Cel(t, r.Detalhe ?? ""); Cel(t, M(r.Valor), true);
                        }
                    });

                    Titulo(col, "5. Saldos ao final do ano");
                    // The final balances are shown as text lines rather than a table, each
                    // formatted through `M`.
                    col.Item().Text(t =>
                    {
                        t.Line("Prejuízo a compensar — operações comuns: R$ " + M(d.PrejuizoComumFinal));
                        t.Line("Prejuízo a compensar — day trade: R$ " + M(d.PrejuizoDayTradeFinal));
                        t.Line("Prejuízo a compensar — FII/Fiagro: R$ " + M(d.PrejuizoFiiFinal));
                        t.Line("IRRF (day trade + Lei 11.033) não compensado no ano: R$ " + M(d.IrrfNaoCompensado) + " — informar em \"Imposto pago/retido\".");
                        t.Line("DARFs pagos registrados no ano: R$ " + M(d.ImpostoPagoNoAno));
                    });

                    // The observations title and bullets appear only when there is at least one
                    // entry.
                    if (d.Observacoes.Count > 0)
                    {
                        Titulo(col, "Observações");
                        col.Item().Text(t => { foreach (var o in d.Observacoes) t.Line("• " + o); });
                    }
                });
            });
        }).GeneratePdf(destino);
    }

    private static void TabelaRv(IContainer e, DeclaracaoAnual d)
    {
        // Builds twelve slots, where index 0 is January. A month missing from `d.Meses` gives
        // null, and its cells stay blank; if a month appears twice, the first match wins.
        var meses = Enumerable.Range(1, 12).Select(i => d.Meses.FirstOrDefault(m => m.Mes == i)).ToList();
        e.Table(t =>
        {
            // Each row holds 13 cells: one fixed label cell followed by twelve equal month
            // columns.
            t.ColumnsDefinition(cd => { cd.ConstantColumn(170); for (int i = 0; i < 12; i++) cd.RelativeColumn(); });
            // An empty corner cell keeps the month names aligned over their columns.
            var cab = t.Cell().Background("#E2E8F0").Padding(2); cab.Text("").Bold();
            // Column headings are the pt-BR abbreviated month names from the shared culture.
            foreach (var m in Enumerable.Range(1, 12)) t.Cell().Background("#E2E8F0").Padding(2).AlignRight().Text(Br.DateTimeFormat.GetAbbreviatedMonthName(m)).Bold();
            // The termo and futuros rows are shown only if some month has a non-zero value in
            // either the comum or the day-trade result. The day-trade futuros row below reuses the
            // same flag.
            bool temTermo = d.Meses.Any(m => m.Comum.Termo != 0 || m.DayTrade.Termo != 0);
            bool temFut = d.Meses.Any(m => m.Comum.Futuros != 0 || m.DayTrade.Futuros != 0);
            // Emits the label and then one cell per slot, 13 cells in all, so each call produces
            // exactly one full row; `negrito` bolds the label and every value.
            void linha(string nome, Func<ApuracaoMes, decimal> f, bool negrito = false)
            {
                var c = t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(2).Text(nome); if (negrito) c.Bold();
                foreach (var m in meses) { var cc = t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(2).AlignRight().Text(m == null ? "" : M(f(m))); if (negrito) cc.Bold(); }
            }
            linha("COMUM — Mercado à vista (ações)", m => m.Comum.VistaAcoes);
            linha("COMUM — Mercado de opções", m => m.Comum.Opcoes);
            if (temTermo) linha("COMUM — Mercado a termo", m => m.Comum.Termo);
            if (temFut) linha("COMUM — Mercado futuro (BM&F)", m => m.Comum.Futuros);
            linha("COMUM — Resultado líquido", m => m.Comum.ResultadoLiquido, true);
            linha("COMUM — Prejuízo a compensar", m => m.Comum.PrejuizoACompensar);
            linha("COMUM — Base de cálculo", m => m.Comum.BaseCalculo);
            linha("COMUM — Imposto devido (15%)", m => m.Comum.ImpostoDevido, true);
            linha("DAY TRADE — Mercado à vista", m => m.DayTrade.VistaAcoes);
            linha("DAY TRADE — Mercado de opções", m => m.DayTrade.Opcoes);
            if (temFut) linha("DAY TRADE — Mercado futuro (BM&F)", m => m.DayTrade.Futuros);
            linha("DAY TRADE — Resultado líquido", m => m.DayTrade.ResultadoLiquido, true);
            linha("DAY TRADE — Prejuízo a compensar", m => m.DayTrade.PrejuizoACompensar);
            linha("DAY TRADE — Imposto devido (20%)", m => m.DayTrade.ImpostoDevido, true);
            linha("IR fonte day trade no mês", m => m.IrrfDtMes);
            linha("IR fonte (Lei 11.033) no mês", m => m.Irrf11033Mes);
            linha("Imposto a pagar", m => m.ImpostoAPagarRv, true);
            linha("Vendas de ações (limite 20 mil)", m => m.VendasAcoes);
            linha("Ganho isento (ações)", m => m.GanhoIsentoAcoes);
            // The last row shows the DARF amount per month, which already includes the FII tax and
            // the carried-over amounts.
            linha("DARF 6015 (com FII e acumulados)", m => m.ValorDarf, true);
        });
    }

    private static void TabelaFii(IContainer e, DeclaracaoAnual d)
    {
        // Uses the same twelve-slot mapping as `TabelaRv`, so months without data stay blank here
        // too.
        var meses = Enumerable.Range(1, 12).Select(i => d.Meses.FirstOrDefault(m => m.Mes == i)).ToList();
        e.Table(t =>
        {
            t.ColumnsDefinition(cd => { cd.ConstantColumn(170); for (int i = 0; i < 12; i++) cd.RelativeColumn(); });
            t.Cell().Background("#E2E8F0").Padding(2).Text("");
            foreach (var m in Enumerable.Range(1, 12)) t.Cell().Background("#E2E8F0").Padding(2).AlignRight().Text(Br.DateTimeFormat.GetAbbreviatedMonthName(m)).Bold();
            // Same 13-cell row pattern as in `TabelaRv`, but without the bold option.
            void linha(string nome, Func<ApuracaoMes, decimal> f)
            {
                t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(2).Text(nome);
                foreach (var m in meses) t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(2).AlignRight().Text(m == null ? "" : M(f(m)));
            }
            linha("Resultado líquido do mês", m => m.FiiResultado);
            linha("Resultado negativo até o mês anterior", m => m.FiiPrejuizoAnterior);
            linha("Base de cálculo", m => m.FiiBaseCalculo);
            linha("Prejuízo a compensar", m => m.FiiPrejuizoACompensar);
            linha("Imposto devido (20%)", m => m.FiiImpostoDevido);
            linha("IR fonte no mês", m => m.FiiIrrfMes);
            linha("Imposto a pagar", m => m.FiiImpostoAPagar);
        });
    }

    /// <summary>
    /// Section headings are added to the column as separate items, so the 10-point spacing also
    /// applies between a heading and its table.
    /// </summary>
    private static void Titulo(ColumnDescriptor col, string s) =>
        col.Item().PaddingTop(4).Text(s).Bold().FontSize(11).FontColor(Azul);

    /// <summary>
    /// Emits one shaded header cell per string. The number of strings must equal the table's column
    /// count for the rows below to line up.
    /// </summary>
    private static void Cab(TableDescriptor t, params string[] s)
    { foreach (var x in s) t.Cell().Background("#E2E8F0").Padding(3).Text(x).Bold(); }

    /// <summary>
    /// Emits one bordered body cell; `direita` right-aligns it and is passed as true for monetary
    /// values.
    /// </summary>
    private static void Cel(TableDescriptor t, string s, bool direita = false)
    {
        var c = t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3);
        if (direita) c.AlignRight().Text(s); else c.Text(s);
    }
}
