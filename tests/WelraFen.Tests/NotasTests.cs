/*
 * Tests the brokerage-note parser on the SINACOR layout. NotaSinacor builds the lines of a small
 * note with three trades, two fees and a net total. Tests either write those lines to a real PDF
 * with PdfTeste or pass them straight to LerTexto, and another test file reuses the same note.
 */
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.Tests;

public class NotasTests
{
    /// <summary>
    /// The default net matches the trades: sales 600 + 5.400 less purchase 3.000 = 3.000, minus
    /// fees 1,50 + 0,33 = 1,83, gives 2.998,17 as a credit.
    /// </summary>
    internal static string[] NotaSinacor(string numero = "12345", string liquido = "2.998,17 C") =>
    [
        "NOTA DE CORRETAGEM",
        "XP INVESTIMENTOS CCTVM S.A.",
        "Nr. nota Folha Data pregao",
        $"{numero} 1 15/03/2024",
        "02.332.886/0001-04",
        "1-BOVESPA C VISTA PETROBRAS PN N2 100 30,00 3.000,00 D",
        "1-BOVESPA V FRACIONARIO VALE ON NM 10 60,00 600,00 C",
        "1-BOVESPA V VISTA ITAUSA PN N1 500 10,80 5.400,00 C",
        "Taxa de liquidacao 1,50",
        "Emolumentos 0,33",
        $"Liquido para 19/03/2024 {liquido}",
    ];

    [Fact]
    public void LePdfSinacorComOperacoesTaxasEConferencia()
    {
        using var t = new CarteiraTemp();
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "nota.pdf"), NotaSinacor());

        var leitura = ParserSinacor.LerPdf(pdf);

        Assert.Empty(leitura.Erros);
        var lida = Assert.Single(leitura.Notas);
        var n = lida.Nota;
        Assert.Equal(("12345", new DateTime(2024, 3, 15), "XP INVESTIMENTOS CCTVM S.A."), (n.Numero, n.DataPregao, n.Corretora));
        Assert.Equal("02.332.886/0001-04", n.CnpjCorretora);
        Assert.Equal(3, n.Operacoes.Count);
        var compra = n.Operacoes[0];
        Assert.Equal((Lado.Compra, Mercado.Vista, "PETROBRAS PN N2", 100m, 30m), (compra.Lado, compra.Mercado, compra.Especificacao, compra.Quantidade, compra.Preco));
        Assert.Equal(Mercado.Fracionario, n.Operacoes[1].Mercado);
        // Total costs must be fully shared among the operations, so the per-operation costs add
        // back to 1,83.
        Assert.Equal(1.83m, n.CustosTotais);
        Assert.Equal(1.83m, n.Operacoes.Sum(o => o.Custos));
        Assert.Equal(2998.17m, n.LiquidoNota);
        Assert.True(lida.Conferida);
        Assert.Empty(lida.Avisos);
    }

    [Fact]
    public void LiquidoDivergenteGeraAviso()
    {
        // LerTexto takes one string per page. A net of 2.990,00 against the computed 2.998,17
        // gives the difference −8,17.
        var leitura = ParserSinacor.LerTexto([string.Join("\n", NotaSinacor(liquido: "2.990,00 C"))]);

        var lida = Assert.Single(leitura.Notas);
        Assert.False(lida.Conferida);
        Assert.Equal(-8.17m, lida.DiferencaConferencia);
        Assert.Contains(lida.Avisos, a => a.Contains("difere"));
    }

    [Fact]
    public void ArquivoSemNotaDaErro()
    {
        using var t = new CarteiraTemp();
        // A PDF without any note header must give no notes and exactly one error.
        var pdf = PdfTeste.Escrever(Path.Combine(t.Pasta, "outro.pdf"), ["Extrato de conta corrente"]);

        var leitura = ParserSinacor.LerPdf(pdf);

        Assert.Empty(leitura.Notas);
        Assert.Contains("nenhuma nota SINACOR", Assert.Single(leitura.Erros));
    }
}
