/*
 * Tests ReferenciaB3, which imports a fixed-width quote history file into a database and then
 * answers lookups by name, closing price and suggested asset. Linha builds one record line, and
 * ResolvedorTickers uses the imported base to fill in tickers.
 */
using WelraFen.Core.Dominio;
using WelraFen.Core.Notas;

namespace WelraFen.Tests;

public class ReferenciaB3Tests
{
    /// <summary>Uma linha "01" do COTAHIST (layout fixo de 245 posições).</summary>
    internal static string Linha(string data, string ticker, int tpmerc, string nomres, string especi, decimal preult,
        int codbdi = 2, decimal strike = 0, string venc = "99991231", int fator = 1)
    {
        // Starts from 245 blanks; Pos overwrites characters at a zero-based offset. Prices are
        // written in cents, truncated by the long cast and padded to 13 digits, so 32,50 becomes
        // 0000000003250.
        var l = new string(' ', 245).ToCharArray();
        void Pos(int i, string s) => s.CopyTo(0, l, i, s.Length);
        Pos(0, "01"); Pos(2, data); Pos(10, codbdi.ToString("00")); Pos(12, ticker.PadRight(12)); Pos(24, tpmerc.ToString("000"));
        Pos(27, nomres.PadRight(12)); Pos(39, especi.PadRight(10));
        Pos(108, ((long)(preult * 100)).ToString("0000000000000"));
        Pos(188, ((long)(strike * 100)).ToString("0000000000000"));
        Pos(202, venc); Pos(210, fator.ToString("0000000")); Pos(230, "BRPETRACNPR6");
        return new string(l);
    }

    [Fact]
    public void ImportaCotahistEConsultaNomeAtivoEFechamento()
    {
        using var t = new CarteiraTemp();
        var arquivo = Path.Combine(t.Pasta, "COTAHIST_A2024.TXT");
        // The header and trailer lines surround five records, and the import is expected to count
        // only the five records.
        File.WriteAllLines(arquivo,
        [
            "00COTAHIST.2024BOVESPA 20241231",
            Linha("20240314", "PETR4", 10, "PETROBRAS", "PN      N2", 31.00m),
            Linha("20240328", "PETR4", 10, "PETROBRAS", "PN      N2", 32.50m),
            Linha("20240328", "PETR4F", 20, "PETROBRAS", "PN      N2", 32.40m, codbdi: 96),
            Linha("20240328", "HGLG11", 10, "FII CSHG LOG", "CI", 160m, codbdi: 12),
            Linha("20240328", "PETRD300", 70, "PETR", "PN      N2", 1.20m, codbdi: 78, strike: 30m, venc: "20240419"),
            "99COTAHIST.2024BOVESPA 20241231",
        ]);
        using var refB3 = new ReferenciaB3(Path.Combine(t.Pasta, "referencia.db"));

        Assert.Equal(5, refB3.ImportarCotahist(arquivo));

        // The query uses single spaces, while the specification field in the file holds several.
        Assert.Equal("PETR4", refB3.TickerPorNome("PETROBRAS PN N2"));
        Assert.Null(refB3.TickerPorNome("EMPRESA DESCONHECIDA ON"));
        // A later date is expected to return the most recent close on or before it; a date before
        // any record gives null.
        Assert.Equal(32.50m, refB3.Fechamento("PETR4", new DateTime(2024, 4, 30)));
        Assert.Null(refB3.Fechamento("PETR4", new DateTime(2024, 2, 29)));
        Assert.Equal(TipoAtivo.Fii, ResolvedorTickers.SugerirAtivo("HGLG11", refB3, new DateTime(2024, 3, 1)).Tipo);
        var opcao = ResolvedorTickers.SugerirAtivo("PETRD300", refB3, new DateTime(2024, 3, 1));
        Assert.Equal((TipoAtivo.Opcao, TipoOpcao.Compra, 30m, "PETR4"), (opcao.Tipo, opcao.TipoOpcao, opcao.Strike, opcao.AtivoObjeto));
        Assert.Equal(new DateTime(2024, 4, 19), opcao.Vencimento);
    }

    [Fact]
    public void ResolvedorDaNotaUsaONomeDaBase()
    {
        using var t = new CarteiraTemp();
        var arquivo = Path.Combine(t.Pasta, "COTAHIST_A2024.TXT");
        // This file has only one record and no header or trailer lines.
        File.WriteAllLines(arquivo, [Linha("20240328", "ITSA4", 10, "ITAUSA", "PN      N1", 10.5m)]);
        using var refB3 = new ReferenciaB3(Path.Combine(t.Pasta, "referencia.db"));
        refB3.ImportarCotahist(arquivo);
        // The third operation of the shared note has a name that matches the imported record, so
        // Resolver is expected to set its ticker.
        var nota = ParserSinacor.LerTexto([string.Join("\n", NotasTests.NotaSinacor())]).Notas[0].Nota;

        ResolvedorTickers.Resolver(nota, refB3);

        Assert.Equal("ITSA4", nota.Operacoes[2].Ticker);
    }
}
