/*
 * Tests ImportadorBmf.LerPdf on futures notes written by PdfTeste. It checks per-note results
 * split into day trade and common, IRRF, a layout with values on the line below the labels, notes
 * spanning two pages with expenses shared out, and the rejection of equity notes and unreadable
 * pages. It also checks how saved results enter the monthly calculation.
 */
using WelraFen.Core.Notas;

namespace WelraFen.Tests;

public class ImportadorBmfTests
{
    static string[] Cabecalho(string numero, string data) =>
    [
        "NOTA DE CORRETAGEM",
        "XP INVESTIMENTOS CCTVM S.A.",
        "Nr. nota Folha Data pregao",
        $"{numero} 1 {data}",
        "C/V Mercadoria Vencimento Quantidade Preco/Ajuste Tipo Negocio Vlr de Operacao/Ajuste D/C Taxa Operacional",
    ];

    /// <summary>
    /// A WIN day-trade adjustment of 200 C with 4.10 of expenses gives 195.90, and the projected
    /// day-trade IRRF is 1.96.
    /// </summary>
    static readonly string[] DayTradeComGanho =
    [
        .. Cabecalho("501", "15/04/2024"),
        "C WIN M24 12/06/2024 2 128.000,00 DAY TRADE 0,00 D 0,00",
        "V WIN M24 12/06/2024 2 128.500,00 DAY TRADE 200,00 C 0,00",
        "IRRF 0,00 IRRF Day Trade (proj.) 1,96",
        "Ajuste de posicao 0,00 Ajuste day trade 200,00 C Total das despesas 4,10 D",
    ];

    /// <summary>
    /// A WDO position adjustment of 150 D plus 2.00 of expenses gives −152 in the common column.
    /// </summary>
    static readonly string[] PosicaoComPerda =
    [
        .. Cabecalho("502", "22/04/2024"),
        "C WDO K24 02/05/2024 1 5.100,00 NORMAL 150,00 D 0,00",
        "IRRF 0,00 IRRF Day Trade (proj.) 0,00",
        "Ajuste de posicao 150,00 D Ajuste day trade 0,00 Total das despesas 2,00 D",
    ];

    [Fact]
    public void LeNotasDeDayTradeEDePosicao()
    {
        using var t = new CarteiraTemp();
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "bmf.pdf"), DayTradeComGanho, PosicaoComPerda);

        var r = ImportadorBmf.LerPdf(pdf, ["123"]);

        Assert.Empty(r.Avisos);
        Assert.Equal(2, r.Resultados.Count);
        var (dt, pos) = (r.Resultados[0], r.Resultados[1]);
        Assert.Equal(("501", new DateTime(2024, 4, 15), "XP INVESTIMENTOS CCTVM S.A.", "WIN"), (dt.NotaNumero, dt.Data, dt.Corretora, dt.Mercadoria));
        Assert.Equal((195.90m, 0m, 1.96m, 0m), (dt.ResultadoDayTrade, dt.ResultadoComum, dt.IrrfDayTrade, dt.IrrfComum));
        Assert.Equal(("WDO", 0m, -152m), (pos.Mercadoria, pos.ResultadoDayTrade, pos.ResultadoComum));
    }

    [Fact]
    public void LeNotaNoLayoutDeRotulosEValoresNaLinhaDeBaixo()
    {
        using var t = new CarteiraTemp();
        // Wide runs of spaces between cells imitate the column layout of a real note.
        static string Colunas(params string[] celulas) => string.Join("        ", celulas);
        // In this layout the labels sit on one line and the values on the next, and each value may
        // carry "| D" or "| C" for debit or credit.
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "bmf-real.pdf"),
        [
            .. Cabecalho("5120448", "27/03/2025"),
            "C WIN J25 16/04/2025 2 131.250,0000 DAY TRADE 60,00 C 0,00",
            "V WIN J25 16/04/2025 2 131.480,0000 DAY TRADE 32,00 C 0,00",
            "Resumo dos Negocios",
            Colunas("IRRF", "IRRF Day Trade (proj.)", "Taxa operacional", "Taxa registro BM&F", "Taxas BM&F (emol+f.gar)"),
            Colunas("0,00", "0,91", "0,00", "0,48 | D", "0,60 | D"),
            Colunas("Outros Custos", "Impostos", "Ajuste de posicao", "Ajuste day trade", "Total das despesas"),
            Colunas("0,00", "0,00", "0,00", "92,00 | C", "1,08 | D"),
        ]);

        var r = ImportadorBmf.LerPdf(pdf);

        Assert.Empty(r.Avisos);
        var n = Assert.Single(r.Resultados);
        Assert.Equal(("5120448", new DateTime(2025, 3, 27), "WIN"), (n.NotaNumero, n.Data, n.Mercadoria));
        // A day-trade adjustment of 92.00 C minus 1.08 D of expenses gives 90.92, and the
        // projected IRRF is 0.91.
        Assert.Equal((90.92m, 0m, 0.91m, 0m), (n.ResultadoDayTrade, n.ResultadoComum, n.IrrfDayTrade, n.IrrfComum));
    }

    [Fact]
    public void NotaEmDuasPaginasSomaContratosERepartiDespesas()
    {
        using var t = new CarteiraTemp();
        // Both pages carry note 700, and only the second page has the totals. The first page ends
        // with CONTINUA..., so its contracts are added to the same note.
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "bmf2.pdf"),
            [.. Cabecalho("700", "10/05/2024"), "C IND M24 12/06/2024 1 128.000,00 NORMAL 0,00 D 0,00", "CONTINUA..."],
            [.. Cabecalho("700", "10/05/2024"), "V WIN M24 12/06/2024 5 128.100,00 DAY TRADE 300,00 D 0,00",
             "IRRF 0,50 IRRF Day Trade (proj.) 0,00", "Ajuste de posicao 100,00 C Ajuste day trade 300,00 D Total das despesas 8,00 D"]);

        var r = ImportadorBmf.LerPdf(pdf);

        var n = Assert.Single(r.Resultados);
        // The commodities of every page are joined into one field.
        Assert.Equal("IND, WIN", n.Mercadoria);
        Assert.Equal(-306m, n.ResultadoDayTrade);   // 6 das 8,00 de despesas: 300 / (300 + 100)
        // The common side gets 100 C minus the remaining 2.00 of expenses, which is 98.
        Assert.Equal(98m, n.ResultadoComum);
        Assert.Equal(0.50m, n.IrrfComum);
    }

    [Fact]
    public void NotaDeAcoesOuPaginaIlegivelNaoViramResultado()
    {
        using var t = new CarteiraTemp();
        var acoes = PdfTeste.Escrever(Path.Combine(t.Pasta, "acoes.pdf"), NotasTests.NotaSinacor());
        // This page has no note header, so the file is skipped with a warning that names it.
        var semCabecalho = PdfTeste.Escrever(Path.Combine(t.Pasta, "ruim.pdf"), ["C/V Mercadoria Vencimento", "C WIN M24 2 128.000,00"]);

        // An equity note produces neither results nor warnings.
        var r1 = ImportadorBmf.LerPdf(acoes);
        var r2 = ImportadorBmf.LerPdf(semCabecalho);

        Assert.Empty(r1.Resultados);
        Assert.Empty(r1.Avisos);
        Assert.Empty(r2.Resultados);
        Assert.Contains("ruim.pdf", Assert.Single(r2.Avisos));
    }

    [Fact]
    public void ResultadosGravadosEntramNaColunaFuturosComIrrf()
    {
        using var t = new CarteiraTemp();
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "bmf.pdf"), DayTradeComGanho, PosicaoComPerda);
        // Saving each result makes it part of the monthly calculation.
        foreach (var b in ImportadorBmf.LerPdf(pdf).Resultados) t.C.SalvarResultadoBmf(b);

        var (_, meses) = t.C.Apurar(new DateTime(2024, 12, 31));

        var abr = meses.Single(m => m.Ano == 2024 && m.Mes == 4);
        Assert.Equal(195.90m, abr.DayTrade.Futuros);
        // The common loss of 152 only reduces the common base and creates no tax.
        Assert.Equal(-152m, abr.Comum.Futuros);
        Assert.Equal(1.96m, abr.IrrfDtMes);
        Assert.Equal(39.18m, abr.DayTrade.ImpostoDevido);
        // 20% of 195.90 is 39.18, and after the 1.96 of IRRF the April DARF is 37.22.
        Assert.Equal(37.22m, abr.ValorDarf);
    }
}
