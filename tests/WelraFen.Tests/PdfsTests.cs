/*
 * Renders PDFs with Pdfs and reads their text back through PdfTeste or PdfTexto, checking content
 * by substring. Amounts, dates and the CPF are expected in Brazilian formatting.
 */
using WelraFen.Core.Calculo;
using WelraFen.Core.Dominio;
using WelraFen.Core.Relatorios;

namespace WelraFen.Tests;

public class PdfsTests
{
    [Fact]
    public void DarfTrazContribuintePrincipalEAcrescimos()
    {
        using var t = new CarteiraTemp();
        var mes = new ApuracaoMes { Ano = 2024, Mes = 4, ValorDarf = 747.25m, VencimentoDarf = new DateTime(2024, 5, 31) };
        mes.Comum.ImpostoDevido = 750m;
        // 779,38 = 747,25 + 24,66 + 7,47, so the test treats the fourth and last values of
        // Resultado as the additions to the principal.
        var acresc = new Acrescimos.Resultado(747.25m, 10, 3.30m, 24.66m, 1m, 7.47m);
        var arquivo = Path.Combine(t.Pasta, "darf.pdf");

        // The CPF is passed as digits only and is expected to print with punctuation; the period
        // is expected as the last day of the month.
        Pdfs.Darf(arquivo, new Contribuinte("Maria Teste", "12345678909"), mes, acresc, new DateTime(2024, 6, 10));

        var texto = PdfTeste.Ler(arquivo);
        Assert.Contains("Maria Teste", texto);
        Assert.Contains("123.456.789-09", texto);
        Assert.Contains("6015", texto);
        Assert.Contains("30/04/2024", texto);
        Assert.Contains("31/05/2024", texto);
        Assert.Contains("747,25", texto);
        Assert.Contains("779,38", texto);      // principal + multa + juros
    }

    [Fact]
    public void RelatorioAnualLongoContinuaNasPaginasSeguintes()
    {
        using var t = new CarteiraTemp();
        t.C.SalvarAtivo(new Ativo { Ticker = "PETR4", Tipo = TipoAtivo.Acao, Nome = "PETROBRAS" });
        t.Op("2023-06-01", 'C', "PETR4", 100, 20m);
        // Tickers are built from i % 10 and a letter from i / 10, which gives 60 distinct codes of
        // 10 shares at 5,00 each, enough lines to overflow a page. TST9F3 (i = 59) comes last in
        // alphabetical order.
        for (int i = 1; i <= 60; i++) t.Op("2024-02-01", 'C', $"TST{i % 10}{(char)('A' + i / 10)}3", 10, 5m);
        var (motor, meses) = t.C.Apurar(new DateTime(2025, 6, 30));
        var d = DeclaracaoAnual.Montar(2024, motor, meses, t.C.Ativos(), t.C.Proventos(), t.C.DarfsPagos());
        var arquivo = Path.Combine(t.Pasta, "anual.pdf");

        Pdfs.RelatorioAnual(arquivo, new Contribuinte("Maria Teste", "12345678909"), d);

        var paginas = WelraFen.Core.Notas.PdfTexto.ExtrairPaginas(arquivo);
        var texto = string.Join("\n", paginas);
        Assert.True(paginas.Count > 1);
        Assert.Contains("Maria Teste — CPF 123.456.789-09", texto);
        Assert.Contains("100 ações PETR4 (PETROBRAS)", texto);
        // 2.000,00 is the cost of 100 shares bought at 20,00 in the earlier year.
        Assert.Contains("2.000,00", texto);
        Assert.Contains("TST9F3", texto);                  // a última linha de Bens e Direitos não se perde
        Assert.Contains("5. Saldos ao final do ano", texto);
        // The footer of the last page must show the total page count on both sides.
        Assert.Contains($"Página {paginas.Count} de {paginas.Count}", paginas[^1]);
    }
}
